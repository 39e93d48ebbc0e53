// Stand-in for the game's level generation: builds a small level from rows of text and spawns
// players, enemies and items the way the game would. Not the game; for the host's part
// (the example and the tests) only. Start the network host (NetworkManager.Singleton) first.
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class LevelBuilder
{
    public List<DoorLock> Doors = new List<DoorLock>();

    private string[] rows;

    // '#' wall, '.' floor, 'D' door cell, 'E' main entrance, 'X' fire exit. Row 0 is z = 0, columns are x.
    public static LevelBuilder Build(params string[] rows)
    {
        var b = new LevelBuilder { rows = rows };
        int width = rows.Max(r => r.Length);
        var walkable = new bool[width, rows.Length];
        for (int z = 0; z < rows.Length; z++)
            for (int x = 0; x < width; x++)
                walkable[x, z] = ".DEX".IndexOf(b.At(x, z)) >= 0;
        Level.Set(walkable, Vector3.zero, 1f);

        var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        sor.bloodObjectsContainer = new GameObject("BloodObjects").transform;
        sor.propsContainer = new GameObject("Props").transform;
        var nodes = new List<GameObject>();
        for (int z = 0; z < rows.Length; z += 3)
            for (int x = 0; x < width; x += 3)
                if (walkable[x, z])
                    nodes.Add(Place(new GameObject("AINode"), b.Cell(x, z)));
        new GameObject("RoundManager").AddComponent<RoundManager>().insideAINodes = nodes.ToArray();
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("HUDManager").AddComponent<HUDManager>();

        var done = new HashSet<(int, int)>();
        for (int z = 0; z < rows.Length; z++)
            for (int x = 0; x < width; x++)
            {
                char c = b.At(x, z);
                if (c == 'E' || c == 'X') b.Entrance(x, z, c == 'E' ? 0 : 1);
                if (c == 'D' && !done.Contains((x, z))) b.Door(x, z, done);
            }
        return b;
    }

    public Vector3 Cell(int x, int z) => Level.CellCenter(x, z);

    private char At(int x, int z) => z >= 0 && z < rows.Length && x >= 0 && x < rows[z].Length ? rows[z][x] : '#';

    private static GameObject Place(GameObject go, Vector3 at)
    {
        go.transform.position = at;
        return go;
    }

    private void Entrance(int x, int z, int id)
    {
        var e = Place(new GameObject(id == 0 ? "MainEntrance" : "FireExit"), Cell(x, z)).AddComponent<EntranceTeleport>();
        e.isEntranceToBuilding = false;
        e.entranceId = id;
        e.entrancePoint = e.transform;
    }

    // One door across a run of D cells. It runs along x when the run does (or, for a single cell,
    // when walls flank it in x); otherwise along z.
    private void Door(int x, int z, HashSet<(int, int)> done)
    {
        int nx = 1, nz = 1;
        while (At(x + nx, z) == 'D') nx++;
        while (At(x, z + nz) == 'D') nz++;
        bool alongX = nx > 1 || (nz == 1 && (At(x - 1, z) == '#' || At(x + 1, z) == '#'));
        int n = alongX ? nx : nz;
        for (int i = 0; i < n; i++) done.Add(alongX ? (x + i, z) : (x, z + i));
        Vector3 centre = (Cell(x, z) + (alongX ? Cell(x + n - 1, z) : Cell(x, z + n - 1))) * 0.5f;

        var go = Place(new GameObject("Door"), centre);
        // Local x runs along the gap, local z across it.
        go.transform.rotation = alongX ? Quaternion.identity : Quaternion.Euler(0f, 90f, 0f);
        var solid = go.AddComponent<BoxCollider>();
        solid.center = new Vector3(0f, 1f, 0f);
        solid.size = new Vector3(n, 2f, 0.2f);
        var trigger = go.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0f, 1f, 0f);
        trigger.size = new Vector3(n, 2f, 3f);
        var obstacle = go.AddComponent<NavMeshObstacle>();
        obstacle.shape = NavMeshObstacleShape.Box;
        obstacle.center = new Vector3(0f, 1f, 0f);
        obstacle.size = new Vector3(n, 2f, 0.2f);
        obstacle.carving = false;
        go.AddComponent<AudioSource>();
        go.AddComponent<AnimatedObjectTrigger>();
        var no = go.AddComponent<NetworkObject>();
        // Added last: its Awake picks up the parts above.
        Doors.Add(go.AddComponent<DoorLock>());
        no.Spawn();
    }

    private static NetworkObject Spawn(GameObject go)
    {
        var no = go.AddComponent<NetworkObject>();
        no.Spawn();
        return no;
    }

    private static T Enemy<T>(string name, Vector3 at, string typeName, int clips) where T : EnemyAI
    {
        var go = Place(new GameObject(name), at);
        var agent = go.AddComponent<NavMeshAgent>();
        var ai = go.AddComponent<T>();
        ai.agent = agent;
        ai.creatureAnimator = go.AddComponent<Animator>();
        ai.creatureSFX = go.AddComponent<AudioSource>();
        ai.creatureVoice = go.AddComponent<AudioSource>();
        var eye = new GameObject("Eye");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 2f, 0f);
        ai.eye = eye.transform;
        ai.enemyType = new EnemyType
        {
            enemyName = typeName,
            audioClips = Enumerable.Range(0, clips).Select(i => AudioClip.Create(typeName + i, 44100, 1, 44100, false)).ToArray()
        };
        // The child that hands a player's touch to the enemy and opens doors.
        var collision = new GameObject("Collision") { tag = "Enemy" };
        collision.transform.SetParent(go.transform, false);
        var box = collision.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.size = new Vector3(1f, 2f, 1f);
        box.center = new Vector3(0f, 1f, 0f);
        collision.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        Spawn(go);
        RoundManager.Instance.SpawnedEnemies.Add(ai);
        return ai;
    }

    public ButlerEnemyAI SpawnButler(Vector3 at) => Enemy<ButlerEnemyAI>("Butler", at, "Butler", 2);

    public HoarderBugAI SpawnBug(Vector3 at)
    {
        var bug = Enemy<HoarderBugAI>("HoarderBug", at, "Hoarding bug", 0);
        bug.hitPlayerSFX = AudioClip.Create("BugBite", 22050, 1, 44100, false);
        return bug;
    }

    public ButlerBeesEnemyAI SpawnBees(Vector3 at) => Enemy<ButlerBeesEnemyAI>("ButlerBees", at, "Butler Bees", 0);

    public PlayerControllerB SpawnPlayer(Vector3 at, string name, ulong clientId = 0, bool local = true)
    {
        var go = Place(new GameObject(name) { tag = "Player" }, at);
        var col = go.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = new Vector3(0.6f, 2f, 0.6f);
        col.center = new Vector3(0f, 1f, 0f);
        var cam = new GameObject("Camera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var p = go.AddComponent<PlayerControllerB>();
        p.gameplayCamera = cam.AddComponent<Camera>();
        p.playerUsername = name;
        p.actualClientId = clientId;
        Spawn(go).ChangeOwnership(clientId);

        var sor = StartOfRound.Instance;
        p.playerClientId = (ulong)sor.allPlayerScripts.Length;
        sor.allPlayerScripts = sor.allPlayerScripts.Append(p).ToArray();
        sor.connectedPlayersAmount = sor.allPlayerScripts.Length - 1;
        if (local) GameNetworkManager.Instance.localPlayerController = p;
        return p;
    }

    private static T Item<T>(Vector3 at, string name, bool scrap) where T : GrabbableObject
    {
        var go = Place(new GameObject(name), at);
        var it = go.AddComponent<T>();
        it.mainObjectRenderer = go.AddComponent<MeshRenderer>();
        it.itemProperties = new Item { isScrap = scrap, itemName = name };
        Spawn(go);
        return it;
    }

    public GrabbableObject SpawnScrap(Vector3 at, string name) => Item<GrabbableObject>(at, name, true);

    public GrabbableObject SpawnTool(Vector3 at, string name) => Item<GrabbableObject>(at, name, false);

    public LockPicker SpawnLockPicker(Vector3 at) => Item<LockPicker>(at, "Lockpicker", false);
}
