/*
 * Decides which items may be placed in the player inventory slot at grid position 7,0, and styles
 * that slot. Allowed rejects coins, wood and stone, and accepts gear, ammo, potions and withered
 * bone outright. Any other item is accepted if an offering bowl asks for it, an item stand can
 * attach it, or an armor stand slot can hold it. LoadRules gathers those bowls and stands from
 * every known prefab and rebuilds only when the scene, item database or prefab counts change, and
 * Allowed caches each answer by item name. Style blackens the slot, adds a background child once
 * and rewrites its binding label through TextMeshPro reflection.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

internal static class OfferSlot
{
    /// <summary>
    /// The scene, item database and counts from the last rebuild, compared by LoadRules to decide
    /// whether to rebuild.
    /// </summary>
    private static ZNetScene scene;
    private static ObjectDB itemDatabase;
    private static readonly MethodInfo canAttach = AccessTools.Method(typeof(ItemStand), "CanAttach");
    private static readonly MethodInfo armorCanAttach = AccessTools.Method(typeof(ArmorStand), "CanAttach");
    private static readonly FieldInfo armorSlots = AccessTools.Field(typeof(ArmorStand), "m_slots");
    private static readonly FieldInfo prefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
    private static readonly FieldInfo nonNetPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_nonNetViewPrefabs");
    /// <summary>
    /// Cached answers from Allowed, keyed by the item's shared name and cleared on every rebuild.
    /// </summary>
    private static readonly Dictionary<string, bool> allowed = new Dictionary<string, bool>();
    private static readonly List<ItemStand> stands = new List<ItemStand>();
    private static readonly List<ArmorStand> armorStands = new List<ArmorStand>();
    private static readonly HashSet<string> offerings = new HashSet<string>();
    /// <summary>
    /// -1 never matches a real count, so the first LoadRules call always rebuilds.
    /// </summary>
    private static int prefabCount = -1;
    private static int nonNetPrefabCount = -1;
    private static int itemPrefabCount = -1;
    internal static bool IsOfferPosition(object pos)
    {
        // pos is a boxed Vector2i read through reflection.
        return (int)posX.GetValue(pos) == 7 && (int)posY.GetValue(pos) == 0;
    }

    internal static int X(object pos) { return (int)posX.GetValue(pos); }
    internal static int Y(object pos) { return (int)posY.GetValue(pos); }

    private static readonly FieldInfo gridPosField = AccessTools.Field(typeof(ItemDrop.ItemData), "m_gridPos");
    private static readonly FieldInfo posX = AccessTools.Field(AccessTools.TypeByName("Vector2i"), "x");
    private static readonly FieldInfo posY = AccessTools.Field(AccessTools.TypeByName("Vector2i"), "y");
    internal static readonly Color Background = Color.black;

    internal static bool InOfferSlot(ItemDrop.ItemData item)
    {
        return IsOfferPosition(gridPosField.GetValue(item));
    }

    internal static bool IsPlayerInventory(Inventory inventory)
    {
        // False when there is no local player.
        return Player.m_localPlayer && inventory == Player.m_localPlayer.GetInventory();
    }

    private static void LoadRules()
    {
        ZNetScene currentScene = ZNetScene.instance;
        if (!currentScene) return;
        // Candidate prefabs are the scene's network and non-network prefabs plus every build piece
        // from items' piece tables, merged into one HashSet so each is scanned once.
        List<GameObject> prefabs = prefabsField.GetValue(currentScene) as List<GameObject>;
        List<GameObject> nonNetPrefabs = nonNetPrefabsField.GetValue(currentScene) as List<GameObject>;
        ObjectDB currentItems = ObjectDB.instance;
        int currentNonNetCount = nonNetPrefabs == null ? 0 : nonNetPrefabs.Count;
        int currentItemCount = currentItems ? currentItems.m_items.Count : 0;
        // Skips the rebuild when the same scene and item database report the same counts as last
        // time. A null prefab list also leaves the old lists in place.
        if (prefabs == null || scene == currentScene && prefabCount == prefabs.Count &&
            nonNetPrefabCount == currentNonNetCount && itemDatabase == currentItems &&
            itemPrefabCount == currentItemCount) return;
        scene = currentScene;
        prefabCount = prefabs.Count;
        nonNetPrefabCount = currentNonNetCount;
        itemDatabase = currentItems;
        itemPrefabCount = currentItemCount;
        allowed.Clear();
        stands.Clear();
        armorStands.Clear();
        offerings.Clear();
        HashSet<GameObject> all = new HashSet<GameObject>(prefabs);
        if (nonNetPrefabs != null) all.UnionWith(nonNetPrefabs);
        if (currentItems)
            foreach (GameObject item in currentItems.m_items)
            {
                if (!item) continue;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop && drop.m_itemData.m_shared != null &&
                    drop.m_itemData.m_shared.m_buildPieces != null)
                    all.UnionWith(drop.m_itemData.m_shared.m_buildPieces.m_pieces);
            }
        foreach (GameObject prefab in all)
        {
            if (!prefab) continue;
            // Passing true includes inactive children, so disabled stand components still count.
            stands.AddRange(prefab.GetComponentsInChildren<ItemStand>(true));
            armorStands.AddRange(prefab.GetComponentsInChildren<ArmorStand>(true));
            // Each bowl adds its boss item's shared name to the offerings.
            foreach (OfferingBowl bowl in prefab.GetComponentsInChildren<OfferingBowl>(true))
                if (bowl.m_bossItem && bowl.m_bossItem.m_itemData.m_shared != null)
                    offerings.Add(bowl.m_bossItem.m_itemData.m_shared.m_name);
        }
    }

    /// <summary>
    /// Chest and legs are wearable; other types count only if their drop prefab has an attach or
    /// attach_skin child. A wearable item fits when any slot on any collected armor stand accepts
    /// it.
    /// </summary>
    private static bool FitsArmorDisplay(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        bool wearable = type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs;
        if (!wearable && item.m_dropPrefab)
            wearable = item.m_dropPrefab.transform.Find("attach") ||
                item.m_dropPrefab.transform.Find("attach_skin");
        if (!wearable) return false;
        foreach (ArmorStand stand in armorStands)
        {
            if (!stand) continue;
            // Stands whose slot field is null or not enumerable are skipped.
            if (!(armorSlots.GetValue(stand) is System.Collections.IEnumerable slots)) continue;
            foreach (object slot in slots)
                if ((bool)armorCanAttach.Invoke(stand, new object[] { slot, item })) return true;
        }
        return false;
    }

    internal static bool Allowed(ItemDrop.ItemData item)
    {
        if (item == null || item.m_shared == null) return false;
        string name = item.m_shared.m_name;
        // Coins, wood and stone are rejected before any other rule, even if a stand could hold
        // them.
        if (name == "$item_coins" || name == "$item_wood" || name == "$item_stone") return false;
        if (DualInventory.IsGear(item) || DualInventory.IsAmmo(item) || DualInventory.IsPotion(item)) return true;
        if (item.m_dropPrefab && item.m_dropPrefab.name == "WitheredBone") return true;
        if (name == "$item_witheredbone") return true;
        LoadRules();
        // One answer is shared by every item with the same shared name.
        if (allowed.TryGetValue(name, out bool result)) return result;
        result = offerings.Contains(name);
        // Item stands are only tried for items that have a drop prefab.
        if (!result && item.m_dropPrefab)
            foreach (ItemStand stand in stands)
            {
                if (!stand) continue;
                if ((bool)canAttach.Invoke(stand, new object[] { item })) { result = true; break; }
            }
        if (!result) result = FitsArmorDisplay(item);
        // Stored only while the scene captured by LoadRules is still alive. Answers worked out
        // without a live scene are recomputed on the next call.
        if (scene) allowed[name] = result;
        return result;
    }

    /// <summary>
    /// TextMeshPro is reached by reflection. Each property handle is null when the type or property
    /// is missing, and Style checks the optional ones before setting them.
    /// </summary>
    private static readonly Type textType =
        AccessTools.TypeByName("TMPro.TMP_Text");
    private static readonly PropertyInfo textProperty =
        textType == null ? null : AccessTools.Property(textType, "text");
    private static readonly PropertyInfo fontSizeProperty =
        textType == null ? null : AccessTools.Property(textType, "fontSize");
    private static readonly PropertyInfo wrappingProperty =
        textType == null ? null : AccessTools.Property(textType, "enableWordWrapping");
    private static readonly PropertyInfo autoSizeProperty =
        textType == null ? null : AccessTools.Property(textType, "enableAutoSizing");
    private static readonly PropertyInfo overflowProperty =
        textType == null ? null : AccessTools.Property(textType, "overflowMode");
    /// <summary>
    /// The overflow mode enum member named Overflow, and below it the alignment member named Top,
    /// parsed once from the properties' own enum types.
    /// </summary>
    private static readonly object overflowValue = overflowProperty == null ? null :
        Enum.Parse(overflowProperty.PropertyType, "Overflow");
    private static readonly PropertyInfo alignmentProperty =
        textType == null ? null : AccessTools.Property(textType, "alignment");
    private static readonly object alignmentValue = alignmentProperty == null ? null :
        Enum.Parse(alignmentProperty.PropertyType, "Top");

    /// <summary>
    /// neighbor is another slot whose binding label supplies the font size.
    /// </summary>
    internal static void Style(GameObject slot, GameObject neighbor)
    {
        if (!slot) return;
        Image normal = slot.GetComponent<Image>();
        if (normal) normal.color = Background;
        // The background child is found by name, so repeated calls never stack copies. As first
        // sibling it draws behind the other children, stretched to fill the slot, and it ignores
        // raycasts.
        if (!slot.transform.Find("ControllerOfferBackground"))
        {
            GameObject card = new GameObject("ControllerOfferBackground",
                typeof(RectTransform), typeof(Image));
            card.transform.SetParent(slot.transform, false);
            card.transform.SetAsFirstSibling();
            RectTransform cardRect = (RectTransform)card.transform;
            cardRect.anchorMin = Vector2.zero;
            cardRect.anchorMax = Vector2.one;
            cardRect.offsetMin = cardRect.offsetMax = Vector2.zero;
            Image cardImage = card.GetComponent<Image>();
            cardImage.color = Color.black;
            cardImage.raycastTarget = false;
        }
        // Stops here when there is no binding label or no TMP_Text type; the slot and background
        // colors are already applied.
        Transform label = slot.transform.Find("binding"); if (!label || textType == null) return;
        Component component = label.GetComponent(textType); if (!component) return;
        textProperty.SetValue(component, "OFFER", null);
        Transform templateLabel = neighbor ? neighbor.transform.Find("binding") : null;
        Component template = templateLabel ? templateLabel.GetComponent(textType) : null;
        // 18 when the neighbor has no binding label.
        float fontSize = template ? (float)fontSizeProperty.GetValue(template, null) : 18f;
        fontSizeProperty.SetValue(component, fontSize, null);
        if (wrappingProperty != null) wrappingProperty.SetValue(component, false, null);
        if (autoSizeProperty != null) autoSizeProperty.SetValue(component, false, null);
        if (overflowProperty != null) overflowProperty.SetValue(component, overflowValue, null);
        // Centers the label horizontally and makes it 8 units narrower than the slot; for example,
        // a 70-wide slot gives a 62-wide label.
        RectTransform labelRect = label as RectTransform, slotRect = slot.transform as RectTransform;
        if (labelRect && slotRect)
        {
            labelRect.anchorMin = new Vector2(0.5f, labelRect.anchorMin.y);
            labelRect.anchorMax = new Vector2(0.5f, labelRect.anchorMax.y);
            labelRect.pivot = new Vector2(0.5f, labelRect.pivot.y);
            labelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                slotRect.rect.width - 8f);
            labelRect.anchoredPosition = new Vector2(0, labelRect.anchoredPosition.y);
        }
        if (alignmentProperty != null) alignmentProperty.SetValue(component, alignmentValue, null);
        // The label is switched on even if the game had hidden it.
        label.gameObject.SetActive(true);
    }
}
