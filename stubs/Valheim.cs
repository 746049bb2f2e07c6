// Stand-in for the game Valheim (its global-namespace types): plain game behaviour that Controller Forge patches
// or that a job needs, written the obvious way. It is not Valheim. Input comes from the stand-in's input device
// through ZInput; the UI is built by GameScene (ValheimScene.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

// The game's button names over the stand-in's physical inputs (README lists the table).
public static class ZInput
{
    private static readonly Dictionary<string, string[]> Buttons = new Dictionary<string, string[]>
    {
        { "JoyButtonA", new[] { "A" } }, { "JoyUse", new[] { "A" } }, { "JoyButtonB", new[] { "B" } },
        { "JoyButtonX", new[] { "X" } }, { "JoyBuildMenu", new[] { "X" } }, { "JoyButtonY", new[] { "Y" } },
        { "JoyTabLeft", new[] { "LB" } }, { "JoyBlock", new[] { "LB" } },
        { "JoyTabRight", new[] { "RB" } }, { "JoyAttack", new[] { "RB" } }, { "JoyRemove", new[] { "RB" } },
        { "JoyMap", new[] { "View" } }, { "JoyMenu", new[] { "Start" } },
        { "JoyLStick", new[] { "LS" } }, { "JoyCrouch", new[] { "LS" } }, { "JoyHide", new[] { "RS" } },
        { "JoyRadial", new[] { "LT" } }, { "JoySecondaryAttack", new[] { "RT" } },
        { "JoyDPadUp", new[] { "DPadUp" } }, { "JoyHotbarUse", new[] { "DPadUp" } }, { "JoyDPadDown", new[] { "DPadDown" } },
        { "JoyDPadLeft", new[] { "DPadLeft" } }, { "JoyHotbarLeft", new[] { "DPadLeft" } },
        { "JoyDPadRight", new[] { "DPadRight" } }, { "JoyHotbarRight", new[] { "DPadRight" } },
        { "JoyLStickUp", new[] { "LStickUp" } }, { "JoyLStickDown", new[] { "LStickDown" } },
        { "JoyLStickLeft", new[] { "LStickLeft" } }, { "JoyLStickRight", new[] { "LStickRight" } },
        { "Inventory", new[] { "tab" } },
    };

    private static string[] Inputs(string name) { return Buttons.TryGetValue(name, out string[] inputs) ? inputs : new string[0]; }
    public static bool GetButton(string name) { return Inputs(name).Any(Engine.Held); }
    public static bool GetButtonDown(string name) { return Inputs(name).Any(Engine.Down); }
    public static bool GetButtonUp(string name) { return Inputs(name).Any(Engine.Up); }
    public static float GetButtonLastPressedTimer(string name) { return Inputs(name).Select(Engine.SincePressed).DefaultIfEmpty(999f).Min(); }
    public static Vector2 GetJoyLeftStick()
    {
        return new Vector2((Engine.Held("LStickRight") ? 1 : 0) - (Engine.Held("LStickLeft") ? 1 : 0),
            (Engine.Held("LStickUp") ? 1 : 0) - (Engine.Held("LStickDown") ? 1 : 0));
    }
    public static bool IsExclusiveGamepadActive() { return Engine.GamepadUsedLast; }
    /// <summary>
    /// Always false in this stub; the game reports whether touch input is in use.
    /// </summary>
    public static bool IsTouchActive() { return false; }
}

public class Console : MonoBehaviour
{
    public static Console instance;
    public bool m_visible;
    public static bool IsVisible() { return instance && instance.m_visible; }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public bool m_visible;
    public static bool IsVisible() { return instance && instance.m_visible; }
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_visible;
    private void Awake() { instance = this; }
    public static bool IsVisible() { return instance && instance.m_visible; }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public bool m_paused;
    private void Awake() { instance = this; }
    public static bool IsPaused() { return instance && instance.m_paused; }
}

public class Localization
{
    private readonly Dictionary<string, string> words = new Dictionary<string, string>
    {
        { "msg_consumed", "Consumed" }, { "msg_added", "Added" }, { "msg_dropped", "Dropped" }, { "msg_noroom", "No room" },
        { "msg_crafted", "Crafted" }, { "msg_missingrequirement", "Missing requirements" }, { "item_durability", "Durability" },
        { "item_stack", "Stack" }, { "item_weight", "Weight" },
    };
    public static Localization instance { get; } = new Localization();
    public void AddWord(string key, string text) { words[key] = text; }
    public string Localize(string text)
    {
        return Regex.Replace(text ?? "", @"\$(\w+)", match => words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Value);
    }
}

