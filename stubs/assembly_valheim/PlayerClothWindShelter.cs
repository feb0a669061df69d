// Stand-in for the game's PlayerClothWindShelter (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class PlayerClothWindShelter : MonoBehaviour
{
    public Component m_cloth;

    // ClothShelterNoCloth's transpiler reroutes the ZLog.LogError call here.
    private void Awake()
    {
        if (m_cloth == null) ZLog.LogError("PlayerClothWindShelter has no cloth");
    }

    public void SetPlayer(Player player)
    {
    }
}
