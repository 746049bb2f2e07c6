/*
 * Tests the rules of DualInventory and OfferSlot. The list and position helpers take plain keys
 * and vectors and are checked directly. The capacity, gear and offer rules need game objects, so
 * those tests run inside a Session, which the using block disposes at the end of each test.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class InventoryRuleTests
{
    /// <summary>
    /// Returns the prefab's own ItemData object, not a copy; the quota test calls Clone on it
    /// before passing it on.
    /// </summary>
    private static ItemDrop.ItemData Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData;

    [Fact]
    public void UpdateCellsKeepsTheOrderFillsHolesAndTrimsToTwenty()
    {
        // Current order 5,3,9 against keys 3,5,7: 5 and 3 keep their order, 9 is not a key and
        // drops out, and 7 fills the hole. The extras 1 and 2 follow, and the other 15 cells are
        // padded with -1 to make 20.
        var cells = new List<int> { 5, 3, 9 };
        DualInventory.UpdateCells(cells, new List<int> { 3, 5, 7 }, new List<int> { 1, 2 });
        Assert.Equal(new[] { 5, 3, 7, 1, 2 }, cells.GetRange(0, 5));
        Assert.Equal(20, cells.Count);
        Assert.All(cells.GetRange(5, 15), cell => Assert.Equal(-1, cell));

        // Twenty-five keys, all already placed, still come out as exactly twenty cells.
        var full = new List<int>();
        for (int key = 0; key < 25; key++) full.Add(key);
        DualInventory.UpdateCells(full, new List<int>(full), new List<int>());
        Assert.Equal(20, full.Count);
    }

    [Fact]
    public void UpdateSplitCellsPutsWeaponsFirstGearSecondAndKeepsOverflow()
    {
        // Nine gear keys meet an eight-cell gear block: 50 to 57 fill cells 8 to 15 and the ninth,
        // 58, lands in cell 16. Weapons 10 and 11 take cells 0 and 1, the old 40 is in no list and
        // is gone, and extra 1 still appears somewhere.
        var cells = new List<int> { 40 };
        var gear = new List<int>();
        for (int key = 50; key < 59; key++) gear.Add(key);
        DualInventory.UpdateSplitCells(cells, new List<int> { 10, 11 }, gear, new List<int> { 1, 2 });
        Assert.Equal(new[] { 10, 11 }, cells.GetRange(0, 2));
        Assert.Equal(new[] { 50, 51, 52, 53, 54, 55, 56, 57 }, cells.GetRange(8, 8));
        Assert.Equal(58, cells[16]);
        Assert.Contains(1, cells);
        Assert.DoesNotContain(40, cells);
    }

    [Fact]
    public void NextSlotTakesTheNearestCellAheadThenTheLeastSideways()
    {
        var positions = new Dictionary<int, Vector2>
        {
            { 0, new Vector2(0, 0) }, { 1, new Vector2(70, 0) }, { 2, new Vector2(140, 0) },
            { 3, new Vector2(60, -70) }, { 4, new Vector2(0, -70) }, { 5, new Vector2(75, 40) },
        };
        // From 0 moving down, cells 4 and 3 are both 70 ahead, and 4 wins with 0 sideways against
        // 60. From 1, cell 3 is 10 sideways against 70 for cell 4. From 2 nothing lies to the
        // right, so it stays 2. Unknown key 99 with no direction gives 0.
        Assert.Equal(1, DualInventory.NextSlot(positions, 0, 1, 0));
        Assert.Equal(4, DualInventory.NextSlot(positions, 0, 0, -1));
        Assert.Equal(3, DualInventory.NextSlot(positions, 1, 0, -1));
        Assert.Equal(2, DualInventory.NextSlot(positions, 2, 1, 0));
        Assert.Equal(0, DualInventory.NextSlot(positions, 99, 0, 0));
    }

    [Fact]
    public void GearColumnsTakeOnlyTheirItems()
    {
        using (var session = new Session())
        {
            ItemDrop.ItemData axe = session.Item("$item_axe_flint"), bow = session.Item("$item_bow");
            // Per these asserts, gear box cell 7 takes the flint axe, cell 0 refuses the bow and
            // cell 8 takes it.
            Assert.True(DualInventory.FitsMainGearBox(7, axe));
            Assert.False(DualInventory.FitsMainGearBox(0, bow));
            Assert.True(DualInventory.FitsMainGearBox(8, bow));
        }
    }

    [Fact]
    public void SupplyQuotaIsTwentyCellsButStacksStillFill()
    {
        using (var session = new Session())
        {
            Inventory inventory = session.Player.GetInventory();
            session.Tap("Y");
            session.Tap("Y");
            // Fourteen stacks of 50 stone leave empty slots in the grid, yet the Resin pickup is
            // refused, so the limit here is the quota and not free space.
            for (int stack = 0; stack < 14; stack++) World.Give("Stone", 50);
            Assert.NotEqual(0, inventory.GetEmptySlots());
            Assert.False(session.Player.Pickup(ObjectDB.instance.GetItemPrefab("Resin")));
            ItemDrop.ItemData resin = Prefab("Resin").Clone();
            // Wood still has capacity for 20 but not 21, and the chest inventory takes resin under
            // the same check.
            Assert.True(DualInventory.HasSupplyCapacity(inventory, Prefab("Wood").Clone(), 20));
            Assert.False(DualInventory.HasSupplyCapacity(inventory, Prefab("Wood").Clone(), 21));
            Assert.True(DualInventory.HasSupplyCapacity(World.Chest.GetInventory(), resin, 1));
        }
    }

    [Fact]
    public void OfferTakesGearAmmoPotionsBonesBossItemsAndDisplayableItemsButNeverWoodStoneOrCoins()
    {
        using (var session = new Session())
        {
            // Prefab 0 is made an offering bowl whose boss item is Resin, prefab 2 an armor stand
            // slot that takes materials, and DeerHide gets an attach_skin child. These setups are
            // what make Resin, a material and DeerHide acceptable below.
            OfferingBowl bowl = ZNetScene.instance.m_prefabs[0].GetComponent<OfferingBowl>();
            bowl.m_bossItem = ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>();
            ArmorStand stand = ZNetScene.instance.m_prefabs[2].GetComponent<ArmorStand>();
            stand.m_slots[0].m_supportedTypes.Add(ItemDrop.ItemData.ItemType.Material);
            new GameObject("attach_skin").transform.SetParent(ObjectDB.instance.GetItemPrefab("DeerHide").transform, false);
            foreach (string allowed in new[] { "Club", "ArrowFlint", "MeadStaminaMinor", "WitheredBone", "Resin", "TrophyBoar", "DeerHide" })
                Assert.True(OfferSlot.Allowed(Prefab(allowed)), allowed);
            foreach (string refused in new[] { "Flint", "Honey", "Pukeberries" })
                Assert.False(OfferSlot.Allowed(Prefab(refused)), refused);

            // With Coins as the boss item and the prefab list one longer, Coins, Wood and Stone
            // must still be refused.
            bowl.m_bossItem = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>();
            ZNetScene.instance.m_prefabs.Add(new GameObject("refresh"));
            foreach (string refused in new[] { "Coins", "Wood", "Stone" }) Assert.False(OfferSlot.Allowed(Prefab(refused)), refused);
        }
    }
}
