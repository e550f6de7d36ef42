/*
 * Hashes a string by delegating to the contracts' HashedString.Sha512Fold.
 */
namespace ElteLix.PrintAgent
{
    public static class InformationProtectionHelper
    {
        public static string Hash(string str)
        {
            return Contracts.HashedString.Sha512Fold(str);
        }
    }
}
