/*
 * Static tables of the Plugin class, one copy for the whole process and so shared by every Butler.
 * They hold the spoken lines and their voice-file prefixes, the door-action codes, per-object
 * state, door, loot, bug, sound and chat records, reusable NavMesh paths and handles to the game's
 * non-public members. A Line value indexes Lines, VoicePrefix and VoiceClips alike, so all three
 * must keep the same order. Everything here is set up once, by the static field initialisers, and
 * that is also when the reflection handles are looked up by name.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---------------- His lines ----------------

        // Chat through Greet stay together: IsChatLine relies on it.
        internal enum Line
        {
            /// <summary>
            /// Members count from 0 in declaration order, Loot 0 to Greet 30, and serve as indexes.
            /// Line.Door is 8, so it picks Lines[8], the barn line, and VoicePrefix[8], "door".
            /// Chat is 22 and Greet 30. A new line must go in at the same position in the enum,
            /// Lines and VoicePrefix, or every later index shifts.
            /// </summary>
            Loot, LootKept, LootBack, NoiseWarning, Noise, Bump, Sprint, Litter, Door, Lockpick,
            Marked, Hit, Trap, Murder, Clean, LockBody, Bug, BugDead, Intruder, IntruderBody,
            WarnedMaint, WarnedMaintYoureAlsoObserved,
            Chat, ChatOpener, ChatReply, ChatObserved, ChatMarkedNear, ChatMarked, ChatGossip, ChatPlayerGossip, Greet
        }

        // What he says, in Line order.
        private static readonly string[] Lines =
        {
            "I believe that belongs to the house. Kindly put it back.",
            "You are still holding the master's property. Noted.",
            "There. Everything in its proper place.",
            "A little quieter, if you please.",
            "I did ask for quiet. Noted.",
            "Mind where you are going, if you would.",
            "One does not run indoors.",
            "Your tool, I believe. It does not live on the floor.",
            "The door. Were you raised in a barn?",
            "Picking the locks of the house. How very common.",
            "I shall remember you.",
            "I beg your pardon!",
            "Do make yourself comfortable. You shan't be leaving.",
            "Time to tidy up.",
            "What a dreadful mess.",
            "There. No one need be disturbed.",
            "Vermin. In this house.",
            "And stay out.",
            "We have a visitor.",
            "Ah. You have found the cellar.",
            "This room is for staff only.",
            "Staff only. And I have seen what you have seen.",
            "Hmm.",
            "Good evening.",
            "Good evening to you.",
            "The guests seem well enough behaved.",
            "One of them wants watching.",
            "One of them is marked, you know.",
            "Frightful lot this evening.",
            "Have you met that one? Dreadful manners.",
            "Ah, hello."
        };

        // The start of each line's voice files, in Line order, lower case.
        private static readonly string[] VoicePrefix =
        {
            "loot", "lootkept", "lootback", "noisewarning", "noise", "bump", "sprint", "litter", "door", "lockpick",
            "marked", "hit", "trap", "murder", "clean", "lockbody", "bug", "bugdead", "intruder", "intruderbody",
            "warnedmaint", "warnedmaintyourealsoobserved",
            "chat", "chatopener", "chatreply", "chatobserved", "chatmarkednear", "chatmarked", "chatgossip", "chatplayergossip", "greet"
        };

        // The door-action kinds StartAction takes.
        private static class Act
        {
            /// <summary>
            /// Plain int constants; no kind uses 0.
            /// </summary>
            public const int Close = 1;
            public const int CloseLock = 2;
            public const int Lock = 3;
            public const int Unlock = 4;
        }

        // ---------------- Tables shared by every Butler ----------------

        private static readonly ConditionalWeakTable<ButlerEnemyAI, ButlerState> Butlers = new ConditionalWeakTable<ButlerEnemyAI, ButlerState>();
        /// <summary>
        /// Like Butlers above, these tables attach one state object to a game object without
        /// keeping it alive. Once the key object is garbage-collected its entry goes with it, so no
        /// code has to remove entries. A Unity Destroy alone does not free the managed object while
        /// a strong reference, such as one in AliveButlers, still holds it.
        /// </summary>
        private static readonly ConditionalWeakTable<ButlerBeesEnemyAI, BeeState> Bees = new ConditionalWeakTable<ButlerBeesEnemyAI, BeeState>();
        private static readonly ConditionalWeakTable<DoorLock, DoorGeo> Geo = new ConditionalWeakTable<DoorLock, DoorGeo>();
        /// <summary>
        /// One shared DoorGeo with every field at its default: Seen, StartLocked and Ready false,
        /// Center and Normal zero. Being a single object, any write to it would be seen wherever it
        /// is held.
        /// </summary>
        private static readonly DoorGeo NoGeo = new DoorGeo();
        /// <summary>
        /// This list and the dictionaries and sets below hold strong references, so their entries,
        /// destroyed Unity objects included, stay until removed or cleared.
        /// </summary>
        private static readonly List<ButlerEnemyAI> AliveButlers = new List<ButlerEnemyAI>();

        // Doors
        private static readonly List<DoorLock> AllDoors = new List<DoorLock>();
        private static readonly Dictionary<DoorLock, DoorLock> Twins = new Dictionary<DoorLock, DoorLock>();
        private static readonly HashSet<DoorLock> IgnoredDoors = new HashSet<DoorLock>();
        private static readonly HashSet<DoorLock> BodyRooms = new HashSet<DoorLock>();
        private static readonly Dictionary<DoorLock, Opened> ButlerOpened = new Dictionary<DoorLock, Opened>();
        private static readonly Dictionary<DoorLock, float> NoReopenUntil = new Dictionary<DoorLock, float>();
        /// <summary>
        /// A Dictionary holds one value per key, so each int key keeps one door-and-side pair at a
        /// time, and storing another replaces it.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<DoorLock, int>> PlayerDoorSide = new Dictionary<int, KeyValuePair<DoorLock, int>>();
        private static readonly Dictionary<ButlerEnemyAI, KeyValuePair<DoorLock, int>> ButlerDoorSide = new Dictionary<ButlerEnemyAI, KeyValuePair<DoorLock, int>>();
        private static readonly Dictionary<DoorLock, KeyValuePair<int, float>> LastCrossed = new Dictionary<DoorLock, KeyValuePair<int, float>>();
        private static readonly Dictionary<DoorLock, int> LastCrossSide = new Dictionary<DoorLock, int>();
        private static readonly Dictionary<DoorLock, float> OpenedAt = new Dictionary<DoorLock, float>();
        private static readonly Dictionary<DoorLock, bool> WasOpen = new Dictionary<DoorLock, bool>();
        private static readonly Dictionary<DoorLock, TrapInfo> Traps = new Dictionary<DoorLock, TrapInfo>();

        // Loot and naughtiness
        private static readonly Dictionary<GrabbableObject, Vector3> LootHome = new Dictionary<GrabbableObject, Vector3>();
        private static readonly HashSet<GrabbableObject> Stashed = new HashSet<GrabbableObject>();
        private static readonly HashSet<GrabbableObject> EverMoved = new HashSet<GrabbableObject>();
        private static readonly List<GrabbableObject> LootList = new List<GrabbableObject>();
        /// <summary>
        /// The value type is object, so any marker can be attached. As with the tables above, no
        /// item is kept alive by being here.
        /// </summary>
        private static readonly ConditionalWeakTable<GrabbableObject, object> Touched = new ConditionalWeakTable<GrabbableObject, object>();
        private static readonly Dictionary<LockPicker, PlayerControllerB> PickerOwner = new Dictionary<LockPicker, PlayerControllerB>();
        private static readonly Dictionary<int, List<GrabbableObject>> LastSlots = new Dictionary<int, List<GrabbableObject>>();
        private static readonly Dictionary<int, Vector3> LastPos = new Dictionary<int, Vector3>();
        private static readonly List<PendingDrop> Drops = new List<PendingDrop>();
        private static readonly List<OpenDoor> Doors = new List<OpenDoor>();
        private static readonly List<PendingLoot> PendingLoots = new List<PendingLoot>();
        private static readonly Dictionary<int, float> MaintCaughtUntil = new Dictionary<int, float>();

        // Bugs
        private static readonly Dictionary<HoarderBugAI, ButlerEnemyAI> BugFights = new Dictionary<HoarderBugAI, ButlerEnemyAI>();
        private static readonly Dictionary<HoarderBugAI, float> NextBite = new Dictionary<HoarderBugAI, float>();
        private static readonly Dictionary<HoarderBugAI, float> DespawnAt = new Dictionary<HoarderBugAI, float>();

        // Sound
        private static readonly List<AudioClip> Whispers = new List<AudioClip>();
        /// <summary>
        /// Sized from VoicePrefix, one clip list per Line. Static initialisers in one file run in
        /// text order, so VoicePrefix must stay above this field, or it is still null here and the
        /// type initialiser throws. The array's slots start null until lists are put in them.
        /// </summary>
        private static readonly List<AudioClip>[] VoiceClips = new List<AudioClip>[VoicePrefix.Length];
        private static readonly Dictionary<ulong, float> LocalHeat = new Dictionary<ulong, float>();
        private static readonly Dictionary<long, float> HeatSent = new Dictionary<long, float>();

        // Butlers among themselves
        private static readonly Dictionary<long, float> PairNextChat = new Dictionary<long, float>();
        private static readonly Dictionary<long, float> ChatSkipNoted = new Dictionary<long, float>();
        private static readonly Dictionary<ButlerEnemyAI, float> JoinTried = new Dictionary<ButlerEnemyAI, float>();

        // Paths reused between calls, and the exits of the level
        private static readonly List<Vector3> exitCache = new List<Vector3>();
        private static float exitCacheAt;
        /// <summary>
        /// These paths are static, so one NavMeshPath serves every Butler. Its corners hold only
        /// until the next calculation into the same object.
        /// </summary>
        private static readonly NavMeshPath PatrolPath = new NavMeshPath();
        private static readonly NavMeshPath PostPath = new NavMeshPath();
        private static readonly NavMeshPath MaintPath = new NavMeshPath();

        // ---------------- The game's own members, by reflection ----------------

        private static readonly FieldInfo SweepTimerField = AccessTools.Field(typeof(ButlerEnemyAI), "sweepTimer");
        private static readonly FieldInfo IsSweepingField = AccessTools.Field(typeof(ButlerEnemyAI), "isSweeping");
        /// <summary>
        /// Invoke on these method handles needs the target instance and an object array matching
        /// the method's parameters. A wrong count throws TargetParameterCountException.
        /// </summary>
        private static readonly MethodInfo SweepRpc = AccessTools.Method(typeof(ButlerEnemyAI), "SetSweepingServerRpc");
        private static readonly FieldInfo KilledLastField = AccessTools.Field(typeof(ButlerEnemyAI), "killedLastTarget");
        private static readonly MethodInfo KilledFalseRpc = AccessTools.Method(typeof(ButlerEnemyAI), "ClearKilledTargetServerRpc");
        private static readonly MethodInfo MadlyRpc = AccessTools.Method(typeof(ButlerEnemyAI), "SetMadlySearchingServerRpc");
        private static readonly FieldInfo LastDamageField = AccessTools.Field(typeof(ButlerEnemyAI), "timeAtLastDamage");
        private static readonly FieldInfo IdleSpeedField = AccessTools.Field(typeof(ButlerEnemyAI), "idleSpeed");
        private static readonly FieldInfo CheckingTimeField = AccessTools.Field(typeof(ButlerEnemyAI), "checkingTime");
        private static readonly FieldInfo BerserkField = AccessTools.Field(typeof(ButlerEnemyAI), "berserkTimer");
        private static readonly FieldInfo AmbienceField1 = AccessTools.Field(typeof(ButlerEnemyAI), "ambience1");
        private static readonly FieldInfo AmbienceField2 = AccessTools.Field(typeof(ButlerEnemyAI), "ambience2");
        private static readonly FieldInfo BuzzingField = AccessTools.Field(typeof(ButlerEnemyAI), "buzzing");
        private static readonly MethodInfo OwnershipRpc = AccessTools.Method(typeof(ButlerEnemyAI), "SwitchOwnershipAndSetToStateServerRpc");
        /// <summary>
        /// Looked up on EnemyAI, so each handle works for any EnemyAI subclass.
        /// </summary>
        private static readonly MethodInfo SwitchStateLocal = AccessTools.Method(typeof(EnemyAI), "SwitchToBehaviourStateOnLocalClient");
        private static readonly MethodInfo ChangeOwnerMethod = AccessTools.Method(typeof(EnemyAI), "ChangeOwnershipOfEnemy");
        /// <summary>
        /// GetValue returns object, so a bool field comes back boxed and must be cast.
        /// </summary>
        private static readonly FieldInfo DoorOpenedField = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
        private static readonly FieldInfo ObstacleField = AccessTools.Field(typeof(DoorLock), "navMeshObstacle");
        private static readonly FieldInfo LockSfxField = AccessTools.Field(typeof(DoorLock), "doorLockSFX");
        private static readonly FieldInfo UnlockClipField = AccessTools.Field(typeof(DoorLock), "unlockSFX");
        private static readonly MethodInfo OpenDoorRpc = AccessTools.Method(typeof(DoorLock), "OpenDoorAsEnemyServerRpc");
        private static readonly MethodInfo CloseDoorRpc = AccessTools.Method(typeof(DoorLock), "CloseDoorNonPlayerServerRpc");
        private static readonly MethodInfo UnlockDoorRpc = AccessTools.Method(typeof(DoorLock), "UnlockDoorServerRpc");
        private static readonly MethodInfo LockDoorMethod = AccessTools.Method(typeof(DoorLock), "LockDoor");
        private static readonly FieldInfo AnimBoolField = AccessTools.Field(typeof(AnimatedObjectTrigger), "boolValue");
        private static readonly MethodInfo AnimNonPlayer = AccessTools.Method(typeof(AnimatedObjectTrigger), "TriggerAnimationNonPlayer");
        private static readonly MethodInfo ChatMethod = AccessTools.Method(typeof(HUDManager), "AddChatMessage");
        private static readonly FieldInfo MoveTowardsField = AccessTools.Field(typeof(ButlerBeesEnemyAI), "moveTowardsDestination");
        private static readonly FieldInfo DestinationField = AccessTools.Field(typeof(ButlerBeesEnemyAI), "destination");
        private static readonly FieldInfo MovingToPlayerField = AccessTools.Field(typeof(ButlerBeesEnemyAI), "movingTowardsTargetPlayer");
        private static readonly FieldInfo BeeSearchField = AccessTools.Field(typeof(ButlerBeesEnemyAI), "searchForPlayers");
    }
}
