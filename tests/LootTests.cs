// Putting loot back, and bugs and dead monsters, each started the way the game starts it.
using System.Collections.Generic;
using System.Reflection;
using ProperButler;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds a fresh level with World.Start, places the butler, props and players on grid
/// cells, advances simulated time, and then checks log lines, positions, health or door state.
/// </summary>
public class LootTests
{
    [Fact]
    public void Loot_MovedScrapHeSeesIsCarriedBackWithThePileNearIt()
    {
        var level = World.Start();
        level.SpawnButler(level.Cell(19, 2));
        var vase = level.SpawnScrap(level.Cell(20, 1), "Vase");
        var cup = level.SpawnScrap(level.Cell(20, 4), "Cup");
        var bob = level.SpawnPlayer(level.Cell(2, 3), "Bob");
        Engine.Run(3f);
        // Home positions are read after three seconds of running and before Bob touches anything;
        // the final checks allow up to 0.1 units of drift from them.
        Vector3 vaseHome = vase.transform.position, cupHome = cup.transform.position;
        Move(bob, vase, level.Cell(15, 1));
        Move(bob, cup, level.Cell(15, 2));
        // RunUntil returns false if the Cup's log line has not appeared within 40 simulated
        // seconds, which fails the test.
        Assert.True(World.RunUntil(() => World.Logged("Put the Cup back"), 40f));
        // The two pieces were dropped on neighbouring cells (15,1) and (15,2), so they are
        // expected to be collected as a single pile of 2.
        Assert.True(World.Logged("Picked up a pile of 2 pieces"));
        Assert.True(Vector3.Distance(vase.transform.position, vaseHome) < 0.1f);
        Assert.True(Vector3.Distance(cup.transform.position, cupHome) < 0.1f);
    }

    [Fact]
    public void Loot_StashedPiecesToolsAndOldScrapAreLeftBe()
    {
        var level = World.Start();
        level.SpawnButler(level.Cell(19, 2));
        var vase = level.SpawnScrap(level.Cell(20, 1), "Vase");
        var cup = level.SpawnScrap(level.Cell(20, 4), "Cup");
        var mop = level.SpawnTool(level.Cell(18, 4), "Mop");
        var old = level.SpawnScrap(level.Cell(18, 1), "Old clock");
        // Flagging the clock as kept through rounds makes it the third kind of piece, with the mop
        // and the stashed cup, that must stay where it is dropped.
        old.scrapPersistedThroughRounds = true;
        var bob = level.SpawnPlayer(level.Cell(4, 4), "Bob");
        Engine.Run(3f);
        // Everything is moved; the cup is stashed (as in his lost and found).
        Move(bob, vase, level.Cell(15, 1));
        Move(bob, cup, level.Cell(15, 2));
        Move(bob, mop, level.Cell(16, 1));
        Move(bob, old, level.Cell(16, 2));
        // The cup joins the stash table only after it has been moved, so the vase is the only
        // piece left to put back.
        Stashed().Add(cup);
        var left = new[] { cup, mop, old };
        // ConvertAll keeps the order of left, so lying[i] is the drop position of left[i].
        var lying = System.Array.ConvertAll(left, it => it.transform.position);
        Assert.True(World.RunUntil(() => World.Logged("Put the Vase back"), 40f));
        // Ten more seconds after the vase is back leave time for any wrong pickup to happen before
        // the checks below.
        Engine.Run(10f);
        // The vase was moved alone, so any pile pickup logged here would have to include one of
        // the pieces that must be left be.
        Assert.False(World.Logged("Picked up a pile"));
        for (int i = 0; i < left.Length; i++)
            Assert.Equal(lying[i], left[i].transform.position);
    }

