/*
 * Rearranges the local player's inventory grid into labelled panels for gamepad play, and decides
 * which items may go into which cells. A slots API type found at run time provides the custom
 * slots, one OFFER slot and five potion slots, and the capacity filters. Enabled gates the layout
 * and input handling and needs Initialize to have succeeded. Each layout pass (Layout, then
 * LayoutCore) loads the saved cell orders from the player's custom data, moves special items into
 * slots, rebuilds the weapon/gear or supply order, places and labels the visible elements, and
 * records their positions in Visible. The drop rules, the offer shortcut and gamepad navigation
 * then read that shared static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Logger = BepInEx.Logging.Logger;

internal static class DualInventory {
  internal const string OfferID = "ControllerForge.Offer";
  internal const string PotionID = "ControllerForge.Potion";
  /// <summary>
  /// Reflected properties cached per runtime type by Get, so each property name is looked up only
  /// once per type.
  /// </summary>
  private static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> properties = new Dictionary<Type, Dictionary<string, PropertyInfo>>();
  /// <summary>
  /// Static methods of the slots API type, keyed by name; Call fills this lazily and reuses each
  /// entry for the rest of the session.
  /// </summary>
  private static readonly Dictionary<string, MethodInfo> apiMethods = new Dictionary<string, MethodInfo>();
  /// <summary>
  /// Private members of the GUI and item types, read and written by reflection throughout the
  /// layout.
  /// </summary>
  private static readonly FieldInfo GridGroup = AccessTools.Field(typeof(InventoryGrid), "m_uiGroup");
  private static readonly FieldInfo InventoryRect = AccessTools.Field(typeof(InventoryGui), "m_invRect");
  private static readonly FieldInfo CustomData = AccessTools.Field(typeof(Player), "m_customData");
  private static readonly Type GroupType = AccessTools.TypeByName("UIGroupHandler");
  private static readonly FieldInfo GroupFrame = AccessTools.Field(GroupType, "m_enableWhenActiveAndGamepad");
  /// <summary>
  /// Null when the ControllerForgeSlots operations type is absent; MoveSpecialItems,
  /// MoveSelectedToOffer and ReturnOffering then skip every move into a slot.
  /// </summary>
  private static readonly MethodInfo MoveToSlot = AccessTools.Method(
      AccessTools.TypeByName("ControllerForgeSlots.PlayerInventoryOperations"), "MoveToSlot");
  internal static readonly FieldInfo Elements = AccessTools.Field(typeof(InventoryGrid), "m_elements");
  internal static readonly FieldInfo Selected = AccessTools.Field(typeof(InventoryGrid), "m_selected");
  private static readonly FieldInfo GridRoot = AccessTools.Field(typeof(InventoryGrid), "m_gridRoot");
  private static readonly FieldInfo TileSpace = AccessTools.Field(typeof(InventoryGrid), "m_elementSpace");
  private static readonly PropertyInfo ElementPosition = AccessTools.Property(typeof(InventoryElement), "Position");
  private static readonly FieldInfo PlayerGrid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
  private static readonly FieldInfo PlayerPanel = AccessTools.Field(typeof(InventoryGui), "m_player");
  private static readonly MethodInfo ButtonDown =
      AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButtonDown");
  private static readonly MethodInfo ButtonHeld =
      AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetButton");
  /// <summary>
  /// Delegates bound once to static input and console methods found by name, so each read is a
  /// direct call rather than a reflective Invoke.
  /// </summary>
  private static readonly Func<string, bool> ReadButtonDown =
      (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), ButtonDown);
  private static readonly Func<string, bool> ReadButtonHeld =
      (Func<string, bool>)Delegate.CreateDelegate(typeof(Func<string, bool>), ButtonHeld);
  private static readonly Func<bool> ConsoleVisible =
      (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
          AccessTools.Method(AccessTools.TypeByName("Console"), "IsVisible"));
  private static readonly Func<bool> TouchActive =
      (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
          AccessTools.Method(AccessTools.TypeByName("ZInput"), "IsTouchActive"));
  private static readonly Func<bool> GamepadActive =
      (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
          AccessTools.Method(AccessTools.TypeByName("ZInput"), "IsExclusiveGamepadActive"));
  /// <summary>
  /// Grid position type with x and y fields; Key and Pos read and build it only through these
  /// reflected fields.
  /// </summary>
  private static readonly Type PosType = AccessTools.TypeByName("Vector2i");
  private static readonly FieldInfo PosX = AccessTools.Field(PosType, "x");
  private static readonly FieldInfo PosY = AccessTools.Field(PosType, "y");
  private static readonly Type TextType = AccessTools.TypeByName("TMPro.TMP_Text");
  private static readonly Type TooltipType = AccessTools.TypeByName("UITooltip");
  private static readonly PropertyInfo TextValue = AccessTools.Property(TextType, "text");
  private static readonly PropertyInfo TextSize = AccessTools.Property(TextType, "fontSize");
  /// <summary>
  /// Panel roots by id, such as Weapons or Main. The dictionary is cleared when the InventoryGui
  /// instance changes, and Panel rebuilds any entry whose object has been destroyed.
  /// </summary>
  private static readonly Dictionary<string, RectTransform> panels = new Dictionary<string, RectTransform>();
  /// <summary>
  /// Frame images this code disabled while they were enabled, so that the failure path in Layout
  /// can turn them back on.
  /// </summary>
  private static readonly HashSet<Image> hiddenGroupFrames = new HashSet<Image>();
  /// <summary>
  /// Ordered weapon/gear cell keys. Indexes 0-7 form the weapon column and 8-15 the gear column;
  /// later entries are overflow cells that still hold items. A value of -1 marks a position with no
  /// cell.
  /// </summary>
  private static readonly List<int> gearCells = new List<int>();
  private static readonly MethodInfo InventoryChanged = AccessTools.Method(typeof(Inventory), "Changed");
  private static readonly FieldInfo ItemPosition = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
  private static readonly FieldInfo ItemCheat = AccessTools.Field(typeof(ItemDrop.ItemData), "m_cheated");
  /// <summary>
  /// The m_cheated value each item had before it entered OFFER, keyed by the item object and put
  /// back when the item leaves.
  /// </summary>
  private static readonly Dictionary<ItemDrop.ItemData, bool> offerOriginalCheatState =
      new Dictionary<ItemDrop.ItemData, bool>();
  /// <summary>
  /// Ordered supply cell keys. UpdateCells keeps this list at 20 entries, with -1 for positions
  /// that have no cell.
  /// </summary>
  private static readonly List<int> supplyCells = new List<int>();
  /// <summary>
  /// Cell key mapped to the point where Put anchored its element in the current pass. Selection,
  /// navigation and the area tests read it. Because points are measured from the top, y grows more
  /// negative going down.
  /// </summary>
  internal static readonly Dictionary<int, Vector2> Visible = new Dictionary<int, Vector2>();
  /// <summary>
  /// X coordinate where the right-hand supply area starts in a split view. Positive infinity means
  /// no split is shown, and the area checks then return early.
  /// </summary>
  private static float storageSupplyLeft = float.PositiveInfinity;
  /// <summary>
  /// Keys placed as regular grid cells in the current pass; AllowsDrop refuses any other key that
  /// is not a slot cell.
  /// </summary>
  private static readonly HashSet<int> MainPositions = new HashSet<int>();
  /// <summary>
  /// Every custom slot by its grid key, active or not, rebuilt in each layout pass.
  /// </summary>
  private static readonly Dictionary<int, object> SlotsByPosition = new Dictionary<int, object>();
  /// <summary>
  /// Panel ids used in this pass; LayoutCore hides every other panel at its end.
  /// </summary>
  private static readonly HashSet<string> usedPanels = new HashSet<string>();
  /// <summary>
  /// Last text saved per view. An entry exists only after SaveCells has written that view, and the
  /// whole map is cleared for a new inventory, so the first save after that always writes.
  /// </summary>
  private static readonly Dictionary<string, string> savedLayouts = new Dictionary<string, string>();
  private static readonly Dictionary<Type, MethodInfo> itemFitMethods =
      new Dictionary<Type, MethodInfo>();
  /// <summary>
  /// Backdrop images collected from the player panel. They are collected again only when the
  /// panel's child count differs from backdropChildCount, and -1 forces the first collection.
  /// frameChildCount does the same for the cached group frame.
  /// </summary>
  private static readonly List<Image> nativeBackdrops = new List<Image>();
  private static int backdropChildCount = -1;
  private static int frameChildCount = -1;
  private static readonly FieldInfo ScenePrefabs = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
  /// <summary>
  /// Shared names of items that boss characters drop. LoadBossDrops rebuilds the set only when the
  /// scene or its prefab count changes.
  /// </summary>
  private static readonly HashSet<string> bossDropNames = new HashSet<string>();
  private static int bossDropPrefabCount = -1;
  /// <summary>
  /// Copies of the last saved orders; SaveCells compares against them to skip writes that would
  /// change nothing.
  /// </summary>
  private static readonly List<int> savedGearCells = new List<int>();
  private static readonly List<int> savedSupplyCells = new List<int>();
  /// <summary>
  /// True while a container is open, or StorageOpening is set, with the views enabled; this selects
  /// the combined storage layout.
  /// </summary>
  internal static bool CombinedStorage => Enabled &&
      (StorageOpening || InventoryGui.instance && InventoryGui.instance.IsContainerOpen());
  /// <summary>
  /// Ready comes from Initialize and layoutFailed from a layout exception, so after one failed
  /// layout the views stay off.
  /// </summary>
  internal static bool Enabled { get { return Ready && !layoutFailed; } }
  private static bool layoutFailed;
  /// <summary>
  /// When true, the player grid shows the weapon/gear view; otherwise it shows supplies only.
  /// </summary>
  internal static bool Gear;
  internal static bool StorageOpening;
  internal static bool Ready;
  private static Type api;
  private static Sprite frame;
  /// <summary>
  /// The InventoryGui that the panel and frame caches belong to.
  /// </summary>
  private static InventoryGui owner;
  /// <summary>
  /// The inventory whose saved orders are currently loaded into gearCells and supplyCells.
  /// </summary>
  private static Inventory layoutInventory;
  private static bool warned;
  private static GameObject cachedGroupFrame;
  private static Image[] groupFrameImages;
  private static ZNetScene bossDropScene;
  private static ManualLogSource log;

  /// <summary>
  /// Reads a property by name through AccessTools, public or not, caching the PropertyInfo per
  /// runtime type. The property must exist on the object's runtime type.
  /// </summary>
  internal static object Get(object obj, string property) {
    Dictionary<string, PropertyInfo> byName;
    if (!properties.TryGetValue(obj.GetType(), out byName)) properties[obj.GetType()] = byName =
        new Dictionary<string, PropertyInfo>();
    PropertyInfo value;
    if (!byName.TryGetValue(property, out value))
      byName[property] = value = AccessTools.Property(obj.GetType(), property);
    return value.GetValue(obj, null);
  }

  /// <summary>
  /// Packs a grid position into one int as y*100+x; for example, x=3 and y=2 give 203. Pos and the
  /// key % 100, key / 100 splits elsewhere reverse it, so the encoding relies on x staying below
  /// 100.
  /// </summary>
  internal static int Key(object pos) {
    return (int)PosY.GetValue(pos) * 100 + (int)PosX.GetValue(pos);
  }

  /// <summary>
  /// Builds a position value from a key by reflection; for example, 203 gives x=3 and y=2.
  /// </summary>
  internal static object Pos(int key) {
    var pos = Activator.CreateInstance(PosType);
    PosX.SetValue(pos, key % 100);
    PosY.SetValue(pos, key / 100);
    return pos;
  }

  /// <summary>
  /// True only for the grid that the current InventoryGui uses for the player, and only while the
  /// views are enabled.
  /// </summary>
  internal static bool IsPlayerGrid(InventoryGrid grid) {
    return Enabled && InventoryGui.instance && PlayerGrid.GetValue(InventoryGui.instance) == grid;
  }

  internal static bool Down(string key) {
    return ReadButtonDown(key);
  }

  internal static bool Held(string key) {
    return ReadButtonHeld(key);
  }

  /// <summary>
  /// Invokes a static method of the slots API by name and returns the boxed result for the caller
  /// to cast. It needs api to have been set by Initialize.
  /// </summary>
  private static object Call(string method, params object[] args) {
    MethodInfo info;
    if (!apiMethods.TryGetValue(method, out info))
      apiMethods[method] = info = AccessTools.Method(api, method);
    return info.Invoke(null, args);
  }

  /// <summary>
  /// Asks a slot object whether it accepts the item, caching that slot type's ItemFits method.
  /// </summary>
  private static bool ItemFits(object slot, ItemDrop.ItemData item) {
    Type type = slot.GetType();
    MethodInfo info;
    if (!itemFitMethods.TryGetValue(type, out info))
      itemFitMethods[type] = info = AccessTools.Method(type, "ItemFits");
    return (bool)info.Invoke(slot, new object[] { item });
  }

  /// <summary>
  /// Number of regular inventory rows as the slots API reports it; the rows below hold custom
  /// slots, so every grid scan stops at this count.
  /// </summary>
  internal static int RegularRows {
    get { return (int)Call("GetInventoryHeightPlayer"); }
  }

  /// <summary>
  /// Returns items in gearCells order first, then every remaining item in the inventory's grid
  /// order, without duplicates. It reads gearCells as they are, so refresh them first to get the
  /// current order.
  /// </summary>
  internal static List<ItemDrop.ItemData> GearOrder(Inventory inventory) {
    List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
    foreach (int key in gearCells) {
      ItemDrop.ItemData item = inventory.GetItemAt(key % 100, key / 100);
      if (item != null) result.Add(item);
    }
    foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
      if (!result.Contains(item)) result.Add(item);
    return result;
  }

  /// <summary>
  /// The item in the OFFER slot. It is null before Initialize has succeeded, or when the slot is
  /// missing or empty.
  /// </summary>
  internal static ItemDrop.ItemData Offering {
    get {
      if (!Ready) return null;
      object slot = Call("FindSlot", OfferID);
      return slot == null ? null : Get(slot, "Item") as ItemDrop.ItemData;
    }
  }


  /// <summary>
  /// Registers the OFFER slot and five potion slots, skipping any the API already has, then
  /// installs the misc and capacity filters. AddSlot returning false means no custom slot was free;
  /// that case throws and is logged, Ready stays false, and every view remains off.
  /// </summary>
  internal static void Initialize() {
    api = AccessTools.TypeByName("ControllerForgeSlots.API");
    if (api == null) return;
    try {
      MethodInfo addSlot = AccessTools.Method(api, "AddSlot");
      // The OFFER slot's label function returns OFFER; the potion slots below return an empty
      // label.
      if (Call("FindSlot", OfferID) == null &&
          !(bool)addSlot.Invoke(null, new object[]{OfferID, (Func<string>)(() => "OFFER"),
              (Func<ItemDrop.ItemData, bool>)FitsOffer, (Func<bool>)(() => true)}))
        throw new InvalidOperationException(
            "Controller Forge Slots has no free custom slot for OFFER.");
      // Potion ids are the prefix plus the index, ControllerForge.Potion0 to
      // ControllerForge.Potion4; MoveSpecialItems looks them up by the same rule.
      for (int index = 0; index < 5; index++) {
        string id = PotionID + index.ToString();
        if (Call("FindSlot", id) == null &&
            !(bool)addSlot.Invoke(null, new object[] { id, (Func<string>)(() => ""),
                (Func<ItemDrop.ItemData, bool>)IsPotion, (Func<bool>)(() => true) }))
          throw new InvalidOperationException(
              "Controller Forge Slots has no free custom slot for potions.");
      }
      // Progression items are routed to the misc slots. A pickup passes the capacity filter only
      // when both the gear check and the supply check pass.
      ControllerForgeSlots.API.SetMiscFilter(IsProgressionItem);
      ControllerForgeSlots.API.SetCapacityFilter((inventory, item, amount) =>
          HasGearCapacity(inventory, item) && HasSupplyCapacity(inventory, item, amount));
      Ready = true;
    }
    catch (Exception exception) { Log("Could not enable inventory views: " + exception); }
  }

  /// <summary>
  /// Accepts an allowed item only while ManualOfferPlacement is above zero, or when the item
  /// already is the offering. Automatic moves therefore never fill OFFER, but the current occupant
  /// stays valid.
  /// </summary>
  private static bool FitsOffer(ItemDrop.ItemData item) {
    return OfferSlot.Allowed(item) && (ManualOfferPlacement > 0 || Offering == item);
  }

  /// <summary>
  /// A counter rather than a flag, so nested placements keep the gate open until the last one ends.
  /// MoveSelectedToOffer raises it only around its own move.
  /// </summary>
  internal static int ManualOfferPlacement;

  /// <summary>
  /// Matches the listed shared names exactly, or the listed drop prefab names ignoring case.
  /// </summary>
  internal static bool IsPukeberries(ItemDrop.ItemData item) {
    if (item == null || item.m_shared == null) return false;
    string name = item.m_shared.m_name;
    return name == "$item_pukeberries" || name == "$item_pukeperries" ||
        name == "$item_bukeberries" || name == "$item_bukeperries" ||
        item.m_dropPrefab && (
            string.Equals(item.m_dropPrefab.name, "Pukeberries",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(item.m_dropPrefab.name, "Bukeperries",
                StringComparison.OrdinalIgnoreCase));
  }

  /// <summary>
  /// A potion is a consumable with no food value that applies a status effect; items that
  /// IsPukeberries matches are excluded.
  /// </summary>
  internal static bool IsPotion(ItemDrop.ItemData item) {
    return item != null && item.m_shared != null &&
        item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
        item.m_shared.m_food <= 0f && item.m_shared.m_consumeStatusEffect != null &&
        !IsPukeberries(item);
  }

  internal static bool IsAmmo(ItemDrop.ItemData item) {
    return item != null && item.m_shared != null &&
        (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo ||
         item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.AmmoNonEquipable);
  }

  /// <summary>
  /// The order of the checks matters. IsPukeberries items are never gear, even if a later rule
  /// would match. Progression items always count as gear, and so does any item with build pieces,
  /// before the item type is checked.
  /// </summary>
  internal static bool IsGear(ItemDrop.ItemData item) {
    if (item == null || item.m_shared == null) return false;
    if (IsPukeberries(item)) return false;
    if (IsProgressionItem(item)) return true;
    if (item.m_shared.m_buildPieces != null) return true;
    switch (item.m_shared.m_itemType) {
      case ItemDrop.ItemData.ItemType.OneHandedWeapon:
      case ItemDrop.ItemData.ItemType.Bow:
      case ItemDrop.ItemData.ItemType.Shield:
      case ItemDrop.ItemData.ItemType.Helmet:
      case ItemDrop.ItemData.ItemType.Chest:
      case ItemDrop.ItemData.ItemType.Legs:
      case ItemDrop.ItemData.ItemType.Hands:
      case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
      case ItemDrop.ItemData.ItemType.Torch:
      case ItemDrop.ItemData.ItemType.Shoulder:
      case ItemDrop.ItemData.ItemType.Utility:
      case ItemDrop.ItemData.ItemType.Tool:
      case ItemDrop.ItemData.ItemType.Attach_Atgeir:
      case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
      case ItemDrop.ItemData.ItemType.Trinket:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// Items for the weapon column. Items that ReservedGear.IsTool accepts are excluded even when
  /// their type is listed here.
  /// </summary>
  internal static bool IsWheelWeapon(ItemDrop.ItemData item) {
    if (item == null || item.m_shared == null || ReservedGear.IsTool(item))
      return false;
    switch (item.m_shared.m_itemType) {
      case ItemDrop.ItemData.ItemType.OneHandedWeapon:
      case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
      case ItemDrop.ItemData.ItemType.Torch:
      case ItemDrop.ItemData.ItemType.Attach_Atgeir:
      case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
        return true;
      default:
        return false;
    }
  }

  /// <summary>
  /// True when the item is a wheel weapon whose cell is among the first eight gearCells entries. It
  /// refreshes the order first, which may also load the saved layout.
  /// </summary>
  internal static bool IsInWeaponBox(ItemDrop.ItemData item) {
    Player player = Player.m_localPlayer;
    if (!Enabled || !player || !IsWheelWeapon(item)) return false;
    RefreshGearCells(player.GetInventory());
    int index = gearCells.IndexOf(Key(ItemPosition.GetValue(item)));
    return index >= 0 && index < 8;
  }

  /// <summary>
  /// Eight entries for the weapon column, null where a position has no cell or the cell is empty.
  /// It expects a local player and checks neither Enabled nor the player.
  /// </summary>
  internal static List<ItemDrop.ItemData> WeaponSlots() {
    List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(8);
    Inventory inventory = Player.m_localPlayer.GetInventory();
    RefreshGearCells(inventory);
    for (int index = 0; index < 8; index++) {
      int key = gearCells[index];
      items.Add(key < 0 ? null : inventory.GetItemAt(key % 100, key / 100));
    }
    return items;
  }

  /// <summary>
  /// Item in the first weapon position, the cell that Put labels 1.
  /// </summary>
  internal static ItemDrop.ItemData DefaultWeaponItem() {
    if (!Enabled || !Player.m_localPlayer) return null;
    Inventory inventory = Player.m_localPlayer.GetInventory();
    RefreshGearCells(inventory);
    int key = gearCells[0];
    return key < 0 ? null : inventory.GetItemAt(key % 100, key / 100);
  }

  /// <summary>
  /// Item at gearCells[8], the first gear position, which Put labels DEFAULT.
  /// </summary>
  internal static ItemDrop.ItemData DefaultGearItem() {
    if (!Enabled || !Player.m_localPlayer) return null;
    Inventory inventory = Player.m_localPlayer.GetInventory();
    RefreshGearCells(inventory);
    int key = gearCells[8];
    return key < 0 ? null : inventory.GetItemAt(key % 100, key / 100);
  }

  // Fixed two-column layout:
  // - Cells 0-7: weapon column, with the default weapon first
  // - Cells 8-15: reserved gear column, with the default gear first
  // Further gear cells beyond 16 are kept as overflow.
  internal static void RefreshGearCells(Inventory inventory) {
    // A different inventory object means different saved data, so both cached orders are dropped
    // and loaded again from the player's custom data.
    if (layoutInventory != inventory) {
      layoutInventory = inventory;
      gearCells.Clear();
      supplyCells.Clear();
      savedLayouts.Clear();
      LoadCells(gearCells, "Gear");
      LoadCells(supplyCells, "Supplies");
    }
    // Only the regular rows are scanned. Supply items fall into none of these lists, so their
    // cells never join the gear order.
    List<int> weaponCandidates = new List<int>();
    List<int> gearCandidates = new List<int>();
    List<int> emptyCells = new List<int>();
    int rows = RegularRows;
    int width = inventory.GetWidth();
    for (int row = 0; row < rows; row++) {
      for (int col = 0; col < width; col++) {
        int key = row * 100 + col;
        ItemDrop.ItemData item = inventory.GetItemAt(col, row);
        if (item == null) emptyCells.Add(key);
        else if (IsGear(item) || IsAmmo(item) || IsPotion(item)) {
          if (IsWheelWeapon(item)) weaponCandidates.Add(key);
          else gearCandidates.Add(key);
        }
      }
    }

    UpdateSplitCells(gearCells, weaponCandidates, gearCandidates, emptyCells);
  }

  // Keep the first 16 cells as a stable column order. Retain valid prior
  // choices, then assign unknown items in grid order.
  internal static void UpdateSplitCells(List<int> cells, List<int> weapons,
      List<int> gear, List<int> empty) {
    // occupied holds the cells with weapon, gear, ammo or potion items. firstPinned holds the
    // weapon cells, the only ones that may stay in the first eight entries. validSplit holds every
    // cell still eligible for the order.
    HashSet<int> occupied = new HashSet<int>(weapons);
    occupied.UnionWith(gear);
    HashSet<int> firstPinned = new HashSet<int>(weapons);
    HashSet<int> validSplit = new HashSet<int>(occupied);
    validSplit.UnionWith(empty);
    HashSet<int> retained = new HashSet<int>();
    while (cells.Count < 16) cells.Add(-1);
    // Clears entries that are no longer such a cell or an empty cell, non-weapon items sitting in
    // the weapon half, and repeats of a key already kept.
    for (int index = 0; index < cells.Count; index++) {
      bool invalidDefault = index < 8 && occupied.Contains(cells[index]) &&
          !firstPinned.Contains(cells[index]);
      if (!validSplit.Contains(cells[index]) || invalidDefault ||
          !retained.Add(cells[index])) cells[index] = -1;
    }
    // Weapons are placed before gear so that they claim the weapon holes first, while gear
    // searches from index 8. With an all -1 order, a weapon at key 5 and gear at key 12 give
    // cells[0]=5 and cells[8]=12.
    foreach (int key in weapons)
      AssignSplitCell(cells, key, occupied, retained, true);
    foreach (int key in gear)
      AssignSplitCell(cells, key, occupied, retained, false);
    // Past the 16 column entries only overflow cells that still hold items survive; every other
    // entry there is removed.
    for (int index = cells.Count - 1; index >= 16; index--)
      if (!occupied.Contains(cells[index])) cells.RemoveAt(index);
    retained.Clear();
    foreach (int key in cells)
      if (key >= 0) retained.Add(key);
    // The remaining holes in the columns take empty cells in grid order, so each column position
    // gets a drop target while empty cells last.
    foreach (int key in empty) {
      if (retained.Contains(key)) continue;
      int hole = cells.IndexOf(-1);
      if (hole < 0) break;
      if (hole >= 16) return;
      cells[hole] = key;
      retained.Add(key);
    }
  }

  /// <summary>
  /// An item already within the first 16 entries keeps its place. Otherwise it takes the first
  /// entry from index 0 (weapons) or 8 (gear) that holds no item cell, which is either -1 or an
  /// empty cell whose key then leaves used. With no such entry, an unlisted item is appended as
  /// overflow and an overflow item stays where it is.
  /// </summary>
  private static void AssignSplitCell(List<int> cells, int key, HashSet<int> occupied,
      HashSet<int> used, bool weapon) {
    int wanted = cells.IndexOf(key);
    if (wanted >= 0 && wanted < 16) return;
    int hole = -1;
    for (int index = weapon ? 0 : 8; index < 16; index++)
      if (!occupied.Contains(cells[index])) { hole = index; break; }
    if (hole < 0) {
      if (wanted < 0) { cells.Add(key); used.Add(key); }
      return;
    }
    // Moving an overflow item into a column leaves -1 at its old entry, which the trim step in
    // UpdateSplitCells then removes.
    if (wanted >= 0) cells[wanted] = -1;
    used.Remove(cells[hole]);
    cells[hole] = key;
    used.Add(key);
  }

  /// <summary>
  /// Returns true for anything it does not limit: disabled views, other inventories, null, non-gear
  /// and items already held. A new gear item fits if an active free slot accepts it, or if a cell
  /// in its column is empty: indexes 0-7 for wheel weapons, 8-15 for other gear.
  /// </summary>
  internal static bool HasGearCapacity(Inventory inventory, ItemDrop.ItemData item) {
    if (!Enabled || !OfferSlot.IsPlayerInventory(inventory) || item == null || !IsGear(item) ||
        inventory.ContainsItem(item)) return true;
    foreach (object slot in (IList)Call("GetSlots"))
      if ((bool)Get(slot, "IsActive") && (bool)Get(slot, "IsFree") && ItemFits(slot, item)) return true;
    RefreshGearCells(inventory);
    int first = IsWheelWeapon(item) ? 0 : 8;
    for (int index = first; index < 16; index++)
      if (gearCells[index] >= 0 &&
          inventory.GetItemAt(gearCells[index] % 100, gearCells[index] / 100) == null) return true;
    return false;
  }

  /// <summary>
  /// Limits only new supply items; gear, ammo, potions and items already held pass. Supplies are
  /// capped at 20 stacks. Example: with 17 supply stacks, 5 free units in matching stacks, a max
  /// stack of 50 and an amount of 120, empty is 3, and 5 + 150 = 155 covers 120.
  /// </summary>
  internal static bool HasSupplyCapacity(Inventory inventory, ItemDrop.ItemData item, int amount) {
    if (!Enabled || !OfferSlot.IsPlayerInventory(inventory) || item == null ||
        item.m_shared == null || IsGear(item) || IsAmmo(item) || IsPotion(item) ||
        inventory.ContainsItem(item)) return true;
    // A non-positive amount means the whole stack.
    if (amount <= 0) amount = item.m_stack;
    HashSet<int> occupied = new HashSet<int>();
    // Cells that custom slots use are kept out of the count.
    foreach (object slot in (IList)Call("GetSlots")) occupied.Add(Key(Get(slot, "GridPosition")));
    int regular = 0, matching = 0;
    int rows = RegularRows, width = inventory.GetWidth();
    for (int row = 0; row < rows; row++) {
      for (int col = 0; col < width; col++) {
        int key = row * 100 + col;
        if (occupied.Contains(key)) continue;
        ItemDrop.ItemData existing = inventory.GetItemAt(col, row);
        if (existing == null || existing.m_shared == null || IsGear(existing) ||
            IsAmmo(existing) || IsPotion(existing)) continue;
        ++regular;
        // An existing stack counts as matching when name, quality and world level are all equal;
        // its unused room adds to matching.
        if (existing.m_shared.m_name == item.m_shared.m_name &&
            existing.m_quality == item.m_quality &&
            existing.m_worldLevel == item.m_worldLevel)
          matching += Mathf.Max(0, existing.m_shared.m_maxStackSize - existing.m_stack);
      }
    }
    int empty = Mathf.Max(0, 20 - regular);
    // The long operand keeps the product of empty places and stack size from overflowing int.
    return matching + (long)empty * item.m_shared.m_maxStackSize >= amount;
  }

  /// <summary>
  /// Collects the shared names of items in the drop tables of prefabs whose Character has m_boss
  /// set. It needs a live ZNetScene and does nothing without one.
  /// </summary>
  private static void LoadBossDrops() {
    ZNetScene scene = ZNetScene.instance;
    if (!scene) return;
    List<GameObject> prefabs = ScenePrefabs.GetValue(scene) as List<GameObject>;
    // Skips the rebuild while the same scene still reports the same prefab count.
    if (prefabs == null || (bossDropScene == scene &&
        bossDropPrefabCount == prefabs.Count)) return;
    bossDropScene = scene;
    bossDropPrefabCount = prefabs.Count;
    bossDropNames.Clear();
    foreach (GameObject prefab in prefabs) {
      if (!prefab) continue;
      Character character = prefab.GetComponent<Character>();
      if (!character || !character.m_boss) continue;
      CharacterDrop drops = prefab.GetComponent<CharacterDrop>();
      if (!drops) continue;
      foreach (CharacterDrop.Drop drop in drops.m_drops) {
        if (!drop.m_prefab) continue;
        ItemDrop item = drop.m_prefab.GetComponent<ItemDrop>();
        if (item && item.m_itemData.m_shared != null)
          bossDropNames.Add(item.m_itemData.m_shared.m_name);
      }
    }
  }

  /// <summary>
  /// Quest items, the CryptKey prefab and boss drops count. The boss list stays empty until
  /// LoadBossDrops has run with a scene.
  /// </summary>
  internal static bool IsProgressionItem(ItemDrop.ItemData item) {
    if (item == null || item.m_shared == null) return false;
    return item.m_shared.m_questItem ||
        (item.m_dropPrefab && item.m_dropPrefab.name == "CryptKey") ||
        bossDropNames.Contains(item.m_shared.m_name);
  }

  // Adapter slots own progression items, potions, and arrows. Everything
  // else stays in the regular grid.
  private static void MoveSpecialItems(Inventory inventory) {
    // Does nothing without the move method. In the first pass, each IsPukeberries item found in a
    // potion slot gets its grid position set to the first free regular cell that no slot uses.
    // After the loop, Changed is called once if anything moved.
    if (MoveToSlot == null) return;
    List<object> potionSlots = new List<object>();
    for (int index = 0; index < 5; index++)
      potionSlots.Add(Call("FindSlot", PotionID + index.ToString()));
    HashSet<int> occupied = null;
    bool changed = false;
    foreach (object potion in potionSlots) {
      ItemDrop.ItemData berries = potion == null ? null : Get(potion, "Item") as ItemDrop.ItemData;
      if (!IsPukeberries(berries)) continue;
      if (occupied == null) {
        occupied = new HashSet<int>();
        foreach (object slot in (IList)Call("GetSlots")) occupied.Add(Key(Get(slot, "GridPosition")));
      }
      bool placed = false;
      for (int row = 0; row < RegularRows && !placed; row++)
        for (int col = 0; col < inventory.GetWidth(); ++col) {
          int key = row * 100 + col;
          if (!occupied.Contains(key) && inventory.GetItemAt(col, row) == null) {
            ItemPosition.SetValue(berries, Activator.CreateInstance(PosType, col, row));
            placed = changed = true;
            break;
          }
        }
    }
    if (changed) InventoryChanged.Invoke(inventory, new object[] { true, true });

    // In the second pass, each potion, ammo or progression item that is not already in a slot of
    // its kind goes to the first slot of that kind that is active, free and fits. The offering is
    // skipped so OFFER keeps it, and so are progression items already in any slot.
    IEnumerable ammoSlots = Call("GetAmmoSlots") as IEnumerable;
    IEnumerable miscSlots = Call("GetMiscSlots") as IEnumerable;
    // Iterates over a copy, so moves made inside the loop cannot disturb the enumeration.
    foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems())) {
      if (item == Offering) continue;
      bool progression = IsProgressionItem(item);
      if (progression && (bool)Call("IsItemInSlot", item)) continue;
      IEnumerable slots = IsPotion(item)
          ? potionSlots : IsAmmo(item) ? ammoSlots : progression ? miscSlots : null;
      if (slots == null) continue;
      bool alreadyInDestination = false;
      foreach (object slot in slots)
        if (slot != null && Get(slot, "Item") == item) {
          alreadyInDestination = true;
          break;
        }
      if (!alreadyInDestination)
        foreach (object slot in slots) {
          if (slot == null || !(bool)Get(slot, "IsActive") || !(bool)Get(slot, "IsFree") ||
              !ItemFits(slot, item)) continue;
          // Stops at the first slot where the move reports success; after a failed move, the next
          // slot is tried.
          if ((bool)MoveToSlot.Invoke(null, new object[] { item, slot })) break;
        }
    }
  }

  /// <summary>
  /// Creates the log source on first use; every message is logged as a warning.
  /// </summary>
  internal static void Log(string message) {
    if (log == null) log = Logger.CreateLogSource("Controller Forge Inventory");
    log.LogWarning(message);
  }

  /// <summary>
  /// Loads the embedded frame image once and caches the sprite; later calls return the cached
  /// sprite. LoadImage is found by reflection on ImageConversion, and if it is missing or fails,
  /// the method throws.
  /// </summary>
  internal static Sprite Frame() {
    if (frame) return frame;
    using (Stream stream = typeof(DualInventory).Assembly.GetManifestResourceStream(
        "ControllerForge.InventoryFrame.png"))
    using (MemoryStream copy = new MemoryStream()) {
      stream.CopyTo(copy);
      Texture2D texture = new Texture2D(2, 2);
      MethodInfo load = AccessTools.Method(AccessTools.TypeByName("UnityEngine.ImageConversion"),
          "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
      if (load == null || !(bool)load.Invoke(null, new object[] { texture, copy.ToArray(), false }))
        throw new InvalidOperationException("Could not load inventory frame texture.");
      // Borders of 120 pixels on each side let sliced images stretch the frame without scaling its
      // corners; the sprite uses 100 pixels per unit and a centered pivot.
      frame = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
          new Vector2(.5f, .5f), 100f, 0u, SpriteMeshType.FullRect,
          new Vector4(120, 120, 120, 120));
      return frame;
    }
  }

  /// <summary>
  /// Pins a rect to its parent's top-left corner with a top-left pivot, so point is the offset of
  /// its top-left corner and negative y moves it down. Each value is written only when it differs.
  /// </summary>
  private static void Anchor(RectTransform rect, Vector2 point, Vector2 size) {
    Vector2 top = new Vector2(0, 1);
    if (rect.anchorMin != top) rect.anchorMin = top;
    if (rect.anchorMax != top) rect.anchorMax = top;
    if (rect.pivot != top) rect.pivot = top;
    if (rect.anchoredPosition != point) rect.anchoredPosition = point;
    if (rect.sizeDelta != size) rect.sizeDelta = size;
  }

  /// <summary>
  /// Sets the text of the TextMeshPro component by reflection, and only when it differs; objects
  /// without that component are left unchanged.
  /// </summary>
  private static void Label(GameObject label, string text) {
    Component component = label.GetComponent(TextType);
    if (component != null && (string)TextValue.GetValue(component, null) != text)
      TextValue.SetValue(component, text, null);
  }

  /// <summary>
  /// Shows or hides a bumper hint on a panel, building it the first time it must be visible: a
  /// sliced frame holding a copy of the player name label, 16 in size, centered and amber.
  /// </summary>
  private static void StorageCycleHint(InventoryGui gui, RectTransform panel, string name,
      string text, bool visible) {
    if (!panel) return;
    RectTransform hint = panel.Find(name) as RectTransform;
    if (!hint && visible) {
      GameObject root = new GameObject(name, typeof(RectTransform), typeof(Image));
      root.transform.SetParent(panel, false);
      hint = (RectTransform)root.transform;
      Image picture = root.GetComponent<Image>();
      picture.sprite = Frame();
      picture.type = Image.Type.Sliced;
      picture.pixelsPerUnitMultiplier = 3f;
      picture.raycastTarget = false;
      Component playerName = AccessTools.Field(typeof(InventoryGui), "m_playerName")
          .GetValue(gui) as Component;
      // With no player name label to copy, the half-built hint is destroyed and nothing is shown.
      if (!playerName) { UnityEngine.Object.Destroy(root); return; }
      GameObject copy = UnityEngine.Object.Instantiate(playerName.gameObject, hint, false);
      copy.name = "Label";
      copy.SetActive(true);
      foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
        graphic.raycastTarget = false;
      Component caption = copy.GetComponent(TextType);
      if (caption != null) {
        TextSize.SetValue(caption, 16f, null);
        PropertyInfo alignment = AccessTools.Property(TextType, "alignment");
        if (alignment != null)
          alignment.SetValue(caption, Enum.Parse(alignment.PropertyType, "Center"), null);
        Graphic graphic = caption as Graphic;
        if (graphic) graphic.color = new Color(.98f, .78f, .38f, 1f);
      }
      Anchor((RectTransform)copy.transform, new Vector2(5f, -4f), new Vector2(74f, 42f));
    }
    if (!hint) return;
    if (hint.gameObject.activeSelf != visible) hint.gameObject.SetActive(visible);
    if (!visible) return;
    // The hint sits at the panel's top right, 90 from its right edge, in an 84 by 50 frame. Spaces
    // become line breaks, so L1 CYCLE shows on two lines.
    Anchor(hint, new Vector2(panel.rect.width - 90f, 9f), new Vector2(84f, 50f));
    Transform label = hint.Find("Label");
    if (label) Label(label.gameObject, text.Replace(" ", "\n"));
  }

  /// <summary>
  /// The L1 hint goes on the weapons panel and the R1 hint on the supply panel, which is
  /// CraftingSupplies in the crafting view and Main otherwise; a missing panel is skipped.
  /// </summary>
  private static void StorageCycleHints(InventoryGui gui, bool visible,
      bool craftingSupplies) {
    RectTransform weapons, supplies;
    panels.TryGetValue("Weapons", out weapons);
    panels.TryGetValue(craftingSupplies ? "CraftingSupplies" : "Main", out supplies);
    StorageCycleHint(gui, weapons, "ControllerStorageL1Cycle", "L1 CYCLE", visible);
    StorageCycleHint(gui, supplies, "ControllerStorageR1Cycle", "R1 CYCLE", visible);
  }

  /// <summary>
  /// Returns the panel for an id, building it when missing or destroyed: a sliced frame image plus
  /// a Title copied from the player name label, 22 in size, aligned top-left. Every call re-anchors
  /// the panel, activates it, sets its title and marks the id as used in this pass.
  /// </summary>
  private static RectTransform Panel(InventoryGui gui, RectTransform parent, string id,
      string title, Vector2 at, Vector2 size) {
    usedPanels.Add(id);
    RectTransform panel;
    if (!panels.TryGetValue(id, out panel) || !panel) {
      GameObject root = new GameObject("ControllerInventory_" + id,
          typeof(RectTransform), typeof(Image));
      root.transform.SetParent(parent, false);
      // As the first sibling, the panel draws beneath the inventory elements that share its
      // parent.
      root.transform.SetAsFirstSibling();
      panel = (RectTransform)root.transform;
      panels[id] = panel;
      Image image = root.GetComponent<Image>();
      image.sprite = Frame();
      image.type = Image.Type.Sliced;
      image.pixelsPerUnitMultiplier = 3f;
      image.raycastTarget = false;
      Component playerName = AccessTools.Field(typeof(InventoryGui), "m_playerName")
          .GetValue(gui) as Component;
      if (playerName) {
        GameObject copy = UnityEngine.Object.Instantiate(playerName.gameObject, panel);
        copy.name = "Title";
        copy.SetActive(true);
        foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
          graphic.raycastTarget = false;
        Component label = copy.GetComponent(TextType);
        TextSize.SetValue(label, 22f, null);
        AccessTools.Property(TextType, "alignment").SetValue(label,
            Enum.Parse(AccessTools.Property(TextType, "alignment").PropertyType, "TopLeft"), null);
        Anchor((RectTransform)copy.transform, new Vector2(16f, -9f),
            new Vector2(size.x - 32f, 30f));
      }
    }
    Anchor(panel, at, size);
    if (!panel.gameObject.activeSelf) panel.gameObject.SetActive(true);
    Transform titleTransform = panel.Find("Title");
    if (titleTransform) Label(titleTransform.gameObject, title);
    return panel;
  }

  /// <summary>
  /// Activates an element, sizes it to space minus 2 so neighbours keep a gap, anchors it at point
  /// and records point in Visible, then sets up its label.
  /// </summary>
  private static void Put(InventoryElement element, int key,
      Vector2 point, float space, string label) {
    if (!element.gameObject.activeSelf) element.gameObject.SetActive(true);
    RectTransform rt = (RectTransform)element.transform;
    Anchor(rt, point, new Vector2(space - 2f, space - 2f));
    if (rt.localScale != Vector3.one) rt.localScale = Vector3.one;
    Visible[key] = point;
    Transform binding = element.transform.Find("binding");
    Transform defaultLabel = element.transform.Find("ControllerDefaultLabel");
    // DEFAULT uses its own label, cloned from the binding text, so the binding itself can be
    // hidden. Any other non-empty label goes into the binding text, which shows only then.
    bool defaultSlot = label == "DEFAULT";
    if (defaultSlot && !defaultLabel && binding) {
      GameObject copy = UnityEngine.Object.Instantiate(binding.gameObject, element.transform, false);
      copy.name = "ControllerDefaultLabel";
      defaultLabel = copy.transform;
      Graphic graphic = copy.GetComponent<Graphic>();
      if (graphic) { graphic.enabled = true; graphic.raycastTarget = false; }
      TextSize.SetValue(copy.GetComponent(TextType), 14f, null);
      PropertyInfo wrap = AccessTools.Property(TextType, "enableWordWrapping");
      if (wrap != null) wrap.SetValue(copy.GetComponent(TextType), false, null);
      Label(copy, "DEFAULT");
    }
    if (defaultLabel) {
      if (defaultSlot)
        Anchor((RectTransform)defaultLabel, new Vector2(4f, -3f),
            new Vector2(space - 10f, 23f));
      if (defaultLabel.gameObject.activeSelf != defaultSlot)
        defaultLabel.gameObject.SetActive(defaultSlot);
    }
    if (binding) {
      Label(binding.gameObject, defaultSlot ? "" : label);
      bool boundSlot = !defaultSlot && !string.IsNullOrEmpty(label);
      RectTransform text = binding as RectTransform;
      if (text)
        Anchor(text, new Vector2(4f, -2f), new Vector2(Mathf.Max(34f, space - 8f), 24f));
      Component tmp = binding.GetComponent(TextType);
      if (tmp != null) {
        TextSize.SetValue(tmp, 18f, null);
        PropertyInfo wrap = AccessTools.Property(TextType, "enableWordWrapping");
        if (wrap != null) wrap.SetValue(tmp, false, null);
        PropertyInfo auto = AccessTools.Property(TextType, "enableAutoSizing");
        if (auto != null) auto.SetValue(tmp, false, null);
        PropertyInfo overflow = AccessTools.Property(TextType, "overflowMode");
        if (overflow != null) overflow.SetValue(tmp, Enum.Parse(overflow.PropertyType, "Overflow"), null);
        PropertyInfo align = AccessTools.Property(TextType, "alignment");
        if (align != null) align.SetValue(tmp, Enum.Parse(align.PropertyType, "TopLeft"), null);
      }
      Graphic graphic = binding.GetComponent<Graphic>();
      if (graphic && graphic.enabled != boundSlot) graphic.enabled = boundSlot;
      if (binding.gameObject.activeSelf != boundSlot) binding.gameObject.SetActive(boundSlot);
    }
    Image image = element.GetComponent<Image>();
    // Every placed element gets the same translucent dark background; the OFFER element is painted
    // black afterwards.
    if (image) image.color = new Color(.23f, .21f, .20f, .65f);
  }

  // Turns the item tooltips of the player's inventory elements on or off.
  private static void SetPlayerItemInfoVisible(IList elements, bool visible) {
    // Only behaviours of the tooltip type found by name are toggled; when that type is missing,
    // nothing changes.
    if (TooltipType == null || elements == null) return;
    foreach (InventoryElement element in elements) {
      if (element == null) continue;
      Component[] tooltips = element.GetComponentsInChildren(TooltipType, true);
      foreach (Component value in tooltips) {
        Behaviour behaviour = value as Behaviour;
        if (behaviour != null && behaviour.enabled != visible) behaviour.enabled = visible;
      }
    }
  }

  /// <summary>
  /// Runs the layout for the player grid only, and turns any exception into a permanent fallback.
  /// </summary>
  internal static void Layout(InventoryGrid grid) {
    if (!IsPlayerGrid(grid)) return;
    try {
      LayoutCore(grid);
    }
    catch (Exception exception) {
      // Setting layoutFailed turns Enabled false for the rest of the session. The code then undoes
      // the layout: all elements active, grid width and height set to -1, Visible cleared, panels
      // hidden, hidden frames enabled again. The warning is logged only once.
      layoutFailed = true;
      IList all = Elements.GetValue(grid) as IList;
      if (all != null)
        foreach (object element in all) ((InventoryElement)element).gameObject.SetActive(true);
      AccessTools.Field(typeof(InventoryGrid), "m_width").SetValue(grid, -1);
      AccessTools.Field(typeof(InventoryGrid), "m_height").SetValue(grid, -1);
      Visible.Clear();
      foreach (RectTransform panel in panels.Values)
        if (panel) panel.gameObject.SetActive(false);
      foreach (Image frame in hiddenGroupFrames)
        if (frame) frame.enabled = true;
      hiddenGroupFrames.Clear();
      if (!warned) {
        warned = true;
        Log("Inventory layout disabled; native grid restored: " + exception);
      }
    }
  }

  /// <summary>
  /// Lays out the player grid before the GUI opens, but only when that grid shows the local
  /// player's inventory.
  /// </summary>
  internal static void PrepareOpen(InventoryGui gui) {
    if (!Enabled || !gui || !Player.m_localPlayer) return;
    InventoryGrid grid = PlayerGrid.GetValue(gui) as InventoryGrid;
    if (grid && grid.GetInventory() == Player.m_localPlayer.GetInventory()) Layout(grid);
  }

  /// <summary>
  /// One full pass. It picks the view, resets caches for a new GUI or inventory, moves special
  /// items, rebuilds and saves the cell orders, sizes the player panel, and places panels and
  /// elements. Finally it hides whatever was not placed and corrects the selection.
  /// </summary>
  private static void LayoutCore(InventoryGrid grid) {
    InventoryGui gui = InventoryGui.instance;
    bool combinedStorage = CombinedStorage;
    // Outside storage there is no right-hand area unless the crafting branch below sets the
    // boundary again.
    if (!combinedStorage) storageSupplyLeft = float.PositiveInfinity;
    // The crafting view needs no open storage, InventoryPanels.Crafting set, and the player at a
    // crafting station. quotaLayout covers every view that shows the weapon and gear columns.
    bool craftingSupplies = !combinedStorage && InventoryPanels.Crafting &&
        Player.m_localPlayer && Player.m_localPlayer.GetCurrentCraftingStation() != null;
    bool quotaLayout = Gear || combinedStorage || craftingSupplies;
    StorageViewGeometry.RestoreIfNeeded(combinedStorage);
    if (!combinedStorage && !craftingSupplies) ItemInfoLayout.Hide();
    // Panels and frame caches belong to one InventoryGui, so a different instance starts them
    // afresh.
    if (owner != gui) {
      owner = gui;
      panels.Clear();
      hiddenGroupFrames.Clear();
      nativeBackdrops.Clear();
      backdropChildCount = frameChildCount = -1;
      cachedGroupFrame = null;
      groupFrameImages = null;
    }

    Inventory inventory = grid.GetInventory();
    if (inventory == null || !Player.m_localPlayer) return;
    // The same reload as in RefreshGearCells, so a new inventory never uses the previous
    // inventory's orders.
    if (layoutInventory != inventory) {
      layoutInventory = inventory;
      gearCells.Clear();
      supplyCells.Clear();
      savedLayouts.Clear();
      LoadCells(gearCells, "Gear");
      LoadCells(supplyCells, "Supplies");
    }
    // Boss drops load before MoveSpecialItems and the scans, so progression items are recognised
    // in both.
    LoadBossDrops();
    MoveSpecialItems(inventory);
    IList elements = Elements.GetValue(grid) as IList;
    if (elements == null || elements.Count == 0) return;
    // Tooltips on the player's elements are enabled only in split views.
    SetPlayerItemInfoVisible(elements, combinedStorage || craftingSupplies);
    Visible.Clear();
    MainPositions.Clear();
    SlotsByPosition.Clear();
    usedPanels.Clear();
    Dictionary<int, InventoryElement> lookup = new Dictionary<int, InventoryElement>();
    // Maps each element's cell key to the element; a cell without an element can never be placed.
    foreach (InventoryElement element in elements) lookup[Key(ElementPosition.GetValue(element, null))] = element;
    List<object> slots = new List<object>();
    // Inactive slots are recorded too, so their cells stay out of the regular scans; only active
    // slots are placed.
    foreach (object slot in (IList)Call("GetSlots")) {
      int key = Key(Get(slot, "GridPosition"));
      SlotsByPosition[key] = slot;
      if ((bool)Get(slot, "IsActive")) slots.Add(slot);
    }
    List<int> regular = new List<int>();
    List<int> empties = new List<int>();
    int rows = RegularRows;
    int width = inventory.GetWidth();
    for (int row = 0; row < rows; row++)
      for (int col = 0; col < width; col++) {
        int key = row * 100 + col;
        // regular collects cells with weapon, gear, ammo or potion items in quota views and supply
        // items otherwise; the equality test picks whichever kind matches the view.
        if (SlotsByPosition.ContainsKey(key) || !lookup.ContainsKey(key)) continue;
        ItemDrop.ItemData item = inventory.GetItemAt(col, row);
        if (item == null) empties.Add(key);
        else if ((IsGear(item) || IsAmmo(item) || IsPotion(item)) == quotaLayout)
          regular.Add(key);
      }
    // Gear views use the split weapon/gear order; plain storage keeps its own order.
    List<int> activeOrder = quotaLayout ? gearCells : supplyCells;
    // Quota views refresh gearCells; the plain supply view updates supplyCells from the scan
    // above.
    if (quotaLayout) RefreshGearCells(inventory);
    else UpdateCells(activeOrder, regular, empties);
    // Split views show supplies as well, so cells outside gearCells are scanned again to build the
    // supply order, which is saved at once.
    if (combinedStorage || craftingSupplies) {
      List<int> supplyOccupied = new List<int>();
      List<int> supplyEmpty = new List<int>();
      for (int row = 0; row < rows; row++)
        for (int col = 0; col < width; col++) {
          int key = row * 100 + col;
          if (SlotsByPosition.ContainsKey(key) || !lookup.ContainsKey(key) ||
              gearCells.Contains(key)) continue;
          ItemDrop.ItemData item = inventory.GetItemAt(col, row);
          if (item == null) supplyEmpty.Add(key);
          else if (!IsGear(item) && !IsAmmo(item) && !IsPotion(item))
            supplyOccupied.Add(key);
        }
      UpdateCells(supplyCells, supplyOccupied, supplyEmpty);
      SaveCells(supplyCells, "Supplies");
    }
    SaveCells(activeOrder, quotaLayout ? "Gear" : "Supplies");

    List<int> required = activeOrder;
    // At least two rows; for example, 25 entries give 3.
    int requiredRows = Mathf.Max(2, Mathf.CeilToInt(activeOrder.Count / 10f));
    float cell = (float)TileSpace.GetValue(grid);
    float mainCell = cell;
    // Width of a 10-cell grid plus 24 of padding, at native cell size; the right-hand supply panel
    // uses this width in split views.
    float playerWidth = cell * 10f + 24f;
    // Split views shrink the left-hand cells to 0.742 of the native size.
    if (combinedStorage || craftingSupplies) mainCell = cell * 0.742f;
    float groupedWidth = mainCell * 10f + 24f;
    float groupedHeight = mainCell * requiredRows + 48f;
    // Eight columns across the same width. With groupedWidth = 10 * mainCell + 24, weaponCell is
    // 1.25 * mainCell.
    float weaponCell = (groupedWidth - 24f) / 8f;
    float gearRowHeight = weaponCell + 48f;
    // Quota height is two column rows with a 24.6 gap, plus an overflow panel when there are more
    // than 16 entries. For example, 20 entries add one row of weaponCell plus 48 and another gap.
    if (quotaLayout)
      groupedHeight = gearRowHeight * 2f + 24.6f +
          (activeOrder.Count > 16 ? 24.6f +
              Mathf.CeilToInt((activeOrder.Count - 16) / 8f) *
              weaponCell + 48f : 0f);
    RectTransform playerPanel = (RectTransform)PlayerPanel.GetValue(gui);
    if (combinedStorage) StorageViewGeometry.Prepare(playerPanel);
    playerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, groupedWidth);
    RectTransform invRect = InventoryRect.GetValue(gui) as RectTransform;
    // In storage, the inventory rect keeps the native 10-cell width.
    if (invRect)
      invRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
          combinedStorage ? playerWidth : groupedWidth);
    // Quota views set the height later, from the bottom of the lowest panel.
    if (!quotaLayout && playerPanel.rect.height != groupedHeight)
      playerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, groupedHeight);
    RectTransform parent = (RectTransform)grid.transform;
    // The grid and its root span the grouped width and the panel's current height; the split views
    // widen both again once the right-hand panel is placed.
    Anchor(parent, Vector2.zero, new Vector2(groupedWidth, playerPanel.rect.height));
    RectTransform gridRoot = (RectTransform)GridRoot.GetValue(grid);
    Anchor(gridRoot, Vector2.zero, new Vector2(groupedWidth, playerPanel.rect.height));
    // Native backdrop images are collected again only when the panel's child count changes. Images
    // inside the grid root and this code's own panels are skipped. An image is kept if its name
    // contains background, if it is named bkg, or if it sits on the panel itself.
    if (backdropChildCount != playerPanel.childCount) {
      backdropChildCount = playerPanel.childCount;
      nativeBackdrops.Clear();
      foreach (Image background in playerPanel.GetComponentsInChildren<Image>(true)) {
        if (background.transform.IsChildOf(gridRoot) ||
            background.name.StartsWith("ControllerInventory_")) continue;
        if (background.name.ToLowerInvariant().Contains("background") ||
            string.Equals(background.name, "bkg", StringComparison.OrdinalIgnoreCase) ||
            background.transform == playerPanel) nativeBackdrops.Add(background);
      }
    }
    foreach (Image background in nativeBackdrops)
      if (background && background.enabled) background.enabled = false;
    // The frame object that the UI group shows while active with a gamepad has all its images
    // disabled. The image list is collected again when that object or its child count changes.
    Component groupComponent = GroupType == null ? null :
        playerPanel.GetComponent(GroupType);
    GameObject native = groupComponent == null || GroupFrame == null
        ? null : GroupFrame.GetValue(groupComponent) as GameObject;
    if (native) {
      if (cachedGroupFrame != native ||
          frameChildCount != native.transform.childCount) {
        cachedGroupFrame = native;
        frameChildCount = native.transform.childCount;
        groupFrameImages = native.GetComponentsInChildren<Image>(true);
      }
      foreach (Image border in groupFrameImages)
        if (border) {
          // Each enabled border is recorded before being disabled, so the failure path can enable
          // exactly those again.
          if (border.enabled) hiddenGroupFrames.Add(border);
          border.enabled = false;
        }
    }

    float areaWidth = groupedWidth;
    // In split views the left-hand panels start 70 to the right.
    float supplyOffset = combinedStorage || craftingSupplies ? 70f : 0f;
    if (quotaLayout) {
      Panel(gui, playerPanel, "Weapons", "WEAPONS",
          new Vector2(supplyOffset, 0), new Vector2(groupedWidth, gearRowHeight));
      Panel(gui, playerPanel, "ReserveGear", "GEAR",
          new Vector2(supplyOffset, -gearRowHeight - 24.6f),
          new Vector2(groupedWidth, gearRowHeight));
      if (activeOrder.Count > 16)
        Panel(gui, playerPanel, "GearOverflow", "EXISTING OVERFLOW",
            new Vector2(supplyOffset, -2f * (gearRowHeight + 24.6f)),
            new Vector2(groupedWidth,
                Mathf.CeilToInt((activeOrder.Count - 16) / 8f) *
                weaponCell + 48f));
    } else
      Panel(gui, playerPanel, "Main", "SUPPLIES — QUICK PRESS",
          Vector2.zero, new Vector2(groupedWidth, groupedHeight));
    // Quota views use 8 per row. Rows 0 and 1 are the weapon and gear panels with the 24.6 gap,
    // and later rows stack directly in the overflow panel. Labels run 1-8 for weapons, DEFAULT at
    // index 8, then nothing. For example, index 10 sits in the gear row at column 2 with no label.
    // The supply view uses 10 per row with labels 1-10.
    for (int index = 0; index < required.Count; ++index) {
      int key = required[index];
      // A -1 entry places nothing but keeps its index, leaving a blank position so later cells
      // keep their columns.
      if (key < 0) continue;
      MainPositions.Add(key);
      if (quotaLayout) {
        int stack = index / 8;
        float stackY = stack < 2
            ? stack * (gearRowHeight + 24.6f)
            : 2f * (gearRowHeight + 24.6f) + (stack - 2) * weaponCell;
        Put(lookup[key], key,
            new Vector2(supplyOffset + 12f + index % 8 * weaponCell,
                -40f - stackY),
            weaponCell, index < 8 ? (index + 1).ToString()
                : index == 8 ? "DEFAULT" : "");
      } else
        Put(lookup[key], key, new Vector2(12 + index % 10 * mainCell,
            -40 - index / 10 * mainCell), mainCell, index < 10 ? (index + 1).ToString() : "");
    }
    if (quotaLayout) {
      List<object> armorSlots = new List<object>();
      List<object> wearableSlots = new List<object>();
      List<object> consumableSlots = new List<object>();
      List<object> extraSlots = new List<object>();
      List<object> ammoSlots = new List<object>();
      List<object> potionSlots = new List<object>();
      object offerSlot = null;
      // The first matching rule wins: OFFER, potion ids, ammo, food, the armor ids, the wearable
      // ids, then everything else. A CustomControllerForge. prefix loses its first six characters
      // and becomes ControllerForge., so both id forms match.
      foreach (object slot in slots) {
        string id = (string)Get(slot, "ID");
        if (id.StartsWith("CustomControllerForge.")) id = id.Substring(6);
        if (id == OfferID) offerSlot = slot;
        else if (id.StartsWith(PotionID)) potionSlots.Add(slot);
        else if ((bool)Get(slot, "IsAmmoSlot")) ammoSlots.Add(slot);
        else if ((bool)Get(slot, "IsFoodSlot")) consumableSlots.Add(slot);
        else if (id == "Helmet" || id == "Chest" || id == "Legs" || id == "Shoulder")
          armorSlots.Add(slot);
        else if (id == "Utility" || id == "Trinket" || id.StartsWith("ExtraUtility"))
          wearableSlots.Add(slot);
        else extraSlots.Add(slot);
      }
      // The slot panels start below the column area, whose height was computed above as the quota
      // height.
      float specialTop = -groupedHeight - 24.6f;
      // Armor takes 62% of the width left after the 10 gap; for example, a width of 610 gives 372
      // for armor and 228 for wearables.
      float armorWidth = (groupedWidth - 10f) * 0.62f;
      float wearableWidth = groupedWidth - 10f - armorWidth;
      // Both panels share the height of whichever needs more rows.
      float specialHeight = Mathf.Max(
          SlotRows(armorSlots.Count, 4),
          SlotRows(wearableSlots.Count, 2)) * mainCell + 48f;
      SlotPanel(gui, playerPanel, lookup, "Armor", "ARMOR", armorSlots,
          supplyOffset, specialTop, armorWidth, specialHeight, 4, mainCell);
      SlotPanel(gui, playerPanel, lookup, "Wearables", "WEARABLES", wearableSlots,
          supplyOffset + armorWidth + 10f, specialTop, wearableWidth, specialHeight, 2, mainCell);
      specialTop -= specialHeight + 24.6f;
      float potionPanelWidth = (groupedWidth - 10f) / 2f;
      // Potion cells shrink when five cells of mainCell would not fit in half the width minus
      // padding.
      float potionCell = Mathf.Min(mainCell, (potionPanelWidth - 24f) / 5f);
      float artifactHeight = Mathf.Max(
          SlotRows(potionSlots.Count, 5),
          SlotRows(ammoSlots.Count, 3)) * mainCell + 48f;
      SlotPanel(gui, playerPanel, lookup, "Potions", "POTIONS", potionSlots,
          supplyOffset, specialTop, potionPanelWidth, artifactHeight, 5, potionCell);
      SlotPanel(gui, playerPanel, lookup, "Ammo", "ARROWS", ammoSlots,
          supplyOffset + potionPanelWidth + 10f, specialTop, potionPanelWidth, artifactHeight,
          3, mainCell);
      specialTop -= artifactHeight + 24.6f;
      // Food takes 34% and extra slots 43% of the width after two 10 gaps; the offer panel takes
      // the rest.
      float consumableWidth = (groupedWidth - 20f) * 0.34f;
      float extraWidth = (groupedWidth - 20f) * 0.43f;
      float offerWidth = groupedWidth - 20f - consumableWidth - extraWidth;
      float lowerHeight = Mathf.Max(
          SlotRows(consumableSlots.Count, 3),
          SlotRows(extraSlots.Count, 4)) * mainCell + 48f;
      SlotPanel(gui, playerPanel, lookup, "Food", "FOOD", consumableSlots,
          supplyOffset, specialTop, consumableWidth, lowerHeight, 3, mainCell);
      SlotPanel(gui, playerPanel, lookup, "Extra", "EXTRA SLOTS", extraSlots,
          supplyOffset + consumableWidth + 10f, specialTop, extraWidth, lowerHeight, 4, mainCell);
      float offerX = supplyOffset + consumableWidth + extraWidth + 20f;
      Panel(gui, playerPanel, "Offer", "OFFER",
          new Vector2(offerX, specialTop), new Vector2(offerWidth, lowerHeight));
      // The offer slot is centered horizontally in its panel.
      if (offerSlot != null)
        PlaceExtra(lookup, offerSlot,
            new Vector2(offerX + (offerWidth - mainCell) / 2f, specialTop - 40f),
            mainCell, "");
      // Its element is then painted black, replacing the color that Put set.
      if (offerSlot != null && lookup.TryGetValue(Key(Get(offerSlot, "GridPosition")), out InventoryElement offer)) {
        Image offerImage = offer.GetComponent<Image>();
        if (offerImage) offerImage.color = Color.black;
      }
      // specialTop is negative, so this is the distance from the top to the bottom of the lowest
      // panel row.
      float bottom = -specialTop + lowerHeight;
      // The crafting view puts the supply order in a panel to the right, at native cell size, with
      // two rows for the 20 entries.
      if (craftingSupplies) {
        float panelLeft = groupedWidth + 20f + ItemInfoLayout.RightColumnShift;
        storageSupplyLeft = panelLeft;
        float craftingHeight = 2f * cell + 48f;
        Panel(gui, playerPanel, "CraftingSupplies", "SUPPLIES", new Vector2(panelLeft, 0),
            new Vector2(playerWidth, craftingHeight));
        for (int index = 0; index < supplyCells.Count; ++index) {
          int key = supplyCells[index];
          // Keys that are -1 or have no element are skipped but keep their index, leaving a blank
          // position.
          if (key < 0 || !lookup.ContainsKey(key)) continue;
          MainPositions.Add(key);
          Put(lookup[key], key, new Vector2(panelLeft + 12f + index % 10 * cell,
              -40f - index / 10 * cell), cell, index < 10 ? (index + 1).ToString() : "");
        }
        float suppliesRight = panelLeft + playerWidth;
        areaWidth = suppliesRight;
        // The player panel widens to reach the right edge of the supply panel.
        playerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, suppliesRight);
        bottom = Mathf.Max(bottom, craftingHeight);
      }
      if (playerPanel.rect.height != bottom)
        playerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, bottom);
      Anchor(parent, Vector2.zero, new Vector2(areaWidth, playerPanel.rect.height));
      Anchor(gridRoot, Vector2.zero, new Vector2(areaWidth, playerPanel.rect.height));
    }
    // Combined storage places the supply order in a right-hand Main panel at native cell size.
    if (combinedStorage) {
      float panelLeft = groupedWidth + 20f + ItemInfoLayout.RightColumnShift;
      storageSupplyLeft = panelLeft;
      // At least two rows; for example, 20 entries give 2 rows of cell plus 48 for the title and
      // padding.
      float suppliesHeight = Mathf.Max(2, Mathf.CeilToInt(supplyCells.Count / 10f)) * cell + 48f;
      Panel(gui, playerPanel, "Main", "SUPPLIES", new Vector2(panelLeft, 0),
          new Vector2(playerWidth, suppliesHeight));
      for (int index = 0; index < supplyCells.Count; ++index) {
        int key = supplyCells[index];
        if (key < 0 || !lookup.ContainsKey(key)) continue;
        MainPositions.Add(key);
        Put(lookup[key], key, new Vector2(panelLeft + 12f + index % 10 * cell,
            -40f - index / 10 * cell), cell,
            index < 10 ? (index + 1).ToString() : "");
      }
      float suppliesRight = panelLeft + playerWidth;
      StorageViewGeometry.Apply(gui, playerPanel, panelLeft, playerWidth, suppliesHeight);
      Anchor(parent, Vector2.zero, new Vector2(suppliesRight, playerPanel.rect.height));
      Anchor(gridRoot, Vector2.zero, new Vector2(suppliesRight, playerPanel.rect.height));
    }
    StorageCycleHints(gui, combinedStorage || craftingSupplies, craftingSupplies);
    // Elements of cells not placed in this pass are deactivated and unused panels hidden, so
    // switching views leaves nothing behind.
    foreach (KeyValuePair<int, InventoryElement> pair in lookup)
      if (!Visible.ContainsKey(pair.Key) && pair.Value.gameObject.activeSelf)
        pair.Value.gameObject.SetActive(false);
    foreach (KeyValuePair<string, RectTransform> pair in panels)
      if (!usedPanels.Contains(pair.Key) && pair.Value && pair.Value.gameObject.activeSelf)
        pair.Value.gameObject.SetActive(false);
    // If the selected cell was not placed, selection moves to the first key Visible yields, so it
    // never rests on a hidden element.
    if (Visible.Count > 0 && !Visible.ContainsKey(Key(Selected.GetValue(grid))))
      foreach (int key in Visible.Keys) { Selected.SetValue(grid, Pos(key)); break; }
  }

  /// <summary>
  /// Rows needed for count slots, never fewer than one; for example, 5 slots in 4 columns need 2.
  /// </summary>
  private static int SlotRows(int count, int columns) {
    return Mathf.Max(1, Mathf.CeilToInt(count / (float)columns));
  }

  /// <summary>
  /// Splits the panel width minus padding into equal columns and centers each slot, at most cell in
  /// size, in its column; rows step by cell. For example, a width of 372 with 4 columns gives 87
  /// per column.
  /// </summary>
  private static void SlotPanel(InventoryGui gui, RectTransform parent,
      Dictionary<int, InventoryElement> lookup, string id, string title,
      List<object> slots, float x, float y, float width, float height, int columns,
      float cell) {
    Panel(gui, parent, id, title, new Vector2(x, y), new Vector2(width, height));
    float labelWidth = (width - 24f) / columns;
    float slotSize = Mathf.Min(cell, labelWidth);
    for (int index = 0; index < slots.Count; ++index)
      PlaceExtra(lookup, slots[index], new Vector2(x + 12f + index % columns * labelWidth +
          (labelWidth - slotSize) / 2f, y - 40f - index / columns * cell), slotSize, "");
  }

  /// <summary>
  /// The local player's m_customData dictionary; when it is null, loading and saving do nothing.
  /// </summary>
  private static Dictionary<string, string> LayoutData() {
    return CustomData.GetValue(Player.m_localPlayer) as Dictionary<string, string>;
  }

  /// <summary>
  /// Appends the parsed keys to the list, so callers clear it first; entries that fail to parse are
  /// skipped.
  /// </summary>
  private static void LoadCells(List<int> cells, string view) {
    string text;
    Dictionary<string, string> data = LayoutData();
    if (data == null) return;
    // Migrate layouts saved under the older key prefix.
    if (!data.TryGetValue("ControllerForge.Layout." + view, out text)) {
      const string old = "ControllerWheels.Layout.";
      if (!data.TryGetValue(old + view, out text)) return;
      data["ControllerForge.Layout." + view] = text;
      data.Remove(old + view);
    }
    foreach (string value in text.Split(','))
      if (int.TryParse(value, out int key)) cells.Add(key);
  }

  /// <summary>
  /// Writes the order as comma-separated keys under ControllerForge.Layout.&lt;view&gt;; for
  /// example, [3, -1, 104] becomes 3,-1,104. The write is skipped when this view was saved before
  /// and the list equals the last saved copy.
  /// </summary>
  private static void SaveCells(List<int> cells, string view) {
    string current;
    if (savedLayouts.TryGetValue(view, out current)) {
      List<int> record = view == "Gear" ? savedGearCells : savedSupplyCells;
      bool changed = record.Count != cells.Count;
      if (!changed)
        for (int index = 0; index < cells.Count; ++index)
          if (record[index] != cells[index]) { changed = true; break; }
      if (!changed) return;
    }
    Dictionary<string, string> data = LayoutData();
    if (data == null) return;
    string text = string.Join(",", cells);
    data["ControllerForge.Layout." + view] = text;
    savedLayouts[view] = text;
    List<int> saved = view == "Gear" ? savedGearCells : savedSupplyCells;
    saved.Clear();
    saved.AddRange(cells);
  }

  // Preserve unfilled cells as -1 while refreshing item positions.
  internal static void UpdateCells(List<int> cells, List<int> occupied, List<int> empty) {
    // Keeps the order at exactly 20 entries. Example: cells [5, 7], occupied [7, 9] and empty [5].
    // Padding gives 20 entries and both keys stay. Then 9 takes index 2, the first -1, and 5 is
    // already present, so nothing more is added.
    HashSet<int> present = new HashSet<int>(occupied);
    HashSet<int> known = new HashSet<int>(occupied);
    known.UnionWith(empty);
    HashSet<int> retained = new HashSet<int>();
    while (cells.Count < 20) cells.Add(-1);
    for (int index = 0; index < cells.Count; ++index)
      if (!known.Contains(cells[index]) || !retained.Add(cells[index])) cells[index] = -1;
    foreach (int key in occupied) {
      if (retained.Contains(key)) continue;
      int cell = cells.IndexOf(-1);
      // With no -1 left, a new item replaces the first entry that is an empty cell. If all entries
      // hold items, the new item gets no entry.
      if (cell < 0)
        for (int index = 0; index < cells.Count; ++index)
          if (!present.Contains(cells[index])) { cell = index; break; }
      if (cell >= 0) { retained.Remove(cells[cell]); cells[cell] = key; retained.Add(key); }
    }
    while (cells.Count > 20) cells.RemoveAt(20);
    while (cells.Count < 20) cells.Add(-1);
    retained.Clear();
    foreach (int key in cells) if (key >= 0) retained.Add(key);
    // Leftover -1 entries take unlisted empty cells in grid order.
    foreach (int key in empty) {
      if (retained.Contains(key)) continue;
      int cell = cells.IndexOf(-1);
      if (cell < 0) break;
      cells[cell] = key;
      retained.Add(key);
    }
  }

  /// <summary>
  /// Places a slot's element when the grid has one for the slot's cell; slots without an element
  /// are skipped.
  /// </summary>
  private static void PlaceExtra(Dictionary<int, InventoryElement> lookup, object slot,
      Vector2 point, float space, string label) {
    int key = Key(Get(slot, "GridPosition"));
    InventoryElement element;
    if (lookup.TryGetValue(key, out element)) {
      Put(element, key, point, space, label);
      if (label == "OFFER") {
        Image image = element.GetComponent<Image>();
        if (image) image.color = Color.black;
      }
    }
  }

  private static bool CraftingSuppliesVisible() {
    return InventoryPanels.Crafting && Player.m_localPlayer &&
        Player.m_localPlayer.GetCurrentCraftingStation() != null;
  }

  // Custom slots use their own fit rules. Supply cells accept any non-gear
  // item; the weapon and gear columns accept only items of their column.
  internal static bool AllowsDrop(object pos, ItemDrop.ItemData item) {
    // Slot cells follow only their slot's active state and its fit rule.
    int key = Key(pos);
    object slot;
    if (SlotsByPosition.TryGetValue(key, out slot))
      return (bool)Get(slot, "IsActive") && ItemFits(slot, item);
    // Refuses non-slot cells not placed in this pass, null items, ammo and potions, since those
    // belong in slots.
    if (!MainPositions.Contains(key) || item == null || IsAmmo(item) || IsPotion(item)) return false;
    if (CombinedStorage || CraftingSuppliesVisible()) {
      if (supplyCells.Contains(key)) return !IsGear(item);
    }
    // Without a gear view, ordinary cells reject gear.
    if (!Gear && !CombinedStorage) return !IsGear(item);
    // Here the target is a column cell, and its index in gearCells picks the rule; keys outside
    // the order give -1 and are refused.
    if (!FitsMainGearBox(gearCells.IndexOf(key), item)) return false;
    // An occupied slot can swap, so its displaced item must also obey its own
    // column rather than accepting any item and leaving it in the wrong column.
    Inventory inventory = Player.m_localPlayer.GetInventory();
    ItemDrop.ItemData displaced = inventory.GetItemAt(key % 100, key / 100);
    // Only an item already in this inventory can swap. Example: moving a weapon from index 2 onto
    // a shield at index 9 is refused, because the shield cannot go to index 2.
    if (displaced != null && inventory.ContainsItem(item)) {
      int arrivingSource = gearCells.IndexOf(Key(ItemPosition.GetValue(item)));
      if (arrivingSource >= 0 && arrivingSource < 16 &&
          !FitsMainGearBox(arrivingSource, displaced)) return false;
    }
    return true;
  }

  /// <summary>
  /// Indexes 0-7 take wheel weapons and 8-15 any gear; -1, overflow indexes, ammo and potions are
  /// refused.
  /// </summary>
  internal static bool FitsMainGearBox(int index, ItemDrop.ItemData item) {
    if (index < 0 || index >= 16 || IsAmmo(item) || IsPotion(item)) return false;
    return index < 8 ? IsWheelWeapon(item) : IsGear(item);
  }

  /// <summary>
  /// Accepts both the plain OFFER id and the CustomControllerForge. form.
  /// </summary>
  internal static bool IsOfferPosition(object pos) {
    object slot;
    if (!SlotsByPosition.TryGetValue(Key(pos), out slot)) return false;
    string id = (string)Get(slot, "ID");
    return id == OfferID || id == "CustomControllerForge.Offer";
  }

  /// <summary>
  /// Reads the item from the slot for a slot cell, otherwise from the inventory at the key's cell.
  /// </summary>
  private static ItemDrop.ItemData ItemAtKey(Inventory inventory, int key) {
    object slot;
    if (SlotsByPosition.TryGetValue(key, out slot))
      return Get(slot, "Item") as ItemDrop.ItemData;
    return inventory == null ? null : inventory.GetItemAt(key % 100, key / 100);
  }

  /// <summary>
  /// Only placed keys can count. In split views, membership in supplyCells decides.
  /// </summary>
  private static bool SelectedIsSupply(int key) {
    if (!Visible.ContainsKey(key)) return false;
    if (CombinedStorage || CraftingSuppliesVisible()) return supplyCells.Contains(key);
    // Without a gear view the whole visible grid is supply area.
    return !Gear && MainPositions.Contains(key);
  }

  /// <summary>
  /// Whether a slot is the natural home for an item leaving OFFER; OFFER itself never is. Potions
  /// go to potion ids, ammo to ammo slots, food to food slots, each armor type to the slot of the
  /// same name, and utility and trinket items to any wearable id.
  /// </summary>
  private static bool PreferredExtraDestination(object slot, ItemDrop.ItemData item) {
    if (slot == null || item == null || item.m_shared == null) return false;
    string id = Get(slot, "ID") as string ?? "";
    if (id == OfferID || id == "CustomControllerForge.Offer") return false;
    if (IsPotion(item)) return id.StartsWith(PotionID, StringComparison.Ordinal);
    if (IsAmmo(item)) return (bool)Get(slot, "IsAmmoSlot");
    if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
        item.m_shared.m_food > 0f) return (bool)Get(slot, "IsFoodSlot");
    switch (item.m_shared.m_itemType) {
      case ItemDrop.ItemData.ItemType.Helmet: return id == "Helmet";
      case ItemDrop.ItemData.ItemType.Chest: return id == "Chest";
      case ItemDrop.ItemData.ItemType.Legs: return id == "Legs";
      case ItemDrop.ItemData.ItemType.Shoulder: return id == "Shoulder";
      case ItemDrop.ItemData.ItemType.Utility:
      case ItemDrop.ItemData.ItemType.Trinket:
        return id == "Utility" || id == "Trinket" || id.StartsWith("ExtraUtility",
            StringComparison.Ordinal);
      default: return false;
    }
  }

  // Gear, ammo and potions prefer the gear cells, other items the supply cells;
  // otherwise the first free regular cell is used.
  private static int FindRegularDestination(Inventory inventory, ItemDrop.ItemData item) {
    // Returns a free cell key or -1; cells used by slots never qualify. Preferred cells are tried
    // in list order before the plain grid scan.
    if (inventory == null) return -1;
    HashSet<int> occupied = new HashSet<int>();
    foreach (object slot in (IList)Call("GetSlots"))
      occupied.Add(Key(Get(slot, "GridPosition")));
    List<int> preferred = IsGear(item) || IsAmmo(item) || IsPotion(item) ? gearCells : supplyCells;
    foreach (int key in preferred)
      if (key >= 0 && !occupied.Contains(key) &&
          inventory.GetItemAt(key % 100, key / 100) == null) return key;
    for (int row = 0; row < RegularRows; ++row)
      for (int col = 0; col < inventory.GetWidth(); ++col) {
        int key = row * 100 + col;
        if (!occupied.Contains(key) && inventory.GetItemAt(col, row) == null) return key;
      }
    return -1;
  }

  /// <summary>
  /// Captures m_cheated only the first time for each item, so repeated attempts keep the value from
  /// before the first one.
  /// </summary>
  private static void RememberOfferCheatState(ItemDrop.ItemData item) {
    if (item == null || ItemCheat == null || offerOriginalCheatState.ContainsKey(item)) return;
    offerOriginalCheatState[item] = (bool)ItemCheat.GetValue(item);
  }
  // Puts back the captured state; it is forgotten only when requested.
  private static void RestoreOfferCheatState(ItemDrop.ItemData item, bool forget) {
    if (item == null || ItemCheat == null) return;
    bool cheated;
    // Items with no captured value keep their current flag.
    if (!offerOriginalCheatState.TryGetValue(item, out cheated)) return;
    ItemCheat.SetValue(item, cheated);
    if (forget) offerOriginalCheatState.Remove(item);
  }

  /// <summary>
  /// Moves the item at a slot or grid cell into OFFER when that slot is active, free and allows the
  /// item. The item's m_cheated flag is captured first so ReturnOffering can restore it.
  /// </summary>
  private static bool MoveSelectedToOffer(InventoryGrid grid, int key) {
    ItemDrop.ItemData item = ItemAtKey(grid == null ? null : grid.GetInventory(), key);
    if (item == null) return false;
    object offerSlot = Call("FindSlot", OfferID);
    if (offerSlot == null || !(bool)Get(offerSlot, "IsActive") ||
        !(bool)Get(offerSlot, "IsFree") || !OfferSlot.Allowed(item) || MoveToSlot == null)
      return false;
    bool moved = false;
    RememberOfferCheatState(item);
    ++ManualOfferPlacement;
    // ManualOfferPlacement is raised only around this move, so FitsOffer lets the item in; the
    // finally block lowers it even if the move throws.
    try { if (ItemFits(offerSlot, item)) moved = (bool)MoveToSlot.Invoke(null, new[] { item, offerSlot }); }
    finally { --ManualOfferPlacement; }
    if (moved) Log("[Offer Shortcut] moved " + item.m_shared.m_name +
        " x" + item.m_stack + " to OFFER");
    else offerOriginalCheatState.Remove(item);
    return moved;
  }

  /// <summary>
  /// Sends the offering back out of OFFER; it returns false, leaving the item in OFFER, when there
  /// is no inventory, no offering or no free place.
  /// </summary>
  private static bool ReturnOffering(InventoryGrid grid) {
    Inventory inventory = grid == null ? null : grid.GetInventory();
    ItemDrop.ItemData item = Offering;
    if (inventory == null || item == null) return false;
    // Prefer the item's dedicated slot; otherwise use a free regular cell.
    if (MoveToSlot != null)
      foreach (object slot in (IList)Call("GetSlots"))
        if (PreferredExtraDestination(slot, item) && (bool)Get(slot, "IsActive") &&
            (bool)Get(slot, "IsFree") && ItemFits(slot, item)) {
          // The captured flag is restored before the move but forgotten only after success; if the
          // move fails, the record stays for the next try.
          RestoreOfferCheatState(item, false);
          if ((bool)MoveToSlot.Invoke(null, new[] { item, slot })) {
            RestoreOfferCheatState(item, true);
            Log("[Offer Shortcut] returned " + item.m_shared.m_name +
                " x" + item.m_stack + " from OFFER");
            return true;
          }
        }
    // With no fitting slot, the item moves to a free regular cell by rewriting its grid position
    // and calling Changed.
    int index = FindRegularDestination(inventory, item);
    if (index < 0) return false;
    RestoreOfferCheatState(item, false);
    ItemPosition.SetValue(item, Pos(index));
    InventoryChanged.Invoke(inventory, new object[] { true, true });
    RestoreOfferCheatState(item, true);
    Log("[Offer Shortcut] returned " + item.m_shared.m_name + " x" + item.m_stack +
        " from OFFER");
    return true;
  }

  /// <summary>
  /// On the OFFER cell the shortcut returns the offering; on any other placed cell it offers that
  /// cell's item. Both cases report the input as handled even when the move fails.
  /// </summary>
  private static bool HandleOfferShortcut(InventoryGrid grid) {
    if (!IsPlayerGrid(grid) || Visible.Count == 0) return false;
    int key = Key(Selected.GetValue(grid));
    if (IsOfferPosition(Pos(key))) { ReturnOffering(grid); return true; }
    if (Visible.ContainsKey(key)) { MoveSelectedToOffer(grid, key); return true; }
    return false;
  }

  // Either keyboard Control key, or the gamepad crouch button.
  internal static void UpdateOfferShortcut(InventoryGrid grid) {
    // Runs only for the player grid while its UI group is active and neither the console nor touch
    // input is active.
    if (!IsPlayerGrid(grid)) return;
    object group = GridGroup.GetValue(grid);
    if (group == null || !(bool)Get(group, "IsActive")) return;
    if (ConsoleVisible() || TouchActive()) return;
    bool pressed = false;
    // Any exception while reading the keys leaves pressed false, and the gamepad check still runs.
    try { pressed = UnityInput.Current.GetKeyDown("left ctrl") ||
        UnityInput.Current.GetKeyDown("right ctrl"); } catch { }
    if (!pressed && GamepadActive()) pressed = Down("JoyCrouch");
    if (pressed) HandleOfferShortcut(grid);
  }

  private static bool SplitPlayerAreasVisible() {
    return CombinedStorage || CraftingSuppliesVisible();
  }

  /// <summary>
  /// Whether the selected cell lies in the requested area, judged by its placed x against
  /// storageSupplyLeft. It is false outside split views, before the boundary is set, or when the
  /// selection is not placed.
  /// </summary>
  internal static bool StorageAreaSelected(bool supplies) {
    if (!SplitPlayerAreasVisible() || float.IsPositiveInfinity(storageSupplyLeft)) return false;
    InventoryGui gui = InventoryGui.instance;
    InventoryGrid grid = gui ? PlayerGrid.GetValue(gui) as InventoryGrid : null;
    if (!grid) return false;
    if (!Visible.TryGetValue(Key(Selected.GetValue(grid)), out Vector2 position)) return false;
    return supplies ? position.x >= storageSupplyLeft : position.x < storageSupplyLeft;
  }

  /// <summary>
  /// Moves the selection to a cell of the requested area and selects that cell's element; it does
  /// nothing outside split views or when the area has no placed cells.
  /// </summary>
  internal static void FocusStorageArea(bool supplies) {
    if (!SplitPlayerAreasVisible() || float.IsPositiveInfinity(storageSupplyLeft)) return;
    InventoryGui gui = InventoryGui.instance;
    InventoryGrid grid = gui ? PlayerGrid.GetValue(gui) as InventoryGrid : null;
    if (!grid || Visible.Count == 0) return;
    // Choose that area's topmost, then leftmost cell so repeated bumper
    // presses are deterministic.
    int selected = -1;
    Vector2 point = Vector2.zero;
    foreach (KeyValuePair<int, Vector2> pair in Visible) {
      // The comparison binds before !=, so a cell is skipped when (x left of the boundary) differs
      // from !supplies. Supplies thus keeps x at or past the boundary, and the other area keeps x
      // before it.
      if (pair.Value.x < storageSupplyLeft != !supplies) continue;
      // A higher cell has larger y, since y grows negative downward. Rows within 0.5 count as
      // equal, and then the smaller x wins.
      if (selected < 0 || pair.Value.y > point.y + .5f ||
          (Mathf.Abs(pair.Value.y - point.y) <= .5f && pair.Value.x < point.x)) {
        selected = pair.Key; point = pair.Value;
      }
    }
    if (selected < 0) return;
    Selected.SetValue(grid, Pos(selected));
    IList all = Elements.GetValue(grid) as IList;
    if (all == null) return;
    foreach (InventoryElement element in all)
      if (Key(ElementPosition.GetValue(element, null)) == selected) {
        Selectable selectable = element.GetComponent<Selectable>();
        if (selectable) selectable.Select();
        break;
      }
  }

  /// <summary>
  /// Gamepad-only movement over the placed cells, active only while the grid's UI group is active
  /// and neither the console nor touch input is active.
  /// </summary>
  internal static void Navigate(InventoryGrid grid) {
    if (!IsPlayerGrid(grid) || Visible.Count == 0) return;
    object group = GridGroup.GetValue(grid);
    if (group == null || !(bool)Get(group, "IsActive")) return;
    if (ConsoleVisible() || TouchActive()) return;
    if (!GamepadActive()) return;
    // Right wins over left and down over up when both read as pressed. dy is +1 for up because
    // placed points grow more negative downward.
    int dx = Down("JoyDPadRight") || Down("JoyLStickRight") ? 1 :
        Down("JoyDPadLeft") || Down("JoyLStickLeft") ? -1 : 0;
    int dy = Down("JoyDPadDown") || Down("JoyLStickDown") ? -1 :
        Down("JoyDPadUp") || Down("JoyLStickUp") ? 1 : 0;
    int current = Key(Selected.GetValue(grid));
    // With no input and a placed selection there is nothing to do. A hidden selection falls
    // through, and NextSlot snaps it to a placed cell.
    if (dx == 0 && dy == 0 && Visible.ContainsKey(current)) return;
    // In the split view, navigate within the selected area only; never cross
    // between the two areas.
    int selected;
    if (SplitPlayerAreasVisible() && !float.IsPositiveInfinity(storageSupplyLeft)) {
      // In a split view, a selection that is not placed is left unchanged.
      if (!Visible.TryGetValue(current, out Vector2 origin)) selected = current;
      else {
        bool supplies = origin.x >= storageSupplyLeft;
        Dictionary<int, Vector2> local = new Dictionary<int, Vector2>();
        foreach (KeyValuePair<int, Vector2> pair in Visible)
          if (pair.Value.x >= storageSupplyLeft == supplies) local[pair.Key] = pair.Value;
        selected = NextSlot(local, current, dx, dy);
      }
    } else {
      selected = NextSlot(Visible, current, dx, dy);
    }
    Selected.SetValue(grid, Pos(selected));
    IList all = Elements.GetValue(grid) as IList;
    if (selected != current && all != null)
      foreach (InventoryElement element in all)
        if (Key(ElementPosition.GetValue(element, null)) == selected) {
          Selectable selectable = element.GetComponent<Selectable>();
          if (!selectable) break;
          selectable.Select();
          break;
        }
  }

  /// <summary>
  /// Picks the nearest placed cell in the pressed direction. An unknown current key is replaced by
  /// the first entry, and with no direction that entry is returned. If no cell qualifies, current
  /// is returned.
  /// </summary>
  internal static int NextSlot(IDictionary<int, Vector2> positions, int current,
      int dx, int dy) {
    if (!positions.TryGetValue(current, out Vector2 origin)) {
      foreach (KeyValuePair<int, Vector2> pair in positions) {
        current = pair.Key; origin = pair.Value; break;
      }
    }
    if (dx == 0 && dy == 0) return current;
    float bestAhead = float.MaxValue, bestSide = float.MaxValue; int best = current;
    foreach (KeyValuePair<int, Vector2> pair in positions) {
      float dxo = pair.Value.x - origin.x, dyo = pair.Value.y - origin.y;
      float ahead = dx != 0 ? dxo * dx : dyo * dy;
      // Candidates must be at least 1 unit ahead. Horizontal moves also stay within 1 unit of the
      // same row, while vertical moves accept any column.
      if (ahead < 1f) continue;
      float side = dx != 0 ? Math.Abs(dyo) : Math.Abs(dxo);
      if (dx != 0 && side > 1f) continue;
      // The smallest distance ahead wins, and distances within 1 unit are decided by the smaller
      // sideways offset. Example: moving down from (12, -40) with cells at (12, -100), (80, -100)
      // and (12, -160), the first two are 60 ahead and side 0 beats 68, so (12, -100) wins.
      if (ahead < bestAhead - 1f || (Math.Abs(ahead - bestAhead) <= 1f && side < bestSide)) {
        bestAhead = ahead; bestSide = side; best = pair.Key;
      }
    }
    return best;
  }
}
