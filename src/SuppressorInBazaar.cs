/*
 * Places Void Suppressor interactables into the Bazaar at fixed, hand-placed spots. Optionally it
 * also places them at unused newt altar spots on regular stages, and it changes how those
 * suppressors choose, price and run out of items. Awake binds config, installs hooks and loads the
 * suppressor prefab. On each scene change the server draws a random set of spot indices and spawns
 * networked instances there. The RefreshItems, OnInteraction and FixedUpdate hooks pick each
 * purchase's tier, set coin prices and close a station once nothing is left to offer. Other hooks
 * keep banished items out of transmutation groups and re-link the run's tier drop lists after each
 * suppression.
 */
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.Hologram;
using RoR2.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using static On.RoR2.VoidSuppressorBehavior;
using static RoR2.VoidSuppressorBehavior;

namespace SuppressorInBazaar;

/// <summary>
/// The soft dependency lets the plugin load without the quality plugin. QualityModCompat.enabled
/// checks at run time whether that plugin is present before any quality-specific call is made.
/// </summary>
[BepInPlugin("quadeno.SuppressorInBazaar", "SuppressorInBazaar", "1.5.1")]
[BepInDependency("com.Gorakh.ItemQualities", BepInDependency.DependencyFlags.SoftDependency)]
public class SuppressorInBazaar : BaseUnityPlugin
{
    /// <summary>
    /// Read only inside the RefreshItems hook. When true, the tier for each purchase comes from
    /// stagedSequence and the sequence length caps purchases. When false, a random tier is drawn
    /// each refill and itemsToSuppress caps purchases.
    /// </summary>
    public static ConfigEntry<bool> stagedSuppressors;
    /// <summary>
    /// Parsed again by GetStagedSequence on every refill. Letters other than w, g and r add no
    /// stage.
    /// </summary>
    public static ConfigEntry<string> stagedSequence;
    /// <summary>
    /// Either one number or a "min-max" range. GetSuppressorCountList clamps both ends to 0 and the
    /// number of Bazaar spots, which is 10.
    /// </summary>
    public static ConfigEntry<string> amountOfSuppressors;
    /// <summary>
    /// Passed to SetMaxPurchaseCount on every refill. When staged mode is on, it is overwritten by
    /// the sequence length in the same pass.
    /// </summary>
    public static ConfigEntry<int> itemsToSuppress;

    // Suppressor costs
    public static ConfigEntry<CostType> suppressorCostType;
    /// <summary>
    /// Written onto each instance at spawn, but only when Cost Type is not None and coin changes
    /// are on. A value of zero or less leaves the fresh station free.
    /// </summary>
    public static ConfigEntry<int> suppressorCostInit;
    public static ConfigEntry<bool> suppressorCostInitCount;
    /// <summary>
    /// A value below zero selects the per-tier prices. Otherwise the price is this value times
    /// (purchase count + 1) when the opening counts, or times the purchase count when it does not.
    /// </summary>
    public static ConfigEntry<int> suppressorCostIncrease;
    /// <summary>
    /// Per-tier prices below are read through the tier of the station's transform item. A value of
    /// zero or less makes that tier free by switching the cost type to None.
    /// </summary>
    public static ConfigEntry<int> suppressorCostWhite;
    public static ConfigEntry<int> suppressorCostGreen;
    public static ConfigEntry<int> suppressorCostRed;

    // Staged/Non-bazaar Suppressors
    public static ConfigEntry<bool> stageEnabled;
    /// <summary>
    /// Clamped to the number of inactive shop altars FindAltarsOnStage returns, so a stage with no
    /// unused altars gets none.
    /// </summary>
    public static ConfigEntry<string> amountOfStageSuppressors;

	// Misc
	public static ConfigEntry<bool> replaceVoidScrap;
	/// <summary>
	/// This setting and replaceVoidScrap are read only in Awake to decide which hooks to install,
	/// so changing either has no effect until the plugin loads again.
	/// </summary>
	public static ConfigEntry<bool> fixRecyclerBug;
	/// <summary>
	/// Gates every cost write, both at spawn and in SetBehaviourPrices. With it off, stations keep
	/// whatever price the prefab and the game give them.
	/// </summary>
	public static ConfigEntry<bool> applyCoinChanges;

    // Debug
    public static ConfigEntry<int> debugSuppressorToSpawn;


    /// <summary>
    /// A config-facing enum. GetConfigCostType maps each value onto the game's CostTypeIndex.
    /// </summary>
    public enum CostType
    {
        None,
        LunarCoin,
        VoidCoin
    }

    #region Not-Bazaar-Compatible

    /// <summary>
    /// One spawn spot. offsetY is added to position.y at spawn time rather than being folded into
    /// position.
    /// </summary>
    public sealed class SuppressorUnit
    {
        public Vector3 position = new(0f, 0f, 0f);
        public Quaternion rotation = Quaternion.Euler(0f, 85f, 0f);
        public float offsetY = 0f;
    }

    /// <summary>
    /// Ties a list of spots to the scene name that SceneCatalog_OnActiveSceneChanged compares
    /// against Scene.name.
    /// </summary>
    public sealed class SuppressorGroup
    {
        public string groupName;
        public string sceneName;
        public List<SuppressorUnit> groupSuppressors;
    }

    #endregion