public class StatusEffect : ScriptableObject { public string m_name = ""; }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands, Trophy,
            TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket, Ammo,
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public int m_maxStackSize = 1;
            public float m_food;
            public StatusEffect m_consumeStatusEffect;
            public PieceTable m_buildPieces;
            public bool m_questItem;
            public string m_ammoType = "";
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public bool m_cheated;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        /// <summary>
        /// Always the first icon in this stub; the game picks the icon by the item's variant.
        /// </summary>
        public Sprite GetIcon() { return m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null; }

        public string GetTooltip(int stackOverride = -1)
        {
            var text = new StringBuilder(m_shared.m_description).Append('\n');
            if (m_shared.m_useDurability)
                text.Append("\n$item_durability: <color=orange>" + (int)m_durability + "/" + (int)m_shared.m_maxDurability + "</color>");
            if (m_shared.m_maxStackSize > 1)
                text.Append("\n$item_stack: <color=orange>" + (stackOverride < 0 ? m_stack : stackOverride) + "/" + m_shared.m_maxStackSize + "</color>");
            text.Append("\n$item_weight: <color=orange>" + m_shared.m_weight + "</color>");
            return text.ToString();
        }
    }
}

public class Inventory
{
    public string m_name;
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, int width, int height) { m_name = name; m_width = width; m_height = height; }

    public int GetWidth() { return m_width; }
    public int GetHeight() { return m_height; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder()
    {
        return m_inventory.OrderBy(item => item.m_gridPos.y).ThenBy(item => item.m_gridPos.x).ToList();
    }
    public bool ContainsItem(ItemDrop.ItemData item) { return m_inventory.Contains(item); }
    public ItemDrop.ItemData GetItemAt(int x, int y) { return m_inventory.FirstOrDefault(item => item.m_gridPos.x == x && item.m_gridPos.y == y); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots() { return m_width * m_height - m_inventory.Count; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    private IEnumerable<ItemDrop.ItemData> Stacks(ItemDrop.ItemData item)
    {
        return m_inventory.Where(other => other != item && other.m_shared.m_name == item.m_shared.m_name &&
            other.m_quality == item.m_quality && other.m_stack < other.m_shared.m_maxStackSize);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int space = Stacks(item).Sum(other => other.m_shared.m_maxStackSize - other.m_stack);
        return space + GetEmptySlots() * item.m_shared.m_maxStackSize >= stack;
    }

    // Stacks onto existing stacks first, then takes the first free cell.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item, item.m_stack)) return false;
        foreach (ItemDrop.ItemData other in Stacks(item).ToList())
        {
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) { Changed(true, true); return true; }
        }
        Vector2i cell = FindEmptySlot(false);
        if (cell.x < 0) { Changed(true, true); return false; }
        item.m_gridPos = cell;
        m_inventory.Add(item);
        Changed(true, true);
        return true;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed(true, true);
    }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item, int x, int y)
    {
        from.m_inventory.Remove(item);
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        from.Changed(true, true);
        Changed(true, true);
        return true;
    }

    // The game recounts weight and tells its listeners here; the stand-in has neither.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed(bool updateWeight, bool callListeners) { }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A build piece: its build-menu list (category), tag and favourite mark.
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_category = "";
    public string m_tag = "";
    public bool m_favorite;
}

public class CraftingStation : MonoBehaviour { public string m_name = ""; }

public class Recipe : ScriptableObject
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount = 1; }
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public Inventory m_inventory = new Inventory("Chest", 5, 2);
    public Inventory GetInventory() { return m_inventory; }
}

public class OfferingBowl : MonoBehaviour { public ItemDrop m_bossItem; }

public class ItemStand : MonoBehaviour
{
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    public bool CanAttach(ItemDrop.ItemData item)
    {
        return item.m_dropPrefab && item.m_dropPrefab.transform.Find("attach") && m_supportedTypes.Contains(item.m_shared.m_itemType);
    }
}

