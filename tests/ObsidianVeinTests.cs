/*
 * Checks the obsidian vein rules on DropOnDestroyed objects: Obsidian turning into IronOre, and a
 * bonus of IronOre once per destroyed vein. Each test runs after the constructor's Reset, with
 * every chance at 0.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace HereComesTheVein.Tests;

[Collection(PluginCollection.Name)]
public sealed class ObsidianVeinTests
{
    private readonly PluginFixture _fixture;

    public ObsidianVeinTests(PluginFixture fixture)
    {
        _fixture = fixture;
        _fixture.Reset();
    }

    /// <summary>
    /// Builds an object with the given name and drop table and destroys it once, so the test reads
    /// what it dropped.
    /// </summary>
    private DropOnDestroyed Destroy(string name, params string[] items)
    {
        DropOnDestroyed destroyed = new GameObject(name).AddComponent<DropOnDestroyed>();
        destroyed.m_dropWhenDestroyed = _fixture.Table(items);
        destroyed.OnDestroyed();
        return destroyed;
    }

    [Fact]
    public void DestroyedVeinConvertsItsObsidian()
    {
        _fixture.Set("Chances", "ObsidianToIronChance", 1f);

        DropOnDestroyed vein = Destroy("MineRock_Obsidian(Clone)", "Obsidian", "Obsidian");

        Assert.Equal(new[] { "IronOre", "IronOre" }, PluginFixture.Names(vein.Dropped));
    }

    [Fact]
    public void BonusAddsMinToMaxIronOreOncePerVein()
    {
        _fixture.Set("Chances", "ObsidianVeinBonusChance", 1f);
        _fixture.Set("Chances", "ObsidianVeinBonusMin", 2);
        _fixture.Set("Chances", "ObsidianVeinBonusMax", 4);
        // ObsidianToIronChance stays 0, so a vein's IronOre count is its bonus alone. Across 100
        // veins, every count from 2 to 4 is expected to turn up.
        int[] bonuses = Enumerable.Range(0, 100)
            .Select(_ => Destroy("MineRock_Obsidian(Clone)", "Obsidian", "Obsidian").Dropped.Count(drop => drop.name == "IronOre"))
            .ToArray();
        Assert.Equal(new[] { 2, 3, 4 }, bonuses.Distinct().Order());

        // A maximum below the minimum counts as the minimum.
        _fixture.Set("Chances", "ObsidianVeinBonusMin", 3);
        _fixture.Set("Chances", "ObsidianVeinBonusMax", 1);
        // The name here has no (Clone) suffix and is still treated as a vein.
        Assert.Equal(new[] { "Obsidian", "IronOre", "IronOre", "IronOre" }, PluginFixture.Names(Destroy("MineRock_Obsidian", "Obsidian").Dropped));
    }

    [Fact]
    public void BonusIsNotCarriedToTheNextObject()
    {
        _fixture.Set("Chances", "ObsidianVeinBonusChance", 1f);
        DropOnDestroyed vein = Destroy("MineRock_Obsidian(Clone)", "Obsidian");
        MineRock rock = _fixture.Rock("Stone");

        rock.RPC_Hit(0L, new HitData(), 0);

        Assert.Equal(new[] { "Stone" }, PluginFixture.Names(rock.Dropped));
        // The bonus is added to the dropped list, never to the vein's table itself. So the table
        // still gives one Obsidian, and the next rock gets no IronOre.
        Assert.Equal(new[] { "Obsidian" }, PluginFixture.Names(vein.m_dropWhenDestroyed.GetDropList()));
    }

    [Fact]
    public void OnlyObjectsNamedLikeTheVeinAreConverted()
    {
        _fixture.Set("Chances", "ObsidianToIronChance", 1f);
        _fixture.Set("Chances", "StoneToCoalChance", 1f);
        _fixture.Set("Chances", "ObsidianVeinBonusChance", 1f);

        // Rock_4 is not named like the vein, so even with these chances at 1, neither its Obsidian
        // nor its Stone changes.
        Assert.Equal(new[] { "Obsidian", "Stone" }, PluginFixture.Names(Destroy("Rock_4(Clone)", "Obsidian", "Stone").Dropped));
        // Letter case does not matter.
        Assert.All(Destroy("minerock_obsidian", "Obsidian").Dropped, drop => Assert.Equal("IronOre", drop.name));
    }
}
