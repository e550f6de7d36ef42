namespace ElteLix.ManagedPrintServices.Client.Agent.Configuration.Contracts
{
    /// <summary>
    /// The root view model the bootstrapper displays (RootViewModel).
    /// </summary>
    public interface IShell
    {
    }
}
