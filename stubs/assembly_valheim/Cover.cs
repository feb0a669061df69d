// Stand-in for the game's Cover (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Cover
{
    public static bool IsUnderRoof(Vector3 startPos)
    {
        return false;
    }
}
