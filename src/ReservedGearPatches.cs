/*
 * Harmony patches that keep reserved controller buttons from reaching vanilla gameplay while gear
 * wheels are in use. ZInput button queries in placement and player-controller updates are rerouted
 * to local helpers. These helpers report blocked names as not pressed and otherwise defer to
 * WheelInput. Throws from an active weapons wheel are cancelled, and ReservedGearHud is called
 * before a radial clears its elements.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Valheim.UI;
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Player), "UpdatePlacement")]
internal static class ReservedWheelRemovalPatch
{
    /// <summary>
    /// The prefix sets this to -9999 while the guard blocks, so any earlier stored press time is
    /// discarded.
    /// </summary>
    private static readonly FieldInfo? RemovePressedTime = AccessTools.Field(typeof(Player), "m_removePressedTime");

    /// <summary>
    /// Only the local player's remove buttons are blocked; every other name falls through to
    /// WheelInput.
    /// </summary>
    private static bool Block(string name, Player player) =>
        player == Player.m_localPlayer && (name == "JoyRemove" || name == "Remove") && WheelRemovalGuard.Block();
    private static bool Down(string name, Player player) => !Block(name, player) && WheelInput.Down(name);
    private static bool Up(string name, Player player) => !Block(name, player) && WheelInput.Up(name);
    private static bool Held(string name, Player player) => !Block(name, player) && WheelInput.Held(name);

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        if (__instance == Player.m_localPlayer && WheelRemovalGuard.Block())
            RemovePressedTime?.SetValue(__instance, -9999f);
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Each ZInput button query maps to the helper with the same meaning; any other call
            // gives null and passes through unchanged.
            string? helper = instruction.operand is MethodInfo method && method.DeclaringType!.Name == "ZInput"
                ? method.Name == "GetButtonDown" ? "Down" :
                  method.Name == "GetButtonUp" ? "Up" :
                  method.Name == "GetButton" ? "Held" : null
                : null;
            if (helper is not null)
            {
                // The call is rewritten in place, so its labels and exception blocks carry over.
                // The button name is still on the stack, and argument 0 adds the Player, matching
                // the helper's (string, Player) parameters.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReservedWheelRemovalPatch), helper));
            }
            else
                yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class ReservedShoulderGameplayPatch
{
    /// <summary>
    /// For example, JoyAttack while ShoulderInput.ReservedHeld is true reads false from both Down
    /// and Held.
    /// </summary>
    private static bool Block(string name) =>
        (name == "JoyAttack" || name == "JoySecondaryAttack" || name == "JoyBlock" || name == "JoyDodge") &&
        ShoulderInput.ReservedHeld;
    private static bool Down(string name) => !Block(name) && WheelInput.Down(name);
    private static bool Held(string name) => !Block(name) && WheelInput.Held(name);

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.operand is MethodInfo method && method.DeclaringType!.Name == "ZInput")
            {
                // The helpers take the same single string, so only the call target changes;
                // GetButtonUp is left alone.
                if (method.Name == "GetButton")
                    instruction.operand = AccessTools.Method(typeof(ReservedShoulderGameplayPatch), nameof(Held));
                else if (method.Name == "GetButtonDown")
                    instruction.operand = AccessTools.Method(typeof(ReservedShoulderGameplayPatch), nameof(Down));
            }
            yield return instruction;
        }
    }
}

[HarmonyPatch(typeof(RadialBase), "TryThrow")]
internal static class ReservedWeaponWheelThrowPatch
{
    [HarmonyPrefix, HarmonyPriority(Priority.First)]
    private static bool Prefix(RadialBase __instance, ref bool __result)
    {
        // Inactive or non-weapon wheels run the original; an active weapons wheel reports a failed
        // throw and skips it.
        if (!__instance.Active || !DirectWeaponsPatch.IsWeapons(__instance)) return true;
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(RadialBase), "ClearElements")]
internal static class ReservedGearHudLifetimePatch
{
    /// <summary>
    /// Runs before the original method, so the container is passed on before this clear touches it.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(RadialBase __instance, RectTransform ___m_elementContainer) =>
        ReservedGearHud.BeforeClear(__instance, ___m_elementContainer);
}
