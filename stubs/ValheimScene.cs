// Stand-in for the game's scene: builds in code the UI objects that Valheim's scene holds (InventoryGui with its
// panels and grids, Hud with the radial menu and the build menu, HotkeyBar, Minimap, Menu, Game, the radial
// data and an EventSystem). It is not Valheim's scene; the world (player, items, stations) is the host's.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;

/// <summary>
/// Unloads the previous scene, resets the radial data and the local player, then builds a UI tree
/// under a 1920x1080 Canvas: inventory panels with item grids and a crafting list, and a Hud with
/// an inactive radial menu and an inactive build menu. It also adds HotkeyBar, Minimap, Menu and
/// Game objects. Templates for grid cells, recipe rows, radial elements and build buttons are
/// placed under an inactive Prefabs root. Build creates that root before any helper needs it, so
/// the helpers only work once Build has started.
/// </summary>
public static class GameScene
{
    private static Transform prefabs;

    private static RectTransform Rect(Transform parent, string name, Vector2 size, params System.Type[] components)
    {
        var types = new List<System.Type> { typeof(RectTransform) };
        types.AddRange(components);
        var rect = (RectTransform)new GameObject(name, types.ToArray()).transform;
        rect.SetParent(parent, false);
        rect.sizeDelta = size;
        return rect;
    }

    private static T Add<T>(Transform parent, string name, Vector2 size) where T : Component
    {
        return Rect(parent, name, size, typeof(T)).GetComponent<T>();
    }

    private static UIGroupHandler Group(RectTransform panel)
    {
        var group = panel.gameObject.AddComponent<UIGroupHandler>();
        group.m_enableWhenActiveAndGamepad = Add<Image>(panel, "selected_frame", new Vector2(10, 10)).gameObject;
        return group;
    }

    private static InventoryGrid Grid(RectTransform panel, InventoryGui gui, UIGroupHandler group)
    {
        InventoryGrid grid = Add<InventoryGrid>(panel, "Grid", new Vector2(560, 280));
        grid.m_gridRoot = Rect(grid.transform, "Root", new Vector2(560, 280));
        grid.m_uiGroup = group;
        grid.m_onSelected = gui.OnSelectedItem;
        RectTransform element = Rect(prefabs, "InventoryElement", new Vector2(64, 64), typeof(Image), typeof(Button), typeof(UITooltip), typeof(InventoryElement));
        var item = element.GetComponent<InventoryElement>();
        item.m_icon = Add<Image>(element, "icon", new Vector2(56, 56));
        item.m_amount = Add<TMP_Text>(element, "amount", new Vector2(56, 20));
        Add<TMP_Text>(element, "binding", new Vector2(30, 20));
        item.m_equiped = Add<Image>(element, "equiped", new Vector2(64, 64));
        grid.m_elementPrefab = element.gameObject;
        return grid;
    }

    // Loads the scene: the previous one's objects are gone.
    public static void Build()
    {
        Engine.UnloadScene();
        RadialData.Init(null);
        Player.m_localPlayer = null;
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        new GameObject("EventSystem", typeof(EventSystem));
        var gui = (RectTransform)new GameObject("GUI", typeof(RectTransform), typeof(Canvas)).transform;
        gui.sizeDelta = new Vector2(1920, 1080);
        gui.anchoredPosition = new Vector2(960, 540);
        BuildInventory(gui);
        BuildHud(gui);
        new GameObject("HotkeyBar", typeof(HotkeyBar)).transform.SetParent(gui, false);
        new GameObject("Minimap", typeof(Minimap)).transform.SetParent(gui, false);
        new GameObject("Menu", typeof(Menu)).transform.SetParent(gui, false);
        new GameObject("Game", typeof(Game));
    }

