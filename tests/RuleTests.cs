/*
 * Covers the edge cases of each setting: malformed amounts, debug spot indexes, client-side calls,
 * which altars qualify, free and fallback prices, sequence letters and brackets, tiers emptied by
 * earlier banishes, and the compatibility switches turned off. Theories pair each input with the
 * count, price or tiers it must produce.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.Hologram;
using RoR2.Items;
using SuppressorInBazaar;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Plugin = SuppressorInBazaar.SuppressorInBazaar;

// The rules, branches and error paths that the jobs rest on.
public class RuleTests
{
    /// <summary>
    /// "4-12" is clamped to at most 10; "3-1" is read as 1 to 3; text that is not a number gives 1;
    /// "0" spawns nothing.
    /// </summary>
    [Theory]
    [InlineData("4-12", 4, 10)]
    [InlineData("3-1", 1, 3)]
    [InlineData("a-b", 1, 1)]
    [InlineData("many", 1, 1)]
    [InlineData("0", 0, 0)]
    public void AmountParsing_ClampsOrdersAndFallsBackToOne(string amount, int min, int max)
    {
        using var game = new Game(new() { ["Settings/Amount of Suppressors"] = amount });

        // A range is asserted because the plugin picks the amount at random within it.
        Assert.InRange(game.Enter("bazaar").Count, min, max);
    }

    /// <summary>
    /// Index 3 is a valid spot, so only that station spawns and the amount is ignored. Index 10 is
    /// out of range, so the usual amount of 2 spawns.
    /// </summary>
    [Theory]
    [InlineData(3, 1)]
    [InlineData(10, 2)]
    public void DebugIndex_SpawnsThatSpotOrFallsThroughWhenOutOfRange(int index, int expected)
    {
        using var game = new Game(new() { ["Debug/Debug Suppressor To Spawn"] = index.ToString(), ["Settings/Amount of Suppressors"] = "2" });
        var stations = game.Enter("bazaar");

        Assert.Equal(expected, stations.Count);
        if (expected == 1)
        {
            var spot = Plugin.bazaarShopPositions[index];
            Assert.Equal(spot.position.x, stations[0].transform.position.x);
            // A spot's spawn height is its y plus offsetY.
            Assert.Equal(spot.position.y + spot.offsetY, stations[0].transform.position.y);
        }
    }

    [Fact]
    public void NotTheServer_SpawnsNothingAndLeavesTheOfferUntouched()
    {
        using var game = new Game();
        var station = game.Enter("bazaar")[0].GetComponent<VoidSuppressorBehavior>();
        // The server goes inactive only after the first Bazaar, so that station exists and has
        // never been opened.
        NetworkServer.active = false;

        Assert.Empty(game.Enter("bazaar"));
        station.RefreshItems();
        // The offer is still empty, which shows that RefreshItems drew nothing on a non-server.
        Assert.Empty(station.GetNextItemsToSuppress());
    }

    [Theory]
    [InlineData("true", 1)]
    [InlineData("false", 0)]
    public void Altars_OnlyUnusedShopAltarsAndOnlyWhenEnabled(string enabled, int expected)
    {
        // Only the inactive shop altar at x = 1 qualifies; the active one and the Goldshores one
        // are skipped, even though three stations are allowed.
        using var game = new Game(new() { ["Stage Suppressors/Enabled"] = enabled, ["Stage Suppressors/Amount of Suppressors"] = "3" });
        game.Altar(1f);
        game.Altar(2f, active: true);
        game.Altar(3f, type: PortalStatueBehavior.PortalType.Goldshores);
        var stations = game.Enter("forest");

        Assert.Equal(expected, stations.Count);
        Assert.All(stations, s => Assert.Equal(1f, s.transform.position.x));
    }

    /// <summary>
    /// An initial cost of 0 makes opening free with a hologram. Cost type "None", or coin changes
    /// turned off, keeps the prefab's 1 VoidCoin and adds no hologram.
    /// </summary>
    [Theory]
    [InlineData("LunarCoin", "0", "true", 0, CostTypeIndex.None, true)]
    [InlineData("None", "2", "true", 1, CostTypeIndex.VoidCoin, false)]
    [InlineData("LunarCoin", "2", "false", 1, CostTypeIndex.VoidCoin, false)]
    public void OpeningCost_FreeAtZeroAndThePrefabsPriceWithoutACoinOrCoinChanges(string coin, string initial, string coinChanges, int cost, CostTypeIndex type, bool hologram)
    {
        using var game = new Game(new() { ["Settings/Cost Type"] = coin, ["Settings/Initial Cost"] = initial, ["Compatibility/Apply Coin Changes"] = coinChanges });
        var purchase = game.Enter("bazaar")[0].GetComponent<PurchaseInteraction>();

        Assert.Equal((cost, type), (purchase.cost, purchase.costType));
        Assert.Equal(hologram, purchase.GetComponent<HologramProjector>() != null);
    }

    /// <summary>
    /// An increase of -1 with a white cost of 0 is free. An increase of 1 prices the first banish
    /// at the white cost, or free when the initial purchase is not counted. Coin changes off keeps
    /// 1 VoidCoin.
    /// </summary>
    [Theory]
    [InlineData("-1", "true", "true", "0", 0, CostTypeIndex.None)]
    [InlineData("1", "true", "true", "1", 1, CostTypeIndex.LunarCoin)]
    [InlineData("1", "false", "true", "1", 0, CostTypeIndex.None)]
    [InlineData("-1", "true", "false", "1", 1, CostTypeIndex.VoidCoin)]
    public void BanishPrice_FreeAtZeroOrLessFlatWithTheIncreaseAndThePrefabsWithoutCoinChanges(string increase, string countsInitial, string coinChanges, string whiteCost, int firstCost, CostTypeIndex firstType)
    {
        using var game = new Game(new()
        {
            ["Settings/Cost Type"] = "LunarCoin", ["Settings/Cost Increase"] = increase, ["Settings/Cost Increase Counts Inital"] = countsInitial,
            ["Compatibility/Apply Coin Changes"] = coinChanges, ["Settings/White Cost"] = whiteCost,
        });
        var station = game.OpenStation();
        var purchase = station.GetComponent<PurchaseInteraction>();
        Assert.Equal((firstCost, firstType), (purchase.cost, purchase.costType));

        if (increase == "1")
        {
            Game.TickUntilPurchasable(station);
            game.Interact(station);
            Game.TickUntilPurchasable(station);
            // After one banish, the price rises by the increase of 1 and is paid in LunarCoin,
            // even where the first banish was free.
            Assert.Equal((firstCost + 1, CostTypeIndex.LunarCoin), (purchase.cost, purchase.costType));
        }
    }

    /// <summary>
    /// "(gg)r" picks one g from the brackets, then r; the unknown x in "wxr" adds no stage; "xyz"
    /// leaves no stage. With staging off, Items to Suppress (2) sets how many banishes there are,
    /// and tiers are not checked.
    /// </summary>
    [Theory]
    [InlineData("true", "(gg)r", new[] { ItemTier.Tier2, ItemTier.Tier3 })]
    [InlineData("true", "wxr", new[] { ItemTier.Tier1, ItemTier.Tier3 })]
    [InlineData("false", "wgr", new[] { ItemTier.Tier1, ItemTier.Tier2 })]
    [InlineData("true", "xyz", new ItemTier[0])]
    public void Sequences_BracketsPickOneUnknownLettersAddNoStageAndUnstagedCountsItemsToSuppress(string staged, string sequence, ItemTier[] stages)
    {
        using var game = new Game(new() { ["Settings/Staged Suppressors"] = staged, ["Settings/Staged Sequence"] = sequence, ["Settings/Items to Suppress"] = "2" });
        var station = game.OpenStation();

        for (int stage = 0; stage < stages.Length; stage++)
        {
            // The station must stay open until its last stage is bought.
            Assert.False(Game.IsClosed(station));
            Assert.True(Game.TickUntilPurchasable(station));
            if (staged == "true")
            {
                Assert.All(Game.OfferTiers(station), tier => Assert.Equal(stages[stage], tier));
            }
            game.Interact(station);
        }
        Assert.True(Game.IsClosed(station));
    }

    [Theory]
    [InlineData("wgr", ItemTier.Tier1, ItemTier.Tier2)]
    [InlineData("r", ItemTier.Tier3, null)]
    public void Offers_AnEmptyTierMovesOnAndPastTheLastTheStationClosesForGood(string sequence, ItemTier emptied, ItemTier? offered)
    {
        using var game = new Game(new() { ["Settings/Staged Sequence"] = sequence });
        // Every droppable item of the emptied tier is banished with no replacement before the
        // station is opened.
        foreach (var item in ItemCatalog.allItemDefs.Where(i => i.tier == emptied && i.inDropLists).ToList())
        {
            SuppressedItemManager.SuppressItem(item.itemIndex, ItemIndex.None);
        }
        var station = game.OpenStation();

        // With whites gone, "wgr" moves straight to greens. With reds gone, "r" has no stage left,
        // so the station is closed at once and still closed after 60 seconds.
        if (offered != null)
        {
            Assert.Equal(new[] { offered.Value, offered.Value, offered.Value }, Game.OfferTiers(station));
        }
        else
        {
            Assert.True(Game.IsClosed(station));
            Assert.False(Game.TickUntilPurchasable(station, 60f));
            Assert.True(Game.IsClosed(station));
        }
    }

    [Fact]
    public void ReplaceVoidScrapOff_LeavesTheStockOffer()
    {
        using var game = new Game(new() { ["Compatibility/Replace Void Scrap"] = "false" });
        var station = game.OpenStation();

        // With the switch off, the offer keeps the stock void scrap as its replacement.
        Assert.StartsWith("VoidScrap", ItemCatalog.GetItemDef(station.GetTransformItemIndex()).name);
    }

    [Fact]
    public void FixRecyclerBugOff_LeavesTheStockGroup()
    {
        using var game = new Game(new() { ["Compatibility/Fix Recycler Bug"] = "false" });
        var white = Run.instance.availableTier1DropList[0];
        SuppressedItemManager.SuppressItem(white.itemIndex, ItemIndex.None);

        // With the fix off, the banished white still appears in the recycler group.
        Assert.Contains(white, PickupTransmutationManager.GetAvailableGroupFromPickupIndex(Run.instance.availableTier1DropList[0]));
    }
}
