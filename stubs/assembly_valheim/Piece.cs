// Stand-in for the game's Piece (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
    }
}
