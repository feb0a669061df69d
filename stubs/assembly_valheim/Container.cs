// Stand-in for the game's Container (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Container : MonoBehaviour
{
    public bool IsOwner()
    {
        ZNetView nview = GetComponent<ZNetView>();
        return nview != null && nview.IsOwner();
    }

    // ContainerLinesDebug transpiler: each request method logs through ZLog.Log.
    private void RPC_RequestOpen(long uid, long playerID)
    {
        ZLog.Log("Container open request from " + uid);
    }

    private void RPC_RequestStack(long uid, long playerID)
    {
        ZLog.Log("Container stack request from " + uid);
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        ZLog.Log("Container take-all request from " + uid);
    }
}
