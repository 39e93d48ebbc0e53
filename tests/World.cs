// The host's part for the tests: one plug-in per process, loaded once as BepInEx loads it, and a fresh
// scene (host, level, log) for each test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using ProperButler;
using Unity.Netcode;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class World
{
    // A corridor with a room at each end: the west one has the main entrance, the east one a door.
    public static readonly string[] House =
    {
        "######################",
        "#E.....#######.......#",
        "#......D.....D.......#",
        "#......D.....D.......#",
        "#......#######.......#",
        "######################",
    };

    public static readonly List<string> LoadLog = new List<string>();
    public static readonly List<string> Log = new List<string>();
    public static string ConfigFile;
    static Plugin plugin;

    // The cfg a user edited before the first load: a range value past its bound, a value the list
    // refuses, and the debug log on.
    static void Load()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ProperButlerTests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Paths.ConfigPath = dir;
        ConfigFile = Path.Combine(dir, "ProperButler.cfg");
        File.WriteAllText(ConfigFile, "[AfterKill]\nCleanSeconds = 50\nHideStyle = Kitchen\n\n[Debug]\nDebugLog = true\n");
        ManualLogSource.Written += line => (plugin ? Log : LoadLog).Add(line);
        var go = new GameObject("BepInEx_Manager");
        plugin = go.AddComponent<Plugin>();
    }

    // A new round on the host: the level built, the plug-in loaded (once), the handlers registered.
    public static LevelBuilder Start(params string[] rows)
    {
        Engine.Reset();
        Engine.Run(31f);   // a round starts well after the last: what the plug-in cached for 30 s has run out
        UnityEngine.Random.InitState(1);
        if (!plugin) Load();
        NetworkManager.StartHost(1);
        var level = LevelBuilder.Build(rows.Length > 0 ? rows : House);
        Engine.Step();
        Log.Clear();
        return level;
    }

    public static bool Logged(string part) => Log.Exists(l => l.Contains(part));

    public static int Count(string part) => Log.Count(l => l.Contains(part));

    // One of the plug-in's own static tables.
    public static T Table<T>(string name) =>
        (T)typeof(Plugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    // What the plug-in remembers of one Butler.
    public static ButlerState State(ButlerEnemyAI b) =>
        Table<ConditionalWeakTable<ButlerEnemyAI, ButlerState>>("Butlers").GetOrCreateValue(b);

    // Walks a player (or anything) to a spot in even steps, one a frame (0.08 m a frame is 4 m/s).
    public static void Walk(Component p, Vector3 to, float metresPerFrame = 0.08f)
    {
        var from = p.transform.position;
        int steps = Mathf.CeilToInt(Vector3.Distance(from, to) / metresPerFrame);
        for (int i = 1; i <= steps; i++)
        {
            p.transform.position = Vector3.Lerp(from, to, (float)i / steps);
            Engine.Step();
        }
    }

    // Game time passes until the condition holds or the time is up.
    public static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float t = 0; t < seconds; t += 0.02f)
        {
            if (done()) return true;
            Engine.Step();
        }
        return done();
    }
}