    /// <summary>
    /// List order defines the indices used by GetSuppressorCountList and debugSuppressorToSpawn.
    /// The comment labelled 1 is index 0, and the list's count of 10 is the upper clamp for the
    /// Bazaar amount.
    /// </summary>
    public static List<SuppressorUnit> bazaarShopPositions = new()
    {   // Positions in the Bazaar's Inside

        // 1. On top of the magnetic platform from the artifact.  ~|~
        new SuppressorUnit()
        {
            // Traced through SpawnSuppressorInstance(unit), this spot ends at y = -22.70239 +
            // (-1.65) = -24.35239.
            position = new Vector3(-136.1600037f, -22.70239f, -37.74739f),
            rotation = Quaternion.Euler(0f, 85f, 0f),
            offsetY = -1.65f
        },

        // 2. On top of the magnetic platform from the artifact. _|_
        new SuppressorUnit()
        {
            position = new Vector3(-1.157162E+02f, -21.70239f, -54.23982f),
            rotation = Quaternion.Euler(0f, 5f, 0f),
            offsetY = -1.05f
        },

        // 3. Next to the drifter's shack, on the middle ledge.
        new SuppressorUnit()
        {
            position = new Vector3(-89.48961f,-2.521006E+01f,-55.79497f),
            rotation = Quaternion.Euler(0f, 255f, 0f),
            offsetY = -1.5f
        },

        // 4. Next to the drifter's shack, on the bottom platform (by the bazaar terminal).
        new SuppressorUnit()
        {
            position = new Vector3(-79.88673f,-22.88724f,-58.02564f),
            rotation = Quaternion.Euler(0f, 235f, 0f),
            offsetY = -1.5f
        },

        // 5. Under the bazaar entrance stairs (on the platform close to 4).
        new SuppressorUnit()
        {
            position = new Vector3(-1.231761E+02f,-22.92046f,-0.2019209f),
            rotation = Quaternion.Euler(0f, 225f, 0f),
            offsetY = -1.5f
        },

        // 6. Next to the addtitive vendor machine.
        new SuppressorUnit()
        {
            position = new Vector3(-70.04802f,-22.58818f,-22.26592f),
            rotation = Quaternion.Euler(0f, 280f, 0f),
            offsetY = -1.4f
        },

        // 7. Next to the deep void precipice contract (near the duplicator).
        new SuppressorUnit()
        {
            position = new Vector3(-91.48799f,-22.65284f,-5.782152f),
            rotation = Quaternion.Euler(0f, 120f, 0f),
            offsetY = -1.5f
        },

        // 8. Next to the hidden realm gold contract machine.
        new SuppressorUnit()
        {
            position = new Vector3(-62.53033f,-22.66195f,-59.45711f),
            rotation = Quaternion.Euler(0f, 275f, 0f),
            offsetY = -1.4f
        },

        // 9. Next to the hidden realm item contract machine (the one on the left).
        new SuppressorUnit()
        {
            position = new Vector3(-65.79401f,-22.75067f,-54.65296f),
            rotation = Quaternion.Euler(0f, 255f, 0f),
            offsetY = -1.4f
        },

        // 10. Next to the multishop terminal.
        new SuppressorUnit()
        {
            position = new Vector3(-76.47423f, -20.97451f, -78.66338f),
            rotation = Quaternion.Euler(0f, 295f, 0f),
            offsetY = -1.6f
        },

    };

    /// <summary>
    /// Scanned in order on every scene change. The group holds the same list object as
    /// bazaarShopPositions, so edits to either are seen by both.
    /// </summary>
    public static List<SuppressorGroup> sceneGroupCataloge = new()
    {
        new SuppressorGroup()
        {
            groupName = "Bazaar Inside",
            sceneName = "bazaar",
            groupSuppressors = bazaarShopPositions
        }
    };

    /// <summary>
    /// Loaded once in Awake. If it is null, the scene-change handler returns before any spawning.
    /// </summary>
    public GameObject suppressorPrefab;

