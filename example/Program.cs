// The host's part, played in one console program: the game starts as host, builds a small level with a Butler
// and the local player, BepInEx loads the plug-in, then the game's frames run and the player shouts twice.
// The log comes out as it is written; with DebugLog = true in BepInEx/config/ProperButler.cfg it shows his events.
using ProperButler;
using Unity.Netcode;
using UnityEngine;

NetworkManager.StartHost();
var level = LevelBuilder.Build(
    "####################",
    "#E....#######......#",
    "#.....D.....D......#",
    "#.....D.....D......#",
    "#.....#######......#",
    "####################");
ButlerEnemyAI butler = level.SpawnButler(level.Cell(16, 3));
var player = level.SpawnPlayer(level.Cell(2, 2), "Alice");

// The loader: it creates the plug-in's component (its constructor gets the config and the log), then Awake.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
player.ConnectClientToPlayerObject();

Engine.Run(2f);
// She walks down the corridor into the Butler's room.
for (int x = 2; x <= 14; x++)
{
    player.transform.position = level.Cell(x, 2);
    Engine.Run(0.3f);
}
Engine.Run(2f);
// She shouts twice, as the game reports a voice near an enemy.
for (int i = 0; i < 2; i++)
{
    butler.DetectNoise(player.transform.position, 1f, 0, 75);
    Engine.Run(4f);
}
Engine.Run(2f);
