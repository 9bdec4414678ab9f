// Stand-in for the game's SoftReferenceableAssets library: a reference to an asset that is
// already loaded, as the location table holds its prefabs.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public T Asset;
        public SoftReference(T asset) => Asset = asset;
        public string Name => Asset ? Asset.name : "";
    }
}
