/*
 * Builds and drives two controller overlays for the radial menu: an arrow slot showing the
 * equipped arrow stack, and a center disc showing the current tool. Text labels are clones of the
 * menu's own title text, and they are edited through reflection on the TMPro text type. Ensure
 * creates or rebuilds the arrow slot under the root canvas when the Hud or the wheel size changes.
 * Update fades and fills it each call, and FlashArrows docks it in the screen corner for a
 * one-second popup. Center moves the slot and the disc into the wheel container, and BeforeClear
 * moves both back out.
 */
namespace Valheim.UI;

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

internal static class ReservedGearHud
{
    /// <summary>
    /// Info reads a radial menu's element-info object, and Title reads that object's title text
    /// component, which Label clones as a template.
    /// </summary>
    private static readonly FieldInfo? Info = AccessTools.Field(typeof(RadialBase), "m_elementInfo");
    private static readonly FieldInfo? Title = AccessTools.Field(typeof(ElementInfo), "m_title");
    private static readonly Type? TextType = AccessTools.TypeByName("TMPro.TMP_Text");
    private static readonly PropertyInfo? Text = AccessTools.Property(TextType, "text");
    private static readonly PropertyInfo? Size = AccessTools.Property(TextType, "fontSize");
    private static readonly PropertyInfo? AutoSize = AccessTools.Property(TextType, "enableAutoSizing");
    private static readonly PropertyInfo? Wrapping = AccessTools.Property(TextType, "enableWordWrapping");
    private static readonly PropertyInfo? Overflow = AccessTools.Property(TextType, "overflowMode");
    private static readonly PropertyInfo? Alignment = AccessTools.Property(TextType, "alignment");
    /// <summary>
    /// This is resolved once at type initialisation, and Label gives every label this enum value.
    /// </summary>
    private static readonly object CenterAlignment = Enum.Parse(Alignment!.PropertyType, "Center");
    private static readonly Type? LocalizationType = AccessTools.TypeByName("Localization");
    private static readonly PropertyInfo? LocalizationInstance = AccessTools.Property(LocalizationType, "instance");
    private static readonly MethodInfo? Localize = AccessTools.Method(LocalizationType, "Localize", new[] { typeof(string) });
    /// <summary>
    /// This is the Hud the overlays were built for; when Hud.instance differs from it, Ensure
    /// destroys the overlays and rebuilds them.
    /// </summary>
    private static Hud? owner;
    private static RectTransform? arrows, center;
    private static Image? arrowIcon, toolIcon;
    private static Component? arrowName, arrowCount, toolName;
    /// <summary>
    /// This is the start of the last flash, in unscaled seconds; starting at -10 makes PopupAlpha
    /// return 0 until FlashArrows first runs.
    /// </summary>
    private static float flashStarted = -10f;
    /// <summary>
    /// Holds the raw, unlocalized item name last shown on each label, so SetItem calls Localize
    /// only when the item behind a label changes.
    /// </summary>
    private static readonly Dictionary<Component, string> displayedNames = new();
    private static CanvasGroup? arrowFade;

    private static Sprite Circle() => WheelSkin.Sprite(8);

