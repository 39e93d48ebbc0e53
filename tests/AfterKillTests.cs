// After the kill and the bees guarding the body, and the rules they rest on.
using System;
using System.Linq;
using GameNetcodeStuff;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class AfterKillTests : IDisposable
{
    // A test's HideStyle, and the value the cfg gave it back when the test is over.
    string hideStyle;
    void Hide(string style) { hideStyle ??= Plugin.HideStyle.Value; Plugin.HideStyle.Value = style; }
    public void Dispose() { if (hideStyle != null) Plugin.HideStyle.Value = hideStyle; }

    // One hall for the bees, the spot at its west end.
    static readonly string[] Hall =
    {
        "##########################",
        "#........................#",
        "#........................#",
        "#........................#",
        "##########################",
    };

    // The victim hits him, he goes for her (state 2) and his touch stabs her to death.
    private static void Kill(ButlerEnemyAI butler, PlayerControllerB victim)
    {
        butler.HitEnemy(1, victim, false, 1);
        butler.targetPlayer = victim;
        butler.SwitchToBehaviourState(2);
        Assert.True(World.RunUntil(() => victim.isPlayerDead, 10f));
        Assert.True(World.RunUntil(() => World.Logged("Killed " + victim.playerUsername + " - tidying up."), 1f));
    }

    private static int At(string part) => World.Log.FindIndex(l => l.Contains(part));

    [Fact]
    public void AfterKill_SweepsTheMessThenCarriesBodyAndThingsToAFarRoomAndLocksIt()
    {
        var level = World.Start();
        Hide("Bracken");
        var butler = level.SpawnButler(level.Cell(4, 3));
        var alice = level.SpawnPlayer(level.Cell(10, 2), "Alice");
        alice.DamagePlayer(5);                              // an old stain in the corridor, 5 m off
        alice.transform.position = level.Cell(5, 2);         // then into the west room
        var torch = level.SpawnTool(level.Cell(5, 2), "Torch");
        alice.GrabItem(torch);
        alice.DropItem(torch);                              // her things lie by her
        Engine.Run(0.5f);
        Kill(butler, alice);

        Assert.True(World.RunUntil(() => World.Logged("Looking at the mess."), 10f));
        float start = Time.time;
        Assert.True(World.RunUntil(() => World.Logged("blood stain(s)."), 20f));
        Assert.InRange(Time.time - start, 12.9f, 13.1f);   // 3 s of looking, CleanSeconds clamped to 10
        var stains = StartOfRound.Instance.bloodObjectsContainer.Cast<Transform>().ToList();
        Assert.Single(stains, t => t.gameObject.activeSelf);
        Assert.True(stains.Single(t => t.gameObject.activeSelf).position.x > 9f);
        Assert.Contains(NetworkManager.Singleton.CustomMessagingManager.Sent, m => m.Name == "ProperButler.Clean" && m.ClientId == 1);

        var eastDoor = level.Doors[1];
        Assert.True(World.RunUntil(() => eastDoor.isLocked, 40f));
        Assert.True(alice.deadBody.transform.position.x > 14f);   // in the east room
        Assert.True(torch.transform.position.x > 14f);
        Assert.True(butler.transform.position.x < 13f);            // he left and locked it behind him
        Assert.True(At("Sweeping up the blood.") < At("Maintenance room found") && At("Maintenance room found") < At("Bracken style: carrying the body"));
        Assert.True(World.Logged("Taking 1 of their thing(s) along."));
        Assert.True(World.Logged("Stored 1 of their thing(s) in the room."));
        Assert.True(World.Logged("Body put away - locking the room."));
    }

    // Rooms style: a body in the one-door east room stays where it fell and the door is locked; one in the
    // small west room (its door leads nowhere but back) is a nook and is simply left.
    [Theory]
    [InlineData(17, "Cosy spot: one door")]
    [InlineData(4, "Cosy spot: a quiet nook")]
    public void AfterKill_RoomsStyleLeavesABodyThatLiesSomewhereSnug(int x, string note)
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(x, 3));
        var alice = level.SpawnPlayer(level.Cell(x + 1, 2), "Alice");
        Hide("Rooms");
        Engine.Run(0.5f);
        Kill(butler, alice);
        Vector3 fell = alice.deadBody.transform.position;
        Engine.Run(30f);
        Assert.True(World.Logged(note));
        Assert.False(World.Logged("Carrying the body"));
        Assert.True(Vector3.Distance(fell, alice.deadBody.transform.position) < 0.5f);
        Assert.Equal(x > 13, level.Doors[1].isLocked);
    }

    // The kill wipes the victim's points and mark (a bump after she is back scores afresh), unless
    // KeepScoreAfterKill keeps them.
    [Theory]
    [InlineData(false, "Alice +")]
    [InlineData(true, "Alice (bumped into him) - already marked.")]
    public void AfterKill_WipesTheVictimsSlateUnlessKeepScore(bool keep, string after)
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(4, 3));
        var alice = level.SpawnPlayer(level.Cell(5, 2), "Alice");
        Plugin.KeepScoreAfterKill.Value = keep;
        try
        {
            Engine.Run(0.5f);
            Kill(butler, alice);
            Assert.True(World.Logged("Alice is MARKED (hit him)."));
            Assert.Equal(keep, World.Logged("(testing) Alice keeps their points and mark."));
            alice.isPlayerDead = false;                     // back on her feet (as next round)
            butler.OnCollideWithPlayer(alice.GetComponent<Collider>());
            Assert.True(World.Logged(after));
        }
        finally { Plugin.KeepScoreAfterKill.Value = false; }
    }

    // He drops the job when attacked mid-sweep (the broom goes away, the blood stays) or when someone takes
    // the body he carries (it stays with them); either way no room is locked.
    [Theory]
    [InlineData("Sweeping up the blood.", "attacked")]
    [InlineData("Bracken style: carrying the body", "someone took the body")]
    [InlineData("Bracken style: carrying the body", "killed")]
    public void AfterKill_GivesUpWhenAttackedOrTheBodyIsTaken(string during, string why)
    {
        var level = World.Start();
        Hide("Bracken");
        var butler = level.SpawnButler(level.Cell(4, 3));
        var alice = level.SpawnPlayer(level.Cell(5, 2), "Alice");
        var bob = level.SpawnPlayer(level.Cell(2, 1), "Bob", 1, false);
        Engine.Run(0.5f);
        Kill(butler, alice);
        Assert.True(World.RunUntil(() => World.Logged(during), 30f));
        Engine.Run(1f);
        if (why == "attacked")
        {
            Assert.True(butler.creatureAnimator.GetBool("Sweeping"));
            butler.HitEnemy(1, bob, false, 1);
        }
        else if (why == "killed") butler.HitEnemy(100, bob, false, 1);
        else alice.deadBody.attachedTo = bob.transform;     // Bob picks the body up
        Engine.Run(0.5f);
        Assert.True(World.Logged("Stopped tidying (" + why + ")."));
        Engine.Run(5f);                                     // (Bob, marked, would be next after 7 s alone)
        Assert.False(World.Logged("Body put away"));
        Assert.False(level.Doors[1].isLocked);
        if (why == "attacked")
        {
            Assert.False(butler.creatureAnimator.GetBool("Sweeping"));
            Assert.Contains(StartOfRound.Instance.bloodObjectsContainer.Cast<Transform>(), t => t.gameObject.activeSelf);
        }
        else Assert.Equal(why == "killed" ? null : bob.transform, alice.deadBody.attachedTo);   // dead, he lets go
    }

    // The kill cancels the lock he was about to put on a room with a body in it, all of it: nothing of that
    // lock is left over for the next.
    [Fact]
    public void AfterKill_TheKillCancelsAPendingBodyLockWhole()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(4, 3));
        var alice = level.SpawnPlayer(level.Cell(5, 2), "Alice");
        var s = World.State(butler);
        Engine.Run(0.5f);
        s.ActionBody = s.ActionQuiet = true;
        s.ActionDoor = level.Doors[1];
        s.ActionAt = Time.time + 60f;
        s.ActionKind = 3;
        Kill(butler, alice);
        Assert.Equal(0, s.ActionKind);
        Assert.False(s.ActionBody || s.ActionQuiet);
    }

    // Rooms style: a body that fell 0.55 m inside the east door lies in the doorway, not in that room, and is
    // not fetched off anywhere.
    [Fact]
    public void AfterKill_RoomsStyleLeavesABodyInTheDoorwayWhereItFell()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(new Vector3(14.05f, 0f, 2.5f), "Alice");
        Hide("Rooms");
        Engine.Run(0.5f);
        Kill(butler, alice);
        Vector3 fell = alice.deadBody.transform.position;
        Engine.Run(30f);
        Assert.False(World.Logged("The body slipped out of the room"));
        Assert.True(Vector3.Distance(fell, alice.deadBody.transform.position) < 0.5f);
    }

    // Rooms style in an open hall: he carries the body into the small room off it and locks it.
    [Fact]
    public void AfterKill_RoomsStyleCarriesABodyFromAnOpenHallToANearbyRoom()
    {
        var level = World.Start(
            "####################",
            "#E.................#",
            "#..................#",
            "#..................#",
            "#..................#",
            "#..................#",
            "#..................#",
            "#..................#",
            "#########D##########",
            "#######.....########",
            "#######.....########",
            "#######.....########",
            "####################");
        var butler = level.SpawnButler(level.Cell(10, 3));
        var alice = level.SpawnPlayer(level.Cell(11, 4), "Alice");
        Hide("Rooms");
        Engine.Run(0.5f);
        Kill(butler, alice);
        Assert.True(World.RunUntil(() => level.Doors[0].isLocked, 60f));
        Assert.True(World.Logged("Carrying the body into a room."));
        Assert.True(alice.deadBody.transform.position.z > 9f);
        Assert.True(butler.transform.position.z < 8f);
    }

    // The swarm from a dead Butler stays on its spot while Alice keeps 8 m off (the game's bees would come
    // for her within 15 m), attacks once she comes within 5 m, follows her out to 9 m and gives up past 10 m,
    // then settles back on the spot.
    [Fact]
    public void Bees_GuardTheSpotAttackWithinGuardRadiusAndGiveUpPastChaseRadius()
    {
        var level = World.Start(Hall);
        var alice = level.SpawnPlayer(level.Cell(11, 2), "Alice");
        var bees = level.SpawnBees(level.Cell(3, 2));
        Vector3 spot = bees.transform.position;
        Engine.Run(3f);
        Assert.True(World.Logged("Bees out - guarding 5 m around the body, chasing up to 10 m."));
        Assert.False(World.Logged("Bees attack"));
        Assert.True(Vector3.Distance(bees.transform.position, spot) < 2.5f);

        World.Walk(alice, level.Cell(7, 2));
        Assert.True(World.RunUntil(() => World.Logged("Bees attack Alice."), 1f));
        World.Walk(alice, level.Cell(12, 2), 0.06f);
        Engine.Run(1f);
        Assert.False(World.Logged("Bees gave up"));
        Assert.True(Vector3.Distance(bees.transform.position, spot) > 4f);   // they came after her

        World.Walk(alice, level.Cell(20, 2));
        Assert.True(World.RunUntil(() => World.Logged("Bees gave up on Alice."), 1f));
        Assert.True(World.RunUntil(() => Vector3.Distance(bees.transform.position, spot) < 2.5f, 10f));
        Assert.Null(bees.targetPlayer);
    }

    // A player behind a wall is not seen from the spot; with BeeChaseRadius (5) below BeeGuardRadius (8)
    // the chase still reaches the guard radius.
    [Fact]
    public void Bees_IgnoreAPlayerBehindAWallAndChaseAtLeastToTheGuardRadius()
    {
        var level = World.Start(
            "##############",
            "#.....#......#",
            "#.....#......#",
            "#............#",
            "##############");
        var alice = level.SpawnPlayer(level.Cell(8, 1), "Alice");
        var bees = level.SpawnBees(level.Cell(3, 1));
        Plugin.BeeGuardRadius.Value = 8f;
        Plugin.BeeChaseRadius.Value = 5f;
        try
        {
            Engine.Run(2f);
            Assert.True(World.Logged("Bees out - guarding 8 m around the body, chasing up to 8 m."));
            Assert.False(World.Logged("Bees attack"));      // 5 m off, but behind the wall
            World.Walk(alice, level.Cell(6, 3));
            Assert.True(World.RunUntil(() => World.Logged("Bees attack Alice."), 1f));
            World.Walk(alice, level.Cell(10, 3));                 // 7.3 m: past 5, inside 8
            Engine.Run(0.5f);
            Assert.False(World.Logged("Bees gave up"));
            World.Walk(alice, level.Cell(12, 3));
            Assert.True(World.RunUntil(() => World.Logged("Bees gave up on Alice."), 1f));
        }
        finally
        {
            Plugin.BeeGuardRadius.Value = 5f;
            Plugin.BeeChaseRadius.Value = 10f;
        }
    }
}