public class ArmorStand : MonoBehaviour
{
    public class ArmorStandSlot { public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>(); }
    public List<ArmorStandSlot> m_slots = new List<ArmorStandSlot>();
    public bool CanAttach(ArmorStandSlot slot, ItemDrop.ItemData item) { return slot.m_supportedTypes.Contains(item.m_shared.m_itemType); }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop { public GameObject m_prefab; }
    public List<Drop> m_drops = new List<Drop>();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private void Awake() { instance = this; }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() { instance = this; }
    public GameObject GetItemPrefab(string name) { return m_items.FirstOrDefault(item => item.name == name); }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
    public bool m_boss;
    /// <summary>
    /// Always false in this stub, unlike the game, where it reports whether the character has died.
    /// </summary>
    public bool IsDead() { return false; }
    /// <summary>
    /// Always false in this stub, unlike the game, where it reflects whether an attack is in
    /// progress.
    /// </summary>
    public bool InAttack() { return false; }
    /// <summary>
    /// Always false in this stub, unlike the game, where it reflects whether a dodge is in
    /// progress.
    /// </summary>
    public bool InDodge() { return false; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem, m_hiddenRightItem, m_hiddenLeftItem;
    public readonly List<string> m_messages = new List<string>();

    public Inventory GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetAmmoItem() { return m_ammoItem; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public ItemDrop.ItemData GetLeftItem() { return m_leftItem; }
    public void Message(string text) { m_messages.Add(Localization.instance.Localize(text)); }
    public void RemoveEquipAction(ItemDrop.ItemData item) { } // equip actions are instant here

    // Two-handed weapons and the bow take both hands.
    private static bool TwoHanded(ItemDrop.ItemData item)
    {
        var type = item?.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft ||
            type == ItemDrop.ItemData.ItemType.Attach_Atgeir || type == ItemDrop.ItemData.ItemType.Bow;
    }

    // Equipment goes to the hand or slot its type says; the item it replaces is unequipped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.ContainsItem(item)) return false;
        if (item.m_equipped) return true;
        // Only hand items and ammo are equipped in this stub. Helmets, chest, legs, shoulder,
        // utility and other armour types reach the default case and return false, while the game
        // equips them into their own slots. The triggerEquipEffects argument is also ignored.
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (TwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (TwoHanded(m_rightItem) || TwoHanded(item)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Ammo:
                UnequipItem(m_ammoItem, false);
                m_ammoItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        if (item == m_rightItem) m_hiddenRightItem = m_hiddenLeftItem = null;
        if (item.m_shared.m_buildPieces && this is Player player) player.SetPlaceMode(item.m_shared.m_buildPieces);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item)
        {
            m_rightItem = null;
            if (item.m_shared.m_buildPieces && this is Player player) player.SetPlaceMode(null);
        }
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    // Puts the hand items away; returns whether there were any.
    public bool HideHandItems(bool onlyRightHand, bool duringSpawn)
    {
        if (m_rightItem == null && (onlyRightHand || m_leftItem == null)) return false;
        m_hiddenRightItem = m_rightItem;
        m_hiddenLeftItem = onlyRightHand ? null : m_leftItem;
        UnequipItem(m_rightItem, false);
        if (!onlyRightHand) UnequipItem(m_leftItem, false);
        return true;
    }

    public void ShowHandItems(bool onlyRightHand, bool duringSpawn)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = m_hiddenLeftItem = null;
        if (right != null) EquipItem(right, false);
        if (left != null && !onlyRightHand) EquipItem(left, false);
    }

    public bool Pickup(GameObject prefab)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        if (!m_inventory.CanAddItem(item) || !m_inventory.AddItem(item))
        {
            Message("$msg_noroom");
            return false;
        }
        Message("$msg_added " + item.m_shared.m_name);
        return true;
    }

    /// <summary>
    /// Only removes the amount from the inventory and posts a message; the game also spawns the
    /// dropped item into the world.
    /// </summary>
    public void DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item.m_equipped) UnequipItem(item, false);
        inventory.RemoveItem(item, amount);
        Message("$msg_dropped " + item.m_shared.m_name);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private int m_manualSnapPoint = -1;
    private GameObject m_placementGhost;
    private float m_removePressedTime = -9999f;
    private PieceTable m_buildPieces;
    private CraftingStation m_currentStation;
    private float m_radialHeld;
    private bool m_radialOpened;
    public int m_removedPieces;
    public bool m_attackInput, m_blockInput, m_crouchInput, m_lookInput;

    public CraftingStation GetCurrentCraftingStation() { return m_currentStation; }
    public void SetCraftingStation(CraftingStation station) { m_currentStation = station; }
    public bool InPlaceMode() { return m_buildPieces != null; }
    public int GetManualSnapPoint() { return m_manualSnapPoint; }
    public Dictionary<string, string> GetCustomData() { return m_customData; }

