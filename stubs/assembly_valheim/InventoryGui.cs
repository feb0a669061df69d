// Stand-in for the game's InventoryGui (assembly_valheim): only what OblaLin uses.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    private Container m_currentContainer;
    private InventoryGrid m_containerGrid;
    private Animator m_animator;

    private void Awake()
    {
        instance = this;
    }

    // ChestGridReset hangs on UpdateContainer every frame.
    private void Update()
    {
        UpdateContainer(Player.m_localPlayer);
    }

    public static bool IsVisible()
    {
        return instance != null && instance.m_animator != null && instance.m_animator.GetBool("visible");
    }

    /// <summary>
    /// This stub's container update is empty, though Update calls it every frame; in the game it
    /// shows or hides the container panel and refreshes its grid for the opened chest.
    /// </summary>
    private void UpdateContainer(Player player)
    {
    }

    private void UpdateRecipe(Player player, float dt)
    {
    }

    private void UpdateInventoryWeight(Player player)
    {
    }

    private void UpdateContainerWeight()
    {
    }
}
