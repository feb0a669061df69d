// Stand-in for the game's FejdStartup (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public void Awake()
    {
        instance = this;
    }

    private void Start()
    {
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}
