// Stand-in for the game (RoR2, RoR2.Items, RoR2.Hologram, HG): a small fixed item catalog, its
// pickups, the run's drop lists, banishing, the recycler's transmutation groups, scene changes
// and the interactables the plugin touches. Each hooked method runs through On.* (Hooks.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Items;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1,
    }

    /// <summary>
    /// The game's ItemTier also has lunar and boss tiers and places NoTier before the void tiers,
    /// so these numeric values differ from the game's.
    /// </summary>
    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        VoidTier1,
        VoidTier2,
        VoidTier3,
        NoTier,
    }

    public class ItemDef
    {
        public ItemIndex itemIndex;
        public ItemTier tier;
        public string name;
        // Whether a run offers it; scraps and variants are only ever made from other items.
        public bool inDropLists = true;

        public override string ToString() => name;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> items = new List<ItemDef>();

        public static IReadOnlyList<ItemDef> allItemDefs => items;

        static ItemCatalog()
        {
            for (int i = 1; i <= 8; i++) Register("White" + i, ItemTier.Tier1);
            for (int i = 1; i <= 6; i++) Register("Green" + i, ItemTier.Tier2);
            for (int i = 1; i <= 5; i++) Register("Red" + i, ItemTier.Tier3);
            Register("ScrapWhite", ItemTier.Tier1, false);
            Register("ScrapGreen", ItemTier.Tier2, false);
            Register("ScrapRed", ItemTier.Tier3, false);
            Register("VoidScrapWhite", ItemTier.VoidTier1, false);
            Register("VoidScrapGreen", ItemTier.VoidTier2, false);
            Register("VoidScrapRed", ItemTier.VoidTier3, false);
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < items.Count ? items[i] : null;
        }

        public static ItemDef FindItemDef(string name) => items.FirstOrDefault(item => item.name == name);

        // Adds an item and its pickup; content packs such as the quality plugin add theirs this way.
        internal static ItemDef Register(string name, ItemTier tier, bool inDropLists = true)
        {
            var item = new ItemDef { itemIndex = (ItemIndex)items.Count, tier = tier, name = name, inDropLists = inDropLists };
            items.Add(item);
            PickupCatalog.Add(item);
            return item;
        }
    }

    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef ScrapWhite = ItemCatalog.FindItemDef("ScrapWhite");
            public static ItemDef ScrapGreen = ItemCatalog.FindItemDef("ScrapGreen");
            public static ItemDef ScrapRed = ItemCatalog.FindItemDef("ScrapRed");
        }
    }

    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value) => this.value = value;

        public ItemIndex itemIndex => PickupCatalog.GetPickupDef(this)?.itemIndex ?? ItemIndex.None;

        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);
        public override int GetHashCode() => value;
        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;
        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;

        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "None";
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public string internalName;
    }

    /// <summary>
    /// Only items have pickups here, one per item in catalog order, so a pickup's index equals its
    /// item's index. The game's pickup catalog also holds equipment and other pickups.
    /// </summary>
    public static class PickupCatalog
    {
        private static readonly List<PickupDef> pickups = new List<PickupDef>();

        // The pickups are made by the item catalog, one for each item.
        static PickupCatalog() => ItemCatalog.GetItemDef(ItemIndex.None);

        public static int pickupCount => pickups.Count;

        internal static void Add(ItemDef item)
        {
            pickups.Add(new PickupDef { pickupIndex = new PickupIndex(pickups.Count), itemIndex = item.itemIndex, internalName = "ItemIndex." + item.name });
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => pickups.FirstOrDefault(p => p.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            return pickupIndex.value >= 0 && pickupIndex.value < pickups.Count ? pickups[pickupIndex.value] : null;
        }
    }

    /// <summary>
    /// The seeded xoroshiro128+ generator; the seed is spread over its state with splitmix64.
    /// </summary>
    public class Xoroshiro128Plus
    {
        private ulong state0;
        private ulong state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }

        public ulong nextUlong
        {
            get
            {
                ulong s0 = state0, s1 = state1, result = s0 + s1;
                s1 ^= s0;
                state0 = ((s0 << 24) | (s0 >> 40)) ^ s1 ^ (s1 << 16);
                state1 = (s1 << 37) | (s1 >> 27);
                return result;
            }
        }

        // min inclusive, max exclusive.
        public int RangeInt(int minInclusive, int maxExclusive)
        {
            return minInclusive + (int)(nextUlong % (ulong)(maxExclusive - minInclusive));
        }
    }

    public static class Util
    {
        public static void ShuffleList<T>(this List<T> list, Xoroshiro128Plus rng)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = rng.RangeInt(0, i + 1);
                (list[i], list[j]) = (list[j], list[i]);
            }
        }
    }

    /// <summary>
    /// A plain object that its constructor makes Run.instance. The game's Run is a networked
    /// component on a game object.
    /// </summary>
    public class Run
    {
        public static Run instance;

        public List<PickupIndex> availableTier1DropList;
        public List<PickupIndex> availableTier2DropList;
        public List<PickupIndex> availableTier3DropList;
        public Dictionary<ItemTier, List<PickupIndex>> allAvailableTierDroplists;
        // Seeds the rng of each station made during the run.
        public Xoroshiro128Plus runRNG;

        public Run(ulong seed)
        {
            instance = this;
            runRNG = new Xoroshiro128Plus(seed);
            SuppressedItemManager.OnRunStart();
            PickupTransmutationManager.OnRunStart();
            BuildDropLists();
            allAvailableTierDroplists = new Dictionary<ItemTier, List<PickupIndex>>
            {
                [ItemTier.Tier1] = availableTier1DropList,
                [ItemTier.Tier2] = availableTier2DropList,
                [ItemTier.Tier3] = availableTier3DropList,
            };
        }

        // New lists of the items of each tier that the run offers and that are not banished.
        internal void BuildDropLists()
        {
            availableTier1DropList = DropList(ItemTier.Tier1);
            availableTier2DropList = DropList(ItemTier.Tier2);
            availableTier3DropList = DropList(ItemTier.Tier3);
        }

        private static List<PickupIndex> DropList(ItemTier tier)
        {
            return ItemCatalog.allItemDefs
                .Where(item => item.tier == tier && item.inDropLists && !SuppressedItemManager.HasItemBeenSuppressed(item.itemIndex))
                .Select(item => PickupCatalog.FindPickupIndex(item.itemIndex))
                .ToList();
        }
    }

    public static class PickupTransmutationManager
    {
        private static PickupIndex[][] availablePickupGroupMap = Array.Empty<PickupIndex[]>();

        internal static void OnRunStart() => availablePickupGroupMap = Array.Empty<PickupIndex[]>();

        // Each item pickup maps to every pickup of its tier, banished ones included.
        private static void GenerateMapping()
        {
            var map = new PickupIndex[PickupCatalog.pickupCount][];
            for (int i = 0; i < map.Length; i++)
            {
                ItemDef item = ItemCatalog.GetItemDef(new PickupIndex(i).itemIndex);
                if (item != null)
                {
                    map[i] = Enumerable.Range(0, map.Length).Select(j => new PickupIndex(j))
                        .Where(p => ItemCatalog.GetItemDef(p.itemIndex)?.tier == item.tier).ToArray();
                }
            }
            availablePickupGroupMap = map;
        }

        public static PickupIndex[] GetAvailableGroupFromPickupIndex(PickupIndex pickupIndex)
        {
            return On.RoR2.PickupTransmutationManager.Run(pickupIndex, index =>
            {
                if (availablePickupGroupMap.Length == 0)
                {
                    GenerateMapping();
                }
                return HG.ArrayUtils.GetSafe(availablePickupGroupMap, index.value);
            });
        }
    }

    public static class SceneCatalog
    {
        /// <summary>
        /// The game's own work on a scene change is an empty body here, so only hooks have any
        /// effect. The game records the new scene's SceneDef in this method.
        /// </summary>
        public static void OnActiveSceneChanged(Scene oldScene, Scene newScene)
        {
            On.RoR2.SceneCatalog.Run(oldScene, newScene, (from, to) => { });
        }
    }

    public class PortalStatueBehavior : MonoBehaviour
    {
        public enum PortalType
        {
            Shop,
            Goldshores,
        }

        public PortalType portalType;
    }

    /// <summary>
    /// Only three cost types are defined here. The game's enum has many more, such as Money ahead
    /// of LunarCoin, so these numeric values differ.
    /// </summary>
    public enum CostTypeIndex
    {
        None,
        LunarCoin,
        VoidCoin,
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public int cost;
        public CostTypeIndex costType;
        public bool available = true;

        public void SetAvailable(bool newAvailable) => available = newAvailable;
    }

    public class Interactor : MonoBehaviour
    {
    }
}

