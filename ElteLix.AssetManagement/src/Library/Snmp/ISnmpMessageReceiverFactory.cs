namespace ElteLix.AssetManagement.Library.Snmp
{
    /// <summary>
    /// Factory Interface to create SnmpMessageReceivers.
    /// </summary>
    public interface ISnmpMessageReceiverFactory
    {
        /// <summary>
        /// Each call gives a new receiver, which the caller owns and must dispose.
        /// </summary>
        ISnmpMessageReceiver CreateMessageReceiver();
    }
}
