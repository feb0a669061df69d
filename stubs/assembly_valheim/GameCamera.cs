// Stand-in for the game's GameCamera (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private void Awake()
    {
        instance = this;
    }
}