namespace RoR2.Hologram
{
    public class HologramProjector : MonoBehaviour
    {
        public bool disableHologramRotation;
    }
}

namespace RoR2.Items
{
    public static class SuppressedItemManager
    {
        // Each banished item and the item it turns into.
        private static readonly Dictionary<ItemIndex, ItemIndex> transformations = new Dictionary<ItemIndex, ItemIndex>();

        public static IReadOnlyDictionary<ItemIndex, ItemIndex> suppressedItems => transformations;

        internal static void OnRunStart() => transformations.Clear();

        public static bool HasItemBeenSuppressed(ItemIndex itemIndex) => transformations.ContainsKey(itemIndex);

        /// <summary>
        /// Banishes an item. The run's tier lists are rebuilt as new lists, while its
        /// allAvailableTierDroplists map keeps pointing at the old ones.
        /// </summary>
        public static bool SuppressItem(ItemIndex suppressedIndex, ItemIndex transformedIndex = ItemIndex.None)
        {
            return On.RoR2.Items.SuppressedItemManager.Run(suppressedIndex, transformedIndex, (suppressed, transformed) =>
            {
                if (suppressed == ItemIndex.None || transformations.ContainsKey(suppressed))
                {
                    return false;
                }
                transformations[suppressed] = transformed;
                Run.instance.BuildDropLists();
                return true;
            });
        }
    }
}

namespace HG
{
    public static class ArrayUtils
    {
        public static T GetSafe<T>(T[] array, int index)
        {
            return array != null && index >= 0 && index < array.Length ? array[index] : default;
        }
    }
}