    /// <summary>
    /// The secondaryAttack and dodge arguments are dropped here, while the game acts on both.
    /// </summary>
    public void SetControls(bool attack, bool secondaryAttack, bool block, bool crouch, bool dodge)
    {
        m_attackInput = attack;
        m_blockInput = block;
        m_crouchInput = crouch;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer) return;
        HandleRadialInput();
        if (InPlaceMode() && !InventoryGui.IsVisible() && !Hud.IsPieceSelectionVisible())
        {
            UpdatePlacement();
            UpdatePlacementGhost();
        }
        // A short tap of the hide button puts the hand items away, or takes them out again.
        if (ZInput.GetButtonUp("JoyHide") && ZInput.GetButtonLastPressedTimer("JoyHide") < 0.33f && !Hud.InRadial() &&
            !InPlaceMode() && !InventoryGui.IsVisible())
        {
            if (m_rightItem != null || m_leftItem != null) HideHandItems(false, true);
            else ShowHandItems(false, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRadialInput()
    {
        Hud hud = Hud.instance;
        if (!ZInput.GetButton("JoyRadial")) { m_radialHeld = 0f; m_radialOpened = false; return; }
        if (!hud || m_radialOpened || InventoryGui.IsVisible() || Hud.InRadial() || Hud.IsPieceSelectionVisible()) return;
        m_radialHeld += Time.deltaTime;
        if (m_radialHeld < 0.33f) return;
        m_radialOpened = true;
        hud.m_radialMenu.Open(hud.m_radialConfig, null);
    }

    // A press and release of the remove button within a second removes the piece under the ghost.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacement()
    {
        if (ZInput.GetButtonDown("JoyRemove")) m_removePressedTime = Time.time;
        if (ZInput.GetButtonUp("JoyRemove") && Time.time - m_removePressedTime < 1f)
        {
            m_removedPieces++;
            m_removePressedTime = -9999f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost()
    {
        if (!m_placementGhost) return;
        if (ZInput.GetButtonUp("JoyLStick")) m_manualSnapPoint++;
    }

    internal void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        m_manualSnapPoint = -1;
        if (m_placementGhost) Destroy(m_placementGhost);
        m_placementGhost = buildPieces ? new GameObject("PlacementGhost") : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) UseItem(m_inventory, item, false);
    }

    // Consumables are eaten or drunk; equipment is equipped, or unequipped when it already is.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            inventory.RemoveItem(item, 1);
            Message("$msg_consumed " + item.m_shared.m_name);
        }
        else if (item.m_equipped) UnequipItem(item);
        else EquipItem(item);
    }
}

public class PlayerController : MonoBehaviour
{
    public Player m_character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        Player player = m_character;
        if (!player || player != Player.m_localPlayer) return;
        player.m_lookInput = TakeInput(true);
        bool crouch = ZInput.GetButton("JoyCrouch");
        bool attack = ZInput.GetButton("JoyAttack") || ZInput.GetButtonDown("JoyAttack");
        bool secondary = ZInput.GetButton("JoySecondaryAttack");
        bool block = ZInput.GetButton("JoyBlock") || ZInput.GetButtonDown("JoyBlock");
        // JoyDodge has no entry in the ZInput button table, so GetButtonDown returns false for it
        // and dodge is always false in this stub.
        bool dodge = ZInput.GetButtonDown("JoyDodge");
        player.SetControls(attack, secondary, block, crouch, dodge);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput(bool look)
    {
        return !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() && !InventoryGui.IsVisible() &&
            !Hud.InRadial() && !Hud.IsPieceSelectionVisible() && !Minimap.IsOpen();
    }
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public bool m_largeMap;
    private void Awake() { instance = this; }
    public static bool IsOpen() { return instance && instance.m_largeMap; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (ZInput.GetButtonDown("JoyMap") && !InventoryGui.IsVisible()) m_largeMap = !m_largeMap;
    }
}

public class HotkeyBar : MonoBehaviour
{
    public int m_selected;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Hud.InRadial() && !Hud.IsPieceSelectionVisible())
        {
            if (ZInput.GetButtonDown("JoyHotbarLeft")) m_selected = Math.Max(0, m_selected - 1);
            if (ZInput.GetButtonDown("JoyHotbarRight")) m_selected = Math.Min(7, m_selected + 1);
            if (ZInput.GetButtonDown("JoyHotbarUse")) player.UseHotbarItem(m_selected + 1);
        }
        UpdateIcons(player);
    }

    // The stand-in draws no hotbar icons.
    private void UpdateIcons(Player player) { }
}

public class UIGroupHandler : MonoBehaviour
{
    public GameObject m_enableWhenActiveAndGamepad;
    public bool IsActive { get; private set; }
    public void SetActive(bool active)
    {
        IsActive = active;
        if (m_enableWhenActiveAndGamepad) m_enableWhenActiveAndGamepad.SetActive(active && ZInput.IsExclusiveGamepadActive());
    }
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
}

public class InventoryElement : MonoBehaviour
{
    public Vector2i Position { get; set; }
    public Image m_icon;
    public TMP_Text m_amount;
    public Image m_equiped;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    public UIGroupHandler m_uiGroup;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    private Inventory m_inventory;
    private int m_width = -1, m_height = -1;
    private List<InventoryElement> m_elements = new List<InventoryElement>();
    private Vector2i m_selected;

