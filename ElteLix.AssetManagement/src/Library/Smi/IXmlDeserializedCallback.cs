/*
 * Contract for a single callback, OnXmlDeserialized, that takes no arguments and returns nothing.
 */
namespace ElteLix.AssetManagement.Library.Smi
{
    public interface IXmlDeserializedCallback
    {
        void OnXmlDeserialized();
    }
}
