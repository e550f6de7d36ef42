namespace ElteLix.SecureRelease.Contracts
{
    /// <summary>
    /// Contract settings shared by the data contracts.
    /// </summary>
    public static class ConfigurationData
    {
        /// <summary>
        /// The 'namespace' of the data contracts.
        /// </summary>
        public const string DataContractNamespace = Constants.Namespace;
    }
}
