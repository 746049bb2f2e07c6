/*
 * Harmony patches that reshape the game's radial item wheels. They filter which items reach the
 * weapon, tool and food wheels, arrange and skin those wheels, move them to the lower-right corner
 * with their info panels hidden, shorten the hold-to-open and hover-select times, equip a shield
 * after a one-handed weapon, and label arrow entries with their type. For the weapon and tool
 * wheels, the InitRadialConfig prefix clears the shared added-item set before the AddElement
 * prefix screens each item, so those two must run in that order. Appearance is applied when a
 * wheel opens and again on every Update while a custom wheel is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;
using ControllerForge;

/// <summary>
/// Runs before a config rebuilds its elements. Every config is passed to the food wheel, but the
/// added-item set is cleared only for the weapon or tool wheel, so their duplicate check and
/// eight-item cap restart on each rebuild.
/// </summary>
[HarmonyPatch(typeof(ItemGroupConfig), nameof(ItemGroupConfig.InitRadialConfig))]
static class RefreshFoodWheelItemsPatch {
  [HarmonyPrefix]
  static void Prefix(ItemGroupConfig __instance) {
    FoodWheel.PrepareForRefresh(__instance);
    if (__instance == DirectWeaponsPatch.weapons || __instance == ToolWheel.Tools) FilterWeaponWheelItems.BeginWheel();
  }
}

[HarmonyPatch(typeof(ItemGroupConfig), nameof(ItemGroupConfig.AddElement))]
static class FilterWeaponWheelItems {
  /// <summary>
  /// One set is shared by the weapon and tool wheels, so it relies on BeginWheel being called
  /// before each of those wheels is filled.
  /// </summary>
  static readonly HashSet<ItemDrop.ItemData> addedItems = new HashSet<ItemDrop.ItemData>();

  internal static void BeginWheel() {
    addedItems.Clear();
  }

  [HarmonyPrefix]
  static bool Prefix(ItemGroupConfig __instance, ItemDrop.ItemData __1) {
    if (FoodWheel.IsConfig(__instance)) return FoodWheel.Include(__1);
    if (__instance != DirectWeaponsPatch.weapons && __instance != ToolWheel.Tools) return true;
    if (__1 == null || __1.m_shared == null) return false;
    if (addedItems.Contains(__1) || addedItems.Count >= 8) return false;
    if (DualInventory.IsAmmo(__1)) return false;
    if (__instance == DirectWeaponsPatch.weapons && ReservedGear.IsTool(__1)) return false;
    if (__instance == DirectWeaponsPatch.weapons && DualInventory.Enabled && !DualInventory.IsInWeaponBox(__1)) return false;
    if (__instance == ToolWheel.Tools && !ReservedGear.IsTool(__1)) return false;
    if (!Player.m_localPlayer) return false;
    addedItems.Add(__1);
    return true;
  }
}

[HarmonyPatch(typeof(RadialBase), nameof(RadialBase.ConstructRadial))]
static class FoodWheelLayoutPatch {
  [HarmonyPrefix]
  static void Prefix(RadialBase __instance, List<RadialMenuElement> __0) {
    FoodWheel.Arrange(__instance, __0);
    WheelSkin.Arrange(__instance, __0);
  }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
static class EquipShieldWithWeapon {
  [HarmonyPostfix]
  static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result) {
    Player player = Player.m_localPlayer;
    if (!__result || __instance != player || item == null
        || item.m_shared == null || ReservedGear.IsButcherKnife(item)
        || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
    var leftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem").GetValue(player) as ItemDrop.ItemData;
    if (leftItem != null && leftItem.m_shared != null
        && leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
      return;

    foreach (var shield in player.GetInventory().GetAllItems()) {
      if (shield != null && shield.m_shared != null
          && shield.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield
          && !shield.m_equipped
          && (!shield.m_shared.m_useDurability || shield.m_durability > 0f)) {
        player.EquipItem(shield, false);
        break;
      }
    }
  }
}

[HarmonyPatch(typeof(RadialBase), "OnInteract")]
static class WeaponsSelectionPatch {
  [HarmonyPrefix]
  static void Prefix(RadialBase __instance, RadialMenuElement ___m_selected) {
    if (!DirectWeaponsPatch.IsWeapons(__instance) && !ToolWheel.IsTools(__instance)) return;
    var element = ___m_selected as ItemElement;
    if (!element || element.m_data == null || element.m_data.m_shared == null) return;
    if (DirectWeaponsPatch.IsWeapons(__instance)) ReservedGear.WeaponChosen();
    element.AdvancedCloseOnInteract = (radial, elements) => true;
  }
}

static class WheelTiming {
  /// <summary>
  /// Replaces the 0.33 constant in HandleRadialInput through the transpiler below.
  /// </summary>
  internal const float OpenHoldSeconds = 0.25f;

  /// <summary>
  /// Non-positive values pass through unchanged. Weapon and tool wheels are scaled by one setting
  /// and the food wheel by another. For example, 0.5 with a weapon setting of 0.6 gives 0.3.
  /// </summary>
  internal static float SelectionSeconds(float seconds, RadialBase radial) {
    if (seconds <= 0f) return seconds;
    if (DirectWeaponsPatch.IsWeapons(radial) || ToolWheel.IsTools(radial)) {
      return seconds * ControllerForgePlugin.WeaponSelectionTime.Value;
    }
    if (FoodWheel.IsFood(radial)) {
      return seconds * ControllerForgePlugin.FoodSelectionTime.Value;
    }
    return seconds;
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.HandleRadialInput))]
static class FasterWeaponWheelOpenPatch {
  [HarmonyTranspiler]
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    foreach (var instruction in instructions) {
      if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float seconds
          && seconds == 0.33f) {
        instruction.operand = WheelTiming.OpenHoldSeconds;
      }
      yield return instruction;
    }
  }
}

[HarmonyPatch]
static class FasterWeaponSelectionPatch {
  static readonly MethodInfo selectionSeconds = AccessTools.Method(
      typeof(WheelTiming), nameof(WheelTiming.SelectionSeconds));

  [HarmonyTargetMethods]
  static IEnumerable<MethodBase> TargetMethods() {
    yield return AccessTools.Method(typeof(RadialBase), "HandleInput");
    yield return AccessTools.Method(typeof(RadialBase), "OnSelectedUpdate");
  }

  [HarmonyTranspiler]
  static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
    foreach (var instruction in instructions) {
      yield return instruction;
      var method = instruction.operand as MethodInfo;
      if (method != null && method.DeclaringType == typeof(RadialDataSO)
          && method.Name == "get_HoverSelectSpeed") {
        yield return new CodeInstruction(OpCodes.Ldarg_0);
        yield return new CodeInstruction(OpCodes.Call, selectionSeconds);
      }
    }
  }
}

/// <summary>
/// Hides the element-info and inventory-info visuals on custom wheels and pins them to the canvas's
/// lower-right area. For other wheels it shows those visuals and restores the saved positions.
/// </summary>
static class WheelAppearance {
  static readonly FieldInfo infoField = AccessTools.Field(typeof(RadialBase), "m_elementInfo");
  static readonly FieldInfo inventoryInfoField = AccessTools.Field(typeof(ElementInfo), "m_inventoryInfo");
  static readonly FieldInfo containerField = AccessTools.Field(typeof(RadialBase), "m_elementContainer");
  static readonly FieldInfo cursorField = AccessTools.Field(typeof(RadialBase), "m_cursor");
  static readonly FieldInfo highlighterField = AccessTools.Field(typeof(RadialBase), "m_highlighter");
  static readonly FieldInfo[] infoVisuals = VisualFields(typeof(ElementInfo),
      "m_title", "m_icon", "m_durabilityBar", "m_subTitle", "m_background", "m_durabilityBarBG");
  static readonly FieldInfo[] inventoryVisuals = VisualFields(typeof(RadialInventoryInfo),
      "m_tooltipBG", "m_armorBG", "m_armorIcon", "m_weightBG", "m_weightIcon",
      "m_armorText", "m_inventoryWeightText", "m_itemTooltip", "m_itemTitleText", "m_itemTooltipText");
  /// <summary>
  /// Positions are captured only when a different radial first arrives. Apply runs every frame on
  /// custom wheels, so recapturing each time would store the already-moved corner as the original.
  /// </summary>
  static RadialBase positionedRadial;
  static Vector3 originalContainerPosition;
  static Vector3 originalCursorPosition;
  /// <summary>
  /// Child Graphics of each non-Graphic visual, inactive ones included, are looked up once and then
  /// reused. The cache is never cleared.
  /// </summary>
  static readonly Dictionary<Component, Graphic[]> visualCache = new Dictionary<Component, Graphic[]>();

  static FieldInfo[] VisualFields(Type type, params string[] names) {
    FieldInfo[] fields = new FieldInfo[names.Length];
    for (int i = 0; i < names.Length; i++) fields[i] = AccessTools.Field(type, names[i]);
    return fields;
  }

  static void SetVisuals(Component owner, FieldInfo[] fields, bool visible) {
    if (!owner) return;
    foreach (var field in fields) {
      // Null or destroyed values are skipped. A Graphic is toggled directly, while any other
      // component toggles all the Graphics beneath it.
      if (!(field.GetValue(owner) is Component visual) || !visual) continue;
      if (visual is Graphic graphic) {
        graphic.enabled = visible;
        continue;
      }
      if (!visualCache.TryGetValue(visual, out Graphic[] visuals)) {
        visuals = visual.GetComponentsInChildren<Graphic>(true);
        visualCache[visual] = visuals;
      }
      foreach (var child in visuals) if (child) child.enabled = visible;
    }
  }

  internal static bool IsCustom(RadialBase radial) {
    return DirectWeaponsPatch.IsWeapons(radial) || FoodWheel.IsFood(radial) || ToolWheel.IsTools(radial);
  }

  internal static void Apply(RadialBase radial) {
    bool custom = IsCustom(radial);
    var info = infoField.GetValue(radial) as Component;
    SetVisuals(info, infoVisuals, !custom);
    if (info) SetVisuals(inventoryInfoField.GetValue(info) as Component, inventoryVisuals, !custom);

    var container = containerField.GetValue(radial) as RectTransform;
    var cursor = cursorField.GetValue(radial) as RectTransform;
    var highlighter = highlighterField.GetValue(radial) as RectTransform;
    var canvas = radial.GetComponentInParent<Canvas>();
    var canvasTransform = canvas ? canvas.rootCanvas.transform as RectTransform : null;
    if (!container || !cursor || !canvasTransform) return;
    if (positionedRadial != radial) {
      positionedRadial = radial;
      originalContainerPosition = container.localPosition;
      originalCursorPosition = cursor.localPosition;
    }
    if (!custom) {
      container.localPosition = originalContainerPosition;
      cursor.localPosition = originalCursorPosition;
      return;
    }

    // Falls back to a distance of 150 when no radial data asset exists. scale is the container's
    // world scale relative to the root canvas. Example: distance 150 and scale 1 give a margin of
    // 260, so on a canvas spanning x -960..960 and y -540..540 the point is (700, -280). Max and
    // Min keep the point from passing the canvas centre on small canvases.
    float distance = RadialData.SO ? RadialData.SO.ElementsDistance : 150f;
    float scale = Mathf.Abs(container.lossyScale.x / canvasTransform.lossyScale.x);
    float margin = (distance + 110f) * scale;
    Rect rect = canvasTransform.rect;
    Vector3 corner = canvasTransform.TransformPoint(new Vector3(
        Mathf.Max(rect.center.x, rect.xMax - margin), Mathf.Min(rect.center.y, rect.yMin + margin), 0f));
    container.position = corner;
    // A cursor or highlighter nested under the container already moves with it, so only unparented
    // ones are placed.
    if (!cursor.IsChildOf(container)) cursor.position = corner;
    if (highlighter && !highlighter.IsChildOf(container)) highlighter.position = corner;
    WheelSkin.Apply(radial);
    ReservedGear.ApplyCenter(radial, container);
  }
}

[HarmonyPatch(typeof(RadialBase), nameof(RadialBase.Open))]
static class WheelAppearanceOpenPatch {
  [HarmonyPrefix]
  static void Prefix(out long __state) {
    __state = WheelPerformance.CaptureOpen ? WheelPerformance.Start() : 0L;
  }

  [HarmonyPostfix]
  static void Postfix(RadialBase __instance, long __state) {
    // Elapsed time is read before the appearance work, so it covers only the original Open. The
    // appearance work is timed separately and reported only for an active weapon wheel.
    double started = __state == 0L ? 0d : WheelPerformance.Milliseconds(__state);
    long appearanceStarted = __state == 0L ? 0L : WheelPerformance.Start();
    // Skipped when Open left the wheel inactive. Reserved gear handling runs before the layout and
    // mouse alignment.
    if (__instance.Active) {
      ReservedGear.OnOpen(__instance);
      WheelAppearance.Apply(__instance);
      FoodWheelNorthStartPatch.AlignMouse(__instance);
    }
    if (__state != 0L && __instance.Active && DirectWeaponsPatch.IsWeapons(__instance)) {
      WheelPerformance.Opened(started, WheelPerformance.Milliseconds(appearanceStarted));
    }
  }
}

[HarmonyPatch(typeof(RadialBase), nameof(RadialBase.Update))]
static class HideWheelInformationPatch {
  [HarmonyPostfix]
  static void Postfix(RadialBase __instance) {
    // Reapplied every frame while a custom wheel is active. Other wheels are not touched here.
    if (__instance.Active && WheelAppearance.IsCustom(__instance)) WheelAppearance.Apply(__instance);
  }
}

[HarmonyPatch(typeof(ItemElement), nameof(ItemElement.Init))]
static class ArrowTypeLabelPatch {
  static readonly FieldInfo amountField = AccessTools.Field(typeof(ItemElement), "m_amount");

  [HarmonyPostfix]
  static void Postfix(ItemElement __instance, ItemDrop.ItemData __0) {
    // The label child is found by name, so repeated Init calls on the same element reuse one label
    // instead of stacking copies.
    Transform existing = __instance.transform.Find("ControllerArrowType");
    // Only ammo whose shared name begins with "$item_arrow" gets a label, and any other item hides
    // an existing one.
    if (__0 == null || __0.m_shared == null || __0.m_shared.m_itemType
        != ItemDrop.ItemData.ItemType.Ammo || !__0.m_shared.m_name.StartsWith("$item_arrow")) {
      if (existing) existing.gameObject.SetActive(false);
      return;
    }
    Component amount = amountField.GetValue(__instance) as Component;
    if (!amount) return;
    if (!existing) {
      // Cloning the amount text keeps its component type. Text, size and alignment are then set by
      // reflection on that runtime type.
      GameObject copy = UnityEngine.Object.Instantiate(amount.gameObject);
      copy.name = "ControllerArrowType";
      copy.transform.SetParent(__instance.transform, false);
      existing = copy.transform;
    }
    Component text = existing.GetComponent(amount.GetType());
    // Removes whole-word arrow, arrows, flecha or flechas in any case, drops a leading "de ", maps
    // "flinthead" to "Flint" and capitalises the first letter. "Flechas de fuego" becomes "de
    // fuego", then "fuego", then "Fuego".
    string name = Regex.Replace(__instance.Name, @"(?i)\b(arrows?|flechas?)\b", "").Trim();
    if (name.StartsWith("de ", StringComparison.OrdinalIgnoreCase)) name = name.Substring(3);
    if (name.Equals("flinthead", StringComparison.OrdinalIgnoreCase)) name = "Flint";
    if (name.Length > 0) name = char.ToUpper(name[0]) + name.Substring(1);
    AccessTools.Property(amount.GetType(), "text").SetValue(text, name, null);
    AccessTools.Property(amount.GetType(), "fontSize").SetValue(text, 18f, null);
    var alignment = AccessTools.Property(amount.GetType(), "alignment");
    // The enum value is parsed by name because its type comes from the text component's own
    // alignment property.
    alignment.SetValue(text, Enum.Parse(alignment.PropertyType, "Center"), null);
    RectTransform icon = __instance.Icon ? __instance.Icon.rectTransform : null;
    if (existing is RectTransform label) {
      label.anchorMin = label.anchorMax = new Vector2(0.5f, 0.5f);
      label.pivot = new Vector2(0.5f, 0.5f);
      label.sizeDelta = new Vector2(140f, 28f);
      // The label is centred 18 units above the icon's top edge. A 64-high icon gives y = 50, and
      // without an icon y = 48.
      label.anchoredPosition = new Vector2(0f, (icon ? icon.rect.height * 0.5f : 30f) + 18f);
      label.localScale = Vector3.one;
      label.localRotation = Quaternion.identity;
    }
    existing.gameObject.SetActive(true);
  }
}
