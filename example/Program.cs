// Plays the host's part for the plugin through the stand-ins in stubs/: it loads the plugin as
// the mod loader does, then acts as the game (scenes, a player's interactions, fixed-update
// ticks, the recycler). Everything it prints comes from the plugin acting on the stand-in game.
// Usage: dotnet run --project example [-- --qualities]
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using RoR2;
using RoR2.Hologram;
using RoR2.Items;
using SuppressorInBazaar;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Plugin = SuppressorInBazaar.SuppressorInBazaar;

public static class Program
{
    /// <summary>
    /// The previous scene, passed as the old scene on each change; EnterScene moves it on after
    /// every change, so the first change goes from "title" to the Bazaar.
    /// </summary>
    private static Scene currentScene = new Scene("title");

    public static void Main(string[] args)
    {
        bool qualities = args.Contains("--qualities");

        // 1. Host a game.
        NetworkServer.active = true;
        // The quality plugin is added before the Run and before this plugin. Its Awake adds four
        // quality variants for each offered white, green and red item, so the 19 such items give
        // 76 variants.
        if (qualities)
        {
            new GameObject("ItemQualities").AddComponent<ItemQualitiesPlugin>();
            Console.WriteLine("Quality plugin loaded.");
        }
        // The constructor sets Run.instance, clears banished items and the recycler map, and
        // builds the drop lists. The tick-count seed feeds runRNG, so anything drawn from it can
        // differ from one launch to the next.
        new Run((ulong)Environment.TickCount);

        // 2. Load the plugin as the loader does.
        var pluginObject = new GameObject("SuppressorInBazaar");
        var plugin = pluginObject.AddComponent<Plugin>();
        Chainloader.PluginInfos["quadeno.SuppressorInBazaar"] = new PluginInfo { Metadata = new BepInPlugin("quadeno.SuppressorInBazaar", "SuppressorInBazaar", "1.5.1"), Instance = plugin };
        Console.WriteLine($"Settings file: {plugin.Config.ConfigFilePath}");

        // 3. Enter the Bazaar.
        List<GameObject> stations = EnterScene("bazaar");
        foreach (GameObject station in stations)
        {
            PrintStation(station);
        }

        // 4. Play the first station to its end.
        var banishedTiers = new List<ItemTier>();
        if (stations.Count > 0)
        {
            banishedTiers = PlayStation(stations[0].GetComponent<VoidSuppressorBehavior>());
        }

        // 5. Use the recycler on an item of each tier banished from.
        foreach (ItemTier tier in banishedTiers.Distinct())
        {
            UseRecycler(tier, qualities);
        }

        // 6. Enter a stage with shop altars.
        stations.ForEach(UnityEngine.Object.Destroy);
        var altars = new List<GameObject>();
        // Six altars. Indices 0 to 3 are inactive shop altars, 4 is the only active one, and 5 is
        // an inactive gold altar. Altar i stands at (10i, 5, -3i), turned 30i degrees, so altar 2
        // is at (20, 5, -6), facing 60 degrees.
        for (int i = 0; i < 6; i++)
        {
            var altar = new GameObject(i < 4 ? $"ShopAltar{i + 1} (unused)" : i == 4 ? "ShopAltar5 (in use)" : "GoldAltar (unused)");
            altar.AddComponent<PortalStatueBehavior>().portalType = i < 5 ? PortalStatueBehavior.PortalType.Shop : PortalStatueBehavior.PortalType.Goldshores;
            altar.transform.position = new Vector3(10f * i, 5f, -3f * i);
            altar.transform.rotation = Quaternion.Euler(0f, 30f * i, 0f);
            altar.SetActive(i == 4);
            altars.Add(altar);
        }
        foreach (GameObject station in EnterScene("forest"))
        {
            // Stations are matched to altars by x and z only, so a station may stand at another
            // height. First throws InvalidOperationException if a station stands at no altar.
            GameObject altar = altars.First(a => a.transform.position.x == station.transform.position.x && a.transform.position.z == station.transform.position.z);
            PrintStation(station);
            Console.WriteLine($"  stands at {altar.name} {altar.transform.position}");
        }

        // 7. Unload the plugin and enter the Bazaar again.
        UnityEngine.Object.Destroy(pluginObject);
        Chainloader.PluginInfos.Remove("quadeno.SuppressorInBazaar");
        Console.WriteLine($"Plugin unloaded; stations spawned in the Bazaar now: {EnterScene("bazaar").Count}");
    }

