using System;

namespace MonsterLeash.Core;

/// <summary>The settings of breaking free, copied from the config.</summary>
public class OddsTuning
{
    /// <summary>Chance to break free on the creature's own rank at full health.</summary>
    public double BaseEscape;
    /// <summary>Multiplies the chance for each rank above the creature's own.</summary>
    public double RankFactor;
    /// <summary>Bosses: chance on their own rank at <see cref="BossMaxHealth"/>.</summary>
    public double BossBaseEscape;
    /// <summary>Bosses: multiplies the chance for each rank above their own.</summary>
    public double BossRankFactor;
    /// <summary>Bosses: share of health at and above which their chance is full.</summary>
    public double BossMaxHealth;
    /// <summary>Bosses never break free less often than this.</summary>
    public double BossMinEscape;
    /// <summary>Share of the chance left at the last breath.</summary>
    public double HealthFloor;
    /// <summary>Bosses: share of the chance left at the last breath.</summary>
    public double BossHealthFloor;
    /// <summary>Each earlier escape counts as pulling this much more often.</summary>
    public double EscapePenalty;
    /// <summary>How many times a creature pulls during its struggle.</summary>
    public int Struggles;
}

/// <summary>How likely a creature is to break free, in words (texts ml_danger_0..4).</summary>
public enum Danger
{
    /// <summary>Practically no chance.</summary>
    None,
    /// <summary>Under 15 %.</summary>
    Low,
    /// <summary>Under 40 %.</summary>
    Medium,
    /// <summary>Under 70 %.</summary>
    High,
    /// <summary>70 % and more.</summary>
    VeryHigh
}

/// <summary>What came of a pull at the leash.</summary>
public enum PullOutcome
{
    /// <summary>It pulled and the leash held.</summary>
    Pulled,
    /// <summary>It broke free.</summary>
    BrokeFree,
    /// <summary>Its time is up; it no longer fights.</summary>
    Subdued
}

/// <summary>The chances of breaking free and when the pulls come.</summary>
public static class Odds
{
    /// <summary>
    /// The chance to break free over the whole struggle, for a leash <paramref name="over"/> ranks
    /// above the creature's own, at <paramref name="health"/> (0..1) after <paramref name="escapes"/> escapes.
    /// </summary>
    public static double Escape(OddsTuning t, int over, bool boss, double health, int escapes)
    {
        over = Math.Max(0, over);
        health = Math.Clamp(health, 0, 1);
        double p;
        if (boss)
        {
            // Full chance at BossMaxHealth and above.
            double share = Math.Clamp(health / t.BossMaxHealth, 0, 1);
            p = t.BossBaseEscape * Math.Pow(t.BossRankFactor, over)
                * (t.BossHealthFloor + (1 - t.BossHealthFloor) * share);
        }
        else
        {
            p = t.BaseEscape * Math.Pow(t.RankFactor, over) * (t.HealthFloor + (1 - t.HealthFloor) * health);
        }
        // Each earlier escape: as if it pulled EscapePenalty times more often.
        p = 1 - Math.Pow(1 - p, 1 + t.EscapePenalty * escapes);
        if (boss) p = Math.Max(p, t.BossMinEscape);
        return Math.Clamp(p, 0, 1);
    }

    /// <summary>The chance of one pull, so that <paramref name="n"/> pulls together give <paramref name="p"/>.</summary>
    public static double PerStruggle(double p, int n)
    {
        if (p >= 1) return 1;
        return 1 - Math.Pow(1 - p, 1.0 / Math.Max(1, n));
    }

    /// <summary>The chance in words.</summary>
    public static Danger Rate(double chance)
    {
        if (chance < 0.001) return Danger.None;
        if (chance < 0.15) return Danger.Low;
        if (chance < 0.4) return Danger.Medium;
        if (chance < 0.7) return Danger.High;
        return Danger.VeryHigh;
    }

    /// <summary>
    /// When pull <paramref name="index"/> (from 0) of <paramref name="n"/> comes: each has its own slot of the
    /// time and is moved within it by <paramref name="jitter"/> (-1..1), so the pulls stay in order.
    /// </summary>
    public static double StruggleAt(double time, int n, int index, double jitter)
    {
        return (index + 0.5 + 0.4 * Math.Clamp(jitter, -1, 1)) * time / n;
    }

    /// <summary>A number in -1..1, always the same for the same seed and index (splitmix64).</summary>
    public static double Jitter(long seed, int index)
    {
        ulong h = Mix(Mix((ulong)seed) + (ulong)index);
        // The top 53 bits as a fraction 0..1, moved to -1..1.
        return (h >> 11) * (1.0 / (1UL << 53)) * 2 - 1;
    }

    private static ulong Mix(ulong z)
    {
        z += 0x9E3779B97F4A7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
