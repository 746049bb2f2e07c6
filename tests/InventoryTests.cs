/*
 * Drives a Session through button taps and held frames, then reads the result back from the
 * inventory GUI. Title gives a panel's heading, Cells maps each visible cell key to its binding
 * label, and Selected reads the grid's selected cell. Cell keys throughout are y*100+x. The tests
 * compare Key of an item with Selected and Cells entries, so the three must agree on that
 * encoding.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

public class InventoryTests
{
    private static string Title(Session session, string panel)
    {
        // Gives null when the panel is missing or inactive, which is how the gear test checks that
        // the Main panel is hidden.
        Transform found = session.Gui.m_player.Find("ControllerInventory_" + panel);
        return found && found.gameObject.activeSelf ? found.Find("Title").GetComponent<TMP_Text>().text : null;
    }

    /// <summary>
    /// Example: grid position (3,2) gives 203; callers recover x as key%100 and y as key/100, which
    /// holds while x stays below 100.
    /// </summary>
    private static int Key(ItemDrop.ItemData item) => item.m_gridPos.y * 100 + item.m_gridPos.x;

    // The visible cells with their labels, by cell key.
    private static Dictionary<int, string> Cells(Session session)
    {
        var cells = new Dictionary<int, string>();
        foreach (InventoryElement element in session.Gui.m_playerGrid.GetComponentsInChildren<InventoryElement>())
        {
            Transform binding = element.transform.Find("binding"), label = element.transform.Find("ControllerDefaultLabel");
            // An active default label wins and reads DEFAULT; otherwise the binding text counts
            // only when the binding object is active, else the label is empty.
            cells[element.Position.y * 100 + element.Position.x] = label && label.gameObject.activeSelf ? "DEFAULT" :
                binding.gameObject.activeSelf ? binding.GetComponent<TMP_Text>().text : "";
        }
        return cells;
    }

    private static int Selected(Session session) => DualInventory.Key(DualInventory.Selected.GetValue(session.Gui.m_playerGrid));

    [Fact]
    public void TapOpensSuppliesAndHoldOpensGearWithItsPanelsAndSavedLayout()
    {
        // The old ControllerWheels gear layout is planted before setup, and the end of the test
        // expects its order 2,1,0 to open the ControllerForge gear layout and the old key to be
        // gone.
        using (var session = new Session(beforeForge: () => World.Player.GetCustomData()["ControllerWheels.Layout.Gear"] = "2,1,0"))
        {
            session.Tap("Y");
            Assert.Equal("SUPPLIES — QUICK PRESS", Title(session, "Main"));
            Dictionary<int, string> cells = Cells(session);
            Assert.Equal(20, cells.Count);
            Assert.Equal(new[] { "$item_coins", "$item_pukeberries", "$item_stone", "$item_trophyboar", "$item_trophydeer", "$item_wood" },
                cells.Keys.Select(key => session.Player.GetInventory().GetItemAt(key % 100, key / 100)?.m_shared.m_name)
                .Where(name => name != null).OrderBy(name => name));
            // The nonblank labels, parsed and sorted, must be exactly 1 to 10, so each number is
            // bound once.
            Assert.Equal(Enumerable.Range(1, 10), cells.Values.Where(label => label != "").Select(int.Parse).OrderBy(number => number));
            Assert.Equal("1", cells[Key(session.Item("$item_pukeberries"))]);

            session.Tap("Y");
            // Holding Y for 18 frames, after a tap, is what switches to the gear view with its
            // nine titled panels.
            session.Frames(18, "Y");
            Assert.Null(Title(session, "Main"));
            foreach (string panel in new[] { "Weapons/WEAPONS", "ReserveGear/GEAR", "Armor/ARMOR", "Wearables/WEARABLES", "Potions/POTIONS",
                "Ammo/ARROWS", "Food/FOOD", "Extra/EXTRA SLOTS", "Offer/OFFER" })
                Assert.Equal(panel.Split('/')[1], Title(session, panel.Split('/')[0]));
            cells = Cells(session);
            Assert.Equal("1", cells[Key(session.Item("$item_sledge_stagbreaker"))]);
            Assert.Equal("3", cells[Key(session.Item("$item_axe_flint"))]);
            Assert.Equal("DEFAULT", cells[Key(session.Item("$item_hammer"))]);
            Assert.False(cells.ContainsKey(Key(session.Item("$item_wood"))));
            Assert.Contains(ControllerForgeSlots.API.GetAmmoSlots(), slot => slot.Item == session.Item("$item_arrow_fire"));
            Assert.StartsWith("ControllerForge.Potion", ControllerForgeSlots.API.GetSlots().First(slot => slot.Item == session.Item("$item_mead_hp_minor")).ID);
            Dictionary<string, string> data = session.Player.GetCustomData();
            Assert.StartsWith("2,1,0,", data["ControllerForge.Layout.Gear"]);
            Assert.True(data.ContainsKey("ControllerForge.Layout.Supplies"));
            Assert.False(data.ContainsKey("ControllerWheels.Layout.Gear"));
        }
    }

    [Fact]
    public void MovesStayOnVisibleCellsAndDropsFollowTheColumns()
    {
        using (var session = new Session())
        {
            session.Frames(18, "Y");
            session.Frames(1);
            ItemDrop.ItemData bow = session.Item("$item_bow"), club = session.Item("$item_club"), hoe = session.Item("$item_hoe");
            // After each move the selection must still be a visible cell, ending on the bow after
            // down and three rights.
            foreach (string move in new[] { "DPadDown", "DPadRight", "DPadRight", "DPadRight" })
            {
                session.Tap(move);
                Assert.True(DualInventory.Visible.ContainsKey(Selected(session)));
            }
            Assert.Equal(Key(bow), Selected(session));
            session.Tap("A");
            session.Tap("DPadUp");
            // The cell above the bow is an empty weapon cell; it is kept so the club can later be
            // checked to land there.
            int emptyWeaponCell = Selected(session);
            Assert.Null(session.Player.GetInventory().GetItemAt(emptyWeaponCell % 100, emptyWeaponCell / 100));
            session.Tap("A");
            Assert.Equal(bow, session.Gui.GetDragItem());
            session.Tap("DPadDown");
            session.Tap("A");
            Assert.Null(session.Gui.GetDragItem());

            // The club is picked up from above the hoe cell, and the cursor ends on the hoe with
            // the club still in hand.
            foreach (string move in new[] { "DPadLeft", "DPadLeft", "DPadUp", "A", "DPadDown", "A" }) session.Tap(move);
            Assert.Equal(Key(hoe), Selected(session));
            Assert.Equal(club, session.Gui.GetDragItem());
            foreach (string move in new[] { "DPadUp", "DPadRight", "DPadRight", "A" }) session.Tap(move);
            Assert.Equal(emptyWeaponCell, Key(club));
            Assert.Null(session.Gui.GetDragItem());
        }
    }

    [Fact]
    public void PickingUpGearStopsAtSixteenGearCellsUnlessASlotFits()
    {
        using (var session = new Session())
        {
            session.Tap("Y");
            session.Tap("Y");
            // Eight clubs fit and a ninth is refused, yet a leather helmet is still taken because
            // it goes to the slot with ID Helmet.
            for (int club = 0; club < 8; club++) Assert.True(session.Player.Pickup(ObjectDB.instance.GetItemPrefab("Club")));
            Assert.False(session.Player.Pickup(ObjectDB.instance.GetItemPrefab("Club")));
            Assert.True(session.Player.Pickup(ObjectDB.instance.GetItemPrefab("HelmetLeather")));
            Assert.Equal("Helmet", ControllerForgeSlots.API.GetSlots().First(slot => slot.Item == session.Item("$item_helmet_leather")).ID);

            Assert.True(session.Player.Pickup(ObjectDB.instance.GetItemPrefab("Stone")));
            // The picked-up stone joins the existing stone stack, which is expected to reach 21.
            Assert.Equal(21, session.Item("$item_stone").m_stack);
        }
    }

    [Fact]
    public void ViewMovesAnAllowedItemToOfferAndBackAndDPadUpUsesIt()
    {
        using (var session = new Session())
        {
            session.Tap("Y");
            ItemDrop.ItemData wood = session.Item("$item_wood"), mead = session.Item("$item_mead_hp_minor");
            int woodCell = Key(wood);
            DualInventory.Selected.SetValue(session.Gui.m_playerGrid, DualInventory.Pos(woodCell));
            session.Tap("View");
            // Wood is not an allowed offer, so View leaves nothing offered and the wood stays in
            // its cell.
            Assert.Null(DualInventory.Offering);
            Assert.Equal(woodCell, Key(wood));
            session.Tap("Y");
            session.Frames(18, "Y");
            int potionCell = Key(mead);
            DualInventory.Selected.SetValue(session.Gui.m_playerGrid, DualInventory.Pos(potionCell));
            session.Tap("View");
            Assert.Equal(mead, DualInventory.Offering);
            // The offer moved the mead, so its cell is read again here instead of reusing
            // potionCell.
            DualInventory.Selected.SetValue(session.Gui.m_playerGrid, DualInventory.Pos(Key(mead)));
            session.Tap("View");
            Assert.Null(DualInventory.Offering);
            Assert.Equal(potionCell, Key(mead));
            DualInventory.Selected.SetValue(session.Gui.m_playerGrid, DualInventory.Pos(potionCell));
            session.Tap("View");
            session.Tap("B");
            session.Tap("DPadUp");
            // With the mead offered and B pressed, DPadUp is expected to use it, leaving a stack
            // of 2, while the right hand holds the flint axe.
            Assert.Equal(2, mead.m_stack);
            Assert.Equal("Flint axe", Localization.instance.Localize(session.Player.GetRightItem().m_shared.m_name));
        }
    }
}
