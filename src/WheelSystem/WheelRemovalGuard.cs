/*
 * Decides whether wheel input stays blocked after a removal gesture. Once the right shoulder or
 * JoyRemove is pressed while the wheel is open, blocking lasts until both are released and through
 * the release frame, even if the wheel closes.
 */
namespace Valheim.UI;

using UnityEngine;

internal static class WheelRemovalGuard
{
    private static bool consumed;
    private static int releaseFrame = -1;

    internal static void Reset()
    {
        consumed = false;
        releaseFrame = -1;
    }

    internal static void Consume()
    {
        consumed = true;
        releaseFrame = -1;
    }

    internal static bool Evaluate(bool wheelOpen, bool rightHeld, bool rightDown, bool removeHeld, int frame)
    {
        if (wheelOpen && (rightHeld || rightDown || removeHeld))
            Consume();

        if (!consumed)
            return wheelOpen;
        if (releaseFrame >= 0 && frame > releaseFrame)
        {
            Reset();
            return wheelOpen;
        }
        if (rightHeld || removeHeld)
        {
            releaseFrame = -1;
            return true;
        }
        // For example, a release first seen at frame 100 still blocks frame 100; at frame 101 the
        // guard resets and returns wheelOpen.
        if (releaseFrame < 0)
            releaseFrame = frame;
        if (frame <= releaseFrame)
            return true;

        Reset();
        return wheelOpen;
    }

    internal static bool Block() => Evaluate(
        ReservedGear.WeaponWheelOpen(),
        ShoulderInput.RightHeld,
        ShoulderInput.RightDown,
        WheelInput.Held("JoyRemove"),
        Time.frameCount);
}
