/*
 * Splits the inventory screen into a player grid, a crafting panel and a stats panel, switched
 * with the gamepad shoulder buttons, and keeps which one is showing in static flags on
 * InventoryPanels. The Show prefix clears those flags and the helper panels. Postfixes on Show and
 * Update then call Hide, which forces crafting while at a workstation and turns the panel objects
 * on or off to match. The SetActiveGroup prefix rewrites every requested group to fit the flags: 3
 * for crafting, 2 for stats, 1 for the player grid and 0 for storage. The UpdateGamepad patch
 * handles shoulder presses itself, and its transpiler routes the game's own button checks through
 * Down, which hides the presses already handled.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

internal static class InventoryPanels
{
    /// <summary>
    /// Reflection handles to private InventoryGui members. Active leaves the panel alone when a
    /// field's value is null or destroyed.
    /// </summary>
    private static readonly FieldInfo crafting = AccessTools.Field(typeof(InventoryGui), "m_crafting");
    private static readonly FieldInfo info = AccessTools.Field(typeof(InventoryGui), "m_info");
    private static readonly FieldInfo player = AccessTools.Field(typeof(InventoryGui), "m_player");
    private static readonly MethodInfo SelectGroup = AccessTools.Method(typeof(InventoryGui),
        "SetActiveGroup", new[] { typeof(int), typeof(bool) });
    private static readonly MethodInfo CraftTab = AccessTools.Method(typeof(InventoryGui),
        "OnTabCraftPressed");
    /// <summary>
    /// Which alternate panel is open. Toggle, ToggleStats, Hide and Reset never leave both of these
    /// true.
    /// </summary>
    internal static bool Crafting, Stats;
    /// <summary>
    /// At a workstation, true when the player grid (group 1) has focus rather than the crafting
    /// panel (group 3). Shoulder cycling flips it, and Reset clears it.
    /// </summary>
    internal static bool WorkstationPlayerFocus;

    internal static bool AtCraftingStation => Player.m_localPlayer &&
        Player.m_localPlayer.GetCurrentCraftingStation() != null;

    /// <summary>
    /// Refuses switching while the gear view or a container is open, so shoulder presses there go
    /// to the cycling handlers instead.
    /// </summary>
    internal static bool CanSwitch(InventoryGui gui) =>
        DualInventory.Enabled && InventoryGui.IsVisible() &&
        !DualInventory.Gear && !gui.IsContainerOpen();

    /// <summary>
    /// Calls SetActive only when the state actually differs, so Hide can run every frame without
    /// repeated activation calls.
    /// </summary>
    private static void Active(FieldInfo field, InventoryGui gui, bool value)
    {
        if (field.GetValue(gui) is Transform transform && transform &&
            transform.gameObject.activeSelf != value)
            transform.gameObject.SetActive(value);
    }

    internal static void Reset(InventoryGui gui)
    {
        CraftingSkin.RestorePosition(gui);
        WorkstationPlayerFocus = false;
        Crafting = Stats = false;
        Active(player, gui, true); Active(crafting, gui, false); Active(info, gui, false);
    }

    internal static void Toggle(InventoryGui gui)
    {
        // Turning crafting on closes stats. Hide applies the objects before the craft tab is
        // pressed and group 3 is selected; turning crafting off selects group 1.
        if (!CanSwitch(gui)) return;
        Crafting = !Crafting; Stats = false; Hide(gui);
        if (Crafting) CraftTab.Invoke(gui, null);
        SelectGroup.Invoke(gui, new object[] { Crafting ? 3 : 1, false });
    }

    internal static void ToggleStats(InventoryGui gui)
    {
        if (!CanSwitch(gui)) return;
        // Turning stats on closes crafting. The group goes to 2 before FocusSkills runs, or back
        // to 1 when stats closes.
        Stats = !Stats; Crafting = false; Hide(gui);
        SelectGroup.Invoke(gui, new object[] { Stats ? 2 : 1, false });
        if (Stats) StatsSkin.FocusSkills(gui);
    }

    /// <summary>
    /// Reapplies the flags to the panel objects. It runs from both toggles and after every Show and
    /// Update, so it must stay cheap and repeatable.
    /// </summary>
    internal static void Hide(InventoryGui gui)
    {
        bool atStation = AtCraftingStation;
        // Only true on the first pass at a station, while Crafting is still false. Hide sets
        // Crafting in the same pass, so the craft tab is pressed and its first entry focused once,
        // not every frame.
        bool openedStation = atStation && !Crafting;
        if (atStation) { Crafting = true; Stats = false; }
        else if (!InventoryGui.IsVisible() || DualInventory.Gear || gui.IsContainerOpen())
            Crafting = Stats = false;
        if (openedStation)
        {
            CraftTab.Invoke(gui, null);
            CraftingNavigation.FocusFirst(gui);
        }
        // At a station the focused group follows WorkstationPlayerFocus: 1 for the player grid, 3
        // for crafting.
        if (atStation) SelectGroup.Invoke(gui, new object[] { WorkstationPlayerFocus ? 1 : 3, false });
        Active(info, gui, Stats); Active(crafting, gui, Crafting);
        // At a station the player grid stays visible beside crafting; elsewhere it shows only when
        // neither alternate panel is open.
        Active(player, gui, atStation || (!Crafting && !Stats));
        if (Crafting) CraftingSkin.Apply(gui);
        if (Stats) StatsSkin.Apply(gui);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Show")]
internal static class InventoryCraftResetPatch
{
    [HarmonyPrefix]
    private static void Prefix(InventoryGui __instance, Container __0)
    {
        GearSpecsPanel.Opened();
        CraftingSkin.ShowAgain();
        CraftingCategories.Reset(__instance);
        StorageViewGeometry.ShowAgain(__0 != null);
        // Opening without a container while at a crafting station sets DualInventory.Gear, which
        // also makes CanSwitch refuse switching.
        if (__0 == null && Player.m_localPlayer &&
            Player.m_localPlayer.GetCurrentCraftingStation() != null) DualInventory.Gear = true;
        // Lets the SetActiveGroup prefix treat storage as open during Show, before IsContainerOpen
        // reports it. The postfix clears it again.
        DualInventory.StorageOpening = __0 != null;
        InventoryPanels.Reset(__instance);
        DualInventory.PrepareOpen(__instance);
    }

    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        DualInventory.StorageOpening = false;
        // With a container open, group 0 is selected after Show so focus starts on the storage
        // grid.
        if (!__instance.IsContainerOpen()) return;
        StorageViewGeometry.EnsureSkin(__instance);
        if (SelectGroup != null) SelectGroup.Invoke(__instance, new object[] { 0, false });
    }
    private static readonly MethodInfo SelectGroup = AccessTools.Method(typeof(InventoryGui),
        "SetActiveGroup", new[] { typeof(int), typeof(bool) });
}

[HarmonyPatch(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) })]
internal static class InventoryVisibleGroupsPatch
{
    [HarmonyPrefix]
    private static void Prefix(InventoryGui __instance, ref int __0)
    {
        if (InventoryPanels.Crafting)
            __0 = InventoryPanels.AtCraftingStation && InventoryPanels.WorkstationPlayerFocus ? 1 : 3;
        else if (InventoryPanels.Stats) __0 = 2;
        else
        {
            bool storage = __instance.IsContainerOpen() || DualInventory.StorageOpening;
            // Any request above 1 is pulled back to storage or the player grid, because panels 2
            // and 3 are only reachable through the flags.
            if (__0 > 1) __0 = storage ? 0 : 1;
            // Negative requests, and a request for storage when none is open, fall back to the
            // player grid.
            if (__0 < 0 || (__0 == 0 && !storage)) __0 = 1;
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateGamepad")]
internal static class InventoryCraftSwitchPatch
{
    private static readonly FieldInfo ActiveGroup = AccessTools.Field(typeof(InventoryGui), "m_activeGroup");
    private static readonly MethodInfo SelectGroup = AccessTools.Method(typeof(InventoryGui),
        "SetActiveGroup", new[] { typeof(int), typeof(bool) });

    /// <summary>
    /// With a container open, one shoulder or tab press moves between the storage grid and the
    /// player grid's areas. Pressing both or neither returns false, so the press can fall through
    /// to other handlers.
    /// </summary>
    private static bool StorageShoulderCycle(InventoryGui gui)
    {
        if (!gui || !gui.IsContainerOpen() || !DualInventory.Enabled) return false;
        bool left = ShoulderInput.LeftDown || WheelInput.Down("JoyTabLeft");
        bool right = ShoulderInput.RightDown || WheelInput.Down("JoyTabRight");
        if (left == right) return false;
        // -1 when the field is missing. That never equals 1, so the press takes the player-grid
        // branch.
        int group = ActiveGroup != null ? (int)ActiveGroup.GetValue(gui) : -1;
        // From the player grid, a press toward the side whose storage area is already selected
        // jumps to storage (group 0). Otherwise the player grid is focused and its area on the
        // pressed side is chosen.
        if (group == 1 && DualInventory.StorageAreaSelected(right))
        {
            if (SelectGroup != null) SelectGroup.Invoke(gui, new object[] { 0, false });
        }
        else
        {
            if (SelectGroup != null) SelectGroup.Invoke(gui, new object[] { 1, false });
            DualInventory.FocusStorageArea(right);
        }
        return true;
    }

    /// <summary>
    /// The same cycling at a workstation, but it tracks focus with WorkstationPlayerFocus instead
    /// of reading the active group.
    /// </summary>
    private static bool CraftingShoulderCycle(InventoryGui gui)
    {
        if (!gui || !DualInventory.Enabled || !InventoryPanels.Crafting ||
            !InventoryPanels.AtCraftingStation) return false;
        bool left = ShoulderInput.LeftDown || WheelInput.Down("JoyTabLeft");
        bool right = ShoulderInput.RightDown || WheelInput.Down("JoyTabRight");
        if (left == right) return false;
        if (InventoryPanels.WorkstationPlayerFocus && DualInventory.StorageAreaSelected(right))
        {
            InventoryPanels.WorkstationPlayerFocus = false;
            if (SelectGroup != null) SelectGroup.Invoke(gui, new object[] { 3, false });
        }
        else
        {
            InventoryPanels.WorkstationPlayerFocus = true;
            if (SelectGroup != null) SelectGroup.Invoke(gui, new object[] { 1, false });
            DualInventory.FocusStorageArea(right);
        }
        return true;
    }

    [HarmonyPrefix]
    private static void Prefix(InventoryGui __instance)
    {
        // Storage cycling takes the press first, then workstation cycling. Only when neither used
        // it does right toggle crafting and left toggle stats.
        if (!StorageShoulderCycle(__instance) && !CraftingShoulderCycle(__instance))
        {
            if (InventoryPanels.CanSwitch(__instance) &&
                (ShoulderInput.RightDown || WheelInput.Down("JoyTabRight")))
                InventoryPanels.Toggle(__instance);
            else if (InventoryPanels.CanSwitch(__instance) &&
                (ShoulderInput.LeftDown || WheelInput.Down("JoyTabLeft")))
                InventoryPanels.ToggleStats(__instance);
        }
        // Runs whichever branch handled the press.
        CraftingNavigation.Update(__instance);
    }

    /// <summary>
    /// Stands in for ZInput.GetButtonDown inside UpdateGamepad, so it keeps that call's
    /// string-to-bool shape. It returns false for presses this patch already handled in the current
    /// state, and otherwise defers to WheelInput.Down.
    /// </summary>
    private static bool Down(string name)
    {
        InventoryGui gui = InventoryGui.instance;
        // X is withheld from the game while the crafting panel itself has focus.
        if (gui && InventoryPanels.Crafting && !InventoryPanels.WorkstationPlayerFocus &&
            name == "JoyButtonX") return false;
        // Tab presses are hidden from the game whenever shoulder switching or cycling could have
        // used them.
        if (gui && (InventoryPanels.CanSwitch(gui) || gui.IsContainerOpen() ||
            (InventoryPanels.Crafting && InventoryPanels.AtCraftingStation)) &&
            (name == "JoyTabRight" || name == "JoyTabLeft")) return false;
        if (gui && InventoryPanels.Crafting && !InventoryPanels.WorkstationPlayerFocus &&
            (name == "JoyDPadLeft" || name == "JoyDPadRight")) return false;
        // With storage open, or the player grid focused at a workstation, D-pad and left-stick
        // moves are withheld from the game's handling.
        if (gui && (gui.IsContainerOpen() || InventoryPanels.WorkstationPlayerFocus) &&
            (name == "JoyDPadLeft" || name == "JoyDPadRight" || name == "JoyDPadUp" ||
            name == "JoyDPadDown" || name == "JoyLStickLeft" || name == "JoyLStickRight" ||
            name == "JoyLStickUp" || name == "JoyLStickDown")) return false;
        return WheelInput.Down(name);
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Only the call target is swapped. The arguments and result on the stack stay as they
            // were because Down takes and returns the same types.
            if (instruction.operand is MethodInfo method &&
                method.DeclaringType.Name == "ZInput" && method.Name == "GetButtonDown")
                instruction.operand = AccessTools.Method(typeof(InventoryCraftSwitchPatch), "Down");
            yield return instruction;
        }
    }
}

[HarmonyPatch]
internal static class InventoryHidePanelsPatch
{
    private static IEnumerable<MethodBase> TargetMethods()
    {
        // Both methods are patched so panel visibility is reapplied after the screen opens and
        // after every frame.
        yield return AccessTools.Method(typeof(InventoryGui), "Show");
        yield return AccessTools.Method(typeof(InventoryGui), "Update");
    }

    [HarmonyPostfix]
    private static void Postfix(InventoryGui __instance)
    {
        InventoryPanels.Hide(__instance);
        if (__instance.IsContainerOpen()) StorageViewGeometry.EnsureSkin(__instance);
    }
}
