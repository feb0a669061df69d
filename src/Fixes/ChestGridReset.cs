/*
 * Runs after each container update of the inventory panel. When the open panel moves from one
 * owned container to another, it scrolls the container grid back to the top. The last owned
 * container seen is held in a static field shared across calls. It is cleared when no container is
 * open, so the next one opened counts as the first.
 */
using HarmonyLib;
using UnityEngine;

namespace OblaLin.Fixes
{
    // The container grid keeps its scroll position across containers. When the visible panel switches to a different owned
    // container, the grid view is reset to the top.
    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class ChestGridReset
    {
        private static readonly AccessTools.FieldRef<InventoryGui, Container> Current =
            AccessTools.FieldRefAccess<InventoryGui, Container>("m_currentContainer");
        private static readonly AccessTools.FieldRef<InventoryGui, InventoryGrid> Grid =
            AccessTools.FieldRefAccess<InventoryGui, InventoryGrid>("m_containerGrid");
        private static readonly AccessTools.FieldRef<InventoryGui, Animator> AnimatorRef =
            AccessTools.FieldRefAccess<InventoryGui, Animator>("m_animator");

        /// <summary>
        /// Compared by reference; being static, it tracks a single panel.
        /// </summary>
        private static Container _last;
        private static bool _logged;

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            Animator anim = AnimatorRef(__instance);
            if (anim == null || !anim.GetBool("visible")) return;
            Container cont = Current(__instance);
            if (cont == null) { _last = null; return; }
            // Containers this client doesn't own leave _last unchanged, so a switch is judged
            // against the last owned container.
            if (!cont.IsOwner()) return;

            if (cont == _last) return;
            bool wasOpen = _last != null;
            _last = cont;
            if (!wasOpen) return; // first container seen: nothing to reset

            InventoryGrid grid = Grid(__instance);
            if (grid == null) return;
            grid.ResetView();
            // Only the first reset is logged.
            if (!_logged)
            {
                _logged = true;
                Plugin.Log.LogDebug($"[OblaLin] container switched to {cont.name} while open; reset its grid scroll to the top");
            }
        }
    }
}
