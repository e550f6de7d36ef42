/*
 * Contract for a named check that returns a fault message.
 */
namespace ElteLix.PrintAgent.PrintTracker
{
    interface IFaultTest
    {
        bool IsFaulted(out string errorMessage);
        string TestName { get; }
    }
}
