/*
 * Each test builds its own Game with only the settings it needs, enters scenes, opens and buys
 * from stations, and checks what the plugin changed. The checks cover the config file, spawn
 * spots, prices, offers, banished items and droplists. The using declarations tear each game down
 * when the test ends.
 */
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
        // Comment lines start with '#', and section headers have no " = ", so only setting lines
        // are counted.
        Assert.Equal(17, lines.Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Contains("Amount of Suppressors = 1-3", lines);

        // The plugin is unloaded before the file is edited, so the next Load starts fresh and
        // reads the edited value.
        game.Unload();
        File.WriteAllLines(game.ConfigFile, lines.Select(line => line == "Amount of Suppressors = 1-3" ? "Amount of Suppressors = 4" : line));
        game.Load();
        Assert.Equal("4", Plugin.amountOfSuppressors.Value);
        // A single number instead of a range gives exactly that many stations.
        Assert.Equal(4, game.Enter("bazaar").Count);
    }

    [Fact]
    public void Bazaar_SpawnsTheConfiguredAmountAtDistinctSpots()
    {
        using var game = new Game(new() { ["Settings/Amount of Suppressors"] = "2" });
        var stations = game.Enter("bazaar");

        Assert.Equal(2, stations.Count);
        // A station matches a spot when x and z are equal and its y is the spot's y plus offsetY;
        // FindIndex gives -1 when nothing matches.
        var spots = stations.Select(s => Plugin.bazaarShopPositions.FindIndex(u =>
            u.position.x == s.transform.position.x && u.position.y + u.offsetY == s.transform.position.y && u.position.z == s.transform.position.z)).ToList();
        Assert.DoesNotContain(-1, spots);
        // Two different indexes show that no spot was used twice.
        Assert.NotEqual(spots[0], spots[1]);
    }

    [Fact]
    public void Stage_SpawnsAtUnusedShopAltarsLowered()
    {
        using var game = new Game(new() { ["Stage Suppressors/Amount of Suppressors"] = "2" });
        // Three inactive shop altars at x = 1, 2 and 3 are offered for only two stations.
        var altars = new[] { game.Altar(1f), game.Altar(2f), game.Altar(3f) };
        var stations = game.Enter("forest");

        Assert.Equal(2, stations.Count);
        foreach (var station in stations)
        {
            var altar = altars.Single(a => a.transform.position.x == station.transform.position.x);
            // The station sits 1.45 lower than the altar, compared to 4 decimals because of float
            // subtraction. For example, an altar at y 10 gives 8.55.
            Assert.Equal(altar.transform.position.y - 1.45f, station.transform.position.y, 4);
            Assert.Equal(altar.transform.position.z, station.transform.position.z);
            Assert.Equal(altar.transform.rotation.eulerAngles.y, station.transform.rotation.eulerAngles.y);
        }
    }

    [Fact]
    public void OpeningCost_UsesInitialCostOfTheCoinWithAHologram()
    {
        using var game = new Game(new() { ["Settings/Cost Type"] = "LunarCoin", ["Settings/Initial Cost"] = "2" });
        var station = game.Enter("bazaar")[0];

        Assert.Equal(2, station.GetComponent<PurchaseInteraction>().cost);
        Assert.Equal(CostTypeIndex.LunarCoin, station.GetComponent<PurchaseInteraction>().costType);
        Assert.True(station.GetComponent<HologramProjector>().disableHologramRotation);
    }

    [Fact]
    public void BanishPrice_AfterOpeningIsTheWhiteCost()
    {
        using var game = new Game(new() { ["Settings/Cost Type"] = "LunarCoin", ["Settings/White Cost"] = "5" });
        // OpenStation performs the opening interaction, after which the station asks the banish
        // price rather than the opening price.
        var purchase = game.OpenStation().GetComponent<PurchaseInteraction>();

        Assert.Equal(5, purchase.cost);
        Assert.Equal(CostTypeIndex.LunarCoin, purchase.costType);
    }

    [Fact]
    public void Offers_FollowTheStagedSequenceAndTurnIntoRegularScrap()
    {
        using var game = new Game(new() { ["Settings/Staged Sequence"] = "wgr" });
        var station = game.OpenStation();
        // Indexing this array by (int)tier relies on Tier1, Tier2 and Tier3 having the values 0, 1
        // and 2.
        var scraps = new[] { RoR2Content.Items.ScrapWhite, RoR2Content.Items.ScrapGreen, RoR2Content.Items.ScrapRed };

        foreach (var tier in new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 })
        {
            // The station must become purchasable before each stage, because every interaction
            // makes it unavailable until its use timer runs out.
            Assert.True(Game.TickUntilPurchasable(station));
            Assert.Equal(new[] { tier, tier, tier }, Game.OfferTiers(station));
            Assert.Equal(scraps[(int)tier].itemIndex, station.GetTransformItemIndex());
            // The offer is copied before interacting, so later refreshes cannot change which items
            // are checked.
            var offer = station.GetNextItemsToSuppress().ToList();
            game.Interact(station);
            // suppressedItems maps each banished item to the item that replaces it, which here is
            // the tier's regular scrap rather than void scrap.
            Assert.All(offer, p => Assert.Equal(scraps[(int)tier].itemIndex, SuppressedItemManager.suppressedItems[p.itemIndex]));
        }
        // The three letters of "wgr" give three stages, and the station closes after the last one.
        Assert.True(Game.IsClosed(station));
    }

    [Fact]
    public void Timers_BringANewOfferWithItsPriceAndMakeTheStationPurchasable()
    {
        using var game = new Game(new() { ["Settings/Cost Type"] = "VoidCoin" });
        var station = game.OpenStation();
        Game.TickUntilPurchasable(station);
        var first = station.GetNextItemsToSuppress().ToList();
        game.Interact(station);
        Assert.False(station.GetComponent<PurchaseInteraction>().available);

        Assert.True(Game.TickUntilPurchasable(station));
        // The banished items have left the droplists, so the next offer cannot repeat them.
        Assert.Empty(station.GetNextItemsToSuppress().Intersect(first));
        Assert.Equal(3, station.GetNextItemsToSuppress().Count);
        // With default settings, the price after one banish is 2 of the configured coin.
        Assert.Equal(2, station.GetComponent<PurchaseInteraction>().cost);
        Assert.Equal(CostTypeIndex.VoidCoin, station.GetComponent<PurchaseInteraction>().costType);
    }

    [Fact]
    public void Recycler_LeavesOutBanishedItemsAndTheDroplistMapIsCurrent()
    {
        using var game = new Game();
        var station = game.OpenStation();
        Game.TickUntilPurchasable(station);
        var banished = station.GetNextItemsToSuppress().ToList();
        game.Interact(station);

        var group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(Run.instance.availableTier1DropList[0]);
        Assert.Equal(5, group.Length);
        Assert.Empty(group.Intersect(banished));
        // Assert.Same checks that the tier map holds the very list the run uses, not a copy of it.
        Assert.Same(Run.instance.availableTier1DropList, Run.instance.allAvailableTierDroplists[ItemTier.Tier1]);
    }

    [Fact]
    public void QualityPlugin_GroupsKeepTheQualityAskedAboutAndTheRunsListStays()
    {
        using var game = new Game(qualities: true);
        var whites = Run.instance.availableTier1DropList.ToList();
        // Asking with a Rare pickup must give a group made of Rare pickups.
        var rare = QualityCatalog.GetPickupIndexOfQuality(whites[0], QualityTier.Rare);

        var group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(rare);

        Assert.Equal(whites.Select(w => QualityCatalog.GetPickupIndexOfQuality(w, QualityTier.Rare)), group);
        // Building that group must not replace the run's own list of plain whites.
        Assert.Equal(whites, Run.instance.availableTier1DropList);
    }

    [Fact]
    public void Unload_RemovesTheHooks()
    {
        using var game = new Game(new() { ["Settings/Amount of Suppressors"] = "2" });
        game.Unload();

        // After Unload, the Bazaar spawns nothing.
        Assert.Empty(game.Enter("bazaar"));
        var tier1 = Run.instance.allAvailableTierDroplists[ItemTier.Tier1];
        SuppressedItemManager.SuppressItem(Run.instance.availableTier1DropList[0].itemIndex, RoR2Content.Items.ScrapWhite.itemIndex);
        // Suppressing an item no longer swaps the list held in the tier map, which shows that the
        // hook is gone.
        Assert.Same(tier1, Run.instance.allAvailableTierDroplists[ItemTier.Tier1]);
    }
}
