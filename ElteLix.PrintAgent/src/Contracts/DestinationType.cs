namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Type of destination for job routing.
    /// </summary>
    public enum DestinationType
    {
        /// <summary>Unknown destination.</summary>
        Unknown = 0,

        /// <summary>Network destination.</summary>
        Network = 1,

        /// <summary>Local destination.</summary>
        Local   = 2,

        /// <summary>Fax destination.</summary>
        Fax     = 3,

        /// <summary>File destination</summary>
        File    = 4,

        /// <summary>Ignore destination.</summary>
        Ignore  = 5
    };
}
