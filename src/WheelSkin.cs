/*
 * Dresses the weapon and food radial wheels in wood: each visible element gets a wedge image
 * behind it, and weapon elements also get a numeral. Wedge sprites are cached by outer radius and
 * kind, where kinds 0–7 are the eight sectors, 8 is a round centre piece and 9 is a corner arrow
 * panel. A sprite comes from an embedded PNG when one matches, or else is rasterised from a
 * distance field with nail heads and inventory wood grain. Arrange puts weapon elements in slot
 * order before layout, Apply keeps the skins in step with element positions, and WarmOne can
 * spread sprite creation over frames.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

/// <summary>
/// Before the layout runs, clears StartOffset on the weapons wheel, the same value Arrange sets, so
/// the slot order it builds stays as laid out.
/// </summary>
[HarmonyPatch(typeof(RadialBase), "SetRadialLayout")]
static class WeaponWheelNorthOrderPatch
{
    [HarmonyPrefix]
    static void Prefix(RadialBase __instance)
    {
        if (DirectWeaponsPatch.IsWeapons(__instance))
            __instance.StartOffset = 0;
    }
}

static class WheelSkin
{
    /// <summary>
    /// The reflected ImageConversion.LoadImage, found by type name on the first baked load and then
    /// reused.
    /// </summary>
    static MethodInfo loadImage;
    /// <summary>
    /// The next kind to warm, counting 0 to 9; warming stops once it reaches 10.
    /// </summary>
    static int warmKind;
    internal static void WarmOne()
    {
        // Builds at most one sprite per frame, and only at the 405 radius the baked files match,
        // so sprites are ready before the wheel opens.
        if (!RadialData.SO || Mathf.Abs(OuterRadius - 405f) > .01f || warmKind >= 10 || warmFrame == Time.frameCount) return;
        warmFrame = Time.frameCount;
        Sprite(warmKind++);
    }
    static Sprite Baked(int kind, float outer)
    {
        // Baked sector and arrow images fit only a 405 outer radius, but the centre piece has
        // fixed 320-unit geometry, so it can be loaded at any radius.
        if (kind != 8 && Mathf.Abs(outer - 405f) > .01f) return null;
        using (Stream stream = typeof(WheelSkin).Assembly.GetManifestResourceStream("ControllerForge.WheelTextures." + kind + ".png"))
        {
            if (stream == null) return null;
            var started = WheelPerformance.Start();
            if (loadImage == null) loadImage = AccessTools.Method(AccessTools.TypeByName("UnityEngine.ImageConversion"), "LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (loadImage == null) return null;
            using (MemoryStream compressed = new MemoryStream())
            {
                stream.CopyTo(compressed);
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
                // The final true asks LoadImage to make the texture non-readable after upload; a
                // failed decode destroys the texture and falls back to generation.
                if (!(bool)loadImage.Invoke(null, new object[] { texture, compressed.ToArray(), true }))
                {
                    UnityEngine.Object.Destroy(texture);
                    return null;
                }
                Sprite result = UnityEngine.Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
                WheelPerformance.Write("Load baked wheel texture " + kind + ": " + WheelPerformance.Ms(WheelPerformance.Milliseconds(started)) + ".");
                return result;
            }
        }
    }
    /// <summary>
    /// The element collection of RadialBase, read by reflection in Apply.
    /// </summary>
    static readonly FieldInfo Elements = AccessTools.Field(typeof(RadialBase), "m_elements");
    /// <summary>
    /// Wedge image per element; entries whose element or image was destroyed are pruned in Apply.
    /// </summary>
    static readonly Dictionary<RadialMenuElement, Image> skins = new Dictionary<RadialMenuElement, Image>();
    static readonly Dictionary<RadialMenuElement, Component> numbers = new Dictionary<RadialMenuElement, Component>();
    /// <summary>
    /// Keyed by the packed radius and kind built in Sprite.
    /// </summary>
    static readonly Dictionary<long, Sprite> sprites = new Dictionary<long, Sprite>();
    /// <summary>
    /// The wheel's outer edge, 85 units past the element ring: the default 240 gives 325, and an
    /// ElementsDistance of 320 gives the 405 the baked files use.
    /// </summary>
    internal static float OuterRadius { get { return (RadialData.SO ? RadialData.SO.ElementsDistance : 240f) + 85f; } }
    static int warmFrame = -1;
    static readonly FieldInfo ItemData = AccessTools.Field(typeof(ItemElement), "m_data");
    /// <summary>
    /// Angle is measured clockwise from straight up, then rounded to the nearest 45° slot and given
    /// as 1–8: (0,1) gives 1, (1,0) gives 3, and 350° rounds to 8, which wraps to 1.
    /// </summary>
    internal static int Number(Vector2 position) { return Mathf.RoundToInt(Mathf.Repeat(Mathf.Atan2(position.x, position.y) * Mathf.Rad2Deg, 360f) / 45f) % 8 + 1; }
    /// <summary>
    /// Same shape as the kind 9 distance field: a square of side outer+24, keeping only the part
    /// beyond 48% of it on both axes and outside a circle of radius outer+13.
    /// </summary>
    internal static bool ArrowContains(float x, float down, float outer) { float size = outer + 24f; return x <= size && down <= size && x >= .48f * size && down >= .48f * size && x * x + down * down >= (outer + 13f) * (outer + 13f); }

    /// <summary>
    /// Reads the inventory frame's pixels once, then samples only its middle 80% so the frame's
    /// border never shows; alpha is forced to 1.
    /// </summary>
    static Color Wood(float u, float v)
    {
        if (wood == null)
        {
            var started = WheelPerformance.Start();
            Texture2D source = DualInventory.Frame().texture;
            woodWidth = source.width; woodHeight = source.height; wood = source.GetPixels32();
            WheelPerformance.Write("Inventory wood load/read " + WheelPerformance.Ms(WheelPerformance.Milliseconds(started)) + " (" + woodWidth + "x" + woodHeight + ").");
        }
        int x = Mathf.Clamp((int)((.1f + .8f * u) * woodWidth), 0, woodWidth - 1), y = Mathf.Clamp((int)((.1f + .8f * v) * woodHeight), 0, woodHeight - 1);
        Color color = wood[y * woodWidth + x]; color.a = 1; return color;
    }
    static Color32[] wood; static int woodWidth, woodHeight;
    /// <summary>
    /// The distance is in sprite units measured inward from the shape's edge.
    /// </summary>
    static Color Surface(float distance, float u, float v)
    {
        if (distance < 0) return Color.clear;
        // Bands from the edge inward: dark outline, light highlight, a bevel fading over 2.3
        // units, a dark groove, then wood grain.
        Color color = distance < 1 ? new Color(.22f, .12f, .045f) : distance < 2.2f ? new Color(.91f, .74f, .45f) : distance < 4.5f ? Color.Lerp(new Color(.68f, .45f, .19f), new Color(.38f, .24f, .1f), (distance - 2.2f) / 2.3f) : distance < 5.5f ? new Color(.1f, .065f, .035f) : Wood(u, v);
        // Alpha ramps from 0 to 1 over the first unit, which smooths the edge.
        color.a = Mathf.Clamp01(distance); return color;
    }
    internal static Sprite Sprite(int kind)
    {
        float outer = OuterRadius;
        // Packs the rounded radius times 100 above four low bits that hold the kind (0–9 fit):
        // radius 405 and kind 3 give 40500<<4|3.
        long key = ((long)Mathf.RoundToInt(outer * 100f) << 4) | (uint)kind; Sprite cached;
        if (sprites.TryGetValue(key, out cached)) return cached;
        cached = Baked(kind, outer); if (cached) { sprites[key] = cached; return cached; }
        var generationStarted = WheelPerformance.Start();
        // Sectors and the arrow render at 640 px, the centre at 384 px; scale turns pixels into
        // units over limit, which is the full wheel diameter for a sector.
        int size = kind == 8 ? 384 : 640;
        float limit = kind == 8 ? 320 : kind == 9 ? outer + 24 : outer * 2, scale = limit / size;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
        Color[] colors = new Color[size * size]; var nails = Nails(kind, outer);
        for (int row = 0; row < size; row++) for (int column = 0; column < size; column++)
        {
            // Each shape has its own signed distance: the centre is a circle of radius 159; a
            // sector lies between radius 169 and the outer rim and within 21.3° of its centre
            // angle, which leaves a small gap to the next 45° sector; the arrow uses the edges
            // ArrowContains tests.
            float x = (column + .5f) * scale, y = (row + .5f) * scale, distance;
            if (kind == 8) distance = 159f - Vector2.Distance(new Vector2(x, y), new Vector2(160, 160));
            else if (kind == 9) { float right = limit - y; distance = Mathf.Min(Mathf.Min(limit - x, limit - right), Mathf.Min(Mathf.Min(x - .48f * limit, right - .48f * limit), Mathf.Sqrt(x * x + right * right) - outer - 13)); }
            else { float dx = x - outer, dy = y - outer, radius = Mathf.Sqrt(dx * dx + dy * dy), angle = Mathf.Atan2(dx, dy) * Mathf.Rad2Deg; float edge = Mathf.Abs(Mathf.DeltaAngle(kind * 45f, angle)); distance = Mathf.Min(Mathf.Min(radius - 169, outer - radius), radius * Mathf.Sin((21.3f - edge) * Mathf.Deg2Rad)); }
            Color color = Surface(distance, (float)column / size, (float)row / size);
            // Nails are drawn only inside the shape, so none shows outside its edge.
            if (distance >= 0) color = NailColor(x, y, nails, color);
            colors[row * size + column] = color;
        }
        double rasterMs = WheelPerformance.Milliseconds(generationStarted);
        // No mipmaps, and the pixel copy is dropped after upload, so the colour array is not held
        // twice.
        var uploadStarted = WheelPerformance.Start(); texture.SetPixels(colors); texture.Apply(false, true);
        cached = UnityEngine.Sprite.Create(texture, new Rect(0, 0, size, size), new Vector2(.5f, .5f), 100); sprites[key] = cached;
        string label = kind == 9 ? "arrow panel" : kind == 8 ? "tool center" : "weapon sector " + (kind + 1);
        WheelPerformance.Write("Generate " + label + " " + size + "x" + size + ", radius " + outer + ": raster " + WheelPerformance.Ms(rasterMs) + ", upload/sprite " + WheelPerformance.Ms(WheelPerformance.Milliseconds(uploadStarted)) + ", total " + WheelPerformance.Ms(WheelPerformance.Milliseconds(generationStarted)) + ".");
        return cached;
    }

    static List<Vector2> Nails(int kind, float outer)
    {
        List<Vector2> result = new List<Vector2>();
        // Sectors get four nails, two angles ±16° from the centre at two radii; the centre piece
        // gets eight on a 150-unit circle; the arrow gets three near its corners.
        if (kind < 8) { foreach (float radius in new[] { 183f, outer - 14 }) foreach (float offset in new[] { -16f, 16 }) { float angle = (kind * 45 + offset) * Mathf.Deg2Rad; result.Add(new Vector2(outer + Mathf.Sin(angle) * radius, outer + Mathf.Cos(angle) * radius)); } }
        else if (kind == 8) for (int n = 0; n < 8; n++) { float angle = n * 45 * Mathf.Deg2Rad; result.Add(new Vector2(160 + Mathf.Sin(angle) * 150, 160 + Mathf.Cos(angle) * 150)); }
        else { float side = outer + 24; result.Add(new Vector2(side - 10, 10)); result.Add(new Vector2(.48f * side + 10, 10)); result.Add(new Vector2(side - 10, .52f * side - 10)); }
        return result;
    }
    static Color NailColor(float x, float y, List<Vector2> nails, Color baseColor)
    {
        foreach (Vector2 nail in nails)
        {
            float dx = x - nail.x, dy = y - nail.y, distance = dx * dx + dy * dy;
            // Only nails within 6 units count (squared distance 36), and the first one found
            // decides the colour.
            if (distance > 36) continue;
            float d = Mathf.Sqrt(distance);
            // A shadow ring from 4.4 to 6 units darkens the surface, by 65% at 4.4 down to none at
            // 6.
            if (d > 4.4f) return Color.Lerp(baseColor, new Color(.035f, .025f, .016f), .65f * (6 - d) / 1.6f);
            // The head is lit toward the upper left: light grows with dy and falls with dx.
            float light = Mathf.Clamp01(.52f + (dy - dx) / 10f);
            return d > 3.5f ? new Color(.15f, .11f, .065f) : Color.Lerp(new Color(.28f, .23f, .16f), new Color(.82f, .76f, .61f), light);
        }
        return baseColor;
    }

    internal static void Arrange(RadialBase radial, List<RadialMenuElement> elements)
    {
        // Only the weapons wheel is rearranged, and only when an empty-slot template exists to
        // copy.
        if (!DirectWeaponsPatch.IsWeapons(radial) || !RadialData.SO.EmptyElement) return;
        radial.StartOffset = 0;
        // Without the dual inventory, the list is just padded with empty copies to eight slots.
        if (!DualInventory.Enabled)
        {
            while (elements.Count < 8) elements.Add(UnityEngine.Object.Instantiate(RadialData.SO.EmptyElement));
            return;
        }
        Dictionary<ItemDrop.ItemData, RadialMenuElement> current = new Dictionary<ItemDrop.ItemData, RadialMenuElement>();
        // Maps each item to the element that shows it, so elements can be reused by item; elements
        // without item data are not kept when the list is rebuilt.
        foreach (RadialMenuElement element in elements) { ItemElement item = element as ItemElement; ItemDrop.ItemData data = item ? ItemData.GetValue(item) as ItemDrop.ItemData : null; if (data != null) current[data] = element; }
        List<ItemDrop.ItemData> slots = DualInventory.WeaponSlots(); elements.Clear();
        // Slots are taken in WeaponSlots order, and a null slot, or an item with no element, gets
        // a fresh empty copy.
        foreach (ItemDrop.ItemData data in slots) { RadialMenuElement replacement; elements.Add(data != null && current.TryGetValue(data, out replacement) ? replacement : UnityEngine.Object.Instantiate(RadialData.SO.EmptyElement)); }
    }

    internal static void Apply(RadialBase radial)
    {
        bool weapons = DirectWeaponsPatch.IsWeapons(radial);
        if (!weapons && !FoodWheel.IsFood(radial)) return;
        RadialArray<RadialMenuElement> visible = Elements.GetValue(radial) as RadialArray<RadialMenuElement>;
        if (visible == null) return;
        // Above 24 entries, removes pairs whose element or image Unity has destroyed, from both
        // dictionaries.
        if (skins.Count > 24) { List<RadialMenuElement> dead = new List<RadialMenuElement>(); foreach (KeyValuePair<RadialMenuElement, Image> pair in skins) if (!pair.Key || !pair.Value) dead.Add(pair.Key); foreach (RadialMenuElement element in dead) { skins.Remove(element); numbers.Remove(element); } }
        for (int index = 0; index < visible.Count; index++)
        {
            RadialMenuElement element = visible.GetElement(index);
            if (!element) continue;
            Vector2 localPosition = element.LocalPosition;
            int kind = Number(localPosition);
            Image skin;
            // A wedge is created on first sight or if its image was destroyed; because it is a
            // child of the element, it moves and dies with it.
            if (!skins.TryGetValue(element, out skin) || !skin)
            {
                GameObject created = new GameObject("ControllerWoodWedge", typeof(RectTransform), typeof(Image));
                RectTransform rect = (RectTransform)created.transform; rect.SetParent(element.transform, false);
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                // Sized to the whole wheel and offset by minus the element's position, its centre
                // sits on the wheel centre, so the full-wheel sector sprite lines up; as first
                // sibling it draws behind the element's content.
                rect.sizeDelta = Vector2.one * (2 * OuterRadius);
                rect.anchoredPosition = -localPosition; rect.SetAsFirstSibling();
                skin = created.GetComponent<Image>(); skin.sprite = Sprite(kind - 1); skin.raycastTarget = false; skins[element] = skin;
                if (weapons)
                {
                    // The numeral sits 20 units inside the outer rim, in the element's direction.
                    Component numeral = ReservedGearHud.Label(element.transform, radial, kind.ToString(), new Vector2(36, 32), localPosition.normalized * (OuterRadius - localPosition.magnitude - 20), 22);
                    if (numeral is Graphic graphic) graphic.color = new Color(.62f, .83f, 1f, 1f);
                    numbers[element] = numeral;
                }
            }
            ((RectTransform)skin.transform).anchoredPosition = -localPosition;
            // Set every call because the slot angle or the radius, and so the cached sprite, can
            // change.
            Sprite desired = Sprite(kind - 1);
            if (skin.sprite != desired) skin.sprite = desired;
            Component number; if (numbers.TryGetValue(element, out number) && number)
            {
                // The same element can show in either wheel, so the numeral is shown only for
                // weapons.
                if (number.gameObject.activeSelf != weapons) number.gameObject.SetActive(weapons);
                ReservedGearHud.SetText(number, kind.ToString());
                ((RectTransform)number.transform).anchoredPosition = localPosition.normalized * (OuterRadius - localPosition.magnitude - 20);
            }
            // The element's own background is hidden so the wedge shows, and the selected one is
            // tinted warm.
            if (element.Background) element.Background.enabled = false;
            skin.color = element.Selected ? new Color(1f, .86f, .6f, 1f) : Color.white;
        }
    }
}
