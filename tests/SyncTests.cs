// Multiplayer sync, text remarks and the debug log.
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using ProperButler;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test builds a level with World.Start, moves time with Engine.Run or Engine.Step, and then
/// checks the results in three places: the messages recorded in CustomMessagingManager.Sent,
/// HUDManager.Instance.ChatLines and World.Log. Some tests change Plugin.ShowRemarks or
/// Plugin.DebugLog. Those tests put the setting back in a finally block, because later tests rely
/// on its usual value.
/// </summary>
public class SyncTests
{
    // A long hall: more than 20 m from one end to the other.
    static readonly string[] Hall =
    {
        "################################",
        "#E.............................#",
        "#..............................#",
        "################################",
    };

    // Bob's peer joins the host: the game connects his player, which registers the client's handlers.
    static NetworkManager Join(NetworkManager host, PlayerControllerB player)
    {
        var client = NetworkManager.StartClient(player.actualClientId, host);
        // The local player is set before connecting, so the connect call runs with Bob as this
        // peer's own player.
        GameNetworkManager.Instance.localPlayerController = player;
        player.ConnectClientToPlayerObject();
        return client;
    }

    /// <summary>
    /// Bytes builds a payload in the layout the handlers read: an 8-byte ulong object id, then 4
    /// bytes for each int. For example, Bytes(id, 3, 0) gives 16 bytes, with the line index at
    /// offset 8. The Said helper in the debug test reads that same offset.
    /// </summary>
    static byte[] Bytes(ulong id, params int[] values)
    {
        using var w = new FastBufferWriter(32, Allocator.Temp);
        w.WriteValueSafe(id);
        foreach (int v in values) w.WriteValueSafe(v);
        // ToArray copies the written bytes out before the using block disposes the Temp-allocated
        // writer.
        return w.ToArray();
    }

