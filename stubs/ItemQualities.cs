// Replacement for the optional quality plugin (ItemQualities): when loaded, it adds one variant
// item of each quality for every item that runs offer, and answers which quality a pickup has and
// which pickup is an item's variant of a given quality.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;

namespace ItemQualities
{
    public enum QualityTier
    {
        None = -1,
        Uncommon,
        Rare,
        Epic,
        Legendary,
    }

    public static class QualityCatalog
    {
        // Each pickup's base pickup and quality, and each base pickup's variants by quality.
        private static readonly Dictionary<PickupIndex, (PickupIndex basePickup, QualityTier quality)> qualities = new Dictionary<PickupIndex, (PickupIndex, QualityTier)>();
        private static readonly Dictionary<(PickupIndex, QualityTier), PickupIndex> variants = new Dictionary<(PickupIndex, QualityTier), PickupIndex>();

        internal static void AddVariants()
        {
            if (qualities.Count > 0)
            {
                return;
            }
            var tiers = new[] { ItemTier.Tier1, ItemTier.Tier2, ItemTier.Tier3 };
            foreach (ItemDef item in ItemCatalog.allItemDefs.Where(item => item.inDropLists && tiers.Contains(item.tier)).ToList())
            {
                PickupIndex basePickup = PickupCatalog.FindPickupIndex(item.itemIndex);
                foreach (QualityTier quality in new[] { QualityTier.Uncommon, QualityTier.Rare, QualityTier.Epic, QualityTier.Legendary })
                {
                    ItemDef variant = ItemCatalog.Register($"{item.name}{quality}", item.tier, false);
                    PickupIndex pickup = PickupCatalog.FindPickupIndex(variant.itemIndex);
                    qualities[pickup] = (basePickup, quality);
                    variants[(basePickup, quality)] = pickup;
                }
            }
        }

        public static QualityTier GetQualityTier(PickupIndex pickupIndex)
        {
            return qualities.TryGetValue(pickupIndex, out var entry) ? entry.quality : QualityTier.None;
        }

        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, QualityTier qualityTier)
        {
            PickupIndex basePickup = qualities.TryGetValue(pickupIndex, out var entry) ? entry.basePickup : pickupIndex;
            if (qualityTier == QualityTier.None)
            {
                return basePickup;
            }
            return variants.TryGetValue((basePickup, qualityTier), out PickupIndex variant) ? variant : pickupIndex;
        }
    }

    [BepInPlugin(PluginGUID, "ItemQualities", "1.0.0")]
    public class ItemQualitiesPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.Gorakh.ItemQualities";

        private void Awake()
        {
            QualityCatalog.AddVariants();
            Chainloader.PluginInfos[PluginGUID] = new PluginInfo { Metadata = new BepInPlugin(PluginGUID, "ItemQualities", "1.0.0"), Instance = this };
        }
    }
}
