// Stand-in for the game's ZDOConnectionHashData (assembly_valheim): only what OblaLin uses.
public class ZDOConnectionHashData
{
    public ZDOExtraData.ConnectionType m_type;
    public int m_hash;

    public ZDOConnectionHashData(ZDOExtraData.ConnectionType type, int hash)
    {
        m_type = type;
        m_hash = hash;
    }
}
