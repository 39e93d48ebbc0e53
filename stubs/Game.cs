// Stand-in for the game's own classes (enemies, players, doors, items, round managers).
// Not the game: only the members the plug-in and the host's part use, with just enough
// vanilla behaviour for the plug-in's jobs to run. Patched methods are NoInlining so a
// Harmony patch is never bypassed.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType
{
    public string enemyName;
    public AudioClip[] audioClips;
}

public class AISearchRoutine
{
    public bool inProgress;
}

public class EnemyAI : NetworkBehaviour
{
    public int currentBehaviourStateIndex;
    public PlayerControllerB targetPlayer;
    public bool isEnemyDead;
    public int enemyHP = 3;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX, creatureVoice;
    public EnemyType enemyType;
    public Transform eye;
    public float openDoorSpeedMultiplier = 1f;
    public float stunNormalizedTimer;
    public bool inSpecialAnimation, isOutside;
    public GameObject[] allAINodes;
    public float AIIntervalTime = 0.2f;
    public bool movingTowardsTargetPlayer, moveTowardsDestination;
    public Vector3 destination;

    private float aiTimer;
    private Vector3 lastSetDestination;

    public virtual void Start()
    {
        if (agent == null) agent = GetComponent<NavMeshAgent>();
        if (RoundManager.Instance != null) allAINodes = RoundManager.Instance.insideAINodes;
    }

    public virtual void Update()
    {
        if (isEnemyDead) return;
        aiTimer -= Time.deltaTime;
        if (aiTimer <= 0f)
        {
            aiTimer = AIIntervalTime;
            DoAIInterval();
        }
        if (movingTowardsTargetPlayer && targetPlayer != null)
        {
            destination = targetPlayer.transform.position;
            moveTowardsDestination = true;
        }
        if (moveTowardsDestination && agent != null && agent.enabled && agent.isOnNavMesh)
        {
            // Re-path only when the goal moved or the agent has lost its path.
            if (!agent.hasPath || Vector3.Distance(destination, lastSetDestination) > 0.1f)
            {
                lastSetDestination = destination;
                agent.SetDestination(destination);
            }
        }
    }

    public virtual void DoAIInterval()
    {
    }

    /// <summary>
    /// In this stub a switch only sets the local index; in the game, SwitchToBehaviourState also
    /// sends the new state to the other clients by RPC, and only
    /// SwitchToBehaviourStateOnLocalClient stays local.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchToBehaviourState(int stateIndex)
    {
        SwitchToBehaviourStateOnLocalClient(stateIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchToBehaviourStateOnLocalClient(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
    }

    public void ChangeOwnershipOfEnemy(ulong newOwnerClientId)
    {
        NetworkObject.ChangeOwnership(newOwnerClientId);
    }

    public void KillEnemyOnOwnerClient()
    {
        KillEnemy();
    }

    public virtual void KillEnemy()
    {
        isEnemyDead = true;
        if (agent != null) agent.enabled = false;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null,
        bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
    }

    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public bool SetDestinationToPosition(Vector3 position, bool checkForPath = false)
    {
        if (checkForPath)
        {
            var path = new NavMeshPath();
            if (!NavMesh.CalculatePath(transform.position, position, NavMesh.AllAreas, path)
                || path.status != NavMeshPathStatus.PathComplete)
                return false;
        }
        moveTowardsDestination = true;
        movingTowardsTargetPlayer = false;
        destination = position;
        return true;
    }

    public void SetMovingTowardsTargetPlayer(PlayerControllerB playerScript)
    {
        movingTowardsTargetPlayer = true;
        targetPlayer = playerScript;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search != null) search.inProgress = false;
    }

    public void SyncPositionToClients()
    {
        // Nothing to send: there is no real network here.
    }
}

public class ButlerEnemyAI : EnemyAI
{
    public bool madlySearchingForPlayers;

    // Private members the plug-in reads and writes by reflection.
#pragma warning disable CS0169, CS0414
    private float sweepTimer;
    private bool isSweeping;
    private bool killedLastTarget;
    private float timeAtLastDamage;
    private float idleSpeed = 3.5f;
    private float checkingTime;
    private float berserkTimer;
    private AudioSource ambience1, ambience2, buzzing;
#pragma warning restore CS0169, CS0414

    private float lastStabTime = -1f;
    private float chaseTimer;

