// Stand-in for the game's Recipe (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Recipe : Object
{
    public bool m_requireOnlyOneIngredient;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}
