// Stand-in for the game's SoftReferenceableAssets library. The mod only imports the namespace;
// this type is here so that the namespace exists.
namespace SoftReferenceableAssets
{
    public struct AssetID { }
}
