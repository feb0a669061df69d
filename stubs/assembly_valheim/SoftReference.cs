// Stand-in for the game's SoftReferenceableAssets.SoftReference<T> (assembly_valheim): only what OblaLin uses.
namespace SoftReferenceableAssets
{
    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public string m_assetID;
        public T Asset;

        public bool IsValid
        {
            get { return m_assetID != null; }
        }

        public void Load()
        {
        }

        public void Release()
        {
        }
    }
}