    private static void BuildInventory(RectTransform gui)
    {
        InventoryGui inventory = Add<InventoryGui>(gui, "Inventory", new Vector2(1920, 1080));
        Transform root = inventory.transform;
        inventory.m_animator = inventory.gameObject.AddComponent<Animator>();

        inventory.m_player = Rect(root, "Player", new Vector2(590, 380));
        Add<Image>(inventory.m_player, "Bkg", new Vector2(590, 380)).name = "background";
        inventory.m_invRect = inventory.m_player;
        inventory.m_playerName = Add<TMP_Text>(inventory.m_player, "PlayerName", new Vector2(300, 30));
        UIGroupHandler playerGroup = Group(inventory.m_player);
        inventory.m_playerGrid = Grid(inventory.m_player, inventory, playerGroup);

        inventory.m_container = Rect(root, "Container", new Vector2(590, 250));
        Add<Image>(inventory.m_container, "bkg", new Vector2(590, 250));
        UIGroupHandler containerGroup = Group(inventory.m_container);
        inventory.m_containerGrid = Grid(inventory.m_container, inventory, containerGroup);
        inventory.m_container.gameObject.SetActive(false);

        inventory.m_info = Rect(root, "Info", new Vector2(400, 500));
        Add<Image>(inventory.m_info, "bkg", new Vector2(400, 500));
        UIGroupHandler infoGroup = Group(inventory.m_info);
        Button skills = Add<Button>(inventory.m_info, "Skills", new Vector2(200, 50));
        skills.onClick.AddPersistentListener("OnOpenSkills");
        Add<Button>(inventory.m_info, "Trophies", new Vector2(200, 50)).transform.localPosition = new Vector3(0, -60, 0);

        inventory.m_crafting = Rect(root, "Crafting", new Vector2(600, 500));
        Add<Image>(inventory.m_crafting, "bkg", new Vector2(600, 500));
        UIGroupHandler craftingGroup = Group(inventory.m_crafting);
        ScrollRect scroll = Add<ScrollRect>(inventory.m_crafting, "RecipeList", new Vector2(300, 400));
        scroll.viewport = Rect(scroll.transform, "Viewport", new Vector2(300, 400));
        scroll.verticalScrollbar = Add<Scrollbar>(scroll.transform, "Scrollbar", new Vector2(10, 400));
        inventory.m_recipeListRoot = scroll.content = Rect(scroll.viewport, "Recipes", new Vector2(300, 400));
        inventory.m_recipeName = Add<TMP_Text>(inventory.m_crafting, "RecipeName", new Vector2(250, 30));
        inventory.m_recipeDecription = Add<TMP_Text>(inventory.m_crafting, "RecipeDescription", new Vector2(250, 100));
        inventory.m_recipeIcon = Add<Image>(inventory.m_crafting, "RecipeIcon", new Vector2(64, 64));
        inventory.m_craftButton = Add<Button>(inventory.m_crafting, "CraftButton", new Vector2(200, 50));
        Add<TMP_Text>(inventory.m_craftButton.transform, "Text", new Vector2(200, 50)).text = "Craft";
        inventory.m_craftCancelButton = Add<Button>(inventory.m_crafting, "CancelButton", new Vector2(200, 50));
        inventory.m_craftProgressPanel = Rect(inventory.m_crafting, "CraftProgress", new Vector2(200, 50));
        inventory.m_variantButton = Add<Button>(inventory.m_crafting, "VariantButton", new Vector2(100, 30));
        inventory.m_minStationLevelIcon = Add<Image>(inventory.m_crafting, "StationLevel", new Vector2(32, 32));
        inventory.m_minStationLevelText = Add<TMP_Text>(inventory.m_minStationLevelIcon.transform, "Level", new Vector2(32, 32));
        var requirements = new GameObject[4];
        for (int index = 0; index < requirements.Length; index++)
        {
            RectTransform requirement = Rect(inventory.m_crafting, "Requirement" + index, new Vector2(60, 80), typeof(Image));
            Add<Image>(requirement, "res_icon", new Vector2(50, 50));
            Add<TMP_Text>(requirement, "res_name", new Vector2(60, 20));
            Add<TMP_Text>(requirement, "res_amount", new Vector2(60, 20));
            requirements[index] = requirement.gameObject;
        }
        inventory.m_recipeRequirementList = requirements;
        RectTransform row = Rect(prefabs, "RecipeElement", new Vector2(280, 30), typeof(Image), typeof(Button));
        Add<Image>(row, "icon", new Vector2(28, 28));
        Add<TMP_Text>(row, "name", new Vector2(240, 28));
        Add<Image>(row, "selected", new Vector2(280, 30));
        inventory.m_recipeElementPrefab = row.gameObject;
        inventory.m_uiGroups = new[] { containerGroup, playerGroup, infoGroup, craftingGroup };
    }

    private static T Element<T>(string name) where T : RadialMenuElement
    {
        T element = Add<T>(prefabs, name, new Vector2(100, 100));
        element.Background = Add<Image>(element.transform, "Background", new Vector2(100, 100));
        element.Icon = Add<Image>(element.transform, "Icon", new Vector2(64, 64));
        return element;
    }