    /// <summary>
    /// Binding creates or reads each entry from the plugin's config file. This must run before the
    /// hook setup in Awake, which reads replaceVoidScrap and fixRecyclerBug immediately afterward.
    /// </summary>
    public void InitConfig()
    {
        amountOfSuppressors =
            Config.Bind(
            "Settings",                        // Config section
            "Amount of Suppressors",       // Key of this config
            "1-3",         // Default value
            "How many Suppressors to spawn in the Bazaar. Use a single number or a range between two numbers (e.g. 1-3). Max amount is 10 (4-12 would convert into 4-10)."
        );

        stagedSuppressors =
            Config.Bind(
                "Settings",                        // Config section
                "Staged Suppressors",       // Key of this config
                true,         // Default value
                "If true, Void Suppressors will present items in a White > Green > Red sequence. If false, they will instead choose a random item tier every time."
            );

        stagedSequence =
            Config.Bind(
                "Settings",                        // Config section
                "Staged Sequence",       // Key of this config
                "wgr",         // Default value
                "The Tier sequence used if Staged Suppressors is true. 'w' is White Tier, 'g' is Green Tier, 'r' is Red Tier. The amount of letters written is the amount of items that can be banished, with the tiers in that specific order.\nAdding letters in brackets (like \"w(ggw)(rrrrg)\" will pick a random tier from the letters in the brackets instead of choosing all of them.\nEach letter in a bracket has the same chance of being chosen, meaning lots of the same letter make that tier more likely to be picked.\nYou cant put brackets into brackets."
            );

        itemsToSuppress =
            Config.Bind(
                "Settings",                        // Config section
                "Items to Suppress",       // Key of this config
                3,         // Default value
                "If 'Staged Suppressors' is false, This number will determine how many items a single Suppressor will let you banish before they close for good."
            );

        suppressorCostType =
            Config.Bind(
                "Settings",
                "Cost Type",
                CostType.None,
                "What should Suppressor's cost to initialise? (Price applies when first opening the suppressor.)"
                );

        suppressorCostInit =
            Config.Bind(
                "Settings",
                "Initial Cost",
                0,
                "Cost to open the suppressor initially to start banishing items.");

        suppressorCostIncrease =
            Config.Bind(
                "Settings",
                "Cost Increase",
                -1,
                "Cost to increase by every time you banish an item. If set to -1 or less, will instead use White Cost, Green Cost, and Red Cost for prices. 1 is recommended. Starts at Initial Cost."
                );

        suppressorCostInitCount =
            Config.Bind(
                "Settings",
                "Cost Increase Counts Inital",
                true,
                "If Cost Increase applies when initially opening the suppressor or not."
                );

        suppressorCostWhite =
            Config.Bind(
                "Settings",
                "White Cost",
                1,
                "Cost to banish a white tier item. Only works if Cost Increase is set to -1 or less."
                );

        suppressorCostGreen =
            Config.Bind(
                "Settings",
                "Green Cost",
                2,
                "Cost to banish a green tier item. Only works if Cost Increase is set to -1 or less."
                );

        suppressorCostRed =
            Config.Bind(
                "Settings",
                "Red Cost",
                3,
                "Cost to banish a red tier item. Only works if Cost Increase is set to -1 or less."
                );


        // "Stage Suppressors" config section.
        stageEnabled =
            Config.Bind(
            "Stage Suppressors",                        // Config section
            "Enabled",       // Key of this config
            true,         // Default value
            "If suppressors can spawn in place of unused Newt Alter spots in regular stages."
        );

        amountOfStageSuppressors =
            Config.Bind(
            "Stage Suppressors",                        // Config section
            "Amount of Suppressors",       // Key of this config
            "0-1",         // Default value
            "How many Suppressors to spawn in stages that have newt alters. Use a single number or a range between two numbers (e.g. 1-3). Max amount is based on how many newt alters spots are not being used on that stage (4-12 would convert into 4-6 if there are 6 unused spaces)."
        );


        // "Compatibility" config section.
        replaceVoidScrap =
            Config.Bind(
            "Compatibility",
            "Replace Void Scrap",
            true,
            "If true, Void Scrap produced from banished items will produce regular scrap instead. Turn off if you have another mod installed that uses void/suppressed scrap. Requires Restart."
            );

        fixRecyclerBug =
            Config.Bind(
                "Compatibility",
                "Fix Recycler Bug",
                true,
                "If true, enables hooks that fix both the Reycler and Dark Alchemy page both creating banished items."
                );

        applyCoinChanges =
            Config.Bind(
            "Compatibility",
            "Apply Coin Changes",
            true,
            "If true, applies coin and price changes to suppressors. May cause conflict with mods like Suppression. Will disable suppressor cost if another mod doesn't apply them."
            );

        // "Debug" config section.
        debugSuppressorToSpawn =
            Config.Bind(
                "Debug",
                "Debug Suppressor To Spawn",
                -1,
                "If set to a value >= 0, will spawn only the suppressor at that index for debugging purposes. Set to -1 to disable. Can alternatively be used to make a single specific suppressor spawn if you just want one non-random one."
                );
    }

    public void Awake()
    {
        // Config must be bound first because the hook choices below depend on its values.
        InitConfig();

        On.RoR2.SceneCatalog.OnActiveSceneChanged += SceneCatalog_OnActiveSceneChanged;

        // Suppressor Hooks
        On.RoR2.VoidSuppressorBehavior.OnInteraction += VoidSuppressorBehaviour_OnInteraction;
        On.RoR2.VoidSuppressorBehavior.FixedUpdate += VoidSuppressorBehaviour_FixedUpdate;
        if (replaceVoidScrap.Value)
        {
            // Only this hook applies staged sequences, itemsToSuppress and the regular-scrap
            // transform. With Replace Void Scrap off, the game's own item refresh runs instead.
            On.RoR2.VoidSuppressorBehavior.RefreshItems += VoidSuppressorBehavior_RefreshItems;
        }



        // Recycler Bug Fixes
        if (fixRecyclerBug.Value)
        {
            On.RoR2.PickupTransmutationManager.GetAvailableGroupFromPickupIndex += PickupTransmutationManager_GetAvailableGroupFromPickupIndex;
            On.RoR2.Items.SuppressedItemManager.SuppressItem += SuppressedItemManager_SuppressItem;

        }

        // Loading the prefab last means a load failure happens after the hooks are already in
        // place. The scene handler then skips spawning because the prefab is null.
        SetupSuppressorPrefab();
    }
    /// <summary>
    /// Removes every hook regardless of which ones Awake actually installed.
    /// </summary>
    public void OnDestroy()
    {
        // Suppressor Hook Removals

        On.RoR2.SceneCatalog.OnActiveSceneChanged -= SceneCatalog_OnActiveSceneChanged;
        On.RoR2.VoidSuppressorBehavior.OnInteraction -= VoidSuppressorBehaviour_OnInteraction;
        On.RoR2.VoidSuppressorBehavior.FixedUpdate -= VoidSuppressorBehaviour_FixedUpdate;
        On.RoR2.VoidSuppressorBehavior.RefreshItems -= VoidSuppressorBehavior_RefreshItems;


        // Recycler Bug Fix Removals
        On.RoR2.PickupTransmutationManager.GetAvailableGroupFromPickupIndex -= PickupTransmutationManager_GetAvailableGroupFromPickupIndex;
        On.RoR2.Items.SuppressedItemManager.SuppressItem -= SuppressedItemManager_SuppressItem;
    }


