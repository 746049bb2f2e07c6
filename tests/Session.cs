/*
 * Test harness for the test classes: a Session restores the plug-in's static fields from a
 * snapshot, captures console output, gives each run its own settings folder, builds the world and
 * loads the plug-ins. Dispose undoes the capture, destroys the plug-ins and deletes the folder,
 * and Frames and Tap advance the engine with named inputs held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game session as the host starts it: the scene and world, Controller Forge Slots and Controller Forge loaded
// through the chainloader. Each session starts the plug-in's static state afresh, as a new game process does.
internal sealed class Session : IDisposable
{
    /// <summary>
    /// Taken once, when Session's type first initializes; each constructor writes these values back
    /// before anything loads.
    /// </summary>
    private static readonly Dictionary<FieldInfo, object> Initial = Snapshot();
    private readonly TextWriter console = System.Console.Out;
    public readonly StringWriter Log = new StringWriter();
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "cf-tests-" + Guid.NewGuid().ToString("N"));
    public string ConfigFile => Path.Combine(ConfigFolder, "valheim.controller.forge.cfg");

    private static Dictionary<FieldInfo, object> Snapshot()
    {
        var values = new Dictionary<FieldInfo, object>();
        foreach (Type type in typeof(ControllerForgePlugin).Assembly.GetTypes())
        {
            if (type.ContainsGenericParameters) continue;
            // Running each static constructor first captures initialized values rather than
            // defaults; open generic types are skipped because their statics cannot be read
            // without type arguments.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            // Constants and readonly fields are left out and never reset; a reference-typed field
            // gets the same object back, so only reassignment is undone.
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (!field.IsLiteral && !field.IsInitOnly) values[field] = field.GetValue(null);
        }
        return values;
    }

    public Session(string config = null, Action beforeForge = null)
    {
        foreach (var pair in Initial) pair.Key.SetValue(null, pair.Value);
        // Plug-in logging written to the console lands in Log, which tests search.
        System.Console.SetOut(Log);
        Directory.CreateDirectory(ConfigFolder);
        // The file is written before loading so the plug-in reads these settings; with null it
        // writes its defaults.
        if (config != null) File.WriteAllText(ConfigFile, config);
        World.Build();
        if (beforeForge == null)
            Chainloader.Load(ConfigFolder, typeof(ControllerForgePlugin), typeof(ControllerForgeSlots.ControllerForgeSlotsPlugin));
        else
        {
            // Loading Slots alone first lets beforeForge change its state before Forge starts.
            Chainloader.Load(ConfigFolder, typeof(ControllerForgeSlots.ControllerForgeSlotsPlugin));
            beforeForge();
            Chainloader.Load(ConfigFolder, typeof(ControllerForgePlugin));
        }
        World.PlaceFoods();
    }

    public Player Player => World.Player;
    public InventoryGui Gui => InventoryGui.instance;

    public void Frames(int count, params string[] held)
    {
        for (int frame = 0; frame < count; frame++) Engine.Frame(held);
    }

    public void Tap(string input)
    {
        // A press frame, then a release frame, so both the down and up of the input are seen.
        Engine.Frame(input);
        Engine.Frame();
    }

    public ItemDrop.ItemData Item(string name) => Player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == name);

    public void Dispose()
    {
        System.Console.SetOut(console);
        foreach (var plugin in Chainloader.Plugins.Values)
            if (plugin) UnityEngine.Object.Destroy(plugin.gameObject);
        Directory.Delete(ConfigFolder, true);
    }
}
