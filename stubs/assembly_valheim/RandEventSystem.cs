// Stand-in for the game's RandEventSystem (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;

    private void Awake()
    {
        instance = this;
    }

    public void PrepareSave()
    {
    }
}
