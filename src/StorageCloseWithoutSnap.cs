using HarmonyLib;

namespace ControllerForge
{
    // Before the inventory hides, the crafting skin or the combined storage view is
    // hidden immediately, so the panel does not snap back for a frame.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
    internal static class StorageCloseWithoutSnapPatch
    {
        /// <summary>
        /// Runs before Hide so the view is gone before the hide animation starts.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance)
        {
            // Crafting takes precedence; storage is hidden only when crafting is not open.
            if (InventoryPanels.Crafting) CraftingSkin.HideImmediately(__instance);
            else if (DualInventory.CombinedStorage) StorageViewGeometry.HideImmediately(__instance);
        }
    }
}
