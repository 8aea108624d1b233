using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MonsterLeash.Core;
using UnityEngine;

namespace MonsterLeash.Gameplay
{
    /// <summary>
    /// The leash is one item at seventeen qualities. Each rank is made at the
    /// station the configuration names, from the cost it names. The tooltip
    /// shows the rank, the leash's reach, the creatures the rank brings in,
    /// and what the next rank adds.
    /// </summary>
    public static class Item
    {
        public const string Prefab = "ML_MonsterLeash";
        public const string Token = "$ml_item_leash";
        const string BasePrefab = "LeatherScraps";
        static readonly List<Recipe> Recipes = new List<Recipe>();
        // Per recipe: the station and its level for each rank (index 0 unused).
        static readonly Dictionary<Recipe, (CraftingStation station, int level)[]> Stations =
            new Dictionary<Recipe, (CraftingStation station, int level)[]>();
        // Per requirement: the amount each rank needs.
        static readonly Dictionary<Piece.Requirement, int[]> Amounts = new Dictionary<Piece.Requirement, int[]>();

        /// <summary>ObjectDB.Awake postfix: rebuild the recipes.</summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class AddToObjectDB
        {
            /// <summary>
            /// Runs after the other ObjectDB.Awake postfixes, so item prefabs they add exist when
            /// costs are looked up.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix()
            {
                Apply();
            }
        }

        /// <summary>
        /// Registers the item once the vanilla prefabs exist, and rebuilds the
        /// recipes whenever the configured recipes change.
        /// </summary>
        public static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Add;
            Cfg.RecipesChanged += Apply;
        }

        /// <summary>Whether an item is the monster leash.</summary>
        public static bool Is(ItemDrop.ItemData item)
        {
            // Matches either the name token or the drop prefab's name, and gives false for null.
            return item != null && (item.m_shared?.m_name == Token
                                    || (item.m_dropPrefab != null && item.m_dropPrefab.name == Prefab));
        }
        public static int RankOf(ItemDrop.ItemData item)
        {
            // Returns 0 for anything that is not a leash; otherwise the quality clamped into the
            // rank range.
            return !Is(item) ? 0 : RankRecipes.Clamp(item.m_quality);
        }

        static void Add()
        {
            try
            {
                var prefab = Visual.LeashModel.Build();
                // A headless instance renders no icon and keeps the cloned item's icons.
                var icon = GUIManager.IsHeadless()
                    ? null
                    : AnimalLeash.Gameplay.Items.RenderIcon(prefab, Quaternion.Euler(38f, 150f, 0f));

                var custom = new CustomItem(Prefab, BasePrefab);
                // When the clone fails, the built model is destroyed so it does not stay behind
                // unused.
                if (custom.ItemPrefab == null)
                {
                    UnityEngine.Object.Destroy(prefab);
                    MonsterLeashPlugin.Log.LogError($"Cloning {BasePrefab} failed: no {Prefab}.");
                    return;
                }
                AnimalLeash.Gameplay.Items.Reskin(custom.ItemPrefab, prefab);

                var sh = custom.ItemDrop.m_itemData.m_shared;
                sh.m_name = Token;
                sh.m_description = "$ml_item_leash_desc";
                sh.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                // A stack of one keeps each leash at its own quality.
                sh.m_maxStackSize = 1;
                // Quality is the rank, from 1 to 17.
                sh.m_maxQuality = 17;
                sh.m_useDurability = false;
                sh.m_weight = 3f;
                sh.m_value = 0;
                sh.m_teleportable = true;
                sh.m_questItem = false;
                if (icon != null) sh.m_icons = new[] { icon };

                ItemManager.Instance.AddItem(custom);
            }
            catch(Exception e)
            {
                MonsterLeashPlugin.Log.LogError("Could not register the monster leash: " + e);
            }
            finally
            {
                // Unsubscribes even when registration throws, so Add runs at most once per
                // subscription.
                PrefabManager.OnVanillaPrefabsAvailable -= Add;
            }
        }

