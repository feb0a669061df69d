// Stand-in for the game's Vagon (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Vagon : MonoBehaviour
{
}
