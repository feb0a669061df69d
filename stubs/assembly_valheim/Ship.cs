// Stand-in for the game's Ship (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Ship : MonoBehaviour
{
}