    private static void BuildHud(RectTransform gui)
    {
        Hud hud = Add<Hud>(gui, "Hud", new Vector2(1920, 1080));
        RadialBase radial = Add<RadialBase>(hud.transform, "RadialMenu", new Vector2(800, 800));
        radial.m_elementContainer = Rect(radial.transform, "Elements", new Vector2(800, 800));
        radial.m_cursor = Rect(radial.transform, "Cursor", new Vector2(100, 100));
        radial.m_highlighter = Rect(radial.transform, "Highlighter", new Vector2(100, 100));
        ElementInfo info = radial.m_elementInfo = Add<ElementInfo>(radial.transform, "ElementInfo", new Vector2(300, 200));
        info.m_title = Add<TMP_Text>(info.transform, "Title", new Vector2(280, 30));
        info.m_subTitle = Add<TMP_Text>(info.transform, "SubTitle", new Vector2(280, 30));
        info.m_icon = Add<Image>(info.transform, "Icon", new Vector2(64, 64));
        info.m_background = Add<Image>(info.transform, "Background", new Vector2(300, 200));
        info.m_durabilityBar = Add<Image>(info.transform, "Durability", new Vector2(200, 10));
        info.m_durabilityBarBG = Add<Image>(info.transform, "DurabilityBG", new Vector2(200, 10));
        RadialInventoryInfo inventoryInfo = info.m_inventoryInfo = Add<RadialInventoryInfo>(info.transform, "InventoryInfo", new Vector2(300, 200));
        inventoryInfo.m_tooltipBG = Add<Image>(inventoryInfo.transform, "TooltipBG", new Vector2(300, 200));
        inventoryInfo.m_armorBG = Add<Image>(inventoryInfo.transform, "ArmorBG", new Vector2(60, 60));
        inventoryInfo.m_armorIcon = Add<Image>(inventoryInfo.transform, "ArmorIcon", new Vector2(40, 40));
        inventoryInfo.m_weightBG = Add<Image>(inventoryInfo.transform, "WeightBG", new Vector2(60, 60));
        inventoryInfo.m_weightIcon = Add<Image>(inventoryInfo.transform, "WeightIcon", new Vector2(40, 40));
        inventoryInfo.m_armorText = Add<TMP_Text>(inventoryInfo.transform, "ArmorText", new Vector2(60, 20));
        inventoryInfo.m_inventoryWeightText = Add<TMP_Text>(inventoryInfo.transform, "WeightText", new Vector2(60, 20));
        inventoryInfo.m_itemTitleText = Add<TMP_Text>(inventoryInfo.transform, "ItemTitle", new Vector2(280, 30));
        inventoryInfo.m_itemTooltipText = Add<TMP_Text>(inventoryInfo.transform, "ItemTooltip", new Vector2(280, 150));
        inventoryInfo.m_itemTooltip = Rect(inventoryInfo.transform, "Tooltip", new Vector2(280, 150));
        radial.gameObject.SetActive(false);
        hud.m_radialMenu = radial;
        hud.m_radialConfig = ScriptableObject.CreateInstance<OpenRadialConfig>();

        RadialDataSO data = ScriptableObject.CreateInstance<RadialDataSO>();
        data.ItemGroupConfig = ScriptableObject.CreateInstance<ItemGroupConfig>();
        var type = typeof(ItemDrop.ItemData.ItemType);
        foreach (var mapping in new Dictionary<string, string[]>
        {
            { "weaponstools", new[] { "OneHandedWeapon", "TwoHandedWeapon", "TwoHandedWeaponLeft", "Bow", "Shield", "Torch", "Tool", "Attach_Atgeir" } },
            { "consumables", new[] { "Consumable" } },
            { "ammo", new[] { "Ammo", "AmmoNonEquipable" } },
        })
        {
            var group = new ItemGroupMapping { Name = mapping.Key };
            foreach (string name in mapping.Value) group.ItemTypes.Add((ItemDrop.ItemData.ItemType)System.Enum.Parse(type, name));
            data.ItemGroupMappings.Mappings.Add(group);
        }
        data.EmptyElement = Element<EmptyElement>("EmptyElement");
        data.GroupElement = Element<GroupElement>("GroupElement");
        data.ItemElement = Element<ItemElement>("ItemElement");
        data.ItemElement.m_amount = Add<TMP_Text>(data.ItemElement.transform, "Amount", new Vector2(60, 20));
        new GameObject("RadialDataInitializer", typeof(RadialDataInitializer)).GetComponent<RadialDataInitializer>()._dataObject = data;

        BuildUi build = Add<BuildUi>(hud.transform, "BuildUi", new Vector2(1200, 700));
        build.m_tabHandler = Add<TabHandler>(build.transform, "Tabs", new Vector2(1200, 50));
        build.m_favoritesDropdown = Add<BuildUiFavoritesDropdown>(build.transform, "FavoritesDropdown", new Vector2(200, 50));
        build.m_tagButtonsContainer = Rect(build.transform, "Tags", new Vector2(200, 600));
        build.m_tagButtonsContainer.anchoredPosition = new Vector2(-500, 0);
        build.m_pieceButtonsContainer = Rect(build.transform, "Pieces", new Vector2(900, 600));
        build.m_pieceButtonsContainer.anchoredPosition = new Vector2(100, 0);
        RectTransform button = Rect(prefabs, "BuildButton", new Vector2(70, 45), typeof(Image), typeof(Button));
        Add<TMP_Text>(button, "Text", new Vector2(70, 45));
        build.m_buttonPrefab = button.gameObject;
        build.gameObject.SetActive(false);
        hud.m_buildUi = build;
    }
}
