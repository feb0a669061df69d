// Stand-in for the game's ZNetPeer (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;
    public ZRpc m_rpc = new ZRpc();
    public string m_playerName = "";
    public bool m_server;

    public bool IsReady()
    {
        return true;
    }

    public Vector3 GetRefPos()
    {
        return m_refPos;
    }
}