        /// <summary>A fresh instance at the given rank (1..maximum).</summary>
        public static ItemDrop.ItemData Make(int rank)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Prefab) : null;
            if (prefab == null) return null;
            var it = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = prefab;
            // Out-of-range ranks are clamped, so any input yields a valid quality.
            it.m_quality = RankRecipes.Clamp(rank);
            it.m_stack = 1;
            it.m_durability = it.GetMaxDurability();
            return it;
        }

        public static void Give(Player p, int rank)
        {
            var it = Make(rank);
            if (p == null || it == null) return;
            var inv = p.GetInventory();
            // With no room, the leash is dropped half a metre ahead of the player and a metre up.
            if (inv.CanAddItem(it) && inv.AddItem(it))
                return;

            ItemDrop.DropItem(it, 1, p.transform.position + p.transform.forward * 0.5f + Vector3.up,
                              Quaternion.identity);
        }

        /// <summary>Drops a leash of the given rank at a position.</summary>
        public static void Drop(int rank, Vector3 at)
        {
            var it = Make(rank);
            if (it == null) return;
            ItemDrop.DropItem(it, 1, at + Vector3.up * 0.8f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        }

        /// <summary>Best rank carried in the inventory.</summary>
        public static int BestCarried(Player p)
        {
            int best = 0;
            if (p == null) return 0;
            foreach (var it in p.GetInventory().GetAllItems())
                if (Is(it)) best = Math.Max(best, RankOf(it));
            return best;
        }

        // -- the recipes ---------------------------------------------------------------

        /// <summary>
        /// Removes the recipes added before, then reads each rank's station and
        /// cost from the configuration, falling back to the defaults where a
        /// station or every item is missing. One recipe is built per distinct
        /// station, each holding the requirements of all ranks with the amount
        /// each rank needs.
        /// </summary>
        public static void Apply()
        {
            var db = ObjectDB.instance;
            // Until ObjectDB holds items nothing is done; a later call does the building.
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            try
            {
                // Remove the recipes added before.
                foreach (var r in Recipes)
                {
                    db.m_recipes.Remove(r);
                    UnityEngine.Object.Destroy(r);
                }
                Recipes.Clear();
                Stations.Clear();
                Amounts.Clear();

                var itemDrop = db.GetItemPrefab(Prefab);
                // Without the leash prefab, the old recipes stay removed and no new ones are
                // added.
                if (itemDrop == null) return;

                // -- every rank's bench and cost -----------------------------------
                var at     = new (CraftingStation station, int level)[18];
                var costs  = new List<KeyValuePair<string, int>>[18];
                for (int r = 1; r <= 17; r++)
                {
                    var st      = AnimalLeash.Core.RecipeText.Station(Cfg.Station[r - 1].Value);
                    var station = StationOf(st.Key);
                    // An unknown station falls back to the rank's default station and its default
                    // level together.
                    if (station == null)
                    {
                        MonsterLeashPlugin.Log.LogWarning(
                            $"Monster leash rank {r}: no crafting station '{st.Key}', using {RankRecipes.Station[r-1]}.");
                        var def = AnimalLeash.Core.RecipeText.Station(RankRecipes.Station[r-1]);
                        station = StationOf(def.Key); st = def;
                    }
                    // A level below one is raised to one; a configured level of 0 gives 1.
                    at[r] = (station, Math.Max(1, st.Value));
                    // Unknown items are dropped from the cost and logged one by one below.
                    costs[r] = AnimalLeash.Core.RecipeText.Parse(Cfg.Cost[r - 1].Value)
                                          .Where(kv => db.GetItemPrefab(kv.Key) != null).ToList();
                    foreach (var kv in AnimalLeash.Core.RecipeText.Parse(Cfg.Cost[r - 1].Value))
                        if (db.GetItemPrefab(kv.Key) == null)
                            MonsterLeashPlugin.Log.LogWarning(
                                $"Monster leash rank {r}: no item '{kv.Key}'.");
                    // The default cost is filtered the same way, so it too keeps only items that
                    // exist.
                    if (costs[r].Count == 0)   // every item missing — fall back to the defaults
                        costs[r] = AnimalLeash.Core.RecipeText.Parse(RankRecipes.Cost[r-1])
                                             .Where(kv => db.GetItemPrefab(kv.Key) != null).ToList();
                }

                // One recipe per distinct station used by any rank.
                var distinct = new List<CraftingStation>();
                // Stations are collected in rank order, so the first recipe is built for rank
                // one's station whenever that station is not null. A rank whose station is null on
                // both tries adds no recipe.
                for (int r = 1; r <= 17; r++)
                    if (at[r].station != null && !distinct.Contains(at[r].station))
                        distinct.Add(at[r].station);
                foreach (var station in distinct)
                {
                    var recipe = ScriptableObject.CreateInstance<Recipe>();
                    // The first recipe keeps the plain name; later ones add their station's name.
                    recipe.name = "Recipe_ML_MonsterLeash" + (Recipes.Count == 0 ? "" : "_" + station.name);
                    recipe.m_item               = itemDrop.GetComponent<ItemDrop>();
                    recipe.m_amount             = 1;
                    recipe.m_enabled            = true;
                    recipe.m_craftingStation    = station;
                    recipe.m_repairStation      = station;
                    // Only the first recipe takes rank one's level from the configuration. The others
                    // start at level 1, and for ranks above one the Level patch supplies the level.
                    recipe.m_minStationLevel    = Recipes.Count == 0 ? at[1].level : 1;

                    // The union of all rank costs, with each rank's amount per item
                    var allReqs = new List<Piece.Requirement>();
                    var reqByItem = new Dictionary<string, Piece.Requirement>();
                    // Each recipe carries the union of every rank's items, not only those of the ranks
                    // made at its station. A rank that does not list an item needs zero of it, and a
                    // repeated item within one rank keeps the later amount.
                    for (int r = 1; r <= 17; r++)
                    {
                        foreach (var kv in costs[r])
                        {
                            if (!reqByItem.TryGetValue(kv.Key, out var req))
                            {
                                req = new Piece.Requirement {
                                    m_resItem = db.GetItemPrefab(kv.Key).GetComponent<ItemDrop>(),
                                    m_amount = 0,
                                    m_amountPerLevel = 0,
                                    m_recover = false
                                };
                                reqByItem[kv.Key] = req;
                                allReqs.Add(req);
                                Amounts[req] = new int[18];
                            }
                            Amounts[req][r] = kv.Value;
                        }
                    }

                    // The base amount is rank one's
                    foreach (var req in allReqs)
                        req.m_amount = Amounts[req][1];

                    recipe.m_resources = allReqs.ToArray();

                    db.m_recipes.Add(recipe);
                    Recipes.Add(recipe);
                    // Every recipe shares the same per-rank array, so a rank resolves to the same
                    // station from any of them.
                    Stations[recipe] = at;
                }
            }
            catch(Exception e)
            {
                MonsterLeashPlugin.Log.LogError("Could not set up the monster leash recipes: " + e);
            }
        }

        static CraftingStation StationOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Uses ZNetScene inside a world and Jotunn's prefab list before one exists.
            var g = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : PrefabManager.Instance.GetPrefab(name);
            return g != null ? g.GetComponent<CraftingStation>() : null;
        }

        /// <summary>The tooltip: rank out of seventeen, the leash's reach, the
        /// creatures and bosses this rank brings in, the struggle rule, and
        /// what the next rank adds.</summary>
        public static string TooltipFor(int rank)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Lang.T(rank == 17 ? "ml_tt_gleipnir" : "ml_tt_rank",
                             rank, 17));
            sb.Append('\n').Append(Lang.T("ml_tt_use",
                AnimalLeash.Gameplay.Kinds.TieLength((AnimalLeash.Gameplay.LeashKind)RankRecipes.LookOf(rank)).ToString("0.#")));

            string names = Ranks.NamesAt(rank, false);
            if (names.Length > 0) sb.Append('\n').Append(Lang.T("ml_tt_new", names));

            string bosses = Ranks.NamesAt(rank, true);
            if (bosses.Length > 0)
                sb.Append('\n').Append(Lang.T("ml_tt_newboss", bosses,
                                              Mathf.RoundToInt(Cfg.BossMaxHealth.Value*100f)));

            // The struggle time is given in seconds and shown in minutes: 90 gives 1.5.
            sb.Append('\n').Append(Lang.T("ml_tt_rule", (Cfg.StruggleSeconds.Value/60f).ToString("0.#")));

            if (rank < 17)
            {
                string next = Ranks.NamesAt(rank+1, false), nextBoss = Ranks.NamesAt(rank+1, true);
                // A comma goes between the two lists only when both are non-empty.
                string added = next.Length > 0 && nextBoss.Length > 0 ? next + ", " + nextBoss : next + nextBoss;
                if (added.Length > 0) sb.Append('\n').Append(Lang.T("ml_tt_next", rank+1, added));
            }
            return sb.ToString();
        }

        [HarmonyPatch]
        static class UpgradeByRank
        {
            /// <summary>Where a recipe is made, per rank: above rank one, the
            /// station configured for that rank.</summary>
            [HarmonyPatch(typeof(Recipe), "GetRequiredStation")]
            [HarmonyPostfix]
            static void Where(Recipe __instance, int quality, ref CraftingStation __result)
            {
                // Quality one keeps the recipe's own station. Higher qualities are clamped into
                // 1..17 before indexing.
                if (quality <= 1 || !Stations.TryGetValue(__instance, out var at)) return;
                __result = at[RankRecipes.Clamp(quality)].station;
            }

            [HarmonyPatch(typeof(Recipe), "GetRequiredStationLevel")]
            [HarmonyPostfix]
            static void Level(Recipe __instance, int quality, ref int __result)
            {
                if (!Stations.TryGetValue(__instance, out var at)) return;
                // Rank one keeps the recipe's own level except on the first recipe, so only that
                // recipe answers for making a new leash.
                if (quality <= 1 && __instance != Recipes[0]) return;
                __result = at[RankRecipes.Clamp(quality)].level;
            }

            /// <summary>
            /// How much of a resource a rank costs: the amount configured for
            /// that rank.
            /// </summary>
            [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
            [HarmonyPostfix]
            static void Amount(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // The empty check gives a quick exit for every other requirement in the game while
                // no leash recipe exists.
                if (Amounts.Count == 0 || !Amounts.TryGetValue(__instance, out var perRank)) return;
                // A rank that does not list this item costs zero of it.
                __result = perRank[RankRecipes.Clamp(qualityLevel)];
            }
        }

        // A recipe is listed only at the station that makes the next rank of
        // the item. With no item, or past the top rank, only the first recipe
        // is listed.
        [HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
        static class ListOnlyWhereMade
        {
            static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
            {
                if (!Stations.TryGetValue(recipe, out var at)) return true;
                if (item == null) return recipe == Recipes[0];

                // An item's next rank is its quality plus one. A leash already at 17 lists only
                // the first recipe.
                int rank = item.m_quality + 1;
                if (rank > 17) return recipe == Recipes[0];
                // A recipe is listed only when its station is where the item's next rank is made.
                return at[rank].station == recipe.m_craftingStation;
            }
        }

        /// <summary>
        /// The overload is chosen by its parameter types.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
                      new Type[]{ typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class Tooltip
        {
            static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
            {
                if (!Is(item)) return;
                // A failure is logged and the base tooltip still shows.
                try { __result += "\n\n" + TooltipFor(RankRecipes.Clamp(qualityLevel)); }
                catch (Exception e) { MonsterLeashPlugin.Log.LogWarning("Tooltip: " + e.Message); }
            }
        }
    }
}
