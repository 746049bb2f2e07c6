/*
 * Drives the radial wheels through Session, opening each by holding a button 13 frames. The right
 * stick opens the weapons wheel, or the tools wheel when the setting is off, and in the weapons
 * wheel the shoulders cycle arrows and tools. LB with a bow flashes an arrow panel, the left stick
 * opens the food wheel, and the game's ammo wheel gains arrow type labels.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using Valheim.UI;
using Xunit;

public class WheelTests
{
    /// <summary>
    /// Settings text that turns off the weapon button opening weapons, so RS opens the tools wheel.
    /// </summary>
    private const string ToolsConfig = "[Wheels]\nWeapon Button Opens Weapons = false\n";
    private static RadialBase Radial => Hud.instance.m_radialMenu;

    /// <summary>
    /// Item names of the current wheel's elements by position, with "-" for any element that holds
    /// no item.
    /// </summary>
    private static string[] Elements() => Enumerable.Range(0, Radial.GetElements().Count)
        .Select(index => Radial.GetElements().GetElement(index))
        .Select(element => element is ItemElement item ? item.m_data.m_shared.m_name : "-").ToArray();

    private static string Text(Transform transform) => transform.GetComponent<TMP_Text>().text;

    [Fact]
    public void HoldingRightStickOpensTheWeaponsWheelWhereAPointedWeaponIsEquipped()
    {
        using (var session = new Session())
        {
            session.Frames(13, "RS");
            Assert.True(DirectWeaponsPatch.IsWeapons(Radial));
            Assert.Equal(new[] { "$item_axe_flint", "$item_club", "$item_sledge_stagbreaker", "-", "-", "-", "-", "-" }, Elements());
            RadialMenuElement first = Radial.GetElements().GetElement(0), third = Radial.GetElements().GetElement(2);
            Assert.NotNull(first.transform.Find("ControllerWoodWedge"));
            Assert.Equal("3", Text(third.transform.Find("ReservedLabel")));
            Assert.False(Radial.m_elementInfo.m_title.enabled);
            Assert.True(Radial.m_elementContainer.position.x > 960 && Radial.m_elementContainer.position.y < 540);
            Assert.Contains("[Wheel timing] Weapon open #1", session.Log.ToString());

            // After the release frame, 4 frames of LStickRight point at the first element and 2
            // more at the third.
            session.Frames(1);
            session.Frames(4, "LStickRight");
            Assert.Equal(first, Radial.GetSelected());
            session.Frames(2, "LStickRight");
            Assert.Equal(third, Radial.GetSelected());
            // X leaves the sledge in the inventory; A equips it and closes the wheel.
            session.Tap("X");
            Assert.NotNull(session.Item("$item_sledge_stagbreaker"));
            session.Tap("A");
            Assert.Equal("$item_sledge_stagbreaker", session.Player.GetRightItem().m_shared.m_name);
            Assert.False(Radial.Active);
            // Twenty frames later, the timing log adds its slowest-frame line for this open.
            session.Frames(20);
            Assert.Contains("Weapon open #1: slowest nearby frame", session.Log.ToString());
        }
    }

    [Fact]
    public void WithDirectWeaponsOffRightStickOpensTheToolsWheelAndPlaceModeWaitsForItsClose()
    {
        using (var session = new Session(ToolsConfig))
        {
            session.Player.EquipItem(session.Item("$item_hammer"));
            session.Frames(13, "RS");
            Assert.True(ToolWheel.IsTools(Radial));
            Assert.Equal(new[] { "$item_hammer", "$item_hoe", "$item_cultivator" }, Elements());
            Assert.False(session.Player.InPlaceMode());
            session.Frames(1);
            // A 2-frame RS press after release closes the wheel, and only then does place mode
            // start.
            session.Frames(2, "RS");
            Assert.False(Radial.Active);
            Assert.True(session.Player.InPlaceMode());

            session.Frames(1);
            Assert.True(session.Player.InPlaceMode());
            // Reopening and holding up-right for 22 frames points at the hoe, which A equips.
            session.Frames(13, "RS");
            session.Frames(1);
            session.Frames(22, "LStickUp", "LStickRight");
            session.Tap("A");
            Assert.Equal("$item_hoe", session.Player.GetRightItem().m_shared.m_name);
            Assert.False(Radial.Active);
        }
    }

    [Fact]
    public void ShouldersCycleArrowsAndToolsInTheWeaponsWheelAndRightStickCloseTakesTheDefaultTool()
    {
        using (var session = new Session())
        {
            session.Frames(13, "RS");
            session.Frames(1);
            // LB in the open weapons wheel steps the ammo to fire arrows; the arrow slot's second
            // and third children show name and count.
            session.Tap("LB");
            Assert.Equal("$item_arrow_fire", session.Player.GetAmmoItem().m_shared.m_name);
            Transform arrows = Radial.m_elementContainer.Find("ControllerArrowSlot");
            Assert.Equal(new[] { "Fire arrow", "20" }, new[] { Text(arrows.GetChild(1)), Text(arrows.GetChild(2)) });
            // Holding RB 3 frames switches to the hoe without raising attack input; LB held
            // likewise raises no block.
            session.Frames(3, "RB");
            Assert.Equal("$item_hoe", session.Player.GetRightItem().m_shared.m_name);
            Assert.False(session.Player.m_attackInput);
            session.Frames(3, "LB");
            Assert.False(session.Player.m_blockInput);
            session.Frames(1);
            Assert.True(session.Player.InPlaceMode());
            // RB tapped while place mode is on removes no piece and moves the tool center to
            // Cultivator, which A then equips.
            session.Tap("RB");
            Assert.Equal(0, session.Player.m_removedPieces);
            Assert.Equal("Cultivator", Text(Radial.m_elementContainer.Find("ControllerToolCenter").GetChild(1)));
            session.Tap("A");
            session.Frames(2);
            Assert.False(Radial.Active);
            Assert.Equal("$item_cultivator", session.Player.GetRightItem().m_shared.m_name);

            // Reopening, then a short RS tap closes the wheel with the hammer, the default tool.
            session.Frames(13, "RS");
            session.Frames(1);
            session.Tap("RS");
            session.Frames(20);
            Assert.False(Radial.Active);
            Assert.Equal("$item_hammer", session.Player.GetRightItem().m_shared.m_name);
        }
    }

    [Fact]
    public void LeftShoulderTapWithABowCyclesArrowsAndFlashesThePanel()
    {
        using (var session = new Session())
        {
            session.Player.EquipItem(session.Item("$item_bow"));
            session.Frames(1);
            session.Tap("LB");
            Assert.Equal("$item_arrow_fire", session.Player.GetAmmoItem().m_shared.m_name);
            CanvasGroup panel = Radial.GetComponentInParent<Canvas>().transform.Find("ControllerArrowSlot").GetComponent<CanvasGroup>();
            // The panel is bright 10 frames after the tap and fully faded 50 frames later.
            session.Frames(10);
            Assert.True(panel.alpha > 0.5f);
            session.Frames(50);
            Assert.Equal(0f, panel.alpha);
            // A 20-frame LB hold is not a tap, so the ammo stays on fire arrows.
            session.Frames(20, "LB");
            session.Frames(1);
            Assert.Equal("$item_arrow_fire", session.Player.GetAmmoItem().m_shared.m_name);
        }
    }

    [Fact]
    public void HoldingLeftStickOpensTheFoodWheelAndTheCameraWaitsAfterItCloses()
    {
        using (var session = new Session())
        {
            session.Frames(13, "LS");
            Assert.True(FoodWheel.IsFood(Radial));
            Assert.Equal(new[] { "$item_raspberries", "$item_honey", "-", "$item_mead_stamina_minor", "-", "$item_mead_hp_minor", "-",
                "$item_cookedmeat" }, Elements());
            session.Frames(1);
            // A uses the pointed raspberries, leaving 9, and the food wheel stays open until LS is
            // tapped.
            session.Tap("A");
            Assert.Equal(9, session.Item("$item_raspberries").m_stack);
            Assert.True(Radial.Active);
            session.Tap("LS");
            Assert.False(Radial.Active);
            // Look input stays off right after the close and returns within 14 frames.
            Assert.False(session.Player.m_lookInput);
            session.Frames(14);
            Assert.True(session.Player.m_lookInput);
        }
    }

    [Fact]
    public void ArrowsInTheGamesAmmoWheelShowTheirType()
    {
        using (var session = new Session(ToolsConfig))
        {
            // With direct weapons off, LT held 13 frames opens the game's wheel, whose first
            // element is weaponstools.
            session.Frames(13, "LT");
            Assert.Equal("weaponstools", Radial.GetElements().GetElement(0).Name);
            // Holding LT with LStickRight for 22 frames reaches the ammo list, where each arrow
            // gets a type label.
            session.Frames(22, "LT", "LStickRight");
            session.Frames(1);
            Assert.Equal(new[] { "$item_arrow_wood", "$item_arrow_fire" }, Elements());
            Assert.Equal(new[] { "Wood", "Fire" }, Enumerable.Range(0, 2)
                .Select(index => Text(Radial.GetElements().GetElement(index).transform.Find("ControllerArrowType"))));
        }
    }
}