    // Grab suppressor prefab on awake.
    private void SetupSuppressorPrefab()
    {
        // WaitForCompletion blocks until the addressable asset is loaded. SetAvailable(true) is
        // applied to the loaded prefab itself, so instances cloned from it start purchasable.
        suppressorPrefab = Addressables.LoadAssetAsync<GameObject>("RoR2/DLC1/VoidSuppressor/VoidSuppressor.prefab").WaitForCompletion();
        suppressorPrefab.GetComponent<PurchaseInteraction>().SetAvailable(true);
    }

    /// <summary>
    /// Returns distinct indices in [0, maxPositions), with a random count between the parsed min
    /// and max inclusive. For example, "1-3" with 10 spots gives 1 to 3 indices drawn from a
    /// shuffled 0..9. "4-12" with 10 spots gives 4 to 10. "5-2" is reordered to 2..5.
    /// </summary>
    private List<int> GetSuppressorCountList(int maxPositions, ConfigEntry<string> config)
    {
        List<int> output = [];
        // With no positions, the method returns an empty list before parsing, so even the fallback
        // of one never indexes past the available spots.
        if (maxPositions == 0)
        {
            return output;
        }

        // Simple normal config register (just get amount and spawn that much)

        int min,max;
        string configString = config.Value.Trim() ?? "1";

        // Determining min/max from config by creating a range or having them be the same value if a single number is provided
        if (configString.Contains("-"))
        {
            // Empty pieces are dropped, so "-3" or "3-" yields one part and "1-2-3" yields three.
            // Both fail the length check and fall back to one. A negative single number such as
            // "-2" also lands here.
            string[] minMax = configString.Split('-', StringSplitOptions.RemoveEmptyEntries);

            if (minMax.Length == 2 && int.TryParse(minMax[0].Trim(),out int p) && int.TryParse(minMax[1].Trim(), out int c))
            {
                // Each end is clamped into 0..maxPositions before ordering, so an out-of-range
                // entry still yields a usable range.
                p = Math.Max(0, Math.Min(p, maxPositions));
                c = Math.Max(0, Math.Min(c, maxPositions));

                min = Math.Min(p, c);
                max = Math.Max(p, c);
            }
            else
            {
                // An unparsable range means one suppressor. Since maxPositions is at least 1 here,
                // the fallback always fits.
                min = max = 1;
            }
        }
        else
        {
            if (int.TryParse(configString,out int amount))
            {
                amount = Math.Max(0, Math.Min(amount, maxPositions));
                min = max = amount;
            }
            else
            {
                min = max = 1;
            }       
        }

        var rand = new System.Random();
        // Next's upper bound is exclusive, so max + 1 makes max itself reachable. For example,
        // Next(1, 4) returns 1, 2 or 3.
        var amountToSpawn = rand.Next(min, max + 1);

        // Shuffling spawn positions
        List<int> shuffledSpawns = Enumerable.Range(0, maxPositions).ToList();
        // A Fisher–Yates shuffle over every index. Taking the first amountToSpawn entries
        // therefore gives distinct, uniformly chosen spots.
        for (int s = shuffledSpawns.Count - 1; s > 0; s--)
        {
            int r = rand.Next(0, s + 1);
            (shuffledSpawns[s], shuffledSpawns[r]) = (shuffledSpawns[r], shuffledSpawns[s]);
        }

        output = shuffledSpawns.Take(amountToSpawn).ToList();

        return output;
    }
    /// <summary>
    /// Turns the config string into one tier per stage. Bracket groups are rolled again on every
    /// call, so the same station can see a different tier for a bracketed stage each time it
    /// refills. A stage whose drawn letter is not w, g or r is skipped, which shortens the list.
    /// </summary>
    private List<ItemTier> GetStagedSequence()
    {
        var sequence = new List<ItemTier>();

        // Splits config to put it in either a single tier letter or an array of tiers that will be randomly chosen.
        string[] sequenceArray = Regex.Matches(stagedSequence.Value, @"\(([^()]+)\)|([^()])")
                      .Cast<Match>()
                      .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
                      .ToArray();


        // For example, "w(ggw)r" splits into "w", "ggw" and "r". A lone "(" or ")" matches neither
        // alternative and is skipped, and characters inside a bracket group are kept as they are.
        var rand = new System.Random();


        // Loop through either single letter or array of letters.
        foreach (string i in sequenceArray)
        {
            // Matching is case-sensitive, so "W" or a space adds nothing.
            if (i.Length == 1) // single letter loop
            {
                switch (i)
                {
                    case "w":
                        sequence.Add(ItemTier.Tier1);
                        break;
                    case "g":
                        sequence.Add(ItemTier.Tier2);
                        break;
                    case "r":
                        sequence.Add(ItemTier.Tier3);
                        break;

                }
            }
            else if (i.Length >= 2)
            {
                // Pick random option inside bracket.
                int randIndex = rand.Next(i.Length);
                // Each character is equally likely. "(ggw)" gives green two chances in three and
                // white one in three, and an unknown character drawn here adds no stage.
                switch (i[randIndex])
                {
                    case 'w':
                        sequence.Add(ItemTier.Tier1);
                        break;

                    case 'g':
                        sequence.Add(ItemTier.Tier2);
                        break;

                    case 'r':
                        sequence.Add(ItemTier.Tier3);
                        break;

                }

            }

        }

        return sequence;
    }

