/*
 * Splits the crafting panel's recipes into Armor, Weapons and Arrows tabs, with an All tab when
 * the setting allows it. A Harmony prefix on UpdateRecipeList classifies each recipe, records
 * whether any tab applies, and removes recipes outside the selected tab. D-pad left and right at
 * the recipe list change the selection and rerun UpdateCraftingPanel, which refilters the list.
 * Selected and TabsVisible are static state shared by both paths, and the private InventoryGui
 * members are reached through reflection handles cached once.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

// Crafting tabs; All is shown only with "Show All Recipes Tab".
internal enum CraftingCategory { All, Armor, Weapons, Arrows }

internal static class CraftingCategories
{
    private static readonly FieldInfo CraftTimer = AccessTools.Field(typeof(InventoryGui), "m_craftTimer");
    private static readonly FieldInfo AvailableRecipes = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
    private static readonly MethodInfo UpdateCraftingPanel = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel");

    internal static CraftingCategory Selected { get; set; }
    // True at a station whose recipes hold at least one Armor, Weapons or Arrows recipe.
    internal static bool TabsVisible { get; set; }
    /// <summary>
    /// A setting that is still null counts as showing the All tab.
    /// </summary>
    internal static bool ShowAll =>
        ControllerForgePlugin.ShowAllCraftingTab == null || ControllerForgePlugin.ShowAllCraftingTab.Value;

    internal static void Reset(InventoryGui gui)
    {
        Selected = ShowAll ? CraftingCategory.All : CraftingCategory.Armor;
    }

    /// <summary>
    /// A craft timer of zero or more is treated as a craft in progress, and tab changes are refused
    /// while it lasts.
    /// </summary>
    internal static bool Busy(InventoryGui gui) => gui && (float)CraftTimer.GetValue(gui) >= 0f;

    internal static int RecipeCount(InventoryGui gui) => gui ? ((IList)AvailableRecipes.GetValue(gui)).Count : 0;

    internal static void Select(InventoryGui gui, CraftingCategory category)
    {
        // Choosing All while it is hidden, or choosing anything during a craft, leaves the
        // selection unchanged and does not refresh the panel.
        if (!gui || Busy(gui) || (category == CraftingCategory.All && !ShowAll)) return;
        Selected = category;
        UpdateCraftingPanel.Invoke(gui, null);
    }

    /// <summary>
    /// Ammo is checked before the item type, so any ammo item goes to Arrows. A recipe with no item
    /// data, or whose type matches no tab and which is not a wheel weapon, gets All and is listed
    /// only under the All tab.
    /// </summary>
    internal static CraftingCategory Of(Recipe recipe)
    {
        ItemDrop.ItemData item = recipe && recipe.m_item ? recipe.m_item.m_itemData : null;
        if (item == null || item.m_shared == null) return CraftingCategory.All;
        if (DualInventory.IsAmmo(item)) return CraftingCategory.Arrows;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Hands:
                return CraftingCategory.Armor;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
                return CraftingCategory.Weapons;
            default:
                return DualInventory.IsWheelWeapon(item) ? CraftingCategory.Weapons : CraftingCategory.All;
        }
    }
}

// Filters the game's recipe list to the selected tab while the crafting panel is shown.
[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class CraftingCategoryFilterPatch
{
    [HarmonyPrefix]
    private static void Prefix(List<Recipe> __0)
    {
        // TabsVisible is updated on every list update, even outside the crafting panel. When every
        // recipe is All, the list is left as it is.
        bool tabs = __0.Exists(recipe => CraftingCategories.Of(recipe) != CraftingCategory.All);
        CraftingCategories.TabsVisible = tabs;
        if (!tabs || !InventoryPanels.Crafting) return;
        if (CraftingCategories.Selected == CraftingCategory.All && !CraftingCategories.ShowAll)
            CraftingCategories.Selected = CraftingCategory.Armor;
        CraftingCategory selected = CraftingCategories.Selected;
        // Filters the game's own list argument in place, before the original method uses it.
        if (selected != CraftingCategory.All) __0.RemoveAll(recipe => CraftingCategories.Of(recipe) != selected);
    }
}

internal static class CraftingNavigation
{
    private static readonly MethodInfo SetRecipe = AccessTools.Method(typeof(InventoryGui), "SetRecipe");

    internal static void FocusFirst(InventoryGui gui)
    {
        SetRecipe.Invoke(gui, new object[] { 0, true });
    }

    // While the recipe list has focus, D-pad left/right move to the previous/next visible tab.
    internal static void Update(InventoryGui gui)
    {
        if (!gui || !InventoryPanels.Crafting || InventoryPanels.WorkstationPlayerFocus ||
            !CraftingCategories.TabsVisible || CraftingCategories.Busy(gui)) return;
        int step = WheelInput.Down("JoyDPadRight") ? 1 : WheelInput.Down("JoyDPadLeft") ? -1 : 0;
        if (step == 0) return;
        CraftingCategory first = CraftingCategories.ShowAll ? CraftingCategory.All : CraftingCategory.Armor;
        // Steps past either end are ignored. For example, Right from Arrows (3) gives 4, and Left
        // from Armor (1) with All hidden gives 0, below the first tab (1).
        int next = (int)CraftingCategories.Selected + step;
        if (next >= (int)first && next <= (int)CraftingCategory.Arrows)
            CraftingCategories.Select(gui, (CraftingCategory)next);
    }
}
