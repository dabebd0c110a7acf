/*
 * Loads the plug-in as the example does: ObjectDB filled with the item prefabs, a settings file
 * under a fresh working directory, then AddComponent. The plug-in patches statics, so it is loaded
 * once for the run and every test class shares it in one collection, one test at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HereComesTheVein;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HereComesTheVein.Tests;

[CollectionDefinition(Name)]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
    public const string Name = "Plugin";
}

public sealed class PluginFixture
{
    public PluginFixture()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(
            Path.Combine("BepInEx", "config", "dalsalix.herecomesthevein.cfg"),
            "# Read back by the load test\n[General]\nEnabled = false\n\n[Chances]\nCopperToIronChance = 0.5\nObsidianVeinBonusMax = 7\n");

        ObjectDB = new GameObject("_GameMain").AddComponent<ObjectDB>();
        foreach (string item in new[] { "CopperOre", "IronOre", "Stone", "SurtlingCore", "Coal", "TinOre", "Obsidian" })
        {
            ObjectDB.m_items.Add(new GameObject(item));
        }

        LoadLog = Capture(Load);
    }

    public ObjectDB ObjectDB { get; }
    public HereComesTheVeinPlugin Plugin { get; private set; }
    public string LoadLog { get; }

    public void Load()
    {
        Plugin = new GameObject("BepInEx_Manager").AddComponent<HereComesTheVeinPlugin>();
    }

    /// <summary>
    /// Binding a bound key again returns the plug-in's own entry, so the new value is what it
    /// reads on the next conversion.
    /// </summary>
    public void Set<T>(string section, string key, T value)
    {
        Plugin.Config.Bind(section, key, value).Value = value;
    }

    /// <summary>
    /// Every change on, every chance off and the bonus range at its defaults, so each test turns
    /// on only the rule it looks at.
    /// </summary>
    public void Reset()
    {
        Set("General", "Enabled", true);
        foreach (string key in new[] { "CopperToIronChance", "ObsidianToIronChance", "ObsidianVeinBonusChance", "StoneToSurtlingCoreChance", "StoneToCoalChance", "StoneToTinOreChance" })
        {
            Set("Chances", key, 0f);
        }

        Set("Chances", "ObsidianVeinBonusMin", 1);
        Set("Chances", "ObsidianVeinBonusMax", 3);
    }

    public DropTable Table(params string[] items)
    {
        return new DropTable { m_drops = items.Select(ObjectDB.GetItemPrefab).ToList() };
    }

    public MineRock Rock(params string[] items)
    {
        MineRock rock = new GameObject("rock3_copper(Clone)").AddComponent<MineRock>();
        rock.m_dropItems = Table(items);
        return rock;
    }

    public static string[] Names(List<GameObject> drops)
    {
        return drops.Select(drop => drop.name).ToArray();
    }

    public static string Capture(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter captured = new();
        Console.SetOut(captured);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }

        return captured.ToString();
    }
}