    public Inventory GetInventory() { return m_inventory; }
    public Vector2i GetSelection() { return m_selected; }

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    // One element per cell, rebuilt when the inventory's size changes; the first row shows hotbar numbers.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory.GetWidth() != m_width || m_inventory.GetHeight() != m_height)
        {
            foreach (InventoryElement element in m_elements) Destroy(element.gameObject);
            m_elements.Clear();
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            for (int y = 0; y < m_height; y++)
                for (int x = 0; x < m_width; x++)
                {
                    InventoryElement element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                    RectTransform rect = (RectTransform)element.transform;
                    rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
                    rect.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                    element.Position = new Vector2i(x, y);
                    m_elements.Add(element);
                }
        }
        foreach (InventoryElement element in m_elements)
        {
            ItemDrop.ItemData item = m_inventory.GetItemAt(element.Position.x, element.Position.y);
            element.m_icon.enabled = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            element.m_equiped.enabled = item != null && item.m_equipped;
            Transform binding = element.transform.Find("binding");
            binding.GetComponent<TMP_Text>().text = element.Position.y == 0 ? (element.Position.x + 1).ToString() : "";
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (!m_uiGroup || !m_uiGroup.IsActive || m_inventory == null) return;
        if (ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) m_selected.x = Math.Max(0, m_selected.x - 1);
        if (ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) m_selected.x = Math.Min(m_width - 1, m_selected.x + 1);
        if (ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) m_selected.y = Math.Max(0, m_selected.y - 1);
        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown")) m_selected.y = Math.Min(m_height - 1, m_selected.y + 1);
        if (ZInput.GetButtonDown("JoyButtonA"))
            m_onSelected?.Invoke(this, m_inventory.GetItemAt(m_selected.x, m_selected.y), m_selected, Modifier.Select);
    }

    // Moves the item onto the cell: onto an empty cell, or swapping with another item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData other = m_inventory.GetItemAt(pos.x, pos.y);
        if (other == item) return true;
        if (other != null)
        {
            Vector2i from = item.m_gridPos;
            m_inventory.m_inventory.Remove(other);
            m_inventory.MoveItemToThis(fromInventory, item, pos.x, pos.y);
            other.m_gridPos = from;
            fromInventory.m_inventory.Add(other);
            fromInventory.Changed(true, true);
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, pos.x, pos.y);
    }
}

