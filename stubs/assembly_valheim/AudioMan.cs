// Stand-in for the game's AudioMan (assembly_valheim): only what OblaLin uses.
using System.Collections.Generic;
using UnityEngine;

public class AudioMan : MonoBehaviour
{
    public static AudioMan instance;
    public List<ZSFX> m_loopingSfx = new List<ZSFX>();

    private void Awake()
    {
        instance = this;
    }

    public void RegisterLoopingSound(ZSFX sfx)
    {
        m_loopingSfx.Add(sfx);
    }
}
