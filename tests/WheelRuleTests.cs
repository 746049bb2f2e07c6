/*
 * Checks the small wheel rules, first without a session: input guards traced frame by frame, index
 * cycling, popup fade and slot numbering. Then, with a session, it checks the selection time
 * multiplier and food wheel placement.
 */
using System.Linq;
using UnityEngine;
using Valheim.UI;
using Xunit;

public class WheelRuleTests
{
    [Fact]
    public void RemovalGuardBlocksWhileTheWheelIsOpenAndUntilTheRightShoulderIsReleased()
    {
        // Reset clears state kept between calls by an earlier test.
        WheelRemovalGuard.Reset();
        Assert.False(WheelRemovalGuard.Evaluate(false, false, false, false, 1));
        // Once the first flag is set the guard blocks, and keeps blocking through frame 5, the
        // first all-false frame, clearing only at frame 6.
        Assert.True(WheelRemovalGuard.Evaluate(true, false, false, false, 2));
        Assert.True(WheelRemovalGuard.Evaluate(true, true, true, false, 3));
        Assert.True(WheelRemovalGuard.Evaluate(false, true, false, false, 4));
        Assert.True(WheelRemovalGuard.Evaluate(false, false, false, false, 5));
        Assert.False(WheelRemovalGuard.Evaluate(false, false, false, false, 6));
    }

    [Fact]
    public void ArrowClosePressGuardBlocksUntilTheFrameAfterRelease()
    {
        ArrowClosePressGuard.Reset();
        Assert.False(ArrowClosePressGuard.Evaluate(true, 1));
        ArrowClosePressGuard.Consume();
        // After Consume a held press is blocked; release at frame 3 still blocks for that frame,
        // even on a second call, and frame 4 clears.
        Assert.True(ArrowClosePressGuard.Evaluate(true, 2));
        Assert.True(ArrowClosePressGuard.Evaluate(false, 3));
        Assert.True(ArrowClosePressGuard.Evaluate(false, 3));
        Assert.False(ArrowClosePressGuard.Evaluate(false, 4));
    }

    [Fact]
    public void BowArrowTapIsDroppedWhenBowControlsEndBeforeTheRelease()
    {
        BowArrowTap.Reset();
        Assert.False(BowArrowTap.Evaluate(true, true, true, 2f));
        Assert.False(BowArrowTap.Evaluate(false, false, true, 2.1f));
        Assert.False(BowArrowTap.Evaluate(true, false, false, 2.2f));
    }

    [Fact]
    public void SmallWheelRulesCycleFadeAndNumber()
    {
        // Index cycling: -1 starts at 0, the last index 2 of 3 wraps to 0, and an empty list gives
        // -1.
        Assert.Equal(0, ReservedGear.NextIndex(-1, 3));
        Assert.Equal(2, ReservedGear.NextIndex(1, 3));
        Assert.Equal(0, ReservedGear.NextIndex(2, 3));
        Assert.Equal(-1, ReservedGear.NextIndex(0, 0));

        // Alpha is 0 for negative input and at 1, full at 0.5 and partial at 0.9.
        Assert.Equal(0f, ReservedGearHud.PopupAlpha(-0.1f));
        Assert.Equal(1f, ReservedGearHud.PopupAlpha(0.5f));
        Assert.InRange(ReservedGearHud.PopupAlpha(0.9f), 0.01f, 0.99f);
        Assert.Equal(0f, ReservedGearHud.PopupAlpha(1f));

        // Slots are numbered clockwise from 1 at the top, so straight down is 5 and up-left is 8.
        Assert.Equal(1, WheelSkin.Number(new Vector2(0, 1)));
        Assert.Equal(5, WheelSkin.Number(new Vector2(0, -1)));
        Assert.Equal(8, WheelSkin.Number(new Vector2(-1, 1)));
    }

    [Fact]
    public void SelectionTimeScalesWithTheWheelsSetting()
    {
        using (var session = new Session("[Selection Timing]\nFood Selection Time Multiplier = 2\n"))
        {
            RadialBase radial = Hud.instance.m_radialMenu;
            // Before any wheel opens, the base 0.4 is unchanged; once the food wheel is open, the
            // multiplier 2 gives 0.8, and 0 stays 0.
            Assert.Equal(0.4f, WheelTiming.SelectionSeconds(0.4f, radial));
            session.Frames(13, "LS");
            Assert.Equal(0.8f, WheelTiming.SelectionSeconds(0.4f, radial));
            Assert.Equal(0f, WheelTiming.SelectionSeconds(0f, radial));
        }
    }

    [Fact]
    public void FoodWheelPutsALoneFoodNorthAndALonePotionSouth()
    {
        using (var session = new Session())
        {
            // Removing three items leaves one food and one potion.
            foreach (string gone in new[] { "$item_honey", "$item_raspberries", "$item_mead_stamina_minor" })
                session.Player.GetInventory().GetAllItems().Remove(session.Item(gone));
            session.Frames(13, "LS");
            RadialArray<RadialMenuElement> elements = Hud.instance.m_radialMenu.GetElements();
            string[] names = Enumerable.Range(0, elements.Count)
                .Select(index => (elements.GetElement(index) as ItemElement)?.m_data.m_shared.m_name ?? "-").ToArray();
            Assert.Equal(new[] { "$item_cookedmeat", "-", "-", "-", "$item_mead_hp_minor", "-", "-", "-" }, names);
        }
    }
}
