using HarmonyLib;
using UnityEngine;
using Xunit;

public class PanelRuleTests
{
    private static Recipe For(string item)
    {
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>();
        return recipe;
    }

    [Fact]
    public void RecipesFallIntoArmorWeaponsArrowsOrNone()
    {
        using (new Session())
        {
            Assert.Equal(CraftingCategory.Armor, CraftingCategories.Of(For("HelmetLeather")));
            Assert.Equal(CraftingCategory.Weapons, CraftingCategories.Of(For("ShieldWood")));
            Assert.Equal(CraftingCategory.Weapons, CraftingCategories.Of(For("SledgeStagbreaker")));
            Assert.Equal(CraftingCategory.Arrows, CraftingCategories.Of(For("ArrowFire")));
            Assert.Equal(CraftingCategory.All, CraftingCategories.Of(For("KnifeButcher")));
            Assert.Equal(CraftingCategory.All, CraftingCategories.Of(For("BeltStrength")));
        }
    }

    [Fact]
    public void VisibleGroupsFollowTheOpenPanel()
    {
        using (var session = new Session())
        {
            var prefix = AccessTools.Method(typeof(InventoryVisibleGroupsPatch), "Prefix");
            int Group(int asked)
            {
                object[] args = { session.Gui, asked };
                prefix.Invoke(null, args);
                return (int)args[1];
            }
            Assert.Equal(1, Group(0));
            Assert.Equal(1, Group(3));
            InventoryPanels.Stats = true;
            Assert.Equal(2, Group(0));
            InventoryPanels.Stats = false;
            InventoryPanels.Crafting = true;
            Assert.Equal(3, Group(1));
            session.Player.SetCraftingStation(World.Workbench);
            InventoryPanels.WorkstationPlayerFocus = true;
            Assert.Equal(1, Group(3));
            InventoryPanels.Crafting = InventoryPanels.WorkstationPlayerFocus = false;
            DualInventory.StorageOpening = true;
            Assert.Equal(0, Group(2));
            DualInventory.StorageOpening = false;
        }
    }

    [Fact]
    public void CraftingAndChestWithholdTheirButtonsFromTheGame()
    {
        using (var session = new Session())
        {
            var down = AccessTools.Method(typeof(InventoryCraftSwitchPatch), "Down");
            bool Passes(string button) => (bool)down.Invoke(null, new object[] { button });
            session.Tap("Y");
            session.Tap("RB");
            session.Frames(1, "X", "DPadLeft", "A");
            Assert.False(Passes("JoyButtonX"));
            Assert.False(Passes("JoyDPadLeft"));
            Assert.True(Passes("JoyButtonA"));
            session.Tap("B");
            session.Gui.Show(World.Chest);
            session.Frames(1, "LStickUp", "RB", "A");
            Assert.False(Passes("JoyLStickUp"));
            Assert.False(Passes("JoyTabRight"));
            Assert.True(Passes("JoyButtonA"));
        }
    }

    [Fact]
    public void GearSpecsShowOnlyInTheGearView()
    {
        using (var session = new Session())
        {
            Assert.False(GearSpecsPanel.CanShow());
            session.Frames(18, "Y");
            Assert.True(GearSpecsPanel.CanShow());
            session.Tap("RB");
            Assert.True(GearSpecsPanel.CanShow());
            session.Tap("B");
            session.Tap("Y");
            Assert.False(GearSpecsPanel.CanShow());
            session.Tap("B");
            session.Gui.Show(World.Chest);
            Assert.False(GearSpecsPanel.CanShow());
        }
    }
}