    /// <summary>
    /// Counts NetworkServer.spawned before the change and returns only the entries beyond that
    /// count. This holds only if the change appends to that collection and removes nothing from it.
    /// </summary>
    private static List<GameObject> EnterScene(string name)
    {
        int before = NetworkServer.spawned.Count;
        var scene = new Scene(name);
        Console.WriteLine($"Entering scene '{name}'.");
        SceneCatalog.OnActiveSceneChanged(currentScene, scene);
        currentScene = scene;
        return NetworkServer.spawned.Skip(before).ToList();
    }

    private static void PrintStation(GameObject station)
    {
        var purchase = station.GetComponent<PurchaseInteraction>();
        string hologram = station.GetComponent<HologramProjector>() ? "with a hologram" : "no hologram";
        Console.WriteLine($"Station at {station.transform.position}, facing {station.transform.rotation.eulerAngles.y:F0} degrees, cost {purchase.cost} {purchase.costType}, {hologram}");
    }

    /// <summary>
    /// Opens the station once, then repeats a cycle: tick until the purchase is available again,
    /// show the offer, interact to banish, and record each newly banished item's tier. It returns
    /// once the station stays unavailable.
    /// </summary>
    private static List<ItemTier> PlayStation(VoidSuppressorBehavior station)
    {
        var interactor = new GameObject("Player").AddComponent<Interactor>();
        var purchase = station.GetComponent<PurchaseInteraction>();
        var tiers = new List<ItemTier>();

        Console.WriteLine("Opening the first station.");
        station.OnInteraction(interactor);
        while (true)
        {
            int ticks = 0;
            // ticks++ compares before it increments, so FixedUpdate runs at most 10000 times per
            // wait.
            while (!purchase.available && ticks++ < 10000)
            {
                station.FixedUpdate();
            }
            if (!purchase.available)
            {
                break;
            }
            Console.WriteLine($"  offer: {string.Join(", ", station.GetNextItemsToSuppress())}; next banish costs {purchase.cost} {purchase.costType}");

            // suppressedItems is a live view, so its keys are copied first. The new keys after the
            // interaction are exactly what that interaction banished.
            var before = new HashSet<ItemIndex>(SuppressedItemManager.suppressedItems.Keys);
            station.OnInteraction(interactor);
            foreach (var banished in SuppressedItemManager.suppressedItems.Where(pair => !before.Contains(pair.Key)))
            {
                ItemDef item = ItemCatalog.GetItemDef(banished.Key);
                tiers.Add(item.tier);
                Console.WriteLine($"  banished {item.name}, turns into {ItemCatalog.GetItemDef(banished.Value)?.name ?? "nothing"}");
            }
        }
        Console.WriteLine($"Station closed: symbol hidden {!station.GetSymbolTransform().gameObject.activeSelf}, purchasable {purchase.available}");
        return tiers;
    }

    /// <summary>
    /// Uses the first pickup of the tier's current, already rebuilt drop list, so it is not
    /// banished. Tiers without a list here (the void tiers) and empty lists are skipped.
    /// </summary>
    private static void UseRecycler(ItemTier tier, bool qualities)
    {
        var lists = new Dictionary<ItemTier, List<PickupIndex>>
        {
            [ItemTier.Tier1] = Run.instance.availableTier1DropList,
            [ItemTier.Tier2] = Run.instance.availableTier2DropList,
            [ItemTier.Tier3] = Run.instance.availableTier3DropList,
        };
        if (!lists.TryGetValue(tier, out var current) || current.Count == 0)
        {
            return;
        }
        // With qualities, the Rare variant is recycled instead; if no variant exists,
        // GetPickupIndexOfQuality returns the same pickup.
        PickupIndex pickup = qualities ? QualityCatalog.GetPickupIndexOfQuality(current[0], QualityTier.Rare) : current[0];
        PickupIndex[] group = PickupTransmutationManager.GetAvailableGroupFromPickupIndex(pickup);
        Console.WriteLine($"Recycling {pickup}: group {string.Join(", ", group ?? new PickupIndex[0])}");
        // SuppressItem gives the run new tier lists without updating allAvailableTierDroplists. So
        // True after a banish means something re-pointed that entry to the current list.
        Console.WriteLine($"  run's {tier} droplist entry is the current list: {ReferenceEquals(Run.instance.allAvailableTierDroplists[tier], current)}");
    }
}
