// Stand-in for the game's RoomConnection (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class RoomConnection : MonoBehaviour
{
}
