// Stand-in for the game's PersistentEventSystem (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class PersistentEventSystem : MonoBehaviour
{
    public static PersistentEventSystem instance;

    private void Awake()
    {
        instance = this;
    }

    public void PrepareSave()
    {
    }
}
