// Naughtiness and the maintenance room: what scores, what is forgiven, and his remarks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class NaughtinessTests
{
    // The House's east room with a small dead-end closet beyond a door at x = 21.
    static readonly string[] Closet =
    {
        "##########################",
        "#E.....#########.....#...#",
        "#......D.......D.....D...#",
        "#......D.......D.....#...#",
        "#......#########.....#####",
        "##########################",
    };

    // The lines he said, as the host sent them to the client.
    static List<Plugin.Line> Said() => NetworkManager.Singleton.CustomMessagingManager.Sent
        .Where(m => m.Name == "ProperButler.Say").Select(m => (Plugin.Line)BitConverter.ToInt32(m.Data, 8)).ToList();


    [Fact]
    public void Maintenance_PlayerSeenInHisRoomAfterABodyIsHiddenThereIsMarked()
    {
        var level = World.Start(Closet);
        var butler = level.SpawnButler(level.Cell(19, 3));
        var alice = level.SpawnPlayer(level.Cell(17, 2), "Alice");
        string was = Plugin.HideStyle.Value;
        Plugin.HideStyle.Value = "Bracken";
        try
        {
            Engine.Run(1f);
            // Alice hits him, is stalked and killed alone; he takes her far (Bracken style) to the closet.
            butler.HitEnemy(1, alice, false, 1);
            Assert.True(World.RunUntil(() => World.Logged("Maintenance room found"), 60f));
            Assert.True(alice.isPlayerDead);
            // Bob waits in the closet when he carries the body in.
            level.SpawnPlayer(level.Cell(23, 1), "Bob", 1, false);
            Assert.True(World.RunUntil(() => World.Logged("Bob is MARKED (saw the maintenance room)."), 20f));
            Assert.True(World.Logged("Bob +15 (in the maintenance room) -> 15/15"));
            Assert.Contains(Plugin.Line.WarnedMaintYoureAlsoObserved, Said());
            Engine.Run(5f);  // while he puts the body down and locks up: no second score
            Assert.Equal(1, World.Count("(in the maintenance room)"));
        }
        finally { Plugin.HideStyle.Value = was; }
    }

    // With 0 points he still remarks on it, and marks nobody.
    [Theory]
    [InlineData(10)]
    [InlineData(0)]
    public void Maintenance_SeenAgainOnlyAfter20SecondsThenMarked(int points)
    {
        var level = World.Start(Closet);
        var door = level.Doors.First(d => d.transform.position.x > 20f);
        var inside = level.Cell(23, 1);
        // The room set the way DoAfterKill and BugAfterStep set it (private: by reflection); no body
        // there, so the plain remark.
        int side = Vector3.Dot(inside - door.transform.position, door.transform.forward) > 0f ? 1 : -1;
        typeof(Plugin).GetField("SharedMaintDoor", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, door);
        typeof(Plugin).GetField("SharedMaintSide", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, side);
        int was = Plugin.MaintenancePoints.Value;
        try
        {
            Plugin.MaintenancePoints.Value = points;
            var butler = level.SpawnButler(level.Cell(23, 3));
            level.SpawnPlayer(inside, "Bob");
            Assert.True(World.RunUntil(() => World.Logged($"Bob +{points} (in the maintenance room) -> {points}/15"), 2f));
            Assert.Contains(Plugin.Line.WarnedMaint, Said());
            float first = Time.time;
            // A warning: a full spike of the buzz, not a chat's murmur.
            var spike = butler.transform.Find("ProperButlerBuzzSpike").GetComponent<AudioSource>();
            float loudest = 0f;
            for (int i = 0; i < 100 && spike.isPlaying; i++) { Engine.Step(); loudest = Mathf.Max(loudest, spike.volume); }
            Assert.True(loudest > 0.99f, "loudest " + loudest);
            // Seen all along, he scores again only after 20 s, and that marks.
            Assert.True(World.RunUntil(() => World.Count("(in the maintenance room)") == 2, 25f));
            Assert.InRange(Time.time - first, 20f, 21f);
            Assert.True(World.Logged($"-> {2 * points}/15"));
            Assert.Equal(points > 0, World.Logged("Bob is MARKED (saw the maintenance room)."));
            Assert.Equal(2, Said().Count(l => l == Plugin.Line.WarnedMaint));
        }
        finally { Plugin.MaintenancePoints.Value = was; }
    }

    [Fact]
    public void Naughtiness_BumpScoresWithoutAStabAndSprintingPastScores()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 3));
        var alice = level.SpawnPlayer(level.Cell(16, 2), "Alice");
        Engine.Run(1f);
        var touch = alice.GetComponent<Collider>();
        butler.OnCollideWithPlayer(touch);
        butler.OnCollideWithPlayer(touch);
        Assert.True(World.Logged("Alice +1 (bumped into him) -> 1/15"));
        Assert.True(World.Logged("Someone bumped into him - no stab."));
        Assert.Equal(1, World.Count("(bumped into him)"));  // 5 s between bumps
        Assert.Equal(100, alice.health);
        Assert.Contains(Plugin.Line.Bump, Said());
        Engine.Run(3f);
        // Across the room at 7.5 m/s, close past him.
        alice.transform.position = level.Cell(14, 1);
        Engine.Run(0.5f);
        World.Walk(alice, level.Cell(20, 1), 0.15f);
        Assert.True(World.Logged("Alice +1 (sprinting past him) -> 2/15"));
        Assert.Contains(Plugin.Line.Sprint, Said());
    }

    [Fact]
    public void Naughtiness_LootKeptPastTheGraceAndAToolLeftLyingScore()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 3));
        var alice = level.SpawnPlayer(level.Cell(16, 2), "Alice");
        var vase = level.SpawnScrap(level.Cell(16, 2), "Vase");
        var clock = level.SpawnScrap(level.Cell(16, 2), "Clock");
        var wrench = level.SpawnTool(level.Cell(16, 2), "Wrench");
        Engine.Run(1f);
        // Taken under his eyes and put down in time: no harm done.
        alice.GrabItem(vase);
        Engine.Run(0.5f);
        Assert.True(World.Logged("Alice took Vase - 5 s to put it back."));
        Assert.Contains(Plugin.Line.Loot, Said());
        alice.DropItem(vase);
        Engine.Run(6f);
        Assert.True(World.Logged("Alice put the Vase down - no harm done."));
        Assert.False(World.Logged("(kept Vase)"));
        // Kept past the grace: LootPoints.
        alice.GrabItem(clock);
        Assert.True(World.RunUntil(() => World.Logged("Alice +5 (kept Clock) -> 5/15"), 6f));
        Assert.Contains(Plugin.Line.LootKept, Said());
        // A tool dropped where he sees it and left there past LitterSeconds.
        alice.GrabItem(wrench);
        Engine.Run(0.5f);
        alice.DropItem(wrench);
        Engine.Run(0.5f);
        Assert.True(World.Logged("Alice dropped Wrench - it had better not stay there."));
        Engine.Run(9f);
        Assert.False(World.Logged("(left Wrench on the floor)"));
        Assert.True(World.RunUntil(() => World.Logged("Alice +1 (left Wrench on the floor) -> 6/15"), 2f));
        Assert.Contains(Plugin.Line.Litter, Said());
    }

    [Fact]
    public void Naughtiness_DoorLeftOpenAndALockPickedInHisHearingScore()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(level.Cell(14, 2), "Alice");
        var door = level.Doors.First(d => d.transform.position.x > 10f);
        Engine.Run(1f);
        // Opened and shut again within DoorSeconds: forgiven.
        door.OpenOrCloseDoor(alice);
        Assert.True(World.Logged("Alice opened a door - it had better be closed again."));
        Engine.Run(1f);
        door.OpenOrCloseDoor(alice);
        Engine.Run(4f);
        Assert.False(World.Logged("(left a door open)"));
        // Left open past DoorSeconds.
        door.OpenOrCloseDoor(alice);
        Assert.True(World.RunUntil(() => World.Logged("Alice +1 (left a door open) -> 1/15"), 4f));
        Assert.Contains(Plugin.Line.Door, Said());
        // Bob picks the west door out of his sight: heard within HearingRange, not past it.
        var west = level.Doors.First(d => d.transform.position.x < 10f);
        var bob = level.SpawnPlayer(level.Cell(5, 2), "Bob", 1, false);
        var pick = level.SpawnLockPicker(bob.transform.position);
        bob.GrabItem(pick);
        Engine.Run(3f);  // past the Door line, so the next one is said
        Assert.InRange(Vector3.Distance(butler.transform.position, west.transform.position), 3f, 15f);
        float range = Plugin.HearingRange.Value;
        try
        {
            Plugin.HearingRange.Value = 3f;
            west.LockDoor();
            pick.PlaceOnDoor(west, true);
            pick.FinishPickingLock();
            Assert.False(west.isLocked);
            Assert.False(World.Logged("(picked a lock)"));
            Plugin.HearingRange.Value = range;
            west.LockDoor();
            pick.PlaceOnDoor(west, true);
            pick.FinishPickingLock();
            Assert.True(World.Logged("Bob +10 (picked a lock) -> 10/15"));
        }
        finally { Plugin.HearingRange.Value = range; }
        Assert.Contains(Plugin.Line.Lockpick, Said());
    }

    [Fact]
    public void Naughtiness_HittingHimMarksAndReachingTheLimitMarks()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 3));
        var alice = level.SpawnPlayer(level.Cell(16, 2), "Alice");
        var bob = level.SpawnPlayer(level.Cell(16, 4), "Bob", 1, false);
        Engine.Run(1f);
        butler.HitEnemy(1, bob, false, 1);
        Assert.True(World.Logged("Bob is MARKED (hit him)."));
        Assert.Equal(new[] { Plugin.Line.Marked, Plugin.Line.Hit }, Said().TakeLast(2));
        int limit = Plugin.NaughtyLimit.Value;
        try
        {
            // One point from the limit: the bump marks, and he says Marked instead of Bump.
            Plugin.NaughtyLimit.Value = 1;
            butler.OnCollideWithPlayer(alice.GetComponent<Collider>());
            Assert.True(World.Logged("Alice +1 (bumped into him) -> 1/1"));
            Assert.True(World.Logged("Alice is MARKED (reached the limit)."));
            Assert.Equal(Plugin.Line.Marked, Said().Last());
            // Once marked, later offences only note it.
            Engine.Run(6f);
            butler.OnCollideWithPlayer(alice.GetComponent<Collider>());
            Assert.True(World.Logged("Alice (bumped into him) - already marked."));
        }
        finally { Plugin.NaughtyLimit.Value = limit; }
    }
}
