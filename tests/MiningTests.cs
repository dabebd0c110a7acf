/*
 * Checks how the shared plug-in changes what hit rocks drop, and when it leaves drops alone. xUnit
 * makes a new instance of the class for each test, so the constructor's Reset runs before every
 * test and undoes the previous test's Set calls. Tests use chances of 0 or 1 so that results can
 * be compared exactly. The only exception uses many hits, which makes a missed outcome very
 * unlikely.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace HereComesTheVein.Tests;

[Collection(PluginCollection.Name)]
public sealed class MiningTests
{
    private readonly PluginFixture _fixture;

    public MiningTests(PluginFixture fixture)
    {
        _fixture = fixture;
        _fixture.Reset();
    }

    [Fact]
    public void HitConvertsTheRockDrops()
    {
        // A chance of 1 makes every conversion happen, and Stone stays because Reset set its
        // chances to 0.
        _fixture.Set("Chances", "CopperToIronChance", 1f);
        MineRock rock = _fixture.Rock("CopperOre", "Stone");

        rock.RPC_Hit(0L, new HitData(), 0);

        Assert.Equal(new[] { "IronOre", "Stone" }, PluginFixture.Names(rock.Dropped));
    }

    [Fact]
    public void DamagedAreaConvertsTheRockDrops()
    {
        _fixture.Set("Chances", "CopperToIronChance", 1f);
        MineRock5 rock = new GameObject("rock4_copper(Clone)").AddComponent<MineRock5>();
        rock.m_dropItems = _fixture.Table("CopperOre", "Stone");

        // The patch must pass DamageArea's return value through unchanged.
        Assert.True(rock.DamageArea(0, new HitData()));

        Assert.Equal(new[] { "IronOre", "Stone" }, PluginFixture.Names(rock.Dropped));
    }

    [Fact]
    public void UnloadedPluginChangesNoDrops()
    {
        _fixture.Set("Chances", "CopperToIronChance", 1f);
        MineRock rock = _fixture.Rock("CopperOre");

        // In the stub, Destroy calls the plug-in's OnDestroy at once. The finally loads a new
        // plug-in, which reads the settings file afresh, so later tests in the shared fixture
        // still run with a plug-in. The next constructor's Reset then sets its values again.
        Object.Destroy(_fixture.Plugin);
        try
        {
            rock.RPC_Hit(0L, new HitData(), 0);
        }
        finally
        {
            _fixture.Load();
        }

        Assert.Equal(new[] { "CopperOre" }, PluginFixture.Names(rock.Dropped));
    }

    [Fact]
    public void ChanceOfZeroNeverReplaces()
    {
        MineRock rock = _fixture.Rock("CopperOre", "Stone");

        // With every chance at 0, fifty hits give the random rolls many tries to replace
        // something.
        for (int i = 0; i < 50; i++)
        {
            rock.RPC_Hit(0L, new HitData(), 0);
        }

        Assert.All(rock.Dropped, drop => Assert.Contains(drop.name, new[] { "CopperOre", "Stone" }));
    }

    [Fact]
    public void OneStoneRollTriesSurtlingCoreThenCoalThenTinOre()
    {
        // Each call sets all three chances again. The first nonzero chance in the order
        // SurtlingCore, Coal, TinOre wins a roll of one Stone.
        Assert.Equal(new[] { "SurtlingCore" }, MineStone(1f, 1f, 1f, 1));
        Assert.Equal(new[] { "Coal" }, MineStone(0f, 1f, 1f, 1));
        Assert.Equal(new[] { "TinOre" }, MineStone(0f, 0f, 1f, 1));

        // The thresholds add up, so three thirds give each item and leave no Stone.
        Assert.Equal(new[] { "Coal", "SurtlingCore", "TinOre" }, MineStone(1f / 3, 1f / 3, 1f / 3, 60).Distinct().Order());
    }

    /// <summary>
    /// Mines a rock whose table holds one Stone the given number of times and returns the drop
    /// names in order. With thirds and 60 hits, one item stays missing only with a chance of about
    /// (2/3)^60.
    /// </summary>
    private string[] MineStone(float surtlingCore, float coal, float tinOre, int hits)
    {
        _fixture.Set("Chances", "StoneToSurtlingCoreChance", surtlingCore);
        _fixture.Set("Chances", "StoneToCoalChance", coal);
        _fixture.Set("Chances", "StoneToTinOreChance", tinOre);
        MineRock rock = _fixture.Rock("Stone");
        for (int i = 0; i < hits; i++)
        {
            rock.RPC_Hit(0L, new HitData(), 0);
        }

        return PluginFixture.Names(rock.Dropped);
    }

    [Fact]
    public void TableOutsideAnyRockIsLeftAlone()
    {
        _fixture.Set("Chances", "CopperToIronChance", 1f);

        // The table is read outside RPC_Hit and DamageArea, so it comes back unchanged even at a
        // chance of 1.
        Assert.Equal(new[] { "CopperOre" }, PluginFixture.Names(_fixture.Table("CopperOre").GetDropList()));
    }

    [Fact]
    public void DisabledPluginChangesNoDrops()
    {
        // With Enabled false, every chance set to 1 below must still have no effect, on both the
        // rock and the vein.
        _fixture.Set("General", "Enabled", false);
        _fixture.Set("Chances", "CopperToIronChance", 1f);
        _fixture.Set("Chances", "StoneToCoalChance", 1f);
        _fixture.Set("Chances", "ObsidianToIronChance", 1f);
        _fixture.Set("Chances", "ObsidianVeinBonusChance", 1f);
        MineRock rock = _fixture.Rock("CopperOre", "Stone");
        DropOnDestroyed vein = new GameObject("MineRock_Obsidian(Clone)").AddComponent<DropOnDestroyed>();
        vein.m_dropWhenDestroyed = _fixture.Table("Obsidian");

        rock.RPC_Hit(0L, new HitData(), 0);
        vein.OnDestroyed();

        Assert.Equal(new[] { "CopperOre", "Stone" }, PluginFixture.Names(rock.Dropped));
        Assert.Equal(new[] { "Obsidian" }, PluginFixture.Names(vein.Dropped));
    }

    [Fact]
    public void MissingPrefabLeavesTheDropWithOneWarning()
    {
        // The plug-in keeps resolved prefabs, so TinOre's cache and warning are cleared first.
        typeof(HereComesTheVeinPlugin).GetField("_tinOrePrefab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(HereComesTheVeinPlugin).GetField("_warnedMissingTinOre", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        _fixture.Set("Chances", "StoneToTinOreChance", 1f);
        GameObject tinOre = _fixture.ObjectDB.GetItemPrefab("TinOre");
        MineRock rock = _fixture.Rock("Stone");

        // ObjectDB's List.Find now gives null for TinOre. The finally puts the prefab back so that
        // later tests can resolve it.
        _fixture.ObjectDB.m_items.Remove(tinOre);
        string log;
        try
        {
            log = PluginFixture.Capture(() =>
            {
                // Two hits, so a single warning shows it is logged once rather than per failed
                // lookup.
                rock.RPC_Hit(0L, new HitData(), 0);
                rock.RPC_Hit(0L, new HitData(), 0);
            });
        }
        finally
        {
            _fixture.ObjectDB.m_items.Add(tinOre);
        }

        Assert.Equal(new[] { "Stone", "Stone" }, PluginFixture.Names(rock.Dropped));
        Assert.Single(Regex.Matches(log, @"\[Warning.*could not resolve TinOre"));
    }
}
