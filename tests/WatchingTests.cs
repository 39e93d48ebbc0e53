// Personal space, watching, rounds, chats between Butlers and giving way.
using System.Linq;
using GameNetcodeStuff;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class WatchingTests
{
    // An open hall with a pillar at (29, 4..5).
    static readonly string[] Hall =
    {
        "########################################",
        "#......................................#",
        "#......................................#",
        "#......................................#",
        "#............................#.........#",
        "#............................#.........#",
        "#......................................#",
        "#......................................#",
        "########################################",
    };

    // A room with a closet behind a door on its east side.
    static readonly string[] Closet =
    {
        "###############",
        "#..........####",
        "#..........####",
        "#..........D..#",
        "#..........####",
        "#..........####",
        "###############",
    };

    // Two corridors with a wall between them, joined at the east end.
    static readonly string[] Corridors =
    {
        "##############################",
        "#............................#",
        "#............................#",
        "#............................#",
        "##########################.###",
        "#............................#",
        "#............................#",
        "##############################",
    };

    static float Flat(Vector3 a, Vector3 b) => Vector3.Distance(new Vector3(a.x, 0f, a.z), new Vector3(b.x, 0f, b.z));

    // The player walks east cell by cell along row z.
    static void Walk(PlayerControllerB p, LevelBuilder level, int fromX, int toX, int z)
    {
        for (int x = fromX; x <= toX; x++)
        {
            p.transform.position = level.Cell(x, z);
            Engine.Run(0.3f);
        }
    }

    [Fact]
    public void PersonalSpace_StepsBackFromAPlayerWhoComesTooClose()
    {
        var level = World.Start(Hall);
        var butler = level.SpawnButler(level.Cell(10, 4));
        var alice = level.SpawnPlayer(level.Cell(20, 4), "Alice");
        Engine.Run(1f);
        alice.transform.position = level.Cell(11, 4);
        Engine.Run(1.5f);
        Assert.True(World.Logged("Too close to Alice ("));
        Assert.True(Flat(butler.transform.position, alice.transform.position) > 2.5f);
    }

    // Vanilla sends him next to a player he cannot see: the spot is moved a polite distance off, unless
    // the player is on another floor or the spot is nowhere near her.
    [Theory]
    [InlineData(20, 3, 0f, true)]
    [InlineData(20, 3, 3f, false)]
    [InlineData(8, 5, 0f, false)]
    public void PersonalSpace_DestinationCrowdingAPlayerMovesToPoliteDistance(int x, int z, float aliceUp, bool moved)
    {
        var level = World.Start(Corridors);
        var butler = level.SpawnButler(level.Cell(3, 2));
        var alice = level.SpawnPlayer(level.Cell(20, 5) + Vector3.up * aliceUp, "Alice");
        Engine.Run(1f);
        butler.SetDestinationToPosition(level.Cell(x, z));
        Engine.Run(0.25f);
        float gap = Flat(butler.agent.destination, alice.transform.position);
        Assert.Equal(moved, World.Logged("Keeping a polite distance from Alice."));
        if (moved) Assert.InRange(gap, Plugin.PoliteDistance.Value - 0.5f, Plugin.PoliteDistance.Value + 0.5f);
        else Assert.Equal(level.Cell(x, z), butler.agent.destination);
    }

    [Fact]
    public void Watching_TakesAPostAndFollowsThroughTheDoor()
    {
        var level = World.Start(Closet);
        var butler = level.SpawnButler(level.Cell(2, 1));
        var alice = level.SpawnPlayer(level.Cell(5, 3), "Alice");
        Engine.Run(4f);
        Assert.True(World.Logged("Watching Alice from"));
        Assert.InRange(Flat(butler.transform.position, alice.transform.position), 4f, 7.5f);

        // She slips into the closet and shuts the door: he goes through it after her.
        var door = level.Doors[0];
        Walk(alice, level, 6, 10, 3);
        door.OpenOrCloseDoor(alice);
        Walk(alice, level, 11, 13, 3);
        door.OpenOrCloseDoor(alice);
        var trigger = door.GetComponent<AnimatedObjectTrigger>();
        Assert.False(trigger.boolValue);
        Assert.True(World.RunUntil(() => trigger.boolValue, 5f));
        Assert.True(World.Logged("Following Alice through the door."));
        Assert.InRange(Flat(butler.transform.position, alice.transform.position), 3f, 7.5f);
    }

    // Seen: anyone within 4 m, or in front of him with a clear line; not further off to his side, nor
    // behind a pillar.
    [Theory]
    [InlineData(34, 7, true)]
    [InlineData(33, 1, true)]
    [InlineData(38, 1, false)]
    [InlineData(29, 7, false)]
    public void Watching_NotesOnlyPlayersHeCanSee(int x, int z, bool seen)
    {
        var level = World.Start(Hall);
        level.SpawnButler(level.Cell(30, 1));
        level.SpawnPlayer(level.Cell(x, z), "Alice");
        Engine.Run(1f);
        Assert.Equal(seen, World.Logged("Watching Alice from"));
    }

    // Gone out of sight for longer than FollowMemorySeconds, he gives up on her.
    [Theory]
    [InlineData(40f, false)]
    [InlineData(1f, true)]
    [InlineData(0f, true)]
    public void Watching_GivesUpAfterFollowMemorySeconds(float memory, bool lost)
    {
        var level = World.Start(Closet);
        float old = Plugin.FollowMemorySeconds.Value;
        try
        {
            Plugin.FollowMemorySeconds.Value = memory;
            level.SpawnButler(level.Cell(2, 1));
            var alice = level.SpawnPlayer(level.Cell(8, 3), "Alice");
            var door = level.Doors[0];
            Engine.Run(2f);
            Assert.False(World.Logged("Lost track of the players"));   // in plain view, even with 0 s
            door.OpenOrCloseDoor(alice);
            Walk(alice, level, 9, 13, 3);
            door.OpenOrCloseDoor(alice);
            Engine.Run(2f);
            Assert.Equal(lost, World.Logged("Lost track of the players - back to his duties."));
        }
        finally { Plugin.FollowMemorySeconds.Value = old; }
    }

    // Both see her walk in; one watches, the other leaves her to him and goes on his rounds.
    [Fact]
    public void Watching_TwoButlersDoNotWatchOnePlayer()
    {
        var level = World.Start(Hall);
        level.SpawnButler(level.Cell(2, 1));
        level.SpawnButler(level.Cell(28, 1));
        var alice = level.SpawnPlayer(level.Cell(15, 1), "Alice");
        Engine.Run(1f);
        alice.transform.position = level.Cell(15, 7);
        Engine.Run(2f);
        Assert.Equal(1, World.Count("Watching Alice from"));
        // The other one is free: he looks for a round (whether or not the hall has a spot for it).
        Assert.True(World.Logged("going on his rounds") || World.Logged("No good spot for a round"));
    }

    [Fact]
    public void Rounds_FreeButlerWalksFarLooksAboutAndPicksAnother()
    {
        var level = World.Start(Hall);
        level.SpawnButler(level.Cell(6, 2));
        var free = level.SpawnButler(level.Cell(20, 2));
        level.SpawnPlayer(level.Cell(3, 4), "Alice");
        Vector3 start = free.transform.position;
        Assert.True(World.RunUntil(() => World.Logged("Reached the end of his round - having a look about."), 15f));
        Assert.True(World.Logged("A colleague has the guests in hand - going on his rounds"));
        Assert.True(Flat(start, free.transform.position) >= 10f);
        Vector3 end = free.transform.position;
        Engine.Run(2.5f);
        Assert.Equal(end, free.transform.position);   // looking about
        Assert.True(World.RunUntil(() => World.Count("going on his rounds") == 2, 5f));
    }

    // A single Butler goes on rounds only with ActivePatrol and PatrolWhenAlone both on.
    [Theory]
    [InlineData(true, false, false)]
    [InlineData(true, true, true)]
    [InlineData(false, true, false)]
    public void Rounds_AloneOnlyWithPatrolWhenAlone(bool active, bool alone, bool rounds)
    {
        var level = World.Start(Hall);
        bool oldActive = Plugin.ActivePatrol.Value, oldAlone = Plugin.PatrolWhenAlone.Value;
        try
        {
            Plugin.ActivePatrol.Value = active;
            Plugin.PatrolWhenAlone.Value = alone;
            var butler = level.SpawnButler(level.Cell(20, 2));
            Vector3 start = butler.transform.position;
            Engine.Run(3f);
            Assert.Equal(rounds, World.Logged("going on his rounds"));
            Assert.False(World.Logged("A colleague has the guests in hand"));   // he has none
            Assert.Equal(rounds, Flat(start, butler.transform.position) > 5f);
        }
        finally { Plugin.ActivePatrol.Value = oldActive; Plugin.PatrolWhenAlone.Value = oldAlone; }
    }

    [Fact]
    public void Chat_TwoFreeButlersMeetSayFourLinesAndCompareNotes()
    {
        var level = World.Start();
        bool old = Plugin.ShowRemarks.Value;
        try
        {
            Plugin.ShowRemarks.Value = true;
            var a = level.SpawnButler(level.Cell(2, 2));
            var b = level.SpawnButler(level.Cell(5, 3));
            level.SpawnPlayer(level.Cell(15, 3), "Alice");
            Assert.True(World.RunUntil(() => World.Logged("The chat is over - back to it."), 30f));
            Assert.Equal(1, World.Count("Two Butlers stop for a chat."));
            Assert.True(Flat(a.transform.position, b.transform.position) < 4f);
            Assert.Equal(new[] { "Butler: Good evening.", "Butler: Good evening to you.",
                "Butler: The guests seem well enough behaved.", "Butler: Frightful lot this evening." }, HUDManager.Instance.ChatLines);
            Assert.True(World.Logged("Notes compared (0 change(s))."));
        }
        finally { Plugin.ShowRemarks.Value = old; }
    }

    // A chat lasts ChatSeconds, also past 25 s.
    [Fact]
    public void Chat_LastsChatSeconds()
    {
        var level = World.Start();
        float old = Plugin.ChatSeconds.Value;
        try
        {
            Plugin.ChatSeconds.Value = 40f;
            level.SpawnButler(level.Cell(2, 2));
            level.SpawnButler(level.Cell(5, 3));
            level.SpawnPlayer(level.Cell(15, 3), "Alice");
            Assert.True(World.RunUntil(() => World.Logged("Two Butlers stop for a chat."), 30f));
            float start = Time.time;
            Assert.True(World.RunUntil(() => World.Logged("The chat is over - back to it."), 60f));
            Assert.InRange(Time.time - start, 40f, 42f);
        }
        finally { Plugin.ChatSeconds.Value = old; }
    }

    // One had only warned Alice, the other had marked her: afterwards each knows both.
    [Fact]
    public void Chat_NotesAreComparedBothWays()
    {
        var level = World.Start();
        var a = level.SpawnButler(level.Cell(2, 2));
        var b = level.SpawnButler(level.Cell(5, 3));
        var alice = level.SpawnPlayer(level.Cell(14, 3), "Alice");
        Engine.Run(0.5f);
        a.DetectNoise(alice.transform.position, 1f, 0, 75);
        Assert.True(World.Logged("Alice warned for shouting."));
        b.HitEnemy(0, alice, false, 1);
        Assert.True(World.RunUntil(() => World.Logged("The chat is over - back to it."), 30f));
        Assert.True(World.Logged("Notes compared (2 change(s))."));
        World.Log.Clear();
        a.DetectNoise(alice.transform.position, 1f, 0, 75);   // marked by b: no points
        b.DetectNoise(alice.transform.position, 1f, 0, 75);   // warned by a: no second warning
        Assert.Equal(2, World.Count("Alice (shouting) - already marked."));
        Assert.False(World.Logged("warned"));
    }

    // The same pair meets again after ChatCooldown, or after 20 s when one has news for the other.
    [Theory]
    [InlineData(10f, false, 10f)]
    [InlineData(90f, true, 20f)]
    [InlineData(90f, false, -1f)]
    public void Chat_NotAgainBeforeChatCooldown(float cooldown, bool news, float again)
    {
        var level = World.Start();
        float old = Plugin.ChatCooldown.Value;
        try
        {
            Plugin.ChatCooldown.Value = cooldown;
            var a = level.SpawnButler(level.Cell(2, 2));
            level.SpawnButler(level.Cell(5, 3));
            var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
            Assert.True(World.RunUntil(() => World.Logged("The chat is over - back to it."), 30f));
            float end = Time.time;
            if (news) a.HitEnemy(0, alice, false, 1);
            bool met = World.RunUntil(() => World.Count("Two Butlers stop for a chat.") == 2, 25f);
            Assert.Equal(again > 0f, met);
            if (met) Assert.InRange(Time.time - end, again, again + 0.7f);
        }
        finally { Plugin.ChatCooldown.Value = old; }
    }

    // Both go for Alice as the game starts an attack: hit by her (berserk), target set, state 2.
    static (ButlerEnemyAI, ButlerEnemyAI, PlayerControllerB) Attack(LevelBuilder level, Vector3 first, Vector3 second, Vector3 victim)
    {
        var b1 = level.SpawnButler(first);
        var b2 = level.SpawnButler(second);
        var alice = level.SpawnPlayer(victim, "Alice");
        foreach (var b in new[] { b1, b2 })
        {
            b.HitEnemy(0, alice, false, 1);
            b.targetPlayer = alice;
            b.SwitchToBehaviourState(2);
        }
        return (b1, b2, alice);
    }

    static bool Yields(ButlerEnemyAI b) => b.agent.avoidancePriority == 99 && b.agent.obstacleAvoidanceType == ObstacleAvoidanceType.NoObstacleAvoidance;

    [Fact]
    public void GivingWay_TheFartherAttackerYieldsUntilItIsOver()
    {
        var level = World.Start(Hall);
        var (near, far, alice) = Attack(level, level.Cell(6, 4), level.Cell(8, 4), level.Cell(3, 4));
        Assert.Equal(2, far.currentBehaviourStateIndex);
        Assert.True(World.RunUntil(() => Yields(far), 1f));
        Assert.False(Yields(near));
        Assert.Equal(50, near.agent.avoidancePriority);
        Assert.True(World.RunUntil(() => alice.isPlayerDead, 10f));
        Engine.Step();
        Assert.Equal(50, far.agent.avoidancePriority);
        Assert.Equal(ObstacleAvoidanceType.HighQualityObstacleAvoidance, far.agent.obstacleAvoidanceType);
    }

    // On the peer of a client, which drives the attackers when she is its player, the farther one gives way too.
    [Fact]
    public void GivingWay_AlsoOnAClientsPeer()
    {
        var level = World.Start(Hall);
        NetworkManager.StartClient(1, NetworkManager.Singleton);
        var (_, far, _) = Attack(level, level.Cell(6, 4), level.Cell(8, 4), level.Cell(3, 4));
        Assert.True(World.RunUntil(() => Yields(far), 1f));
    }

    // Equally far from Alice: nobody gives way while they are more than 4 m apart, then exactly one.
    [Fact]
    public void GivingWay_OnlyWithinFourMetresAndOnlyOneAtEqualDistance()
    {
        var level = World.Start(Hall);
        var (b1, b2, _) = Attack(level, level.Cell(4, 4), level.Cell(16, 4), level.Cell(10, 4));
        Engine.Run(0.25f);
        Assert.False(Yields(b1) || Yields(b2));
        Assert.True(World.RunUntil(() => Yields(b1) || Yields(b2), 2f));
        Assert.InRange(Flat(b1.transform.position, b2.transform.position), 3f, 4f);   // one step on from 4 m
        Assert.False(Yields(b1) && Yields(b2));
    }
}
