/*
 * Restyles the InventoryGui crafting panel into a framed layout, and while a crafting station is
 * in use it repositions the player and crafting panels before every canvas render. Apply catches
 * any exception from ApplyCore. ApplyCore builds the skin once per InventoryGui through Build,
 * then on each call refreshes the tabs, heading, recipe rows and material tiles, and disables
 * again any recorded graphics that have been turned back on. PrepareWorkbenchLayout saves the
 * panels' original transforms and subscribes RepositionWorkbench to Canvas.preWillRenderCanvases;
 * RestorePosition unsubscribes it, writes the saved transforms back and clears the cached
 * references. HideImmediately and ShowAgain are a pair: the first holds both panels at zero alpha
 * before each render, and the second restores the saved alphas. InventoryGui fields and
 * TextMeshPro members are reached through reflection.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class CraftingSkin
{
    /// <summary>
    /// These three fields cache the last selected recipe, its localized item description, and the
    /// last label text seen that differed from that description. ShortDescription resets the last
    /// two whenever the recipe changes.
    /// </summary>
    private static Recipe descriptionRecipe;
    private static string shortDescription;
    private static string fullRecipeInfo;
    /// <summary>
    /// The InventoryGui the skin was built for. ApplyCore rebuilds when a different instance
    /// arrives or when root has been destroyed.
    /// </summary>
    private static InventoryGui owner;
    private static RectTransform root;
    private static RectTransform detail;
    private static Component craftingHeading;
    private static RectTransform categoryStrip;
    private static Component emptyCategory;
    private static Sprite nail;
    private static Sprite materialFrame;
    /// <summary>
    /// At a station the crafting panel is scaled to 0.665 vertically and 0.665 × 0.75 = 0.49875
    /// horizontally. The 16-unit gap is in player-panel units and is multiplied by that panel's
    /// screen scale.
    /// </summary>
    private const float WorkbenchCraftingScale = 0.665f;
    private const float WorkbenchCraftingWidthScale = 0.75f;
    private const float WorkbenchVerticalGapPixels = 16f;
    private const float WorkbenchHorizontalOffsetPixels = 0f;
    /// <summary>
    /// The original anchored positions and crafting scale. They are valid only while
    /// savedWorkbenchTransforms is true, and RestorePosition writes them back.
    /// </summary>
    private static Vector2 normalPlayerPosition;
    private static Vector2 normalCraftingPosition;
    private static Vector3 normalCraftingScale;
    private static bool savedWorkbenchTransforms;
    /// <summary>
    /// Guards the subscription of RepositionWorkbench so it is never added twice.
    /// </summary>
    private static bool workbenchSubscribed;
    /// <summary>
    /// References that RepositionWorkbench reads on each render. PrepareWorkbenchLayout sets them
    /// and RestorePosition nulls them, and a null reference makes the callback return early.
    /// </summary>
    private static InventoryGui workbenchGui;
    private static RectTransform workbenchPlayer;
    private static RectTransform workbenchCrafting;
    private static RectTransform workbenchStorageReference;
    private static RectTransform workbenchViewport;
    private static Canvas workbenchCanvas;
    private static bool workbenchLayoutLogged;
    /// <summary>
    /// State of an active HideImmediately: the fade groups held at zero and the alphas that
    /// ShowAgain restores.
    /// </summary>
    private static CanvasGroup closingWorkbenchPlayer;
    private static CanvasGroup closingWorkbenchCrafting;
    private static float closingWorkbenchPlayerAlpha;
    private static float closingWorkbenchCraftingAlpha;
    private static bool hidingWorkbench;
    /// <summary>
    /// Set after Apply logs its first exception and never cleared, so later failures are swallowed
    /// silently.
    /// </summary>
    private static bool warned;

    /// <summary>
    /// FieldInfo cache for Get, keyed by field name. A missing field is stored as null, so it is
    /// looked up only once.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo> fields = new Dictionary<string, FieldInfo>();
    /// <summary>
    /// TextMeshPro members are resolved by name. Wrapping and AutoSize are null-checked where they
    /// are used; Font, Text and Alignment are used directly.
    /// </summary>
    private static readonly Type TextType = AccessTools.TypeByName("TMPro.TMP_Text");
    private static readonly PropertyInfo Font = AccessTools.Property(TextType, "fontSize");
    private static readonly PropertyInfo Text = AccessTools.Property(TextType, "text");
    private static readonly PropertyInfo Alignment = AccessTools.Property(TextType, "alignment");
    private static readonly PropertyInfo Wrapping = AccessTools.Property(TextType, "enableWordWrapping");
    private static readonly PropertyInfo AutoSize = AccessTools.Property(TextType, "enableAutoSizing");
    /// <summary>
    /// The Recipe property on the declared type of m_selectedRecipe, read by ShortDescription.
    /// </summary>
    private static readonly PropertyInfo SelectedRecipe = AccessTools.Property(AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe").FieldType, "Recipe");
    private static readonly Type LocalizationType = AccessTools.TypeByName("Localization");
    private static readonly PropertyInfo LocalizationInstance = AccessTools.Property(LocalizationType, "instance");
    private static readonly MethodInfo Localize = AccessTools.Method(LocalizationType, "Localize", new Type[] { typeof(string) }, null);
    private static readonly Dictionary<CraftingCategory, Button> categoryButtons = new Dictionary<CraftingCategory, Button>();
    /// <summary>
    /// A four-element buffer that WorkbenchScreenSize refills on every call, so measuring each
    /// frame does not allocate.
    /// </summary>
    private static readonly Vector3[] WorkbenchCorners = new Vector3[4];
    /// <summary>
    /// Original crafting graphics and requirement backdrops that Build disabled. ApplyCore switches
    /// them off again on each call.
    /// </summary>
    private static readonly List<Graphic> hiddenGraphics = new List<Graphic>();
    private static readonly List<Image> materialBackdrops = new List<Image>();
    /// <summary>
    /// Recipe row objects that have already been framed, so each row is styled only once. Cleared
    /// on rebuild.
    /// </summary>
    private static readonly HashSet<GameObject> styledRows = new HashSet<GameObject>();

    /// <summary>
    /// Returns the panel's CanvasGroup, adding one with alpha 1 if it has none, so the whole panel
    /// can be faded through a single alpha. A null panel gives null.
    /// </summary>
    private static CanvasGroup WorkbenchFadeGroup(RectTransform panel)
    {
        if (!panel) return null;
        CanvasGroup group = panel.GetComponent<CanvasGroup>();
        if (!group) return panel.gameObject.AddComponent<CanvasGroup>();
        return group;
    }

    /// <summary>
    /// Runs before each canvas render while hiding, so any alpha set in between is zeroed again
    /// before it is drawn.
    /// </summary>
    private static void KeepWorkbenchHidden()
    {
        if (closingWorkbenchPlayer) closingWorkbenchPlayer.alpha = 0f;
        if (closingWorkbenchCrafting) closingWorkbenchCrafting.alpha = 0f;
    }

    /// <summary>
    /// Saves the current alphas (1 when there is no group), zeroes them, undoes the station layout,
    /// and subscribes KeepWorkbenchHidden so the zero alpha sticks. The hidingWorkbench guard stops
    /// a second call from saving the zeroed alphas as the values to restore, and from subscribing
    /// twice.
    /// </summary>
    internal static void HideImmediately(InventoryGui gui)
    {
        if (hidingWorkbench) return;
        RectTransform player = Get(gui, "m_player") as RectTransform;
        RectTransform crafting = Get(gui, "m_crafting") as RectTransform;
        closingWorkbenchPlayer = WorkbenchFadeGroup(player);
        closingWorkbenchCrafting = WorkbenchFadeGroup(crafting);
        closingWorkbenchPlayerAlpha = closingWorkbenchPlayer ? closingWorkbenchPlayer.alpha : 1f;
        closingWorkbenchCraftingAlpha = closingWorkbenchCrafting ? closingWorkbenchCrafting.alpha : 1f;
        hidingWorkbench = true;
        KeepWorkbenchHidden();
        RestorePosition(gui);
        Canvas.preWillRenderCanvases += KeepWorkbenchHidden;
    }

    internal static void ShowAgain()
    {
        // Unsubscribes before restoring. Otherwise the next render would zero the restored alphas
        // again.
        if (!hidingWorkbench) return;
        Canvas.preWillRenderCanvases -= KeepWorkbenchHidden;
        if (closingWorkbenchPlayer) closingWorkbenchPlayer.alpha = closingWorkbenchPlayerAlpha;
        if (closingWorkbenchCrafting) closingWorkbenchCrafting.alpha = closingWorkbenchCraftingAlpha;
        closingWorkbenchPlayer = null;
        closingWorkbenchCrafting = null;
        hidingWorkbench = false;
    }

    /// <summary>
    /// Builds and caches a 64×64 frame sprite. edge is the pixel's distance to the nearest border,
    /// so edges 0 to 3 form four one-pixel rings and everything further in is clear. The slicing
    /// border of 4 matches those rings, so Sliced images stretch the clear centre and keep the
    /// rings intact. Texture rows count from the bottom, so y &gt;= 60 is the top band; it and x
    /// &lt; 4 lighten ring 1 along the top and left.
    /// </summary>
    private static Sprite MaterialFrame()
    {
        if (materialFrame) return materialFrame;
        Texture2D tx = new Texture2D(64, 64, TextureFormat.RGBA32, false);
        tx.name = "ControllerCraftMaterialFrame";
        tx.wrapMode = TextureWrapMode.Clamp;
        Color[] pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++)
        for (int x = 0; x < 64; x++)
        {
            // For example, (x, y) = (2, 40) gives min(2, 40, 61, 23) = 2, so that pixel takes the
            // middle ring colour.
            int edge = Math.Min(Math.Min(x, y), Math.Min(63 - x, 63 - y));
            bool lit = y >= 60 || x < 4;
            Color c;
            if (edge == 0)
                c = new Color(0.1f, 0.075f, 0.045f);
            else if (edge == 1)
                c = lit ? new Color(0.64f, 0.48f, 0.26f) : new Color(0.32f, 0.22f, 0.11f);
            else if (edge == 2)
                c = new Color(0.43f, 0.31f, 0.16f);
            else if (edge == 3)
                c = new Color(0.12f, 0.085f, 0.045f);
            else
                c = Color.clear;
            pixels[y * 64 + x] = c;
        }
        tx.SetPixels(pixels);
        // makeNoLongerReadable is true, so the pixels are uploaded and the CPU copy is released.
        tx.Apply(false, true);
        materialFrame = Sprite.Create(tx, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(4, 4, 4, 4));
        return materialFrame;
    }

    /// <summary>
    /// Draws a 2-pixel rule at height y in the 550-wide detail panel. The ornamented form is two
    /// 239-wide lines at x 24 and 287, covering 24–263 and 287–526, with an 8×8 square turned 45°
    /// in the gap. The plain form is one line from 24 to 526, leaving 24 pixels on each side.
    /// </summary>
    private static void Divider(Transform parent, float y, bool ornament)
    {
        Color color = new Color(0.65f, 0.48f, 0.25f);
        if (ornament)
        {
            foreach (float x in new float[] { 24f, 287f })
            {
                Image line = Box(parent, "ControllerCraftDivider", new Vector2(239f, 2f), new Vector2(x, y), false).gameObject.AddComponent<Image>();
                line.color = color;
                line.raycastTarget = false;
            }
            RectTransform mark = Box(parent, "ControllerCraftDividerMark", new Vector2(8f, 8f), new Vector2(270f, y + 3f), false);
            mark.localRotation = Quaternion.Euler(0f, 0f, 45f);
            Image markImage = mark.gameObject.AddComponent<Image>();
            markImage.color = color;
            markImage.raycastTarget = false;
            return;
        }
        Image plain = Box(parent, "ControllerCraftDivider", new Vector2(502f, 2f), new Vector2(24f, y), false).gameObject.AddComponent<Image>();
        plain.color = color;
        plain.raycastTarget = false;
    }

    /// <summary>
    /// Hands the recipe's long text to ItemInfoLayout and hides the description label. On a recipe
    /// change, fullRecipeInfo is cleared and shortDescription is rebuilt from the localized item
    /// description. After that, any non-empty label text that differs from the short text is stored
    /// as the full info. Text equal to the short description leaves the stored value as it was. A
    /// missing recipe, item, label or text component clears the crafting info instead.
    /// </summary>
    private static void ShortDescription(InventoryGui gui)
    {
        object selected = Get(gui, "m_selectedRecipe");
        Recipe recipe = selected == null ? null : SelectedRecipe.GetValue(selected, null) as Recipe;
        Component description = Get(gui, "m_recipeDecription") as Component;
        if (!recipe || !recipe.m_item || !description)
        {
            ItemInfoLayout.ClearCraftingInfo();
            return;
        }
        Component text = description.GetComponent(TextType);
        if (!text)
        {
            ItemInfoLayout.ClearCraftingInfo();
            return;
        }
        string current = Text.GetValue(text, null) as string;
        if (descriptionRecipe != recipe)
        {
            descriptionRecipe = recipe;
            fullRecipeInfo = null;
            shortDescription = (string)Localize.Invoke(LocalizationInstance.GetValue(null, null), new object[] { recipe.m_item.m_itemData.m_shared.m_description });
        }
        if (!string.IsNullOrEmpty(current) && !string.Equals(current, shortDescription, StringComparison.Ordinal))
            fullRecipeInfo = current;
        ItemInfoLayout.SetCraftingInfo(description, fullRecipeInfo);
        Graphic graphic = text as Graphic;
        // Only the Graphic is disabled, so the label stays in place and its text can still be read
        // on the next call.
        if (graphic) graphic.enabled = false;
    }

    /// <summary>
    /// Reads an InventoryGui field by name through the cache. A missing field and a null value both
    /// return null, so the callers' as-casts and null checks cover both cases.
    /// </summary>
    private static object Get(InventoryGui gui, string name)
    {
        FieldInfo field;
        if (!fields.TryGetValue(name, out field))
        {
            field = AccessTools.Field(typeof(InventoryGui), name);
            fields[name] = field;
        }
        return field == null ? null : field.GetValue(gui);
    }

    /// <summary>
    /// Creates a child RectTransform positioned by Place. With wood set, it also gets the sliced
    /// DualInventory.Frame sprite, which is not a raycast target, plus four corner pins.
    /// </summary>
    private static RectTransform Box(Transform parent, string name, Vector2 size, Vector2 point, bool wood)
    {
        GameObject box = new GameObject(name, new Type[] { typeof(RectTransform) });
        RectTransform rect = (RectTransform)box.transform;
        Place(rect, parent, size, point);
        if (wood)
        {
            Image image = box.AddComponent<Image>();
            image.sprite = DualInventory.Frame();
            image.type = Image.Type.Sliced;
            image.raycastTarget = false;
            Pins(rect, size);
        }
        return rect;
    }

    /// <summary>
    /// Anchors and pivots the rect at its parent's top-left, so point is an offset from that corner
    /// with negative y going down. SetParent keeps local values and the scale is reset to 1, so a
    /// reparented element gets exactly the given size and position.
    /// </summary>
    private static void Place(RectTransform rect, Transform parent, Vector2 size, Vector2 point)
    {
        if (rect.parent != parent) rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = size;
        rect.anchoredPosition = point;
        rect.localScale = Vector3.one;
    }

    /// <summary>
    /// Builds the 16×16 nail sprite once. Pixels more than 7 from the centre are clear, 5.8–7 is a
    /// dark rim, and the interior lightens as dy − dx grows, which makes it lightest toward the
    /// top-left. Pins sit 8 in from the top and left and at size − 20 from the right and bottom (12
    /// for the pin plus 8 margin). On a 290×90 row they land at (8,−8), (270,−8), (8,−70) and
    /// (270,−70).
    /// </summary>
    private static void Pins(RectTransform parent, Vector2 size)
    {
        if (!nail)
        {
            Texture2D tx = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[16 * 16];
            for (int y = 0; y < 16; y++)
            for (int x = 0; x < 16; x++)
            {
                float dx = x - 7.5f;
                float dy = y - 7.5f;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                pixels[y * 16 + x] = distance > 7f ? Color.clear
                    : distance > 5.8f ? new Color(0.11f, 0.09f, 0.06f)
                    : Color.Lerp(new Color(0.23f, 0.2f, 0.16f), new Color(0.77f, 0.73f, 0.64f), Mathf.Clamp01(0.5f + (dy - dx) / 18f));
            }
            tx.SetPixels(pixels);
            tx.Apply(false, true);
            nail = Sprite.Create(tx, new Rect(0, 0, 16f, 16f), new Vector2(0.5f, 0.5f));
        }
        foreach (Vector2 point in new Vector2[] { new Vector2(8f, -8f), new Vector2(size.x - 20f, -8f), new Vector2(8f, -size.y + 20f), new Vector2(size.x - 20f, -size.y + 20f) })
        {
            Image pin = Box(parent, "ControllerCraftNail", new Vector2(12f, 12f), point, false).gameObject.AddComponent<Image>();
            pin.sprite = nail;
            pin.raycastTarget = false;
        }
    }

    /// <summary>
    /// Fixes the TextMeshPro size and turns auto sizing off so that size is kept. It also applies
    /// wrapping and re-enables the graphic in the warm text colour. A missing label or text
    /// component makes it a no-op, so callers can pass a Find result directly.
    /// </summary>
    private static void FontSize(Component label, float size, bool wrap)
    {
        if (!label) return;
        Component text = label.GetComponent(TextType);
        if (!text) return;
        Font.SetValue(text, size, null);
        if (AutoSize != null) AutoSize.SetValue(text, false, null);
        if (Wrapping != null) Wrapping.SetValue(text, wrap, null);
        Graphic graphic = text as Graphic;
        if (graphic)
        {
            graphic.enabled = true;
            graphic.color = new Color(0.94f, 0.88f, 0.72f);
        }
    }

    /// <summary>
    /// Clones the m_recipeName label under parent as centred, non-wrapping text and returns the
    /// clone's text component, or null when the template is missing. Raycasts are turned off on
    /// every graphic in the clone, so the labels do not take clicks meant for buttons beneath them.
    /// </summary>
    private static Component Label(InventoryGui gui, Transform parent, string value, Vector2 size, Vector2 point, float font)
    {
        Component template = Get(gui, "m_recipeName") as Component;
        if (!template) return null;
        GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
        copy.name = "ControllerCraftLabel";
        copy.SetActive(true);
        Place((RectTransform)copy.transform, parent, size, point);
        Component text = copy.GetComponent(TextType);
        Text.SetValue(text, value, null);
        // The alignment value is parsed by name from the property's own enum type, so no
        // TextMeshPro type is referenced at compile time.
        Alignment.SetValue(text, Enum.Parse(Alignment.PropertyType, "Center"), null);
        FontSize(text, font, false);
        foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
            graphic.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Reparents and places an existing InventoryGui element. A missing field is skipped, and a
    /// font of 0 leaves the text styling untouched.
    /// </summary>
    private static void Move(InventoryGui gui, string name, Transform parent, Vector2 size, Vector2 point, float font = 0f)
    {
        Component component = Get(gui, name) as Component;
        if (!component) return;
        Place((RectTransform)component.transform, parent, size, point);
        if (font > 0f) FontSize(component, font, true);
    }

    /// <summary>
    /// Creates one framed button per CraftingCategory value, all at the origin of an 876×36 strip;
    /// UpdateCategoryTabs sizes and spaces them later. The frame image becomes a raycast target
    /// again so the button can be clicked. Transitions are off because the selected tint is set by
    /// hand, and navigation is off so directional input skips the tabs.
    /// </summary>
    private static void BuildCategoryTabs(InventoryGui gui)
    {
        categoryButtons.Clear();
        categoryStrip = Box(root, "ControllerForgeCategories", new Vector2(876f, 36f), new Vector2(12f, -86f), false);
        foreach (CraftingCategory category in Enum.GetValues(typeof(CraftingCategory)))
        {
            RectTransform tab = Box(categoryStrip, "ControllerForgeCategory" + category.ToString(), new Vector2(210f, 36f), Vector2.zero, true);
            Image image = tab.GetComponent<Image>();
            image.raycastTarget = true;
            Button button = tab.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.None;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            CraftingCategory captured = category;
            button.onClick.AddListener(() => CraftingCategories.Select(gui, captured));
            Label(gui, tab, category.ToString(), new Vector2(186f, 32f), new Vector2(12f, -2f), 24f);
            categoryButtons.Add(category, button);
        }
    }

    /// <summary>
    /// Hides the default category unless ShowAll is set, then splits 876 pixels across the visible
    /// tabs with 8-pixel gaps. Four tabs give (876 − 24) / 4 = 213 each, at x 0, 221, 442 and 663.
    /// Three tabs give (876 − 16) / 3 ≈ 286.7 each. Tabs are not interactable while busy, and the
    /// selected one is tinted orange.
    /// </summary>
    private static void UpdateCategoryTabs(InventoryGui gui)
    {
        if (!categoryStrip) return;
        categoryStrip.gameObject.SetActive(CraftingCategories.TabsVisible);
        int visibleCount = CraftingCategories.ShowAll ? 4 : 3;
        float width = (876f - (visibleCount - 1) * 8f) / visibleCount;
        int index = 0;
        bool busy = CraftingCategories.Busy(gui);
        foreach (CraftingCategory category in Enum.GetValues(typeof(CraftingCategory)))
        {
            // Relies on BuildCategoryTabs having registered a button for every enum value.
            Button button = categoryButtons[category];
            bool visible = category != default(CraftingCategory) || CraftingCategories.ShowAll;
            button.gameObject.SetActive(visible);
            if (!visible) continue;
            RectTransform tab = (RectTransform)button.transform;
            Place(tab, categoryStrip, new Vector2(width, 36f), new Vector2(index++ * (width + 8f), 0f));
            int pin = 0;
            // Pins are met in creation order. Even indices go to x 8 and odd ones to width − 20;
            // the first two sit at −8, the others at −16.
            foreach (Transform child in tab)
            {
                if (child.name == "ControllerCraftNail")
                {
                    ((RectTransform)child).anchoredPosition = new Vector2(pin % 2 == 0 ? 8f : width - 20f, pin < 2 ? -8f : -16f);
                    pin++;
                }
                else if (child.name == "ControllerCraftLabel")
                {
                    Place((RectTransform)child, tab, new Vector2(width - 24f, 32f), new Vector2(12f, -2f));
                }
            }
            button.interactable = !busy;
            button.GetComponent<Image>().color = category == CraftingCategories.Selected ? new Color(1f, 0.76f, 0.38f, 1f) : Color.white;
        }
        // The empty-category message shows only when the current category has no recipes.
        if (emptyCategory) emptyCategory.gameObject.SetActive(CraftingCategories.RecipeCount(gui) == 0);
    }

    /// <summary>
    /// Needs m_crafting and a ScrollRect above m_recipeListRoot that is not m_crafting itself;
    /// otherwise root stays unset and ApplyCore stops. The panel becomes a centred 900×650 box
    /// shifted 150 to the right. It holds a header, the tab strip at −86, a 314-wide recipe column
    /// at (12, −130) and a 550-wide detail column at (338, −130). The widths add up as 12 + 314 +
    /// 12 = 338 and 338 + 550 + 12 = 900.
    /// </summary>
    private static void Build(InventoryGui gui)
    {
        RectTransform crafting = Get(gui, "m_crafting") as RectTransform;
        RectTransform listRoot = Get(gui, "m_recipeListRoot") as RectTransform;
        ScrollRect scroll = listRoot ? listRoot.GetComponentInParent<ScrollRect>() : null;
        if (!crafting || !scroll || scroll.transform == crafting) return;
        owner = gui;
        // The tracking lists refer to the previous build's objects, so they are emptied before a
        // rebuild.
        styledRows.Clear();
        hiddenGraphics.Clear();
        materialBackdrops.Clear();
        crafting.anchorMin = crafting.anchorMax = crafting.pivot = new Vector2(0.5f, 0.5f);
        crafting.sizeDelta = new Vector2(900f, 650f);
        crafting.anchoredPosition = new Vector2(150f, 0f);
        root = Box(crafting, "ControllerCraftSkin", new Vector2(900f, 650f), new Vector2(0f, 0f), true);
        root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
        root.anchoredPosition = Vector2.zero;
        RectTransform header = Box(root, "ControllerCraftHeader", new Vector2(876f, 70f), new Vector2(12f, -12f), true);
        craftingHeading = Label(gui, header, gui.InUpradeTab() ? "UPGRADE" : "CRAFTING", new Vector2(850f, 50f), new Vector2(13f, -10f), 34f);
        BuildCategoryTabs(gui);
        RectTransform recipes = Box(root, "ControllerCraftRecipes", new Vector2(314f, 502f), new Vector2(12f, -130f), true);
        detail = Box(root, "ControllerCraftDetails", new Vector2(550f, 502f), new Vector2(338f, -130f), true);
        emptyCategory = Label(gui, recipes, "No recipes in this category", new Vector2(270f, 90f), new Vector2(22f, -32f), 23f);
        // Label leaves wrapping off, so it is switched back on for this message in its 270×90 box.
        if (emptyCategory && Wrapping != null) Wrapping.SetValue(emptyCategory, true, null);
        Divider(detail, -185f, true);
        Divider(detail, -412f, false);
        // The scroll view fills the recipe column with a 12-pixel margin (12 + 290 + 12 = 314, 12
        // + 478 + 12 = 502), and the viewport is stretched to fill the scroll view.
        Place((RectTransform)scroll.transform, recipes, new Vector2(290f, 478f), new Vector2(12f, -12f));
        if (scroll.viewport)
        {
            scroll.viewport.anchorMin = Vector2.zero;
            scroll.viewport.anchorMax = Vector2.one;
            scroll.viewport.offsetMin = Vector2.zero;
            scroll.viewport.offsetMax = Vector2.zero;
        }
        // Content is pinned top-left at 290 wide, so rows placed by ApplyCore at (0, −n·96) start
        // at the top.
        listRoot.anchorMin = listRoot.anchorMax = listRoot.pivot = new Vector2(0f, 1f);
        listRoot.sizeDelta = new Vector2(290f, listRoot.sizeDelta.y);
        if (scroll.verticalScrollbar) scroll.verticalScrollbar.gameObject.SetActive(false);
        // A spacing of 96 matches ApplyCore's 90-pixel rows plus a 6-pixel gap. The field is set
        // without a null check, so if it is missing the exception surfaces in Apply.
        AccessTools.Field(typeof(InventoryGui), "m_recipeListSpace").SetValue(gui, 96f);
        Move(gui, "m_recipeIcon", detail, new Vector2(170f, 170f), new Vector2(190f, -10f), 0f);
        Component stationIcon = Get(gui, "m_minStationLevelIcon") as Component;
        if (stationIcon)
        {
            // The station-level icon goes to the top right of the detail column. Its text is laid
            // over it at the same 64×64 and centred, and every graphic under the icon is forced on
            // and made non-clickable.
            Place((RectTransform)stationIcon.transform, detail, new Vector2(64f, 64f), new Vector2(452f, -112f));
            Component stationText = Get(gui, "m_minStationLevelText") as Component;
            if (stationText && stationText.transform != stationIcon.transform)
            {
                Place((RectTransform)stationText.transform, stationIcon.transform, new Vector2(64f, 64f), Vector2.zero);
                Component text = stationText.GetComponent(TextType);
                if (text) Alignment.SetValue(text, Enum.Parse(Alignment.PropertyType, "Center"), null);
            }
            foreach (Graphic graphic in stationIcon.GetComponentsInChildren<Graphic>(true))
            {
                graphic.enabled = true;
                graphic.raycastTarget = false;
            }
        }
        Move(gui, "m_recipeDecription", detail, new Vector2(290f, 120f), new Vector2(226f, -95f), 20f);
        // The craft button, cancel button and progress panel share one 410×55 slot at (70, −430),
        // just below the plain divider at −412.
        Move(gui, "m_craftButton", detail, new Vector2(410f, 55f), new Vector2(70f, -430f), 0f);
        Move(gui, "m_craftCancelButton", detail, new Vector2(410f, 55f), new Vector2(70f, -430f), 0f);
        Move(gui, "m_craftProgressPanel", detail, new Vector2(410f, 55f), new Vector2(70f, -430f), 0f);
        Move(gui, "m_variantButton", detail, new Vector2(110f, 32f), new Vector2(410f, -379f), 0f);
        foreach (string name in new string[] { "m_craftButton", "m_craftCancelButton" })
        {
            Button button = Get(gui, name) as Button;
            if (!button) continue;
            Image image = button.GetComponent<Image>();
            if (image)
            {
                image.sprite = DualInventory.Frame();
                image.type = Image.Type.Sliced;
            }
            foreach (Component text in button.GetComponentsInChildren(TextType, true))
                FontSize(text, 28f, false);
        }
        // Each requirement slot moves into the detail column and gets a ControllerMaterialTile
        // frame as its first child, so the frame draws behind everything else in the slot. Every
        // other image outside res_icon is disabled and recorded, which leaves only the icon over
        // the new frame.
        GameObject[] requirements = Get(gui, "m_recipeRequirementList") as GameObject[];
        if (requirements != null)
        {
            foreach (GameObject requirement in requirements)
            {
                requirement.transform.SetParent(detail, false);
                RectTransform tile = Box(requirement.transform, "ControllerMaterialTile", new Vector2(64f, 60f), new Vector2(33f, 3f), false);
                Image tileImage = tile.gameObject.AddComponent<Image>();
                tileImage.sprite = MaterialFrame();
                tileImage.type = Image.Type.Sliced;
                tileImage.raycastTarget = false;
                tile.SetAsFirstSibling();
                Transform icon = requirement.transform.Find("res_icon");
                foreach (Image image in requirement.GetComponentsInChildren<Image>(true))
                {
                    if (image == tileImage) continue;
                    if (!icon || !image.transform.IsChildOf(icon))
                    {
                        image.enabled = false;
                        materialBackdrops.Add(image);
                    }
                }
                foreach (string childName in new string[] { "res_name", "res_amount" })
                {
                    Transform child = requirement.transform.Find(childName);
                    // FontSize ignores a null child; the alignment step checks for null
                    // separately.
                    FontSize(child, 18f, false);
                    Component text = child ? child.GetComponent(TextType) : null;
                    if (text) Alignment.SetValue(text, Enum.Parse(Alignment.PropertyType, "Center"), null);
                }
            }
        }
        // Runs last, after the moved elements are under root, so it disables only what stayed in
        // the original crafting hierarchy.
        foreach (Graphic graphic in crafting.GetComponentsInChildren<Graphic>(true))
        {
            if (!graphic.transform.IsChildOf(root))
            {
                graphic.enabled = false;
                hiddenGraphics.Add(graphic);
            }
        }
    }

    /// <summary>
    /// Returns the screen-pixel size of the axis-aligned box around the rect's four world corners,
    /// so parent scale and rotation are included. camera is null for an overlay canvas, which is
    /// what RectTransformUtility expects there.
    /// </summary>
    private static Vector2 WorkbenchScreenSize(RectTransform rect, Camera camera)
    {
        rect.GetWorldCorners(WorkbenchCorners);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, WorkbenchCorners[0]);
        Vector2 max = min;
        for (int i = 1; i < 4; i++)
        {
            Vector2 corner = RectTransformUtility.WorldToScreenPoint(camera, WorkbenchCorners[i]);
            min = Vector2.Min(min, corner);
            max = Vector2.Max(max, corner);
        }
        return max - min;
    }

    /// <summary>
    /// Moves rect so its pivot lands on the screen point, projected onto the root canvas plane. If
    /// the projection fails, the rect keeps its position.
    /// </summary>
    private static void WorkbenchPlace(RectTransform rect, Vector2 pivotScreen, Camera camera)
    {
        if (!workbenchViewport) return;
        Vector3 world;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(workbenchViewport, pivotScreen, camera, out world))
            rect.position = world;
    }

    /// <summary>
    /// Does nothing unless every cached reference is alive, InventoryPanels.Crafting is true, the
    /// local player has a crafting station and the supplies area is active. It derives the player
    /// panel's pixels per unit (scaleX, scaleY) from its measured screen size. The layout block is
    /// as wide as the right edge of the supplies area. It is as tall as the larger of the player
    /// panel and supplies + gap + storage, using crafting height instead when the storage reference
    /// is under 1 pixel.
    /// </summary>
    private static void RepositionWorkbench()
    {
        if (!workbenchGui || !workbenchPlayer || !workbenchCrafting || !workbenchCanvas || !workbenchViewport || !InventoryPanels.Crafting) return;
        Player player = Player.m_localPlayer;
        if (!player || player.GetCurrentCraftingStation() == null) return;
        RectTransform supplies = workbenchPlayer.Find("ControllerInventory_CraftingSupplies") as RectTransform;
        if (!supplies || !supplies.gameObject.activeInHierarchy) return;
        // The scale is applied before measuring, so craftingSize is already the scaled size.
        workbenchCrafting.localScale = new Vector3(WorkbenchCraftingScale * WorkbenchCraftingWidthScale, WorkbenchCraftingScale, 1f);
        Camera camera = workbenchCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : workbenchCanvas.worldCamera;
        Vector2 playerSize = WorkbenchScreenSize(workbenchPlayer, camera);
        Vector2 craftingSize = WorkbenchScreenSize(workbenchCrafting, camera);
        Vector2 storageSize = workbenchStorageReference ? WorkbenchScreenSize(workbenchStorageReference, camera) : Vector2.zero;
        if (workbenchPlayer.rect.width <= 0f || workbenchPlayer.rect.height <= 0f) return;
        float scaleX = playerSize.x / workbenchPlayer.rect.width;
        float scaleY = playerSize.y / workbenchPlayer.rect.height;
        // supplies.anchoredPosition.x is used as the offset of the supplies area from the player
        // panel's left edge.
        float suppliesLeft = supplies.anchoredPosition.x * scaleX;
        float suppliesWidth = supplies.rect.width * scaleX;
        float suppliesHeight = supplies.rect.height * scaleY;
        float gap = WorkbenchVerticalGapPixels * scaleY;
        float totalWidth = suppliesLeft + suppliesWidth;
        float stackedHeight = storageSize.y > 1f ? suppliesHeight + gap + storageSize.y : suppliesHeight + gap + craftingSize.y;
        float totalHeight = Mathf.Max(playerSize.y, stackedHeight);
        Rect pixels = workbenchCanvas.pixelRect;
        // For example, a 1920×1080 pixel rect with a 1000×800 block gives left = 960 − 500 = 460
        // and top = 540 + 400 = 940, since screen y grows upward.
        float left = pixels.center.x - totalWidth * 0.5f + WorkbenchHorizontalOffsetPixels;
        float top = pixels.center.y + totalHeight * 0.5f;
        // Converts the wanted top-left corner into the pivot's screen point. With pivot (0.5, 0.5)
        // and a 1000×800 panel, the pivot goes to (left + 500, top − 400).
        WorkbenchPlace(workbenchPlayer, new Vector2(left + workbenchPlayer.pivot.x * playerSize.x, top - (1f - workbenchPlayer.pivot.y) * playerSize.y), camera);
        // The crafting panel's right edge lines up with the right edge of the supplies area, and
        // its top sits one gap below it.
        float craftingLeft = left + suppliesLeft + suppliesWidth - craftingSize.x;
        WorkbenchPlace(workbenchCrafting, new Vector2(craftingLeft + workbenchCrafting.pivot.x * craftingSize.x, top - suppliesHeight - gap - (1f - workbenchCrafting.pivot.y) * craftingSize.y), camera);
        // Converts the crafting size back into player-panel units, guarding against a zero scale.
        // The info area takes the supplies width left of the crafting panel minus 12 (clamped to
        // 0), sits one gap below the supplies area, and matches the crafting panel's height.
        float craftingLocalWidth = craftingSize.x / Mathf.Max(0.0001f, scaleX);
        float infoX = supplies.anchoredPosition.x;
        float infoWidth = Mathf.Max(0f, supplies.rect.width - craftingLocalWidth - 12f);
        float infoHeight = craftingSize.y / Mathf.Max(0.0001f, scaleY);
        ItemInfoLayout.Show(workbenchPlayer, infoX, -supplies.rect.height - WorkbenchVerticalGapPixels, infoWidth, infoHeight);
        // Logged once per layout session; RestorePosition resets the flag.
        if (!workbenchLayoutLogged)
        {
            workbenchLayoutLogged = true;
            DualInventory.Log("[Layout test] workstation | player=" + playerSize.ToString()
                + " supplies=" + new Vector2(suppliesWidth, suppliesHeight).ToString()
                + " crafting=" + craftingSize.ToString()
                + " storageRef=" + storageSize.ToString()
                + " total=" + new Vector2(totalWidth, totalHeight).ToString());
        }
    }

    /// <summary>
    /// Saves the normal transforms only on the first call after a RestorePosition, so positions
    /// that are already moved are never saved as the originals. It then caches the references
    /// RepositionWorkbench needs, using the root canvas and its rect as the projection plane.
    /// Finally it subscribes the callback once and lays the panels out immediately.
    /// </summary>
    private static void PrepareWorkbenchLayout(InventoryGui gui)
    {
        RectTransform player = Get(gui, "m_player") as RectTransform;
        RectTransform crafting = Get(gui, "m_crafting") as RectTransform;
        if (!player || !crafting) return;
        if (!savedWorkbenchTransforms)
        {
            normalPlayerPosition = player.anchoredPosition;
            normalCraftingPosition = crafting.anchoredPosition;
            normalCraftingScale = crafting.localScale;
            savedWorkbenchTransforms = true;
        }
        workbenchGui = gui;
        workbenchPlayer = player;
        workbenchCrafting = crafting;
        workbenchStorageReference = Get(gui, "m_container") as RectTransform;
        workbenchCanvas = player.GetComponentInParent<Canvas>();
        workbenchCanvas = workbenchCanvas ? workbenchCanvas.rootCanvas : null;
        workbenchViewport = workbenchCanvas ? workbenchCanvas.transform as RectTransform : null;
        if (!workbenchSubscribed)
        {
            Canvas.preWillRenderCanvases += RepositionWorkbench;
            workbenchSubscribed = true;
        }
        RepositionWorkbench();
    }

    /// <summary>
    /// Unsubscribes first so the callback cannot move the panels after they are restored. It then
    /// writes back any saved transforms and clears every cached reference and the log flag. The
    /// info area is hidden only when storage is not combined.
    /// </summary>
    internal static void RestorePosition(InventoryGui gui)
    {
        if (workbenchSubscribed)
        {
            Canvas.preWillRenderCanvases -= RepositionWorkbench;
            workbenchSubscribed = false;
        }
        RectTransform player = Get(gui, "m_player") as RectTransform;
        RectTransform crafting = Get(gui, "m_crafting") as RectTransform;
        if (savedWorkbenchTransforms)
        {
            if (player) player.anchoredPosition = normalPlayerPosition;
            if (crafting)
            {
                crafting.anchoredPosition = normalCraftingPosition;
                crafting.localScale = normalCraftingScale;
            }
        }
        savedWorkbenchTransforms = false;
        workbenchGui = null;
        workbenchPlayer = null;
        workbenchCrafting = null;
        workbenchStorageReference = null;
        workbenchCanvas = null;
        workbenchViewport = null;
        workbenchLayoutLogged = false;
        ItemInfoLayout.ClearCraftingInfo();
        if (!DualInventory.CombinedStorage) ItemInfoLayout.Hide();
    }

    /// <summary>
    /// Any exception from ApplyCore stays here and does not reach the caller; only the first one is
    /// logged.
    /// </summary>
    internal static void Apply(InventoryGui gui)
    {
        try
        {
            ApplyCore(gui);
        }
        catch (Exception error)
        {
            if (!warned)
            {
                warned = true;
                DualInventory.Log("Crafting appearance: " + error);
            }
        }
    }

    /// <summary>
    /// Does nothing while InventoryPanels.Crafting is false. It rebuilds on an owner change or a
    /// destroyed root, then refreshes in order: tabs, heading, station layout, description, rows
    /// and requirements.
    /// </summary>
    private static void ApplyCore(InventoryGui gui)
    {
        if (!InventoryPanels.Crafting) return;
        if (owner != gui || !root) Build(gui);
        if (!root) return;
        UpdateCategoryTabs(gui);
        if (craftingHeading)
        {
            string heading = gui.InUpradeTab() ? "UPGRADE" : "CRAFTING";
            if (!string.Equals(Text.GetValue(craftingHeading, null) as string, heading, StringComparison.Ordinal))
                Text.SetValue(craftingHeading, heading, null);
        }
        PrepareWorkbenchLayout(gui);
        ShortDescription(gui);
        // m_recipeName stays in place as the template for Label, but its own text is hidden on
        // every call.
        Component recipeName = Get(gui, "m_recipeName") as Component;
        Graphic recipeNameGraphic = (recipeName ? recipeName.GetComponent(TextType) : null) as Graphic;
        if (recipeNameGraphic) recipeNameGraphic.enabled = false;
        // Destroyed entries fail the Unity null check and are skipped.
        foreach (Graphic graphic in hiddenGraphics)
            if (graphic && graphic.enabled) graphic.enabled = false;
        foreach (Image image in materialBackdrops)
            if (image && image.enabled) image.enabled = false;
        // Only active children of the list that have an icon child count as rows. They are
        // restacked on every call at 96-pixel steps, so row 2 lands at −192.
        RectTransform listRoot = Get(gui, "m_recipeListRoot") as RectTransform;
        int rowCount = 0;
        foreach (Transform child in listRoot)
        {
            RectTransform row = child as RectTransform;
            if (!row || !row.gameObject.activeSelf || !row.Find("icon")) continue;
            Place(row, listRoot, new Vector2(290f, 90f), new Vector2(0f, -rowCount++ * 96));
            // HashSet.Add returns false for a row that is already styled, so the frame, navigation
            // and child layout below run once per row object.
            if (!styledRows.Add(row.gameObject)) continue;
            foreach (Button button in row.GetComponentsInChildren<Button>(true))
            {
                Navigation navigation = button.navigation;
                navigation.mode = Navigation.Mode.None;
                button.navigation = navigation;
            }
            // The row frame becomes child 0. The selected highlight then moves to index 1, so it
            // draws over the frame but under the icon and name.
            Box(row, "ControllerCraftRow", new Vector2(290f, 90f), Vector2.zero, true).SetAsFirstSibling();
            RectTransform icon = row.Find("icon") as RectTransform;
            if (icon) Place(icon, row, new Vector2(60f, 60f), new Vector2(10f, -15f));
            RectTransform name = row.Find("name") as RectTransform;
            if (name)
            {
                Place(name, row, new Vector2(204f, 65f), new Vector2(80f, -12f));
                FontSize(name, 23f, true);
            }
            RectTransform selected = row.Find("selected") as RectTransform;
            if (selected)
            {
                Place(selected, row, new Vector2(290f, 90f), Vector2.zero);
                Image image = selected.GetComponent<Image>();
                if (image)
                {
                    image.sprite = DualInventory.Frame();
                    image.type = Image.Type.Sliced;
                    image.color = new Color(1f, 0.69f, 0.22f, 0.65f);
                }
                selected.SetSiblingIndex(1);
            }
        }
        // Content height is the larger of the rows' total and the 478-pixel viewport: 6 rows give
        // 576, while 3 rows give 478.
        listRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(478, rowCount * 96));
        GameObject[] requirements = Get(gui, "m_recipeRequirementList") as GameObject[];
        if (requirements == null) return;
        // iconCount also counts inactive slots. It only decides whether the grid is centred for
        // one column or two.
        int iconCount = 0;
        foreach (GameObject requirement in requirements)
        {
            if (!requirement) continue;
            Transform icon = requirement.transform.Find("res_icon");
            if (icon && icon.gameObject.activeSelf) iconCount++;
        }
        int shown = 0;
        // Active slots with an icon fill a two-column grid in order. Slots without an icon hide
        // their tile and take no position.
        for (int i = 0; i < requirements.Length; i++)
        {
            GameObject requirement = requirements[i];
            if (!requirement || !requirement.activeSelf) continue;
            RectTransform icon = requirement.transform.Find("res_icon") as RectTransform;
            bool hasIcon = icon && icon.gameObject.activeSelf;
            Transform tile = requirement.transform.Find("ControllerMaterialTile");
            if (tile) tile.gameObject.SetActive(hasIcon);
            if (!hasIcon) continue;
            int slot = shown++;
            int column = slot % 2;
            int line = slot / 2;
            // The margin uses integer division. One icon gives (550 − 145) / 2 = 202; two or more
            // give (550 − 290) / 2 = 130, with the second column at 275. Lines start at −200 and
            // step down by 95, so slot 3 lands at (275, −295).
            Place((RectTransform)requirement.transform, detail, new Vector2(130f, 110f), new Vector2((550 - Mathf.Min(2, iconCount) * 145) / 2 + column * 145, -200 - line * 95));
            // The 54-wide icon at x 38 is centred in the 130-wide slot (38 + 27 = 65). The name
            // and amount move to the end of the child list so they draw over the tile.
            if (icon) Place(icon, requirement.transform, new Vector2(54f, 54f), new Vector2(38f, 0f));
            RectTransform name = requirement.transform.Find("res_name") as RectTransform;
            if (name)
            {
                Place(name, requirement.transform, new Vector2(130f, 26f), new Vector2(0f, -60f));
                name.gameObject.SetActive(hasIcon);
                FontSize(name, 18f, false);
                name.SetAsLastSibling();
            }
            RectTransform amount = requirement.transform.Find("res_amount") as RectTransform;
            if (amount)
            {
                Place(amount, requirement.transform, new Vector2(130f, 26f), new Vector2(0f, -86f));
                amount.gameObject.SetActive(hasIcon);
                Component text = amount.GetComponent(TextType);
                if (text)
                {
                    // The amount gets size 18 and is re-enabled. Unlike the name, it keeps its own
                    // colour and auto-size setting.
                    Font.SetValue(text, 18f, null);
                    Graphic graphic = text as Graphic;
                    if (graphic) graphic.enabled = true;
                }
                amount.SetAsLastSibling();
            }
        }
    }
}
