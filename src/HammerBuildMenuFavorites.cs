/*
 * When the build menu opens while the right-hand item is the hammer, selects the first piece list
 * whose type name or DisplayName contains "favorite", ignoring case. Nothing changes when no list
 * matches, and only the first exception is logged.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Reflection;

[HarmonyPatch(typeof(BuildUi), "OpenBuildMenu")]
internal static class HammerBuildMenuFavoritesPatch
{
    private static readonly FieldInfo PieceLists = AccessTools.Field(typeof(BuildUi), "m_pieceLists");
    private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static bool warned;

    [HarmonyPostfix]
    private static void Postfix(BuildUi __instance)
    {
        try
        {
            Player player = Player.m_localPlayer;
            if (!player || !__instance || PieceLists == null || RightItem == null) return;
            ItemDrop.ItemData item = RightItem.GetValue(player) as ItemDrop.ItemData;
            // The hammer is identified by its shared name token rather than by reference.
            if (item == null || item.m_shared == null || item.m_shared.m_name != "$item_hammer") return;
            IList lists = PieceLists.GetValue(__instance) as IList;
            if (lists == null || lists.Count == 0) return;

            int favorites = -1;
            for (int i = 0; i < lists.Count; i++)
            {
                object value = lists[i];
                if (value == null) continue;
                string name = value.GetType().Name;
                string display = null;
                // DisplayName is read through reflection because the element type of the piece
                // lists is known only at run time.
                PropertyInfo displayProperty = AccessTools.Property(value.GetType(), "DisplayName");
                if (displayProperty != null) display = displayProperty.GetValue(value, null) as string;
                if ((!string.IsNullOrEmpty(name) && name.IndexOf("favorite", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrEmpty(display) && display.IndexOf("favorite", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    favorites = i;
                    break;
                }
            }
            // Only the first match is used, because the loop breaks on it.
            if (favorites >= 0) __instance.SelectPieceList(favorites, true);
        }
        catch (Exception ex)
        {
            if (warned) return;
            warned = true;
            BepInEx.Logging.Logger.CreateLogSource("Controller Forge Build Menu").LogWarning("Could not force Hammer build menu to Favorites: " + ex.Message);
        }
    }
}