    private void Awake()
    {
        ambience1 = ChildSource("Ambience1");
        ambience2 = ChildSource("Ambience2");
        buzzing = ChildSource("Buzzing");
        buzzing.clip = AudioClip.Create("ButlerBuzzing", 88200, 1, 44100, false);
        buzzing.loop = true;
    }

    private AudioSource ChildSource(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<AudioSource>();
    }

    public override void Start()
    {
        base.Start();
        enemyHP = 2;
        if (agent != null) agent.speed = idleSpeed;
        buzzing.Play();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (isEnemyDead) return;
        if (berserkTimer > 0f) berserkTimer -= Time.deltaTime;
        // Only the murder state steers here; in the others the plug-in drives the agent.
        if (currentBehaviourStateIndex != 2 || targetPlayer == null) return;
        if (targetPlayer.isPlayerDead)
        {
            killedLastTarget = true;
            targetPlayer = null;
            return;
        }
        if (agent == null || !agent.enabled) return;
        agent.speed = 7f;
        chaseTimer -= Time.deltaTime;
        if (chaseTimer <= 0f)
        {
            chaseTimer = AIIntervalTime;
            agent.SetDestination(targetPlayer.transform.position);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnCollideWithPlayer(Collider other)
    {
        if (currentBehaviourStateIndex != 2 || isEnemyDead) return;
        var player = other.GetComponent<PlayerControllerB>();
        if (player == null || player.isPlayerDead || (targetPlayer != null && player != targetPlayer)) return;
        // A short cooldown between stabs.
        if (Time.realtimeSinceStartup - lastStabTime < 0.25f) return;
        lastStabTime = Time.realtimeSinceStartup;
        player.DamagePlayer(10);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        timeAtLastDamage = Time.realtimeSinceStartup;
        if (playerWhoHit != null && hitID != -1) berserkTimer = 3f;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchOwnershipAndSetToStateServerRpc(int state, ulong newOwner, float overrideSpeed = -1f)
    {
        ChangeOwnershipOfEnemy(newOwner);
        SwitchToBehaviourStateOnLocalClient(state);
    }

    /// <summary>
    /// This ServerRpc and the others here are plain methods that change state at once on whichever
    /// peer calls them. In Netcode, a method marked as a ServerRpc runs on the server, not on the
    /// calling client.
    /// </summary>
    private void SetSweepingServerRpc(bool sweeping)
    {
        isSweeping = sweeping;
        if (creatureAnimator != null) creatureAnimator.SetBool("Sweeping", sweeping);
    }

    private void ClearKilledTargetServerRpc()
    {
        killedLastTarget = false;
    }

    private void SetMadlySearchingServerRpc(bool searching)
    {
        madlySearchingForPlayers = searching;
    }
}

public class HoarderBugAI : EnemyAI
{
    public float angryTimer;
    public PlayerControllerB angryAtPlayer;
    public AudioClip hitPlayerSFX;

    // Its 3 HP is EnemyAI's default.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (isEnemyDead) return;
        enemyHP -= force;
        if (enemyHP <= 0 && IsOwner) KillEnemyOnOwnerClient();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        if (isEnemyDead) return;
        if (angryTimer > 0f) angryTimer -= AIIntervalTime;
        if (angryTimer > 0f && angryAtPlayer != null && !angryAtPlayer.isPlayerDead)
        {
            SetMovingTowardsTargetPlayer(angryAtPlayer);
            return;
        }
        // Calm: stand still.
        angryAtPlayer = null;
        movingTowardsTargetPlayer = false;
        moveTowardsDestination = false;
        if (currentBehaviourStateIndex == 2) SwitchToBehaviourState(0);
        if (agent != null && agent.enabled && agent.hasPath) agent.ResetPath();
    }
}

public class ButlerBeesEnemyAI : EnemyAI
{
    private AISearchRoutine searchForPlayers = new AISearchRoutine();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Start()
    {
        base.Start();
        enemyHP = 100;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoAIInterval()
    {
        if (isEnemyDead || StartOfRound.Instance == null) return;
        // Chase the nearest living player within 15 m; otherwise search.
        PlayerControllerB best = null;
        float bestDistance = 15f;
        foreach (var p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
            float d = Vector3.Distance(p.transform.position, transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = p;
            }
        }
        if (best != null)
        {
            StopSearch(searchForPlayers);
            SetMovingTowardsTargetPlayer(best);
        }
        else
        {
            movingTowardsTargetPlayer = false;
            targetPlayer = null;
            searchForPlayers.inProgress = true;
        }
    }
}

public class MaskedPlayerEnemy : EnemyAI
{
}

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    private void OnTriggerStay(Collider other)
    {
        var player = other.CompareTag("Player") ? other.GetComponent<PlayerControllerB>() : null;
        if (mainScript != null && player != null && !player.isPlayerDead) mainScript.OnCollideWithPlayer(other);
    }
}

public class DeadBodyInfo : MonoBehaviour
{
    public Rigidbody[] bodyParts;
    public Transform attachedTo;
    public Rigidbody attachedLimb;
    public bool matchPositionExactly;

    private void LateUpdate()
    {
        // The parts are children, so moving the body moves them all.
        if (attachedTo == null || attachedLimb == null) return;
        transform.position += attachedTo.position - attachedLimb.transform.position;
    }
}

public class AnimatedObjectTrigger : MonoBehaviour
{
    public bool boolValue;

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered)
    {
        boolValue = !boolValue;
    }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = !(overrideBool && setBoolFalse) && !boolValue;
    }
}

public class DoorLock : NetworkBehaviour
{
    public bool isLocked;
    public DoorLock twinDoor;

