/*
 * Keys holds the two RPC names and integer keys hashed from fixed strings, so every run gets the
 * same numbers. Ranks works out which leash rank, and whether a boss rule, a creature needs: it
 * screens out players and summons, then asks the rank table using the prefab name, health, boss
 * flags and the biomes the world spawns it in. Results are cached per prefab until the rank or
 * never settings change. NamesAt walks the same table backwards to list the creatures a given rank
 * brings in, for the tooltip.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn;
using MonsterLeash.Core;
using UnityEngine;

namespace MonsterLeash.Gameplay
{
    public static class Keys
    {
        public const string RpcPutOn = "ML_PutOn";
        public const string RpcPull  = "ML_Pull";
        /// <summary>
        /// Each key is the stable hash of its string, so it stays the same across sessions and
        /// machines.
        /// </summary>
        public static readonly int Rank    = "ml_rank".GetStableHashCode();
        public static readonly int Wild    = "ml_wild".GetStableHashCode();
        public static readonly int Left    = "ml_left".GetStableHashCode();
        public static readonly int Done    = "ml_done".GetStableHashCode();
        public static readonly int Subdued = "ml_subdued".GetStableHashCode();
        public static readonly int Escapes = "ml_escapes".GetStableHashCode();
        public static readonly int LastPull = "ml_lastpull".GetStableHashCode();
        public static readonly int Kept    = "ml_kept".GetStableHashCode();
    }

    /// <summary>
    /// Which rank brings a creature in (core), read from its prefab and
    /// checked against the configured table.
    /// </summary>
    public static class Ranks
    {
        static readonly Dictionary<string, RankNeed> Cache =
            new Dictionary<string, RankNeed>();
        static string _cacheRanks, _cacheNever;

        /// <summary>
        /// A null character, a player, a creature with timed destruction, or one in the Players,
        /// PlayerSpawned or TrainingDummy faction gets rank 0, not a boss. Any other creature is
        /// judged by its prefab name.
        /// </summary>
        public static RankNeed For(Character c)
        {
            if (c == null || c.IsPlayer()) return new RankNeed(0, false);

            // Timed summons, players, player-spawned creatures and training
            // dummies never qualify.
            if (c.GetComponent<CharacterTimedDestruction>() != null) return new RankNeed(0, false);
            switch (c.m_faction)
            {
                case Character.Faction.Players:
                case Character.Faction.PlayerSpawned:
                case Character.Faction.TrainingDummy:
                    return new RankNeed(0, false);
            }

            // The table decides from the prefab, its health, the boss flag and
            // the boss faction.
            return For(Utils.GetPrefabName(c.gameObject), c.m_health, c.m_boss,
                       c.m_faction == Character.Faction.Boss);
        }

        /// <summary>
        /// The cache is keyed only by prefab name. A later call for the same prefab returns the
        /// first result, whatever health or boss arguments it passes, until the Ranks or Never text
        /// changes.
        /// </summary>
        public static RankNeed For(string prefab, float health, bool boss, bool bossFaction)
        {
            // Cached per prefab; cleared when the rank or never lists change.
            if (Cfg.Ranks.Value != _cacheRanks || Cfg.Never.Value != _cacheNever)
            { Cache.Clear(); _cacheRanks = Cfg.Ranks.Value; _cacheNever = Cfg.Never.Value; }

            if (Cache.TryGetValue(prefab, out var got)) return got;
            got = RankTable.For(prefab, Cfg.OverrideMap, Cfg.NeverSet, health, boss, bossFaction,
                                                  BiomesOf(prefab));
            Cache[prefab] = got;
            return got;
        }

        // -- Biome, from the world's own spawn lists ----------------------------------

        static Dictionary<string, HashSet<string>> _biomes;

        // The biomes a creature spawns in, from the enabled spawn lists; null
        // when it spawns in none of them.
        static IEnumerable<string> BiomesOf(string prefab)
        {
            // The biome map is built lazily on the first lookup, from every SpawnSystemList Unity
            // has loaded.
            if (_biomes == null)
            {
                _biomes = new Dictionary<string, HashSet<string>>();
                try
                {
                    foreach (var sl in Resources.FindObjectsOfTypeAll<SpawnSystemList>())
                        foreach (var sp in sl.m_spawners)
                        {
                            if (sp == null || sp.m_prefab == null || !sp.m_enabled) continue;
                            // Disabled spawners are skipped. An enabled spawner whose biome mask
                            // sets no bits still gets an entry, so its lookup returns an empty set
                            // rather than null.
                            if (!_biomes.TryGetValue(sp.m_prefab.name, out var s)) _biomes[sp.m_prefab.name] = s = new HashSet<string>();
                            // The spawner biome is a flag mask. A Meadows|BlackForest spawner adds
                            // both names; None is skipped.
                            foreach (Heightmap.Biome bio in System.Enum.GetValues(typeof(Heightmap.Biome)))
                                if (bio != Heightmap.Biome.None
                                    && (sp.m_biome & bio) != 0)
                                    s.Add(bio.ToString());
                        }
                }
                catch (System.Exception e) { MonsterLeashPlugin.Log.LogWarning("Spawn lists: " + e.Message); }

                // Leaving the map null makes the next call scan again, in case no spawn lists were
                // loaded yet.
                if (_biomes.Count == 0) _biomes = null;   // none yet: ask again later
            }
            return _biomes != null && _biomes.TryGetValue(prefab, out var set) ? set : null;
        }

        /// <summary>
        /// Returns "" until ZNetScene exists, because each name comes from the prefab's Character.
        /// </summary>
        public static string NamesAt(int rank, bool bosses)
        {
            if (ZNetScene.instance == null) return "";
            var names = new List<string>();
            var seen = new HashSet<string>();

            foreach (var kv in RankTable.Vanilla)
            {
                if (kv.Value.Boss != bosses) continue;
                // Health 0 and no boss faction stand in for a live creature; the boss flag comes
                // from the vanilla entry.
                var need = For(kv.Key, 0f, kv.Value.Boss, false);
                if (need.Rank != rank || need.Boss != bosses) continue;

                var g = ZNetScene.instance.GetPrefab(kv.Key);
                var c = g != null ? g.GetComponent<Character>() : null;
                if (c == null) continue;
                string n = Lang.L(c.m_name);
                // Names that localize to empty or start with "[" are skipped. The seen set removes
                // duplicates across both passes.
                if (!string.IsNullOrEmpty(n) && !n.StartsWith("[", System.StringComparison.Ordinal) && seen.Add(n)) names.Add(n);
            }

            // Configured names the prefab table does not carry (a mod's creature).
            foreach (var kv in Cfg.OverrideMap)
            {
                // Override entries are matched on their configured rank directly. Without a
                // Character prefab, the raw key is shown.
                if (kv.Value.Rank != rank || kv.Value.Boss != bosses) continue;
                var g = ZNetScene.instance.GetPrefab(kv.Key);
                var c = g != null ? g.GetComponent<Character>() : null;
                string n = c != null ? Lang.L(c.m_name) : kv.Key;
                if (seen.Add(n)) names.Add(n);
            }

            // Only eight names are shown; eleven matches give the first eight and an ellipsis.
            if (names.Count > 8)
                return string.Join(", ", System.Linq.Enumerable.Take(names, 8)) + " …";
            return string.Join(", ", names);
        }
    }
}
