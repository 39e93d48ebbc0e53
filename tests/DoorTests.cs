// Doors and trapping a marked player, with the navigation they rest on.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class DoorTests
{
    // Two single leaves side by side in one wall, a room on each side; the exit is in the south one.
    static readonly string[] DoubleDoor =
    {
        "##########",
        "#........#",
        "#........#",
        "###D#D####",
        "#........#",
        "#E.......#",
        "##########",
    };

    [Fact]
    public void Doors_HeOpensTheDoorHeCrossesAndClosesItBehindHim()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var door = level.Doors.Single(d => d.transform.position.x > 10);
        Engine.Run(0.5f);
        butler.SetDestinationToPosition(level.Cell(9, 2));
        Engine.Step();
        Assert.Equal(NavMeshPathStatus.PathComplete, butler.agent.pathStatus);
        Assert.True(World.RunUntil(() => IsOpen(door), 3f));
        Assert.True(World.RunUntil(() => World.Logged("Closed a door."), 5f));
        Assert.False(IsOpen(door));
        Assert.True(butler.transform.position.x < 12f);   // through the doorway into the corridor
    }

    // Alice hits him (marked), opens the east door and walks in to the spot, then the test goes on.
    static void Trap(Vector3 to, Action<LevelBuilder, ButlerEnemyAI, PlayerControllerB, DoorLock> then, Action<LevelBuilder, ButlerEnemyAI> first = null)
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(9, 2));
        var alice = level.SpawnPlayer(level.Cell(11, 3), "Alice");
        var door = level.Doors.Single(d => d.transform.position.x > 10);
        bool noMurder = Plugin.NoMurder.Value;
        Plugin.NoMurder.Value = true;   // she is alone with him: no attack in these tests
        try
        {
            first?.Invoke(level, butler);
            Engine.Run(0.5f);
            butler.HitEnemy(1, alice, true, 1);
            Engine.Run(0.5f);
            door.OpenOrCloseDoor(alice);
            World.Walk(alice, to, 0.1f);
            then(level, butler, alice, door);
        }
        finally { Plugin.NoMurder.Value = noMurder; }
    }

    [Fact]
    public void Trap_MarkedPlayerIsFollowedInLockedInAndLetOutOnceGone() =>
        Trap(new Vector3(17f, 0f, 3.5f), (level, butler, alice, door) =>
        {
            Assert.True(World.Logged("Alice went through a door - following them in to lock it."));
            Assert.True(World.RunUntil(() => door.isLocked, 5f));
            Assert.False(IsOpen(door));
            Assert.True(butler.transform.position.x > 14f);   // he is in there with her
            Assert.True(World.Logged("Locked the door - alone with Alice."));
            Assert.Contains(NetworkManager.Singleton.CustomMessagingManager.Sent,
                m => m.Name == "ProperButler.Say" && BitConverter.ToInt32(m.Data, 8) == (int)Plugin.Line.Trap);
            // While she is there his own trap stays shut.
            Engine.Run(4f);
            Assert.True(door.isLocked);
            // She leaves the building: he lets himself out.
            alice.isInsideFactory = false;
            alice.transform.position = level.Cell(1, 1);
            Assert.True(World.RunUntil(() => !door.isLocked, 3f));
            Assert.True(World.Logged("Unlocked a door."));
        });

    // Before she comes, he meant to lock a body in behind the west door, but it was locked already: that
    // lock ends there, and the trap after it is announced as any other.
    [Fact]
    public void Trap_ABodyLockThatEndsEarlyLeavesTheNextTrapItsLine() =>
        Trap(new Vector3(17f, 0f, 3.5f), (level, butler, alice, door) =>
        {
            Assert.True(World.RunUntil(() => World.Logged("Locked the door - alone with Alice."), 5f));
            Assert.Contains(NetworkManager.Singleton.CustomMessagingManager.Sent,
                m => m.Name == "ProperButler.Say" && BitConverter.ToInt32(m.Data, 8) == (int)Plugin.Line.Trap);
        }, (level, butler) =>
        {
            var west = level.Doors.Single(d => d.transform.position.x < 10);
            west.LockDoor();
            var s = World.State(butler);
            s.ActionBody = s.ActionQuiet = true;
            s.ActionDoor = west;
            s.ActionKind = 3;
        });

    [Fact]
    public void Doors_BrushingPastADoorLeavesItShutCrossingOpensIt()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(14, 2));   // inside the east door's trigger
        var door = level.Doors.Single(d => d.transform.position.x > 10);
        Engine.Run(0.5f);
        Assert.False(IsOpen(door));   // standing in it
        butler.SetDestinationToPosition(level.Cell(14, 4));
        Assert.True(World.RunUntil(() => !butler.agent.hasPath, 3f));
        Assert.False(IsOpen(door));   // walking along it
        butler.SetDestinationToPosition(level.Cell(10, 3));
        Assert.True(World.RunUntil(() => IsOpen(door), 1f));
    }

    [Fact]
    public void Doors_TidiesAnOpenDoorInRangeOnlyAfterTheGrace()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(15, 4));
        var near = level.Doors.Single(d => d.transform.position.x > 10);
        var far = level.Doors.Single(d => d.transform.position.x < 10);
        Engine.Run(0.5f);
        near.OpenOrCloseDoor(null);
        far.OpenOrCloseDoor(null);
        Engine.Run(Plugin.DoorGraceSeconds.Value - 1f);
        Assert.True(IsOpen(near));   // still in its grace
        float range = Plugin.TidyRange.Value;
        try
        {
            Plugin.TidyRange.Value = 0f;   // tidying off
            Engine.Run(3f);
            Assert.True(IsOpen(near));
        }
        finally { Plugin.TidyRange.Value = range; }
        Assert.True(World.RunUntil(() => !IsOpen(near), 4f));
        Assert.True(World.Logged("Going to close a door someone left open."));
        Assert.True(IsOpen(far));   // 8 m off: out of TidyRange
    }

    [Fact]
    public void Doors_PushesOpenADoorHeIsStuckAtAndGivesUpWhenItWontStayOpen()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var door = level.Doors.Single(d => d.transform.position.x > 10);
        // The door's trigger no longer feels him, so only the plug-in can get it open.
        butler.GetComponentsInChildren<Collider>().Single(c => c.isTrigger).enabled = false;
        Engine.Run(0.5f);
        butler.SetDestinationToPosition(level.Cell(9, 2));
        Assert.True(World.RunUntil(() => IsOpen(door), 9f));
        Assert.True(World.Logged("Stuck at a closed door - pushing it open."));
        door.OpenOrCloseDoor(null);   // shut in his face
        Assert.True(World.RunUntil(() => World.Logged("This door won't open for him - leaving it alone from now on."), 7f));
        Engine.Run(6f);
        Assert.False(IsOpen(door));
        Assert.True(butler.transform.position.x > 13.5f);
    }

    [Fact]
    public void Doors_UnlocksALockedDoorInHisWayAndLetsHimselfOutWhenLockedIn()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(10, 2));
        var door = level.Doors.Single(d => d.transform.position.x > 10);
        var obstacle = door.GetComponent<NavMeshObstacle>();
        Engine.Run(0.5f);
        door.LockDoor();
        butler.SetDestinationToPosition(level.Cell(18, 3));
        // Only a path left short (the lock cuts the way in) sends him to the door.
        Assert.True(World.RunUntil(() => World.Logged("A locked door is in his way - going to unlock it."), 1f));
        Assert.True(World.RunUntil(() => !door.isLocked, 6f));
        Assert.False(obstacle.carving);   // unlocked, it stops blocking
        Assert.True(World.RunUntil(() => butler.transform.position.x > 17f, 8f));
        // Locked in the east room, whose only way out is that door.
        World.RunUntil(() => !IsOpen(door), 3f);
        door.LockDoor();
        Assert.True(World.RunUntil(() => !door.isLocked, 6f));
        Assert.True(World.Logged("He locked himself in - unlocking the door."));
    }

    [Fact]
    public void Doors_BothLeavesOfADoubleDoorGoTogether()
    {
        var level = World.Start(DoubleDoor);
        var a = level.Doors.Single(d => d.transform.position.x < 4f);
        var b = level.Doors.Single(d => d.transform.position.x > 4f);
        a.twinDoor = b;   // linked from one side only
        // Leaf b has no lock sound of its own: unlocking it borrows its twin's.
        typeof(DoorLock).GetField("doorLockSFX", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(b, null);
        var butler = level.SpawnButler(level.Cell(3, 5));
        Engine.Run(5.2f);   // the doors' next refresh pairs the leaves
        butler.SetDestinationToPosition(level.Cell(3, 1));
        Assert.True(World.RunUntil(() => IsOpen(a), 3f));
        Assert.True(IsOpen(b));
        Assert.True(World.RunUntil(() => World.Logged("Closed a door."), 5f));
        Assert.False(IsOpen(a) || IsOpen(b));
        // Both leaves locked with him on the far side from the exit: he unlocks both.
        a.LockDoor();
        b.LockDoor();
        Assert.True(World.RunUntil(() => !a.isLocked && !b.isLocked, 8f));
        Assert.DoesNotContain(World.Log, l => l.Contains("could not unlock"));
        Assert.False(b.GetComponent<NavMeshObstacle>().carving);
    }

    // The same when the door was locked as the level began (seen so first) and a player's key opened it.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LockedIn_WaitsOutAColleaguesTrapThenLetsHimselfOut(bool startLocked) =>
        Trap(new Vector3(19f, 0f, 1.5f), (level, trapper, alice, door) =>
        {
            Assert.True(World.RunUntil(() => door.isLocked, 5f));
            // A colleague shut in with them.
            var other = level.SpawnButler(level.Cell(15, 4));
            Assert.True(World.RunUntil(() => World.Logged("Shut in by a colleague's trap - waiting for him to finish."), 3f));
            Engine.Run(20f);
            Assert.True(door.isLocked);
            Assert.True(World.RunUntil(() => !door.isLocked, 15f));
            Assert.True(World.Logged("Waited long enough - letting himself out of a colleague's trap."));
        }, (level, trapper) =>
        {
            if (!startLocked) return;
            var door = level.Doors.Single(d => d.transform.position.x > 10);
            door.LockDoor();
            World.Table<ConditionalWeakTable<DoorLock, DoorGeo>>("Geo").Remove(door);
            Engine.Run(0.5f);
            door.UnlockDoor();
        });

    [Fact]
    public void Navigation_ASmallRoomMeasuresSmallerThanAHall()
    {
        var level = World.Start(
            "############",
            "#..........#",
            "#..........#",
            "#..........#",
            "#..........#",
            "#####D######",
            "####...#####",
            "############");
        var roomSize = typeof(Plugin).GetMethod("RoomSize", BindingFlags.NonPublic | BindingFlags.Static);
        float small = (float)roomSize.Invoke(null, new object[] { level.Cell(5, 6) });
        float hall = (float)roomSize.Invoke(null, new object[] { level.Cell(5, 2) });
        Assert.True(small < hall, small + " vs " + hall);
    }

    static bool IsOpen(DoorLock d) =>
        (bool)typeof(DoorLock).GetField("isDoorOpened", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(d);
}
