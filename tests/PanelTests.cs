/*
 * Drives the inventory views through Session with button taps and checks what they show and where
 * focus goes. The chest view splits focus between group 0 and two storage areas and moves items
 * with stick presses. Crafting gains category tabs only at a workbench, and those tabs follow the
 * All-tab setting and handle an empty category. Start toggles gear specs and saves the setting.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class PanelTests
{
    /// <summary>
    /// Find gives null for a missing path and Unity's bool test is false for it, so a missing panel
    /// counts as hidden.
    /// </summary>
    private static bool Shown(Transform parent, string path)
    {
        Transform found = parent.Find(path);
        return found && found.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Item names of the offered recipes in list order, so a tab's filtering compares as an array.
    /// </summary>
    private static string[] Recipes(InventoryGui gui) =>
        gui.GetAvailableRecipes().Select(pair => pair.Recipe.m_item.m_itemData.m_shared.m_name).ToArray();

    [Fact]
    public void ChestViewSplitsFocusOverThreeAreasAndTakesOrStacksAll()
    {
        using (var session = new Session())
        {
            session.Gui.Show(World.Chest);
            session.Frames(2);
            Assert.Equal(0, session.Gui.GetActiveGroup());
            Assert.True(Shown(session.Gui.m_player, "ControllerInventory_Weapons"));
            Assert.Equal("SUPPLIES", session.Gui.m_player.Find("ControllerInventory_Main/Title").GetComponent<TMP_Text>().text);
            Assert.True(Shown(session.Gui.m_container, "ControllerForgeChestFrame"));
            Assert.Equal("L1\nCYCLE", session.Gui.m_player.Find("ControllerInventory_Weapons/ControllerStorageL1Cycle/Label").GetComponent<TMP_Text>().text);
            // LB moves focus from group 0 to storage group 1, landing on the area that
            // StorageAreaSelected(false) reports.
            session.Tap("LB");
            Assert.Equal(1, session.Gui.GetActiveGroup());
            Assert.True(DualInventory.StorageAreaSelected(false));
            // Ten DPadRight steps never leave that area; only RB reaches the other area, and a
            // second RB returns focus to group 0.
            for (int step = 0; step < 10; step++) session.Tap("DPadRight");
            Assert.True(DualInventory.StorageAreaSelected(false));
            session.Tap("RB");
            Assert.True(DualInventory.StorageAreaSelected(true));
            session.Tap("RB");
            Assert.Equal(0, session.Gui.GetActiveGroup());

            // RS leaves the player with no wood, then LS empties the chest into the player, whose
            // wood is summed over all its stacks.
            session.Tap("RS");
            Assert.Null(session.Item("$item_wood"));
            session.Tap("LS");
            Assert.Empty(World.Chest.GetInventory().GetAllItems());
            Assert.Equal(55, session.Player.GetInventory().GetAllItems().Where(item => item.m_shared.m_name == "$item_wood").Sum(item => item.m_stack));
            session.Tap("B");
            Assert.Equal(0f, session.Gui.m_player.GetComponent<CanvasGroup>().alpha);
        }
    }

    [Fact]
    public void CraftingHasCategoryTabsAtTheWorkbenchAndStatsSelectSkills()
    {
        using (var session = new Session())
        {
            session.Tap("Y");
            // Without a station, RB moves focus to group 3, the crafting list: no tabs, only
            // hammer and hoe.
            session.Tap("RB");
            Assert.Equal(3, session.Gui.GetActiveGroup());
            Assert.Equal("CRAFTING", session.Gui.m_crafting.Find("ControllerCraftSkin/ControllerCraftHeader/ControllerCraftLabel").GetComponent<TMP_Text>().text);
            Assert.False(Shown(session.Gui.m_crafting, "ControllerCraftSkin/ControllerForgeCategories"));
            Assert.Equal(new[] { "$item_hammer", "$item_hoe" }, Recipes(session.Gui));
            // LB from crafting goes to group 2, the stats panel, with Skills selected.
            session.Tap("LB");
            Assert.Equal(2, session.Gui.GetActiveGroup());
            Assert.True(Shown(session.Gui.m_info, "ControllerStatsWood"));
            Assert.Equal("Skills", EventSystem.current.currentSelectedGameObject.name);
            session.Tap("B");

            // At a workbench the tabs and their DPad hint appear; two DPadRight steps from All,
            // past Armor, reach Weapons.
            session.Player.SetCraftingStation(World.Workbench);
            session.Tap("Y");
            Assert.True(Shown(session.Gui.m_crafting, "ControllerCraftSkin/ControllerForgeCategories"));
            Assert.True(Shown(session.Gui.m_crafting, "ControllerCraftSkin/ControllerCraftHeader/ControllerForge_CraftingDPad"));
            Assert.Equal(6, Recipes(session.Gui).Length);
            session.Tap("DPadRight");
            session.Tap("DPadRight");
            Assert.Equal(new[] { "$item_club", "$item_bow" }, Recipes(session.Gui));
            Assert.Equal(0.75f, session.Gui.m_recipeListRoot.GetChild(0).localScale.x);
            Assert.True(Shown(session.Gui.m_player, "ControllerInventory_CraftingSupplies"));
            // From crafting, RB enters group 1 on its other area, StorageAreaSelected(true), and a
            // second RB returns to group 3.
            session.Tap("RB");
            Assert.Equal(1, session.Gui.GetActiveGroup());
            Assert.True(DualInventory.StorageAreaSelected(true));
            session.Tap("RB");
            Assert.Equal(3, session.Gui.GetActiveGroup());
        }
    }

    [Fact]
    public void EmptyAndAllTabsFollowTheRecipesAndTheSetting()
    {
        using (var session = new Session("[Crafting]\nShow All Recipes Tab = false\n"))
        {
            // With the wood arrow recipe gone, the Arrows tab has nothing to list.
            ObjectDB.instance.m_recipes.RemoveAll(recipe => recipe.m_item.m_itemData.m_shared.m_name == "$item_arrow_wood");
            session.Player.SetCraftingStation(World.Workbench);
            session.Tap("Y");
            Transform tabs = session.Gui.m_crafting.Find("ControllerCraftSkin/ControllerForgeCategories");
            Assert.False(tabs.Find("ControllerForgeCategoryAll").gameObject.activeSelf);
            // With All hidden the selection opens on Armor, DPadLeft does not wrap past it, and
            // two steps right reach the empty Arrows tab.
            Assert.Equal(CraftingCategory.Armor, CraftingCategories.Selected);
            session.Tap("DPadLeft");
            Assert.Equal(CraftingCategory.Armor, CraftingCategories.Selected);
            session.Tap("DPadRight");
            session.Tap("DPadRight");
            Assert.Empty(Recipes(session.Gui));
            Assert.Contains(session.Gui.m_crafting.GetComponentsInChildren<TMP_Text>(), text => text.text == "No recipes in this category");
        }
    }

    [Fact]
    public void StartShowsTheHighlightedGearSpecsAndSavesTheSetting()
    {
        using (var session = new Session())
        {
            Transform canvas = session.Gui.transform.parent;
            session.Tap("Y");
            // Start outside the gear view leaves the setting at its false default.
            session.Tap("Start");
            Assert.False(ControllerForgePlugin.ShowGearSpecs.Value);
            session.Tap("Y");
            // Y is tapped to close, then held 18 frames to open the gear view; one more frame
            // passes before the toggle label is read.
            session.Frames(18, "Y");
            session.Frames(1);
            Assert.Equal("Toggle On", canvas.Find("ControllerForge_GearSpecsToggle/ToggleLabel").GetComponent<TMP_Text>().text);
            // Start in the gear view turns the setting on, writes it to the file and shows the
            // highlighted flint axe.
            session.Tap("Start");
            Assert.True(ControllerForgePlugin.ShowGearSpecs.Value);
            Assert.Contains("Show Gear Specs = true", File.ReadAllText(session.ConfigFile));
            Assert.StartsWith("<b>Flint axe</b>", canvas.Find("ControllerForge_GearSpecs/GearSpecsText").GetComponent<TMP_Text>().text);
            Assert.Equal("Toggle Off", canvas.Find("ControllerForge_GearSpecsToggle/ToggleLabel").GetComponent<TMP_Text>().text);
            session.Tap("f9");
            Assert.False(canvas.Find("ControllerForge_GearSpecs").gameObject.activeSelf);
        }
    }
}