public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe) { Recipe = recipe; }
    public Recipe Recipe { get; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Animator m_animator;
    public RectTransform m_player, m_container, m_crafting, m_info, m_invRect, m_recipeListRoot, m_craftProgressPanel;
    public InventoryGrid m_playerGrid, m_containerGrid;
    public TMP_Text m_playerName, m_recipeName, m_recipeDecription, m_minStationLevelText;
    public Image m_recipeIcon, m_minStationLevelIcon;
    public Button m_craftButton, m_craftCancelButton, m_variantButton;
    public GameObject m_recipeElementPrefab;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public UIGroupHandler[] m_uiGroups = new UIGroupHandler[0];
    public float m_recipeListSpace = 30f;
    public float m_craftDuration = 0.5f;
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    private RecipeDataPair m_selectedRecipe;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount;
    private GameObject m_dragGo;
    private int m_activeGroup = 1;
    private float m_craftTimer = -1f;
    private bool m_inUpgradeTab;

    private void Awake() { instance = this; }

    public static bool IsVisible() { return instance && instance.m_animator.GetBool("visible"); }
    public bool IsContainerOpen() { return m_currentContainer != null; }
    public bool InUpradeTab() { return m_inUpgradeTab; }
    public ItemDrop.ItemData GetDragItem() { return m_dragItem; }
    public int GetActiveGroup() { return m_activeGroup; }
    public List<RecipeDataPair> GetAvailableRecipes() { return m_availableRecipes; }
    public Recipe GetSelectedRecipe() { return m_selectedRecipe.Recipe; }
    public bool IsCrafting() { return m_craftTimer >= 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_animator.GetBool("visible"))
        {
            if ((ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY")) && player && !Hud.InRadial() &&
                !Hud.IsPieceSelectionVisible() && !Menu.IsVisible()) Show(null);
            return;
        }
        if (ZInput.GetButtonDown("Inventory") || ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("JoyButtonB"))
        {
            Hide();
            return;
        }
        UpdateGamepad();
        UpdateGrids();
        if (m_craftTimer >= 0f && (m_craftTimer += Time.deltaTime) >= m_craftDuration) DoCrafting(player);
    }

    private void UpdateGrids()
    {
        Player player = Player.m_localPlayer;
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        if (m_currentContainer) m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container)
    {
        if (!Player.m_localPlayer) return;
        m_animator.SetBool("visible", true);
        m_currentContainer = container;
        m_container.gameObject.SetActive(container != null);
        m_crafting.gameObject.SetActive(true);
        m_info.gameObject.SetActive(true);
        m_inUpgradeTab = false;
        UpdateCraftingPanel();
        SetActiveGroup(1, false);
        UpdateGrids();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_animator.SetBool("visible", false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
        SetupDragItem(null, null, 0);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetActiveGroup(int index, bool playSound)
    {
        m_activeGroup = Mathf.Clamp(index, 0, m_uiGroups.Length - 1);
        for (int group = 0; group < m_uiGroups.Length; group++) m_uiGroups[group].SetActive(group == m_activeGroup);
    }

    private int NextGroup(int step)
    {
        for (int group = m_activeGroup + step; group >= 0 && group < m_uiGroups.Length; group += step)
            if (m_uiGroups[group].gameObject.activeInHierarchy) return group;
        return m_activeGroup;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateGamepad()
    {
        if (ZInput.GetButtonDown("JoyTabLeft")) SetActiveGroup(NextGroup(-1), true);
        if (ZInput.GetButtonDown("JoyTabRight")) SetActiveGroup(NextGroup(1), true);
        if (m_activeGroup == 3 && m_availableRecipes.Count > 0)
        {
            int index = m_availableRecipes.FindIndex(pair => pair.Recipe == m_selectedRecipe.Recipe);
            if (ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) SetRecipe(index + 1, true);
            if (ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) SetRecipe(index - 1, true);
            if (ZInput.GetButtonDown("JoyButtonA") && m_craftTimer < 0f) m_craftTimer = 0f;
        }
        m_playerGrid.UpdateGamepad();
        m_containerGrid.UpdateGamepad();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo)
        {
            if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos)) SetupDragItem(null, null, 0);
        }
        else if (item != null) SetupDragItem(item, grid.GetInventory(), item.m_stack);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo) Destroy(m_dragGo);
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        m_dragGo = item == null ? null : new GameObject("DragItem", typeof(RectTransform));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTabCraftPressed()
    {
        m_inUpgradeTab = false;
        UpdateCraftingPanel();
    }

    // The recipes of the player's current station, or the hand recipes without one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel()
    {
        Player player = Player.m_localPlayer;
        CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
        var recipes = new List<Recipe>();
        if (ObjectDB.instance)
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
                if (recipe.m_enabled && recipe.m_item && (station ? recipe.m_craftingStation && recipe.m_craftingStation.m_name == station.m_name : !recipe.m_craftingStation))
                    recipes.Add(recipe);
        UpdateRecipeList(recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRecipeList(List<Recipe> recipes)
    {
        Recipe selected = m_selectedRecipe.Recipe;
        foreach (GameObject row in m_recipeList) Destroy(row);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            GameObject row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
            RectTransform rect = (RectTransform)row.transform;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(0f, -m_recipeList.Count * m_recipeListSpace);
            row.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
            row.transform.Find("name").GetComponent<TMP_Text>().text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
            row.transform.Find("selected").gameObject.SetActive(false);
            m_recipeList.Add(row);
            m_availableRecipes.Add(new RecipeDataPair(recipe));
        }
        SetRecipe(Math.Max(0, m_availableRecipes.FindIndex(pair => pair.Recipe == selected)), false);
    }

    private void SetRecipe(int index, bool center)
    {
        if (m_availableRecipes.Count == 0) { m_selectedRecipe = default(RecipeDataPair); UpdateRecipe(); return; }
        index = Mathf.Clamp(index, 0, m_availableRecipes.Count - 1);
        for (int row = 0; row < m_recipeList.Count; row++) m_recipeList[row].transform.Find("selected").gameObject.SetActive(row == index);
        m_selectedRecipe = m_availableRecipes[index];
        UpdateRecipe();
    }

    private void UpdateRecipe()
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        m_recipeName.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        m_recipeDecription.text = recipe ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_description) : "";
        m_recipeIcon.sprite = recipe ? recipe.m_item.m_itemData.GetIcon() : null;
        for (int index = 0; index < m_recipeRequirementList.Length; index++)
        {
            Transform slot = m_recipeRequirementList[index].transform;
            Recipe.Requirement requirement = recipe && index < recipe.m_resources.Length ? recipe.m_resources[index] : null;
            slot.Find("res_icon").gameObject.SetActive(requirement != null);
            slot.Find("res_name").GetComponent<TMP_Text>().text = requirement == null ? "" :
                Localization.instance.Localize(requirement.m_resItem.m_itemData.m_shared.m_name);
            slot.Find("res_amount").GetComponent<TMP_Text>().text = requirement == null ? "" : requirement.m_amount.ToString();
        }
    }

    private void DoCrafting(Player player)
    {
        m_craftTimer = -1f;
        Recipe recipe = m_selectedRecipe.Recipe;
        Inventory inventory = player.GetInventory();
        if (!recipe) return;
        foreach (Recipe.Requirement requirement in recipe.m_resources)
            if (inventory.GetAllItems().Where(item => item.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name)
                .Sum(item => item.m_stack) < requirement.m_amount)
            {
                player.Message("$msg_missingrequirement");
                return;
            }
        foreach (Recipe.Requirement requirement in recipe.m_resources)
        {
            int left = requirement.m_amount;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(item => item.m_shared.m_name == requirement.m_resItem.m_itemData.m_shared.m_name).ToList())
            {
                int taken = Math.Min(left, item.m_stack);
                inventory.RemoveItem(item, taken);
                left -= taken;
            }
        }
        ItemDrop.ItemData crafted = recipe.m_item.m_itemData.Clone();
        crafted.m_stack = recipe.m_amount;
        crafted.m_dropPrefab = recipe.m_item.gameObject;
        if (inventory.AddItem(crafted)) player.Message("$msg_crafted " + crafted.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTakeAll()
    {
        Inventory chest = m_currentContainer.GetInventory(), own = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in chest.GetAllItemsInGridOrder())
            if (own.CanAddItem(item) && own.AddItem(item.Clone())) chest.m_inventory.Remove(item);
        chest.Changed(true, true);
    }

    // Moves the player's stacks of items that the chest already holds into the chest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStackAll()
    {
        Inventory chest = m_currentContainer.GetInventory(), own = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in own.GetAllItemsInGridOrder())
            if (!item.m_equipped && chest.GetAllItems().Any(other => other.m_shared.m_name == item.m_shared.m_name) &&
                chest.CanAddItem(item) && chest.AddItem(item.Clone())) own.m_inventory.Remove(item);
        own.Changed(true, true);
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RadialBase m_radialMenu;
    public OpenRadialConfig m_radialConfig;
    public BuildUi m_buildUi;
    private void Awake() { instance = this; }
    public static bool InRadial() { return instance && instance.m_radialMenu && instance.m_radialMenu.Active; }
    public static bool IsPieceSelectionVisible() { return instance && instance.m_buildUi && instance.m_buildUi.gameObject.activeSelf; }

    // In place mode the build-menu button opens the build menu; B closes it.
    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!player || !player.InPlaceMode() || InventoryGui.IsVisible() || InRadial()) return;
        if (!IsPieceSelectionVisible() && ZInput.GetButtonDown("JoyBuildMenu")) m_buildUi.OpenBuildMenu();
        else if (IsPieceSelectionVisible() && ZInput.GetButtonDown("JoyButtonB")) m_buildUi.gameObject.SetActive(false);
    }
}

