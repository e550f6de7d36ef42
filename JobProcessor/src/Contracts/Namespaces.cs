/*
 * Holds a single namespace URI string constant named Beacon.
 */
namespace ElteLix.PrintAgent.Contracts
{
    public static class Namespaces
    {
        public const string Beacon = "http://www.evritro.example/Beacon";
    }
}
