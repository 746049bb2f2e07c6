// The host's part: builds the game's scene and the world, loads Controller Forge Slots and Controller Forge through
// the chainloader, then reads standard input one line at a time and prints a status line after each.
// A line is inputs held for one frame ("A,LStickUp", "*N" repeats it N frames, empty = one idle frame), or a world
// action: open chest, at workbench, leave, pick <item prefab>. Lines starting with # are echoed and skipped.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.UI;

/// <summary>
/// Status lines, echoed comment lines and player messages all go to this writer. ManualLogSource
/// also writes to System.Console.Out, so log lines from loading and from the plug-ins appear in the
/// same stream, in the order they happen.
/// </summary>
public static class Program
{
    private static readonly TextWriter Out = System.Console.Out;

    public static void Main()
    {
        World.Build();
        // The plug-ins are added only after World.Build, so the scene, ObjectDB, ZNetScene and the
        // player already exist when they start. The chainloader still reorders the two types by
        // their declared dependencies.
        Chainloader.Load(Path.Combine(Directory.GetCurrentDirectory(), "config"),
            typeof(ControllerForgeSlots.ControllerForgeSlotsPlugin), typeof(ControllerForgePlugin));
        // PlaceFoods looks up slots through ControllerForgeSlots.API, so it has to run after the
        // chainloader has loaded the slots plug-in.
        World.PlaceFoods();
        string line;
        while ((line = System.Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            // The check runs on the trimmed line, so an indented "#" line is echoed too, without
            // its indent. Comment lines get no status line.
            if (line.StartsWith("#")) { Out.WriteLine(line); continue; }
            Run(line);
            // Messages the player received while this line ran are printed and then cleared, so
            // each one appears once, just above the status line.
            foreach (string message in World.Player.m_messages) Out.WriteLine("> " + message);
            World.Player.m_messages.Clear();
            Out.WriteLine(Status());
        }
    }

    /// <summary>
    /// The exact world phrases are matched first. Any other line, including an empty one, falls
    /// through to the held-input branch.
    /// </summary>
    private static void Run(string line)
    {
        InventoryGui gui = InventoryGui.instance;
        if (line == "open chest") gui.Show(World.Chest);
        else if (line == "at workbench") World.Player.SetCraftingStation(World.Workbench);
        else if (line == "leave")
        {
            if (InventoryGui.IsVisible()) gui.Hide();
            World.Player.SetCraftingStation(null);
        }
        else if (line.StartsWith("pick "))
        {
            // Substring(5) drops the "pick " prefix, so "pick Wood" looks up the prefab "Wood".
            GameObject prefab = ObjectDB.instance.GetItemPrefab(line.Substring(5).Trim());
            // Unity's implicit bool conversion turns a null result from GetItemPrefab into false,
            // so an unknown name prints the message and picks nothing up.
            if (prefab) World.Player.Pickup(prefab);
            else Out.WriteLine("> no item prefab " + line.Substring(5));
        }
        else
        {
            // For "A,LStickUp*3", star is 10, frames becomes 3 and line becomes "A,LStickUp". A
            // count that is not a number makes int.Parse throw, and "*0" or a negative count runs
            // no frame.
            int frames = 1, star = line.LastIndexOf('*');
            if (star >= 0) { frames = int.Parse(line.Substring(star + 1)); line = line.Substring(0, star); }
            // Empty pieces are dropped, so "" gives no inputs and "A,,B" gives [A, B]. With the
            // default of one frame, an empty line still runs one idle frame.
            string[] held = line.Split(',').Select(input => input.Trim()).Where(input => input != "").ToArray();
            for (int frame = 0; frame < frames; frame++) Engine.Frame(held);
        }
    }

    private static string Name(ItemDrop.ItemData item)
    {
        // Builds the localized name with " xN" added for stacks above one, for example "Wood arrow
        // x50". A null item prints "-".
        return item == null ? "-" : Localization.instance.Localize(item.m_shared.m_name) + (item.m_stack > 1 ? " x" + item.m_stack : "");
    }

    /// <summary>
    /// Returns false both when the child is missing and when it is inactive itself. activeSelf
    /// ignores whether its parents are active.
    /// </summary>
    private static bool Active(Transform parent, string child)
    {
        Transform found = parent.Find(child);
        return found && found.gameObject.activeSelf;
    }

    /// <summary>
    /// Joins the fields in a fixed order, separated by spaces. The optional fields (crouch, look,
    /// map, build, specs) appear only when they apply, so their positions in the line vary.
    /// </summary>
    private static string Status()
    {
        Player player = World.Player;
        var parts = new List<string>
        {
            "#" + Time.frameCount,
            "R:" + Name(player.GetRightItem()), "L:" + Name(player.GetLeftItem()), "ammo:" + Name(player.GetAmmoItem()),
            "place:" + (player.InPlaceMode() ? "on snap:" + player.GetManualSnapPoint() : "off"),
        };
        if (player.m_crouchInput) parts.Add("crouch");
        if (!player.m_lookInput) parts.Add("look:off");
        if (Minimap.IsOpen()) parts.Add("map");
        RadialBase radial = Hud.instance.m_radialMenu;
        if (radial.Active)
        {
            var elements = new List<string>();
            for (int index = 0; index < radial.GetElements().Count; index++)
            {
                RadialMenuElement element = radial.GetElements().GetElement(index);
                // Empty elements and elements with no name both print as "-", and the selected
                // element is wrapped in brackets, as in "wheel:main(Club, [Bow], -)".
                string name = element is EmptyElement || element.Name == "" ? "-" : element.Name;
                elements.Add(element == radial.GetSelected() ? "[" + name + "]" : name);
            }
            // An ItemGroupConfig prints its group name; any other config prints "main".
            string config = radial.CurrentConfig is ItemGroupConfig group ? group.GroupName : "main";
            parts.Add("wheel:" + config + "(" + string.Join(", ", elements) + ")");
        }
        else parts.Add("wheel:closed");
        if (Hud.IsPieceSelectionVisible())
        {
            GameObject selected = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;
            parts.Add("build:" + Hud.instance.m_buildUi.GetCurrentList().DisplayName + "/" + (selected ? selected.name : "-"));
        }
        parts.Add("inv:" + Inventory());
        Transform canvas = InventoryGui.instance.transform.parent;
        // Both objects are found by name under the inventory's parent canvas. The specs field
        // shows only the first line of the specs text with <b> tags removed, followed by the
        // toggle's label in parentheses, or "off" when the specs panel is hidden.
        Transform toggle = canvas.Find("ControllerForge_GearSpecsToggle"), specs = canvas.Find("ControllerForge_GearSpecs");
        if (toggle && toggle.gameObject.activeSelf)
            parts.Add("specs:" + (specs.gameObject.activeSelf ? specs.Find("GearSpecsText").GetComponent<TMP_Text>().text.Split('\n')[0]
                .Replace("<b>", "").Replace("</b>", "") : "off") + "(" + toggle.Find("ToggleLabel").GetComponent<TMP_Text>().text + ")");
        // When no slot has this id, offer is null, Name(null) gives "-" and the field reads
        // "offer:-".
        ControllerForgeSlots.Slot offer = ControllerForgeSlots.API.FindSlot("ControllerForge.Offer");
        parts.Add("offer:" + Name(offer?.Item));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// The view is the first test in the chain that matches, so an open container wins over
    /// everything else. "crafting" and "stats" each need the other panel hidden; when both or
    /// neither are shown, the player-side tabs decide, and "game" is used last.
    /// </summary>
    private static string Inventory()
    {
        InventoryGui gui = InventoryGui.instance;
        if (!InventoryGui.IsVisible()) return "closed";
        string view = gui.IsContainerOpen() ? "chest" :
            gui.m_crafting.gameObject.activeSelf && !gui.m_info.gameObject.activeSelf ? "crafting" :
            gui.m_info.gameObject.activeSelf && !gui.m_crafting.gameObject.activeSelf ? "stats" :
            Active(gui.m_player, "ControllerInventory_Weapons") ? "Gear" :
            Active(gui.m_player, "ControllerInventory_Main") ? "Supplies" : "game";
        var parts = new List<string> { view, "group:" + gui.GetActiveGroup() };
        if (view == "chest") parts.Add("chest:" + string.Join(",", World.Chest.GetInventory().GetAllItems().Select(Name)));
        if (view == "crafting")
        {
            Transform strip = gui.m_crafting.Find("ControllerCraftSkin/ControllerForgeCategories");
            if (strip && strip.gameObject.activeSelf)
                parts.Add("tabs:" + string.Join(",", strip.Cast<Transform>().Where(tab => tab.gameObject.activeSelf).Select(tab =>
                {
                    string name = tab.name.Replace("ControllerForgeCategory", "");
                    // A tab whose image has a green channel below 0.9 is treated as the
                    // highlighted tab and printed in brackets.
                    return tab.GetComponent<Image>().color.g < .9f ? "[" + name + "]" : name;
                })));
            parts.Add("recipes:" + string.Join(",", gui.GetAvailableRecipes().Select(pair =>
            {
                string name = Localization.instance.Localize(pair.Recipe.m_item.m_itemData.m_shared.m_name);
                return pair.Recipe == gui.GetSelectedRecipe() ? "[" + name + "]" : name;
            })));
            if (gui.IsCrafting()) parts.Add("crafting...");
        }
        // Group 0 reads the container grid and every other group the player grid. The cell is
        // printed only for groups 0 and 1, and the ?. makes a grid with no inventory print "-".
        InventoryGrid grid = gui.GetActiveGroup() == 0 ? gui.m_containerGrid : gui.m_playerGrid;
        Vector2i cell = grid.GetSelection();
        if (gui.GetActiveGroup() <= 1)
            parts.Add("cell(" + cell.x + "," + cell.y + ")=" + Name(grid.GetInventory()?.GetItemAt(cell.x, cell.y)));
        if (gui.GetDragItem() != null) parts.Add("holding:" + Name(gui.GetDragItem()));
        return string.Join(" ", parts);
    }
}
