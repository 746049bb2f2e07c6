/*
 * Reports the controller's left and right shoulder buttons, sampled once per frame and cached so
 * every property read in that frame agrees. It prefers Gamepad.current from the Unity Input
 * System, found by reflection. It falls back to legacy joystick buttons 4 and 5 through BepInEx's
 * UnityInput when there is no gamepad or a needed property is missing.
 */
namespace Valheim.UI;

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

internal static class ShoulderInput
{
    private static readonly Type? Gamepad = AccessTools.TypeByName("UnityEngine.InputSystem.Gamepad");
    private static readonly PropertyInfo? Current = Gamepad is null ? null : AccessTools.Property(Gamepad, "current");
    private static readonly PropertyInfo? Left = Gamepad is null ? null : AccessTools.Property(Gamepad, "leftShoulder");
    private static readonly PropertyInfo? Right = Gamepad is null ? null : AccessTools.Property(Gamepad, "rightShoulder");
    private static readonly PropertyInfo? Pressed = Left is null ? null : AccessTools.Property(Left.PropertyType, "wasPressedThisFrame");
    private static readonly PropertyInfo? Held = Left is null ? null : AccessTools.Property(Left.PropertyType, "isPressed");
    private static int frame = -1;
    private static bool leftDown, rightDown, held, rightHeld, leftHeld;

    private static void Read()
    {
        // Later reads in the same frame return the cached values without polling again.
        if (frame == Time.frameCount) return;
        frame = Time.frameCount;
        // Cleared first, so a missing gamepad or a failing fallback leaves every button reported
        // as not pressed.
        leftDown = rightDown = held = rightHeld = leftHeld = false;
        object? gamepad = Current?.GetValue(null, null);
        if (gamepad is not null && Pressed is not null && Held is not null)
        {
            object left = Left!.GetValue(gamepad, null)!;
            object right = Right!.GetValue(gamepad, null)!;
            leftDown = (bool)Pressed.GetValue(left, null)!;
            rightDown = (bool)Pressed.GetValue(right, null)!;
            rightHeld = (bool)Held.GetValue(right, null)!;
            leftHeld = (bool)Held.GetValue(left, null)!;
            held = leftHeld || rightHeld;
            return;
        }

        // Any exception from the legacy lookup is swallowed, which keeps the false values set
        // above.
        try
        {
            leftDown = BepInEx.UnityInput.Current.GetKeyDown("joystick button 4");
            rightDown = BepInEx.UnityInput.Current.GetKeyDown("joystick button 5");
            rightHeld = BepInEx.UnityInput.Current.GetKey("joystick button 5");
            leftHeld = BepInEx.UnityInput.Current.GetKey("joystick button 4");
            held = leftHeld || rightHeld;
        }
        catch { }
    }

    internal static bool LeftDown { get { Read(); return leftDown; } }
    internal static bool LeftHeld { get { Read(); return leftHeld; } }
    internal static bool RightDown { get { Read(); return rightDown; } }
    internal static bool RightHeld { get { Read(); return rightHeld; } }
    /// <summary>
    /// True only when either shoulder is held and the reserved controls are active.
    /// </summary>
    internal static bool ReservedHeld { get { Read(); return held && ReservedGear.ControlsActive(); } }
}
