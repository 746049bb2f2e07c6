/*
 * Patches the game's hotbar, equip, radial-close and camera-look methods with Harmony, and
 * supplies per-frame handlers for controller shortcuts. D-pad right re-equips a remembered weapon
 * and D-pad left equips a bow. A quick JoyHide release puts a building tool away. Holding JoyHide
 * or the left stick opens a building-tools wheel or a food and potion wheel. Handlers keep their
 * state in static fields, are called with the local player, and catch their own exceptions,
 * usually logging once through a warned flag. Opening a wheel arms CameraPause, and the Close
 * prefix then holds back look input briefly and lets ToolWheel restore place mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Valheim.UI;
using Logger = BepInEx.Logging.Logger;

/// <summary>
/// For the local player, returning false skips the game's UseHotbarItem whenever
/// SlotEightShortcut.BlockDefaultUse reports true. Other players and any exception fall through to
/// the original method.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
internal static class PreventDuplicateHotbarItemUse
{
    [HarmonyPrefix]
    private static bool Prefix(Player __instance, int index)
    {
        // Other Player instances keep the default behaviour, so the filter applies to the local
        // player alone.
        if (__instance != Player.m_localPlayer) return true;
        try
        {
            if (!SlotEightShortcut.BlockDefaultUse()) return true;
            SlotEightShortcut.LogBlockedUse(index);
            return false;
        }
        catch
        {
            // If the check throws, the original runs, so an error here never swallows a hotbar
            // press.
            return true;
        }
    }
}

/// <summary>
/// During gameplay the bar is still redrawn through the private HotkeyBar.UpdateIcons, but the
/// original HotkeyBar.Update is skipped.
/// </summary>
[HarmonyPatch(typeof(HotkeyBar), "Update")]
internal static class UseDPadForShortcutsInsteadOfHotbar
{
    /// <summary>
    /// Resolved once when the class initializes. Only the wrapped MethodInfo is used, and it is
    /// invoked directly by reflection.
    /// </summary>
    private static readonly HarmonyMethod updateIcons = new(AccessTools.Method(typeof(HotkeyBar), "UpdateIcons"));
    /// <summary>
    /// Reused argument array, so per-frame invokes do not allocate. Slot 0 is overwritten with the
    /// current local player before each call.
    /// </summary>
    private static readonly object[] updateIconsArgs = new object[1];
    private static bool warned;
    private static bool activeLogged;

    [HarmonyPrefix]
    private static bool Prefix(HotkeyBar __instance)
    {
        if (!SlotEightShortcut.IsGameplay()) return true;
        // The info message is written once per session.
        if (!activeLogged)
        {
            activeLogged = true;
            Logger.CreateLogSource("Controller Forge Hotbar")
                .LogInfo("Default gameplay hotbar input blocked");
        }
        try
        {
            updateIconsArgs[0] = Player.m_localPlayer;
            updateIcons.method.Invoke(__instance, updateIconsArgs);
            return false;
        }
        catch
        {
            if (!warned)
            {
                warned = true;
                Logger.CreateLogSource("Controller Forge Hotbar")
                    .LogWarning("Hotbar display update failed; default D-pad actions remain blocked");
            }
            // Even when the icon refresh throws, the original Update stays skipped, as the warning
            // says. The warning itself is written once.
            return false;
        }
    }
}

internal static class BowShortcut
{
    private static bool warned;
    /// <summary>
    /// Last wheel weapon the local player equipped successfully. It belongs to equipmentOwner and
    /// is dropped whenever a different Humanoid is passed in.
    /// </summary>
    private static ItemDrop.ItemData lastEquipment;
    private static Humanoid equipmentOwner;

    /// <summary>
    /// Any call with a different instance forgets the remembered weapon, so a new Player object
    /// never gets an item from the old one.
    /// </summary>
    private static void SetOwner(Humanoid player)
    {
        if (equipmentOwner != player)
        {
            equipmentOwner = player;
            lastEquipment = null;
        }
    }

    /// <summary>
    /// The remembered item is returned if it is still a wheel weapon, still in the inventory and
    /// usable per ReservedGear. Otherwise DualInventory's default weapon is returned if it passes
    /// the same three checks. If neither passes, the result is null and nothing is equipped.
    /// </summary>
    internal static ItemDrop.ItemData RightWeapon(Player player)
    {
        SetOwner(player);
        Inventory inventory = player.GetInventory();
        if (IsRestorable(lastEquipment) && inventory.ContainsItem(lastEquipment) &&
            ReservedGear.Usable(lastEquipment))
            return lastEquipment;
        ItemDrop.ItemData fallback = DualInventory.DefaultWeaponItem();
        return IsRestorable(fallback) && inventory.ContainsItem(fallback) &&
            ReservedGear.Usable(fallback) ? fallback : null;
    }

    private static bool IsRestorable(ItemDrop.ItemData item) => DualInventory.IsWheelWeapon(item);
    /// <summary>
    /// Failed equips, other humanoids and items IsWheelWeapon rejects are ignored, so equipping a
    /// bow never overwrites the remembered weapon unless IsWheelWeapon accepts it.
    /// </summary>
    internal static void RememberEquipment(Humanoid wearer, ItemDrop.ItemData item, bool equipped)
    {
        if (!equipped || wearer != Player.m_localPlayer || !IsRestorable(item)) return;
        SetOwner(wearer);
        lastEquipment = item;
    }

    internal static void Update(Player player)
    {
        try
        {
            SetOwner(player);
            // While any of these overlays is up, D-pad presses are left alone.
            if (InventoryGui.IsVisible() || Menu.IsVisible() || Game.IsPaused() ||
                ReservedGear.RadialVisible() || Hud.IsPieceSelectionVisible()) return;
            if (WheelInput.Down("JoyHotbarRight"))
            {
                // The shortcut is marked even when no weapon qualifies and nothing gets equipped.
                SlotEightShortcut.MarkShortcut();
                ItemDrop.ItemData weapon = RightWeapon(player);
                if (weapon != null) player.EquipItem(weapon, false);
                return;
            }
            if (!WheelInput.Down("JoyHotbarLeft")) return;
            SlotEightShortcut.MarkShortcut();
            // m_rightItem is private on Humanoid, so it is read through reflection.
            FieldInfo rightItemField = AccessTools.Field(typeof(Humanoid), "m_rightItem");
            var current = rightItemField.GetValue(player) as ItemDrop.ItemData;
            // The weapon in hand is stored before switching so D-pad right can return to it. If
            // the hand holds a non-wheel item, the older memory is kept.
            if (IsRestorable(current)) lastEquipment = current;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            {
                var shared = item?.m_shared;
                // The first bow in GetAllItems order wins. A bow that does not use durability
                // qualifies regardless of its durability, while one at 0 durability is skipped. If
                // no bow qualifies, nothing changes.
                if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                    (!shared.m_useDurability || item.m_durability > 0f))
                {
                    player.EquipItem(item, false);
                    return;
                }
            }
        }
        catch
        {
            if (warned) return;
            warned = true;
            Logger.CreateLogSource("Controller Forge Bow")
                .LogError("Left D-pad bow shortcut failed");
        }
    }
}

[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
internal static class RememberLastEquipmentPatch
{
    /// <summary>
    /// __result is EquipItem's return value, so only equips that succeeded reach RememberEquipment.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result) =>
        BowShortcut.RememberEquipment(__instance, item, __result);
}

internal static class ChestButtons
{
    private static bool warned;

    /// <summary>
    /// Returns whether the inventory screen is showing a container. It returns true even when the
    /// button handling threw.
    /// </summary>
    internal static bool Update()
    {
        if (!InventoryGui.IsVisible() || !InventoryGui.instance) return false;
        InventoryGui inventory = InventoryGui.instance;
        FieldInfo containerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        // The plain inventory without a chest returns false and triggers no action.
        if (containerField == null || containerField.GetValue(inventory) as Container == null) return false;
        try
        {
            // The two checks are independent. If both sticks are clicked in one frame, OnTakeAll
            // runs first and OnStackAll second.
            if (DefaultControllerInput.LeftStickDown || UnityInput.Current.GetKeyDown("f8"))
                AccessTools.Method(typeof(InventoryGui), "OnTakeAll").Invoke(inventory, null);
            if (DefaultControllerInput.RightStickDown)
                AccessTools.Method(typeof(InventoryGui), "OnStackAll").Invoke(inventory, null);
        }
        catch
        {
            if (!warned)
            {
                Logger.CreateLogSource("Controller Forge Chest").LogError("Chest button handler failed");
                warned = true;
            }
        }
        return true;
    }
}

internal static class BuildingToolToggle
{
    /// <summary>
    /// When the player object changes, hiddenTool is reset so a tool from another Player is never
    /// restored.
    /// </summary>
    private static Player trackedPlayer;
    private static ItemDrop.ItemData hiddenTool;
    private static bool warned;
    private static ItemDrop.ItemData RightItem(Player player) =>
        AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) as ItemDrop.ItemData;
    private static void SetPlaceMode(Player player, PieceTable pieces) =>
        AccessTools.Method(typeof(Player), "SetPlaceMode").Invoke(player, new object[] { pieces });
    /// <summary>
    /// Maps ZInput-style method names onto WheelInput queries. Any name other than the two listed
    /// counts as a held check.
    /// </summary>
    private static bool Button(string method, string button)
    {
        if (method == "GetButtonUp") return WheelInput.Up(button);
        if (method == "GetButtonDown") return WheelInput.Down(button);
        return WheelInput.Held(button);
    }
    private static float LastPressedTimer(string button) => WheelInput.LastPressed(button);
    /// <summary>
    /// Tools are matched by their shared name tokens, so these three count no matter which
    /// inventory stack they come from.
    /// </summary>
    private static bool IsBuildingTool(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        return item.m_shared.m_name == "$item_hammer" || item.m_shared.m_name == "$item_hoe" ||
            item.m_shared.m_name == "$item_cultivator";
    }
    internal static void Update(Player player)
    {
        try { UpdateCore(player); }
        catch
        {
            if (warned) return;
            Logger.CreateLogSource("Controller Forge Tools")
                .LogError("Could not toggle building tool");
            warned = true;
        }
    }

    private static void UpdateCore(Player player)
    {
        if (trackedPlayer != player) { trackedPlayer = player; hiddenTool = null; }
        // ToolWheel's hold handling runs every frame before the tap check below.
        ToolWheel.Update(player);
        // Restore path. If the hidden tool is back in the right hand, place mode is re-entered
        // with its build pieces, unless it is already active. Another item in hand, or the tool
        // leaving the inventory, ends tracking. An empty hand with the tool still carried keeps
        // waiting.
        if (hiddenTool != null)
        {
            ItemDrop.ItemData currentTool = RightItem(player);
            if (currentTool == hiddenTool)
            {
                if (!player.InPlaceMode())
                    SetPlaceMode(player, hiddenTool.m_shared.m_buildPieces);
                hiddenTool = null;
                return;
            }
            if (currentTool != null || !player.GetInventory().ContainsItem(hiddenTool)) hiddenTool = null;
        }
        // A tap counts only when JoyHide is released while in place mode, LastPressed is below
        // 0.25 seconds, and JoyAltKeys is not held. It is also refused during a radial, an attack,
        // a dodge or a ReservedGear block. A hold of 0.25 seconds or longer is ignored here.
        if (!player.InPlaceMode() || Hud.InRadial() || ReservedGear.BlockToolCloseRelease(player) ||
            !Button("GetButtonUp", "JoyHide") || LastPressedTimer("JoyHide") >= 0.25f ||
            Button("GetButton", "JoyAltKeys") || player.InAttack() || player.InDodge()) return;
        ItemDrop.ItemData tool = RightItem(player);
        if (!IsBuildingTool(tool)) return;
        // HideHandItems is called with (false, true). Place mode is cleared and the tool
        // remembered only when it returns true.
        object result = AccessTools.Method(typeof(Humanoid), "HideHandItems")
            .Invoke(player, new object[] { false, true });
        if (result is true)
        {
            hiddenTool = tool;
            SetPlaceMode(player, null);
        }
    }
}

internal static class ToolWheel
{
    private static ItemGroupConfig tools;
    /// <summary>
    /// Unscaled seconds JoyHide has been held, reset on release. Time spent blocked is neither
    /// added nor reset.
    /// </summary>
    private static float held;
    /// <summary>
    /// Allows at most one open per hold.
    /// </summary>
    private static bool openedThisHold;
    /// <summary>
    /// Set only on release, so the press that opened the wheel cannot also close it. The close
    /// delegate needs a fresh press.
    /// </summary>
    private static bool closeArmed;
    /// <summary>
    /// Tool that was in hand in place mode when the wheel opened, or null. OnClose uses it to
    /// restore place mode.
    /// </summary>
    private static ItemDrop.ItemData previousTool;
    private static bool warned;
    internal static ItemGroupConfig Tools => tools;
    /// <summary>
    /// Uses Unity's object truthiness, so this is false until the tools config has been created.
    /// </summary>
    internal static bool IsTools(RadialBase radial) =>
        tools && radial.CurrentConfig == tools;

    /// <summary>
    /// Runs from the Close prefix, and directly when opening fails. Place mode comes back only if
    /// the pre-wheel tool is still in the right hand. Choosing another item from the wheel skips
    /// the restore. previousTool is cleared in every case.
    /// </summary>
    internal static void OnClose(RadialBase radial)
    {
        if (!IsTools(radial) && !DirectWeaponsPatch.IsWeapons(radial)) return;
        Player player = Player.m_localPlayer;
        if (player && previousTool != null &&
            AccessTools.Field(typeof(Humanoid), "m_rightItem").GetValue(player) == previousTool &&
            !player.InPlaceMode())
        {
            AccessTools.Method(typeof(Player), "SetPlaceMode")
                .Invoke(player, new object[] { previousTool.m_shared.m_buildPieces });
        }
        previousTool = null;
    }

    internal static void Update(Player player)
    {
        try
        {
            UpdateCore(player);
        }
        catch
        {
            if (warned) return;
            warned = true;
            Logger.CreateLogSource("Controller Forge Tools")
                .LogError("Could not open building tools wheel");
        }
    }

    private static void UpdateCore(Player player)
    {
        // Releasing the button resets the hold and arms closing for a wheel that is already open.
        if (!WheelInput.Held("JoyHide"))
        {
            held = 0f;
            openedThisHold = false;
            closeArmed = true;
            return;
        }
        if (openedThisHold || InventoryGui.IsVisible() || Hud.InRadial() ||
            Hud.IsPieceSelectionVisible() || player.InAttack() || player.InDodge()) return;
        held += Time.unscaledDeltaTime;
        // Nothing is built or opened until the hold reaches WheelTiming.OpenHoldSeconds and the
        // HUD radial and radial data exist.
        if (held < WheelTiming.OpenHoldSeconds || !Hud.instance || Hud.instance.m_radialMenu == null ||
            RadialData.SO == null || RadialData.SO.ItemGroupConfig == null) return;
        bool directWeapons = ControllerForgePlugin.DirectWeapons != null &&
            ControllerForgePlugin.DirectWeapons.Value;
        // The tools config is made once, as a clone of the game's item group config. It takes the
        // item types of the "weaponstools" mapping and a custom list of the three tool tokens. It
        // is created only when direct weapons are off.
        if (!directWeapons && !tools)
        {
            tools = UnityEngine.Object.Instantiate(RadialData.SO.ItemGroupConfig);
            tools.GroupName = "controller_building_tools";
            tools.ItemTypes = RadialData.SO.ItemGroupMappings.GetMapping("weaponstools").ItemTypes;
            tools.m_customItemList.Clear();
            tools.m_customItemList.Add("$item_hammer");
            tools.m_customItemList.Add("$item_hoe");
            tools.m_customItemList.Add("$item_cultivator");
        }
        RadialBase radial = Hud.instance.m_radialMenu;
        previousTool = AccessTools.Field(typeof(Humanoid), "m_rightItem")
            .GetValue(player) as ItemDrop.ItemData;
        // The tool is recorded only if it has build pieces and the player is in place mode. Place
        // mode is then left before the wheel opens. Otherwise previousTool is cleared so OnClose
        // restores nothing.
        if (previousTool != null && previousTool.m_shared != null &&
            previousTool.m_shared.m_buildPieces != null && player.InPlaceMode())
        {
            AccessTools.Method(typeof(Player), "SetPlaceMode").Invoke(player, new object[] { null });
        }
        else previousTool = null;
        radial.CanOpen = true;
        FilterWeaponWheelItems.BeginWheel();
        if (directWeapons) DirectWeaponsPatch.OpenWeapons(radial);
        else radial.Open(tools, null);
        // If the radial refused to open, place mode is restored at once. openedThisHold stays
        // false, so the next frame tries again while the button is held.
        if (!radial.Active)
        {
            OnClose(radial);
            return;
        }
        CameraPause.Arm();
        // The release-to-use check always answers false.
        radial.GetReleaseToUse = () => false;
        // Closing needs closeArmed, which is re-armed only when JoyHide is released, plus a new
        // press. ArrowClosePressGuard.Consume runs as the wheel closes.
        radial.GetClose = () =>
        {
            if (!closeArmed || !WheelInput.Down("JoyHide")) return false;
            closeArmed = false;
            ArrowClosePressGuard.Consume();
            return true;
        };
        // Disarmed so the still-held opening press cannot close the wheel.
        closeArmed = false;
        openedThisHold = true;
    }
}

/// <summary>
/// Holding the left stick or F8 opens a consumables radial. It holds up to three foods and five
/// potions, placed in fixed slots of an eight-slot wheel, and a later fresh press closes it.
/// </summary>
internal static class FoodWheel
{
    private static readonly ManualLogSource Log = Logger.CreateLogSource("Controller Forge Food");
    private static readonly HarmonyMethod stickHeld = new(AccessTools.Method(
        AccessTools.TypeByName("ZInput"), "GetButton"));
    private static readonly HarmonyMethod stickPressed = new(AccessTools.Method(
        AccessTools.TypeByName("ZInput"), "GetButtonDown"));
    private static readonly object[] stickButton = { "JoyLStick" };
    private static readonly FieldInfo storedList = AccessTools.Field(
        typeof(ItemGroupConfig), "m_storedList");
    private static bool stickLogged;
    /// <summary>
    /// wheelItems holds the items PrepareItems chose. shownItems holds those Include has already
    /// accepted during the current refresh.
    /// </summary>
    private static readonly HashSet<ItemDrop.ItemData> wheelItems = new();
    private static readonly HashSet<ItemDrop.ItemData> shownItems = new();
    private static readonly List<ItemDrop.ItemData> panelFood = new();
    private static readonly List<ItemDrop.ItemData> potions = new();
    private static bool radialInitLogged;
    private static ItemGroupConfig food;
    private static float heldSeconds;
    private static bool openedThisHold;
    private static bool tickLogged;
    private static bool pressedLogged;
    private static bool holdLogged;
    private static bool blockedLogged;
    private static bool foodOpen;
    private static bool closeArmed;
    private static float nextOpenAttempt;
    private static bool inactiveLogged;
    private static bool exceptionLogged;
    private static MethodInfo foodSlots;
    private static MethodInfo extraItems;
    private static bool checkedForgeSlots;
    private static bool preparedItems;
    internal static bool IsConfig(ItemGroupConfig config) => food && food == config;
    /// <summary>
    /// Before PrepareItems succeeds, every item passes. Afterwards an item passes only if it was
    /// chosen, and only the first time, because HashSet.Add returns false for a repeat.
    /// </summary>
    internal static bool Include(ItemDrop.ItemData item) =>
        !preparedItems || item != null && wheelItems.Contains(item) && shownItems.Add(item);

    /// <summary>
    /// Potions are added until five are on the wheel in total across both calls: inventory first,
    /// then extras.
    /// </summary>
    private static void AddPotions(IEnumerable items)
    {
        if (items == null) return;
        foreach (object obj in items)
        {
            var item = obj as ItemDrop.ItemData;
            if (DualInventory.IsPotion(item) && !wheelItems.Contains(item) && potions.Count < 5)
            {
                wheelItems.Add(item);
                potions.Add(item);
            }
        }
    }

    /// <summary>
    /// Rebuilds the item lists only when the refresh is for the food config.
    /// </summary>
    internal static void PrepareForRefresh(ItemGroupConfig config)
    {
        if (IsConfig(config) && Player.m_localPlayer) PrepareItems(Player.m_localPlayer);
    }

    /// <summary>
    /// Clears all lists first, so a failed call leaves preparedItems false and Include passes
    /// everything. ControllerForgeSlots.API is looked up once, on the first call, whether or not it
    /// exists. The chosen items are written into ItemGroupConfig's private m_storedList.
    /// </summary>
    private static bool PrepareItems(Player player)
    {
        preparedItems = false;
        wheelItems.Clear();
        shownItems.Clear();
        panelFood.Clear();
        potions.Clear();
        if (!checkedForgeSlots)
        {
            checkedForgeSlots = true;
            Type api = AccessTools.TypeByName("ControllerForgeSlots.API");
            if (api != null)
            {
                foodSlots = AccessTools.Method(api, "GetFoodSlotsItems");
                extraItems = AccessTools.Method(api, "GetAllSlotItems");
            }
        }
        if (storedList == null || !player || !food) return false;
        var allItems = player.GetInventory().GetAllItemsInGridOrder();
        IEnumerable selected = null;
        IEnumerable extras = null;
        try
        {
            if (foodSlots != null)
                selected = foodSlots.Invoke(null, null) as IEnumerable;
            if (extraItems != null)
                extras = extraItems.Invoke(null, null) as IEnumerable;
        }
        catch (Exception) { selected = null; extras = null; }
        // Food from the API is taken as given. An inventory scan keeps one stack per food name,
        // for example the first of two stacks in grid order.
        bool filter = selected == null;
        var names = new HashSet<string>();
        foreach (object obj in selected ?? allItems)
        {
            var item = obj as ItemDrop.ItemData;
            // Food means m_food above 0, and at most three are taken.
            if (item == null || item.m_shared == null || item.m_shared.m_food <= 0f ||
                panelFood.Count >= 3) continue;
            if (filter && !names.Add(item.m_shared.m_name)) continue;
            if (wheelItems.Add(item)) panelFood.Add(item);
        }
        AddPotions(allItems);
        AddPotions(extras);
        // The stored list is the food first, then the potions.
        var configuredItems = new List<ItemDrop.ItemData>(panelFood);
        configuredItems.AddRange(potions);
        storedList.SetValue(food, configuredItems);
        preparedItems = true;
        return true;
    }

    /// <summary>
    /// Food goes to the top slots and potions fan out from slot 4. For example, 2 foods and 3
    /// potions land in slots 7, 1 and 5, 4, 3, while slots 0, 2 and 6 get EmptyElement fillers.
    /// Elements found in neither list are dropped.
    /// </summary>
    internal static void Arrange(RadialBase radial, List<RadialMenuElement> elements)
    {
        if (!IsFood(radial) || !preparedItems || elements.Count == 0) return;
        var ordered = new RadialMenuElement[8];
        int[] foodSlots = panelFood.Count == 1 ? new[] { 0 } :
            panelFood.Count == 2 ? new[] { 7, 1 } : new[] { 7, 0, 1 };
        int[] potionSlots = potions.Count == 1 ? new[] { 4 } :
            potions.Count == 2 ? new[] { 5, 3 } : potions.Count == 3 ? new[] { 5, 4, 3 } :
            potions.Count == 4 ? new[] { 6, 5, 3, 2 } : new[] { 6, 5, 4, 3, 2 };
        foreach (RadialMenuElement element in elements)
        {
            if (!(element is ItemElement itemElement) || itemElement.m_data == null) continue;
            int index = panelFood.IndexOf(itemElement.m_data);
            if (index >= 0 && index < foodSlots.Length) ordered[foodSlots[index]] = element;
            else
            {
                index = potions.IndexOf(itemElement.m_data);
                if (index >= 0 && index < potionSlots.Length) ordered[potionSlots[index]] = element;
            }
        }
        elements.Clear();
        for (int i = 0; i < ordered.Length; i++)
        {
            if (ordered[i] == null)
            {
                EmptyElement empty = UnityEngine.Object.Instantiate(RadialData.SO.EmptyElement);
                empty.Init();
                ordered[i] = empty;
            }
            elements.Add(ordered[i]);
        }
    }

    internal static bool IsFood(RadialBase radial) => food && radial.CurrentConfig == food;

    private static bool FoodButtonHeld()
    {
        // The F8 key is checked before the left stick.
        if (UnityInput.Current.GetKey("f8")) return true;
        bool value = DefaultControllerInput.LeftStickHeld;
        if (value && !stickLogged)
        {
            Log.LogInfo("Left stick detected as food input");
            stickLogged = true;
        }
        return value;
    }

    private static bool FoodButtonPressed() =>
        UnityInput.Current.GetKeyDown("f8") || DefaultControllerInput.LeftStickDown;
    /// <summary>
    /// Returns false when this call closed the food wheel itself. Releasing the button arms
    /// closing, then a fresh press closes the wheel. openedThisHold stops the still-held press from
    /// reopening it.
    /// </summary>
    internal static bool HandleCloseInput(RadialBase radial)
    {
        if (!radial.Active || !IsFood(radial)) return true;
        if (!FoodButtonHeld()) { closeArmed = true; return true; }
        if (!closeArmed || !FoodButtonPressed()) return true;
        foodOpen = false;
        closeArmed = false;
        openedThisHold = true;
        AccessTools.Method(typeof(RadialBase), "Close").Invoke(radial, new object[] { true });
        return false;
    }

    /// <summary>
    /// If RadialData is not initialized, the loaded RadialDataInitializer objects are scanned. The
    /// first one whose private _dataObject has an item group config initializes the data.
    /// </summary>
    internal static void EnsureRadialData()
    {
        if (RadialData.SO != null && RadialData.SO.ItemGroupConfig != null) return;
        var field = AccessTools.Field(typeof(RadialDataInitializer), "_dataObject");
        if (field == null) return;
        foreach (RadialDataInitializer initializer in Resources.FindObjectsOfTypeAll<RadialDataInitializer>())
        {
            if (!initializer) continue;
            var data = field.GetValue(initializer) as RadialDataSO;
            if (!data || data.ItemGroupConfig == null) continue;
            RadialData.Init(data);
            if (!radialInitLogged)
            {
                Log.LogInfo("Food wheel initialized radial data before weapons wheel");
                radialInitLogged = true;
            }
            return;
        }
    }

    internal static void Update()
    {
        if (!tickLogged)
        {
            Log.LogInfo("Food update patch is running");
            tickLogged = true;
        }
        try
        {
            UpdateCore();
        }
        catch (Exception exception)
        {
            if (!exceptionLogged)
            {
                Log.LogError("Food wheel could not open: " + exception);
                exceptionLogged = true;
            }
            // After an exception, further open attempts wait 0.25 seconds of unscaled time.
            nextOpenAttempt = Time.unscaledTime + 0.25f;
        }
    }

    private static void UpdateCore()
    {
        // While a menu, pause or text entry is up and no food wheel is open, the hold is reset.
        if (!foodOpen && (Menu.IsVisible() || Game.IsPaused() || DefaultControllerInput.TextEntryOpen))
        {
            heldSeconds = 0f;
            openedThisHold = false;
            return;
        }
        // In place mode the hold resets, so stick presses while building never open the food
        // wheel.
        if (Player.m_localPlayer && Player.m_localPlayer.InPlaceMode())
        {
            heldSeconds = 0f;
            openedThisHold = false;
            return;
        }
        // Notices a wheel that was closed by other means and clears foodOpen.
        if (foodOpen && (!Hud.instance || Hud.instance.m_radialMenu == null ||
            !Hud.instance.m_radialMenu.Active)) { foodOpen = false; closeArmed = false; }
        // Releasing the button resets the hold, the retry delay and the once-per-hold log flags.
        // If the wheel is open, closing is armed.
        if (!FoodButtonHeld())
        {
            heldSeconds = 0f;
            openedThisHold = false;
            nextOpenAttempt = 0f;
            inactiveLogged = false;
            exceptionLogged = false;
            if (foodOpen) closeArmed = true;
            pressedLogged = false;
            holdLogged = false;
            blockedLogged = false;
            return;
        }
        if (foodOpen) return;
        if (!pressedLogged)
        {
            Log.LogInfo("Food input detected");
            pressedLogged = true;
        }
        if (openedThisHold) return;
        heldSeconds += Time.unscaledDeltaTime;
        // Opening needs both the hold threshold and any pending retry delay to have passed.
        if (heldSeconds < WheelTiming.OpenHoldSeconds || Time.unscaledTime < nextOpenAttempt) return;
        if (!holdLogged)
        {
            Log.LogInfo("Food input held; checking whether wheel can open");
            holdLogged = true;
        }

        Hud hud = Hud.instance;
        if (!Player.m_localPlayer || !hud || hud.m_radialMenu == null ||
            InventoryGui.IsVisible() || Hud.IsPieceSelectionVisible() || Hud.InRadial())
        {
            if (!blockedLogged)
            {
                Log.LogWarning("Food blocked: player=" + ((bool)Player.m_localPlayer) +
                    " hud=" + ((bool)hud) + " radial=" + (hud && hud.m_radialMenu != null) +
                    " inventory=" + InventoryGui.IsVisible() + " pieces=" +
                    Hud.IsPieceSelectionVisible() + " inRadial=" + Hud.InRadial());
                blockedLogged = true;
            }
            return;
        }
        EnsureRadialData();
        if (RadialData.SO == null || RadialData.SO.ItemGroupConfig == null)
        {
            if (!blockedLogged)
            {
                Log.LogWarning("Waiting for radial data to initialize");
                blockedLogged = true;
            }
            return;
        }
        // The food config is cloned once and named "consumables". Its items come from PrepareItems
        // through PrepareForRefresh.
        if (!food)
        {
            food = UnityEngine.Object.Instantiate(RadialData.SO.ItemGroupConfig);
            food.GroupName = "consumables";
        }
        RadialBase radial = hud.m_radialMenu;

        // LoadSettings fills in the controller delegates when they are not set yet.
        if (radial.GetControllerDirection == null || radial.GetConfirm == null)
            AccessTools.Method(typeof(RadialBase), "LoadSettings").Invoke(radial, null);

        radial.CanOpen = true;
        radial.Open(food, null);
        // If the open fails, it is retried after 0.12 seconds while the button is still held.
        // openedThisHold stays false.
        if (!radial.Active)
        {
            if (!inactiveLogged)
            {
                Log.LogWarning("Food radial was not ready; retrying during this hold");
                inactiveLogged = true;
            }
            nextOpenAttempt = Time.unscaledTime + 0.12f;
            return;
        }
        CameraPause.Arm();
        Log.LogInfo("Food wheel opened");
        radial.GetReleaseToUse = () => false;
        // Same rule as HandleCloseInput: closing needs a release, then a new press.
        radial.GetClose = () =>
        {
            if (!closeArmed || !FoodButtonPressed()) return false;
            foodOpen = false;
            closeArmed = false;
            openedThisHold = true;
            return true;
        };
        foodOpen = true;
        closeArmed = false;
        openedThisHold = true;
    }
}

/// <summary>
/// After the weapons, food or tools wheel closes, look input is suppressed for 0.25 seconds of
/// unscaled time, counted from the first check with no radial shown.
/// </summary>
internal static class CameraPause
{
    private static bool armed;
    private static bool pending;
    private static float until;
    internal static void Arm() => armed = true;

    /// <summary>
    /// Runs in the Close prefix while the radial is still active with its config. Only a close that
    /// follows Arm sets pending.
    /// </summary>
    internal static void OnClose(RadialBase radial)
    {
        if (!armed || !radial.Active || (!DirectWeaponsPatch.IsWeapons(radial) &&
            !FoodWheel.IsFood(radial) && !ToolWheel.IsTools(radial))) return;
        armed = false;
        pending = true;
    }

    /// <summary>
    /// The first call with no radial shown turns pending into a deadline. For example, a check at
    /// t=10.0 blocks look until 10.25. While a radial is shown, it returns false.
    /// </summary>
    internal static bool ShouldPause()
    {
        if (pending && !Hud.InRadial())
        {
            until = Time.unscaledTime + 0.25f;
            pending = false;
        }
        if (Hud.InRadial()) return false;
        if (Time.unscaledTime < until) return true;
        until = 0f;
        return false;
    }
}

[HarmonyPatch(typeof(RadialBase), "Close")]
internal static class WheelCloseCameraPatch
{
    /// <summary>
    /// A prefix, so every handler sees the radial still active with its config before Close runs.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(RadialBase __instance)
    {
        CameraPause.OnClose(__instance);
        ReservedGear.OnClose(__instance);
        ToolWheel.OnClose(__instance);
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
internal static class CameraResumePatch
{
    [HarmonyPostfix]
    private static void Postfix(bool look, ref bool __result)
    {
        // Only look input is suppressed, by forcing TakeInput's result to false during the window.
        if (look && CameraPause.ShouldPause()) __result = false;
    }
}

[HarmonyPatch(typeof(OpenRadialConfig), "InitRadialConfig")]
internal static partial class DirectWeaponsPatch
{
    internal static ItemGroupConfig weapons;
    /// <summary>
    /// False while weapons is null or destroyed.
    /// </summary>
    internal static bool IsWeapons(RadialBase radial) =>
        weapons && radial.CurrentConfig == weapons;

    /// <summary>
    /// When DirectWeapons is on and radial data is ready, InitRadialConfig is replaced by
    /// OpenWeapons. Otherwise the original runs.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(RadialBase radial)
    {
        if (ControllerForgePlugin.DirectWeapons == null ||
            !ControllerForgePlugin.DirectWeapons.Value || RadialData.SO == null ||
            RadialData.SO.ItemGroupConfig == null) return true;
        OpenWeapons(radial);
        return false;
    }
}