    private bool isDoorOpened;
    private NavMeshObstacle navMeshObstacle;
    private AudioSource doorLockSFX;
    private AudioClip unlockSFX;
    private float enemyDoorMeter;
    private AnimatedObjectTrigger animatedTrigger;
    private Collider solidCollider;

    // The level builder adds every other part of the door first.
    private void Awake()
    {
        navMeshObstacle = GetComponent<NavMeshObstacle>();
        doorLockSFX = GetComponent<AudioSource>();
        unlockSFX = AudioClip.Create("DoorUnlock", 22050, 1, 44100, false);
        animatedTrigger = GetComponent<AnimatedObjectTrigger>();
        foreach (var c in GetComponentsInChildren<Collider>())
        {
            if (!c.isTrigger) solidCollider = c;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTriggerStay(Collider other)
    {
        if (isLocked || isDoorOpened || !other.CompareTag("Enemy")) return;
        var detect = other.GetComponent<EnemyAICollisionDetect>();
        if (detect == null || detect.mainScript == null || detect.mainScript.isEnemyDead) return;
        enemyDoorMeter += Time.deltaTime * detect.mainScript.openDoorSpeedMultiplier;
        if (enemyDoorMeter >= 1f)
        {
            enemyDoorMeter = 0f;
            OpenDoorAsEnemyServerRpc();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        if (isLocked) return;
        bool open = !isDoorOpened;
        if (animatedTrigger != null) animatedTrigger.TriggerAnimation(playerWhoTriggered);
        SetOpen(open);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnlockDoor()
    {
        isLocked = false;
        doorLockSFX.PlayOneShot(unlockSFX);
    }

    public void LockDoor(float timeToLockAfter = 30f)
    {
        isLocked = true;
        navMeshObstacle.carving = true;
    }

    private void OpenDoorAsEnemyServerRpc()
    {
        if (!isLocked) SetOpen(true);
    }

    private void CloseDoorNonPlayerServerRpc()
    {
        SetOpen(false);
    }

    private void UnlockDoorServerRpc()
    {
        UnlockDoor();
    }

    // The solid collider is on only while shut, so a shut door blocks sight and agents.
    private void SetOpen(bool open)
    {
        isDoorOpened = open;
        if (animatedTrigger != null) animatedTrigger.boolValue = open;
        if (solidCollider != null) solidCollider.enabled = !open;
    }
}

public class EntranceTeleport : MonoBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class Item
{
    public bool isScrap;
    public string itemName;
    public float verticalOffset;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool scrapPersistedThroughRounds, isInShipRoom, isInFactory = true, isHeld, isHeldByEnemy, hasBeenHeld;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;
    public bool hasHitGround;
    public float fallTime = 1f;
    public Vector3 startFallingPosition, targetFloorPosition;
    public int floorYRot;
    public MeshRenderer mainObjectRenderer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void GrabItemFromEnemy(EnemyAI enemy)
    {
    }

    public virtual void DiscardItemFromEnemy()
    {
    }

    public void EnablePhysics(bool enable)
    {
        foreach (var c in GetComponentsInChildren<Collider>()) c.enabled = enable;
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            transform.position = parentObject.position;
            return;
        }
        // A fall finishes within one call here. In the game, the item is eased down over several
        // frames while fallTime climbs towards 1.
        if (fallTime >= 1f) return;
        // It lands at once, where it was told to (in its parent's space when it has one).
        if (transform.parent != null) transform.localPosition = targetFloorPosition;
        else transform.position = targetFloorPosition;
        fallTime = 1f;
        hasHitGround = true;
    }
}

public class LockPicker : GrabbableObject
{
    public bool isPickingLock;
    public DoorLock currentlyPickingDoor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceOnDoor(DoorLock doorScript, bool lockPicker1)
    {
        isPickingLock = true;
        currentlyPickingDoor = doorScript;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishPickingLock()
    {
        if (currentlyPickingDoor != null) currentlyPickingDoor.UnlockDoor();
        isPickingLock = false;
    }
}

public class LungProp : GrabbableObject
{
}

public class RagdollGrabbableObject : GrabbableObject
{
}

public class RoundManager : MonoBehaviour
{
    public static RoundManager Instance;
    public GameObject[] insideAINodes = new GameObject[0];
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    private void Awake()
    {
        Instance = this;
    }

    public void DespawnEnemyOnServer(NetworkObject enemyNetworkObject)
    {
        SpawnedEnemies.Remove(enemyNetworkObject.GetComponent<EnemyAI>());
        enemyNetworkObject.Despawn(true);
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Transform bloodObjectsContainer, propsContainer;
    public int collidersAndRoomMaskAndDefault;
    public bool allPlayersDead;
    public int connectedPlayersAmount;

    private void Awake()
    {
        Instance = this;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;

    private void Awake()
    {
        Instance = this;
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public List<string> ChatLines = new List<string>();

    private void Awake()
    {
        Instance = this;
    }

    private void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "", int playerWhoSent = -1, bool dontRepeat = false)
    {
        ChatLines.Add(nameOfUserWhoTyped + ": " + chatMessage);
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory = true;
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public int health = 100;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public Camera gameplayCamera;
        public DeadBodyInfo deadBody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, int causeOfDeath = 0,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            // This stub hurts any player whether or not the local client owns him, and it ignores
            // the sound, RPC, cause-of-death, animation and force arguments. The game returns
            // early unless the local client owns the player.
            if (isPlayerDead) return;
            health -= damageNumber;
            // A blood stain at his feet.
            var blood = new GameObject("Blood");
            blood.transform.position = transform.position;
            if (StartOfRound.Instance != null) blood.transform.SetParent(StartOfRound.Instance.bloodObjectsContainer, true);
            if (health <= 0) KillPlayer();
        }

        private void KillPlayer()
        {
            health = 0;
            isPlayerDead = true;
            var body = new GameObject(playerUsername + " body");
            body.transform.position = transform.position;
            deadBody = body.AddComponent<DeadBodyInfo>();
            deadBody.bodyParts = new[] { BodyPart(body, "Torso", 0.9f), BodyPart(body, "Head", 1.6f), BodyPart(body, "Leg", 0.4f) };
        }

        private static Rigidbody BodyPart(GameObject body, string name, float height)
        {
            var part = new GameObject(name);
            part.transform.SetParent(body.transform, false);
            part.transform.localPosition = new Vector3(0f, height, 0f);
            return part.AddComponent<Rigidbody>();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ConnectClientToPlayerObject()
        {
        }

        // Plain helpers for the host's part: pick up into the first free slot, drop at his feet.
        public void GrabItem(GrabbableObject it)
        {
            int slot = Array.IndexOf(ItemSlots, null);
            if (slot < 0) return;
            ItemSlots[slot] = it;
            it.isHeld = true;
            it.hasBeenHeld = true;
            it.playerHeldBy = this;
            it.parentObject = transform;
        }

        public void DropItem(GrabbableObject it)
        {
            int slot = Array.IndexOf(ItemSlots, it);
            if (slot < 0) return;
            ItemSlots[slot] = null;
            it.isHeld = false;
            it.playerHeldBy = null;
            it.parentObject = null;
            it.transform.position = transform.position + Vector3.up * (it.itemProperties != null ? it.itemProperties.verticalOffset : 0f);
            it.hasHitGround = true;
        }
    }
}
