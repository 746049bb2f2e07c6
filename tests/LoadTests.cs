/*
 * Loads both plug-ins through Session and checks start-up: Slots loads first, the settings file
 * gets its defaults, Forge's slots are registered, and its Harmony patch lasts until its plug-in
 * object is destroyed. The other tests load with an edited settings file, or with every free slot
 * taken before Forge starts.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

public class LoadTests
{
    /// <summary>
    /// Forge's patch on this game method is the marker for whether its Harmony patches are in
    /// place.
    /// </summary>
    private static readonly System.Reflection.MethodBase InventoryUpdate = AccessTools.Method(typeof(InventoryGui), "Update");

    /// <summary>
    /// GetPatchInfo gives null when nothing patches the method, and the == true comparison turns
    /// that null into false.
    /// </summary>
    private static bool Patched() =>
        Harmony.GetPatchInfo(InventoryUpdate)?.Owners.Contains("valheim.controller.forge") == true;

    [Fact]
    public void LoadsAfterSlotsWritesSettingsRegistersSlotsAndUnpatchesOnDestroy()
    {
        using (var session = new Session())
        {
            string log = session.Log.ToString();
            Assert.True(log.IndexOf("Loading [Controller Forge Slots 1.0.0]") < log.IndexOf("Loading [Controller Forge 1.0.0]"));
            Assert.Contains("[Info:Controller Forge] Controller Forge 1.0.0 loaded", log);
            string settings = File.ReadAllText(session.ConfigFile);
            foreach (string line in new[] { "[Wheels]", "Weapon Button Opens Weapons = true", "[Selection Timing]",
                "Weapon Selection Time Multiplier = 0.25", "Food Selection Time Multiplier = 1", "[Crafting]",
                "Show All Recipes Tab = true", "[Gear Inventory]", "Show Gear Specs = false" })
                Assert.Contains(line, settings);
            Assert.NotNull(ControllerForgeSlots.API.FindSlot("ControllerForge.Offer"));
            // Potion slots are numbered from 0, so Potion0 to Potion4 must all exist.
            for (int index = 0; index < 5; index++) Assert.NotNull(ControllerForgeSlots.API.FindSlot("ControllerForge.Potion" + index));
            Assert.True(Patched());
            UnityEngine.Object.Destroy(BepInEx.Bootstrap.Chainloader.Plugins["valheim.controller.forge"].gameObject);
            Assert.False(Patched());
        }
    }

    [Fact]
    public void AnEditedSettingIsUsedAtTheNextLoadAndClamped()
    {
        using (var session = new Session("[Selection Timing]\nWeapon Selection Time Multiplier = 9\n"))
        {
            session.Frames(13, "RS");
            // The stored 9 is clamped to 5, so 0.4 seconds becomes 0.4 × 5 = 2.
            Assert.Equal(0.4f * 5f, WheelTiming.SelectionSeconds(0.4f, Hud.instance.m_radialMenu));
        }
    }

    [Fact]
    public void WithoutAFreeCustomSlotTheViewsStayOffAndTheGameInventoryOpens()
    {
        using (var session = new Session(beforeForge: () =>
        {
            // AddSlot serves as the loop test, so slots are taken until it reports none free, all
            // before Forge loads.
            for (int index = 0; ControllerForgeSlots.API.AddSlot("Other" + index, () => "", item => false, () => true); index++) { }
        }))
        {
            Assert.Contains("Could not enable inventory views", session.Log.ToString());
            Assert.False(DualInventory.Enabled);
            session.Tap("Y");
            Assert.True(InventoryGui.IsVisible());
            Assert.Null(session.Gui.m_player.Find("ControllerInventory_Main"));
        }
    }
}
