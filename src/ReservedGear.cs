/*
 * Adds controller handling for reserved tools and arrows on the weapons radial wheel, and a frame
 * skin for the inventory stats panel. ReservedGear.Update resets state when the player changes,
 * tracks the last right-hand tool, lets the shoulder buttons cycle arrows and tools while the
 * weapons wheel is open, and turns a quick left-shoulder tap with a drawn bow into an arrow swap
 * through BowArrowTap. The wheel open, queued close, close and confirm hooks share the session
 * flags lastTool, swappedToolInWheel, swappedArrowsInWheel, weaponChosen and
 * defaultCloseRequested. After a close that equipped a tool, ArrowClosePressGuard and a
 * half-second window keep that JoyHide release from reaching Player.Update.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

internal static class StatsSkin
{
    private static readonly FieldInfo Info = AccessTools.Field(typeof(InventoryGui), "m_info");
    /// <summary>
    /// The InventoryGui the cached panels and layer belong to; another instance or a destroyed
    /// layer triggers a rebuild.
    /// </summary>
    private static InventoryGui owner;
    private static RectTransform root;
    private static Button skills;
    /// <summary>
    /// Frame at or after which Apply re-selects the skills button; -1 means none pending.
    /// </summary>
    private static int focusFrame = -1;
    private static readonly List<Image> panels = new List<Image>();
    /// <summary>
    /// Limits error logging to the first failure.
    /// </summary>
    private static bool warned;

    internal static void Apply(InventoryGui gui)
    {
        try
        {
            var stats = Info.GetValue(gui) as RectTransform;
            if (!stats) return;
            if (owner != gui || !root)
            {
                owner = gui;
                panels.Clear();
                skills = null;
                // Prefers a button whose persistent onClick calls OnOpenSkills, the last one found
                // winning; otherwise the first button whose name contains "skill" in any case.
                foreach (var button in stats.GetComponentsInChildren<Button>(true))
                    for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                        if (button.onClick.GetPersistentMethodName(i) == "OnOpenSkills") skills = button;
                if (!skills)
                    foreach (var button in stats.GetComponentsInChildren<Button>(true))
                        if (!skills && button.name.IndexOf("skill", StringComparison.OrdinalIgnoreCase) >= 0) skills = button;
                foreach (var image in stats.GetComponentsInChildren<Image>(true))
                {
                    var rect = image.transform as RectTransform;
                    if (!rect || image.type == Image.Type.Filled) continue;
                    string name = image.name.ToLowerInvariant();
                    if (name.Contains("icon") || name.Contains("checkmark") || name.Contains("marker")) continue;
                    bool background = image.transform == stats || name.Contains("background") || name.Contains("bkg");
                    // Example: a 200x60 image is a card because 200 > 72; a 100x90 one is not
                    // because 100 < 108.
                    bool card = rect.rect.width >= 100f && rect.rect.height >= 35f && rect.rect.width > rect.rect.height * 1.2f;
                    if (background || card) panels.Add(image);
                }
                // A full-size layer added as first child draws behind the existing content;
                // raycastTarget off keeps it from taking clicks.
                var layer = new GameObject("ControllerStatsWood", typeof(RectTransform), typeof(Image));
                root = (RectTransform)layer.transform;
                root.SetParent(stats, false);
                root.SetAsFirstSibling();
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.one;
                root.offsetMin = root.offsetMax = Vector2.zero;
                var layerImage = layer.GetComponent<Image>();
                layerImage.raycastTarget = false;
                panels.Add(layerImage);
            }
            foreach (var image in panels)
                if (image)
                {
                    var frame = DualInventory.Frame();
                    // Color is reset to white only when the sprite changes, so a tint set later
                    // stands while the sprite is kept.
                    if (image.sprite != frame) { image.sprite = frame; image.color = Color.white; }
                    image.type = Image.Type.Sliced;
                }
            // Deferred selection from FocusSkills, done only while the stats panel shows and the
            // button is active and interactable.
            if (focusFrame >= 0 && Time.frameCount >= focusFrame)
            {
                focusFrame = -1;
                if (InventoryPanels.Stats && skills && skills.gameObject.activeInHierarchy && skills.IsInteractable())
                    skills.Select();
            }
        }
        catch (Exception error)
        {
            if (!warned) { warned = true; DualInventory.Log("Stats appearance: " + error); }
        }
    }

    /// <summary>
    /// Selects now if possible and schedules a second selection for the next frame, which a later
    /// Apply carries out.
    /// </summary>
    internal static void FocusSkills(InventoryGui gui)
    {
        Apply(gui);
        if (!skills) return;
        if (skills.gameObject.activeInHierarchy && skills.IsInteractable()) skills.Select();
        focusFrame = Time.frameCount + 1;
    }
}

internal static class ReservedGear
{
    /// <summary>
    /// Bow the pending tap belongs to; a different drawn bow restarts the tap.
    /// </summary>
    private static ItemDrop.ItemData tapBow;
    private static Player owner;
    /// <summary>
    /// Outside the wheel, the right-hand tool; inside, the cycle cursor, starting from the default
    /// tool.
    /// </summary>
    private static ItemDrop.ItemData lastTool;
    private static bool swappedToolInWheel;
    private static bool swappedArrowsInWheel;

    internal static bool IsTool(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        string name = item.m_shared.m_name;
        return name == "$item_hammer" || name == "$item_hoe" || name == "$item_cultivator" || IsButcherKnife(item);
    }

    internal static bool IsButcherKnife(ItemDrop.ItemData item)
    {
        return item != null && item.m_shared != null &&
            (item.m_shared.m_name == "$item_knife_butcher" || item.m_shared.m_name == "$item_butcherknife" ||
             (item.m_dropPrefab && item.m_dropPrefab.name == "KnifeButcher"));
    }

    internal static bool IsArrow(ItemDrop.ItemData item)
    {
        return DualInventory.IsAmmo(item) && item.m_stack > 0 && (item.m_shared.m_ammoType == "arrow" || item.m_shared
            .m_name.StartsWith("$item_arrow"));
    }

    internal static bool Usable(ItemDrop.ItemData item)
    {
        // Items without durability need only a stack above zero; others also need durability above
        // zero.
        return item != null && item.m_shared != null && item.m_stack > 0 && (!item.m_shared.m_useDurability || item.m_durability > 0f);
    }

    // The settings-selected tool remains the wheel's closing default.
    internal static ItemDrop.ItemData DefaultTool()
    {
        var item = DualInventory.DefaultGearItem();
        return IsTool(item) && Usable(item) ? item : null;
    }

    internal static void WeaponChosen()
    {
        weaponChosen = true;
    }

    /// <summary>
    /// Lets JoyButtonA or JoyUse close the weapons wheel on the tool cycled in with the right
    /// shoulder when no weapon was picked. A stick tilt above 0.4, squared 0.16, means an entry is
    /// aimed at, so the wheel's own TryInteract handles it.
    /// </summary>
    internal static bool ConfirmTool(RadialBase radial)
    {
        if (!radial.Active || !DirectWeaponsPatch.IsWeapons(radial) || !swappedToolInWheel || weaponChosen ||
            (!WheelInput.Down("JoyButtonA") && !WheelInput.Down("JoyUse"))) return false;
        if (radial.GetControllerDirection != null && radial.GetControllerDirection.Invoke().sqrMagnitude > 0.16f) return false;
        var player = Player.m_localPlayer;
        if (!player || !IsTool(lastTool) || !Usable(lastTool) || !player.GetInventory().ContainsItem(lastTool)) return false;
        if (RightItem.GetValue(player) != lastTool)
        {
            player.RemoveEquipAction(lastTool);
            // A failed equip returns false, so the wheel stays open and the original TryInteract
            // runs.
            if (!player.EquipItem(lastTool, false)) return false;
        }
        radial.QueuedClose();
        return true;
    }

    /// <summary>
    /// Tools follow GearOrder, arrows grid order; unusable items are dropped and only the first
    /// item of each shared name is kept, so two stacks of one arrow type count once.
    /// </summary>
    private static List<ItemDrop.ItemData> Candidates(Player player, bool tools)
    {
        var ordered = tools ? DualInventory.GearOrder(player.GetInventory()) :
            player.GetInventory().GetAllItemsInGridOrder();
        var items = new List<ItemDrop.ItemData>();
        var names = new HashSet<string>();
        foreach (var item in ordered)
        {
            if (!Usable(item) || !(tools ? IsTool(item) : IsArrow(item)) || !names.Add(item.m_shared.m_name)) continue;
            items.Add(item);
        }
        return items;
    }

    private static bool Cycle(Player player, bool tools)
    {
        var items = Candidates(player, tools);
        var current = tools ? lastTool : player.GetAmmoItem();
        // Example: with three candidates and current at index 2 the next is 0; an unknown current
        // gives -1 then 0; no candidates gives -1 and nothing is equipped.
        int next = NextIndex(current == null ? -1 : items.FindIndex(item => item.m_shared.m_name == current.m_shared.m_name), items.Count);
        if (next < 0) return false;
        player.RemoveEquipAction(items[next]);
        if (!player.EquipItem(items[next], false)) return false;
        if (tools)
        {
            lastTool = items[next];
            swappedToolInWheel = true;
        }
        else if (WeaponWheelOpen()) swappedArrowsInWheel = true;
        return true;
    }

    internal static ItemDrop.ItemData DrawnBow(Player player)
    {
        var right = RightItem.GetValue(player) as ItemDrop.ItemData;
        var left = LeftItem.GetValue(player) as ItemDrop.ItemData;
        // The right hand is checked first, so it wins when both hands hold a bow.
        if (right != null && right.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return right;
        if (left != null && left.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return left;
        return null;
    }

    internal static bool RadialVisible()
    {
        return Hud.instance && Hud.instance.m_radialMenu && Hud.instance.m_radialMenu.gameObject.activeInHierarchy;
    }

    internal static bool BowArrowControls(Player player)
    {
        return player && !player.IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Game.IsPaused() &&
            !RadialVisible() && !Hud.IsPieceSelectionVisible() && !player.InAttack() && !player.InDodge() &&
            DrawnBow(player) != null;
    }

    private static readonly FieldInfo RightItem = AccessTools.Field(typeof(Humanoid), "m_rightItem");
    private static readonly FieldInfo LeftItem = AccessTools.Field(typeof(Humanoid), "m_leftItem");

    /// <summary>
    /// Same screen checks as BowArrowControls, but requires the weapons wheel open rather than
    /// every radial hidden.
    /// </summary>
    internal static bool ControlsActive()
    {
        var player = Player.m_localPlayer;
        return player && !player.IsDead() && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Game.IsPaused() &&
            !Hud.IsPieceSelectionVisible() && WeaponWheelOpen();
    }

    internal static bool WeaponWheelOpen()
    {
        return Hud.instance && Hud.instance.m_radialMenu != null &&
            Hud.instance.m_radialMenu.Active && DirectWeaponsPatch.IsWeapons(Hud.instance.m_radialMenu);
    }

    internal static int NextIndex(int current, int count)
    {
        // Wraps to 0 after the last index; -1 as current also gives 0.
        return count == 0 ? -1 : (current + 1) % count;
    }

    internal static void Update(Player player)
    {
        try
        {
            // Retry quietly until the game registers its RadialData singleton.
            if (!RadialData.SO && Time.unscaledTime >= nextDataInit) { nextDataInit = Time.unscaledTime + 1f; FoodWheel.EnsureRadialData(); }
            WheelSkin.WarmOne();
            // A new player object clears the per-player tool, tap and guard state.
            if (owner != player)
            {
                owner = player;
                tapBow = null;
                protectedTool = null;
                lastTool = null;
                swappedToolInWheel = false;
                WheelRemovalGuard.Reset();
                ArrowClosePressGuard.Reset();
                BowArrowTap.Reset();
            }
            var right = RightItem.GetValue(player) as ItemDrop.ItemData;
            // Inside the wheel lastTool is the cycle cursor, so only outside it does the
            // right-hand tool replace it; a tool that left the inventory is forgotten.
            if (IsTool(right) && !WeaponWheelOpen()) lastTool = right;
            if (lastTool != null && !player.GetInventory().ContainsItem(lastTool)) lastTool = null;
            // Process shoulders only while weapons are open.
            if (ControlsActive() && !player.InAttack() && !player.InDodge())
            {
                if (ShoulderInput.LeftDown) Cycle(player, false);
                if (ShoulderInput.RightDown) { WheelRemovalGuard.Consume(); Cycle(player, true); }
            }
            bool eligible = BowArrowControls(player);
            var drawn = eligible ? DrawnBow(player) : null;
            // Switching or lowering the bow restarts the tap, so a press begun with another bow
            // cannot complete.
            if (tapBow != drawn) { BowArrowTap.Reset(); tapBow = drawn; }
            // The HUD flashes only when the tap actually equipped another arrow.
            if (BowArrowTap.Evaluate(eligible, ShoulderInput.LeftDown, ShoulderInput.LeftHeld, Time.unscaledTime) &&
                Cycle(player, false)) ReservedGearHud.FlashArrows();
            ReservedGearHud.Update(player, lastTool);
        }
        catch (Exception error)
        {
            if (!warned) { warned = true; DualInventory.Log("Reserved tool/arrow controls: " + error); }
        }
    }

    internal static void ApplyCenter(RadialBase radial, RectTransform container)
    {
        ReservedGearHud.Center(radial, container, lastTool);
    }

    internal static void OnOpen(RadialBase radial)
    {
        if (DirectWeaponsPatch.IsWeapons(radial))
        {
            // Each weapons-wheel opening starts a fresh session; lastTool is null when no usable
            // default tool is set.
            weaponChosen = swappedArrowsInWheel = swappedToolInWheel = defaultCloseRequested = false;
            lastTool = DefaultTool();
        }
    }

    internal static void OnClose(RadialBase radial)
    {
        // A right-shoulder or JoyRemove press still active at close is handed to
        // WheelRemovalGuard.
        if (radial.Active && DirectWeaponsPatch.IsWeapons(radial) &&
            (ShoulderInput.RightHeld || ShoulderInput.RightDown || WheelInput.Held("JoyRemove")))
            WheelRemovalGuard.Consume();
        var player = Player.m_localPlayer;
        if (radial.Active && DirectWeaponsPatch.IsWeapons(radial) && swappedArrowsInWheel && WheelInput.Down("JoyHide"))
            ArrowClosePressGuard.Consume();
        // The default tool is equipped only when the wheel closes with nothing chosen or swapped,
        // and only for a JoyHide close recorded at QueuedClose or pressed this frame.
        if (player && radial.Active && DirectWeaponsPatch.IsWeapons(radial) && !weaponChosen && !swappedToolInWheel && !swappedArrowsInWheel)
        {
            // A default-tool close happens at press.  A cancelled or unrelated
            // wheel closes normally and is not forced to equip a tool.
            if (defaultCloseRequested || WheelInput.Down("JoyHide"))
            {
                var tool = DefaultTool();
                if (tool != null)
                {
                    player.RemoveEquipAction(tool);
                    // A default tool already in the right hand counts as success without a new
                    // equip.
                    if (RightItem.GetValue(player) == tool || player.EquipItem(tool, false))
                    {
                        lastTool = tool;
                        swappedToolInWheel = true;
                    }
                }
            }
        }
        if (!player || !radial.Active || !DirectWeaponsPatch.IsWeapons(radial) || !swappedToolInWheel) return;
        var current = RightItem.GetValue(player) as ItemDrop.ItemData;
        if (current != lastTool || !IsTool(current)) return;
        // Example: closing at unscaled time 12.0 protects the tool until 12.5; a JoyHide release
        // in that window while it is still held is suppressed.
        protectedTool = current;
        protectCloseUntil = Time.unscaledTime + 0.5f;
        swappedToolInWheel = false;
    }

    /// <summary>
    /// Unscaled time of the next allowed RadialData setup attempt.
    /// </summary>
    private static float nextDataInit;
    private static ItemDrop.ItemData protectedTool;
    private static float protectCloseUntil;
    private static bool weaponChosen, defaultCloseRequested, warned;

    /// <summary>
    /// Records a JoyHide-triggered close for OnClose's default-tool choice and arms the arrow guard
    /// when arrows were swapped.
    /// </summary>
    internal static void OnQueuedClose(RadialBase radial)
    {
        if (radial.Active && DirectWeaponsPatch.IsWeapons(radial) && WheelInput.Down("JoyHide"))
        {
            defaultCloseRequested = true;
            if (swappedArrowsInWheel) ArrowClosePressGuard.Consume();
        }
    }

    internal static bool BlockToolCloseRelease(Player player)
    {
        // Only the local player's JoyHide release is blocked: by the armed arrow guard, or while
        // the protected tool is still equipped inside its window.
        return player == Player.m_localPlayer && (ArrowClosePressGuard.Block() || (protectedTool != null &&
            Time.unscaledTime < protectCloseUntil && RightItem.GetValue(player) == protectedTool));
    }

    internal static void PutToolsOnSecondRow(List<int> cells, Inventory inventory)
    {
        // Only the first ten cells are scanned for tools and only cells 10 to 19 are targets. A
        // cell packs x + y * 100, so 203 is x 3, y 2.
        for (int i = 0; i < Math.Min(10, cells.Count); i++)
        {
            int cell = cells[i];
            if (!IsTool(inventory.GetItemAt(cell % 100, cell / 100))) continue;
            int destination = -1;
            // The first empty target wins, else the first non-tool target; with none, the tool
            // stays put.
            for (int j = 10; j < Math.Min(20, cells.Count); j++)
            {
                int candidate = cells[j];
                var item = inventory.GetItemAt(candidate % 100, candidate / 100);
                if (IsTool(item)) continue;
                if (item == null) { destination = j; break; }
                if (destination < 0) destination = j;
            }
            if (destination < 0) continue;
            // Only the list order changes; the inventory itself is not touched here.
            cells[i] = cells[destination];
            cells[destination] = cell;
        }
    }
}

[HarmonyPatch(typeof(RadialBase), "TryInteract")]
internal static class ReservedToolConfirmPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    static bool Prefix(RadialBase __instance, ref bool __result)
    {
        if (!ReservedGear.ConfirmTool(__instance)) return true;
        __result = true;
        return false;
    }
}

// State machine behind one-tap/hold-pass-through arrow use.
internal static class BowArrowTap
{
    private static bool pending;
    private static float started;

    internal static void Reset() { pending = false; }

    /// <summary>
    /// Example: a press at 10.0 released by 10.2 returns true once; held at 10.33 or later, the tap
    /// is dropped. The press frame itself returns false.
    /// </summary>
    internal static bool Evaluate(bool eligible, bool down, bool held, float now)
    {
        if (!eligible) { Reset(); return false; }
        if (down) { pending = true; started = now; return false; }
        if (!pending) return false;
        if (now - started >= 0.33f) { Reset(); return false; }
        if (held) return false;
        Reset();
        return true;
    }
}

internal static class ArrowClosePressGuard
{
    private static bool consumed;
    private static int releaseFrame = -1;

    internal static void Reset() { consumed = false; releaseFrame = -1; }

    internal static void Consume() { consumed = true; releaseFrame = -1; }

    /// <summary>
    /// After Consume, returns true while held and on the first frame seen released, then resets on
    /// any later frame. Example: consumed at frame 50, released at 54: true through 54, reset at
    /// 55.
    /// </summary>
    internal static bool Evaluate(bool held, int frame)
    {
        if (!consumed) return false;
        if (releaseFrame >= 0 && frame > releaseFrame) { Reset(); return false; }
        if (held) return true;
        if (releaseFrame < 0) releaseFrame = frame;
        return true;
    }

    internal static bool Block()
    {
        return Evaluate(WheelInput.Held("JoyHide"), Time.frameCount);
    }
}

[HarmonyPatch(typeof(RadialBase), "QueuedClose")]
internal static class ReservedDefaultToolClosePatch
{
    [HarmonyPrefix]
    static void Prefix(RadialBase __instance)
    {
        ReservedGear.OnQueuedClose(__instance);
    }
}

[HarmonyPatch(typeof(Player), "Update")]
internal static class ReservedToolCloseReleasePatch
{
    /// <summary>
    /// A JoyHide release reads false while BlockToolCloseRelease holds; other names go to
    /// WheelInput.Up.
    /// </summary>
    private static bool Up(string name, Player player)
    {
        return (name != "JoyHide" || !ReservedGear.BlockToolCloseRelease(player)) && WheelInput.Up(name);
    }

    [HarmonyTranspiler]
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            var method = instruction.operand as MethodInfo;
            if (method != null && method.DeclaringType.Name == "ZInput" && method.Name == "GetButtonUp")
            {
                // Each ZInput.GetButtonUp call becomes ldarg.0, pushing the Player after the
                // button name, followed by a call to Up.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call,
                    AccessTools.Method(typeof(ReservedToolCloseReleasePatch), nameof(Up)));
                continue;
            }
            yield return instruction;
        }
    }
}
