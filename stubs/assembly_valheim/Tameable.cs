// Stand-in for the game's Tameable (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Tameable : MonoBehaviour
{
}
