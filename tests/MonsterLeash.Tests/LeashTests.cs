/*
 * Drives the monster leash through the player's calls and both plug-ins' RPC handlers. A leash of
 * the right rank goes on a wild creature, which then struggles on a schedule and is either subdued
 * or breaks free. Taking the leash off, an unanswered or refused request, and death each return
 * the same rank. `SelfTest.ForcePull` stands in for the random roll of each pull, and `Pulls`
 * counts how often it was asked. Ownership tests fake other peers by id so the creature's owner
 * decides the outcome.
 */
using System.Linq;
using AnimalLeash.Gameplay;
using MonsterLeash.Dev;
using MonsterLeash.Gameplay;
using UnityEngine;
using Xunit;

namespace MonsterLeash.Tests;

/// <summary>Putting the monster leash on, the struggle, taking it off, refunds and hand-over,
/// through both plug-ins and the player's own calls.</summary>
public class LeashTests : HostTest
{
    /// <summary>
    /// Uses a fresh leash of the rank on the creature and fails unless the player now leads it,
    /// adding the last HUD message to the failure text.
    /// </summary>
    private static Leash Led(Character c, int rank)
    {
        Use(c, Give(Item.Prefab, rank));
        var leash = Leash.Of(c.gameObject);
        Assert.True(leash != null && leash.LedBy(Me.GetPlayerID()), "not led: " + LastMessage);
        return leash;
    }

    /// <summary>
    /// Shared by every test in the class, and reset by `CountPulls` before each use.
    /// </summary>
    private static int Pulls;

    private static void CountPulls(bool free)
    {
        Pulls = 0;
        // Each pull is counted, and `free` decides whether that pull breaks the creature loose.
        SelfTest.ForcePull = (w, roll) => { Pulls++; return free; };
    }

    [Fact]
    public void ALeashBelowATrollsRankIsRefusedAndOneOfItsRankGoesOn()
    {
        var troll = Spawn("Troll");
        // Marked to despawn by day so the test can check that leashing clears it.
        troll.GetComponent<MonsterAI>().SetDespawnInDay(true);
        Use(troll, Give(Item.Prefab, 3));
        // Rank 3 is one below a troll's rank, so the leash is refused and stays in the pack.
        Assert.Equal("Your leash is too weak for Troll: it needs rank 4", LastMessage);
        Assert.Equal(1, Leashes(3));
        Assert.False(Leash.Of(troll.gameObject).Wearing);

        // Rank 4 holds the troll: it becomes wild with rank 4 without being tamed, wears a Bronze
        // leash, and the item is used up.
        var leash = Led(troll, 4);
        var wild = troll.GetComponent<Wild>();
        Assert.True(wild.IsWild && wild.Rank == 4 && !troll.IsTamed());
        Assert.Equal(LeashKind.Bronze, leash.Kind);
        Assert.Equal(0, Leashes(4));
        Assert.False(troll.GetComponent<MonsterAI>().DespawnInDay());
    }

    [Fact]
    public void NoLeashHoldsANeverCreatureNorABossAtFullHealthNorAWildOneOnAnAnimalLeash()
    {
        var bear = Spawn("Bjorn");
        // An animal leash cannot hold a wild creature and is not used up.
        Use(bear, Give("AL_Red"));
        Assert.Equal("Only a monster leash holds a wild creature (Bear)", LastMessage);
        Assert.Single(Me.GetInventory().GetAllItems());

        var serpent = Spawn("Serpent", 3f);
        // Even rank 17 adds no leash to a serpent.
        Use(serpent, Give(Item.Prefab, 17));
        Assert.Null(Leash.Of(serpent.gameObject));
        // Setting the bear's rank to 0 means no leash holds it.
        Set("2 - Creatures", "Ranks", "Bjorn:0");
        Use(bear, Me.GetInventory().GetAllItems().First(Item.Is));
        Assert.Equal("No leash holds Bear", LastMessage);
        Assert.False(Leash.Of(bear.gameObject).Wearing);

        var eikthyr = Spawn("Eikthyr", -3f);
        Use(eikthyr, Me.GetInventory().GetAllItems().First(Item.Is));
        Assert.Equal("Weaken Eikthyr first: below 25 % health", LastMessage);
        // At 20 % health the boss is below the 25 % limit, so the same leash now holds it.
        eikthyr.SetHealth(eikthyr.GetMaxHealth() * 0.2f);
        Use(eikthyr, Me.GetInventory().GetAllItems().First(Item.Is));
        Assert.True(Leash.Of(eikthyr.gameObject).LedBy(Me.GetPlayerID()));
    }

