/*
 * Reshapes the crafting panel and reroutes controller input through Harmony patches on game
 * classes. Two postfixes on CraftingSkin.Apply resize the crafting frame, adding room for a
 * generated d-pad icon when category tabs show, and shrink and restack the recipe rows. A prefix
 * on Selectable.OnMove and a transpiler on TabHandler.Update confine d-pad and stick navigation in
 * the build menu. Transpilers on PlayerController.FixedUpdate and Minimap.Update turn the view
 * button into crouch while DefaultControllerInput.GameplayCrouch holds. WheelInput binds ZInput's
 * static button queries as delegates, and a Player.Update postfix drives the per-frame shortcuts,
 * including the d-pad-up slot-eight shortcut whose time window suppresses duplicate hotbar use.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

using UnityEngine.EventSystems;


/// <summary>
/// Runs after CraftingSkin.Apply. Harmony hands Apply's argument named gui to Postfix by matching
/// the parameter name, and each layout value is set absolutely, so repeated Apply calls do not
/// accumulate.
/// </summary>
[HarmonyPatch(typeof(CraftingSkin), "Apply")]
internal static class CraftingHeaderDPadPatch
{
    /// <summary>
    /// Extra height used while category tabs are visible. It grows the frame and header and pushes
    /// the lower children down by the same amount.
    /// </summary>
    private const float AddedHeight = 80f;
    private static readonly FieldInfo CraftingPanel = AccessTools.Field(typeof(InventoryGui), "m_crafting");
    private static Sprite dpadSprite;
    private static Texture2D dpadTexture;
    /// <summary>
    /// Last d-pad RectTransform handled by Postfix, kept so Dispose can destroy it.
    /// </summary>
    private static RectTransform icon;

    /// <summary>
    /// Plus shape in a 96x96 grid with a 3-pixel margin: the 3..92 box intersected with a vertical
    /// bar at x 32..63 or a horizontal bar at y 32..63. (10,40) is inside and (10,10) is outside.
    /// Coordinates like -1 or 96 return false, so neighbour tests at the border need no bounds
    /// check.
    /// </summary>
    private static bool InsideCross(int x, int y)
    {
        return x >= 3 && x < 93 && y >= 3 && y < 93 &&
            (x >= 32 && x < 64 || y >= 32 && y < 64);
    }

    /// <summary>
    /// Builds the texture once and caches it. Unity's bool test is false for a destroyed sprite, so
    /// a destroyed or cleared cache is rebuilt on the next call.
    /// </summary>
    private static Sprite DPadSprite()
    {
        if (dpadSprite) return dpadSprite;
        dpadTexture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        dpadTexture.name = "ControllerForge_CraftingDPad";
        dpadTexture.wrapMode = TextureWrapMode.Clamp;
        dpadTexture.filterMode = FilterMode.Bilinear;

        // Pixels skipped by the cross test keep default(Color), which is all zero and therefore
        // transparent.
        Color[] pixels = new Color[96 * 96];
        for (int y = 0; y < 96; y++)
            for (int x = 0; x < 96; x++)
            {
                if (!InsideCross(x, y)) continue;
                // A pixel with any 4-neighbour outside the cross forms the one-pixel outline, and
                // a pixel within two steps forms a second darker ring. The ternary below gives
                // edge precedence over shadow, shadow over rope, and rope over the fill.
                bool edge = !InsideCross(x - 1, y) || !InsideCross(x + 1, y) ||
                    !InsideCross(x, y - 1) || !InsideCross(x, y + 1);
                bool shadow = !InsideCross(x - 2, y) || !InsideCross(x + 2, y) ||
                    !InsideCross(x, y - 2) || !InsideCross(x, y + 2);
                // Outlines the central 32..63 square where the two bars overlap.
                bool rope = (x == 32 || x == 63) && y >= 32 && y < 64 ||
                    (y == 32 || y == 63) && x >= 32 && x < 64;
                // Deterministic speckle: the modulo yields 0..18, so 0 to about 0.019 is added to
                // the fill. At (1,1): 17+29+3=49, 49%19=11, 11/950≈0.0116.
                float grain = (x * 17 + y * 29 + x * y * 3) % 19 / 950f;
                Color color = edge ? new Color(0.7f, 0.53f, 0.30f, 1f) :
                    shadow ? new Color(0.35f, 0.31f, 0.23f, 1f) :
                    rope ? new Color(0.37f, 0.30f, 0.20f, 1f) :
                        new Color(0.13f + grain, 0.14f + grain, 0.15f + grain, 1f);
                // Each triangle has its apex at the outer end (x 12 on the left, 84 on the right)
                // and widens inward. At x=26 the half-height is 14*0.65=9.1, so rows 39..57 are
                // covered, all inside the horizontal bar. Arrow pixels override every other
                // colour.
                bool arrowLeft = x >= 12 && x <= 26 && Mathf.Abs(y - 48) <= (x - 12) * 0.65f;
                bool arrowRight = x >= 70 && x <= 84 && Mathf.Abs(y - 48) <= (84 - x) * 0.65f;
                if (arrowLeft || arrowRight) color = new Color(0.94f, 0.85f, 0.62f, 1f);
                pixels[y * 96 + x] = color;
            }

        dpadTexture.SetPixels(pixels);
        // No mipmap update, and the texture is made unreadable, which frees the CPU-side copy.
        // After this call SetPixels on it would fail.
        dpadTexture.Apply(false, true);
        // Uses the whole texture with a centred pivot at 100 pixels per unit.
        dpadSprite = Sprite.Create(
            dpadTexture,
            new Rect(0f, 0f, 96f, 96f),
            new Vector2(.5f, .5f),
            100f);
        return dpadSprite;
    }

    /// <summary>
    /// Sets the height, then places children named ControllerCraftNail by their order among such
    /// children. Index 0 goes top-left (8,-8), 1 top-right (width-20,-8), 2 bottom-left, and 3
    /// bottom-right. With height 730 the bottom nails sit at y -710.
    /// </summary>
    private static void ResizeFrame(RectTransform rect, float height)
    {
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        int index = 0;
        foreach (Transform child in rect)
        {
            if (child.name != "ControllerCraftNail") continue;
            RectTransform nail = child as RectTransform;
            if (nail)
                nail.anchoredPosition = new Vector2(
                    index % 2 == 0 ? 8f : rect.rect.width - 20f,
                    index < 2 ? -8f : -height + 20f);
            index++;
        }
    }

    [HarmonyPostfix]
    private static void Postfix(InventoryGui gui)
    {
        // Does nothing when there is no gui or when the InventoryPanels.Crafting flag is off.
        if (!gui || !InventoryPanels.Crafting) return;
        RectTransform craft = CraftingPanel.GetValue(gui) as RectTransform;
        RectTransform skin = craft
            ? craft.Find("ControllerCraftSkin") as RectTransform
            : null;
        RectTransform header = skin
            ? skin.Find("ControllerCraftHeader") as RectTransform
            : null;
        RectTransform categories = skin
            ? skin.Find("ControllerForgeCategories") as RectTransform
            : null;
        RectTransform recipes = skin
            ? skin.Find("ControllerCraftRecipes") as RectTransform
            : null;
        RectTransform details = skin
            ? skin.Find("ControllerCraftDetails") as RectTransform
            : null;
        // If any named child is missing, neither the layout nor the d-pad is touched.
        if (!skin || !header || !categories || !recipes || !details) return;

        bool visible = CraftingCategories.TabsVisible;
        // With tabs visible the panel becomes 730 tall, the header 150, categories y -166, and
        // recipes and details y -210. Hidden tabs restore 650, 70, -86 and -130.
        float offset = visible ? AddedHeight : 0f;
        craft.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 650f + offset);
        ResizeFrame(skin, 650f + offset);
        ResizeFrame(header, 70f + offset);
        categories.anchoredPosition = new Vector2(12f, -86f - offset);
        recipes.anchoredPosition = new Vector2(12f, -130f - offset);
        details.anchoredPosition = new Vector2(338f, -130f - offset);

        // Reuses an existing d-pad found by name so repeated Apply calls do not stack copies. A
        // new one is created only while tabs are visible.
        RectTransform dpad = header.Find("ControllerForge_CraftingDPad")
            as RectTransform;
        if (!dpad && visible)
        {
            GameObject gameObject = new GameObject(
                "ControllerForge_CraftingDPad",
                typeof(RectTransform),
                typeof(Image));
            dpad = gameObject.transform as RectTransform;
            dpad.SetParent(header, false);
            Image image = gameObject.GetComponent<Image>();
            image.sprite = DPadSprite();
            // The icon is decorative, so pointer raycasts pass through it.
            image.raycastTarget = false;
        }
        // Tabs are hidden and no icon was ever made, so there is nothing to hide.
        if (!dpad) return;
        icon = dpad;

        dpad.gameObject.SetActive(visible);
        if (!visible) return;
        // Anchored to the header's top centre with a top pivot, 70 units down. The 72-unit icon
        // therefore sits below the original 70-unit header strip, inside the 80 units added.
        dpad.anchorMin = dpad.anchorMax = new Vector2(.5f, 1f);
        dpad.pivot = new Vector2(.5f, 1f);
        dpad.anchoredPosition = new Vector2(0f, -70f);
        dpad.sizeDelta = new Vector2(72f, 72f);
        // The x local scale becomes the lossy y/x ratio, so a non-uniformly stretched header still
        // draws the icon square. With lossy scale (2,1) the local x becomes 0.5 and the effective
        // x becomes 1. Near-zero x falls back to 1 to avoid dividing by it.
        float headerScale = Mathf.Abs(header.lossyScale.x);
        float craftScale = Mathf.Abs(header.lossyScale.y);
        dpad.localScale = new Vector3(
            headerScale > .0001f ? craftScale / headerScale : 1f,
            1f,
            1f);
        dpad.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Destroys the icon, sprite and texture and clears the fields, so a later Postfix builds fresh
    /// ones. Unity's Destroy takes effect at the end of the frame.
    /// </summary>
    internal static void Dispose()
    {
        if (icon) UnityEngine.Object.Destroy(icon.gameObject);
        if (dpadSprite) UnityEngine.Object.Destroy(dpadSprite);
        if (dpadTexture) UnityEngine.Object.Destroy(dpadTexture);
        icon = null;
        dpadSprite = null;
        dpadTexture = null;
    }
}

/// <summary>
/// Second postfix on the same Apply call. It shrinks recipe rows to 75% and restacks them 72 units
/// apart.
/// </summary>
[HarmonyPatch(typeof(CraftingSkin), "Apply")]
internal static class CraftingRecipeRowScalePatch
{
    private const float RowScale = .75f;
    private const float RowSpacing = 72f;
    private static readonly FieldInfo RecipeRoot = AccessTools.Field(
        typeof(InventoryGui),
        "m_recipeListRoot");
    private static readonly FieldInfo RecipeSpacing = AccessTools.Field(
        typeof(InventoryGui),
        "m_recipeListSpace");

    [HarmonyPostfix]
    private static void Postfix(InventoryGui gui)
    {
        if (!gui || !InventoryPanels.Crafting) return;
        RectTransform root = RecipeRoot.GetValue(gui) as RectTransform;
        if (!root) return;

        // Writes RowSpacing into the private m_recipeListSpace field as well as using it for the
        // positions below.
        RecipeSpacing.SetValue(gui, RowSpacing);
        int visible = 0;
        foreach (Transform child in root)
        {
            RectTransform rect = child as RectTransform;
            // Inactive rows and children without an "icon" child are skipped and not counted. The
            // counted rows therefore stack without gaps.
            if (!rect || !rect.gameObject.activeSelf ||
                !rect.Find("icon")) continue;

            rect.localScale = new Vector3(RowScale, RowScale, 1f);
            // Half of the width left over after scaling. A root 300 wide with a row 320 wide (240
            // when scaled) gives 30.
            float slot = (root.rect.width - rect.rect.width * RowScale) * .5f;
            rect.anchoredPosition = new Vector2(slot, -visible * RowSpacing);
            visible++;
        }

        // The list is at least as tall as its parent, or 478 when there is no parent
        // RectTransform, and grows with the rows. Ten rows give max(478, 720)=720; three rows give
        // 478.
        RectTransform parent = root.parent as RectTransform;
        float frameHeight = parent ? parent.rect.height : 478f;
        root.SetSizeWithCurrentAnchors(
            RectTransform.Axis.Vertical,
            Mathf.Max(frameHeight, visible * RowSpacing));
    }
}

/// <summary>
/// Prefix on Selectable.OnMove that takes over d-pad and left-stick navigation for buttons inside
/// the build menu.
/// </summary>
[HarmonyPatch(typeof(Selectable), "OnMove")]
internal static class BuildMenuDirectionalLockPatch
{
    /// <summary>
    /// Bound once at type initialization to the static ZInput.GetJoyLeftStick. Creating the
    /// delegate throws if that method is absent or has another signature.
    /// </summary>
    private static readonly Func<Vector2> LeftStick =
        (Func<Vector2>)Delegate.CreateDelegate(
            typeof(Func<Vector2>),
            AccessTools.Method(AccessTools.TypeByName("ZInput"), "GetJoyLeftStick"));
    private static readonly FieldInfo FavoritesDropdown = AccessTools.Field(
        typeof(BuildUi),
        "m_favoritesDropdown");
    private static readonly MethodInfo DropdownIsOpen = AccessTools.Method(
        AccessTools.TypeByName("BuildUiFavoritesDropdown"),
        "IsOpen");
    private static readonly MethodInfo CurrentTag = AccessTools.Method(
        typeof(BuildUi),
        "GetCurrentTagButton");
    private static readonly FieldInfo PieceContainer = AccessTools.Field(
        typeof(BuildUi),
        "m_pieceButtonsContainer");
    /// <summary>
    /// Remembers the last piece and category visited, reset whenever a different BuildUi is seen.
    /// </summary>
    private static BuildUi owner;
    private static Selectable lastPiece;
    private static Selectable lastCategory;

    private static bool Usable(Selectable button)
    {
        // Passes only for a live, active-in-hierarchy, interactable button.
        return button && button.gameObject.activeInHierarchy && button.IsInteractable();
    }

    /// <summary>
    /// A piece carries BuildUiPieceButton and lies under the build UI's piece container.
    /// </summary>
    private static bool IsPiece(Selectable button, BuildUi ui)
    {
        return Usable(button) &&
            button.GetComponent<BuildUiPieceButton>() &&
            button.transform.IsChildOf(PieceContainer.GetValue(ui) as Transform);
    }

    private static bool IsCategory(Selectable button, BuildUi ui)
    {
        return Usable(button) &&
            button.GetComponent<BuildUiTagButton>() &&
            button.GetComponentInParent<BuildUi>() == ui;
    }

    private static Selectable Neighbor(Selectable button, MoveDirection direction)
    {
        switch (direction)
        {
            case MoveDirection.Left: return button.FindSelectableOnLeft();
            case MoveDirection.Right: return button.FindSelectableOnRight();
            case MoveDirection.Up: return button.FindSelectableOnUp();
            case MoveDirection.Down: return button.FindSelectableOnDown();
            default: return null;
        }
    }

    [HarmonyPrefix]
    private static bool Prefix(Selectable __instance, AxisEventData eventData)
    {
        // Returns true, letting the original OnMove run, whenever the build menu is not the active
        // context.
        BuildUi ui = __instance.GetComponentInParent<BuildUi>();
        if (!ui || !ui.isActiveAndEnabled || !Hud.IsPieceSelectionVisible() ||
            ui.SearchFieldFocused || Menu.IsVisible() || Game.IsPaused()) return true;
        // An open favorites dropdown keeps default navigation.
        object dropdown = FavoritesDropdown.GetValue(ui);
        if (dropdown != null &&
            (bool)DropdownIsOpen.Invoke(dropdown, null)) return true;

        // Neither a held d-pad direction nor a stick past magnitude 0.2 (squared 0.04) means
        // another source, such as keys, so the original runs. Stick (0.15,0.1) gives 0.0325 and
        // passes through.
        bool held = WheelInput.Held("JoyDPadLeft") ||
            WheelInput.Held("JoyDPadRight") ||
            WheelInput.Held("JoyDPadUp") ||
            WheelInput.Held("JoyDPadDown");
        Vector2 stick = LeftStick();
        if (!held && stick.sqrMagnitude <= .04f) return true;

        if (owner != ui)
        {
            owner = ui;
            lastPiece = null;
            lastCategory = null;
        }
        if (IsPiece(__instance, ui)) lastPiece = __instance;
        if (IsCategory(__instance, ui)) lastCategory = __instance;
        // D-pad Up and Down move between categories. Left and Right with the d-pad fall through to
        // Use below, so they are consumed and do nothing.
        if (held)
        {
            if (eventData.moveDir == MoveDirection.Up ||
                eventData.moveDir == MoveDirection.Down)
            {
                // Picks the current button if it is a category, else the remembered one, else the
                // game's current tag button.
                Selectable category = IsCategory(__instance, ui)
                    ? __instance
                    : lastCategory;
                if (!IsCategory(category, ui))
                {
                    GameObject current = CurrentTag.Invoke(ui, null) as GameObject;
                    category = current ? current.GetComponent<Selectable>() : null;
                }
                if (IsCategory(category, ui))
                {
                    // Steps to a neighbour only when the move starts on the category itself, and
                    // only if that neighbour is also a category. From a piece, the first press
                    // jumps back to the category without stepping.
                    if (__instance == category)
                    {
                        Selectable next = Neighbor(
                            category,
                            eventData.moveDir);
                        if (IsCategory(next, ui)) category = next;
                    }
                    category.Select();
                    lastCategory = category;
                }
            }
        }
        else if (!IsPiece(__instance, ui))
        {
            // The stick on a non-piece returns focus to the last piece, or to the first piece when
            // none is remembered.
            if (IsPiece(lastPiece, ui)) lastPiece.Select();
            else ui.SelectFirstPiece();
        }
        else
        {
            // The stick on a piece moves only to a neighbouring piece. At the grid's edge the
            // selection stays put.
            Selectable next = Neighbor(__instance, eventData.moveDir);
            if (IsPiece(next, ui)) next.Select();
        }
        // Marks the event consumed and returns false, so the original OnMove is skipped.
        eventData.Use();
        return false;
    }
}

/// <summary>
/// Rewrites TabHandler.Update so every ZInput.GetButtonDown call goes through Down with the handler
/// passed along.
/// </summary>
[HarmonyPatch(typeof(TabHandler), "Update")]
internal static class BuildMenuTopTabDirectionalLockPatch
{
    /// <summary>
    /// Inside the build menu, d-pad, left-stick and hotbar-bumper names read as not pressed, and
    /// any other Joy name is also false while a d-pad direction is held. Non-Joy names and handlers
    /// outside the build menu get the original result.
    /// </summary>
    private static bool Down(string name, TabHandler tabs)
    {
        if (tabs.GetComponentInParent<BuildUi>())
        {
            if (name.StartsWith("JoyDPad", StringComparison.Ordinal) ||
                name.StartsWith("JoyLStick", StringComparison.Ordinal) ||
                name == "JoyHotbarLeft" || name == "JoyHotbarRight") return false;
            if (name.StartsWith("Joy", StringComparison.Ordinal) &&
                (WheelInput.Held("JoyDPadLeft") || WheelInput.Held("JoyDPadRight") ||
                 WheelInput.Held("JoyDPadUp") || WheelInput.Held("JoyDPadDown")))
                return false;
        }
        return WheelInput.Down(name);
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo down = AccessTools.Method(
            typeof(BuildMenuTopTabDirectionalLockPatch),
            "Down");
        foreach (CodeInstruction instruction in instructions)
        {
            // Inserts ldarg.0 right before the call, so the stack holds (name, this) to match
            // Down(string, TabHandler). Labels move to the inserted load so branches that targeted
            // the call still push the handler first.
            if (instruction.operand is MethodInfo method &&
                method.DeclaringType.Name == "ZInput" &&
                method.Name == "GetButtonDown")
            {
                yield return new CodeInstruction(OpCodes.Ldarg_0)
                    .MoveLabelsFrom(instruction);
                instruction.operand = down;
            }
            yield return instruction;
        }
    }
}

/// <summary>
/// Static ZInput button queries bound as delegates when the type initializes. The class depends on
/// those methods existing with these exact signatures.
/// </summary>
internal static class WheelInput
{
    private static readonly Type input = AccessTools.TypeByName("ZInput");
    private static Func<string, bool> BindButton(string name)
    {
        return (Func<string, bool>)Delegate.CreateDelegate(
            typeof(Func<string, bool>),
            AccessTools.Method(input, name));
    }
    private static readonly Func<string, bool> down = BindButton("GetButtonDown");
    private static readonly Func<string, bool> held = BindButton("GetButton");
    private static readonly Func<string, bool> up = BindButton("GetButtonUp");
    private static readonly Func<string, float> timer =
        (Func<string, float>)Delegate.CreateDelegate(
            typeof(Func<string, float>),
            AccessTools.Method(input, "GetButtonLastPressedTimer"));

    internal static bool Down(string name) => down.Invoke(name);
    internal static bool Held(string name) => held.Invoke(name);
    internal static bool Up(string name) => up.Invoke(name);
    internal static float LastPressed(string name) => timer.Invoke(name);
}

/// <summary>
/// Reads specific gamepad buttons, preferring the Input System's Gamepad.current when that type
/// loads, then legacy joystick keys and ZInput actions.
/// </summary>
internal static class DefaultControllerInput
{
    /// <summary>
    /// Holds the Gamepad property for one button plus that control's wasPressedThisFrame and
    /// isPressed properties, along with fallback key and action names.
    /// </summary>
    private sealed class Button
    {
        private readonly PropertyInfo control;
        private readonly PropertyInfo pressed;
        private readonly PropertyInfo held;
        private readonly string legacyKey;
        private readonly string action;

        internal Button(string property, string key, string actionName)
        {
            legacyKey = key;
            action = actionName;
            control = GamepadType == null
                ? null
                : AccessTools.Property(GamepadType, property);
            if (control != null)
            {
                pressed = AccessTools.Property(control.PropertyType, "wasPressedThisFrame");
                held = AccessTools.Property(control.PropertyType, "isPressed");
            }
        }

        /// <summary>
        /// When a gamepad and its control exist, their answer is returned even if false. Otherwise
        /// the legacy key is tried, with exceptions from the legacy input path swallowed, and the
        /// result is OR'ed with the ZInput action. With no gamepad connected, current is null and
        /// the fallbacks decide.
        /// </summary>
        internal bool Read(bool edge)
        {
            object gamepad = Current == null ? null : Current.GetValue(null, null);
            object value = gamepad == null || control == null
                ? null
                : control.GetValue(gamepad, null);
            PropertyInfo property = edge ? pressed : held;
            if (value != null && property != null)
                return (bool)property.GetValue(value, null);

            bool legacy = false;
            try
            {
                legacy = edge
                    ? UnityInput.Current.GetKeyDown(legacyKey)
                    : UnityInput.Current.GetKey(legacyKey);
            }
            catch { }
            return legacy || (edge ? WheelInput.Down(action) : WheelInput.Held(action));
        }
    }

    /// <summary>
    /// Resolved by name, so it is null when the Input System assembly is absent, which leaves every
    /// control null.
    /// </summary>
    private static readonly Type GamepadType = AccessTools.TypeByName("UnityEngine.InputSystem.Gamepad");
    private static readonly PropertyInfo Current = GamepadType == null
        ? null
        : AccessTools.Property(GamepadType, "current");
    private static readonly Func<bool> ConsoleVisible =
        (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
            AccessTools.Method(AccessTools.TypeByName("Console"), "IsVisible"));
    private static readonly Func<bool> TextInputVisible =
        (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>),
            AccessTools.Method(AccessTools.TypeByName("TextInput"), "IsVisible"));
    /// <summary>
    /// Each entry pairs a Gamepad property, a legacy joystick key and a ZInput action for the same
    /// physical button.
    /// </summary>
    private static readonly Button leftStick =
        new Button("leftStickButton", "joystick button 8", "JoyLStick");
    private static readonly Button rightStick =
        new Button("rightStickButton", "joystick button 9", "JoyHide");
    private static readonly Button view =
        new Button("selectButton", "joystick button 6", "JoyMap");
    private static readonly Button start =
        new Button("startButton", "joystick button 7", "JoyMenu");

    internal static bool LeftStickDown => leftStick.Read(true);
    internal static bool LeftStickHeld => leftStick.Read(false);
    internal static bool RightStickDown => rightStick.Read(true);
    internal static bool ViewDown => view.Read(true);
    internal static bool ViewHeld => view.Read(false);
    internal static bool StartDown => start.Read(true);
    internal static bool TextEntryOpen => ConsoleVisible() || TextInputVisible();
    /// <summary>
    /// The order matters: IsGameplay confirms the local player exists before IsDead dereferences
    /// it.
    /// </summary>
    internal static bool GameplayCrouch
    {
        get
        {
            return DualInventory.Enabled && SlotEightShortcut.IsGameplay() &&
                !Player.m_localPlayer.IsDead() &&
                !Minimap.IsOpen() && !TextEntryOpen;
        }
    }
}

/// <summary>
/// Replaces the ZInput.GetButton call that directly follows ldstr "JoyCrouch" with CrouchHeld.
/// While GameplayCrouch holds, the view button drives crouch. Priority.First applies this
/// transpiler before others.
/// </summary>
[HarmonyPatch(typeof(PlayerController), "FixedUpdate")]
internal static class DefaultControllerCrouchPatch
{
    private static bool CrouchHeld(string name)
    {
        return DefaultControllerInput.GameplayCrouch
            ? DefaultControllerInput.ViewHeld
            : WheelInput.Held(name);
    }

    [HarmonyTranspiler]
    [HarmonyPriority(Priority.First)]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        // Holds the string pushed by the previous instruction only, so anything between the ldstr
        // and the call prevents a match.
        string literal = null;
        foreach (CodeInstruction instruction in instructions)
        {
            if (literal == "JoyCrouch" &&
                instruction.operand is MethodInfo method &&
                method.DeclaringType.Name == "ZInput" &&
                method.Name == "GetButton")
            {
                instruction.operand = AccessTools.Method(
                    typeof(DefaultControllerCrouchPatch),
                    "CrouchHeld");
            }
            literal = instruction.opcode == OpCodes.Ldstr
                ? instruction.operand as string
                : null;
            yield return instruction;
        }
    }
}

/// <summary>
/// Routes the GetButtonDown call following "JoyMap" through MapDown. While GameplayCrouch holds,
/// that call never opens the map, and the view button acts as crouch instead.
/// </summary>
[HarmonyPatch(typeof(Minimap), "Update")]
internal static class DefaultControllerMapPatch
{
    private static bool MapDown(string name)
    {
        return !DefaultControllerInput.GameplayCrouch && WheelInput.Down(name);
    }

    [HarmonyTranspiler]
    [HarmonyPriority(Priority.First)]
    private static IEnumerable<CodeInstruction> Transpiler(
        IEnumerable<CodeInstruction> instructions)
    {
        string literal = null;
        foreach (CodeInstruction instruction in instructions)
        {
            if (literal == "JoyMap" &&
                instruction.operand is MethodInfo method &&
                method.DeclaringType.Name == "ZInput" &&
                method.Name == "GetButtonDown")
            {
                instruction.operand = AccessTools.Method(
                    typeof(DefaultControllerMapPatch),
                    "MapDown");
            }
            literal = instruction.opcode == OpCodes.Ldstr
                ? instruction.operand as string
                : null;
            yield return instruction;
        }
    }
}

/// <summary>
/// Prefix that always returns false, fully replacing UpdateOfferShortcut.
/// </summary>
[HarmonyPatch(typeof(DualInventory), "UpdateOfferShortcut")]
internal static class DefaultControllerOfferPatch
{
    private static readonly FieldInfo Group = AccessTools.Field(
        typeof(InventoryGrid),
        "m_uiGroup");
    /// <summary>
    /// Bound to static HandleOfferShortcut(InventoryGrid). Its bool result is ignored here.
    /// </summary>
    private static readonly Func<InventoryGrid, bool> Handle =
        (Func<InventoryGrid, bool>)Delegate.CreateDelegate(
            typeof(Func<InventoryGrid, bool>),
            AccessTools.Method(typeof(DualInventory), "HandleOfferShortcut"));

    [HarmonyPrefix]
    private static bool Prefix(InventoryGrid grid)
    {
        // Only the player's own grid with no console or text input open proceeds.
        if (!DualInventory.IsPlayerGrid(grid) ||
            DefaultControllerInput.TextEntryOpen) return false;
        object group = Group.GetValue(grid);
        // The grid's UI group must exist and report IsActive through DualInventory.Get.
        if (group == null || !(bool)DualInventory.Get(group, "IsActive")) return false;
        // Either Ctrl key or a fresh view-button press triggers the offer action.
        if (UnityInput.Current.GetKeyDown("left ctrl") ||
            UnityInput.Current.GetKeyDown("right ctrl") ||
            DefaultControllerInput.ViewDown) Handle(grid);
        return false;
    }
}


/// <summary>
/// Per-frame shortcut driver for the local player only. When ChestButtons.Update returns true, the
/// later shortcuts are skipped that frame.
/// </summary>
[HarmonyPatch(typeof(Player), "Update")]
internal static class FoodWheelUpdatePatch
{
    [HarmonyPostfix]
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        ReservedGear.Update(__instance);
        if (ChestButtons.Update()) return;
        BowShortcut.Update(__instance);
        SlotEightShortcut.Update(__instance);
        FoodWheel.Update();
        BuildingToolToggle.Update(__instance);
    }
}

/// <summary>
/// D-pad up uses the DualInventory.Offering item. Each press, and each hotbar-bumper press seen by
/// BlockDefaultUse, opens a 0.65 s window in which the default hotbar use is blocked.
/// </summary>
internal static class SlotEightShortcut
{
    /// <summary>
    /// Wraps ZInput.GetButtonDown only to hold its MethodInfo, which is invoked by reflection with
    /// the reused dpadUp argument array.
    /// </summary>
    private static readonly HarmonyMethod buttonDown = new HarmonyMethod(
        AccessTools.Method(
            AccessTools.TypeByName("ZInput"),
            "GetButtonDown"));
    private static readonly object[] dpadUp = { "JoyDPadUp" };
    /// <summary>
    /// Starting at -1 forces a query on the first call.
    /// </summary>
    private static int checkedFrame = -1;
    private static bool warned;
    private static bool pressedThisFrame;
    private static float blockDefaultUntil;
    private static bool usingSlotEight;
    private static bool blockedLogged;

    internal static bool IsGameplay()
    {
        return Player.m_localPlayer && !InventoryGui.IsVisible() &&
            !Menu.IsVisible() && !Game.IsPaused() && !Hud.InRadial() &&
            !Hud.IsPieceSelectionVisible();
    }

    /// <summary>
    /// Queries the button at most once per frame, so every caller in that frame gets the same
    /// answer. A press during gameplay also opens the block window.
    /// </summary>
    internal static bool DPadUpPressed()
    {
        if (checkedFrame != Time.frameCount)
        {
            checkedFrame = Time.frameCount;
            pressedThisFrame = buttonDown.method != null &&
                (bool)buttonDown.method.Invoke(null, dpadUp);
            if (pressedThisFrame && IsGameplay()) MarkShortcut();
        }
        return pressedThisFrame;
    }

    internal static void MarkShortcut()
    {
        // Unscaled time ignores time scale. A press at 10.00 blocks until 10.65.
        blockDefaultUntil = Time.unscaledTime + 0.65f;
    }

    /// <summary>
    /// Returns false while the shortcut's own UseItem runs, so that use is not blocked. A hotbar
    /// bumper press blocks and starts the window: a press at t=5 keeps returning true until 5.65.
    /// </summary>
    internal static bool BlockDefaultUse()
    {
        if (!IsGameplay() || usingSlotEight) return false;
        if (DPadUpPressed() || Time.unscaledTime < blockDefaultUntil) return true;
        if (buttonDown.method == null) return false;
        bool hotbar = (bool)buttonDown.method.Invoke(null, new object[] { "JoyHotbarLeft" }) ||
            (bool)buttonDown.method.Invoke(null, new object[] { "JoyHotbarRight" });
        if (hotbar) MarkShortcut();
        return hotbar;
    }

    /// <summary>
    /// Logs only the first blocked use, so later indexes are never reported.
    /// </summary>
    internal static void LogBlockedUse(int index)
    {
        if (blockedLogged) return;
        blockedLogged = true;
        BepInEx.Logging.Logger.CreateLogSource("Controller Forge Hotbar")
            .LogInfo("Blocked duplicate hotbar use of slot " + index);
    }

    /// <summary>
    /// The finally clears usingSlotEight even if UseItem throws. The outer catch logs the first
    /// failure and silently swallows later ones. A null Offering does nothing.
    /// </summary>
    internal static void Update(Player player)
    {
        try
        {
            if (IsGameplay() && DPadUpPressed())
            {
                usingSlotEight = true;
                try
                {
                    ItemDrop.ItemData item = DualInventory.Offering;
                    if (item != null)
                        player.UseItem(player.GetInventory(), item, false);
                }
                finally
                {
                    usingSlotEight = false;
                }
            }
        }
        catch
        {
            if (warned) return;
            warned = true;
            BepInEx.Logging.Logger.CreateLogSource("Controller Forge Slot Eight")
                .LogError("D-pad up shortcut failed");
        }
    }
}
