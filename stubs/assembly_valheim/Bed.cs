// Stand-in for the game's Bed (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Bed : MonoBehaviour
{
    // LoadingWait: current while the local profile's custom spawn point is this bed.
    public bool IsCurrent()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile != null && profile.HaveCustomSpawnPoint() && profile.GetCustomSpawnPoint() == transform.position;
    }
}
