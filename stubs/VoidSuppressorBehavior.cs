// Stand-in for the game's Void Suppressor station (RoR2.VoidSuppressorBehavior) and its prefab:
// the first interaction opens it with an offer, each later one banishes the offered items, and
// its timers make it usable again and bring the next offer, until its purchases run out.
using System.Collections.Generic;
using System.Linq;
using RoR2.Items;
using UnityEngine;

namespace RoR2
{
    public class VoidSuppressorBehavior : MonoBehaviour
    {
        public class SyncListPickupIndex : List<PickupIndex>
        {
        }

        private PurchaseInteraction purchaseInteraction;
        private Animator animator;
        private Transform symbolTransform;
        private SyncListPickupIndex nextItemsToSuppress;
        private Xoroshiro128Plus rng;
        private int itemsSuppressedPerPurchase = 3;
        private bool transformItems = true;
        private ItemIndex transformItemIndex = ItemIndex.None;
        private uint purchaseCount;
        private uint maximumPurchaseCount = 3;
        private float timeUntilItemRefresh;
        private float timeUntilUseRefresh;
        private float itemRefreshDelay = 1f;
        private float useRefreshDelay = 2f;
        private string animatorSuppressName = "Suppress";
        private string animatorIsAvailableName = "IsAvailable";
        private bool opened;

        // The game's prefab, as its asset is loaded.
        internal static GameObject CreatePrefab()
        {
            var prefab = new GameObject("VoidSuppressor", true);
            var purchase = prefab.AddComponent<PurchaseInteraction>();
            purchase.cost = 1;
            purchase.costType = CostTypeIndex.VoidCoin;
            prefab.AddComponent<Animator>().SetBool("IsAvailable", true);
            prefab.AddComponent<VoidSuppressorBehavior>();
            return prefab;
        }

        private void Awake()
        {
            purchaseInteraction = GetComponent<PurchaseInteraction>();
            animator = GetComponent<Animator>();
            symbolTransform = new GameObject("Symbol").transform;
            nextItemsToSuppress = new SyncListPickupIndex();
            rng = new Xoroshiro128Plus(Run.instance.runRNG.nextUlong);
        }

        public void OnInteraction(Interactor interactor)
        {
            On.RoR2.VoidSuppressorBehavior.RunOnInteraction(this, interactor, (self, activator) => self.Interact());
        }

        private void Interact()
        {
            if (!opened)
            {
                opened = true;
                RefreshItems();
            }
            else
            {
                foreach (PickupIndex pickup in nextItemsToSuppress.ToList())
                {
                    SuppressedItemManager.SuppressItem(pickup.itemIndex, transformItemIndex);
                }
                purchaseCount++;
                timeUntilItemRefresh = itemRefreshDelay;
                if (purchaseCount >= maximumPurchaseCount)
                {
                    symbolTransform.gameObject.SetActive(false);
                    purchaseInteraction.SetAvailable(false);
                    animator.SetBool(animatorIsAvailableName, false);
                }
            }
            purchaseInteraction.SetAvailable(false);
            animator.SetBool(animatorSuppressName, true);
            timeUntilUseRefresh = useRefreshDelay;
        }

        public void FixedUpdate()
        {
            On.RoR2.VoidSuppressorBehavior.RunFixedUpdate(this, self => self.Tick());
        }

        private void Tick()
        {
            if (timeUntilUseRefresh > 0f)
            {
                timeUntilUseRefresh -= Time.fixedDeltaTime;
                if (timeUntilUseRefresh <= 0f && purchaseCount < maximumPurchaseCount)
                {
                    animator.SetBool(animatorSuppressName, false);
                    purchaseInteraction.SetAvailable(true);
                }
            }
            if (timeUntilItemRefresh > 0f)
            {
                timeUntilItemRefresh -= Time.fixedDeltaTime;
                if (timeUntilItemRefresh <= 0f)
                {
                    RefreshItems();
                }
            }
        }

        public void RefreshItems()
        {
            On.RoR2.VoidSuppressorBehavior.RunRefreshItems(this, self => self.DrawOffer());
        }

        // The stock offer: a random tier, items of it not yet banished, and that tier's void scrap.
        private void DrawOffer()
        {
            int tier = rng.RangeInt(0, 3);
            List<PickupIndex> candidates = new[] { Run.instance.availableTier1DropList, Run.instance.availableTier2DropList, Run.instance.availableTier3DropList }[tier].ToList();
            candidates.ShuffleList(rng);
            nextItemsToSuppress.Clear();
            nextItemsToSuppress.AddRange(candidates.Take(itemsSuppressedPerPurchase));
            ItemDef voidScrap = ItemCatalog.FindItemDef(new[] { "VoidScrapWhite", "VoidScrapGreen", "VoidScrapRed" }[tier]);
            transformItemIndex = transformItems ? voidScrap.itemIndex : ItemIndex.None;
            RefreshPickupDisplays();
        }

        /// <summary>
        /// This stub only logs the offer, where the game's station shows the offered pickups as
        /// models on the station.
        /// </summary>
        private void RefreshPickupDisplays()
        {
            Debug.Log($"[{gameObject.name}] offers: {string.Join(", ", nextItemsToSuppress)}");
        }
    }
}
