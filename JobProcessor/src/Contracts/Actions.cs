using System;

namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Contains constants names of actions.
    /// </summary>
    public static class ActionNames
    {
        /// <summary>
        /// Uninstall action name.
        /// </summary>
        public const string Uninstall = "Uninstall";

        /// <summary>
        /// RemoteLogTransfer action name.
        /// </summary>
        public const string RemoteLogTransfer = "RemoteLogTransfer";
    }

    /// <summary>
    /// Interface for action component.
    /// </summary>
    public interface IAction
    {
        /// <summary>
        /// Gets action name as per interface class.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Execution of action.
        /// </summary>
        /// <param name="arg"> Action argument.</param>
        /// <returns> Result of executiom.</returns>
        bool Execute(object arg);
    }
}
