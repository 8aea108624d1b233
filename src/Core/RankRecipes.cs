using System;

namespace MonsterLeash.Core;

/// <summary>Default costs and stations of the 17 ranks, and how each rank looks.</summary>
public static class RankRecipes
{
    /// <summary>Default cost of each rank as "Item:amount, Item:amount"; index 0 is rank 1 (the craft).</summary>
    public static readonly string[] Cost =
    {
        "LeatherScraps:10, DeerHide:5, Resin:5",
        "HardAntler:1, LeatherScraps:10, NeckTail:4",
        "Bronze:2, GreydwarfEye:10, BoneFragments:10",
        "Bronze:5, TrollHide:3, BjornHide:1",
        "Bronze:8, TrollHide:5, TrophyTheElder:1",
        "Iron:5, Bloodbag:5, Entrails:10",
        "Iron:10, Chain:2, Ooze:10",
        "Silver:5, WolfPelt:5, WolfFang:5",
        "Silver:10, DragonTear:2, Crystal:5",
        "BlackMetal:5, LoxPelt:3, Needle:10",
        "BlackMetal:10, LoxPelt:5, YagluthDrop:1",
        "BlackMetal:10, Carapace:5, JuteRed:4",
        "BlackMetal:15, Carapace:10, QueenDrop:1",
        "FlametalNew:5, AskHide:5, CharredBone:10",
        "FlametalNew:10, MorgenSinew:3, TrophyFader:1",
        "FlametalNew:15, Gold:10, NornThread:5",
        "FlametalNew:20, Gold:20, NornThread:10"
    };

    /// <summary>Default station of each rank as "prefab:level"; index 0 is rank 1.</summary>
    public static readonly string[] Station =
    {
        "piece_workbench:2", "piece_workbench:3",
        "forge:1", "forge:2", "forge:2", "forge:3", "forge:4", "forge:5", "forge:5", "forge:6", "forge:7",
        "blackforge:1", "blackforge:2", "blackforge:2", "blackforge:3", "blackforge:3", "blackforge:3"
    };

    // Values of AnimalLeash.Gameplay.LeashKind.
    private const int Red = 0;
    private const int Chain = 1;
    private const int Bronze = 2;
    private const int GleipnirLook = 3;

    /// <summary>Puts a quality into the ranks 1..17.</summary>
    public static int Clamp(int q) => Math.Clamp(q, 1, 17);

    /// <summary>The look of a rank as a LeashKind number: red rope, bronze, chain, and Gleipnir at 17.</summary>
    public static int LookOf(int rank)
    {
        int r = Clamp(rank);
        if (r <= 2) return Red;
        if (r <= 5) return Bronze;
        if (r <= 16) return Chain;
        return GleipnirLook;
    }
}
