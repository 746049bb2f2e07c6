// Replacement for Controller Forge Slots, the plug-in Controller Forge hard-depends on: a small working version
// written from what Controller Forge calls. It extends the local player's 8x4 inventory by the rows its slots take
// (equipment, ammo, food, misc and custom slots), keeps slot rows out of the game's own free-cell search, puts an
// item into a free slot it fits before the regular rows, and asks the capacity filter wherever it adds.
// It is not the real Controller Forge Slots.
namespace ControllerForgeSlots
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx;
    using HarmonyLib;

    public class Slot
    {
        internal Func<ItemDrop.ItemData, bool> fits;
        internal Func<bool> active;
        internal bool custom;

        internal Slot(string id, int index, Func<ItemDrop.ItemData, bool> fits)
        {
            ID = id;
            GridPosition = new Vector2i(index % API.Width, API.RegularRows + index / API.Width);
            this.fits = fits;
        }

        public string ID { get; internal set; }
        public Vector2i GridPosition { get; }
        public bool IsAmmoSlot { get; internal set; }
        public bool IsFoodSlot { get; internal set; }
        public ItemDrop.ItemData Item
        {
            get { return Player.m_localPlayer ? Player.m_localPlayer.GetInventory().GetItemAt(GridPosition.x, GridPosition.y) : null; }
        }
        public bool IsActive { get { return active != null && active(); } }
        public bool IsFree { get { return Item == null; } }
        public bool ItemFits(ItemDrop.ItemData item) { return item != null && item.m_shared != null && fits != null && fits(item); }
    }

    public static class API
    {
        internal const int Width = 8, RegularRows = 4, CustomSlots = 8;
        internal static readonly List<Slot> slots = new List<Slot>();
        internal static Func<ItemDrop.ItemData, bool> miscFilter;
        internal static Func<Inventory, ItemDrop.ItemData, int, bool> capacityFilter;

        internal static void Reset()
        {
            slots.Clear();
            miscFilter = null;
            capacityFilter = null;
            foreach (var type in new[] { ItemDrop.ItemData.ItemType.Helmet, ItemDrop.ItemData.ItemType.Chest,
                ItemDrop.ItemData.ItemType.Legs, ItemDrop.ItemData.ItemType.Shoulder, ItemDrop.ItemData.ItemType.Utility,
                ItemDrop.ItemData.ItemType.Trinket })
                Add(type.ToString(), item => item.m_shared.m_itemType == type);
            for (int index = 1; index <= 3; index++)
                Add("Ammo" + index, item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
                    item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable).IsAmmoSlot = true;
            for (int index = 1; index <= 3; index++)
                Add("Food" + index, item => item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                    item.m_shared.m_food > 0f).IsFoodSlot = true;
            for (int index = 1; index <= 4; index++) Add("Misc" + index, item => miscFilter != null && miscFilter(item));
            for (int index = 1; index <= CustomSlots; index++) Add("", null).custom = true;
        }

        private static Slot Add(string id, Func<ItemDrop.ItemData, bool> fits)
        {
            var slot = new Slot(id, slots.Count, fits) { active = () => true };
            if (fits == null) slot.active = null;
            slots.Add(slot);
            return slot;
        }

        // Makes the local player's inventory tall enough for the slot rows.
        internal static void Extend()
        {
            if (!Player.m_localPlayer) return;
            Inventory inventory = Player.m_localPlayer.GetInventory();
            int height = RegularRows + (slots.Count + Width - 1) / Width;
            if (inventory.m_height < height) inventory.m_height = height;
        }

        internal static bool IsPlayerInventory(Inventory inventory)
        {
            return Player.m_localPlayer && Player.m_localPlayer.GetInventory() == inventory;
        }

        internal static bool CapacityAllows(Inventory inventory, ItemDrop.ItemData item, int amount)
        {
            return capacityFilter == null || capacityFilter(inventory, item, amount);
        }

        internal static Slot FreeSlotFor(ItemDrop.ItemData item)
        {
            Extend();
            return slots.FirstOrDefault(slot => slot.IsActive && slot.IsFree && slot.ItemFits(item));
        }

        // Takes the first free custom slot; false when none is free.
        public static bool AddSlot(string slotID, Func<string> getName, Func<ItemDrop.ItemData, bool> itemIsValid, Func<bool> isActive)
        {
            Slot slot = slots.FirstOrDefault(item => item.custom && item.ID == "");
            if (slot == null || FindSlot(slotID) != null) return false;
            slot.ID = slotID;
            slot.fits = itemIsValid;
            slot.active = isActive;
            return true;
        }

        public static Slot FindSlot(string slotID) { return slots.FirstOrDefault(slot => slot.ID == slotID && slotID != ""); }
        public static void SetMiscFilter(Func<ItemDrop.ItemData, bool> filter) { miscFilter = filter; }
        public static void SetCapacityFilter(Func<Inventory, ItemDrop.ItemData, int, bool> filter) { capacityFilter = filter; }
        public static int GetInventoryHeightPlayer() { return RegularRows; }
        public static List<Slot> GetSlots() { Extend(); return slots; }
        public static List<Slot> GetAmmoSlots() { return slots.Where(slot => slot.IsAmmoSlot).ToList(); }
        public static List<Slot> GetMiscSlots() { return slots.Where(slot => slot.ID.StartsWith("Misc")).ToList(); }
        public static bool IsItemInSlot(ItemDrop.ItemData item) { return item != null && slots.Any(slot => slot.Item == item); }
        public static List<ItemDrop.ItemData> GetFoodSlotsItems()
        {
            return slots.Where(slot => slot.IsFoodSlot && slot.Item != null).Select(slot => slot.Item).ToList();
        }
        public static List<ItemDrop.ItemData> GetAllSlotItems()
        {
            return slots.Where(slot => slot.Item != null).Select(slot => slot.Item).ToList();
        }
    }

    public static class PlayerInventoryOperations
    {
        public static bool MoveToSlot(ItemDrop.ItemData item, Slot slot)
        {
            if (!Player.m_localPlayer || slot == null) return false;
            Inventory inventory = Player.m_localPlayer.GetInventory();
            if (!inventory.ContainsItem(item) || !slot.IsActive || !slot.IsFree || !slot.ItemFits(item)) return false;
            item.m_gridPos = slot.GridPosition;
            inventory.Changed(true, true);
            return true;
        }
    }

    [BepInPlugin("valheim.controller.forge.slots", "Controller Forge Slots", "1.0.0")]
    public class ControllerForgeSlotsPlugin : BaseUnityPlugin
    {
        private Harmony harmony;

        private void Awake()
        {
            API.Reset();
            API.Extend();
            harmony = new Harmony("valheim.controller.forge.slots");
            harmony.PatchAll(typeof(ControllerForgeSlotsPlugin).Assembly);
        }

        private void OnDestroy() { harmony?.UnpatchSelf(); }
    }

    [HarmonyPatch(typeof(Player), "Update")]
    internal static class ExtendInventoryPatch
    {
        private static void Prefix() { API.Extend(); }
    }

    // The game's own free-cell search and count see only the regular rows of the player's inventory.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot))]
    internal static class RegularRowsOnlyPatch
    {
        private static bool Prefix(Inventory __instance, ref Vector2i __result)
        {
            if (!API.IsPlayerInventory(__instance)) return true;
            __result = new Vector2i(-1, -1);
            for (int y = 0; y < API.RegularRows && __result.x < 0; y++)
                for (int x = 0; x < __instance.GetWidth(); x++)
                    if (__instance.GetItemAt(x, y) == null) { __result = new Vector2i(x, y); break; }
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
    internal static class RegularEmptyCountPatch
    {
        private static bool Prefix(Inventory __instance, ref int __result)
        {
            if (!API.IsPlayerInventory(__instance)) return true;
            __result = API.RegularRows * __instance.GetWidth() - __instance.GetAllItems().Count(item => item.m_gridPos.y < API.RegularRows);
            return false;
        }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem))]
    internal static class SlotRoomPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            if (!__result && API.IsPlayerInventory(__instance) && API.CapacityAllows(__instance, item, stack) &&
                API.FreeSlotFor(item) != null) __result = true;
        }
    }

    // An item that has no stack to join goes into a free slot it fits before the regular rows.
    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem))]
    internal static class AddToSlotPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || !API.IsPlayerInventory(__instance) || item == null) return __runOriginal;
            if (!API.CapacityAllows(__instance, item, item.m_stack)) { __result = false; return false; }
            Slot slot = API.FreeSlotFor(item);
            if (slot == null || __instance.GetAllItems().Any(other => other.m_shared.m_name == item.m_shared.m_name &&
                other.m_stack < other.m_shared.m_maxStackSize)) return true;
            item.m_gridPos = slot.GridPosition;
            __instance.m_inventory.Add(item);
            __instance.Changed(true, true);
            __result = true;
            return false;
        }
    }
}
