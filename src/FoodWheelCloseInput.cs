/*
 * Runs the food wheel's close handling before each radial menu update, and skips that update when
 * it returns false.
 */
using HarmonyLib;
using UnityEngine;

[HarmonyPatch(typeof(Valheim.UI.RadialBase), "Update")]
internal static class FoodWheelCloseInputPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Valheim.UI.RadialBase __instance)
    {
        return FoodWheel.HandleCloseInput(__instance);
    }
}
