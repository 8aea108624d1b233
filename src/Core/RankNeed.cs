namespace MonsterLeash.Core;

/// <summary>The leash rank a creature needs, and whether boss rules apply to it.</summary>
public readonly struct RankNeed
{
    /// <summary>The lowest leash rank that holds the creature (1..17); 0 means never.</summary>
    public int Rank { get; }

    /// <summary>True when boss rules apply (weaken it first, boss odds).</summary>
    public bool Boss { get; }

    /// <summary>True when no leash holds the creature (rank 0).</summary>
    public bool Never => Rank == 0;

    /// <summary>Makes a need of the given rank, with or without boss rules.</summary>
    public RankNeed(int rank, bool boss)
    {
        Rank = rank;
        Boss = boss;
    }
}
