namespace ElteLix.PrintAgent.Contracts
{
    /// <summary>
    /// Semantic definition of a computer a printer is directly connected to.
    /// </summary>
    public interface ILocalMachine
    {
        /// <summary>
        /// Gets or sets computer name of the local system.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets IP address of the local system.
        /// </summary>
        string IPAddress { get; set; }

        /// <summary>
        /// Gets or sets local IP hostname.
        /// </summary>
        string Hostname { get; set; }

        /// <summary>
        /// Gets or sets operating system of the local system.
        /// </summary>
        string OperatingSystem { get; set; }
    }
}
