/*
 * Checks two rules behind the inventory panels: which crafting category tab a recipe's item falls
 * into, and when the gear specs panel may show.
 */
using UnityEngine;
using Xunit;

public class PanelRuleTests
{
    /// <summary>
    /// A bare Recipe with only its item set, taken from the named prefab's ItemDrop.
    /// </summary>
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
            // All is the answer for items in none of the three tabs, such as the butcher knife and
            // a belt.
            Assert.Equal(CraftingCategory.All, CraftingCategories.Of(For("KnifeButcher")));
            Assert.Equal(CraftingCategory.All, CraftingCategories.Of(For("BeltStrength")));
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
            session.Tap("B");
            // Showing the chest view turns the specs off again.
            session.Gui.Show(World.Chest);
            Assert.False(GearSpecsPanel.CanShow());
        }
    }
}
