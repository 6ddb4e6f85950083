using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ItemQualities;
using RoR2;
using SuppressorInBazaar;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Xunit;
using Plugin = SuppressorInBazaar.SuppressorInBazaar;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh hosted game for one test: a run, a config folder holding the given settings
/// ("Section/Key" = value), and the plugin loaded as the loader does; all torn down at the end.
/// </summary>
public sealed class Game : IDisposable
{
    /// <summary>
    /// The Guid gives every game its own folder, so a settings file left by another game is never
    /// read.
    /// </summary>
    public readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "suppressor-tests-" + Guid.NewGuid());
    public GameObject PluginObject;
    private readonly Interactor player;

    public Game(Dictionary<string, string> settings = null, bool qualities = false)
    {
        DestroyAll();
        Chainloader.PluginInfos.Clear();
        // Clears the private static _enabled of QualityModCompat to null, so that nothing from an
        // earlier game carries over into this one.
        typeof(Plugin.QualityModCompat).GetField("_enabled", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
        NetworkServer.active = true;
        NetworkServer.spawned.Clear();
        Paths.ConfigPath = ConfigFolder;
        if (qualities)
        {
            new GameObject("ItemQualities").AddComponent<ItemQualitiesPlugin>();
        }
        // The run must exist before any station wakes, because the station's Awake reads
        // Run.instance.runRNG.
        new RoR2.Run(42);
        // The settings are written before Load; with no settings, an empty file is written.
        WriteSettings(settings ?? new Dictionary<string, string>());
        Load();
        player = new GameObject("Player").AddComponent<Interactor>();
    }

    public string ConfigFile => Path.Combine(ConfigFolder, "quadeno.SuppressorInBazaar.cfg");

    public void WriteSettings(Dictionary<string, string> settings)
    {
        Directory.CreateDirectory(ConfigFolder);
        // Keys are "Section/Key", grouped by section in order of first appearance. For example,
        // {"Settings/Initial Cost": "2", "Debug/X": "1"} becomes "[Settings]", "Initial Cost = 2",
        // "[Debug]", "X = 1". A key without '/' throws at Split('/')[1].
        File.WriteAllLines(ConfigFile, settings.GroupBy(s => s.Key.Split('/')[0])
            .SelectMany(section => new[] { $"[{section.Key}]" }.Concat(section.Select(s => $"{s.Key.Split('/')[1]} = {s.Value}"))));
    }

    /// <summary>
    /// AddComponent runs the plugin's Awake at once in the stub, so the plugin is fully set up when
    /// Load returns.
    /// </summary>
    public void Load() => PluginObject = new GameObject("SuppressorInBazaar").AddComponent<Plugin>().gameObject;

    public void Unload() => UnityEngine.Object.Destroy(PluginObject);

    public List<GameObject> Enter(string scene)
    {
        // The count taken before the scene change lets Enter return only the objects that this
        // change spawned.
        int before = NetworkServer.spawned.Count;
        SceneCatalog.OnActiveSceneChanged(new Scene("previous"), new Scene(scene));
        return NetworkServer.spawned.Skip(before).ToList();
    }

    public GameObject Altar(float x, bool active = false, PortalStatueBehavior.PortalType type = PortalStatueBehavior.PortalType.Shop)
    {
        var altar = new GameObject("Altar");
        altar.AddComponent<PortalStatueBehavior>().portalType = type;
        // Every coordinate and the yaw derive from x, so tests can tell altars apart by x alone.
        // For example, x = 2 gives position (2, 10, 4) and yaw 2.
        altar.transform.position = new Vector3(x, 10f, 2f * x);
        altar.transform.rotation = Quaternion.Euler(0f, x, 0f);
        altar.SetActive(active);
        return altar;
    }

    /// <summary>The first station spawned in the Bazaar, opened by the player.</summary>
    public VoidSuppressorBehavior OpenStation()
    {
        var station = Enter("bazaar")[0].GetComponent<VoidSuppressorBehavior>();
        station.OnInteraction(player);
        return station;
    }

    public void Interact(VoidSuppressorBehavior station) => station.OnInteraction(player);

    /// <summary>Ticks FixedUpdate until the station is purchasable, at most the given seconds.</summary>
    public static bool TickUntilPurchasable(VoidSuppressorBehavior station, float seconds = 10f)
    {
        // With the default 0.02 step, 10 seconds allows at most 500 ticks; the loop stops as soon
        // as the station is available.
        for (int i = 0; i < seconds / Time.fixedDeltaTime && !station.GetComponent<PurchaseInteraction>().available; i++)
        {
            station.FixedUpdate();
        }
        return station.GetComponent<PurchaseInteraction>().available;
    }

    public static List<ItemTier> OfferTiers(VoidSuppressorBehavior station)
    {
        return station.GetNextItemsToSuppress().Select(p => ItemCatalog.GetItemDef(p.itemIndex).tier).ToList();
    }

    public static bool IsClosed(VoidSuppressorBehavior station)
    {
        // All three conditions must hold, which matches what the station's last purchase switches
        // off.
        return !station.GetSymbolTransform().gameObject.activeSelf && !station.GetComponent<PurchaseInteraction>().available
            && !station.GetComponent<Animator>().GetBool("IsAvailable");
    }

    private static void DestroyAll()
    {
        // Destroying a whole object marks all of its components; when a later component of that
        // object comes up, Destroy's destroyed check makes the call return at once.
        foreach (Component component in Resources.FindObjectsOfTypeAll(typeof(Component)))
        {
            UnityEngine.Object.Destroy(component.gameObject);
        }
    }

    public void Dispose()
    {
        // Unload comes first, so the plugin's OnDestroy runs while the game's objects still exist;
        // the folder is deleted last.
        Unload();
        DestroyAll();
        Directory.Delete(ConfigFolder, true);
    }
}
