/*
 * A BepInEx plugin that spawns extra void suppressors and replaces parts of how they pick, price
 * and close. On every scene change the server places suppressors at fixed spots for scenes in the
 * catalog (the bazaar) and at inactive shop-portal statues on any stage. Hooks on
 * VoidSuppressorBehavior take over item refresh, the per-tick timers and the price after each
 * purchase. The suppressor's private fields, reached through ReflectionExtensions, are the state
 * these hooks share. Two optional hooks keep the run's per-tier drop lookup in step after
 * suppression and narrow transmutation groups to items still available. Config values drive every
 * step.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

using static SuppressorInBazaar.ReflectionExtensions;

namespace SuppressorInBazaar
{
    [BepInPlugin("quadeno.SuppressorInBazaar", "SuppressorInBazaar", "1.5.1")]
    public class SuppressorInBazaar : BaseUnityPlugin
    {
        /// <summary>
        /// Binds each setting to the plugin's config file. Awake calls it first because every hook
        /// and spawn routine reads these entries, which stay null until this runs.
        /// </summary>
        public void InitConfig()
        {
            amountOfSuppressors = Config.Bind("Settings", "Amount of Suppressors", "1-3",
                "How many Suppressors to spawn in the Bazaar. Use a single number or a range between two numbers (e.g. 1-3). Max amount is 10 (4-12 would convert into 4-10).");

            stagedSuppressors = Config.Bind("Settings", "Staged Suppressors", true,
               "If true, Void Suppressors will present items in a White > Green > Red sequence. If false, they will instead choose a random item tier every time.");
            stagedSequence = Config.Bind("Settings", "Staged Sequence", "wgr",
                "The Tier sequence used if Staged Suppressors is true. 'w' is White Tier, 'g' is Green Tier, 'r' is Red Tier. The amount of letters written is the amount of items that can be banished, with the tiers in that specific order.\nAdding letters in brackets (like \"w(ggw)(rrrrg)\" will pick a random tier from the letters in the brackets instead of choosing all of them.\nEach letter in a bracket has the same chance of being chosen, meaning lots of the same letter make that tier more likely to be picked.\nYou cant put brackets into brackets.");
            itemsToSuppress = Config.Bind("Settings", "Items to Suppress", 3,
                "If 'Staged Suppressors' is false, This number will determine how many items a single Suppressor will let you banish before they close for good.");
            suppressorCostType = Config.Bind("Settings", "Cost Type", CostType.None,
                "What should Suppressor's cost to initialise? (Price applies when first opening the suppressor.)");
            suppressorCostInit = Config.Bind("Settings", "Initial Cost", 0,
                "Cost to open the suppressor initially to start banishing items.");
            suppressorCostIncrease = Config.Bind("Settings", "Cost Increase", -1,
                "Cost to increase by every time you banish an item. If set to -1 or less, will instead use White Cost, Green Cost, and Red Cost for prices. 1 is recommended. Starts at Initial Cost.");
            suppressorCostInitCount = Config.Bind("Settings", "Cost Increase Counts Inital", true,
                "If Cost Increase applies when initially opening the suppressor or not.");
            suppressorCostWhite = Config.Bind("Settings", "White Cost", 1,
                "Cost to banish a white tier item. Only works if Cost Increase is set to -1 or less.");
            suppressorCostGreen = Config.Bind("Settings", "Green Cost", 2,
                "Cost to banish a green tier item. Only works if Cost Increase is set to -1 or less.");
            suppressorCostRed = Config.Bind("Settings", "Red Cost", 3,
                "Cost to banish a red tier item. Only works if Cost Increase is set to -1 or less.");
            stageEnabled = Config.Bind("Stage Suppressors", "Enabled", true,
                "If suppressors can spawn in place of unused Newt Alter spots in regular stages.");
            amountOfStageSuppressors = Config.Bind("Stage Suppressors", "Amount of Suppressors", "0-1",
                "How many Suppressors to spawn in stages that have newt alters. Use a single number or a range between two numbers (e.g. 1-3). Max amount is based on how many newt alters spots are not being used on that stage (4-12 would convert into 4-6 if there are 6 unused spaces).");
            replaceVoidScrap = Config.Bind("Compatibility", "Replace Void Scrap", true,
               "If true, Void Scrap produced from banished items will produce regular scrap instead. Turn off if you have another mod installed that uses void/suppressed scrap. Requires Restart.");
            fixRecyclerBug = Config.Bind("Compatibility", "Fix Recycler Bug", true,
               "If true, enables hooks that fix both the Reycler and Dark Alchemy page both creating banished items.");
            applyCoinChanges = Config.Bind("Compatibility", "Apply Coin Changes", true,
               "If true, applies coin and price changes to suppressors. May cause conflict with mods like Suppression. Will disable suppressor cost if another mod doesn't apply them.");
            debugSuppressorToSpawn = Config.Bind("Debug", "Debug Suppressor To Spawn", -1,
                "If set to a value >= 0, will spawn only the suppressor at that index for debugging purposes. Set to -1 to disable. Can alternatively be used to make a single specific suppressor spawn if you just want one non-random one.");
        }
        /// <summary>
        /// Static so the helper routines and hooks all read the same entries. Values are read on
        /// each use, except replaceVoidScrap and fixRecyclerBug, which are only checked in Awake.
        /// </summary>
        public static ConfigEntry<bool> stagedSuppressors;
        public static ConfigEntry<string> stagedSequence;
        public static ConfigEntry<string> amountOfSuppressors;
        public static ConfigEntry<int> itemsToSuppress;
        public static ConfigEntry<CostType> suppressorCostType;
        public static ConfigEntry<int> suppressorCostInit;
        public static ConfigEntry<bool> suppressorCostInitCount;
        public static ConfigEntry<int> suppressorCostIncrease;
        public static ConfigEntry<int> suppressorCostWhite;
        public static ConfigEntry<int> suppressorCostGreen;
        public static ConfigEntry<int> suppressorCostRed;
        public static ConfigEntry<bool> stageEnabled;
        public static ConfigEntry<string> amountOfStageSuppressors;
        public static ConfigEntry<bool> replaceVoidScrap;
        public static ConfigEntry<bool> fixRecyclerBug;
        public static ConfigEntry<bool> applyCoinChanges;
        public static ConfigEntry<int> debugSuppressorToSpawn;

        /// <summary>
        /// One spawn spot. offsetY is added to position.y when spawning; for example, y -22.702389
        /// with offset -1.65 places the suppressor at -24.352389.
        /// </summary>
        public sealed class SuppressorUnit
        {
            public Vector3 position;
            public Quaternion rotation = Quaternion.Euler(0, 85f, 0);
            public float offsetY;
        }

        /// <summary>
        /// Ties a list of spawn spots to a scene. The scene-change hook compares sceneName with the
        /// new scene's name exactly.
        /// </summary>
        public sealed class SuppressorGroup
        {
            public string groupName;
            public string sceneName;
            public List<SuppressorUnit> groupSuppressors;
        }

        /// <summary>
        /// The list index is what Debug Suppressor To Spawn selects. The random picker draws
        /// distinct indices below Count, so these ten spots cap the Bazaar amount at ten.
        /// </summary>
        public static List<SuppressorUnit> bazaarShopPositions = new List<SuppressorUnit>()
        {
            new SuppressorUnit(){position=new Vector3(-136.16f,-22.702389f,-37.74739f), rotation=Quaternion.Euler(0,85f,0), offsetY=-1.65f},
            new SuppressorUnit(){position=new Vector3(-115.7162f,-21.702389f,-54.23982f), rotation=Quaternion.Euler(0,5f,0), offsetY=-1.05f},
            new SuppressorUnit(){position=new Vector3(-89.489609f,-25.21006f,-55.79497f), rotation=Quaternion.Euler(0,255f,0), offsetY=-1.5f},
            new SuppressorUnit(){position=new Vector3(-79.88673f,-22.88724f,-58.025642f), rotation=Quaternion.Euler(0,235f,0), offsetY=-1.5f},
            new SuppressorUnit(){position=new Vector3(-123.1761f,-22.920459f,-0.20192090f), rotation=Quaternion.Euler(0,225f,0), offsetY=-1.5f},
            new SuppressorUnit(){position=new Vector3(-70.048019f,-22.588179f,-22.265919f), rotation=Quaternion.Euler(0,280f,0), offsetY=-1.4f},
            new SuppressorUnit(){position=new Vector3(-91.48799f,-22.652839f,-5.7821522f), rotation=Quaternion.Euler(0,120f,0), offsetY=-1.5f},
            new SuppressorUnit(){position=new Vector3(-62.53033f,-22.661949f,-59.45711f), rotation=Quaternion.Euler(0,275f,0), offsetY=-1.4f},
            new SuppressorUnit(){position=new Vector3(-65.794013f,-22.750669f,-54.65296f), rotation=Quaternion.Euler(0,255f,0), offsetY=-1.4f},
            new SuppressorUnit(){position=new Vector3(-76.474228f,-20.974509f,-78.663383f), rotation=Quaternion.Euler(0,295f,0), offsetY=-1.6f}
        };

        /// <summary>
        /// Only scenes listed here get fixed-position suppressors. Stage suppressors use the statue
        /// search instead.
        /// </summary>
        public static List<SuppressorGroup> sceneGroupCataloge = new List<SuppressorGroup>()
        {
            new SuppressorGroup(){groupName="Bazaar Inside", sceneName="bazaar", groupSuppressors=bazaarShopPositions}
        };

        /// <summary>
        /// Set in Awake when the ItemQualities plugin is loaded. The transmutation hook calls
        /// ItemQualities only when this is true.
        /// </summary>
        public bool qualityInstalled = false;

        /// <summary>
        /// Config is bound before hooks are attached, because the two conditional hooks depend on
        /// config values. The prefab is loaded last, and the scene hook does nothing until it is
        /// set.
        /// </summary>
        public void Awake()
        {
            this.InitConfig();

            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.Gorakh.ItemQualities"))
            {
                qualityInstalled = true;
            }

            On.RoR2.SceneCatalog.OnActiveSceneChanged += SceneCatalog_OnActiveSceneChanged;
            On.RoR2.VoidSuppressorBehavior.OnInteraction += VoidSuppressorBehaviour_OnInteraction;
            On.RoR2.VoidSuppressorBehavior.FixedUpdate += VoidSuppressorBehaviour_FixedUpdate;

            // Checked once here, so toggling either option only takes effect after a restart.
            if (replaceVoidScrap.Value == true)
            {
                On.RoR2.VoidSuppressorBehavior.RefreshItems += VoidSuppressorBehavior_RefreshItems;
            }
            if (fixRecyclerBug.Value == true)
            {
                On.RoR2.PickupTransmutationManager.GetAvailableGroupFromPickupIndex += PickupTransmutationManager_GetAvailableGroupFromPickupIndex;
                On.RoR2.Items.SuppressedItemManager.SuppressItem += SuppressedItemManager_SuppressItem;
            }

            SetupSuppressorPrefab();
        }

        /// <summary>
        /// Detaches every handler Awake can attach, including the two that depend on config.
        /// </summary>
        public void OnDestroy()
        {
            On.RoR2.SceneCatalog.OnActiveSceneChanged -= SceneCatalog_OnActiveSceneChanged;
            On.RoR2.VoidSuppressorBehavior.OnInteraction -= VoidSuppressorBehaviour_OnInteraction;
            On.RoR2.VoidSuppressorBehavior.FixedUpdate -= VoidSuppressorBehaviour_FixedUpdate;
            On.RoR2.VoidSuppressorBehavior.RefreshItems -= VoidSuppressorBehavior_RefreshItems;

            On.RoR2.PickupTransmutationManager.GetAvailableGroupFromPickupIndex -= PickupTransmutationManager_GetAvailableGroupFromPickupIndex;
            On.RoR2.Items.SuppressedItemManager.SuppressItem -= SuppressedItemManager_SuppressItem;
        }

        public GameObject suppressorPrefab;

        private void SetupSuppressorPrefab()
        {
            // Blocks until the addressable prefab is loaded. Availability is set on the prefab
            // asset, so instances cloned from it start out available.
            suppressorPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidSuppressor/VoidSuppressor.prefab").WaitForCompletion();
            suppressorPrefab.GetComponent<PurchaseInteraction>().SetAvailable(true);
        }

        /// <summary>
        /// Returns distinct random indices below maxPositions, choosing how many from a config
        /// string that is either a number or a min-max range. Both values are clamped to
        /// 0..maxPositions and swapped if reversed. For example, "2-5" with 3 positions becomes
        /// 2-3, so two or three indices are returned. Input that fails to parse falls back to
        /// exactly one.
        /// </summary>
        private List<int> GetSuppressorCountList(int maxPositions, ConfigEntry<string> config)
        {
            List<int> indices = new List<int>();

            // With no spots, an empty list tells the caller to spawn nothing, whatever the config
            // says.
            if (maxPositions == 0)
            {
                return indices;
            }

            int minSpawns, maxSpawns;
            string input = config.Value.Trim() ?? "1";

            if (input.Contains("-"))
            {
                // Because empty entries are removed, a value like "-2" splits into a single part
                // and falls to the default of one rather than being read as negative.
                string[] parts = input.Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries);

                if (parts.Length == 2 && int.TryParse(parts[0].Trim(), out int min) && int.TryParse(parts[1].Trim(), out int max))
                {
                    min = Math.Max(0, Math.Min(min, maxPositions));
                    max = Math.Max(0, Math.Min(max, maxPositions));

                    minSpawns = Math.Min(min, max);
                    maxSpawns = Math.Max(min, max);
                }
                else
                {
                    minSpawns = maxSpawns = 1;
                }
            }
            else
            {
                if (int.TryParse(input, out int singleValue))
                {
                    singleValue = Math.Max(0, Math.Min(singleValue, maxPositions));
                    minSpawns = maxSpawns = singleValue;
                }
                else
                {
                    minSpawns = maxSpawns = 1;
                }
            }

            // A fresh System.Random is created per call, separate from the run's seeded generator.
            // Spawn counts and spots therefore do not follow the run seed.
            System.Random rnd = new System.Random();
            int toSpawn = rnd.Next(minSpawns, maxSpawns + 1);

            // A Fisher-Yates shuffle of 0..maxPositions-1. Taking the first toSpawn entries gives
            // distinct spots, each equally likely.
            List<int> availableIndices = Enumerable.Range(0, maxPositions).ToList();
            for (int i = availableIndices.Count - 1; i > 0; i--)
            {
                int j = rnd.Next(0, i + 1);
                (availableIndices[i], availableIndices[j]) = (availableIndices[j], availableIndices[i]);
            }

            indices = availableIndices.Take(toSpawn).ToList();

            return indices;
        }

        /// <summary>
        /// Turns the Staged Sequence string into one tier per banish. The regex yields either a
        /// bracket's contents or a single character outside brackets. For example, "w(ggw)(rrrrg)"
        /// gives parts "w", "ggw" and "rrrrg". That becomes Tier1, then Tier2 with chance 2/3 (else
        /// Tier1), then Tier3 with chance 4/5 (else Tier2). Characters other than w, g and r,
        /// including upper case and spaces, add nothing. A bracket whose random pick lands on such
        /// a character also adds nothing, which shortens the sequence. Bracket picks are rerolled
        /// on every call.
        /// </summary>
        private List<RoR2.ItemTier> GetStagedSequence()
        {
            List<RoR2.ItemTier> sequence = new List<RoR2.ItemTier>();

            string[] parts = System.Text.RegularExpressions
                .Regex.Matches(stagedSequence.Value, @"\(([^()]+)\)|([^()])")
                .Cast<System.Text.RegularExpressions.Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                .ToArray();

            System.Random rng = new System.Random();

            foreach (string part in parts)
            {
                if (part.Length == 1)
                {
                    switch (part)
                    {
                        case "w": sequence.Add(RoR2.ItemTier.Tier1); break;
                        case "g": sequence.Add(RoR2.ItemTier.Tier2); break;
                        case "r": sequence.Add(RoR2.ItemTier.Tier3); break;
                    }
                }
                else if (part.Length >= 2)
                {
                    int randomIndex = rng.Next(part.Length);
                    char chosen = part[randomIndex];
                    switch (chosen)
                    {
                        case 'g':
                            sequence.Add(RoR2.ItemTier.Tier2);
                            break;
                        case 'r':
                            sequence.Add(RoR2.ItemTier.Tier3);
                            break;
                        case 'w':
                            sequence.Add(RoR2.ItemTier.Tier1);
                            break;
                    }
                }
            }

            return sequence;
        }

        /// <summary>
        /// Config-facing currency choice, mapped onto the game's CostTypeIndex by
        /// GetConfigCostType.
        /// </summary>
        public enum CostType
        {
            None,
            LunarCoin,
            VoidCoin
        }

        /// <summary>
        /// Unknown values map to no currency, the same as None.
        /// </summary>
        private CostTypeIndex GetConfigCostType()
        {
            switch (suppressorCostType.Value)
            {
                case CostType.None:
                    return CostTypeIndex.None;
                case CostType.LunarCoin:
                    return CostTypeIndex.LunarCoin;
                case CostType.VoidCoin:
                    return CostTypeIndex.VoidCoin;
                default:
                    return CostTypeIndex.None;
            }
        }

        /// <summary>
        /// Prices the next banish. With a negative Cost Increase, the per-tier costs are used,
        /// keyed on the current transform (scrap) item's tier. Otherwise the price grows linearly
        /// with the purchase count. With coin changes off, prices are left as they are.
        /// </summary>
        private void SetBehaviourPrices(RoR2.VoidSuppressorBehavior self)
        {
            // Both branches require Apply Coin Changes. With it off, the suppressor keeps whatever
            // cost it already had.
            if (suppressorCostIncrease.Value < 0 && applyCoinChanges.Value == true)
            {
                // The tier is read from the transform item set in RefreshItems, so this must run
                // after items were refreshed; with none set, no price is set.
                switch (ItemCatalog.GetItemDef(self.GetTransformItemIndex())?.tier)
                {
                    case RoR2.ItemTier.Tier1:
                        self.gameObject.GetComponent<PurchaseInteraction>().cost = suppressorCostWhite.Value;
                        // A cost of zero or less also clears the currency, so the suppressor can
                        // be used for free.
                        if (suppressorCostWhite.Value > 0)
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                        }
                        else
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                        }
                        break;
                    case RoR2.ItemTier.Tier2:
                        self.gameObject.GetComponent<PurchaseInteraction>().cost = suppressorCostGreen.Value;
                        if (suppressorCostGreen.Value > 0)
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                        }
                        else
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                        }
                        break;
                    case RoR2.ItemTier.Tier3:
                        self.gameObject.GetComponent<PurchaseInteraction>().cost = suppressorCostRed.Value;
                        if (suppressorCostRed.Value > 0)
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                        }
                        else
                        {
                            self.gameObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                        }
                        break;
                    default:
                        break;
                }

            }
            else if (applyCoinChanges.Value == true)
            {
                // Linear pricing. With an increase of 1, a purchase count of 2 and the initial
                // count on, the price is 1 + 1*2 = 3; with the initial count off it is 2. A
                // negative increase never reaches this branch.
                int newPrice = 0;
                int priceInc = suppressorCostIncrease.Value;

                if (suppressorCostInitCount.Value == true)
                {
                    newPrice = priceInc;
                }
                newPrice += priceInc * self.GetPurchaseCount();

                self.gameObject.GetComponent<PurchaseInteraction>().cost = newPrice;
                if (newPrice > 0)
                {
                    self.gameObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                }
                else
                {
                    self.gameObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                }
            }
        }

        /// <summary>
        /// Used for statue spots, where the position is already lowered by the caller. The initial
        /// price is applied only when a currency is configured and coin changes are on. In that
        /// case a hologram projector is added so the price is displayed. NetworkServer.Spawn
        /// replicates the object to clients, so this must run on the server; the scene hook checks
        /// that.
        /// </summary>
        private void SpawnSuppressorInstance(Vector3 position, Quaternion rotation)
        {
            GameObject suppressorObject = UnityEngine.Object.Instantiate(suppressorPrefab);

            suppressorObject.transform.position = position;
            suppressorObject.transform.rotation = rotation;

            if (suppressorCostType.Value != CostType.None && applyCoinChanges.Value == true)
            {
                suppressorObject.GetComponent<PurchaseInteraction>().cost = suppressorCostInit.Value;
                if (suppressorCostInit.Value > 0)
                {
                    suppressorObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                }
                else
                {
                    suppressorObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                }
                suppressorObject.AddComponent<RoR2.Hologram.HologramProjector>().disableHologramRotation = true;
            }

            NetworkServer.Spawn(suppressorObject);
        }

        /// <summary>
        /// The same as the overload above, but it applies the unit's offsetY to the height and uses
        /// the unit's stored rotation.
        /// </summary>
        private void SpawnSuppressorInstance(SuppressorUnit unit)
        {
            GameObject suppressorObject = UnityEngine.Object.Instantiate(suppressorPrefab);
            Vector3 pos = unit.position;
            pos.y = pos.y + unit.offsetY;

            suppressorObject.transform.position = pos;
            suppressorObject.transform.rotation = unit.rotation;

            if (suppressorCostType.Value != CostType.None && applyCoinChanges.Value == true)
            {
                suppressorObject.GetComponent<PurchaseInteraction>().cost = suppressorCostInit.Value;
                if (suppressorCostInit.Value > 0)
                {
                    suppressorObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                }
                else
                {
                    suppressorObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;
                }
                suppressorObject.AddComponent<RoR2.Hologram.HologramProjector>().disableHologramRotation = true;
            }

            NetworkServer.Spawn(suppressorObject);
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects, which is what lets unused
        /// statues be found. Only shop-type portals are kept. With includeActive false, only those
        /// whose own active flag is off are kept, so statues the stage already uses are skipped.
        /// </summary>
        private List<GameObject> FindAltarsOnStage(bool includeActive = false)
        {
            List<GameObject> gameObjects = new List<GameObject>();
            PortalStatueBehavior[] portals = Resources.FindObjectsOfTypeAll(typeof(PortalStatueBehavior)) as PortalStatueBehavior[];

            for (int i = 0; i < portals.Length; i++)
            {
                if (portals[i] == null || portals[i].gameObject == null)
                {
                    continue;
                }

                if (portals[i].portalType != PortalStatueBehavior.PortalType.Shop)
                {
                    continue;
                }

                if (includeActive == false && portals[i].gameObject.activeSelf == true)
                {
                    continue;
                }

                gameObjects.Add(portals[i].gameObject);
            }

            return gameObjects;
        }

        /// <summary>
        /// Runs the original scene change first, then spawns only on the server and only after the
        /// prefab has loaded. Fixed-position groups for the new scene are handled first. Statue
        /// spots for any scene are handled after that.
        /// </summary>
        private void SceneCatalog_OnActiveSceneChanged(On.RoR2.SceneCatalog.orig_OnActiveSceneChanged orig, Scene oldScene, Scene newScene)
        {
            orig(oldScene, newScene);
            if (suppressorPrefab == null)
            {
                return;
            }

            if (NetworkServer.active == false)
            {
                return;
            }

            foreach (SuppressorGroup group in sceneGroupCataloge)
            {
                if (newScene.name == group.sceneName)
                {
                    List<SuppressorUnit> groupSuppressors = group.groupSuppressors;

                    // A debug index inside the list spawns exactly that spot. The break then
                    // leaves the group loop, so stage suppressors below are still considered. An
                    // index past the end falls through to the normal random spawn.
                    if (debugSuppressorToSpawn.Value >= 0)
                    {
                        int debugIndex = debugSuppressorToSpawn.Value;

                        if (debugIndex >= 0 && debugIndex < groupSuppressors.Count)
                        {
                            var chosen = groupSuppressors[debugIndex];
                            SpawnSuppressorInstance(chosen);
                            Vector3 adjustedPos = chosen.position;
                            adjustedPos.y = adjustedPos.y + chosen.offsetY;
                            Debug.Log($"[SuppressorInBazaar] Spawned debug suppressor at index {debugIndex} (position {adjustedPos}).");
                            break;
                        }
                    }

                    // A count of zero, from config or clamping, ends the group handling without
                    // spawning.
                    List<int> suppressorToSpawn = GetSuppressorCountList(groupSuppressors.Count, amountOfSuppressors);

                    if (suppressorToSpawn == null)
                    {
                        break;
                    }

                    if (suppressorToSpawn.Count <= 0)
                    {
                        break;
                    }

                    foreach (int i in suppressorToSpawn)
                    {
                        // Indices come from a shuffle of 0..Count-1, so every one passes this
                        // range check.
                        if(i >= 0 && i < groupSuppressors.Count)
                        {
                            var shop = groupSuppressors[i];
                            SpawnSuppressorInstance(shop);
                        }
                        
                    }
                }
            }

            // Each chosen inactive shop statue gets a suppressor at its spot. Because the statue
            // list and the count are both computed here, the index is always within allowedAltars.
            if (stageEnabled.Value == true)
            {
                List<GameObject> allowedAltars = FindAltarsOnStage(false);
                List<int> suppressorToSpawn = GetSuppressorCountList(allowedAltars.Count(), amountOfStageSuppressors);
                if (suppressorToSpawn == null || suppressorToSpawn.Count <= 0)
                {
                    return;
                }
                foreach (int i in suppressorToSpawn)
                {
                    if (i < 0)
                    {
                        continue;
                    }

                    var altar = allowedAltars[i];

                    Vector3 position = altar.transform.position;
                    // Lowers the suppressor by 1.45 so it sits on the ground where the statue
                    // stands, and keeps the statue's facing.
                    position.y += -1.45f;
                    Quaternion rotation = altar.transform.rotation;

                    SpawnSuppressorInstance(position, rotation);
                }
            }
        }

        /// <summary>
        /// Replaces the original RefreshItems entirely, because orig is never called. On the server
        /// it tops up the offered list to itemsSuppressedPerPurchase from one tier. If nothing can
        /// be offered, it advances to the next purchase or closes the suppressor. Clients and calls
        /// made while the item timer is still running return without changes.
        /// </summary>
        private void VoidSuppressorBehavior_RefreshItems(On.RoR2.VoidSuppressorBehavior.orig_RefreshItems orig, VoidSuppressorBehavior self)
        {
            if (NetworkServer.active == false)
            {
                return;
            }

            if (self.GetTimeUntilItemRefresh() > 0f) return;

            VoidSuppressorBehavior.SyncListPickupIndex nextItemsToSuppress = self.GetNextItemsToSuppress();

            // 清理逻辑
            for (int i = nextItemsToSuppress.Count - 1; i >= 0; i--)
            {
                // Drops entries that have since been suppressed by any suppressor. The loop walks
                // backward so each removal doesn't shift indices not yet visited.
                if (RoR2.Items.SuppressedItemManager.HasItemBeenSuppressed(nextItemsToSuppress[i].itemIndex))
                {
                    nextItemsToSuppress.RemoveAt(i);
                }
            }

            // How many slots are still open; zero or less means the existing offer is kept as it
            // is.
            int numToAdd = self.GetItemsSuppressedPerPurchase() - nextItemsToSuppress.Count;

            if (numToAdd > 0)
            {
                // In random mode the number of banishes comes from Items to Suppress. Staged mode
                // overwrites this below with the sequence length.
                self.SetMaxPurchaseCount(itemsToSuppress.Value);

                List<PickupIndex> itemSelection = null;
                PickupIndex scrap = PickupIndex.none;

                Xoroshiro128Plus rng = self.GetRng();
                // Draws 0, 1 or 2 for white, green or red. The draw happens even in staged mode,
                // so the run's generator advances the same way in both modes.
                int tier = rng.RangeInt(0, 3);

                if (stagedSuppressors.Value == true)
                {
                    var stages = GetStagedSequence();
                    // The stage is indexed by purchase count; the max purchase count set just
                    // after keeps normal use below the sequence length. The sequence is
                    // rebuilt on each call, so bracket tiers are rerolled each refresh. A step past
                    // the sequence's end, as with no valid letters, draws nothing.
                    switch (self.GetPurchaseCount() < stages.Count ? stages[self.GetPurchaseCount()] : RoR2.ItemTier.NoTier)
                    {
                        case RoR2.ItemTier.Tier1:
                            tier = 0;
                            break;
                        case RoR2.ItemTier.Tier2:
                            tier = 1;
                            break;
                        case RoR2.ItemTier.Tier3:
                            tier = 2;
                            break;
                        default:
                            tier = -1;
                            break;
                    }
                    // The sequence length becomes the purchase limit, so "wgr" allows purchase
                    // counts 0 to 3 before the suppressor closes.
                    self.SetMaxPurchaseCount(stages.Count);
                }

                // A tier of -1 leaves itemSelection null. Nothing is added, and the empty-list
                // path below advances or closes the suppressor.
                switch (tier)
                {
                    case 0:
                        itemSelection = new List<PickupIndex>(Run.instance.availableTier1DropList);
                        ItemIndex transformedWhite = RoR2Content.Items.ScrapWhite.itemIndex;
                        scrap = PickupCatalog.FindPickupIndex(transformedWhite);
                        // The scrap type is stored as the transform item only when the
                        // suppressor's transformItems flag is set. SetBehaviourPrices reads that
                        // item's tier, so the per-tier prices depend on it.
                        self.SetTransformItemIndex(self.GetTransformItems() ? transformedWhite : ItemIndex.None);
                        break;
                    case 1:
                        itemSelection = new List<PickupIndex>(Run.instance.availableTier2DropList);
                        ItemIndex transformedGreen = RoR2Content.Items.ScrapGreen.itemIndex;
                        scrap = PickupCatalog.FindPickupIndex(transformedGreen);
                        self.SetTransformItemIndex(self.GetTransformItems() ? transformedGreen : ItemIndex.None);
                        break;
                    case 2:
                        itemSelection = new List<PickupIndex>(Run.instance.availableTier3DropList);
                        ItemIndex transformedRed = RoR2Content.Items.ScrapRed.itemIndex;
                        scrap = PickupCatalog.FindPickupIndex(transformedRed);
                        self.SetTransformItemIndex(self.GetTransformItems() ? transformedRed : ItemIndex.None);
                        break;
                }

                if (itemSelection != null && itemSelection.Count > 0)
                {
                    // The tier's scrap and items already on offer are removed so neither is
                    // offered twice.
                    itemSelection.Remove(scrap);

                    foreach (PickupIndex suppressed in nextItemsToSuppress)
                    {
                        itemSelection.Remove(suppressed);
                    }

                    Util.ShuffleList(itemSelection, rng);

                    // Keeps only the first numToAdd of the shuffled candidates. For example, 20
                    // candidates with 3 open slots removes 17 starting at index 3.
                    int removeItemCount = itemSelection.Count - numToAdd;
                    if (removeItemCount > 0)
                    {
                        itemSelection.RemoveRange(numToAdd, removeItemCount);
                    }

                    foreach (PickupIndex item in itemSelection)
                    {
                        nextItemsToSuppress.Add(item);
                    }
                }
            }

            // Updates the displayed pickups to match the list as it now stands.
            self.InvokeRefreshPickupDisplays();

            // An empty offer means this tier has nothing left to banish. The purchase count is
            // advanced and RefreshItems is called again, which re-enters this hook for the next
            // stage. That continues until an offer is found or the limit is reached. For example,
            // with "wgr" and a count of 3, the tier is NoTier and 3 < 3 fails, so the suppressor
            // closes.
            if (nextItemsToSuppress.Count == 0)
            {
                if (self.GetPurchaseCount() < self.GetMaxPurchaseCount())
                {
                    self.SetPurchaseCount(self.GetPurchaseCount() + 1);
                    self.RefreshItems();
                }
                else
                {
                    // Closing hides the symbol if there is one, makes the interaction unavailable
                    // and sets the animator's available flag to false.
                    Transform symbolTransform = self.GetSymbolTransform();
                    if (symbolTransform != null)
                    {
                        symbolTransform.gameObject.SetActive(false);
                    }
                    self.GetPurchaseInteraction().SetAvailable(false);
                    self.GetAnimator().SetBool(self.GetAnimatorIsAvailableName(), value: false);
                }
            }
        }

        /// <summary>
        /// After the original interaction runs, prices are set only while the purchase count still
        /// reads zero. Later purchases are repriced by the FixedUpdate hook after each refresh.
        /// </summary>
        private void VoidSuppressorBehaviour_OnInteraction(On.RoR2.VoidSuppressorBehavior.orig_OnInteraction orig, VoidSuppressorBehavior self, Interactor interactor)
        {
            orig(self, interactor);

            if (self.GetPurchaseCount() == 0)
            {
                SetBehaviourPrices(self);
                return;
            }
        }

        /// <summary>
        /// Replaces the original FixedUpdate and only ticks while purchases remain. The use timer
        /// re-enables the interaction and clears the suppress animation when it runs out. The item
        /// timer clears the offer, refreshes items through the hooked method, then reprices.
        /// Repricing must come after the refresh, since the price tier comes from the transform
        /// item the refresh sets.
        /// </summary>
        private void VoidSuppressorBehaviour_FixedUpdate(On.RoR2.VoidSuppressorBehavior.orig_FixedUpdate orig, VoidSuppressorBehavior self)
        {
            if (self.GetPurchaseCount() < self.GetMaxPurchaseCount())
            {
                float timeUntilUseRefresh = self.GetTimeUntilUseRefresh();

                if (timeUntilUseRefresh > 0f)
                {
                    // Each timer is decremented by the fixed step and read back. Its end is
                    // detected only on the tick it crosses zero, so the actions below run once per
                    // countdown.
                    self.SetTimeUntilUseRefresh(timeUntilUseRefresh - Time.fixedDeltaTime);

                    timeUntilUseRefresh = self.GetTimeUntilUseRefresh();

                    if (timeUntilUseRefresh <= 0f)
                    {
                        self.GetAnimator().SetBool(self.GetAnimatorSuppressName(), value: false);
                        self.gameObject.GetComponent<PurchaseInteraction>().SetAvailable(true);
                    }
                }

                float timeUntilItemRefresh = self.GetTimeUntilItemRefresh();

                if (timeUntilItemRefresh > 0f)
                {
                    self.SetTimeUntilItemRefresh(timeUntilItemRefresh - Time.fixedDeltaTime);

                    timeUntilItemRefresh = self.GetTimeUntilItemRefresh();

                    if (timeUntilItemRefresh <= 0f)
                    {
                        VoidSuppressorBehavior.SyncListPickupIndex nextItemsToSuppress = self.GetNextItemsToSuppress();

                        nextItemsToSuppress.Clear();
                        self.SetNextItemsToSuppress(nextItemsToSuppress);

                        self.InvokeRefreshItems();

                        SetBehaviourPrices(self);
                    }
                }
            }
        }

        /// <summary>
        /// After the original suppression, points the run's per-tier lookup back at the run's
        /// current tier 1, 2 and 3 drop lists. Code that reads drops through that lookup then sees
        /// the same lists as the direct fields, which no longer contain the suppressed item.
        /// </summary>
        private bool SuppressedItemManager_SuppressItem(On.RoR2.Items.SuppressedItemManager.orig_SuppressItem orig, ItemIndex suppressedIndex, ItemIndex transformedIndex)
        {
            bool output = orig(suppressedIndex, transformedIndex);

            Run.instance.allAvailableTierDroplists[ItemTier.Tier1] = Run.instance.availableTier1DropList;
            Run.instance.allAvailableTierDroplists[ItemTier.Tier2] = Run.instance.availableTier2DropList;
            Run.instance.allAvailableTierDroplists[ItemTier.Tier3] = Run.instance.availableTier3DropList;

            return output;
        }

        /// <summary>
        /// Replaces the original group lookup. It starts from the cached group for the pickup and,
        /// for a tier 1 to 3 item, returns only the entries of the run's current drop list for that
        /// tier that are also in the group. Suppressed items are therefore not produced. Without
        /// ItemQualities, other pickups get the cached group as it is. With ItemQualities,
        /// candidates are mapped to the queried pickup's quality, and the fallback group is mapped
        /// to the base quality.
        /// </summary>
        private PickupIndex[] PickupTransmutationManager_GetAvailableGroupFromPickupIndex(On.RoR2.PickupTransmutationManager.orig_GetAvailableGroupFromPickupIndex orig, PickupIndex pickupIndex)
        {
            var source = HG.ArrayUtils.GetSafe(GetAvaliablePickupGroupMap(), pickupIndex.value);

            var pickupDef = PickupCatalog.GetPickupDef(pickupIndex);

            MonoBehaviour.print("Getting Avaliable Group From Pickup");
            MonoBehaviour.print($"Pickup Indexed Item: {pickupDef?.internalName}");

            // Stays null unless ItemQualities is present and its lookup succeeds. Any exception
            // from that lookup is printed and then ignored.
            ItemQualities.QualityTier? tier = null;

            if (qualityInstalled == true)
            {
                try
                {
                    tier = ItemQualities.QualityCatalog.GetQualityTier(pickupIndex);

                    MonoBehaviour.print($"Quality Tier: {tier}");
                }
                catch (Exception ex)
                {
                    MonoBehaviour.print(ex);
                }
            }

            if (pickupDef == null)
            {
                MonoBehaviour.print("Returning Default Array");

                if (qualityInstalled == true)
                {
                    for (int i = 0; i < source.Length; i++)
                    {
                        source[i] = ItemQualities.QualityCatalog.GetPickupIndexOfQuality(source[i], ItemQualities.QualityTier.None);
                    }
                    return source;
                }
                else
                {
                    return source;
                }
                
            }
            

            // Only item pickups are filtered by tier. Equipment and items of other tiers reach the
            // default return below.
            var itemDef = pickupDef.itemIndex != ItemIndex.None ? ItemCatalog.GetItemDef(pickupDef.itemIndex) : null;
            if (itemDef != null)
            {
                List<PickupIndex> list = null;

                switch (itemDef.tier)
                {
                    case ItemTier.Tier1:
                        list = Run.instance.availableTier1DropList.ToList();
                        break;
                    case ItemTier.Tier2:
                        list = Run.instance.availableTier2DropList.ToList();
                        break;
                    case ItemTier.Tier3:
                        list = Run.instance.availableTier3DropList.ToList();
                        break;
                }

                if (list != null)
                {
                    if (qualityInstalled == true)
                    {
                        if (list.Count > 0)
                        {
                            for (var i = 0; i < list.Count; i++)
                            {
                                list[i] = ItemQualities.QualityCatalog.GetPickupIndexOfQuality(list[i], tier.Value);
                            }

                            MonoBehaviour.print($"Returning Quality Source: {tier}{list.Where(pickup => source.Contains(pickup)).ToArray()}");
                            // The result keeps the drop list's order. For example, a drop list [A,
                            // C, E] and a group [A, B, C] give [A, C].
                            return list.Where(pickup => source.Contains(pickup)).ToArray();
                        }
                        else
                        {
                            return new PickupIndex[0];
                        }
                    }
                    else
                    {
                        MonoBehaviour.print($"Returning Non-Quality Source: {list.Where(pickup => source.Contains(pickup)).ToArray()}");
                        return list.Where(pickup => source.Contains(pickup)).ToArray();
                    }
                }
                else
                {
                    MonoBehaviour.print("Source Is Null");
                }
            }

            // Reached by items whose tier has no drop list here, and by pickups that are not
            // items.
            MonoBehaviour.print("Returning Default Array");
            if (qualityInstalled == true)
            {
                for (int i = 0; i < source.Length; i++)
                {
                    source[i] = ItemQualities.QualityCatalog.GetPickupIndexOfQuality(source[i], ItemQualities.QualityTier.None);
                }
                return source;
            }
            else
            {
                return source;
            }
        }
    }
}
