namespace ElteLix.PrintAgent.Interop
{
    /// <summary>
    /// The machine id and type the native host hands in through the key bag of
    /// PrintAgentInterop.Initialize ("id:type", see PrintAgentController).
    /// </summary>
    public interface IMachineIdProvider
    {
        string ReceiveMachineIdAndType();

        bool UseReceivedMachineIdAndType();
    }
}