    private static RectTransform Rect(Transform parent, string name, Vector2 size, Vector2 position)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).transform.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        return rect;
    }

    private static Image Image(Transform parent, string name, Vector2 size, Vector2 position, Sprite? sprite)
    {
        Image image = Rect(parent, name, size, position).gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    /// <summary>
    /// Returns the clone's text component, or null when the radial has no element info or title to
    /// copy. Template state that could hide or shrink the copy (an inactive object, auto sizing,
    /// wrapping, faded groups, transparent graphics) is overridden, and raycasts are turned off on
    /// every graphic.
    /// </summary>
    internal static Component? Label(Transform parent, RadialBase radial, string value, Vector2 size, Vector2 position, float fontSize)
    {
        Component? info = Info?.GetValue(radial) as Component;
        Component? prefab = info ? Title?.GetValue(info) as Component : null;
        if (!prefab)
            return null;

        GameObject copy = UnityEngine.Object.Instantiate(prefab.gameObject, parent, false);
        copy.name = "ReservedLabel";
        copy.SetActive(true);
        RectTransform rect = copy.transform.GetComponent<RectTransform>();
        rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
        rect.localScale = Vector3.one;
        Component text = copy.GetComponent(TextType!)!;
        Text!.SetValue(text, value);
        Size!.SetValue(text, fontSize);
        Alignment!.SetValue(text, CenterAlignment);
        AutoSize?.SetValue(text, false);
        Wrapping?.SetValue(text, false);
        Overflow?.SetValue(text, Enum.Parse(Overflow!.PropertyType, "Overflow"));
        foreach (CanvasGroup group in copy.GetComponentsInChildren<CanvasGroup>(true))
            group.alpha = 1f;
        foreach (Graphic graphic in copy.GetComponentsInChildren<Graphic>(true))
        {
            graphic.enabled = true;
            graphic.raycastTarget = false;
            var color = graphic.color;
            color.a = 1f;
            graphic.color = color;
        }
        return text;
    }

    /// <summary>
    /// Skips the write when the text already matches, so calling this every frame with an unchanged
    /// value only reads.
    /// </summary>
    internal static void SetText(Component? label, string value)
    {
        var current = label ? Text!.GetValue(label, null) as string : null;
        if (label && current != value)
            Text!.SetValue(label, value);
    }

    /// <summary>
    /// A null item shows no icon and the literal text "Empty". Sprite and enabled are written only
    /// when they differ.
    /// </summary>
    private static void SetItem(Image image, Component? name, ItemDrop.ItemData? item)
    {
        Sprite? icon = item?.GetIcon();
        if (image.sprite != icon)
            image.sprite = icon;
        if (image.enabled != (icon != null))
            image.enabled = icon != null;
        string itemName = item == null ? "Empty" : item.m_shared.m_name;
        if (name && (!displayedNames.TryGetValue(name, out string? displayedName) || displayedName != itemName))
        {
            SetText(name, item == null ? "Empty" : (string)Localize!.Invoke(LocalizationInstance!.GetValue(null, null), new object[] { itemName })!);
            displayedNames[name] = itemName;
        }
    }

    /// <summary>
    /// Does nothing until Hud.instance, its radial menu and RadialData.SO all exist. The center
    /// disc is dropped only on a Hud change, but the arrow slot is also rebuilt when its diameter
    /// (WheelSkin.OuterRadius + 24) moves by more than 0.01. For example, an outer radius of 200
    /// gives a 224-unit slot with its icon at (78.4, -62.72).
    /// </summary>
    private static void Ensure()
    {
        if (!Hud.instance || Hud.instance.m_radialMenu == null || RadialData.SO == null)
            return;
        if (owner != Hud.instance)
        {
            if (arrows)
                UnityEngine.Object.Destroy(arrows.gameObject);
            if (center)
                UnityEngine.Object.Destroy(center.gameObject);
            owner = Hud.instance;
            center = null;
            arrows = null;
            displayedNames.Clear();
        }
        float diameter = WheelSkin.OuterRadius + 24f;
        if (arrows && Mathf.Abs(arrows.sizeDelta.x - diameter) > .01f)
        {
            // Cached names for the labels about to be destroyed are dropped so the dictionary does
            // not keep dead components as keys.
            if (arrowName) displayedNames.Remove(arrowName);
            if (arrowCount) displayedNames.Remove(arrowCount);
            UnityEngine.Object.Destroy(arrows.gameObject);
            arrows = null;
        }
        if (arrows)
            return;
        Canvas? canvas = owner.m_radialMenu.GetComponentInParent<Canvas>();
        if (!canvas)
            return;
        arrows = Rect(canvas.rootCanvas.transform, "ControllerArrowSlot", new Vector2(diameter, diameter), Vector2.zero);
        // The slot starts inactive and fully transparent, and Update decides its visibility.
        arrows.gameObject.SetActive(false);
        arrowFade = arrows.gameObject.AddComponent<CanvasGroup>();
        arrowFade.alpha = 0f;
        arrowFade.blocksRaycasts = arrowFade.interactable = false;
        Image outline = arrows.gameObject.AddComponent<Image>();
        outline.sprite = WheelSkin.Sprite(9);
        outline.raycastTarget = false;
        arrowIcon = Image(arrows, "ArrowIcon", new Vector2(68, 54), new Vector2(.35f * diameter, -.28f * diameter), null);
        arrowName = Label(arrows, owner.m_radialMenu, "Arrows", new Vector2(.4f * diameter, 28), new Vector2(.28f * diameter, -.4f * diameter), 18);
        arrowCount = Label(arrows, owner.m_radialMenu, "", new Vector2(50, 22), new Vector2(.35f * diameter, -.46f * diameter), 16);
        // The arc is centred on the slot's top-left corner, just outside the wheel's outer radius.
        Arc(arrows, owner.m_radialMenu, "L1 CYCLE", WheelSkin.OuterRadius + 32, 147, 123, new Vector2(-diameter / 2f, diameter / 2f), 17, true);
    }

    /// <summary>
    /// Places one label per character on a circle of the given radius around origin. Angles are in
    /// degrees clockwise from straight up and are spread evenly from start to end by character
    /// index. Spaces are skipped but still take a slot, so "L1 CYCLE" from 147 to 123 steps by
    /// -24/7, about -3.43 degrees, with a gap at index 2. Without reverse each glyph's top points
    /// away from origin; with reverse it points toward origin.
    /// </summary>
    private static void Arc(Transform parent, RadialBase radial, string text, float radius, float start, float end, Vector2 origin, float fontSize, bool reverse)
    {
        for (int i = 0; i < text.Length; ++i)
        {
            if (text[i] == ' ')
                continue;
            float angle = Mathf.Lerp(start, end, i / (float)(text.Length - 1));
            float radians = angle * Mathf.Deg2Rad;
            Component? label = Label(parent, radial, text[i].ToString(), new Vector2(25, 28), origin + new Vector2(Mathf.Sin(radians), Mathf.Cos(radians)) * radius, fontSize);
            if (label)
                label.transform.localRotation = Quaternion.Euler(0, 0, reverse ? 180 - angle : -angle);
        }
    }

    internal static void Update(Player player, ItemDrop.ItemData tool)
    {
        Ensure();
        if (!arrows)
            return;
        // Opacity is full while the reserved controls are active; otherwise it follows the popup
        // curve while bow and arrow controls apply; otherwise it is zero.
        float targetAlpha = ReservedGear.ControlsActive() ? 1f :
            ReservedGear.BowArrowControls(player) ? PopupAlpha(Time.unscaledTime - flashStarted) : 0f;
        bool visible = targetAlpha > 0f;
        if (arrowFade && arrowFade.alpha != targetAlpha)
            arrowFade.alpha = targetAlpha;
        // Runs before the early return below, so the disc is hidden whenever the weapon wheel is
        // closed, even while the arrow slot is hidden.
        if (center && !ReservedGear.WeaponWheelOpen())
            center.gameObject.SetActive(false);
        if (arrows.gameObject.activeSelf != visible)
            arrows.gameObject.SetActive(visible);
        if (!visible)
            return;

        ItemDrop.ItemData? arrow = player.GetAmmoItem();
        // Ammo that is not an arrow is shown as empty.
        if (!ReservedGear.IsArrow(arrow))
            arrow = null;
        SetItem(arrowIcon!, arrowName, arrow);
        SetText(arrowCount, arrow == null ? "" : arrow.m_stack.ToString());
        // The disc is also hidden when the radial menu is inactive or is not showing weapons.
        if (center && (!owner!.m_radialMenu.Active || !DirectWeaponsPatch.IsWeapons(owner.m_radialMenu)))
            center.gameObject.SetActive(false);
    }

    /// <summary>
    /// Fades in smoothly over the first 0.15 s, stays full until 0.8 s, fades out over the last 0.2
    /// s, and is 0 outside [0, 1). At 0.075 s, min(0.5, 4.625) = 0.5 and SmoothStep keeps it at
    /// 0.5; at 0.9 s, 0.1 / 0.2 also gives 0.5.
    /// </summary>
    internal static float PopupAlpha(float elapsed)
    {
        if (elapsed < 0f || elapsed >= 1f)
            return 0f;
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(elapsed / .15f, (1f - elapsed) / .2f)));
    }

    internal static void FlashArrows()
    {
        Ensure();
        if (!arrows)
            return;
        Canvas? canvas = owner!.m_radialMenu.GetComponentInParent<Canvas>();
        if (!canvas)
            return;
        arrows.SetParent(canvas.rootCanvas.transform, false);
        // The bottom-right anchor, top-left pivot and position (-d-1, d+1) dock the slot in the
        // screen corner. A 224-unit slot spans x -225 to -1 and y 1 to 225 from that corner, one
        // unit inside both edges.
        arrows.anchorMin = arrows.anchorMax = new Vector2(1f, 0f);
        arrows.pivot = new Vector2(0f, 1f);
        float diameter = arrows.sizeDelta.x;
        arrows.anchoredPosition = new Vector2(-diameter - 1f, diameter + 1f);
        // Recording the time restarts the popup curve that Update applies.
        flashStarted = Time.unscaledTime;
    }

    internal static void Center(RadialBase radial, RectTransform container, ItemDrop.ItemData? tool)
    {
        // Only weapons radials get the disc; any other radial hides it.
        if (!DirectWeaponsPatch.IsWeapons(radial))
        {
            if (center)
                center.gameObject.SetActive(false);
            return;
        }
        Ensure();
        if (!center)
        {
            center = Rect(container, "ControllerToolCenter", new Vector2(320, 320), Vector2.zero);
            Image disc = center.gameObject.AddComponent<Image>();
            disc.sprite = Circle();
            disc.raycastTarget = false;
            toolIcon = Image(center, "ToolIcon", new Vector2(252, 252), new Vector2(0, -8), null);
            toolName = Label(center, radial, "Tools", new Vector2(280, 23), new Vector2(0, -126), 16);
            Arc(center, radial, "R1 CYCLE", 139, -34, 34, Vector2.zero, 19, false);
        }
        // Inside the wheel, the arrow slot's top-left corner sits on the container's center, so
        // the slot extends right and down from the middle of the wheel.
        if (arrows && arrows.parent != container)
        {
            arrows.SetParent(container, false);
            arrows.anchorMin = arrows.anchorMax = new Vector2(.5f, .5f);
            arrows.pivot = new Vector2(0, 1);
            arrows.anchoredPosition = Vector2.zero;
        }
        if (center.parent != container)
        {
            center.SetParent(container, false);
            center.anchoredPosition = Vector2.zero;
        }
        if (!center.gameObject.activeSelf)
            center.gameObject.SetActive(true);
        // A tool that ReservedGear.Usable rejects is replaced by ReservedGear.DefaultTool.
        if (!ReservedGear.Usable(tool))
            tool = ReservedGear.DefaultTool();
        SetItem(toolIcon!, toolName, tool);
    }

    /// <summary>
    /// Moves both overlays from the container to the radial's own transform and hides them, so they
    /// are no longer among the container's children.
    /// </summary>
    internal static void BeforeClear(RadialBase radial, RectTransform container)
    {
        if (center && center.parent == container)
        {
            center.SetParent(radial.transform, false);
            center.gameObject.SetActive(false);
        }
        if (arrows && arrows.parent == container)
        {
            arrows.SetParent(radial.transform, false);
            arrows.gameObject.SetActive(false);
        }
    }
}
