// Stand-in for the game's Sign (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class Sign : MonoBehaviour
{
    private void UpdateText()
    {
    }
}
