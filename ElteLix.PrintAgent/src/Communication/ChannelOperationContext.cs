/*
 * Holds one HTTP operation's settings and results for the calling thread. These are callbacks to
 * run before sending and after receiving, conditional-request values, a settings last-modified
 * time and a status code. Construction makes the instance the thread's Current, and Dispose clears
 * that slot, so a using block scopes it. The class only stores these values and sends nothing
 * itself.
 */
using System;
using System.Net;

namespace ElteLix.PrintAgent.Communication
{
	public sealed class ChannelOperationContext : IDisposable
	{
		/// <summary>
		/// Each thread sees its own instance, and Dispose clears only the calling thread's slot.
		/// </summary>
		[ThreadStatic]
		private static ChannelOperationContext current;

		private Action<HttpWebRequest> beforeSendingRequest;
		private Action<HttpWebResponse> afterReceivingResponse;

		private DateTime? ifModifiedSince;
		private string ifNoneMatch;

		private DateTime? settingsLastModified;
		private HttpStatusCode statusCode;

		public ChannelOperationContext()
		{
			ChannelOperationContext.current = this;
		}

		public static ChannelOperationContext Current
		{
			get
			{
				return ChannelOperationContext.current;
			}
		}

		public Action<HttpWebRequest> BeforeSendingRequest
		{
			get
			{
				return this.beforeSendingRequest;
			}
			set
			{
				this.beforeSendingRequest = value;
			}
		}

		public Action<HttpWebResponse> AfterReceivingResponse
		{
			get
			{
				return this.afterReceivingResponse;
			}
			set
			{
				this.afterReceivingResponse = value;
			}
		}

		public DateTime? IfModifiedSince
		{
			get
			{
				return this.ifModifiedSince;
			}
			set
			{
				this.ifModifiedSince = value;
			}
		}

		public string IfNoneMatch
		{
			get
			{
				return ifNoneMatch;
			}
			set
			{
				this.ifNoneMatch = value;
			}
		}

		public DateTime? SettingsLastModified
		{
			get
			{
				return this.settingsLastModified;
			}
			set
			{
				this.settingsLastModified = value;
			}
		}

		public HttpStatusCode StatusCode
		{
			get
			{
				return this.statusCode;
			}
			set
			{
				this.statusCode = value;
			}
		}

		public void Dispose()
		{
			ChannelOperationContext.current = null;
		}
	}
}
