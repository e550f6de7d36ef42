namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Describes what type of agent download.
    /// </summary>
    public enum AgentDownloadType
    {
        /// <summary>
        /// Invalid value.
        /// </summary>
        Unknown = -1,

        /// <summary>
        /// Full Windows installer.
        /// </summary>
        WindowsFullInstaller = 0,

        /// <summary>
        /// Windows update.
        /// </summary>
        WindowsUpdate = 1,

        /// <summary>
        /// Device collection rules.
        /// </summary>
        DeviceCollectionRules = 2,

        /// <summary>
        /// Full Mac installer.
        /// </summary>
        MacFullInstaller = 100,

        /// <summary>
        /// Mac update.
        /// </summary>
        MacUpdate = 101,

        /// <summary>
        /// Full JalviTor installer.
        /// </summary>
        JalvitorFullInstaller = 200,

        /// <summary>
        /// JalviTor update.
        /// </summary>
        JalvitorUpdate = 201,

        /// <summary>
        /// Full OpenId Linux installer.
        /// </summary>
        OpenIdLinuxFullInstaller = 300,

        /// <summary>
        /// OpenId Linux update.
        /// </summary>
        OpenIdLinuxUpdate = 301
    }
}
