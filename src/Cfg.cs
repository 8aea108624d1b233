/*
 * Declares the plugin's settings in four sections and builds lazily cached views of them for the
 * rest of the mod. Every entry except the two client ones carries an admin-only attribute, which
 * Jotunn uses to sync them from the server and lock them for non-admins. OverrideMap, NeverSet and
 * Tuning are each built on first read. They are thrown away whenever a setting changes or a server
 * sync arrives, so the next read rebuilds them from current values. Bind must run before any of
 * these properties is read, since each dereferences the entry fields it assigns.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MonsterLeash.Core;
using UnityEngine;

namespace MonsterLeash;

public static class Cfg
{
    // 1 - Breaking free (admin)
    public static ConfigEntry<float> StruggleSeconds;
    public static ConfigEntry<int> Struggles;
    public static ConfigEntry<float> BaseEscape;
    public static ConfigEntry<float> RankFactor;
    public static ConfigEntry<float> BossBaseEscape;
    public static ConfigEntry<float> BossRankFactor;
    public static ConfigEntry<float> BossMaxHealth;
    public static ConfigEntry<float> BossMinEscape;
    public static ConfigEntry<float> HealthFloor;
    public static ConfigEntry<float> BossHealthFloor;
    public static ConfigEntry<float> EscapePenalty;

    // 2 - Creatures (admin)
    public static ConfigEntry<string> Ranks;
    public static ConfigEntry<string> Never;
    public static ConfigEntry<bool> Peaceful;
    public static ConfigEntry<bool> KeepLeashed;

    // 3 - Recipes (admin)
    public static readonly ConfigEntry<string>[] Cost = new ConfigEntry<string>[17];
    public static readonly ConfigEntry<string>[] Station = new ConfigEntry<string>[17];

    // 4 - Client
    public static ConfigEntry<bool> HoverHints;
    public static ConfigEntry<bool> StruggleMessages;

    public static void Bind(ConfigFile c)
    {
        // One attribute object is shared by every admin entry. The client section passes a plain
        // string description instead, so those two entries stay local to each player.
        var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

        // AcceptableValueRange makes BepInEx clamp values outside the range. A StruggleSeconds of
        // 5 in the file, for example, is read back as 10. With the defaults, a creature gets 10
        // pulls within 300 seconds.
        StruggleSeconds = c.Bind("1 - Breaking free", "StruggleSeconds", 300f,
            new ConfigDescription("How long a wild creature fights a fresh leash, in seconds. "
                + "After that it is subdued and does not break free while it wears the leash.",
                new AcceptableValueRange<float>(10f, 3600f), admin));
        Struggles = c.Bind("1 - Breaking free", "Struggles", 10,
            new ConfigDescription("How many times it pulls at the leash in that time. "
                + "The chance to break free is spread over all of them.",
                new AcceptableValueRange<int>(1, 60), admin));
        BaseEscape = c.Bind("1 - Breaking free", "BaseEscape", 0.75f,
            new ConfigDescription("Chance that a creature at full health breaks free in that time, "
                + "on the rank that just unlocked it (0.75 = 75 %).",
                new AcceptableValueRange<float>(0f, 1f), admin));
        RankFactor = c.Bind("1 - Breaking free", "RankFactor", 0.55f,
            new ConfigDescription("Each rank of the leash above the unlocking one multiplies that "
                + "chance by this.", new AcceptableValueRange<float>(0f, 1f), admin));
        BossBaseEscape = c.Bind("1 - Breaking free", "BossBaseEscape", 0.95f,
            new ConfigDescription("Bosses: chance to break free at the health they first take a "
                + "leash, on their unlocking rank.", new AcceptableValueRange<float>(0f, 1f), admin));
        BossRankFactor = c.Bind("1 - Breaking free", "BossRankFactor", 0.95f,
            new ConfigDescription("Bosses: each rank above the unlocking one multiplies their chance "
                + "by this, so a boss stays hard on every leash.",
                new AcceptableValueRange<float>(0f, 1f), admin));
        BossMinEscape = c.Bind("1 - Breaking free", "BossMinEscape", 0.05f,
            new ConfigDescription("Bosses never break free less often than this, whatever the rank "
                + "and their wounds (0.05 = 5 %): a boss is never a sure catch.",
                new AcceptableValueRange<float>(0f, 1f), admin));
        BossMaxHealth = c.Bind("1 - Breaking free", "BossMaxHealth", 0.25f,
            new ConfigDescription("Bosses take a leash only at or below this share of their health "
                + "(0.25 = 25 %).", new AcceptableValueRange<float>(0.01f, 1f), admin));
        HealthFloor = c.Bind("1 - Breaking free", "HealthFloor", 0.04f,
            new ConfigDescription("What is left of the chance when a creature is down to its last "
                + "breath (0.04 = 4 % of it). Less health always means less chance.",
                new AcceptableValueRange<float>(0f, 1f), admin));
        BossHealthFloor = c.Bind("1 - Breaking free", "BossHealthFloor", 0.20f,
            new ConfigDescription("The same for bosses: even a beaten boss keeps this share "
                + "of its chance.", new AcceptableValueRange<float>(0f, 1f), admin));
        EscapePenalty = c.Bind("1 - Breaking free", "EscapePenalty", 0.6f,
            new ConfigDescription("Each time a creature has broken free, its next leash is harder to "
                + "keep: as if it pulled 60 % more often. Weaken it further to win the chance back.",
                new AcceptableValueRange<float>(0f, 5f), admin));

        // An empty default means no overrides. OverrideMap passes this string unchanged to
        // RankTable.ParseOverrides.
        Ranks = c.Bind("2 - Creatures", "Ranks", "",
            new ConfigDescription("Your own ranks for creatures, as prefab:rank, comma separated, "
                + "e.g. 'Troll:5, Bonemass:6!, Serpent:0'. A '!' adds boss rules (weaken first), 0 means never. "
                + "Creatures of other mods get a rank from the biome they spawn in, or from their health.", null, admin));
        // The default is the built-in list joined with commas, so an untouched config reproduces
        // RankTable.NeverByDefault.
        Never = c.Bind("2 - Creatures", "Never",
            string.Join(",", RankTable.NeverByDefault),
            new ConfigDescription("Creatures that never take the monster leash: sea creatures, roots, "
                + "hives and dummies. Summoned helpers and Thrallhold's thralls never do anyway.", null, admin));
        Peaceful = c.Bind("2 - Creatures", "PeacefulWhileHeld", true,
            new ConfigDescription("A wild creature that you lead, or that is tied up to keep still, "
                + "attacks nobody, and players' tame animals leave it alone. Tied up free within reach "
                + "it guards as a wild one: it attacks whatever comes within reach.", null, admin));
        KeepLeashed = c.Bind("2 - Creatures", "NoDespawn", true,
            new ConfigDescription("A creature that has once worn the monster leash no longer vanishes "
                + "at daybreak or when its raid ends.", null, admin));
        // Keys come out as Rank1 to Rank17 and Rank1Station to Rank17Station, and their defaults
        // are taken from RankRecipes at the same index. Renaming a key leaves the old value
        // orphaned in existing config files.
        for (int i = 0; i < 17; i++)
        {
            int rank = i + 1;
            Cost[i] = c.Bind("3 - Recipes", "Rank" + rank, RankRecipes.Cost[i],
                new ConfigDescription(rank == 1 ? "Cost of the monster leash (rank 1)."
                    : $"Cost of the upgrade to rank {rank}.", null, admin));
            Station[i] = c.Bind("3 - Recipes", "Rank" + rank + "Station", RankRecipes.Station[i],
                new ConfigDescription(rank == 1 ? "Where the monster leash is made: station prefab and level."
                    : $"Where it is upgraded to rank {rank}: station prefab and level.", null, admin));
        }

        HoverHints = c.Bind("4 - Client", "HoverHints", true,
            "While you carry a monster leash, a wild creature's hover text says whether your leash holds it.");
        StruggleMessages = c.Bind("4 - Client", "StruggleMessages", true,
            "A message in the middle of the screen each time your creature pulls at the leash.");

        // SettingChanged fires for any entry in this file. Only sections whose name starts with
        // "3" raise RecipesChanged. The `== true` turns the nullable result of `?.` into a plain
        // bool. If the event args or ChangedSetting are null, no recipe event is raised, but all
        // three caches are still cleared.
        c.SettingChanged += (_, a) =>
        {
            if (a != null && a.ChangedSetting?.Definition.Section.StartsWith("3") == true)
                RecipesChanged?.Invoke();
            _overrides = null;
            _never = null;
            _tuning = null;
        };
        // A sync can replace every value at once, so all caches are reset and RecipesChanged is
        // raised unconditionally, even when no recipe entry differs.
        SynchronizationManager.OnConfigurationSynchronized += (_, _) =>
        {
            _overrides = null;
            _never = null;
            _tuning = null;
            RecipesChanged?.Invoke();
        };
    }

    public static event Action RecipesChanged;

    /// <summary>
    /// The caches are null until first read and after every invalidation. The source strings record
    /// which setting text each map was parsed from.
    /// </summary>
    private static Dictionary<string, RankNeed> _overrides;
    private static string _overridesSource;
    private static HashSet<string> _never;
    private static string _neverSource;
    private static OddsTuning _tuning;

    public static Dictionary<string, RankNeed> OverrideMap
    {
        get
        {
            // The map is reparsed both after invalidation and whenever Ranks.Value differs from
            // the text last parsed. This catches a value change that did not pass through the
            // handlers in Bind.
            if (_overrides == null || _overridesSource != Ranks.Value)
            {
                _overridesSource = Ranks.Value;
                _overrides = RankTable.ParseOverrides(_overridesSource);
            }
            return _overrides;
        }
    }

    public static HashSet<string> NeverSet
    {
        get
        {
            // Same pattern as OverrideMap: the set is rebuilt when cleared or when the Never text
            // no longer matches the text it came from.
            if (_never == null || _neverSource != Never.Value)
            {
                _neverSource = Never.Value;
                _never = RankTable.Names(_neverSource);
            }
            return _never;
        }
    }

    /// <summary>
    /// A snapshot of the escape settings. Unlike the two maps, it has no source check, so it keeps
    /// the values from its first read until a SettingChanged or sync handler sets _tuning back to
    /// null.
    /// </summary>
    public static OddsTuning Tuning => _tuning ??= new OddsTuning
    {
        BaseEscape = BaseEscape.Value,
        RankFactor = RankFactor.Value,
        BossBaseEscape = BossBaseEscape.Value,
        BossRankFactor = BossRankFactor.Value,
        BossMaxHealth = BossMaxHealth.Value,
        BossMinEscape = BossMinEscape.Value,
        HealthFloor = HealthFloor.Value,
        BossHealthFloor = BossHealthFloor.Value,
        EscapePenalty = EscapePenalty.Value,
        Struggles = Struggles.Value
    };
}