public class BuildUiTagButton : MonoBehaviour { public string m_tag = ""; }
public class BuildUiPieceButton : MonoBehaviour { public Piece m_piece; }

public class BuildUiFavoritesDropdown : MonoBehaviour
{
    public bool m_open;
    public bool IsOpen() { return m_open; }
}

public class TabHandler : MonoBehaviour
{
    public int m_selected;
    public int m_count;
    public Action<int> m_onTabChanged;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        int step = ZInput.GetButtonDown("JoyTabLeft") || ZInput.GetButtonDown("JoyDPadLeft") ? -1 :
            ZInput.GetButtonDown("JoyTabRight") || ZInput.GetButtonDown("JoyDPadRight") ? 1 : 0;
        if (step == 0 || m_count == 0) return;
        m_selected = (m_selected + step + m_count) % m_count;
        m_onTabChanged?.Invoke(m_selected);
    }
}

// The build menu: piece lists on top tabs, the list's tags (categories) in a column, and its pieces in a grid.
public class BuildUi : MonoBehaviour
{
    public class PieceList
    {
        public string DisplayName { get; set; }
        public List<Piece> Pieces { get; } = new List<Piece>();
    }

    private const int Columns = 4;
    private List<PieceList> m_pieceLists = new List<PieceList>();
    public BuildUiFavoritesDropdown m_favoritesDropdown;
    public TabHandler m_tabHandler;
    public RectTransform m_tagButtonsContainer;
    public RectTransform m_pieceButtonsContainer;
    public GameObject m_buttonPrefab;
    private readonly List<Selectable> m_tagButtons = new List<Selectable>();
    private readonly List<Selectable> m_pieceButtons = new List<Selectable>();
    private int m_currentList, m_currentTag;
    public bool SearchFieldFocused { get; set; }

