namespace ElteLix.SecureRelease.Contracts
{
    using System;

    /// <summary>
    /// Contains a list of constants specific to the contracts.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The 'namespace' of the contract. Note that this bears no relation what-so-ever to code namespaces.
        /// </summary>
        public const string Namespace = "http://schemas.evritro.example/SecureRelease/Contracts";

        /// <summary>
        /// The 'namespace' of the data contracts.
        /// </summary>
        public const string ContractsNamespace = Namespace;

        /// <summary>
        /// The 'namespace' of the services contracts.
        /// </summary>
        public const string ServicesNamespace = "http://schemas.evritro.example/SecureRelease/Services";

        /// <summary>
        /// The Version 1.0 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion10 = new Version(1, 0);

        /// <summary>
        /// The Version 2.0 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion20 = new Version(2, 0);

        /// <summary>
        /// The Version 2.1 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion21 = new Version(2, 1);

        /// <summary>
        /// The Version 3.0 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion30 = new Version(3, 0);

        /// <summary>
        /// The Version 3.1 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion31 = new Version(3, 1);

        /// <summary>
        /// The Version 3.2 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion32 = new Version(3, 2);

        /// <summary>
        /// The Version 3.3 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion33 = new Version(3, 3);

        /// <summary>
        /// The Version 3.4 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion34 = new Version(3, 4);

        /// <summary>
        /// The Version 4.0 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion40 = new Version(4, 0);

        /// <summary>
        /// The Version 4.1 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion41 = new Version(4, 1);

        /// <summary>
        /// The Version 4.2 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion42 = new Version(4, 2);

        /// <summary>
        /// The Version 4.3 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion43 = new Version(4, 3);

        /// <summary>
        /// The Version 4.4 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion44 = new Version(4, 4);

        /// <summary>
        /// The Version 4.5 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion45 = new Version(4, 5);

        /// <summary>
        /// The Version 4.6 of the contract.
        /// </summary>
        public static readonly Version InterfaceVersion46 = new Version(4, 6);
    }
}
