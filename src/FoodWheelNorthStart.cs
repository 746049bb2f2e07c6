/*
 * For the food wheel only, patches a radial menu so that it opens with the selection reset to its
 * northern slice and the cursor placed without its opening animation. AlignMouse takes over one
 * food radial, saves its native mouse and controller direction delegates, and swaps in ReadMouse
 * and ReadStick, which decide each frame whether the stick, the mouse or the home position drives
 * the cursor. The owner, the saved and substituted delegates, the mouse-control flag and the
 * takeover frame are shared static state. Release, run before the radial closes, restores the
 * native delegates and clears that state, and taking over a new food radial releases the previous
 * owner first.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Valheim.UI;

namespace ControllerForge
{
    // Northern start and first-frame alignment for the Food direction wheel.
    // Cursor presentation only. The stick wins above a 0.40 deadzone. The mouse follows
    // real motion, parks at home otherwise, and gives way again on stick input.
    [HarmonyPatch(typeof(RadialBase), "SelectStartElement")]
    internal static class FoodWheelNorthStartPatch
    {
        /// <summary>
        /// Handles to the radial's selection state and update methods, which AlignMouse writes and
        /// calls through reflection to reset the selection and redraw the cursor.
        /// </summary>
        private static readonly FieldInfo InputAngle = AccessTools.Field(typeof(RadialBase), "m_inputAngle");
        private static readonly FieldInfo PreviousInput = AccessTools.Field(typeof(RadialBase), "m_previousInput");
        private static readonly FieldInfo Closest = AccessTools.Field(typeof(RadialBase), "m_closestPoint");
        private static readonly FieldInfo PreviousClosest = AccessTools.Field(typeof(RadialBase), "m_previousClosestPoint");
        private static readonly FieldInfo CursorTarget = AccessTools.Field(typeof(RadialBase), "m_cursorTarget");
        private static readonly FieldInfo PreviousTarget = AccessTools.Field(typeof(RadialBase), "m_previousCursorTarget");
        private static readonly MethodInfo SelectionIndex = AccessTools.Method(typeof(RadialBase), "UpdateSelectionIndex");
        private static readonly MethodInfo Selection = AccessTools.Method(typeof(RadialBase), "UpdateSelection");
        private static readonly MethodInfo CursorPosition = AccessTools.Method(typeof(RadialBase), "UpdateCursorPosition");

        /// <summary>
        /// The one food radial whose delegates are currently replaced, or null; the filtered
        /// delegates are kept so Release can check that the radial still holds them.
        /// </summary>
        private static RadialBase owner;
        private static Func<Vector2> nativeMouse, filteredMouse, nativeStick, filteredStick;
        private static bool mouseControl;
        private static int startFrame;
        /// <summary>
        /// Resolved by name, so these handles are null when the new input system is absent, and
        /// MouseMoved then falls back to the legacy axes.
        /// </summary>
        private static readonly Type MouseType = AccessTools.TypeByName("UnityEngine.InputSystem.Mouse");
        private static readonly PropertyInfo CurrentMouse = MouseType == null ? null : AccessTools.Property(MouseType, "current");
        private static readonly PropertyInfo MouseDelta = MouseType == null ? null : AccessTools.Property(MouseType, "delta");
        private static readonly MethodInfo ReadDelta = MouseDelta == null ? null : AccessTools.Method(MouseDelta.PropertyType, "ReadValue", Type.EmptyTypes);
        private static readonly Type LegacyInput = AccessTools.TypeByName("UnityEngine.Input");
        private static readonly MethodInfo LegacyAxis = LegacyInput == null ? null : AccessTools.Method(LegacyInput, "GetAxisRaw", new[] { typeof(string) });
        private static readonly FieldInfo AnimationManager = AccessTools.Field(typeof(RadialBase), "m_animationManager");
        private static readonly FieldInfo CursorId = AccessTools.Field(typeof(RadialBase), "m_cursorID");
        private static readonly MethodInfo CancelTweens = AccessTools.Method(AnimationManager.FieldType, "CancelTweens", new[] { typeof(string) });

        [HarmonyPrefix]
        private static void Prefix(RadialBase __instance)
        {
            // Other radials and refreshes keep their own start element.
            if (!FoodWheel.IsFood(__instance) || __instance.IsRefresh) return;
            __instance.StartItemIndex = 0;
            InputAngle.SetValue(__instance, 0f);
            PreviousInput.SetValue(__instance, Vector2.zero);
        }

        private static Vector2 ReadStick()
        {
            Vector2 stick = nativeStick == null ? Vector2.zero : nativeStick();
            // 0.16 is the squared 0.40 deadzone: a stick at (0.3, 0.3) has a squared length of
            // 0.18, so it counts as moved and takes control away from the mouse.
            if (stick.sqrMagnitude > 0.16f) mouseControl = false;
            return stick;
        }

        /// <summary>
        /// Mouse control, once gained through real motion, persists until the stick moves. For
        /// example, previous false with the mouse moving gives true, and a moving stick gives false
        /// whatever the other inputs are.
        /// </summary>
        internal static bool UseMouse(bool previous, bool stickMoved, bool realMouseMoved) =>
            !stickMoved && (previous || realMouseMoved);

        // Mouse movement counts only after two frames of grace and beyond a squared length of 1.
        // The legacy axis fallback covers games without the new input system.
        private static bool MouseMoved()
        {
            if (Time.frameCount <= startFrame + 2) return false;
            object mouse = CurrentMouse == null ? null : CurrentMouse.GetValue(null, null);
            if (mouse != null && MouseDelta != null && ReadDelta != null)
                return ((Vector2)ReadDelta.Invoke(MouseDelta.GetValue(mouse, null), null)).sqrMagnitude > 1f;
            if (LegacyAxis != null)
            {
                float x = (float)LegacyAxis.Invoke(null, new object[] { "Mouse X" });
                float y = (float)LegacyAxis.Invoke(null, new object[] { "Mouse Y" });
                // A squared threshold of 0.0001 means a combined axis length above 0.01.
                return x * x + y * y > 0.0001f;
            }
            return false;
        }

        private static Vector2 ReadMouse()
        {
            // Outside an active, owned food wheel, the native mouse direction passes through
            // unchanged.
            if (!owner || !FoodWheel.IsFood(owner) || !owner.Active)
                return nativeMouse == null ? Vector2.zero : nativeMouse();
            Vector2 stick = ReadStick();
            bool stickMoved = stick.sqrMagnitude > 0.16f;
            bool realMouseMoved = MouseMoved();
            mouseControl = UseMouse(mouseControl, stickMoved, realMouseMoved);
            if (stickMoved) return stick;      // stick wins while moving
            // A zero direction parks the cursor at home.
            if (!mouseControl || nativeMouse == null) return Vector2.zero; // park at home
            return nativeMouse();
        }

        internal static void Release(RadialBase radial)
        {
            if (owner != radial) return; // only the filtered food radial releases
            // A delegate is restored only if it is still the substituted one, so one replaced
            // since then is left alone.
            if (radial.GetMouseDirection == filteredMouse) radial.GetMouseDirection = nativeMouse;
            if (radial.GetControllerDirection == filteredStick) radial.GetControllerDirection = nativeStick;
            owner = null; filteredStick = nativeStick = filteredMouse = nativeMouse = null; mouseControl = false;
        }

        internal static void AlignMouse(RadialBase radial)
        {
            // Taking over the same radial twice would save ReadMouse as the native delegate and
            // make it call itself, so a repeat call is ignored.
            if (!FoodWheel.IsFood(radial) || owner == radial) return;
            if (owner) Release(owner);
            owner = radial;
            nativeMouse = radial.GetMouseDirection;
            mouseControl = false;
            // Starts the two-frame grace period that MouseMoved uses.
            startFrame = Time.frameCount;
            nativeStick = radial.GetControllerDirection;
            filteredStick = ReadStick;
            radial.GetControllerDirection = filteredStick;
            filteredMouse = ReadMouse;
            radial.GetMouseDirection = filteredMouse;
            // Reset the selection state to the north start so the first input
            // does not land one slice off.
            int start = (int)Mathf.Repeat(-radial.StartOffset, radial.MaxElementsPerLayer);
            InputAngle.SetValue(radial, 0f);
            PreviousInput.SetValue(radial, Vector2.zero);
            // The negated start offset wrapped into the range 0 to MaxElementsPerLayer - 1; for
            // example, an offset of 2 with 8 elements gives Repeat(-2, 8) = 6.
            Closest.SetValue(radial, start);
            PreviousClosest.SetValue(radial, start);
            CursorTarget.SetValue(radial, 0f);
            PreviousTarget.SetValue(radial, 0f);
            // Recomputes the selection index and then the selection from the reset fields.
            SelectionIndex.Invoke(radial, null);
            Selection.Invoke(radial, null);
            // Cancel the cursor's opening tweens before the cursor position is written.
            object animationManager = AnimationManager.GetValue(radial);
            string id = CursorId.GetValue(radial) as string;
            // Cancelling is skipped when the manager or the cursor id is missing.
            if (animationManager != null && id != null) CancelTweens.Invoke(animationManager, new object[] { id });
            CursorPosition.Invoke(radial, new object[] { true });
            WheelPerformance.Write("Food north start applied; cursor animation cleared (v1.2.49).");
        }
    }

    [HarmonyPatch(typeof(RadialBase), "Close")]
    internal static class FoodWheelNorthReleasePatch
    {
        // Prefix, not Postfix: restore the native input delegates before the close runs.
        [HarmonyPrefix]
        private static void Prefix(RadialBase __instance) => FoodWheelNorthStartPatch.Release(__instance);
    }
}