    public PieceList GetCurrentList() { return m_pieceLists.Count == 0 ? null : m_pieceLists[m_currentList]; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu()
    {
        gameObject.SetActive(true);
        PieceTable table = Player.m_localPlayer.GetRightItem()?.m_shared.m_buildPieces;
        var pieces = table ? table.m_pieces.Select(piece => piece.GetComponent<Piece>()).Where(piece => piece).ToList() : new List<Piece>();
        m_pieceLists = pieces.Select(piece => piece.m_category).Distinct().Select(name => new PieceList { DisplayName = name }).ToList();
        foreach (PieceList list in m_pieceLists) list.Pieces.AddRange(pieces.Where(piece => piece.m_category == list.DisplayName));
        var favorites = new PieceList { DisplayName = "Favorites" };
        favorites.Pieces.AddRange(pieces.Where(piece => piece.m_favorite));
        m_pieceLists.Add(favorites);
        m_tabHandler.m_count = m_pieceLists.Count;
        m_tabHandler.m_onTabChanged = index => SelectPieceList(index, false);
        SelectPieceList(0, false);
    }

    public void SelectPieceList(int index, bool keepTag)
    {
        m_currentList = index;
        m_tabHandler.m_selected = index;
        foreach (Selectable button in m_tagButtons) Destroy(button.gameObject);
        m_tagButtons.Clear();
        foreach (string tag in m_pieceLists[index].Pieces.Select(piece => piece.m_tag).Distinct())
        {
            Selectable button = Button(m_tagButtonsContainer, tag, new Vector2(0f, -m_tagButtons.Count * 50f));
            button.gameObject.AddComponent<BuildUiTagButton>().m_tag = tag;
            m_tagButtons.Add(button);
        }
        SelectTag(0);
        if (m_tagButtons.Count > 0) m_tagButtons[0].Select();
    }

    private void SelectTag(int index)
    {
        m_currentTag = index;
        foreach (Selectable button in m_pieceButtons) Destroy(button.gameObject);
        m_pieceButtons.Clear();
        if (m_tagButtons.Count == 0) return;
        string tag = m_tagButtons[index].GetComponent<BuildUiTagButton>().m_tag;
        foreach (Piece piece in m_pieceLists[m_currentList].Pieces.Where(piece => piece.m_tag == tag))
        {
            int cell = m_pieceButtons.Count;
            Selectable button = Button(m_pieceButtonsContainer, piece.m_name, new Vector2(cell % Columns * 80f, -cell / Columns * 80f));
            button.gameObject.AddComponent<BuildUiPieceButton>().m_piece = piece;
            m_pieceButtons.Add(button);
        }
        for (int row = 0; row < m_tagButtons.Count; row++)
            m_tagButtons[row].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = row > 0 ? m_tagButtons[row - 1] : null,
                selectOnDown = row + 1 < m_tagButtons.Count ? m_tagButtons[row + 1] : null,
                selectOnRight = m_pieceButtons.FirstOrDefault(),
            };
        for (int cell = 0; cell < m_pieceButtons.Count; cell++)
            m_pieceButtons[cell].navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = cell % Columns > 0 ? m_pieceButtons[cell - 1] : m_tagButtons[m_currentTag],
                selectOnRight = cell % Columns < Columns - 1 && cell + 1 < m_pieceButtons.Count ? m_pieceButtons[cell + 1] : null,
                selectOnUp = cell >= Columns ? m_pieceButtons[cell - Columns] : null,
                selectOnDown = cell + Columns < m_pieceButtons.Count ? m_pieceButtons[cell + Columns] : null,
            };
    }

    private Selectable Button(RectTransform parent, string label, Vector2 position)
    {
        GameObject button = Instantiate(m_buttonPrefab, parent);
        button.name = label;
        ((RectTransform)button.transform).anchoredPosition = position;
        return button.GetComponent<Selectable>();
    }

    public GameObject GetCurrentTagButton() { return m_tagButtons.Count == 0 ? null : m_tagButtons[m_currentTag].gameObject; }

    public void SelectFirstPiece() { if (m_pieceButtons.Count > 0) m_pieceButtons[0].Select(); }

    // Selecting another tag shows its pieces.
    private void Update()
    {
        GameObject selected = UnityEngine.EventSystems.EventSystem.current ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
        int index = m_tagButtons.FindIndex(button => button.gameObject == selected);
        if (index >= 0 && index != m_currentTag) SelectTag(index);
    }
}
