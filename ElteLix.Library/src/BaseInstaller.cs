using System;
using System.Collections;
using System.Configuration.Install;

namespace ElteLix.Library {
	/// <summary>
	/// Overrides the default .NET Installer to wrap the standard entry point methods in a
	/// ToF.NET Log.ReportException try/catch block.
	/// </summary>
	public class BaseInstaller : Installer {
		#region Constructors
		/// <summary>
		/// The constructor just calls down to the default .NET Installer constructor.
		/// </summary>
		public BaseInstaller() {}
		#endregion
		
		#region Public methods
		/// <summary>
		/// Sealed so every install passes through the logging wrapper; derived classes extend it
		/// through OnInstall instead.
		/// </summary>
		public sealed override void Install(IDictionary stateSaver) {
			try {
				Log.ReportDebug("[BaseInstaller.Install] Installing from {0}", GetType().Assembly.FullName);
				
				// Validate that any required parameters for a major upgrade were specified...
				if (IsMajorUpgrade) {
					// A major upgrade with no PreviousVersion parameter fails here, before
					// base.Install changes anything.
					AssertContextParameter(PreviousVersionParameter);
				}
				
				// Do default .NET handling...
				base.Install(stateSaver);
				
				// Do custom handling...
				OnInstall(stateSaver);
			}
			catch (Exception exc) {
				Log.ReportException(exc);
				// Rethrown after logging so the installer framework still sees the failure and
				// starts a rollback.
				throw;
			}
		}

		/// <summary>
		/// Sealed like Install; derived commit work goes in OnCommit, which runs after base.Commit.
		/// </summary>
		public sealed override void Commit(IDictionary savedState) {
			try {
				Log.ReportDebug("[BaseInstaller.Commit] Committing from {0}", GetType().Assembly.FullName);
				
				// Do default .NET handling...
				base.Commit(savedState);
				
				// Do custom handling...
				OnCommit(savedState);
			}
			catch (Exception exc) {
				Log.ReportException(exc);
				throw;
			}
		}

		/// <summary>
		/// Unlike Install and Commit, failures here are logged and not rethrown, so a failing
		/// rollback never stops the caller.
		/// </summary>
		public sealed override void Rollback(IDictionary savedState) {
			try {
				Log.ReportDebug("[BaseInstaller.Rollback] Rolling back from {0}", GetType().Assembly.FullName);
				
				// Do default .NET handling...
				base.Rollback(savedState);
				
				// Do custom handling...
				OnRollback(savedState);
			}
			catch (Exception exc) {
				Log.ReportException(exc);
			}
		}

		/// <summary>
		/// Failures are swallowed after logging, the same as Rollback, so an uninstall error never
		/// reaches the caller.
		/// </summary>
		public sealed override void Uninstall(IDictionary savedState) {
			try {
				Log.ReportDebug("[BaseInstaller.Uninstall] Uninstalling from {0}", GetType().Assembly.FullName);
				
				// Validate that any required parameters for a major upgrade were specified...
				if (IsMajorUpgrade) {
					// A missing PreviousVersion on a major upgrade throws, but the catch below
					// only logs it, so base.Uninstall and OnUninstall are both skipped.
					AssertContextParameter(PreviousVersionParameter);
				}

				// Do default .NET handling...
				base.Uninstall(savedState);
				
				// Do custom handling...
				OnUninstall(savedState);
			}
			catch (Exception exc) {
				Log.ReportException(exc);
			}
		}
		#endregion
		#region Private stuff
		/// <summary>
		/// Validates that a specific installation context parameter has been declared.
		/// </summary>
		/// <param name="parameterName">The name of the parameter to check for.</param>
		/// <exception cref="ArgumentException">Thrown if the named parameter is not defined.</exception>
		protected void AssertContextParameter(string parameterName) {
			// Only presence is checked; a parameter given with an empty value still passes.
			if (!Context.Parameters.ContainsKey(parameterName)) {
				throw new ArgumentException(Properties.SR.ContextParameterNotSpecified, parameterName);
			}
		}
		
		/// <summary>
		/// Performs the custom derived class installation processing.
		/// </summary>
		/// <param name="savedState">The state of the installation process.</param>
		protected virtual void OnInstall(IDictionary savedState) {
			// Do nothing by default.
		}
		
		/// <summary>
		/// Performs the custom derived class commit processing.
		/// </summary>
		/// <param name="savedState">The state of the installation process.</param>
		/// <remarks>
		/// This method is called after the installation process is complete. At this point all
		/// operations within the installation process should be committed and rollback is no
		/// longer possible.
		/// </remarks>
		protected virtual void OnCommit(IDictionary savedState) {
			// Do nothing by default.
		}
		
		/// <summary>
		/// Rolls back changes made during the installation process.
		/// </summary>
		/// <param name="savedState">The state of the installation process.</param>
		/// <remarks>
		/// This method is called if the Install method already called by Installer.Execute fails.
		/// Custom installers override this method to undo the changes to the target computer that
		/// were made by the overridden Install method. The overridden method must uninstall any
		/// settings, configurations, or components it has installed during the overridden Install
		/// call when the InstallContext contains the parameter /RollBack.
		/// </remarks>
		protected virtual void OnRollback(IDictionary savedState) {
			// Do nothing by default.
		}
		
		/// <summary>
		/// Performs the custom derived class uninstall processing.
		/// </summary>
		/// <param name="savedState">The state of the installation process.</param>
		protected virtual void OnUninstall(IDictionary savedState) {
			// Do nothing by default.
		}
		
		/// <summary>
		/// Gets the value of the IsMajorUpgrade parameter, indicating whether or not we are performing
		/// a major upgrade.
		/// </summary>
		protected bool IsMajorUpgrade {
			// True only when the parameter is present and reads as true; a missing parameter gives
			// false.
			get { return Context.IsParameterTrue(IsMajorUpgradeParameter); }
		}
		
		/// <summary>
		/// Gets the value of the IsMinorUpgradeOrPatch parameter, indicating whether or not we are performing
		/// a minor upgrade of patch installation.
		/// </summary>
		protected bool IsMinorUpgradeOrPatch {
			get { return Context.IsParameterTrue(IsMinorUpgradeOrPatchParameter); }
		}

		/// <summary>
		/// Gets the value of the PreviousVersion parameter, indicating the product version installed
		/// on the system prior to this upgrade.
		/// </summary>
		protected Version PreviousVersion {
			// Version parsing throws for a present but malformed value such as "1" or "abc"; only
			// a missing parameter falls back to 0.0.0.0.
			get {
				if (Context.Parameters.ContainsKey(PreviousVersionParameter)) {
					return new Version(Context.Parameters[PreviousVersionParameter]);
				}
				else {
					return new Version(0, 0, 0, 0);
				}
			}
		}

		/// <summary>The name of the installer parameter indicating whether or not we are performing a major upgrade.</summary>
		private const string IsMajorUpgradeParameter = "IsMajorUpgrade";
		
		/// <summary>The name of the installer parameter indicating whether or not we are performing a minor upgrade or patch installation.</summary>
		private const string IsMinorUpgradeOrPatchParameter = "IsMinorUpgradeOrPatch";

		/// <summary>The name of the installer parameter holding the product version installed on the system prior to this upgrade.</summary>
		private const string PreviousVersionParameter = "PreviousVersion";
		#endregion
	}
}
