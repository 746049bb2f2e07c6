/*
 * Checks the rules behind the weapon shortcuts and the right stick: which weapon counts as the
 * right one, when a shield comes along, and when a short press hides the building tool.
 */
using Xunit;

public class ShortcutRuleTests
{
    [Fact]
    public void RightWeaponIsTheLastUsableWheelWeaponElseWeaponsCellOne()
    {
        using (var session = new Session())
        {
            session.Tap("Y");
            session.Tap("Y");
            ItemDrop.ItemData club = session.Item("$item_club");
            session.Player.EquipItem(club);
            Assert.Equal(club, BowShortcut.RightWeapon(session.Player));
            session.Player.EquipItem(session.Item("$item_hammer"));
            Assert.Equal(club, BowShortcut.RightWeapon(session.Player));
            // Once the club uses durability and has none left it no longer counts, and the flint
            // axe is returned instead.
            club.m_shared.m_useDurability = true;
            club.m_durability = 0f;
            Assert.Equal("$item_axe_flint", BowShortcut.RightWeapon(session.Player).m_shared.m_name);
        }
    }

    [Fact]
    public void ShieldComesOnlyWithAOneHandedWeaponThatIsNotTheButcherKnife()
    {
        using (var session = new Session())
        {
            session.Tap("Y");
            session.Tap("Y");
            ItemDrop.ItemData spare = World.Give("ShieldWood");
            // The first wood shield found is broken, so only the spare can be equipped.
            session.Item("$item_shield_wood").m_durability = 0f;
            session.Player.EquipItem(World.Give("KnifeButcher"));
            Assert.Null(session.Player.GetLeftItem());
            session.Player.EquipItem(session.Item("$item_club"));
            Assert.Equal(spare, session.Player.GetLeftItem());
            session.Player.EquipItem(session.Item("$item_sledge_stagbreaker"));
            Assert.Null(session.Player.GetLeftItem());
        }
    }

    [Fact]
    public void BuildingToolHidesOnAShortReleaseButNotRightAfterTheWheelGaveIt()
    {
        using (var session = new Session())
        {
            session.Frames(13, "RS");
            session.Frames(1);
            // Holding RS 13 frames opens the wheel; after release a tap closes it with the hammer,
            // and the next tap enters place mode instead of hiding it.
            session.Tap("RS");
            Assert.Equal("$item_hammer", session.Player.GetRightItem().m_shared.m_name);
            session.Tap("RS");
            Assert.True(session.Player.InPlaceMode());
            session.Frames(25);
            // A 12-frame hold, one short of opening the wheel, then release counts as a short
            // press and leaves place mode.
            session.Frames(12, "RS");
            session.Frames(1);
            Assert.False(session.Player.InPlaceMode());
        }
    }
}
