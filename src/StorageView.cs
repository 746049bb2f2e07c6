/*
 * Rearranges the game's inventory screen so the player panel and the container panel sit side by
 * side as one centered block, and logs how long weapon opens take. StorageViewGeometry widens the
 * player panel and shrinks and stretches the container panel. It hooks
 * Canvas.preWillRenderCanvases so that Reposition runs again before every canvas render, until
 * RestoreIfNeeded puts the saved positions and scale back. Each Reposition pass gives the free
 * space beside the container to ItemInfoLayout.Show. That method builds a framed box in the player
 * panel, and its own render hook moves the game's inventory tooltip, or a crafting text, into the
 * box. HideImmediately and ShowAgain form a pair: the first blanks both panels through CanvasGroup
 * alpha and the second returns the saved alphas.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Logs timings for the first three weapon opens, and after each one the slowest of the next 20
/// frames.
/// </summary>
internal static class WheelPerformance {
    internal static ManualLogSource Log;
    /// <summary>
    /// opens counts logged opens up to three; framesRemaining counts down the 20-frame window, and
    /// sampleOpen is the open number that window reports under.
    /// </summary>
    static int opens, framesRemaining, sampleOpen;
    static float slowestFrame;

    internal static long Start() {
        return Stopwatch.GetTimestamp();
    }
    internal static double Milliseconds(long start) {
        // Tick difference over Stopwatch.Frequency gives seconds, then times 1000: at 10,000,000
        // ticks per second, 25,000 elapsed ticks give 2.5 ms.
        return (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;
    }
    internal static string Ms(double value) {
        // Invariant culture with one decimal, so 2.5 prints as "2.5 ms" under every locale.
        return value.ToString("F1", CultureInfo.InvariantCulture) + " ms";
    }
    internal static void Write(string message) {
        if (Log != null)
            Log.LogInfo("[Wheel timing] " + message);
    }
    /// <summary>
    /// True only until three opens have been logged.
    /// </summary>
    internal static bool CaptureOpen { get { return opens < 3; } }
    internal static void Opened(double nativeMs, double uiMs) {
        if (opens >= 3)
            return;
        opens++;
        sampleOpen = opens;
        // Starts a fresh 20-frame window; an open during a running window restarts the count and
        // discards the earlier maximum.
        framesRemaining = 20;
        slowestFrame = 0f;
        Write("Weapon open #" + opens + ": native/config " + Ms(nativeMs) +
            ", custom UI " + Ms(uiMs) + ", total " + Ms(nativeMs + uiMs) + ".");
    }
    internal static void Frame() {
        if (framesRemaining <= 0)
            return;
        // unscaledDeltaTime keeps pauses or time-scale changes from hiding slow frames; seconds
        // are converted to ms.
        slowestFrame = Mathf.Max(slowestFrame, Time.unscaledDeltaTime * 1000f);
        // The pre-decrement makes the report fire on the 20th sampled frame, once per window.
        if (--framesRemaining == 0)
            Write("Weapon open #" + sampleOpen + ": slowest nearby frame " +
                Ms(slowestFrame) + " (20 frames).");
    }
}

/// <summary>
/// Moves the player and container panels into a combined layout while combined storage is on, and
/// reskins the container panel with a custom frame.
/// </summary>
internal static class StorageViewGeometry {
    const float HorizontalOffsetPixels = 0f;
    const float StorageWidthScale = 0.75f;
    static readonly FieldInfo ContainerPanel =
        AccessTools.Field(typeof(InventoryGui), "m_container");
    static readonly FieldInfo ContainerGrid =
        AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
    static readonly Vector3[] Corners = new Vector3[4];
    static readonly Type GroupType = AccessTools.TypeByName("UIGroupHandler");
    /// <summary>
    /// Stays null when UIGroupHandler is not found, and then EnsureSkin skips its second backdrop
    /// pass.
    /// </summary>
    static readonly FieldInfo GroupFrame =
        GroupType == null ? null :
            AccessTools.Field(GroupType, "m_enableWhenActiveAndGamepad");
    /// <summary>
    /// Images that EnsureSkin switches off; the list is rebuilt whenever the skinned panel changes.
    /// </summary>
    static readonly List<Image> storageBackdrops = new List<Image>();
    // Reference right column height from the captured reference layout.
    const float MatchedRightPanelHeightLocal = 417.12f;

    /// <summary>
    /// player and movedStorage are the panels being moved; the original* fields hold their values
    /// from before the move, which RestoreIfNeeded writes back.
    /// </summary>
    static RectTransform player, movedStorage, skinnedStorage, viewport;
    static Image storageFrame;
    static Vector2 originalPoint, originalStoragePoint;
    static Vector3 originalStorageScale = Vector3.one;
    static InventoryGui currentGui;
    static Canvas rootCanvas;
    static float columnLeft, suppliesWidth, suppliesHeight;
    static bool subscribed;
    /// <summary>
    /// Canvas groups blanked by HideImmediately, along with their alphas from before blanking.
    /// </summary>
    static CanvasGroup closingPlayer, closingStorage;
    static float playerAlpha, storageAlpha;
    static bool hiding;

    /// <summary>
    /// Reuses the panel's CanvasGroup or adds one, so alpha fades the whole panel and its children;
    /// a null panel gives null.
    /// </summary>
    static CanvasGroup FadeGroup(RectTransform panel) {
        if (!panel) return null;
        CanvasGroup group = panel.GetComponent<CanvasGroup>();
        return group ? group : panel.gameObject.AddComponent<CanvasGroup>();
    }
    /// <summary>
    /// Runs before every canvas render while hiding, forcing alpha back to zero even if something
    /// raised it in between.
    /// </summary>
    static void KeepHidden() {
        if (closingPlayer) closingPlayer.alpha = 0f;
        if (closingStorage) closingStorage.alpha = 0f;
    }
    internal static void HideImmediately(InventoryGui gui) {
        // Guard stops a second call from overwriting the saved alphas with the zero it already
        // set.
        if (hiding) return;
        closingPlayer = FadeGroup(AccessTools.Field(typeof(InventoryGui), "m_player")
            .GetValue(gui) as RectTransform);
        closingStorage = FadeGroup(ContainerPanel.GetValue(gui) as RectTransform);
        playerAlpha = closingPlayer ? closingPlayer.alpha : 1f;
        storageAlpha = closingStorage ? closingStorage.alpha : 1f;
        hiding = true;
        KeepHidden();
        // Also drops the combined layout, so the panels return to their native spots while
        // invisible.
        RestoreIfNeeded(false);
        Canvas.preWillRenderCanvases += KeepHidden;
    }
    internal static void ShowAgain(bool restoreStorage = true) {
        if (hiding) {
            Canvas.preWillRenderCanvases -= KeepHidden;
            if (closingPlayer) closingPlayer.alpha = playerAlpha;
            closingPlayer = null;
            hiding = false;
        }
        // With restoreStorage false, the storage group stays at zero alpha and remembered, so a
        // later ShowAgain() can still bring it back.
        if (restoreStorage && closingStorage) {
            closingStorage.alpha = storageAlpha;
            closingStorage = null;
        }
    }

    internal static void RestoreIfNeeded(bool combined) {
        // true leaves the combined layout in place; false tears it down.
        if (combined) return;
        // Unsubscribing first stops Reposition from moving the panels again right after they are
        // restored.
        if (subscribed)
            Canvas.preWillRenderCanvases -= Reposition;
        subscribed = false;
        if (player) player.anchoredPosition = originalPoint;
        if (movedStorage) {
            movedStorage.anchoredPosition = originalStoragePoint;
            movedStorage.localScale = originalStorageScale;
        }
        // Clearing these makes the next Apply capture fresh original values, and makes Reposition
        // return early.
        movedStorage = null; player = null; currentGui = null;
        rootCanvas = null; viewport = null;
    }
    /// <summary>
    /// Records the resting position once per panel; switching panels first puts the previous one
    /// back.
    /// </summary>
    internal static void Prepare(RectTransform panel) {
        if (player == panel)
            return;
        if (player)
            player.anchoredPosition = originalPoint;
        player = panel;
        originalPoint = panel.anchoredPosition;
    }
    static Vector2 ScreenSize(RectTransform rect, Camera camera) {
        // Screen-space bounding box of the four world corners, so scale is included; the camera is
        // null for overlay canvases.
        rect.GetWorldCorners(Corners);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, Corners[0]), max = min;
        for (int i = 1; i < 4; i++) {
            Vector2 p = RectTransformUtility.WorldToScreenPoint(camera, Corners[i]);
            min = Vector2.Min(min, p); max = Vector2.Max(max, p);
        }
        return max - min;
    }
    static void Place(RectTransform rect, Vector2 pivot, Camera camera) {
        // Moves the rect's pivot to the screen point projected onto the root canvas plane; if the
        // conversion fails, the rect stays where it is.
        Vector3 world;
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
            viewport, pivot, camera, out world))
            rect.position = world;
    }
    /// <summary>
    /// Recomputes the whole layout from live screen sizes before each render, so resolution or
    /// canvas changes are picked up.
    /// </summary>
    static void Reposition() {
        if (!currentGui || !player || !movedStorage || !rootCanvas || !viewport)
            return;
        // Switching combined storage off tears the layout down here, without waiting for another
        // Apply.
        if (!DualInventory.CombinedStorage) { RestoreIfNeeded(false); return; }
        EnsureSkin(currentGui);
        Camera camera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ?
            null : rootCanvas.worldCamera;
        // Scale is rebuilt from the original on each pass, so repeated passes don't compound the
        // 0.75 width shrink.
        movedStorage.localScale = new Vector3(
            originalStorageScale.x * StorageWidthScale,
            originalStorageScale.y, originalStorageScale.z);
        Vector2 playerSize = ScreenSize(player, camera);
        Vector2 storageSize = ScreenSize(movedStorage, camera);
        // Avoids dividing by a zero-size rect before the panel has been laid out.
        if (player.rect.width <= 0 || player.rect.height <= 0)
            return;
        // Ratio of screen size to local size: a panel 400 units wide drawn 800 pixels wide gives
        // 2.
        float unitsPerPixelH = playerSize.x / player.rect.width;
        float unitsPerPixelV = playerSize.y / player.rect.height;
        // Target container height on screen: with a ratio of 2 this is 834.24, so a container
        // measured at 600 pixels is stretched by about 1.39 vertically.
        float matchedLocalHeight = MatchedRightPanelHeightLocal * unitsPerPixelV;
        if (storageSize.y > 1f && matchedLocalHeight > 1f) {
            float heightScale = matchedLocalHeight / storageSize.y;
            movedStorage.localScale = new Vector3(movedStorage.localScale.x,
                movedStorage.localScale.y * heightScale, movedStorage.localScale.z);
            // Measured again so the placement below uses the stretched height.
            storageSize = ScreenSize(movedStorage, camera);
        }
        float contentX = columnLeft * unitsPerPixelH;
        float suppliesW = suppliesWidth * unitsPerPixelH;
        float storageW = Mathf.Max(suppliesW, storageSize.x);
        float contentWidth = contentX + storageW;
        // Height is the taller of two: the player panel, or the supplies area plus a 16-unit gap
        // plus the container.
        float contentHeight = Mathf.Max(playerSize.y, (suppliesHeight + 16f) *
            unitsPerPixelV + storageSize.y);
        Rect area = rootCanvas.pixelRect;
        // Centers the block in the canvas pixel rect; HorizontalOffsetPixels shifts it sideways
        // and is zero here.
        float playerLeft = area.center.x - contentWidth * .5f + HorizontalOffsetPixels;
        float top = area.center.y + contentHeight * .5f;
        // Pivot-adjusted point that puts the player panel's top-left corner at (playerLeft, top).
        Place(player, new Vector2(playerLeft + player.pivot.x * playerSize.x,
            top - (1f - player.pivot.y) * playerSize.y), camera);
        // For any pivot, this puts the container's right edge on the right end of the supplies
        // column, with its top 16 units below the supplies area.
        float storageLeft = playerLeft + contentX + suppliesW - storageSize.x * .5f;
        Place(movedStorage, new Vector2(
            storageLeft + (movedStorage.pivot.x - .5f) * storageSize.x,
            top - (suppliesHeight + 16f) * unitsPerPixelV -
                (1f - movedStorage.pivot.y) * storageSize.y), camera);
        // Container width converted back into player-local units.
        float rightShiftUnits = storageSize.x / Mathf.Max(.0001f, unitsPerPixelH);
        float columnX = columnLeft;
        // The item box takes what is left of the supplies width beside the container, minus a
        // 12-unit margin, and never goes below zero.
        float columnWidth = Mathf.Max(0f,
            suppliesWidth - rightShiftUnits - 12f);
        // Box height matches the container's height in local units; Show hides the box when the
        // result is under its minimum.
        float itemInfoHeight = storageSize.y / Mathf.Max(.0001f, unitsPerPixelV);
        ItemInfoLayout.Show(player, columnX, -suppliesHeight - 16f,
            columnWidth, itemInfoHeight);
    }
    internal static void Apply(InventoryGui gui, RectTransform playerPanel,
        float right, float width, float height) {
        playerPanel.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, right + width);
        RectTransform storage = ContainerPanel.GetValue(gui) as RectTransform;
        Canvas canvas = playerPanel.GetComponentInParent<Canvas>();
        // Without a canvas or container panel, only the skin is applied and nothing moves.
        if (canvas && storage) {
            // Original position and scale are captured only for a new container, so later calls
            // never record an already-moved state.
            if (movedStorage != storage) {
                movedStorage = storage;
                originalStoragePoint = storage.anchoredPosition;
                originalStorageScale = storage.localScale;
            }
            currentGui = gui;
            rootCanvas = canvas.rootCanvas;
            viewport = rootCanvas.transform as RectTransform;
            columnLeft = right;
            suppliesWidth = width;
            suppliesHeight = height;
            // Subscribed once; Reposition keeps running before every render until RestoreIfNeeded
            // removes it.
            if (!subscribed) {
                Canvas.preWillRenderCanvases += Reposition;
                subscribed = true;
            }
            // Immediate pass so the current frame already shows the new layout.
            Reposition();
        }
        EnsureSkin(gui);
    }
    internal static void EnsureSkin(InventoryGui gui) {
        if (!gui || !DualInventory.Enabled) return;
        RectTransform storage = ContainerPanel.GetValue(gui) as RectTransform;
        if (!storage) return;
        // Rebuilds when the container panel changes or the frame image was destroyed; otherwise it
        // only reapplies the visibility below.
        if (storage != skinnedStorage || !storageFrame) {
            skinnedStorage = storage;
            storageBackdrops.Clear();
            GameObject framed = new GameObject("ControllerForgeChestFrame",
                typeof(RectTransform), typeof(Image));
            framed.transform.SetParent(storage, false);
            RectTransform frame = (RectTransform)framed.transform;
            frame.anchorMin = Vector2.zero; frame.anchorMax = Vector2.one;
            frame.offsetMin = frame.offsetMax = Vector2.zero;
            // Stretched over the whole panel and sent to the back, so slots and buttons draw on
            // top.
            frame.localScale = Vector3.one; frame.SetAsFirstSibling();
            storageFrame = framed.GetComponent<Image>();
            storageFrame.sprite = DualInventory.Frame();
            storageFrame.type = Image.Type.Sliced;
            // A multiplier of 3 draws the sliced border thinner than the sprite's native pixel
            // size.
            storageFrame.pixelsPerUnitMultiplier = 3f;
            storageFrame.raycastTarget = false;
            InventoryGrid slots = ContainerGrid.GetValue(gui) as InventoryGrid;
            // Kept as backdrops: images outside the slot grid and not under a button, when they
            // are the panel's own image or their name marks them as a background.
            foreach (Image image in storage.GetComponentsInChildren<Image>(true)) {
                if (image == storageFrame) continue;
                if (slots && image.transform.IsChildOf(slots.transform)) continue;
                if (image.GetComponentInParent<Button>()) continue;
                string name = image.name.ToLowerInvariant();
                if (image.transform == storage || name.Contains("background") ||
                    name == "bkg" || name.Contains("backdrop"))
                    storageBackdrops.Add(image);
            }
            // Second pass adds the images under each UIGroupHandler's m_enableWhenActiveAndGamepad
            // object, with the same exclusions and no duplicates.
            if (GroupType != null && GroupFrame != null) {
                foreach (Component group in storage.GetComponentsInChildren(
                        GroupType, true)) {
                    GameObject art = GroupFrame.GetValue(group) as GameObject;
                    if (!art) continue;
                    foreach (Image image in art.GetComponentsInChildren<Image>(true)) {
                        if (image == storageFrame) continue;
                        if (slots && image.transform.IsChildOf(slots.transform)) continue;
                        if (image.GetComponentInParent<Button>()) continue;
                        if (!storageBackdrops.Contains(image))
                            storageBackdrops.Add(image);
                    }
                }
            }
        }
        // Applied on every call, not only on rebuild, so images switched back on elsewhere are
        // hidden again.
        foreach (Image image in storageBackdrops)
            if (image) image.enabled = false;
        storageFrame.enabled = true;
        storageFrame.color = Color.white;
        if (!storageFrame.gameObject.activeSelf)
            storageFrame.gameObject.SetActive(true);
    }
}

/// <summary>
/// Owns a framed info box inside the player panel; while the box is shown, it pulls the game's
/// inventory tooltip into its top-left corner or shows a crafting text there.
/// </summary>
internal static class ItemInfoLayout {
    static readonly Type TooltipType = AccessTools.TypeByName("UITooltip");
    /// <summary>
    /// Static UITooltip fields read through reflection; null when the type is absent.
    /// </summary>
    static readonly FieldInfo TooltipCurrent = TooltipType == null ?
        null : AccessTools.Field(TooltipType, "m_current");
    static readonly FieldInfo TooltipRoot = TooltipType == null ?
        null : AccessTools.Field(TooltipType, "m_tooltip");
    /// <summary>
    /// TextMeshPro members reached by name, so the cloned template's text can be set through
    /// reflection.
    /// </summary>
    static readonly Type TextType = AccessTools.TypeByName("TMPro.TMP_Text");
    static readonly PropertyInfo TextValue = TextType == null ?
        null : AccessTools.Property(TextType, "text");
    static readonly PropertyInfo TextFontSize = TextType == null ?
        null : AccessTools.Property(TextType, "fontSize");
    static readonly PropertyInfo TextWrapping = TextType == null ?
        null : AccessTools.Property(TextType, "enableWordWrapping");
    static readonly PropertyInfo TextAutoSize = TextType == null ?
        null : AccessTools.Property(TextType, "enableAutoSizing");
    static readonly Vector3[] PanelCorners = new Vector3[4];
    static readonly Vector3[] TooltipCorners = new Vector3[4];
    internal const float RightColumnShift = 72f;
    /// <summary>
    /// The box hides below 110 by 130 local units; Border insets the dark fill from the frame.
    /// </summary>
    const float MinimumWidth = 110f, MinimumHeight = 130f, Border = 8f;
    const float TooltipInsetPixels = 10f;
    static RectTransform owner, frame, inner;
    static GameObject craftingInfoObject;
    static RectTransform craftingInfoRect;
    static bool craftingInfoRequested;
    static bool subscribed;

    /// <summary>
    /// Top-left anchors and pivot, so point is an offset from the parent's top-left, with negative
    /// y going down, and sizeDelta equals the size.
    /// </summary>
    static void Anchor(RectTransform rect, Vector2 point, Vector2 size) {
        Vector2 topLeft = new Vector2(0f, 1f);
        rect.anchorMin = rect.anchorMax = rect.pivot = topLeft;
        rect.anchoredPosition = point;
        rect.sizeDelta = size;
        rect.localScale = Vector3.one;
    }
    /// <summary>
    /// The frame image goes first among the parent's children, so it draws behind the panel's
    /// content; the dark fill is its child.
    /// </summary>
    static void Build(RectTransform parent) {
        owner = parent;
        GameObject holder = new GameObject("ControllerInventory_ItemInfo",
            typeof(RectTransform), typeof(Image));
        holder.transform.SetParent(parent, false);
        holder.transform.SetAsFirstSibling();
        frame = (RectTransform)holder.transform;
        Image border = holder.GetComponent<Image>();
        border.sprite = DualInventory.Frame();
        border.type = Image.Type.Sliced;
        border.pixelsPerUnitMultiplier = 3f;
        border.raycastTarget = false;

        GameObject fill = new GameObject("Inside",
            typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(frame, false);
        inner = (RectTransform)fill.transform;
        Image image = fill.GetComponent<Image>();
        image.color = new Color(.015f, .012f, .01f, .88f);
        image.raycastTarget = false;
    }
    internal static void Show(RectTransform parent, float x, float y,
        float width, float height) {
        // No parent, or too little space, hides the box rather than drawing a cramped one.
        if (!parent || width < MinimumWidth || height < MinimumHeight) {
            Hide();
            return;
        }
        // A different parent means a new box; destroying the old one also destroys any crafting
        // clone inside it.
        if (!frame || owner != parent) {
            if (frame)
                UnityEngine.Object.Destroy(frame.gameObject);
            Build(parent);
        }
        Anchor(frame, new Vector2(x, y), new Vector2(width, height));
        // Fill is inset 8 units on each side: a 200 by 150 box gets a 184 by 134 fill, never below
        // 1.
        Anchor(inner, new Vector2(Border, -Border),
            new Vector2(Mathf.Max(1f, width - Border * 2f),
                Mathf.Max(1f, height - Border * 2f)));
        if (!frame.gameObject.activeSelf)
            frame.gameObject.SetActive(true);
        if (!subscribed) {
            Canvas.preWillRenderCanvases += PositionTooltip;
            subscribed = true;
        }
    }

    internal static void SetCraftingInfo(Component template, string value) {
        // Null or empty text means hide; PositionTooltip also reads this flag on each render.
        craftingInfoRequested = !string.IsNullOrEmpty(value);
        if (!craftingInfoRequested || !frame || !inner || !template) {
            if (craftingInfoObject)
                craftingInfoObject.SetActive(false);
            return;
        }
        // Cloned once from the template; after the box is rebuilt, the destroyed clone tests false
        // and is cloned again.
        if (!craftingInfoObject) {
            craftingInfoObject = UnityEngine.Object.Instantiate(
                template.gameObject, inner, false);
            craftingInfoObject.name = "ControllerCraftingItemInfo";
            craftingInfoRect = craftingInfoObject.transform as RectTransform;
            // The clone's images are switched off and none of its graphics catch clicks, so only
            // its text shows.
            foreach (Image image in craftingInfoObject.GetComponentsInChildren<Image>(true))
                image.enabled = false;
            foreach (Graphic graphic in craftingInfoObject
                    .GetComponentsInChildren<Graphic>(true))
                graphic.raycastTarget = false;
        }
        if (!craftingInfoRect)
            return;
        // Inset 14 units inside the fill: a 184 by 134 fill leaves 156 by 106.
        Anchor(craftingInfoRect, new Vector2(14f, -14f),
            new Vector2(Mathf.Max(1f, inner.sizeDelta.x - 28f),
                Mathf.Max(1f, inner.sizeDelta.y - 28f)));
        // Only the clone's root object is searched for a text component; each setter missing on
        // the type is skipped.
        Component text = craftingInfoObject.GetComponent(TextType);
        if (text) {
            if (TextValue != null)
                TextValue.SetValue(text, value, null);
            if (TextFontSize != null)
                TextFontSize.SetValue(text, 18f, null);
            if (TextWrapping != null)
                TextWrapping.SetValue(text, true, null);
            if (TextAutoSize != null)
                TextAutoSize.SetValue(text, false, null);
        }
        // Switched on here, but PositionTooltip hides it again while an inventory tooltip is
        // visible.
        craftingInfoObject.SetActive(true);
    }

    internal static void ClearCraftingInfo() {
        craftingInfoRequested = false;
        if (craftingInfoObject)
            craftingInfoObject.SetActive(false);
    }

    internal static void Hide() {
        ClearCraftingInfo();
        if (frame && frame.gameObject.activeSelf)
            frame.gameObject.SetActive(false);
        if (subscribed) {
            Canvas.preWillRenderCanvases -= PositionTooltip;
            subscribed = false;
        }
    }

    /// <summary>
    /// True only for a tooltip component that sits under an InventoryElement.
    /// </summary>
    static bool InventoryItemTooltip(object tooltip) {
        Component component = tooltip as Component;
        return component && component.GetComponentInParent<InventoryElement>() != null;
    }

    static Vector2 ScreenSize(RectTransform rect, Camera camera, Vector3[] corners) {
        rect.GetWorldCorners(corners);
        Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, corners[0]), max = min;
        for (int i = 1; i < 4; i++) {
            Vector2 point = RectTransformUtility.WorldToScreenPoint(camera, corners[i]);
            min = Vector2.Min(min, point);
            max = Vector2.Max(max, point);
        }
        return max - min;
    }

    static void PositionTooltip() {
        if (!frame || !frame.gameObject.activeInHierarchy)
            return;
        // Both fields are static, so null is passed as the instance.
        object tooltip = TooltipCurrent == null ? null : TooltipCurrent.GetValue(null);
        object rootValue = TooltipRoot == null ? null : TooltipRoot.GetValue(null);
        GameObject root = rootValue as GameObject;
        // m_tooltip is accepted whether it holds a GameObject or a component on one.
        if (!root) {
            Component component = rootValue as Component;
            if (component) root = component.gameObject;
        }
        bool inventoryTooltip = InventoryItemTooltip(tooltip) && root &&
            root.activeInHierarchy;
        // The crafting text and an inventory tooltip share the box; the tooltip wins while it is
        // visible.
        if (craftingInfoObject)
            craftingInfoObject.SetActive(craftingInfoRequested && !inventoryTooltip);
        if (!inventoryTooltip)
            return;
        RectTransform live = root.transform as RectTransform;
        RectTransform parent = live ? live.parent as RectTransform : null;
        if (!live || !parent)
            return;
        // Tooltip backgrounds are switched off so the box's own frame shows through.
        foreach (Image image in live.GetComponentsInChildren<Image>(true)) {
            string name = image.gameObject.name.ToLowerInvariant();
            if (name.Contains("background") || name == "bkg" || name.Contains("backdrop"))
                image.enabled = false;
        }
        // Scaled before measuring, so the size below is the shrunk one.
        live.localScale = new Vector3(.85f, .85f, 1f);
        // The box and the tooltip may belong to different root canvases, each with its own camera.
        Canvas source = frame.GetComponentInParent<Canvas>();
        source = source ? source.rootCanvas : null;
        Canvas output = live.GetComponentInParent<Canvas>();
        output = output ? output.rootCanvas : null;
        if (!source || !output)
            return;
        Camera sourceCamera = source.renderMode == RenderMode.ScreenSpaceOverlay ?
            null : source.worldCamera;
        Camera outputCamera = output.renderMode == RenderMode.ScreenSpaceOverlay ?
            null : output.worldCamera;
        // GetWorldCorners returns the top-left corner at index 1.
        frame.GetWorldCorners(PanelCorners);
        Vector2 panelTopLeft = RectTransformUtility.WorldToScreenPoint(
            sourceCamera, PanelCorners[1]);
        Vector2 size = ScreenSize(live, outputCamera, TooltipCorners);
        // Screen y grows upward, so the tooltip's top edge sits 20 pixels above the box's top and
        // 10 pixels right of its left edge.
        Vector2 screenTopLeft = panelTopLeft + new Vector2(
            TooltipInsetPixels, 20f);
        // Pivot point that places the tooltip's top-left corner exactly on screenTopLeft.
        Vector2 pivot = new Vector2(
            screenTopLeft.x + live.pivot.x * size.x,
            screenTopLeft.y - (1f - live.pivot.y) * size.y);
        Vector3 world;
        // Converted in the tooltip parent's plane with the tooltip canvas camera; if the
        // conversion fails, the tooltip stays where it was.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(
            parent, pivot, outputCamera, out world))
            live.position = world;
    }
}
