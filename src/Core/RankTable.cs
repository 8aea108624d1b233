using System;
using System.Collections.Generic;
using System.Globalization;

namespace MonsterLeash.Core;

/// <summary>Which leash rank each creature needs: the game's creatures, the settings and a guess for others.</summary>
public static class RankTable
{
    /// <summary>Every creature of the game by prefab name; ranks rise land by land, each boss above its land.</summary>
    public static readonly Dictionary<string, RankNeed> Vanilla = Build();

    /// <summary>Default of the Never setting: sea creatures, roots, hives and dummies.</summary>
    public static readonly string[] NeverByDefault =
    {
        "Serpent", "BonemawSerpent", "Leviathan", "TentaRoot", "staff_greenroots_tentaroot",
        "Skeleton_Friendly", "Troll_Summoned", "Wolf_spiritcaller", "Hive", "TrainingDummy"
    };

    // The eight lands in the order they are reached, as named by the game's biome flags.
    private static readonly string[] Lands =
        { "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth" };
    private static readonly int[] CreatureRank = { 1, 3, 6, 8, 10, 12, 14, 16 };
    private static readonly int[] BossRank = { 2, 5, 7, 9, 11, 13, 15, 17 };
    // Health ceilings of the first seven lands; anything above the last one is Deep North.
    private static readonly float[] CreatureHealth = { 40, 200, 400, 600, 1000, 1500, 3000 };
    private static readonly float[] BossHealth = { 1000, 3500, 6000, 9000, 11000, 20000, 40000 };

    private static Dictionary<string, RankNeed> Build()
    {
        var d = new Dictionary<string, RankNeed>();
        void Add(int rank, bool boss, params string[] names)
        {
            foreach (string n in names) d[n] = new RankNeed(rank, boss);
        }

        // Meadows
        Add(1, false, "Boar", "Boar_piggy", "Deer", "Greyling", "Neck");
        Add(2, true, "Eikthyr");
        // Black Forest
        Add(3, false, "Greydwarf", "Greydwarf_Shaman", "Skeleton", "Skeleton_NoArcher", "Ghost", "Bjorn_cub");
        Add(4, false, "Greydwarf_Elite", "Troll", "Bjorn");
        Add(5, true, "gd_king");
        // Swamp
        Add(6, false, "Blob", "BlobElite", "Draugr", "Draugr_Elite", "Draugr_Ranged", "Leech", "Surtling",
            "Wraith", "Skeleton_Poison", "Abomination");
        Add(7, true, "Bonemass");
        // Mountain
        Add(8, false, "Wolf", "Wolf_cub", "Hatchling", "StoneGolem", "Fenring", "Fenring_Cultist", "Ulv", "Bat");
        Add(9, true, "Dragon");
        // Plains
        Add(10, false, "Deathsquito", "Goblin", "GoblinArcher", "GoblinBrute", "GoblinShaman", "Lox", "Lox_Calf",
            "BlobTar", "Unbjorn");
        Add(11, true, "GoblinKing");
        // Mistlands
        Add(12, false, "Seeker", "SeekerBrute", "SeekerBrood", "Tick", "Gjall", "Dverger", "DvergerMage",
            "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "Hare", "Hen", "Chicken");
        Add(13, true, "SeekerQueen");
        // Ashlands
        Add(14, false, "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher", "Morgen",
            "FallenValkyrie", "Asksvin", "Asksvin_hatchling", "Volture", "BlobLava");
        Add(15, true, "Fader");
        // Deep North
        Add(16, false, "JotunWarrior");
        Add(17, true, "FrozenKing");
        return d;
    }

    /// <summary>
    /// Reads "Troll:5, Bonemass:6!, Serpent:0": a '!' adds boss rules, 0 means never. Parts without
    /// a name, a colon or a rank in 0..17 are skipped.
    /// </summary>
    public static Dictionary<string, RankNeed> ParseOverrides(string text)
    {
        var map = new Dictionary<string, RankNeed>();
        if (string.IsNullOrEmpty(text)) return map;
        foreach (string part in text.Split(','))
        {
            int colon = part.IndexOf(':');
            if (colon < 0) continue;
            string name = part.Substring(0, colon).Trim();
            string value = part.Substring(colon + 1).Trim();
            bool boss = value.EndsWith("!", StringComparison.Ordinal);
            if (boss) value = value.Substring(0, value.Length - 1);
            if (name.Length == 0
                || !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int rank)
                || rank < 0 || rank > 17) continue;
            map[name] = new RankNeed(rank, boss);
        }
        return map;
    }

    /// <summary>The comma-separated names of a text as a set, trimmed, empty parts left out.</summary>
    public static HashSet<string> Names(string text)
    {
        var set = new HashSet<string>();
        foreach (string part in (text ?? "").Split(','))
        {
            string n = part.Trim();
            if (n.Length > 0) set.Add(n);
        }
        return set;
    }

    /// <summary>
    /// The rank a creature needs: its configured rank, else never when listed so, else the game's
    /// table, else a guess from the highest land it spawns in, else from its health.
    /// </summary>
    public static RankNeed For(string prefab, Dictionary<string, RankNeed> overrides, HashSet<string> never,
        float health, bool boss, bool bossFaction, IEnumerable<string> biomes)
    {
        if (overrides != null && overrides.TryGetValue(prefab, out RankNeed set)) return set;
        if (never != null && never.Contains(prefab)) return new RankNeed(0, false);
        if (Vanilla.TryGetValue(prefab, out RankNeed known)) return known;

        // A creature of another mod.
        bool isBoss = boss || bossFaction;
        int land = -1;
        if (biomes != null)
            foreach (string b in biomes)
            {
                // Names that are no land (Ocean, ...) give -1 and change nothing.
                int i = Array.FindIndex(Lands, l => string.Equals(l, b, StringComparison.OrdinalIgnoreCase));
                land = Math.Max(land, i);
            }
        if (land < 0)
        {
            float[] ceilings = isBoss ? BossHealth : CreatureHealth;
            land = 0;
            while (land < ceilings.Length && health > ceilings[land]) land++;
        }
        return new RankNeed(isBoss ? BossRank[land] : CreatureRank[land], isBoss);
    }
}