    /// <summary>
    /// Any value outside the three named members falls through to None.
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

        }

        return CostTypeIndex.None;
    }

    /// <summary>
    /// Writes cost and costType on the station's PurchaseInteraction. It is called after the first
    /// interaction and after each item refresh in FixedUpdate.
    /// </summary>
    private void SetBehaviourPrices(VoidSuppressorBehavior self)
    {
        // Per-tier prices need both Cost Increase below zero and coin changes on; with coin
        // changes on, a Cost Increase of zero or more uses the flat formula below. With coin
        // changes off, prices are left as they are.
        if (suppressorCostIncrease.Value < 0 && applyCoinChanges.Value)
        {
            // The tier comes from the transform item chosen during the last refresh, not from the
            // offered items directly; with none chosen, no price is set.
            switch (ItemCatalog.GetItemDef(self.GetTransformItemIndex())?.tier)
            {
                case ItemTier.Tier1:
                    self.gameObject.GetComponent<PurchaseInteraction>().cost = suppressorCostWhite.Value;

                    // A zero or negative tier price switches the cost type to None, so the station
                    // stays free whatever Cost Type is set to.
                    if (suppressorCostWhite.Value > 0)
                    {
                        self.gameObject.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
                    }
                    else
                    {
                        self.gameObject.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;

                    }

                    break;

                case ItemTier.Tier2:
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

                case ItemTier.Tier3:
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
            }
        }
        else if (applyCoinChanges.Value)
        {
            // Initial Cost plays no part here. With increase 2 and the opening counted, purchase
            // count 0 gives 2 and purchase count 1 gives 2 + 2 = 4. With the opening not counted,
            // those become 0 and 2.
            var output = 0;

            var valueFlat = suppressorCostIncrease.Value;

            if (suppressorCostInitCount.Value)
            {
                output = valueFlat;
            }

            output += valueFlat * self.GetPurchaseCount();

            self.gameObject.GetComponent<PurchaseInteraction>().cost = output;

            // A zero result, such as increase 0 or the opening not counted, makes the station free
            // instead of charging nothing of a coin.
            if (output > 0)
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
    /// Used for altar spots, where the caller has already lowered the position. When Cost Type is
    /// None or coin changes are off, no cost fields are touched and no hologram projector is added.
    /// </summary>
    private void SpawnSuppressorInstance(Vector3 position, Quaternion rotation)
    {
        GameObject instance = UnityEngine.Object.Instantiate(this.suppressorPrefab);

        instance.transform.position = position;
        instance.transform.rotation = rotation;

        if (suppressorCostType.Value != CostType.None && applyCoinChanges.Value)
        {
            instance.GetComponent<PurchaseInteraction>().cost = suppressorCostInit.Value;

            if (suppressorCostInit.Value > 0)
            {
                instance.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
            }
            else
            {
                instance.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;

            }

            // The projector is added only when a configured price is applied, with hologram
            // rotation turned off.
            instance.AddComponent<HologramProjector>().disableHologramRotation = true;

        }

        // Replicates the instance to clients. The scene-change handler only reaches this point
        // when NetworkServer.active is true.
        NetworkServer.Spawn(instance);

    }

    /// <summary>
    /// Same cost setup as the position overload, but the unit's offsetY is applied to y before
    /// placement.
    /// </summary>
    private void SpawnSuppressorInstance(SuppressorUnit unit)
    {
        GameObject instance = UnityEngine.Object.Instantiate(this.suppressorPrefab);

        var pos = unit.position;
        pos.y += unit.offsetY;
        instance.transform.position = pos;
        instance.transform.rotation = unit.rotation;

        if (suppressorCostType.Value != CostType.None && applyCoinChanges.Value)
        {
            instance.GetComponent<PurchaseInteraction>().cost = suppressorCostInit.Value;

            if (suppressorCostInit.Value > 0)
            {
                instance.GetComponent<PurchaseInteraction>().costType = GetConfigCostType();
            }
            else
            {
                instance.GetComponent<PurchaseInteraction>().costType = CostTypeIndex.None;

            }

            instance.AddComponent<HologramProjector>().disableHologramRotation = true;

        }

        NetworkServer.Spawn(instance);
    }

    /// <summary>
    /// Resources.FindObjectsOfTypeAll also returns inactive objects, which is how unused altars are
    /// found. By default only inactive Shop-type statues are kept. The list's order is what spawn
    /// indices refer to.
    /// </summary>
    private List<GameObject> FindAltarsOnStage(bool includeActive = false)
    {
        var output = new List<GameObject>();

        var foundAlters = Resources.FindObjectsOfTypeAll(typeof(PortalStatueBehavior)) as PortalStatueBehavior[];

        foreach (var portal in foundAlters)
        {
            // Check if object/components exist.
            if (portal != null && portal.gameObject != null)
            {
                // Check if its a newt alter
                if (portal.portalType == PortalStatueBehavior.PortalType.Shop)
                {

                    // Only allow active altars if specified. (generally unopened ones)
                    if (includeActive || !portal.gameObject.activeSelf)
                    {
                        output.Add(portal.gameObject);
                    }

                }

            }
        }

        return output;
    }

    #region Bazaar Compatible

    private void SceneCatalog_OnActiveSceneChanged(On.RoR2.SceneCatalog.orig_OnActiveSceneChanged orig, Scene oldScene, Scene newScene)
    {
        // The original handler runs first, so the game finishes its own scene-change work before
        // suppressors are added.
        orig(oldScene, newScene);

        // Stops scene spawning editing if suppressorPrefab is somehow invalid.
        if (this.suppressorPrefab == null)
        {
            return;
        }

        // Spawning is server-only. Clients receive instances through NetworkServer.Spawn.
        if (!NetworkServer.active)
        {
            return;
        }

        foreach (var suppressorGroup in sceneGroupCataloge)
        {
            if (newScene.name == suppressorGroup.sceneName)
            {

                var groupSuppressors = suppressorGroup.groupSuppressors;

                // A valid debug index spawns exactly that one spot. An index past the list end
                // falls through to the normal random spawn below.
                if (debugSuppressorToSpawn.Value >= 0)
                {
                    int val = debugSuppressorToSpawn.Value;
                    if (val >= 0 && val < groupSuppressors.Count)
                    {
                        var chosen = groupSuppressors[val];

                        SpawnSuppressorInstance(chosen);

                        var pos = chosen.position;
                        pos.y += chosen.offsetY;

                        Debug.Log($"[SuppressorInBazaar] Spawned debug suppressor at index {val} (position {pos}).");
                        // Leaves the group loop and skips the random Bazaar spawns. The
                        // stage-altar section below still runs.
                        break;
                    }
                }

                // With the default "1-3", between one and three of the ten Bazaar spots are used
                // on each visit.
                var toSpawnSuppressors = GetSuppressorCountList(groupSuppressors.Count, amountOfSuppressors);

                if (toSpawnSuppressors == null)
                {
                    break;
                }
                if (toSpawnSuppressors.Count == 0)
                {
                    break;
                }

                foreach (int i in toSpawnSuppressors)
                {
                    if (i >= 0 && i < groupSuppressors.Count)
                    {
                        var shop = groupSuppressors[i];

                        SpawnSuppressorInstance(shop);
                    }
                }
            }


        }

        // Runs on every server scene change, including the Bazaar and scenes with no altars. Zero
        // altars yield an empty index list, so nothing spawns.
        if (stageEnabled.Value)
        {
            List<GameObject> availableAltars = FindAltarsOnStage();

            // With the default "0-1", a stage gets either no suppressor or one at a random unused
            // altar.
            var toSpawnSuppressors = GetSuppressorCountList(availableAltars.Count(), amountOfStageSuppressors);

            if (toSpawnSuppressors != null || toSpawnSuppressors.Count > 0)
            {
                foreach (int i in toSpawnSuppressors)
                {
                    if (i >= 0)
                    {
                        var alter = availableAltars[i];

                        var offsetPos = alter.transform.position;
                        var offsetRot = alter.transform.rotation;
                        // Uses the altar's own rotation and lowers the spawn point by 1.45 units
                        // on y.
                        offsetPos.y += -1.45f;

                        SpawnSuppressorInstance(offsetPos, offsetRot);
                    }
                }
            }
        }


    }

    #endregion

    #region Staged/Non-Bazaar Compatible Hooks

    // Refreshes items; swaps between normal tier drops and void tier drops. (Only used to check to replace void scrap)
    private void VoidSuppressorBehavior_RefreshItems(On.RoR2.VoidSuppressorBehavior.orig_RefreshItems orig, VoidSuppressorBehavior self)
    {
        // Replaces the original refresh entirely, because orig is never called. Clients do nothing
        // here.
        if (!NetworkServer.active)
        {
            return;
        }

        // While the item timer is still counting down, the current offer stays as it is.
        if (self.GetTimeUntilItemRefresh() > 0f)
        {
            return;
        }

        // Entries banished since the last refresh are removed in reverse so that RemoveAt does not
        // shift unvisited indices.
        SyncListPickupIndex nextItemsToSuppress = self.GetNextItemsToSuppress();

        // Clean up banished items that have been banished previously.
        for (int i = nextItemsToSuppress.Count - 1; i >= 0; i--)
        {
            if (SuppressedItemManager.HasItemBeenSuppressed(nextItemsToSuppress[i].itemIndex))
            {
                nextItemsToSuppress.RemoveAt(i);
            }
        }

        // The number of empty slots to fill. For example, with three items per purchase and one
        // surviving entry, two new pickups are drawn.
        var suppressCountBasedOffOldLogic = self.GetItemsSuppressedPerPurchase() - nextItemsToSuppress.Count;
        // Past the last stage nothing is drawn, so the empty offer below closes the station.
        if (suppressCountBasedOffOldLogic > 0 && self.GetPurchaseCount() < self.GetMaxPurchaseCount())
        {
            // Refilling only happens while purchases remain. Past the last purchase the offer
            // stays empty and the code below closes the station.
            self.SetMaxPurchaseCount(SuppressorInBazaar.itemsToSuppress.Value);

            List<PickupIndex> itemSelection = null;
            PickupIndex scrap = PickupIndex.none;
            var rng = self.GetRng();
            // RangeInt's upper bound is exclusive, giving 0, 1 or 2 for white, green or red. This
            // is used as-is only when staged mode is off.
            int chooseTier = rng.RangeInt(0, 3);

            if (stagedSuppressors.Value)
            {
                var sequence = GetStagedSequence();

                // Set tier to replace w/ Scrap. A step past the sequence's end, as with no valid
                // letters, draws nothing.
                switch (self.GetPurchaseCount() < sequence.Count ? sequence[self.GetPurchaseCount()] : ItemTier.NoTier)
                {
                    // With "wgr", purchase count 0 maps here to Tier1, count 1 to Tier2 and count
                    // 2 to Tier3. Count 3 falls to the default case, which yields -1.
                    case ItemTier.Tier1:
                        chooseTier = 0;
                        break;
                    case ItemTier.Tier2:
                        chooseTier = 1;
                        break;
                    case ItemTier.Tier3:
                        chooseTier = 2;
                        break;
                    default:
                        chooseTier = -1;
                        break;
                }

                // Set max uses to the set sequence size (# of items that will appear in order).
                self.SetMaxPurchaseCount(sequence.Count());
            }

            // A tier of -1 matches no case, so itemSelection stays null and no pickups are added.
            switch (chooseTier)
            {
                case 0:
                    itemSelection = new List<PickupIndex>(Run.instance.availableTier1DropList);
                    ItemIndex transformedWhite = RoR2Content.Items.ScrapWhite.itemIndex;
                    scrap = PickupCatalog.FindPickupIndex(transformedWhite);
                    // The transform item is regular scrap of the chosen tier, or None if the
                    // station does not transform. SetBehaviourPrices reads this item's tier to
                    // choose a per-tier price.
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

            // Candidates are the tier's current drop list minus its scrap and anything already
            // offered. They are shuffled with the station's RNG and then trimmed.
            if (itemSelection != null && itemSelection.Count > 0)
            {
                // Clean up selection.
                itemSelection.Remove(scrap);
                foreach (PickupIndex suppressed in nextItemsToSuppress)
                {
                    itemSelection.Remove(suppressed);
                }

                itemSelection.ShuffleList(rng);

                // For example, 30 candidate whites with 2 slots remove 28 entries from index 2
                // onward. Fewer candidates than slots keeps them all.
                var removeItemCount = itemSelection.Count - suppressCountBasedOffOldLogic;
                if (removeItemCount > 0)
                {
                    itemSelection.RemoveRange(suppressCountBasedOffOldLogic, removeItemCount);
                }

                foreach (PickupIndex item in itemSelection)
                {
                    nextItemsToSuppress.Add(item);
                }

            }
        }

        // Displays are refreshed even when the offer is empty, so cleared pickups disappear.
        self.InvokeRefreshPickupDisplays();

        // New Logic to actually improve the system.
        if (nextItemsToSuppress.Count == 0)
        {
            // An empty offer with purchases left spends one purchase and refreshes again. A stage
            // whose tier has nothing left is skipped, and the recursion ends once something is
            // offered or the count reaches the maximum.
            if (self.GetPurchaseCount() < self.GetMaxPurchaseCount())
            {
                self.SetPurchaseCount(self.GetPurchaseCount() + 1);
                self.RefreshItems();
                return;
            }

            if (self.GetSymbolTransform())
            {
                self.GetSymbolTransform().gameObject.SetActive(false);
            }

            // Closing means the station is made unpurchasable and its animator's available flag is
            // cleared. Its symbol is hidden first when one exists.
            self.GetPurchaseInteraction().SetAvailable(false);
            self.GetAnimator().SetBool(self.GetAnimatorIsAvailableName(), false);
            return;

        }
    }

    private void VoidSuppressorBehaviour_OnInteraction(On.RoR2.VoidSuppressorBehavior.orig_OnInteraction orig, VoidSuppressorBehavior self, Interactor interactor)
    {
        // Prices are recomputed only while the purchase count still reads zero after the original
        // handler. Later prices come from the FixedUpdate hook after each refresh.
        orig(self, interactor);

        if (self.GetPurchaseCount() == 0)
        {
            SetBehaviourPrices(self);
        }
    }

    /// <summary>
    /// Replaces the original FixedUpdate with two countdowns that stop once the purchase count
    /// reaches the maximum. There is no server check here; the RefreshItems hook returns early off
    /// the server.
    /// </summary>
    private void VoidSuppressorBehaviour_FixedUpdate(On.RoR2.VoidSuppressorBehavior.orig_FixedUpdate orig, VoidSuppressorBehavior self)
    {
        if (self.GetPurchaseCount() < self.GetMaxPurchaseCount())
        {
            if (self.GetTimeUntilUseRefresh() > 0f)
            {
                self.SetTimeUntilUseRefresh(self.GetTimeUntilUseRefresh() - Time.fixedDeltaTime);
                if (self.GetTimeUntilUseRefresh() <= 0f)
                {
                    self.GetAnimator().SetBool(self.GetAnimatorSuppressName(), false);
                    // When the use timer expires, the suppress animation is cleared and purchasing
                    // is enabled again.
                    self.gameObject.GetComponent<PurchaseInteraction>().SetAvailable(true);
                }
            }
            if (self.GetTimeUntilItemRefresh() > 0f)
            {
                self.SetTimeUntilItemRefresh(self.GetTimeUntilItemRefresh() - Time.fixedDeltaTime);
                if (self.GetTimeUntilItemRefresh() <= 0f)
                {
                    SyncListPickupIndex itemsToSuppress = self.GetNextItemsToSuppress();
                    // Clearing the whole offer before refreshing makes the RefreshItems hook fill
                    // every slot for the next purchase.
                    itemsToSuppress.Clear();
                    self.SetNextItemsToSuppress(itemsToSuppress);
                    self.InvokeRefreshItems();
                    // Prices are set after the refresh so the new transform item's tier decides
                    // the per-tier price.
                    SetBehaviourPrices(self);
                }
            }
        }
    }

    #endregion

    #region Recycler/Dark Alchemy Page Double Banish Fix

    // Cleans up catalouge of items for Dark Alchemy Page removing banished items
    private PickupIndex[] PickupTransmutationManager_GetAvailableGroupFromPickupIndex(On.RoR2.PickupTransmutationManager.orig_GetAvailableGroupFromPickupIndex orig, PickupIndex pickupIndex)
    {
        print("-4");
        // Reads the group for this pickup from the available-pickup group map. This array is both
        // the filter below and the fallback result.
        PickupIndex[] array = HG.ArrayUtils.GetSafe(ReflectionExtensions.GetAvaliablePickupGroupMap(), pickupIndex.value);
        print("-3");

        // Get reference to pickup def and current state of quality mod in case it's not enabled/installed.
        PickupDef pickupDef = PickupCatalog.GetPickupDef(pickupIndex);
        print("-2");
        var isQualityModded = QualityModCompat.enabled;
        print("-1");
        object qualityTier = null;
        print("0");

        // Try/catch for if the Quality Mod runs into any errors - catches to print said error and avoid breakage; code simply be skipped.
        if (isQualityModded)
        {
            try
            {
                // A failing quality lookup is printed and leaves qualityTier null, and the method
                // carries on.
                qualityTier = QualityModCompat.GetQualityTier(pickupIndex);
            }
            catch (Exception ex)
            {
                print(ex);
            }


        }
        print("1");
        // Only item pickups of tiers 1 to 3 with a map entry take the filtered path. Every other
        // pickup returns the map array.
        if (pickupDef != null && pickupDef.itemIndex != ItemIndex.None)
        {
            ItemDef itemDef = ItemCatalog.GetItemDef(pickupDef.itemIndex);
            if (itemDef != null)
            {
                List<PickupIndex> list = null;

                // Get Item Def and add to list for each tier.
                switch (itemDef.tier)
                {
                    case ItemTier.Tier1:
                        list = Run.instance.availableTier1DropList;
                        break;
                    case ItemTier.Tier2:
                        list = Run.instance.availableTier2DropList;
                        break;
                    case ItemTier.Tier3:
                        list = Run.instance.availableTier3DropList;
                        break;
                }
                print("2");

                // Fix for the item catalouge; fails if item isn't in any item lists.
                if (list != null && array != null)
                {
                    if (isQualityModded)
                    {
                        if (list.Count > 0)
                        {
                            // Convert based off quality mod.
                            list = new List<PickupIndex>(list);
                            // Each drop-list entry is converted to the input pickup's quality
                            // tier, so the intersection compares pickups of the same quality.
                            for (int k = 0; k < list.Count; k++)
                            {
                                list[k] = QualityModCompat.GetPickupIndexOfQuality(list[k], qualityTier);
                            }
                            return list.Where(pickup => array.Contains(pickup)).ToArray(); // Filters out banished items
                        }
                        else
                        {
                            // An empty tier list returns an empty array instead of the map group.
                            return new PickupIndex[0]; // skip quality modded items
                        }
                    }
                    else
                    {
                        // Keeps only pickups that are both in the run's current tier drop list and
                        // in the map group, in drop-list order.
                        return list.Where(pickup => array.Contains(pickup)).ToArray(); // Filters out banished items
                    }
                }

            }
        }
        print("3");

        // If quality mod is enabled, convert if returning as the regular version pickup index.
        if (isQualityModded)
        {
            if (array != null)
            {
                for (int l = 0; l < array.Count(); l++)
                {
                    // On the fallback path each entry is converted to the "none" quality before
                    // the array is returned.
                    array[l] = QualityModCompat.GetPickupIndexOfQuality(array[l], "none");
                }
            }
            return array;
        }
        return array;

    }

    // Prevents double banishing, since both recycler and page will simultaneously call it 
    private bool SuppressedItemManager_SuppressItem(On.RoR2.Items.SuppressedItemManager.orig_SuppressItem orig, ItemIndex suppressedIndex, ItemIndex transformedIndex)
    {
        // After the original runs, the dictionary entries for tiers 1 to 3 are pointed back at the
        // run's current per-tier list objects, so both lookups refer to the same lists.
        bool output = orig(suppressedIndex, transformedIndex);

        RoR2.Run.instance.allAvailableTierDroplists[ItemTier.Tier1] = RoR2.Run.instance.availableTier1DropList;
        RoR2.Run.instance.allAvailableTierDroplists[ItemTier.Tier2] = RoR2.Run.instance.availableTier2DropList;
        RoR2.Run.instance.allAvailableTierDroplists[ItemTier.Tier3] = RoR2.Run.instance.availableTier3DropList;

        return output;
    }


    #endregion

    /// <summary>
    /// Every reference to the quality plugin's types sits inside these non-inlined methods. Callers
    /// can therefore be compiled without that assembly, and the methods are only called when
    /// enabled is true.
    /// </summary>
    public static class QualityModCompat
    {
        /// <summary>
        /// Null until the first read. The plugin list is checked once and the answer is cached for
        /// the rest of the session.
        /// </summary>
        private static bool? _enabled;
        public static bool enabled
        {
            get
            {
                if (_enabled == null)
                {
                    _enabled = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.Gorakh.ItemQualities");
                }

                return _enabled.Value;
            }
        }

        // Catches dependency related errors
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static object GetQualityTier(PickupIndex pickupIndex)
        {
            // Returns the quality tier boxed as object, so callers never name the plugin's type.
            return ItemQualities.QualityCatalog.GetQualityTier(pickupIndex);
        }

        //Catches dependency related errors
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)] 
        public static PickupIndex GetPickupIndexOfQuality(PickupIndex pickupIndex, object qualityTier)
        {
            // Matches either the string "none" or a tier whose name reads None. Any other value is
            // cast back to the plugin's quality tier type.
            if (qualityTier.ToString().ToLower() == "none")
            {
                return ItemQualities.QualityCatalog.GetPickupIndexOfQuality(pickupIndex, ItemQualities.QualityTier.None);
            }

            return ItemQualities.QualityCatalog.GetPickupIndexOfQuality(pickupIndex, (ItemQualities.QualityTier)qualityTier);
        }
    }
}
