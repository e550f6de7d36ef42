using System;
namespace ElteLix.Library.Collections
{
	/// <summary>
	/// Class for an absolute time token for the ObjectCache object.
	/// Objects in the concrete ObjectCache&lt;T&gt; that use this token will be considered current (not exipired) until 
	/// this token's absolute timespan has expired.
	/// </summary>
	public class AbsoluteLifetimeToken : IObjectLifetimeToken
	{
		protected DateTime absoluteTimeValue;

        /// <summary>
		/// Create the token we will use for defining absolute time limits.
		/// </summary>
		/// <param name="absoluteTimeSpan"></param>
		public AbsoluteLifetimeToken(TimeSpan absoluteTimeSpan)
		{
            // Expiry is fixed at creation time, in UTC.
            this.absoluteTimeValue = DateTime.UtcNow + absoluteTimeSpan;
		}

		public bool IsCurrent
		{
			get
			{
                // Still current at the exact expiry time, unlike CacheObject.IsValid.
                return this.absoluteTimeValue >= DateTime.UtcNow;
			}
		}
		

		#region IObjectLifetimeToken Members

		/// <summary>
		/// Does nothing, so an absolute expiry is never extended.
		/// </summary>
		public virtual void Renew()
		{
		}

        #endregion
    }
}
