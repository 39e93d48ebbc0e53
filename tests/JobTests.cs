// Loading, his health and a first naughtiness, each started the way the game starts it.
using System.IO;
using System.Linq;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test starts a fresh world with World.Start, places actors on level cells, advances
/// simulated time with Engine.Run, and then checks the load log, the written config file, setting
/// values or sent custom messages.
/// </summary>
public class JobTests
{
    [Fact]
    public void Load_BindsEverySettingPatchesTheGameAndReadsTheEditedCfg()
    {
        World.Start();
        Assert.Contains(World.LoadLog, l => l.EndsWith("ProperButler loaded."));
        // Exactly twenty patch lines must appear, so adding or removing a patch means changing
        // this count.
        Assert.Equal(20, World.LoadLog.Count(l => l.Contains("] Patched ")));
        Assert.DoesNotContain(World.LoadLog, l => l.Contains("Could not find") || l.Contains("failed"));
        string cfg = File.ReadAllText(World.ConfigFile);
        foreach (string section in new[] { "AfterKill", "Bugs", "Voice", "Butler", "Doors", "Stalking", "Naughtiness", "Butlers", "Testing", "Bees", "Sound", "Debug", "Loot" })
            Assert.Contains("[" + section + "]", cfg);
        Assert.Contains("NaughtyLimit = 15", cfg);
        Assert.Equal(10f, Plugin.CleanSeconds.Value);      // 50 clamps to the range's top
        Assert.Equal("Rooms", Plugin.HideStyle.Value);      // Kitchen is not on the list: its first value
        // The file is read again to show that the clamped and replaced values were written back,
        // not only held in memory.
        Assert.Contains("HideStyle = Rooms", File.ReadAllText(World.ConfigFile));
        Assert.Contains("CleanSeconds = 10", File.ReadAllText(World.ConfigFile));
    }

    [Fact]
    public void Health_HostSetsTheButlersHealthOnceAndTellsTheClients()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        // Half a second of simulated time lets the host apply the health before it is checked.
        Engine.Run(0.5f);
        Assert.Equal(Plugin.ButlerHealth.Value, butler.enemyHP);
        var sent = NetworkManager.Singleton.CustomMessagingManager.Sent.Where(m => m.Name == "ProperButler.Health").ToList();
        Assert.Single(sent);
        // The single health message must be addressed to client 1.
        Assert.Equal(1UL, sent[0].ClientId);
    }

    [Fact]
    public void Naughtiness_FirstShoutOnlyWarnsTheSecondScores()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
        Engine.Run(1f);
        butler.DetectNoise(alice.transform.position, 1f, 0, 75);
        Assert.True(World.Logged("Alice warned for shouting."));
        // Advance 3.5 seconds between the two shouts, so the second one scores a point instead of
        // warning again.
        Engine.Run(3.5f);
        butler.DetectNoise(alice.transform.position, 1f, 0, 75);
        // The 15 matches the NaughtyLimit value checked in the config test.
        Assert.True(World.Logged("Alice +1 (shouting) -> 1/15"));
    }
}
