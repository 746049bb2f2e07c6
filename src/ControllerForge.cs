/*
 * Adds controller-focused wheels, crafting tabs and a gear specs panel to Valheim as a BepInEx
 * plugin. Awake binds every setting, hands the logger to WheelPerformance, initializes
 * DualInventory and only then applies all Harmony patches in this assembly. Each frame, LateUpdate
 * may flip the specs setting, then refreshes the panel and advances WheelPerformance. OnDestroy
 * tears down the panel, crafting patch and storage view before removing the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// BepInEx refuses to load this plugin without the slots plugin, or alongside either listed
/// incompatible plugin.
/// </summary>
[BepInPlugin("valheim.controller.forge", "Controller Forge", "1.0.0")]
[BepInDependency("valheim.controller.forge.slots", BepInDependency.DependencyFlags.HardDependency)]
[BepInIncompatibility("valheim.controller.wheels")]
[BepInIncompatibility("shudnal.ExtraSlots")]
public sealed class ControllerForgePlugin : BaseUnityPlugin
{
    internal static ConfigEntry<bool> ShowGearSpecs;
    internal static ConfigEntry<bool> DirectWeapons, ShowAllCraftingTab;
    internal static ConfigEntry<float> WeaponSelectionTime;
    internal static ConfigEntry<float> FoodSelectionTime;
    private Harmony harmony;

    private void Awake()
    {
        // The logger is assigned first so WheelPerformance can log from patches applied later in
        // Awake.
        WheelPerformance.Log = Logger;
        DirectWeapons = Config.Bind("Wheels", "Weapon Button Opens Weapons", true, "Created by quaroTec. Controller setup: keep Steam Input ON and use the default Valheim controller layout. No custom F8 or Ctrl mappings are needed; reset earlier test layouts to the default. Open weapons and tools directly from the existing wheel action.");
        // AcceptableValueRange keeps both timing multipliers between 0.01 and 5.
        WeaponSelectionTime = Config.Bind("Selection Timing", "Weapon Selection Time Multiplier", 0.25f, new ConfigDescription("Weapon and tool selection duration relative to Valheim's hover selection time. Lower is faster. 0.25 is half the duration used in 1.1.31; 0.5 restores 1.1.31.", new AcceptableValueRange<float>(0.01f, 5f)));
        FoodSelectionTime = Config.Bind("Selection Timing", "Food Selection Time Multiplier", 1f, new ConfigDescription("Food and potion selection duration relative to Valheim's hover selection time. Lower is faster. 1 keeps the existing food selection timing. Does not change wheel opening time.", new AcceptableValueRange<float>(0.01f, 5f)));
        ShowAllCraftingTab = Config.Bind("Crafting", "Show All Recipes Tab", true, "Show All alongside Armor, Weapons and Arrows so food and other recipes remain reachable. Disable to show only the three category tabs; stations with no matching categories keep their normal recipe list.");
        ShowGearSpecs = Config.Bind("Gear Inventory", "Show Gear Specs", false, "Show the highlighted Gear item's specs in the bottom-left corner of the screen. Controller Start/Menu or F9 toggles this setting while the normal Gear inventory is open. Chest, Crafting and Supplies are unchanged.");
        Logger.LogInfo("Controller Forge 1.0.0 loaded");
        DualInventory.Initialize();
        // The instance is kept so OnDestroy can unpatch exactly what this plugin patched.
        harmony = new Harmony("valheim.controller.forge");
        // Patching comes last, so patched code finds the config entries already bound and
        // DualInventory initialized.
        harmony.PatchAll(typeof(ControllerForgePlugin).Assembly);
    }

    private void LateUpdate()
    {
        // The toggle needs the panel to be showable and no text entry open, so typing F9 or
        // pressing Start in a text field does not flip the setting.
        if (GearSpecsPanel.CanShow() && !DefaultControllerInput.TextEntryOpen
            && (DefaultControllerInput.StartDown || UnityInput.Current.GetKeyDown("f9")))
            ShowGearSpecs.Value = !ShowGearSpecs.Value;

        // Refresh runs every frame, so the panel follows setting changes made here or in the
        // config file.
        GearSpecsPanel.Refresh();
        WheelPerformance.Frame();
    }

    private void OnDestroy()
    {
        GearSpecsPanel.Destroy();
        CraftingHeaderDPadPatch.Dispose();
        StorageViewGeometry.ShowAgain(true);
        StorageViewGeometry.RestoreIfNeeded(false);
        // The null check covers destruction when Awake never reached the Harmony assignment.
        if (harmony != null) harmony.UnpatchSelf();
    }
}