    [Fact]
    public void TheLedTrollPullsOnScheduleIsSubduedAfterItsTimeThenPullsNoMore()
    {
        // Four pulls within 20 seconds: after 10 seconds some have happened, after 21 all four
        // have and the troll is subdued, and 30 seconds later there are still only four.
        Set("1 - Breaking free", "StruggleSeconds", "20");
        Set("1 - Breaking free", "Struggles", "4");
        CountPulls(false);
        var troll = Spawn("Troll");
        var leash = Led(troll, 4);
        var wild = troll.GetComponent<Wild>();
        // The countdown shows 0:19 or 0:20, depending on when the first frame ends.
        Assert.Matches("Fights the leash – 0:(19|20)</color> · danger: ", troll.GetHoverText());
        Frames.Run(10f);
        Assert.InRange(Pulls, 1, 3);
        Assert.Equal("Troll pulls at the leash!", LastMessage);
        Frames.Run(11f);
        Assert.Equal(4, Pulls);
        Assert.True(wild.Subdued && leash.LedBy(Me.GetPlayerID()));
        Assert.Equal("Troll is subdued", LastMessage);
        Assert.Contains("Subdued (monster leash, rank 4)", troll.GetHoverText());
        Frames.Run(30f);
        Assert.Equal(4, Pulls);
    }

    [Fact]
    public void APullThatBreaksFreeDropsTheLeashCountsTheEscapeAndTurnsOnTheHolder()
    {
        // A single pull within 10 seconds that succeeds drops the rank 4 leash near the bear,
        // counts one escape, and turns the bear on the player.
        Set("1 - Breaking free", "StruggleSeconds", "10");
        Set("1 - Breaking free", "Struggles", "1");
        CountPulls(true);
        var bear = Spawn("Bjorn");
        var leash = Led(bear, 4);
        Frames.Run(10f);
        Assert.Equal(1, Pulls);
        Assert.False(leash.Wearing);
        Assert.Equal("Bear has broken free!", LastMessage);
        Assert.Equal(4, DropNear(bear).m_itemData.m_quality);
        Assert.Equal(1, bear.GetComponent<Wild>().Escapes);
        Assert.Same(Me, bear.GetComponent<MonsterAI>().m_targetCreature);
        Assert.True(bear.GetComponent<MonsterAI>().IsAggravated());
    }

