/*
 * Plain data holders for the Butler behaviour. ButlerState keeps one Butler's memory, BeeState one
 * swarm's, DoorGeo one door's measured pose, Opened and TrapInfo a door's record of a Butler, and
 * BuzzStyle the numbers of one sound. None of these types has logic; every field is public and is
 * read and written from outside. Plugin reaches ButlerState, BeeState and DoorGeo through its
 * Butlers, Bees and Geo tables, which are keyed by the game object without keeping it alive, and
 * it reaches Opened and TrapInfo through the ButlerOpened and Traps dictionaries keyed by
 * DoorLock. Every collection is created with its object and starts empty, and every other field
 * starts at false, zero or null.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    // Everything one Butler remembers: what he is doing, whom he has seen and what they have done.
    internal sealed class ButlerState
    {
        // ---------------- Health, sound and looks ----------------
        public bool HealthSet;
        public bool ShowStalk;
        public bool SoundsLogged;
        public AudioSource Voice;
        public AudioSource Spike;
        public AudioSource Hum;
        public bool SpikeOn;
        public float SpikeStart;
        /// <summary>
        /// BuzzStyle is a struct, so storing one here copies its five numbers, and later changes to
        /// the value it came from do not reach this field.
        /// </summary>
        public BuzzStyle SpikeStyle;
        public float NextLine;
        /// <summary>
        /// This and the other dictionaries throw KeyNotFoundException when indexed by a key that
        /// was never added, so reads need TryGetValue or ContainsKey. Writing by index adds or
        /// overwrites.
        /// </summary>
        public Dictionary<int, int> LastVersion = new Dictionary<int, int>();

        // ---------------- Naughtiness ----------------
        public Dictionary<int, float> Score = new Dictionary<int, float>();
        /// <summary>
        /// A set, so adding a key that is already present leaves it unchanged and Add returns
        /// false.
        /// </summary>
        public HashSet<int> Marked = new HashSet<int>();
        public HashSet<int> NoiseWarned = new HashSet<int>();
        /// <summary>
        /// Keys use the default string comparer, which is ordinal and case-sensitive, so two
        /// spellings of one name are two separate cooldowns.
        /// </summary>
        public Dictionary<string, float> Cooldown = new Dictionary<string, float>();

        // ---------------- Watching ----------------
        public Dictionary<int, float> SeenAt = new Dictionary<int, float>();
        public Dictionary<int, Vector3> SeenPos = new Dictionary<int, Vector3>();
        public Dictionary<int, float> GaveUpAt = new Dictionary<int, float>();
        public Dictionary<int, Vector3> ReachedSeenPos = new Dictionary<int, Vector3>();
        public PlayerControllerB Watching;
        public Vector3 Post;
        public bool HasPost;
        public bool WalkingToPost;
        public bool ChasingLastSeen;
        public DoorLock FollowDoor;
        public int FollowSide;
        public int FollowPid;
        public float FollowAt;
        public float NextObserve;
        public float NextPostSearch;
        public float NextFollowPath;
        public float NextWatchNote;
        public float NextPoliteCheck;
        public float NextPoliteNote;
        public bool BackingOff;
        public float BackOffUntil;
        public float NextBackOffNote;
        public float NextBumpNote;

        // ---------------- Stalking and the attack ----------------
        public bool Stalking;
        public PlayerControllerB StalkTarget;
        public Vector3 StalkLastPos;
        public float AloneSince;
        public bool MurderReady;
        public float NextMurderNote;
        public float NextBlockNote;
        public float MurderSetSpeed;
        public PlayerControllerB MurderVictim;
        public float MurderSeenAt;
        public bool AssistKill;
        public bool Yielding;
        /// <summary>
        /// AvoidSaved records whether SavedAvoid and SavedPriority hold a stored value. Their
        /// defaults, ObstacleAvoidanceType.NoObstacleAvoidance and 0, are also real settings, so
        /// the two fields alone cannot show it.
        /// </summary>
        public bool AvoidSaved;
        public ObstacleAvoidanceType SavedAvoid;
        public int SavedPriority;

        // ---------------- After the kill ----------------
        public int AfterKill;
        public PlayerControllerB AkVictim;
        public float AkStart;
        public float AkStartReal;
        public float AkCleanStart;
        public Vector3 AkKillPos;
        public DoorLock AkDoor;
        public int AkSide;
        public Vector3 AkDrop;
        public Vector3 AkWant;
        public float AkNextPath;
        public bool AkSweeping;
        public int AkRetries;
        /// <summary>
        /// Holds references, not copies. An item Unity destroys stays in the list and compares
        /// equal to null until it is removed.
        /// </summary>
        public List<GrabbableObject> CarriedItems = new List<GrabbableObject>();
        public DoorLock MaintDoor;
        public int MaintSide;
        public Vector3 MaintDrop;
        public bool HasFavSpot;
        public Vector3 FavSpot;
        public RoundManager FavRound;

        // ---------------- Doors and locks ----------------
        public int ActionKind;
        public DoorLock ActionDoor;
        public float ActionAt;
        public PlayerControllerB ActionVictim;
        public bool ActionBody;
        public bool ActionQuiet;
        public HashSet<DoorLock> MyLocks = new HashSet<DoorLock>();
        public DoorLock LockedDoor;
        public PlayerControllerB LockedVictim;
        public float VictimGoneAt;
        public DoorLock UnlockTarget;
        public float UnlockStart;
        public bool UnlockAnyway;
        public float NextUnlockPath;
        public DoorLock TrapDoor;
        public int TrapSide;
        public PlayerControllerB TrapTarget;
        public float TrapStart;
        public float NextTrapPath;
        public DoorLock ChoreDoor;
        public float ChoreStart;
        public float NextChoreScan;
        public float NextChorePath;
        public DoorLock ForcedDoor;
        public float ForeignTrapSince;
        public float NextStuckCheck;
        public float NextLockCheck;
        public float NextLockedInCheck;
        public float StuckSince;
        public Vector3 StuckPos;

        // ---------------- Waiting at the exit ----------------
        public PlayerControllerB ExitWaitTarget;
        public Vector3 ExitWaitPos;
        public float ExitWaitStart;
        public float ExitWaitArrived;
        public float NextExitPath;

        // ---------------- Loot ----------------
        public GrabbableObject LootItem;
        public bool LootCarrying;
        public float LootStart;
        /// <summary>
        /// A List, so unlike MyLocks it accepts the same item twice and keeps the order of adding.
        /// </summary>
        public List<GrabbableObject> LootPile = new List<GrabbableObject>();
        public float NextLootLook;

        // ---------------- Bugs and dead monsters ----------------
        public HoarderBugAI HuntBug;
        public float HuntStart;
        public bool BugKnife;
        public float NextSwat;
        public float NextBugLook;
        public float NextBugShout;
        public float SwatSweepUntil;
        public List<HoarderBugAI> BugKills = new List<HoarderBugAI>();
        public List<Vector3> BugKillSpots = new List<Vector3>();
        public int BugAfter;
        public float BugAfterStart;
        public float BugPhaseAt;
        public bool BugCollecting;
        public List<GrabbableObject> LostFound = new List<GrabbableObject>();
        public int LostIndex;
        public EnemyAI Corpse;
        public float CorpseStart;
        public float CorpseSweep;
        public float NextCorpseLook;

        // ---------------- Rounds ----------------
        public bool Patrolling;
        public Vector3 PatrolSpot;
        public float PatrolStart;
        public float PatrolPauseUntil;
        public float NextPatrolPick;
        public float NextPatrolPath;
        public float NextPatrolNote;
        public List<Vector3> PatrolVisited = new List<Vector3>();

        // ---------------- Chats ----------------
        public ButlerEnemyAI ChatWith;
        public bool ChatLeader;
        public Vector3 ChatSpot;
        public bool ChatSettled;
        public float ChatStart;
        public int ChatStep;
        public bool ChatShared;
        public float ChatNextLineAt;
        public float NextChatLook;
    }

    // The guarded spot of a swarm from a dead Butler.
    internal sealed class BeeState
    {
        public Vector3 Center;
        /// <summary>
        /// Center's default, Vector3.zero, is also a valid position, so HasCenter is the only sign
        /// that Center was set.
        /// </summary>
        public bool HasCenter;
        public PlayerControllerB Target;
        public float NextWander;
    }

    // Where a door stands and which way it faces, worked out from its closed pose.
    internal sealed class DoorGeo
    {
        public bool Seen;
        public bool StartLocked;
        public bool Ready;
        public Vector3 Center;
        public Vector3 Normal;
    }

    // A door a Butler opened, and the side he came from.
    internal sealed class Opened
    {
        public ButlerEnemyAI Butler;
        public float At;
        public int Side;
        public float AwayAt;
    }

    // A door a Butler locked with a player inside.
    internal sealed class TrapInfo
    {
        public ButlerEnemyAI Owner;
        public PlayerControllerB Victim;
    }

    // The shape of one buzz: height over baseline, loudness at fullest, duration (s), attack (s),
    // tremolo rate (Hz; 0 = none).
    internal struct BuzzStyle
    {
        public float Pitch;
        public float Vol;
        public float Attack;
        public float Dur;
        public float Trem;

        /// <summary>
        /// Arguments come as pitch, vol, dur, attack, trem, while the fields declare Attack before
        /// Dur. Positional calls follow the constructor: new BuzzStyle(1f, 0.5f, 2f, 0.1f, 0f)
        /// gives Dur 2 and Attack 0.1.
        /// </summary>
        public BuzzStyle(float pitch, float vol, float dur, float attack, float trem)
        {
            Pitch = pitch;
            Vol = vol;
            Attack = attack;
            Dur = dur;
            Trem = trem;
        }
    }
}
