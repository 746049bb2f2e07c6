/*
 * Hooks the game's inventory screen, grid and inventory methods with Harmony so DualInventory
 * decides how the inventory opens, how the player grid is laid out and navigated, where dragged
 * items may land and whether items fit. The button patch turns a short tap of the inventory button
 * into opening with Gear off, and a 0.33 second hold into opening with Gear on, by feeding the
 * screen a one-frame press. The transpilers swap chosen ZInput reads for static wrappers, so the
 * surrounding IL still works. The offer patches raise the shared ManualOfferPlacement counter
 * before a placement and lower it in a finalizer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

[HarmonyPatch(typeof(InventoryGui), "Update")]
internal static class DualInventoryButtonPatch
{
    /// <summary>
    /// Hold time in unscaled seconds, so it keeps counting while game time is slowed or paused;
    /// reset on every release.
    /// </summary>
    private static float seconds;
    /// <summary>
    /// consumed marks a hold that already fired or began with the screen open, so its release adds
    /// no tap; wasVisible and pulse are set once per Update for InventoryDown.
    /// </summary>
    private static bool previousHeld, consumed, wasVisible, pulse;

    [HarmonyPrefix]
    static void Prefix(InventoryGui __instance)
    {
        // InventoryDown reads this cached value, so every replaced button read in one Update sees
        // the same visibility.
        wasVisible = (bool)IsVisible.Invoke(Animator.GetValue(__instance), new object[] { "visible" });
        // Cleared each frame so a synthesized press lasts exactly one Update.
        pulse = false;
        bool held = DualInventory.Held("Inventory") || DualInventory.Held("JoyButtonY");
        if (!held)
        {
            // A tap directly opens survival equipment; a hold waits for gear.
            if (previousHeld && !consumed && !wasVisible)
            {
                DualInventory.Gear = false;
                pulse = true;
            }
            seconds = 0;
            consumed = false;
        }
        else if (!wasVisible && !consumed)
        {
            seconds += Time.unscaledDeltaTime;
            // Example: at 0.34 s the hold fires while the button is still down; consumed keeps the
            // later release from pulsing again.
            if (seconds >= 0.33f) { DualInventory.Gear = true; pulse = true; consumed = true; }
        }
        else if (wasVisible) consumed = true;
        previousHeld = held;
    }

    /// <summary>
    /// While the screen is closed the inventory buttons report only the synthesized pulse, so
    /// opening waits until tap or hold is decided; once open, the real press is returned so closing
    /// is immediate.
    /// </summary>
    private static bool InventoryDown(string button)
    {
        if (!DualInventory.Enabled || (button != "Inventory" && button != "JoyButtonY")) return DualInventory.Down(button);
        if (!wasVisible) return pulse;
        return DualInventory.Down(button);
    }

    static readonly MethodInfo Down = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButtonDown");
    static readonly FieldInfo Animator = AccessTools.Field(typeof(InventoryGui), "m_animator");
    static readonly MethodInfo IsVisible = AccessTools.Method(Animator.FieldType, "GetBool", new[] { typeof(string) });

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo replace = AccessTools.Method(typeof(DualInventoryButtonPatch), nameof(InventoryDown));
        foreach (var instruction in instructions)
        {
            // Only the operand changes; the button name already on the stack feeds the static
            // wrapper unchanged.
            if (instruction.Calls(Down)) instruction.operand = replace;
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
internal static class DualInventoryLayoutPatch
{
    /// <summary>
    /// Priority.Last runs this after other UpdateGui postfixes, so Layout works on the grid as they
    /// left it.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void Postfix(InventoryGrid __instance)
    {
        DualInventory.Layout(__instance);
    }
}

[HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
internal static class DualInventoryNavigationPatch
{
    private static bool Direction(string button) { return button.StartsWith("JoyDPad") || button.StartsWith("JoyLStick"); }

    [HarmonyPrefix]
    static void Prefix(InventoryGrid __instance)
    {
        DualInventory.UpdateOfferShortcut(__instance);
        // The offer shortcut is updated before Navigate, and both run before the vanilla gamepad
        // code.
        DualInventory.Navigate(__instance);
    }

    /// <summary>
    /// On the player grid, directional presses read as not pressed, so the vanilla cursor stays
    /// still and Navigate alone moves it; other grids and buttons read normally.
    /// </summary>
    static bool ReadDown(string button, InventoryGrid grid)
    {
        if (!DualInventory.IsPlayerGrid(grid)) return DualInventory.Down(button);
        if (Direction(button)) return false;
        return DualInventory.Down(button);
    }

    static bool ReadHeld(string button, InventoryGrid grid)
    {
        return (!DualInventory.IsPlayerGrid(grid) || !Direction(button)) && DualInventory.Held(button);
    }

    static readonly MethodInfo Down = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButtonDown");
    static readonly MethodInfo Held = AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButton");

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            bool down = instruction.Calls(Down), held = instruction.Calls(Held);
            if (down || held)
            {
                MethodInfo wrapper = AccessTools.Method(typeof(DualInventoryNavigationPatch), down ? "ReadDown" : "ReadHeld");
                // The call is rewritten in place into ldarg.0, pushing the InventoryGrid after the
                // button name, and a call to the wrapper follows; reusing the instruction object
                // keeps labels attached to it.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, wrapper);
            }
            else yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class DualInventoryOfferSelectionPatch
{
    static readonly FieldInfo DragItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    static readonly FieldInfo DragObject = AccessTools.Field(typeof(InventoryGui), "m_dragGo");

    /// <summary>
    /// Ordered ahead of patches under that Harmony ID, so the counter is already raised when they
    /// run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("valheim.controller.forge.slots")]
    static void Prefix(InventoryGui __instance, InventoryGrid __0, object __2, out bool __state)
    {
        // Counts only a real drag onto an offer position of the player grid: m_dragGo must be a
        // live Unity object and m_dragItem non-null.
        __state = DualInventory.IsPlayerGrid(__0) && DualInventory.IsOfferPosition(__2)
            && (bool)(UnityEngine.Object)DragObject.GetValue(__instance) && DragItem.GetValue(__instance) != null;
        if (__state) DualInventory.ManualOfferPlacement++;
    }

    [HarmonyFinalizer]
    static void Finalizer(bool __state)
    {
        // A finalizer runs even when the original or a later patch throws, so the increment is
        // undone either way.
        if (__state) DualInventory.ManualOfferPlacement--;
    }
}

[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class DualInventoryDropPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyBefore("valheim.controller.forge.slots")]
    static bool Prefix(InventoryGrid __instance, ItemDrop.ItemData __1, object __3, ref bool __result, out bool __state)
    {
        __state = DualInventory.IsPlayerGrid(__instance) && DualInventory.IsOfferPosition(__3);
        if (__state) DualInventory.ManualOfferPlacement++;
        // The counter is raised even for a refused drop; refusal skips DropItem and reports false.
        if (!DualInventory.IsPlayerGrid(__instance) || DualInventory.AllowsDrop(__3, __1)) return true;
        __result = false;
        return false;
    }

    [HarmonyFinalizer]
    static void Finalizer(bool __state)
    {
        if (__state) DualInventory.ManualOfferPlacement--;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
internal static class DualInventoryCanAddCapacityPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, int __1, ref bool __result)
    {
        // Either check failing makes CanAddItem report false without running the original.
        if (!DualInventory.HasGearCapacity(__instance, __0) || !DualInventory.HasSupplyCapacity(__instance, __0, __1))
        {
            __result = false;
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
internal static class DualInventoryAddCapacityPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool Prefix(Inventory __instance, ItemDrop.ItemData __0, ref bool __result)
    {
        // A null item counts as zero units; otherwise the whole stack is checked.
        int amount = __0 == null ? 0 : __0.m_stack;
        if (!DualInventory.HasGearCapacity(__instance, __0) || !DualInventory.HasSupplyCapacity(__instance, __0, amount))
        {
            __result = false;
            return false;
        }
        return true;
    }
}