    [Fact]
    public void HeldATrollIsNoEnemyAndTakenOffItGivesTheSameRankBackAndIsAnEnemyAgain()
    {
        var troll = Spawn("Troll");
        var wolf = Spawn("Wolf", 3f);
        // The tamed wolf shows whether other tames stop treating the held troll as an enemy.
        wolf.GetComponent<Tameable>().Tame();
        Assert.True(BaseAI.IsEnemy(troll, Me) && BaseAI.IsEnemy(wolf, troll));
        var leash = Led(troll, 4);
        Assert.False(BaseAI.IsEnemy(troll, Me) || BaseAI.IsEnemy(wolf, troll));

        // Interacting with the led troll takes the leash off and returns rank 4, never an animal
        // leash.
        Me.Interact(troll.gameObject, false, false);
        Assert.False(leash.Wearing);
        Assert.Equal(1, Leashes(4));
        Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name.StartsWith("AL_"));
        // After 4 seconds the wild mark is gone and both enmities are back.
        Frames.Run(4f);
        Assert.False(troll.GetComponent<Wild>().IsWild);
        Assert.True(BaseAI.IsEnemy(troll, Me) && BaseAI.IsEnemy(wolf, troll));
    }

    [Fact]
    public void ARequestTheOwnerRefusesOrNeverAnswersGivesTheRankedLeashBack()
    {
        var troll = Spawn("Troll");
        // A foreign owner means the request waits for that owner's answer, and the leash leaves
        // the pack meanwhile.
        troll.m_nview.GetZDO().SetOwner(4711);
        Use(troll, Give(Item.Prefab, 4));
        var leash = Leash.Of(troll.gameObject);
        Assert.Equal(0, Leashes(4));
        var pending = Leash.Waiting.Single();
        leash.RPC_Answer(4711, pending.Id, (int)pending.Op, false);
        Assert.Equal(1, Leashes(4));

        Use(troll, Me.GetInventory().GetAllItems().First(Item.Is));
        Assert.Equal(0, Leashes(4));
        // Waiting longer than `AnswerSeconds` without an answer also returns the rank 4 leash, not
        // a Bronze animal leash.
        Frames.Run(Leash.AnswerSeconds + 1f);
        Assert.Equal(1, Leashes(4));
        Assert.DoesNotContain(Me.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "AL_Bronze");
    }

    [Fact]
    public void ALeashedCreatureThatDiesDropsItsRankedLeash()
    {
        var troll = Spawn("Troll");
        Led(troll, 5);
        troll.SetHealth(0f);
        Frames.Run(1f);
        Assert.False(troll);
        var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
        // Death leaves exactly one drop, the rank 5 leash.
        Assert.Equal(5, Assert.Single(drops).m_itemData.m_quality);
    }

    [Fact]
    public void ACubThatGrowsUpKeepsLeashRankAndWildMark()
    {
        // Pulls never break free, so the cub stays led while it grows.
        SelfTest.ForcePull = (w, roll) => false;
        var cub = Spawn("Bjorn_cub");
        Led(cub, 3);
        // A grow time of 0 turns the cub into a Bjorn within the next second; the adult must keep
        // the holder, the wild mark and rank 3.
        cub.GetComponent<Growup>().m_growTime = 0f;
        Frames.Run(1f);
        var bear = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "Bjorn");
        Assert.True(Leash.Of(bear.gameObject).LedBy(Me.GetPlayerID()));
        var wild = bear.GetComponent<Wild>();
        Assert.True(wild.IsWild && wild.Rank == 3);
    }

    [Fact]
    public void WithALeashInThePackTheHoverTextHints()
    {
        var troll = Spawn("Troll");
        // With only rank 3 in the pack, the hints name the rank needed, a creature no leash holds,
        // and a boss's health limit.
        Give(Item.Prefab, 3);
        Frames.Run(1f);
        Assert.Contains("Needs a monster leash of rank 4", troll.GetHoverText());
        Assert.Contains("No leash holds it", Spawn("Serpent", 3f).GetHoverText());
        Assert.Contains("Weaken it first: below 25 % health (now 100 %)", Spawn("Eikthyr", -3f).GetHoverText());

        Give(Item.Prefab, 4);
        Frames.Run(1f);
        Assert.Contains("Your monster leash (rank 4) holds it</color> · danger: <color=#e06060>very high", troll.GetHoverText());
        // Two recorded escapes add the warning, and turning off HoverHints empties the text.
        troll.m_nview.GetZDO().Set(Gameplay.Keys.Escapes, 2);
        Assert.Contains("Broke free 2× – weaken it more", troll.GetHoverText());
        Set("4 - Client", "HoverHints", "false");
        Assert.Empty(troll.GetHoverText());
    }

    [Fact]
    public void ACreatureLoadedWithALeashStateGetsItsLeashBack()
    {
        // Builds saved data for a led wild rank 4 troll; creating the object from it must restore
        // the leash.
        var zdo = new ZDO("Troll".GetStableHashCode());
        zdo.Set(AnimalLeash.Gameplay.Keys.State, (int)LeashState.Led);
        zdo.Set(AnimalLeash.Gameplay.Keys.Holder, Me.GetPlayerID());
        zdo.Set(Gameplay.Keys.Wild, true);
        zdo.Set(Gameplay.Keys.Rank, 4);
        var troll = ZNetScene.instance.CreateObject(zdo, Me.transform.position + Vector3.forward * 3f, Quaternion.identity);
        Assert.True(Leash.Of(troll).LedBy(Me.GetPlayerID()));
        Assert.True(troll.GetComponent<Wild>().IsWild);
    }

    [Fact]
    public void TheOwnerDecidesTwoPlayersRequestsEachByItsOwnRank()
    {
        // A 600-second struggle makes `Left > 590` hold right after the leash goes on.
        Set("1 - Breaking free", "StruggleSeconds", "600");
        var troll = Spawn("Troll");
        Assert.Null(Leash.Of(troll.gameObject));
        // The troll has no leash until peer 4711001 attaches one.
        Hooks.RPC_Attach(4711001, troll.m_nview.GetZDO().m_uid);
        var leash = Leash.Of(troll.gameObject);
        var wild = troll.GetComponent<Wild>();
        // Two peers announce ranks 3 and 17. The owner refuses player 9100001's rank 3 request,
        // since a troll needs 4, and accepts rank 17 for player 9100002, which also sets Kept.
        wild.RPC_PutOn(4711001, 3, true);
        wild.RPC_PutOn(4711002, 17, true);
        leash.RPC_Request(4711001, Request(9100001, 3));
        Assert.False(leash.Wearing || wild.IsWild);
        leash.RPC_Request(4711002, Request(9100002, 17));
        Assert.True(leash.LedBy(9100002) && wild.IsWild && wild.Rank == 17 && wild.Left > 590f);
        Assert.True(troll.m_nview.GetZDO().GetBool(Gameplay.Keys.Kept));

        var bear = Spawn("Bjorn", 3f);
        // The bear got no `RPC_PutOn` first, and its rank 4 request is refused without setting
        // Kept.
        Leash.Of(bear.gameObject).RPC_Request(4711001, Request(9100001, 4));
        Assert.False(Leash.Of(bear.gameObject).Wearing || bear.GetComponent<Wild>().IsWild);
        Assert.False(bear.m_nview.GetZDO().GetBool(Gameplay.Keys.Kept));
    }

    private static ZPackage Request(long player, int rank)
    {
        // Writes a PutOn request in the order the handler reads it, with the rank's look for the
        // leash, and rewinds it to position 0 so reading starts at the op.
        var pkg = new ZPackage();
        pkg.Write((int)LeashOp.PutOn); pkg.Write(player); pkg.Write("Player " + player);
        pkg.Write(Vector3.zero); pkg.Write(ZDOID.None);
        pkg.Write(Core.RankRecipes.LookOf(rank)); pkg.Write(Vector3.up); pkg.Write(777); pkg.Write(false);
        pkg.SetPos(0);
        return pkg;
    }

    [Fact]
    public void AHeldFlyingBossCannotTakeOff()
    {
        var moder = Spawn("Dragon");
        // At 10 % health and on the ground, the dragon can be led with rank 9; afterwards
        // `TakeOff` must leave it grounded.
        moder.SetHealth(moder.GetMaxHealth() * 0.1f);
        moder.Land();
        Led(moder, 9);
        moder.TakeOff();
        Assert.False(moder.IsFlying());
    }
}
