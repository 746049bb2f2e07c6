/*
 * Checks the quick-use buttons in play: DPad weapon shortcuts, the right stick tap and snap step
 * while holding the hammer, focus in the build menu between categories and pieces, and View
 * crouching without opening the map.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

public class ShortcutTests
{
    /// <summary>
    /// Null-conditional, so an empty hand gives null.
    /// </summary>
    private static string Right(Session session) => session.Player.GetRightItem()?.m_shared.m_name;
    private static string Left(Session session) => session.Player.GetLeftItem()?.m_shared.m_name;
    /// <summary>
    /// Name of the UI object the event system has selected.
    /// </summary>
    private static string Selected => EventSystem.current.currentSelectedGameObject.name;

    [Fact]
    public void DPadLeftTakesTheBowAndDPadRightTheLastWeaponWithItsShield()
    {
        using (var session = new Session())
        {
            session.Tap("DPadLeft");
            Assert.Equal("$item_bow", Left(session));
            session.Tap("DPadRight");
            Assert.Equal("$item_axe_flint", Right(session));
            Assert.Equal("$item_shield_wood", Left(session));
            Assert.Equal(0, Resources.FindObjectsOfTypeAll<HotkeyBar>()[0].m_selected);
        }
    }

    [Fact]
    public void RightStickTapPutsTheHammerAwayWhileSnapStepsOncePerPress()
    {
        using (var session = new Session())
        {
            session.Player.EquipItem(session.Item("$item_hammer"));
            session.Frames(1);
            session.Tap("LS");
            // One f8 tap leaves the manual snap point at 1.
            session.Tap("f8");
            Assert.Equal(1, session.Player.GetManualSnapPoint());
            // An RS tap with the hammer out empties the right hand and ends place mode.
            session.Tap("RS");
            Assert.Null(Right(session));
            Assert.False(session.Player.InPlaceMode());
        }
    }

    [Fact]
    public void BuildMenuOpensOnFavoritesAndKeepsDPadOnCategoriesAndTheStickOnPieces()
    {
        using (var session = new Session())
        {
            session.Player.EquipItem(session.Item("$item_hammer"));
            session.Tap("X");
            BuildUi build = Hud.instance.m_buildUi;
            Assert.Equal("Favorites", build.GetCurrentList().DisplayName);
            Assert.Equal("Wood", Selected);
            // DPadRight leaves both the list and the selection unchanged.
            session.Tap("DPadRight");
            Assert.Equal("Favorites", build.GetCurrentList().DisplayName);
            Assert.Equal("Wood", Selected);
            session.Tap("DPadDown");
            Assert.Equal("Stations", Selected);
            // The stick moves into the pieces, LStickLeft stays on the workbench, and DPadUp
            // returns to the Stations category.
            session.Tap("LStickRight");
            Assert.Equal("piece_workbench", Selected);
            session.Tap("LStickLeft");
            Assert.Equal("piece_workbench", Selected);
            session.Tap("DPadUp");
            Assert.Equal("Stations", Selected);
            session.Tap("LStickDown");
            Assert.Equal("piece_workbench", Selected);
            session.Tap("LB");
            Assert.Equal("Misc", build.GetCurrentList().DisplayName);
        }
    }

    [Fact]
    public void ViewCrouchesInGameplayInsteadOfLeftStickAndNeverOpensTheMap()
    {
        using (var session = new Session())
        {
            session.Frames(2, "View");
            Assert.True(session.Player.m_crouchInput);
            Assert.False(Minimap.IsOpen());
            // Crouch input follows View, not LS: holding LS alone leaves it off.
            session.Frames(2, "LS");
            Assert.False(session.Player.m_crouchInput);
        }
    }
}