    [Fact]
    public void Bugs_HeHuntsSwatsAndSweepsTheBugAndTakesTheLootToTheLostAndFound()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(5, 4));
        var bug = level.SpawnBug(level.Cell(4, 2));
        var vase = level.SpawnScrap(level.Cell(3, 2), "Vase");
        level.SpawnPlayer(level.Cell(2, 4), "Bob");
        // Storing the vase is the last step of the chain, so 90 seconds bounds the hunt, the
        // fight, the sweep and the carry together.
        Assert.True(World.RunUntil(() => World.Logged("Stored 1 thing(s) in the lost and found."), 90f));
        Engine.Run(5f);
        Assert.True(World.Logged("A Hoarding Bug! Going for it."));
        Assert.True(World.Logged("Bitten by the bug (5 HP left)."));
        Assert.True(World.Logged("Swept away a dead bug."));
        // A destroyed Unity object converts to false, which is what this check relies on.
        Assert.False(bug);                                   // despawned
        // At least one bite landed, so his HP is below the configured full health.
        Assert.True(butler.enemyHP < Plugin.ButlerHealth.Value);
        // His maintenance room is the east room: the vase lies in it and its door is shut and locked.
        var east = level.Doors[1];
        Assert.True(vase.transform.position.x > east.transform.position.x);
        Assert.True(east.isLocked);
        Assert.True(World.Logged("Maintenance room found"));
    }

    // A bug he jabs while busy stalking Alice gets more than 25 m away: the fight is over, and his knife goes
    // away with it.
    [Fact]
    public void Bugs_TheKnifeGoesAwayWhenABugFightEndsWithoutItsDeath()
    {
        var level = World.Start(
            "##################################",
            "#................................#",
            "#................................#",
            "#................................#",
            "##################################");
        var butler = level.SpawnButler(level.Cell(5, 2));
        var bug = level.SpawnBug(level.Cell(4, 1));
        // With 100 HP the bug survives the jabs, so this fight can end only by distance.
        bug.enemyHP = 100;
        Assert.True(World.RunUntil(() => World.Logged("The bug turns on him!"), 5f));
        var alice = level.SpawnPlayer(level.Cell(7, 2), "Alice");
        // A zero-force hit credited to Alice gives him a player to stalk while the bug fight is
        // still on.
        butler.HitEnemy(0, alice, false, 5);
        Assert.True(World.RunUntil(() => World.Logged("Stalking Alice."), 2f));
        Engine.Run(1.5f);
        // He still holds the knife while stalking Alice, so being busy with her alone does not end
        // the bug fight.
        Assert.True(World.State(butler).BugKnife);
        // Moving the bug to the far end of the strip ends the fight without killing it.
        bug.transform.position = level.Cell(32, 3);
        Engine.Run(1f);
        Assert.False(World.State(butler).BugKnife);
    }

    [Fact]
    public void Bugs_JabsAndBitesDoTheSetDamageAtTheSetGap()
    {
        var level = World.Start();
        // These shared plugin settings are saved here so the finally block can restore them for
        // the other tests.
        int jab = Plugin.BugSwatDamage.Value, bite = Plugin.ButlerBugBiteDamage.Value;
        float gap = Plugin.BugBiteSeconds.Value;
        try
        {
            Plugin.BugSwatDamage.Value = 10;
            Plugin.ButlerBugBiteDamage.Value = 3;
            Plugin.BugBiteSeconds.Value = 8f;
            var butler = level.SpawnButler(level.Cell(5, 4));
            var bug = level.SpawnBug(level.Cell(4, 2));
            bug.enemyHP = 100;                               // outlives the jabs
            // The first 3-point bite leaves him with 3 HP; the wait fails if it has not come
            // within 10 seconds.
            Assert.True(World.RunUntil(() => World.Logged("Bitten by the bug (3 HP left)."), 10f));
            Engine.Run(7f);
            // Seven seconds is less than the 8-second gap, so no second bite has landed yet and
            // his HP is still 3.
            Assert.Equal(3, butler.enemyHP);
            // Each jab takes exactly 10, so the bug's HP must be 100 minus whole jabs, for example
            // 70 after three.
            Assert.True(bug.enemyHP < 100 && bug.enemyHP % 10 == 0, "bug HP " + bug.enemyHP);
            // Within two more seconds the 8-second gap runs out, and the next 3-point bite takes
            // his last 3 HP.
            Assert.True(World.RunUntil(() => butler.isEnemyDead, 2f));
            Assert.True(World.Logged("The bugs got him!"));
        }
        finally
        {
            Plugin.BugSwatDamage.Value = jab;
            Plugin.ButlerBugBiteDamage.Value = bite;
            Plugin.BugBiteSeconds.Value = gap;
        }
    }

    [Fact]
    public void Bugs_ADeadMonsterIsSweptAwayADeadColleagueIsNot()
    {
        var level = World.Start();
        level.SpawnButler(level.Cell(17, 3));
        var colleague = level.SpawnButler(level.Cell(19, 1));
        var bug = level.SpawnBug(level.Cell(20, 4));
        var bob = level.SpawnPlayer(level.Cell(2, 3), "Bob");
        // Bob killed the bug (a shovel hit, not his broom); the colleague died too.
        bug.HitEnemy(3, bob, true, 1);
        colleague.KillEnemyOnOwnerClient();
        Assert.True(World.RunUntil(() => World.Logged("Tidied away a dead Hoarding bug."), 30f));
        Assert.False(bug);
        Engine.Run(10f);
        // Ten seconds later the dead colleague still exists and is still spawned on the network.
        Assert.True(colleague && colleague.NetworkObject.IsSpawned);
    }

    // Bob carries a piece to a spot and drops it there, then goes back to the west room.
    private static void Move(GameNetcodeStuff.PlayerControllerB bob, GrabbableObject it, Vector3 to)
    {
        // Each teleport is followed by one engine step before the grab or the drop that comes
        // next.
        bob.transform.position = it.transform.position;
        Engine.Step();
        bob.GrabItem(it);
        bob.transform.position = to;
        Engine.Step();
        bob.DropItem(it);
        // The fixed point (2.5, 0, 3.5) puts Bob back in the west room, away from the pieces he
        // moved.
        bob.transform.position = new Vector3(2.5f, 0f, 3.5f);
        Engine.Step();
    }

    // The plug-in's own table of stashed pieces (his lost and found, a body's room).
    private static HashSet<GrabbableObject> Stashed() => World.Table<HashSet<GrabbableObject>>("Stashed");
}
