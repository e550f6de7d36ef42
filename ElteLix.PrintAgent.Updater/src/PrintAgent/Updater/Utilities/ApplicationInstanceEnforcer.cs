using System;
using System.Globalization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ElteLix.PrintAgent.Updater.Utilities
{
	/// <summary>
	/// Ensures only one instance of an application at a time.
	/// </summary>
	public sealed class ApplicationInstanceEnforcer : IDisposable
	{
		#region Private attributes

		private Mutex instanceMutex;

		/// <summary>
		/// Doubled braces are literal in String.Format. "Upd" gives
		/// Global\{001CC0B3-8C37-4D6F-AE16-755EA7CE1900}-Upd, shared across all sessions on the
		/// machine.
		/// </summary>
		private const string InstanceMutexNameFormat = @"Global\{{001CC0B3-8C37-4D6F-AE16-755EA7CE1900}}-{0}";

		#endregion

		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="ApplicationInstanceEnforcer"/> class.
		/// </summary>
		/// <param name="mutexName">Name of the mutex to use for instance enforcement.</param>
		public ApplicationInstanceEnforcer(string mutexName)
		{
			// A null name becomes empty, giving the GUID name with a trailing dash.
			MutexName = mutexName ?? string.Empty;

			// only suffix the instance if no explicit scope is included - i.e. Local\, Session\, Global\, etc.
			if (MutexName.IndexOf('\\') < 0)
				MutexName = string.Format(CultureInfo.InvariantCulture,InstanceMutexNameFormat,MutexName);
            
			Startup();
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="ApplicationInstanceEnforcer"/> class.
		/// </summary>
		~ApplicationInstanceEnforcer()
		{
			// Runs only if Dispose was never called, since Dispose suppresses finalization.
			Dispose();
		}

		#endregion

		#region Public methods

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			if (instanceMutex != null)
			{
				instanceMutex.Close();
				instanceMutex = null;
			}
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Shuts down this instance.
		/// </summary>
		public void Shutdown()
		{
			Dispose();
		}

		#endregion

		#region Public properties

		/// <summary>
		/// Gets the name of the instance mutex object this instance is using.
		/// </summary>
		public string MutexName { get; private set; }
	
		/// <summary>
		/// Gets whether this process is the only instance active of the application.
		/// </summary>
		public bool IsOnlyInstance { get; private set; }

		#endregion

		#region Private helphers
		
		private void Startup()
		{
            bool created;
            var securitySettings = new MutexSecurity();
            // Full control for authenticated users lets processes under other accounts open the
            // same global mutex.
            securitySettings.SetAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), MutexRights.FullControl, AccessControlType.Allow));

            // created is false when the name already exists, which marks this process as a second
            // instance. The name stays held until Dispose closes the handle.
            instanceMutex = new Mutex(true, MutexName, out created, securitySettings);
			IsOnlyInstance = created;
		}

		#endregion
	}
}
