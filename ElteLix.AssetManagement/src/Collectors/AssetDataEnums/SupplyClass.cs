/*
 * Supply class codes; 2 has no name and lies between Other and the two classes.
 */
namespace ElteLix.AssetManagement.Collectors
{
    public static partial class AssetDataEnums
    {
    public enum SupplyClass
    {
        None = 0,
        Other = 1,
        SupplyThatIsConsumed = 3,
        ReceptacleThatIsFilled = 4
    }
}
}
