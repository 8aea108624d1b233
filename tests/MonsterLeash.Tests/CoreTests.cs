/*
 * xUnit checks for the leash rules. They cover which rank a creature needs and whether it counts
 * as a boss, and how overrides and name lists parse. They also cover the escape chance from rank,
 * health and past escapes, its split over several struggles and its danger bands, the timing and
 * seeded jitter of struggles, and the rank recipe tables. Every odds test builds the same tuning
 * from Defaults, so the expected numbers are worked from those values. The tests share no other
 * state and can run in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AnimalLeash.Core;
using MonsterLeash.Core;
using Xunit;

namespace MonsterLeash.Tests;

public class CoreTests
{
    // The defaults of Cfg.cs.
    private static OddsTuning Defaults() => new OddsTuning
    {
        BaseEscape = 0.75, RankFactor = 0.55, BossBaseEscape = 0.95, BossRankFactor = 0.95,
        BossMaxHealth = 0.25, BossMinEscape = 0.05, HealthFloor = 0.04, BossHealthFloor = 0.20,
        EscapePenalty = 0.6, Struggles = 10
    };

    /// <summary>
    /// Overrides set Troll to rank 5 and the never list holds Troll and Boar. Troll getting 5 shows
    /// that a setting beats the never list, while Boar, named only in the never list, gets rank 0
    /// despite its table rank.
    /// </summary>
    [Theory]
    [InlineData("Troll", 0f, false, false, null, 5, false)]                 // setting over never and table
    [InlineData("Boar", 0f, false, false, null, 0, false)]                  // never over table
    [InlineData("Bjorn", 5000f, false, false, "Plains", 4, false)]          // table over land and health
    [InlineData("Modbeast", 5000f, false, false, "Meadows,plains,Ocean", 10, false)] // highest land, any case
    [InlineData("Modking", 0f, true, false, "Swamp", 7, true)]              // boss by flag: land's boss rank
    [InlineData("Modbeast", 400f, false, false, "Ocean", 6, false)]         // no land: health ceiling, inclusive
    [InlineData("Modking", 9001f, false, true, null, 11, true)]             // boss by faction: boss ceilings
    [InlineData("Modbeast", 3001f, false, false, null, 16, false)]          // above every ceiling: Deep North
    public void For_TakesSettingThenNeverThenTableThenLandThenHealth(string prefab, float health, bool boss,
        bool faction, string biomes, int rank, bool isBoss)
    {
        var overrides = RankTable.ParseOverrides("Troll:5");
        var never = RankTable.Names("Troll, Boar");

        // A null biome string passes null, the case with no land at all; otherwise the comma split
        // keeps each name exactly as written, spaces and case included.
        var need = RankTable.For(prefab, overrides, never, health, boss, faction, biomes?.Split(','));

        Assert.Equal(rank, need.Rank);
        Assert.Equal(isBoss, need.Boss);
    }

    [Fact]
    public void For_WithoutSettings_UsesTable()
    {
        // With null overrides and a null never set, the table alone decides: FrozenKing is
        // expected at 17, the top rank, as a boss, despite zero health and no boss flag.
        var need = RankTable.For("FrozenKing", null, null, 0f, false, false, null);

        Assert.Equal(17, need.Rank);
        Assert.True(need.Boss);
    }

    [Fact]
    public void ParseOverrides_ReadsRanksBossMarksAndNever_SkipsMalformedParts()
    {
        // Only Troll, Bonemass and Serpent must survive. Boar has no rank, Deer's rank is not a
        // number, Wolf:18 and Neck:-1 carry out-of-range ranks and the last part has no name. Each
        // of these is expected to be dropped on its own, without spoiling the rest of the string.
        var map = RankTable.ParseOverrides("Troll:5, Bonemass:6!, Serpent:0, Boar, Deer:x, Wolf:18, Neck:-1, :3");

        // Keys are sorted ordinally before comparing, so the test does not rely on the map's own
        // order.
        Assert.Equal(new[] { "Bonemass", "Serpent", "Troll" }, map.Keys.OrderBy(k => k, StringComparer.Ordinal));
        Assert.Equal((5, false), (map["Troll"].Rank, map["Troll"].Boss));
        Assert.Equal((6, true), (map["Bonemass"].Rank, map["Bonemass"].Boss));
        // A rank of 0 turns into a never mark.
        Assert.True(map["Serpent"].Never);
        // A null string gives an empty map rather than an exception.
        Assert.Empty(RankTable.ParseOverrides(null));
    }

    [Fact]
    public void Names_TrimsAndSkipsEmptyParts()
    {
        Assert.Equal(new HashSet<string> { "Hive", "Serpent" }, RankTable.Names(" Hive, ,Serpent,"));
    }

    [Fact]
    public void Escape_Creature_MatchesSelfTest()
    {
        var t = Defaults();

        // The arguments read as tuning, rank, boss, health fraction and past escapes; at rank 0,
        // full health and no escapes the chance is just BaseEscape.
        double fresh = Odds.Escape(t, 0, false, 1.0, 0);
        double after = Odds.Escape(t, 0, false, 1.0, 1);
        double weak = Odds.Escape(t, 0, false, 0.05, 1);
        double gleipnir = Odds.Escape(t, 13, false, 0.05, 1);

        Assert.Equal(0.75, fresh, 9);
        // The exponent 1.6 is 1 plus EscapePenalty 0.6: after one escape the chance is 1 −
        // 0.25^1.6 ≈ 0.891.
        Assert.Equal(1 - Math.Pow(0.25, 1.6), after, 9);
        Assert.True(weak < fresh * 0.2, $"weak {weak}");
        // At health 0.05 the chance scales by 0.088, which is HealthFloor 0.04 plus 0.96 × 0.05.
        // That gives 0.75 × 0.088 = 0.066, and the 1.6 power after one escape lifts it to about
        // 0.104, still under 0.2 × 0.75 = 0.15.
        Assert.Equal(1 - Math.Pow(1 - 0.75 * 0.088, 1.6), weak, 9);
        Assert.True(gleipnir < 0.01, $"gleipnir {gleipnir}");
    }

    [Fact]
    public void Escape_ClampsRanksBelowOwnAndHealthAboveFull()
    {
        Assert.Equal(0.75, Odds.Escape(Defaults(), -3, false, 1.5, 0), 9);
    }

    [Fact]
    public void Escape_Boss_MatchesSelfTest()
    {
        var t = Defaults();

        double own = Odds.Escape(t, 0, true, 0.2, 0);
        double gleipnir = Odds.Escape(t, 15, true, 0.2, 0);
        double last = Odds.Escape(t, 15, true, 0, 0);

        // Boss health is measured against BossMaxHealth: 0.2 / 0.25 = 0.8. The factor is
        // BossHealthFloor 0.2 + 0.8 × 0.8 = 0.84, so the chance is 0.95 × 0.84 = 0.798.
        Assert.Equal(0.95 * (0.2 + 0.8 * 0.8), own, 9);
        Assert.True(own > 0.6);
        Assert.True(gleipnir > 0.25, $"gleipnir {gleipnir}");
        Assert.True(last >= t.BossMinEscape, $"last {last}");
        Assert.Equal(0.95, Odds.Escape(t, 0, true, 0.9, 0), 9);     // full chance above BossMaxHealth
    }

    [Fact]
    public void Escape_Boss_NeverBelowMinimum()
    {
        // Even rank 40 at zero health is expected to return exactly BossMinEscape 0.05.
        Assert.Equal(0.05, Odds.Escape(Defaults(), 40, true, 0, 0), 9);
    }

    [Fact]
    public void PerStruggle_OverNPulls_GivesP()
    {
        double one = Odds.PerStruggle(0.75, 4);

        // The per-pull chance p satisfies 1 − (1 − p)^4 = 0.75, about 0.293, so four pulls
        // together give back 0.75. With 0 pulls the chance comes back unchanged, and a chance
        // above 1 comes back as 1.
        Assert.Equal(0.75, 1 - Math.Pow(1 - one, 4), 9);
        Assert.Equal(0.75, Odds.PerStruggle(0.75, 0), 9);
        Assert.Equal(1.0, Odds.PerStruggle(1.2, 3));
    }

    /// <summary>
    /// 0.001 is the lowest chance rated Low, so anything below it is None; the other rows are
    /// samples inside each band.
    /// </summary>
    [Theory]
    [InlineData(0.0009, Danger.None)]
    [InlineData(0.001, Danger.Low)]
    [InlineData(0.15, Danger.Medium)]
    [InlineData(0.4, Danger.High)]
    [InlineData(0.7, Danger.VeryHigh)]
    public void Rate_PutsChanceInBands(double chance, Danger danger)
    {
        Assert.Equal(danger, Odds.Rate(chance));
    }

    [Fact]
    public void StruggleAt_KeepsPullsInOrderWithinTime()
    {
        const double time = 300;
        const int n = 10;
        // Ten pulls over a time of 300, each using the seeded jitter for its index, must fall
        // strictly inside 0 to 300 and strictly increase.
        var at = Enumerable.Range(0, n).Select(i => Odds.StruggleAt(time, n, i, Odds.Jitter(42, i))).ToList();

        Assert.True(at[0] > 0);
        Assert.All(at.Zip(at.Skip(1)), p => Assert.True(p.First < p.Second));
        Assert.True(at[n - 1] < time);
        // Out-of-range jitter is clamped: the last pull still comes before the end.
        Assert.Equal(297, Odds.StruggleAt(time, n, n - 1, 5), 9);
    }

    [Fact]
    public void Jitter_SameForSameSeedAndIndex_DiffersOtherwise()
    {
        double j = Odds.Jitter(12345, 3);

        Assert.Equal(j, Odds.Jitter(12345, 3));
        Assert.NotEqual(j, Odds.Jitter(12345, 4));
        Assert.NotEqual(j, Odds.Jitter(12346, 3));
        // Two hundred indices under a negative seed must all stay within −1 to 1 inclusive.
        Assert.All(Enumerable.Range(0, 200), i => Assert.InRange(Odds.Jitter(-7, i), -1, 1));
    }

    [Fact]
    public void Recipes_ParseAndUseThreeStations()
    {
        // There is one cost and one station entry per rank, 17 of each, and every comma-separated
        // part of a cost must parse into exactly one entry.
        Assert.Equal(17, RankRecipes.Cost.Length);
        Assert.Equal(17, RankRecipes.Station.Length);
        Assert.All(RankRecipes.Cost, c => Assert.Equal(c.Split(',').Length, RecipeText.Parse(c).Count));
        var stations = RankRecipes.Station.Select(RecipeText.Station).ToList();
        // Distinct keeps the order of first appearance, so across ranks the stations must first
        // show up as workbench, then forge, then blackforge.
        Assert.Equal(new[] { "piece_workbench", "forge", "blackforge" }, stations.Select(s => s.Key).Distinct());
        // Rank 1's station entry is expected to read as the workbench prefab paired with 2.
        Assert.Equal(new KeyValuePair<string, int>("piece_workbench", 2), stations[0]);
    }

    [Theory]
    [InlineData(1, 0)]      // red rope
    [InlineData(4, 2)]      // bronze
    [InlineData(6, 1)]      // chain
    [InlineData(17, 3)]     // Gleipnir
    [InlineData(99, 3)]     // clamped first
    public void LookOf_GivesLeashKindOfRank(int rank, int look)
    {
        Assert.Equal(look, RankRecipes.LookOf(rank));
    }

    /// <summary>
    /// 0 is raised to 1 and 18 lowered to 17, while 9 passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData(0, 1)]
    [InlineData(9, 9)]
    [InlineData(18, 17)]
    public void Clamp_KeepsRankIn1To17(int q, int rank)
    {
        Assert.Equal(rank, RankRecipes.Clamp(q));
    }
}
