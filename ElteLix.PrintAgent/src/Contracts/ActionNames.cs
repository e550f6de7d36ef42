namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Known action names, to be used by services to infer the type of the invoked action. E.g.: A typeless action name might encapsulate some string argument.
    /// </summary>
    public static class ActionNames
    {
        /// <summary>
        /// Action name for uninstalling the Agent.
        /// </summary>
        public const string Uninstall = "Uninstall";

        /// <summary>
        /// Action name for transferring logs remotely.
        /// </summary>
        public const string RemoteLogTransfer = "RemoteLogTransfer";
    }
}