    [Fact]
    public void Sync_HostMessagesAreReadBackAndAppliedOnAClient()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        var butler = level.SpawnButler(level.Cell(17, 3));
        level.SpawnPlayer(level.Cell(12, 3), "Alice");
        var bob = level.SpawnPlayer(level.Cell(15, 3), "Bob", 1, false);
        // After the host's own setup, the host has registered 13 named handlers. The client,
        // registered later, has 10.
        Assert.Equal(13, host.CustomMessagingManager.Handlers.Count);
        Plugin.ShowRemarks.Value = true;
        try
        {
            Engine.Run(0.5f);
            butler.HitEnemy(1, bob, true, 1);   // he marks Bob and says so, twice
            var sent = host.CustomMessagingManager.Sent.Where(m => m.ClientId == 1).ToList();
            // Heat messages are left out, so the check covers only Health and the two Say messages
            // and the order they were sent in.
            var names = sent.Select(m => m.Name).Where(n => n != "ProperButler.Heat");
            Assert.Equal(new[] { "ProperButler.Health", "ProperButler.Say", "ProperButler.Say" }, names);

            var client = Join(host, bob);
            Assert.Equal(10, client.CustomMessagingManager.Handlers.Count);
            // The client's copy of him still has vanilla health and an empty chat.
            butler.enemyHP = 2;
            HUDManager.Instance.ChatLines.Clear();
            // Sender 0 is the host's id. The assertion needs Deliver to return true, which means a
            // handler took each recorded name.
            foreach (var m in sent) Assert.True(client.CustomMessagingManager.Deliver(m.Name, 0, m.Data));
            Assert.Equal(Plugin.ButlerHealth.Value, butler.enemyHP);
            // One hit on an unmarked player gives two lines in send order: first the marking
            // remark, then the pardon.
            Assert.Equal(new[] { "Butler: I shall remember you.", "Butler: I beg your pardon!" }, HUDManager.Instance.ChatLines);
        }
        finally
        {
            Plugin.ShowRemarks.Value = false;
        }
    }

    // The plug-in's own senders, called on the host as its jobs call them.
    static void Host(string method, params object[] args) =>
        typeof(Plugin).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void Sync_LockStalkCleanItemCarrySwatAndHeatAreAppliedOnAClient()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        var butler = level.SpawnButler(level.Cell(17, 3));
        var bob = level.SpawnPlayer(level.Cell(15, 3), "Bob", 1, false);
        var cup = level.SpawnScrap(level.Cell(18, 2), "Cup");
        var door = level.Doors[1];
        Engine.Run(0.5f);
        butler.HitEnemy(1, bob, true, 1);      // marked: his heat goes out, and the knife look
        Engine.Run(1f);
        bob.DamagePlayer(100);                 // a body and a stain
        // The first child of the blood container is the stain left by Bob's death a moment
        // earlier.
        var stain = StartOfRound.Instance.bloodObjectsContainer.Cast<Transform>().First().gameObject;
        // The state object is fetched now, so its ShowStalk flag can be reset and checked on the
        // same instance later.
        var state = World.State(butler);
        Host("LockHalf", door);
        Host("CleanEverywhere", stain.transform.position);
        Host("SendItem", butler, cup, 0, true, cup.transform.position);
        Host("CarryEverywhere", butler, bob, true);
        Host("SendSwat", butler, 0, null);
        var sent = host.CustomMessagingManager.Sent.Where(m => m.ClientId == 1).ToList();
        // None of the Host calls above sends Stalk or Heat. Both come from the earlier marking hit
        // on Bob.
        foreach (var name in new[] { "Lock", "Stalk", "Clean", "Item", "Carry", "Swat", "Heat" })
            Assert.Contains(sent, m => m.Name == "ProperButler." + name);

        var client = Join(host, bob);
        // The client's copies as they stood before the messages.
        door.isLocked = false;
        stain.SetActive(true);
        cup.parentObject = null;
        cup.isHeldByEnemy = false;
        bob.deadBody.attachedTo = null;
        state.ShowStalk = false;
        World.Table<Dictionary<ulong, float>>("LocalHeat").Clear();
        butler.creatureAnimator.Triggers.Clear();
        foreach (var m in sent) client.CustomMessagingManager.Deliver(m.Name, 0, m.Data);
        Assert.True(door.isLocked);
        Assert.False(stain.activeSelf);
        Assert.True(cup.isHeldByEnemy && cup.parentObject != null);
        Assert.NotNull(bob.deadBody.attachedTo);
        Assert.True(state.ShowStalk);
        // On the receiving side, the Swat message shows up as the Stab animator trigger.
        Assert.Contains("Stab", butler.creatureAnimator.Triggers);
        // LocalHeat is keyed by the butler's NetworkObjectId. After delivery it holds the heat
        // value that was sent.
        Assert.Equal(1f, World.Table<Dictionary<ulong, float>>("LocalHeat")[butler.NetworkObjectId]);
    }

    [Fact]
    public void Sync_HandlersOncePerManagerAndTablesClearedForANewOne()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        level.SpawnButler(level.Cell(17, 3));
        level.SpawnPlayer(level.Cell(12, 3), "Alice");
        level.SpawnPlayer(level.Cell(15, 3), "Bob", 1, false);
        // Heats counts only on the manager that is current now. Once the manager is replaced, the
        // count starts again from the new, empty Sent list.
        int Heats() => host.CustomMessagingManager.Sent.Count(m => m.Name == "ProperButler.Heat");
        Engine.Run(1f);
        Assert.Equal(1, Heats());
        Engine.Run(1f);
        // Same manager every frame: not registered again, and Bob's unchanged heat is not sent again.
        Assert.Equal(1, Heats());
        // During these repeated frames, no registration line is written to the log.
        Assert.False(World.Logged("Messages registered"));

        host.CustomMessagingManager = new CustomMessagingManager();   // a new session
        Engine.Run(1f);
        Assert.Single(World.Log, l => l.EndsWith("Messages registered (host)."));
        Assert.Equal(13, host.CustomMessagingManager.Handlers.Count);
        // The new manager already shows one Heat message. Bob's heat was sent again because the
        // record of what had been sent was cleared together with the handlers.
        Assert.Equal(1, Heats());   // what was sent before is forgotten
    }

    [Fact]
    public void Sync_SayFromTheHostOnlyAndAnOldMessageWithoutVariantStillShown()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        var butler = level.SpawnButler(level.Cell(17, 3));
        var bob = level.SpawnPlayer(level.Cell(15, 3), "Bob", 1, false);
        Engine.Step();
        var client = Join(host, bob).CustomMessagingManager;
        var chat = HUDManager.Instance.ChatLines;
        ulong id = butler.NetworkObjectId;
        Plugin.ShowRemarks.Value = true;
        try
        {
            // Id and line only: reading the variant runs past the end, which leaves it at 0.
            client.Deliver("ProperButler.Say", 0, Bytes(id, (int)Plugin.Line.Hit));
            Assert.Equal(new[] { "Butler: I beg your pardon!" }, chat);
            // Not from the host, or a line index that does not exist: nothing shown, nothing thrown.
            client.Deliver("ProperButler.Say", 1, Bytes(id, (int)Plugin.Line.Hit, 0));
            // Line indices 99 and -1 are both out of range. Neither adds a chat line or throws.
            client.Deliver("ProperButler.Say", 0, Bytes(id, 99, 0));
            client.Deliver("ProperButler.Say", 0, Bytes(id, -1, 0));
            Assert.Single(chat);
        }
        finally
        {
            Plugin.ShowRemarks.Value = false;
        }
    }

    [Fact]
    public void Sync_ClientRequestsAreHandledOnTheHost()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        var butler = level.SpawnButler(level.Cell(17, 3));
        var bob = level.SpawnPlayer(level.Cell(15, 3), "Bob", 1, false);
        // After a second of frames, the butler has seen Bob. This happens before Bob's peer joins.
        Engine.Run(1f);   // he sees Bob
        var client = Join(host, bob);
        // On Bob's peer: he shouts, bumps into him, opens the east door.
        butler.DetectNoise(bob.transform.position, 1f, 0, 75);
        butler.OnCollideWithPlayer(bob.GetComponent<BoxCollider>());
        level.Doors[1].OpenOrCloseDoor(bob);
        var asked = client.CustomMessagingManager.Sent;
        // Each of the three actions sends one request, in the order the actions happened. All of
        // them go to the server's client id.
        Assert.Equal(new[] { "ProperButler.Noise", "ProperButler.Bump", "ProperButler.Door" }, asked.Select(m => m.Name));
        Assert.All(asked, m => Assert.Equal(NetworkManager.ServerClientId, m.ClientId));
        Assert.False(World.Logged("Bob warned"));   // the client decides nothing

        // Joining moved NetworkManager.Singleton to the client. It is put back here so the
        // deliveries below are handled as on the host.
        NetworkManager.Singleton = host;
        // Sender 1 is Bob's client id, so the host treats these as Bob's requests.
        foreach (var m in asked) Assert.True(host.CustomMessagingManager.Deliver(m.Name, 1, m.Data));
        Assert.True(World.Logged("Bob warned for shouting."));
        // The bump is judged where the host sees them: he has stepped back to 5 m, so it is ignored
        // until Bob really stands at him.
        Assert.True(Vector3.Distance(butler.transform.position, bob.transform.position) > 4f);
        Assert.False(World.Logged("(bumped into him)"));
        bob.transform.position = butler.transform.position + Vector3.left * 1.5f;
        // The same Bump payload is delivered again. It now counts because the host's own positions
        // put Bob 1.5 m away, not the 5 m seen before.
        host.CustomMessagingManager.Deliver(asked[1].Name, 1, asked[1].Data);
        Assert.True(World.Logged("Bob +1 (bumped into him)"));
        Assert.True(World.Logged("Bob opened a door"));
    }

    [Fact]
    public void Text_HisLineAppearsInTheLocalChatWhenNear()
    {
        // Cells are 1 m apart here. The butler stands at x 28 and Alice at x 8, 20 m away, and she
        // still gets the line. The theory test below uses 21 m, which is too far.
        var level = World.Start(Hall);
        var butler = level.SpawnButler(level.Cell(28, 1));
        level.SpawnPlayer(level.Cell(8, 1), "Alice");   // 20 m away
        var bob = level.SpawnPlayer(level.Cell(26, 1), "Bob", 1, false);
        Engine.Step();
        var chat = HUDManager.Instance.ChatLines;
        // With remarks off, this first hit marks Bob but shows nothing.
        butler.HitEnemy(1, bob, true, 1);
        Assert.Empty(chat);   // the setting is off by default
        Plugin.ShowRemarks.Value = true;
        try
        {
            butler.HitEnemy(1, bob, true, 1);
            // Bob is already marked, so the second hit gives only the pardon line, not the marking
            // remark.
            Assert.Equal(new[] { "Butler: I beg your pardon!" }, chat);
        }
        finally
        {
            Plugin.ShowRemarks.Value = false;
        }
    }

    [Theory]
    [InlineData(21, false)]   // alive, too far
    [InlineData(5, true)]     // near, dead
    public void Text_NoLineWhenFarOrDead(int metres, bool dead)
    {
        var level = World.Start(Hall);
        var butler = level.SpawnButler(level.Cell(28, 1));
        // The first case puts Alice at x 7, 21 m from the butler. The second puts her 5 m away and
        // then kills her before the first step.
        var alice = level.SpawnPlayer(level.Cell(28 - metres, 1), "Alice");
        var bob = level.SpawnPlayer(level.Cell(26, 2), "Bob", 1, false);
        if (dead) alice.DamagePlayer(100);
        Engine.Step();
        Plugin.ShowRemarks.Value = true;
        try
        {
            butler.HitEnemy(1, bob, true, 1);
            Assert.Empty(HUDManager.Instance.ChatLines);
        }
        finally
        {
            Plugin.ShowRemarks.Value = false;
        }
    }

    [Fact]
    public void Debug_OneButlerLinePerEventOnlyWithDebugLog()
    {
        var level = World.Start();
        var host = NetworkManager.Singleton;
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
        // Said reads the int at offset 8 of each Say payload, just after the 8-byte object id.
        // That int is the line index.
        List<int> Said() => host.CustomMessagingManager.Sent.Where(m => m.Name == "ProperButler.Say").Select(m => BitConverter.ToInt32(m.Data, 8)).ToList();
        Engine.Run(1f);
        butler.DetectNoise(alice.transform.position, 1f, 0, 75);
        // With the debug log on, a single shout gives exactly one warning line tagged with the
        // butler prefix.
        Assert.Single(World.Log, l => l.Contains("[Butler] Alice warned for shouting."));
        Plugin.DebugLog.Value = false;
        try
        {
            World.Log.Clear();
            Engine.Run(3.5f);
            butler.DetectNoise(alice.transform.position, 1f, 0, 75);
            butler.HitEnemy(1, alice, true, 1);
            Engine.Run(1f);
            // The events happened (he said so) but nothing went to the log.
            Assert.Contains((int)Plugin.Line.Noise, Said());
            Assert.Contains((int)Plugin.Line.Marked, Said());
            Assert.DoesNotContain(World.Log, l => l.Contains("[Butler]"));
        }
        finally
        {
            Plugin.DebugLog.Value = true;
        }
    }

    [Fact]
    public void Debug_APlayerStandingInHimIsOneBumpNotOneAFrame()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
        Engine.Run(0.5f);
        // Two seconds of frames with Alice inside him: a collision every frame.
        World.RunUntil(() => { alice.transform.position = butler.transform.position; return false; }, 2f);
        // Both the bump notice and the point for Alice appear once, even though the collision
        // repeats every frame.
        Assert.Single(World.Log, l => l.Contains("[Butler] Someone bumped into him - no stab."));
        Assert.Single(World.Log, l => l.Contains("[Butler] Alice +1 (bumped into him)"));
    }
}
