/*
 * Checks, from the console output captured when the shared fixture first loaded the plug-in, that
 * the fixture's settings file took effect and that each setting was registered once for sync.
 */
using System.Linq;
using Runeskald.Sync;
using Xunit;

namespace HereComesTheVein.Tests;

[Collection(PluginCollection.Name)]
public sealed class LoadTests
{
    private readonly PluginFixture _fixture;

    public LoadTests(PluginFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void LoadReadsTheSettingsFileAndRegistersEverySettingForSync()
    {
        // The file's 0.5 is logged as a percentage.
        Assert.Contains("each CopperOre result has a 50% chance to become IronOre", _fixture.LoadLog);
        Assert.Contains("of 1-7 bonus IronOre", _fixture.LoadLog);
        Assert.Contains("enabled=False", _fixture.LoadLog);
        Assert.Contains("runtime=client.", _fixture.LoadLog);
        Assert.Equal(9, ConfigSync.For(_fixture.Plugin).Entries.Count);
        // Distinct would count an entry added twice only once, so the two counts are equal only if
        // no setting was registered twice.
        Assert.Equal(9, ConfigSync.For(_fixture.Plugin).Entries.Distinct().Count());
    }
}
