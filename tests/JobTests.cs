using System.Collections.Generic;
using System.IO;
using System.Linq;
using ItemQualities;
using RoR2;
using RoR2.Hologram;
using RoR2.Items;
using SuppressorInBazaar;
using UnityEngine;
using Xunit;
using Plugin = SuppressorInBazaar.SuppressorInBazaar;

// One test for each of the plugin's jobs, driven through the stand-in game as the host drives it.
public class JobTests
{
    [Fact]
    public void Load_WritesEverySettingAndTheNextLoadReadsAnEditedValue()
    {
        using var game = new Game();
        string[] lines = File.ReadAllLines(game.ConfigFile);
        Assert.Equal(17, lines.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Contains("Amount of Suppressors = 1-3", lines);

        game.Unload();
        File.WriteAllLines(game.ConfigFile, lines.Select(line => line == "Amount of Suppressors = 1-3" ? "Amount of Suppressors = 4" : line));
        game.Load();
        Assert.Equal("4", Plugin.amountOfSuppressors.Value);
        Assert.Equal(4, game.Enter("bazaar").Count);
    }

    [Fact]
    public void QualityPlugin_GroupsKeepTheQualityAskedAboutAndTheRunsListStays()
    {
        using var game = new Game(qualities: true);
        var whites = Run.instance.availableTier1DropList.ToList();
        var rare = QualityCatalog.GetPickupIndexOfQuality(whites[0], QualityTier.Rare);

        var group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(rare);

        Assert.Equal(whites.Select(w => QualityCatalog.GetPickupIndexOfQuality(w, QualityTier.Rare)), group);
        Assert.Equal(whites, Run.instance.availableTier1DropList);
    }
}
