/*
 * Shows a framed, non-interactive panel on the game's root canvas. The panel holds the localized
 * tooltip of the gear item selected in the player inventory grid, with a prompt below it whose
 * label follows the ShowGearSpecs setting. Refresh is the repeated entry point: it checks CanShow,
 * builds the UI on first use through Build and BuildToggle, then updates the toggle and the specs
 * text. Opened, Closing and Destroy reset the shared static state. A Harmony prefix on
 * InventoryGui.Hide calls Closing, and the panel stays hidden until Opened clears that flag. The
 * file also patches Player.UpdatePlacementGhost so that F8 or a left-stick press advances the
 * manual snap point, and it rewires that method's ZInput.GetButtonUp calls to a stub.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.UI;

internal static class GearSpecsPanel
{
    private static readonly FieldInfo PlayerGrid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
    private static readonly FieldInfo DescriptionTemplate = AccessTools.Field(typeof(InventoryGui), "m_recipeDecription");
    /// <summary>
    /// Bound once to DualInventory.ItemAtKey as a typed delegate, so Refresh calls it directly
    /// instead of going through MethodInfo.Invoke each time.
    /// </summary>
    private static readonly Func<Inventory, int, ItemDrop.ItemData> ItemAtKey = (Func<Inventory, int, ItemDrop.ItemData>)Delegate.CreateDelegate(typeof(Func<Inventory, int, ItemDrop.ItemData>), AccessTools.Method(typeof(DualInventory), "ItemAtKey"));
    /// <summary>
    /// TMP_Text is resolved by name, so text components are held as plain Component and configured
    /// only through reflection.
    /// </summary>
    private static readonly Type TextType = AccessTools.TypeByName("TMPro.TMP_Text");
    private static readonly PropertyInfo TextValue = AccessTools.Property(TextType, "text");
    private static readonly Type LocalizationType = AccessTools.TypeByName("Localization");
    private static readonly PropertyInfo LocalizationInstance = AccessTools.Property(LocalizationType, "instance");
    private static readonly MethodInfo Localize = AccessTools.Method(LocalizationType, "Localize", new[] { typeof(string) });
    /// <summary>
    /// Last font size read from the auto-sized specs text; the toggle label is drawn at twice this
    /// value, which is 40 with the starting value of 20.
    /// </summary>
    private static float specsFontSize = 20f;
    /// <summary>
    /// PanelScale halves the rendered size of both the panel and the prompt; ToggleHeight is the
    /// prompt's height and also the label's left inset, which leaves room for the square menu icon.
    /// </summary>
    private const float PanelScale = 0.5f, ToggleHeight = 110f, ToggleGap = 4f;
    /// <summary>
    /// Set by Closing and cleared by Opened; while it is true, CanShow returns false and Refresh
    /// keeps everything hidden.
    /// </summary>
    private static bool closing;
    /// <summary>
    /// Ensures Refresh logs only the first exception it catches.
    /// </summary>
    private static bool warned;
    /// <summary>
    /// lastText, lastItem and nextRefresh form a cache, so the tooltip is rebuilt only when the
    /// selection changes or 0.25 seconds have passed.
    /// </summary>
    private static string lastText;
    private static ItemDrop.ItemData lastItem;
    private static float nextRefresh;
    private static RectTransform frame, togglePrompt;
    private static Component text, toggleText;
    private static string toggleLabel;

    /// <summary>
    /// Every condition must hold: the inventory is visible in gear mode, no combined storage,
    /// crafting, stats or station view is open, and the game is neither paused nor in a menu.
    /// </summary>
    internal static bool CanShow()
    {
        return !closing && InventoryGui.instance && InventoryGui.IsVisible()
            && Player.m_localPlayer && DualInventory.Enabled && DualInventory.Gear
            && !DualInventory.CombinedStorage && !InventoryPanels.Crafting && !InventoryPanels.Stats
            && !InventoryPanels.AtCraftingStation && !Menu.IsVisible() && !Game.IsPaused();
    }

    internal static void Opened()
    {
        closing = false;
        Hide();
    }

    internal static void Closing()
    {
        closing = true;
        Hide();
    }

    /// <summary>
    /// Hides both the specs frame and the toggle prompt; the toggle is shown again only by
    /// RefreshToggle.
    /// </summary>
    private static void Hide()
    {
        HideSpecs();
        if (togglePrompt) togglePrompt.gameObject.SetActive(false);
    }

    private static void HideSpecs()
    {
        if (frame) frame.gameObject.SetActive(false);
        // Clearing the cache forces the next Refresh to regenerate the text, even when the same
        // item is still selected.
        lastItem = null;
        lastText = null;
    }

    /// <summary>
    /// Destroys both UI objects and nulls every reference, so the next Build recreates everything
    /// from scratch.
    /// </summary>
    internal static void Destroy()
    {
        if (frame) UnityEngine.Object.Destroy(frame.gameObject);
        if (togglePrompt) UnityEngine.Object.Destroy(togglePrompt.gameObject);
        frame = null;
        text = null;
        togglePrompt = null;
        toggleText = null;
        toggleLabel = null;
        lastItem = null;
        lastText = null;
    }

    private static void TextProperty(string name, object value)
    {
        TextProperty(text, name, value);
    }

    /// <summary>
    /// The property is looked up by name on TMP_Text on each call; if the name does not exist, the
    /// value is skipped without an error.
    /// </summary>
    private static void TextProperty(Component target, string name, object value)
    {
        PropertyInfo property = AccessTools.Property(TextType, name);
        if (property != null) property.SetValue(target, value, null);
    }

    /// <summary>
    /// Creates a child object with the tiled frame sprite used by DualInventory; it ignores
    /// raycasts, so it never takes input.
    /// </summary>
    private static RectTransform FramedPrompt(string name, RectTransform parent)
    {
        GameObject prompt = new GameObject(name, typeof(RectTransform), typeof(Image));
        RectTransform rect = prompt.transform as RectTransform;
        rect.SetParent(parent, false);
        Image image = prompt.GetComponent<Image>();
        image.sprite = DualInventory.Frame();
        image.type = Image.Type.Tiled;
        image.pixelsPerUnitMultiplier = 3f;
        image.raycastTarget = false;
        return rect;
    }

    private static void BuildToggle(InventoryGui gui, RectTransform parent, Component fallback)
    {
        togglePrompt = FramedPrompt("ControllerForge_GearSpecsToggle", parent);
        togglePrompt.pivot = togglePrompt.anchorMin = togglePrompt.anchorMax = Vector2.zero;

        // Adds an 82 px square icon inset 14 px from the bottom-left corner; 14 + 82 + 14 = 110,
        // which matches ToggleHeight.
        RectTransform start = FramedPrompt("StartMenu", togglePrompt);
        start.pivot = start.anchorMin = start.anchorMax = Vector2.zero;
        start.anchoredPosition = new Vector2(14f, 14f);
        start.sizeDelta = new Vector2(82f, 82f);
        for (int i = 0; i < 3; i++)
        {
            GameObject menuLine = new GameObject("MenuLine" + i, typeof(RectTransform), typeof(Image));
            RectTransform line = menuLine.transform as RectTransform;
            line.SetParent(start, false);
            line.pivot = line.anchorMin = line.anchorMax = new Vector2(0.5f, 0.5f);
            // Places the three bars at y = 16, 0 and -16 around the icon's center.
            line.anchoredPosition = new Vector2(0f, 16f - i * 16f);
            line.sizeDelta = new Vector2(40f, 7f);
            Image image = menuLine.GetComponent<Image>();
            image.color = new Color(0.98f, 0.78f, 0.38f, 1f);
            image.raycastTarget = false;
        }

        // Copies the player-name text so the label matches that styling; the specs template is
        // used when the source has no TMP_Text component.
        Component source = AccessTools.Field(typeof(InventoryGui), "m_playerName").GetValue(gui) as Component;
        Component target = source ? source.GetComponent(TextType) : fallback;
        if (!target) target = fallback;
        GameObject textObject = UnityEngine.Object.Instantiate(target.gameObject, togglePrompt, false);
        textObject.name = "ToggleLabel";
        toggleText = textObject.GetComponent(TextType);
        // The clone may carry raycast targets and background images, so all of them are disabled,
        // and then the label's own graphic is re-enabled in case the source had it turned off.
        foreach (Graphic graphic in textObject.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
        foreach (Image image in textObject.GetComponentsInChildren<Image>(true)) image.enabled = false;
        if (toggleText is Graphic toggleGraphic) toggleGraphic.enabled = true;
        RectTransform rectTransform = textObject.transform as RectTransform;
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        // The left inset of ToggleHeight (110) clears the icon; the right side has 14 px of
        // padding and the top and bottom have 12 px each.
        rectTransform.offsetMin = new Vector2(ToggleHeight, 12f);
        rectTransform.offsetMax = new Vector2(-14f, -12f);
        rectTransform.localScale = Vector3.one;
        rectTransform.localRotation = Quaternion.identity;
        TextProperty(toggleText, "enableWordWrapping", false);
        TextProperty(toggleText, "enableAutoSizing", false);
        TextProperty(toggleText, "fontSize", specsFontSize * 2f);
        TextProperty(toggleText, "color", new Color(.98f, .78f, .38f, 1f));
        PropertyInfo alignment = AccessTools.Property(TextType, "alignment");
        // The alignment enum type is known only through reflection, so its value is parsed by
        // name.
        if (alignment != null) alignment.SetValue(toggleText, Enum.Parse(alignment.PropertyType, "Center"), null);
        textObject.SetActive(true);
        // Resetting the cached label makes RefreshToggle write the label text on its next call.
        toggleLabel = null;
    }

    /// <summary>
    /// Returns false when the description template, its TMP_Text or the canvas is missing; Refresh
    /// then hides everything. Objects are created once, but their layout is reapplied on every
    /// call.
    /// </summary>
    private static bool Build(InventoryGui gui)
    {
        Component template = DescriptionTemplate.GetValue(gui) as Component;
        Component source = template ? template.GetComponent(TextType) : null;
        Canvas canvas = gui.GetComponentInParent<Canvas>();
        if (!source || !canvas) return false;

        RectTransform parent = canvas.rootCanvas.transform as RectTransform;
        if (!parent) return false;
        // If the root canvas changed since the last build, both objects are destroyed so they are
        // rebuilt under the new parent.
        if ((frame && frame.parent != parent) || (togglePrompt && togglePrompt.parent != parent)) Destroy();
        if (!frame)
        {
            GameObject panel = new GameObject("ControllerForge_GearSpecs", typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            frame = panel.transform as RectTransform;
            frame.SetParent(parent, false);
            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            group.interactable = false;
            group.blocksRaycasts = false;
            Image image = panel.GetComponent<Image>();
            image.sprite = DualInventory.Frame();
            image.type = Image.Type.Tiled;
            image.pixelsPerUnitMultiplier = 3f;
            image.raycastTarget = false;

            // Clones the recipe description text so the specs use the game's font and material.
            GameObject textObject = UnityEngine.Object.Instantiate(source.gameObject, frame, false);
            textObject.name = "GearSpecsText";
            text = textObject.GetComponent(TextType);
            foreach (Graphic graphic in textObject.GetComponentsInChildren<Graphic>(true)) graphic.raycastTarget = false;
            foreach (Image textImage in textObject.GetComponentsInChildren<Image>(true)) textImage.enabled = false;
            if (text is Graphic textGraphic) textGraphic.enabled = true;
            textObject.SetActive(true);
            RectTransform rectTransform = textObject.transform as RectTransform;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.one;
            rectTransform.offsetMin = new Vector2(18f, 18f);
            rectTransform.offsetMax = new Vector2(-18f, -18f);
            rectTransform.localScale = Vector3.one;
            rectTransform.localRotation = Quaternion.identity;
            // Wrapping plus auto-sizing between 12 and 20 lets long tooltips shrink to fit inside
            // the fixed frame.
            TextProperty("enableWordWrapping", true);
            TextProperty("enableAutoSizing", true);
            TextProperty("fontSizeMin", 12f);
            TextProperty("fontSizeMax", 20f);
            TextProperty("fontSize", 20f);
            TextProperty("richText", true);
            TextProperty("color", Color.white);
            PropertyInfo alignment = AccessTools.Property(TextType, "alignment");
            if (alignment != null) alignment.SetValue(text, Enum.Parse(alignment.PropertyType, "TopLeft"), null);
        }

        frame.pivot = frame.anchorMin = frame.anchorMax = Vector2.zero;
        frame.anchoredPosition = new Vector2(18f, 75f);
        // On a 1920x1080 canvas, the size is min(420, 537.6) by min(580, 756), which gives
        // 420x580, and it renders at 210x290 after PanelScale.
        frame.sizeDelta = new Vector2(Mathf.Min(420f, parent.rect.width * .28f), Mathf.Min(580f, parent.rect.height * .7f));
        frame.localScale = new Vector3(PanelScale, PanelScale, 1f);
        frame.localRotation = Quaternion.identity;
        if (!togglePrompt) BuildToggle(gui, parent, source);
        // At y = 18, the prompt's height of 110 scales to 55, so it ends at 73, just below the
        // frame's bottom edge at 75.
        togglePrompt.anchoredPosition = new Vector2(18f, 18f);
        togglePrompt.sizeDelta = new Vector2(frame.sizeDelta.x, ToggleHeight);
        togglePrompt.localScale = frame.localScale;
        togglePrompt.localRotation = Quaternion.identity;
        return true;
    }

    private static void RefreshToggle(bool enabled)
    {
        // The label names the action a toggle would perform, and the text is written only when it
        // changes.
        string label = enabled ? "Toggle Off" : "Toggle On";
        if (toggleLabel != label)
        {
            TextValue.SetValue(toggleText, label, null);
            toggleLabel = label;
        }

        PropertyInfo fontSize = AccessTools.Property(TextType, "fontSize");
        // Reads the auto-sized font size only while the specs frame is active, so the label keeps
        // its last size while the specs are hidden.
        if (frame.gameObject.activeSelf && fontSize != null) specsFontSize = (float)fontSize.GetValue(text, null);
        TextProperty(toggleText, "fontSize", specsFontSize * 2f);
        if (!togglePrompt.gameObject.activeSelf) togglePrompt.gameObject.SetActive(true);
    }

    internal static void Refresh()
    {
        // Build must run before RefreshToggle, because RefreshToggle dereferences frame, text and
        // toggleText.
        if (!CanShow() || ControllerForgePlugin.ShowGearSpecs == null) { Hide(); return; }
        try
        {
            InventoryGui gui = InventoryGui.instance;
            if (!Build(gui)) { Hide(); return; }
            bool enabled = ControllerForgePlugin.ShowGearSpecs.Value;
            RefreshToggle(enabled);
            // With specs turned off, the toggle prompt stays visible while the frame is hidden.
            if (!enabled) { HideSpecs(); return; }

            InventoryGrid grid = PlayerGrid.GetValue(gui) as InventoryGrid;
            if (!grid) { HideSpecs(); return; }
            int key = DualInventory.Key(DualInventory.Selected.GetValue(grid));
            // The item is looked up only when the selected key is in DualInventory.Visible;
            // otherwise the specs are hidden.
            ItemDrop.ItemData item = DualInventory.Visible.ContainsKey(key) ? ItemAtKey(grid.GetInventory(), key) : null;
            if (item == null || item.m_shared == null) { HideSpecs(); return; }
            // Uses unscaled time, so the 0.25 s refresh keeps working while Time.timeScale is
            // zero.
            if (lastItem != item || Time.unscaledTime >= nextRefresh)
            {
                object locale = LocalizationInstance.GetValue(null, null);
                // The bold name and the tooltip pass through Localize together, so localization
                // keys in either one are translated.
                string value = (string)Localize.Invoke(locale, new object[] { "<b>" + item.m_shared.m_name + "</b>\n\n" + item.GetTooltip(-1) });
                if (value != lastText) TextValue.SetValue(text, value, null);
                lastText = value;
                lastItem = item;
                nextRefresh = Time.unscaledTime + .25f;
            }
            if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
        }
        catch (Exception ex)
        {
            Hide();
            if (warned) return;
            warned = true;
            BepInEx.Logging.Logger.CreateLogSource("Controller Forge Gear Specs").LogWarning("Could not show Gear specs: " + ex.Message);
        }
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class GearSpecsClosePatch
{
    /// <summary>
    /// Runs before InventoryGui.Hide, so the panel goes away together with the inventory.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix() { GearSpecsPanel.Closing(); }
}

[HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
internal static class BuildSnapStickPatch
{
    private static readonly FieldInfo snapPoint = AccessTools.Field(typeof(Player), "m_manualSnapPoint");
    private static readonly FieldInfo placementGhost = AccessTools.Field(typeof(Player), "m_placementGhost");
    private static readonly MethodInfo suppressedSnap = AccessTools.Method(typeof(BuildSnapStickPatch), "SuppressedSnapUp");

    /// <summary>
    /// Stands in for the ZInput.GetButtonUp calls rewired by the transpiler; it takes one string
    /// and always returns false.
    /// </summary>
    private static bool SuppressedSnapUp(string button)
    {
        return false;
    }

    [HarmonyPrefix]
    private static void Prefix(Player __instance)
    {
        // Acts only for the local player in placement mode with a ghost present, and never while a
        // menu, radial, inventory or piece selection is open.
        if (__instance != Player.m_localPlayer || !__instance.InPlaceMode() || !(placementGhost.GetValue(__instance) as GameObject)) return;
        if (Hud.IsPieceSelectionVisible() || InventoryGui.IsVisible() || Menu.IsVisible() || Game.IsPaused() || Hud.InRadial()) return;
        bool pressed = UnityInput.Current.GetKeyDown("f8") | DefaultControllerInput.LeftStickDown;
        // Each press increments the player's manual snap point index by one.
        if (pressed) snapPoint.SetValue(__instance, (int)snapPoint.GetValue(__instance) + 1);
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Every call to ZInput.GetButtonUp in the method is redirected; the stub's single
            // string parameter and bool return keep the call site's stack unchanged.
            if (instruction.opcode == OpCodes.Call && instruction.operand is MethodInfo method && method.Name == "GetButtonUp" && method.DeclaringType.Name == "ZInput")
                instruction.operand = suppressedSnap;
            yield return instruction;
        }
    }
}
