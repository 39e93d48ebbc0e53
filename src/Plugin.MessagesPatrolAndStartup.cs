using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---- Messages -----------------------------------------------------------

        // A client opened a door; the host handles it for the nearest door lock.
        private static void OnDoor(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong doorId);
            reader.ReadValueSafe(out int unused);

            NetworkManager manager = NetworkManager.Singleton;
            PlayerControllerB player = PlayerByClientId(sender);
            if (manager == null || player == null || !Valid(player)) return;
            // The object id comes from the client. An id not spawned here is ignored.
            if (!manager.SpawnManager.SpawnedObjects.TryGetValue(doorId, out NetworkObject obj)) return;

            DoorLock nearest = null;
            // Starting at 5 m means only a lock within 5 m of the sender can ever be chosen. Among
            // those, the closest wins.
            float best = 5f;
            foreach (DoorLock d in obj.GetComponentsInChildren<DoorLock>())
            {
                float dist = Vector3.Distance(d.transform.position, player.transform.position);
                if (dist < best) { best = dist; nearest = d; }
            }
            if (nearest == null || Vector3.Distance(nearest.transform.position, player.transform.position) > 5f) return;

            HandleDoorOpen(nearest, player);
        }

        // ---- Lockpicking --------------------------------------------------------

        // The PICK's point of view: remember who is holding it when it is placed on a door.
        internal static void PlacePickerPrefix(LockPicker __instance)
        {
            if (__instance == null || __instance.playerHeldBy == null) return;
            // Add throws for a pick that is already recorded, so the earlier entry is dropped
            // first. Placing the same pick again simply replaces its owner.
            PickerOwner.Remove(__instance);
            PickerOwner.Add(__instance, __instance.playerHeldBy);
        }

        // The only code that runs exactly when a pick succeeds (FinishPickingLock), so it
        // judges the finished pick rather than an approximation: a pick still in progress counts
        // for nothing. A Butler close enough to hear it, or who sees the picker, takes note.
        internal static void FinishPickPrefix(LockPicker __instance)
        {
            // An exception escaping a Harmony prefix would propagate out of the patched method, so
            // everything is caught and only logged.
            try
            {
                if (!IsHost || __instance == null || !__instance.isPickingLock) return;
                if (__instance.currentlyPickingDoor == null) return;

                // Whoever picked it, ACTUALLY picked it: the player who put it down when they began,
                // not whoever happens to be holding the pick at the end of it. Removed once read, so
                // a pick can never score twice.
                if (!PickerOwner.TryGetValue(__instance, out PlayerControllerB picker)) return;
                // The entry is removed before the picker is checked, so a pick whose owner has
                // since become invalid is still used up and cannot score later.
                PickerOwner.Remove(__instance);
                if (picker == null || !Valid(picker)) return;

                Vector3 door = __instance.currentlyPickingDoor.transform.position;
                RefreshButlers();
                foreach (ButlerEnemyAI ai in AliveButlers)
                {
                    if (ai.currentBehaviourStateIndex == 2) continue;
                    // Either condition is enough: within HearingRange of the door, or able to see
                    // the picker from any distance.
                    if (Vector3.Distance(ai.transform.position, door) > HearingRange.Value
                        && !Sees(Butlers.GetOrCreateValue(ai), picker))
                        continue;

                    AddNaughty(ai, picker, LockpickPoints.Value, "picked a lock", Line.Lockpick);
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Butler lockpick check failed: " + e.Message);
            }
        }

        // ---- Being hit ----------------------------------------------------------

        // He remembers who hit him.
        internal static void HitPostfix(ButlerEnemyAI __instance, PlayerControllerB playerWhoHit)
        {
            if (!IsHost || __instance == null || playerWhoHit == null) return;

            ButlerState s = Butlers.GetOrCreateValue(__instance);
            Mark(__instance, s, playerWhoHit, "hit him");

            // He speaks only if the hit left him alive. force skips the cooldown so every hit gets
            // a reply.
            if (!__instance.isEnemyDead && __instance.enemyHP > 0)
                Say(__instance, Line.Hit, force: true);
        }

        // ---- Speech -------------------------------------------------------------

        private static PlayerControllerB LocalPlayer
        {
            // Null before the game's network manager exists, and callers must handle that.
            get { return GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController; }
        }

        private static void Say(ButlerEnemyAI butler, Line line, bool force)
        {
            if (butler == null || butler.isEnemyDead) return;

            ButlerState s = Butlers.GetOrCreateValue(butler);
            if (!force && Time.time < s.NextLine) return;

            // Variant picked once, shown to everyone and then held - so his mouth and his subtitle agree.
            int variant = PickVersion(s, (int)line);
            // The cooldown is the line's length plus one second, but never under 2.5 s. A 1.2 s
            // line blocks the next for 2.5 s, a 4 s line for 5 s. Forced lines still move NextLine
            // forward.
            s.NextLine = Time.time + Mathf.Max(LineGap, LineLength((int)line, variant) + 1f);

            ShowLine(butler, (int)line);
            Express(butler, (int)line, variant);

            NetworkManager manager = NetworkManager.Singleton;
            // Only the server broadcasts. On a client, Say shows the line locally and nothing is
            // sent.
            if (manager == null || !manager.IsServer) return;

            foreach (ulong id in manager.ConnectedClientsIds)
            {
                // The host already showed and voiced the line just above, so it skips itself.
                if (id == manager.LocalClientId) continue;
                // Holds a ulong and two ints (16 bytes) within the 24 allocated. A new writer is
                // made for each client.
                using (FastBufferWriter writer = new FastBufferWriter(24, Allocator.Temp))
                {
                    ulong butlerID = butler.NetworkObjectId;
                    writer.WriteValueSafe(butlerID);
                    int l = (int)line;
                    writer.WriteValueSafe(l);
                    writer.WriteValueSafe(variant);
                    manager.CustomMessagingManager.SendNamedMessage(SayMsg, id, writer, NetworkDelivery.Reliable);
                }
            }
        }

        // Subtitle for the local player, if he is alive and close enough to the Butler.
        private static void ShowLine(ButlerEnemyAI butler, int line)
        {
            try
            {
                // The index comes off the network in OnSay, so it is bounds-checked against Lines
                // before use.
                if (!ShowRemarks.Value || line < 0 || line >= Lines.Length) return;

                PlayerControllerB me = LocalPlayer;
                if (me == null || me.isPlayerDead || butler == null) return;
                if (Vector3.Distance(me.transform.position, butler.transform.position) > RemarkRange) return;

                // The argument list must match the reflected method's parameters exactly, or
                // Invoke throws.
                if (HUDManager.Instance != null && ChatMethod != null)
                    ChatMethod.Invoke(HUDManager.Instance, new object[] { Lines[line], "Butler", -1, false });
            }
            catch { }
        }

        // ---- Messages: timing ---------------------------------------------------

        // Register as soon as we are connected. After disconnecting and rejoining the game has a new
        // messaging manager, so the handlers must be registered onto it again.
        internal static void ConnectPostfix()
        {
            EnsureHandlers();
        }

        // Watches the messaging manager itself: whenever it has changed, everything here that
        // described the previous session is cleared and the handlers are registered again. When
        // nothing has changed, it does nothing.
        private static void EnsureHandlers()
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null) return;

            CustomMessagingManager cm = manager.CustomMessagingManager;
            // Reference comparison: the same manager means the handlers are already registered,
            // which makes this safe to call repeatedly.
            if (cm == registeredFor) return;
            registeredFor = cm;

            // A new session is under way: everything remembered about the last one is now wrong.
            LastSlots.Clear();
            LastPos.Clear();
            Drops.Clear();
            Doors.Clear();
            ResetDoors();
            ResetLoot();
            ResetBugs();
            ResetSocial();
            ResetBuzz();
            PendingLoots.Clear();

            cm.RegisterNamedMessageHandler(SayMsg, OnSay);
            cm.RegisterNamedMessageHandler(LockMsg, OnLock);
            cm.RegisterNamedMessageHandler(HealthMsg, OnHealth);
            cm.RegisterNamedMessageHandler(StalkMsg, OnStalk);
            cm.RegisterNamedMessageHandler(CarryMsg, OnCarry);
            cm.RegisterNamedMessageHandler(CleanMsg, OnClean);
            cm.RegisterNamedMessageHandler(ItemMsg, OnItem);
            cm.RegisterNamedMessageHandler(SwatMsg, OnSwat);
            cm.RegisterNamedMessageHandler(SayTextMsg, OnSayText);
            cm.RegisterNamedMessageHandler(HeatMsg, OnHeat);
            // Noise, bump and door messages are requests from clients to the host, so only the
            // server listens for them.
            if (manager.IsServer)
            {
                cm.RegisterNamedMessageHandler(NoiseMsg, OnNoise);
                cm.RegisterNamedMessageHandler(BumpMsg, OnBump);
                cm.RegisterNamedMessageHandler(DoorMsg, OnDoor);
            }

            Log.LogInfo("Messages registered (" + (manager.IsServer ? "host" : "client") + ").");
        }

        private static void SendToHost(string msg, ButlerEnemyAI butler, int value)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || manager.CustomMessagingManager == null) return;

            // Holds a ulong and an int (12 bytes) within the 16 allocated.
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                ulong id = butler.NetworkObjectId;
                writer.WriteValueSafe(id);
                writer.WriteValueSafe(value);
                manager.CustomMessagingManager.SendNamedMessage(msg, NetworkManager.ServerClientId, writer, NetworkDelivery.Reliable);
            }
        }

        private static ButlerEnemyAI ButlerById(ulong id)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj))
                return null;
            return obj.GetComponent<ButlerEnemyAI>();
        }

        private static void OnNoise(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong butlerID);
            reader.ReadValueSafe(out int noiseID);

            ButlerEnemyAI butler = ButlerById(butlerID);
            PlayerControllerB player = PlayerByClientId(sender);
            if (butler == null || player == null || !Valid(player)) return;
            if (butler.isEnemyDead || butler.currentBehaviourStateIndex == 2) return;
            // Noise reports get 3 m of slack over HearingRange, measured from the positions the
            // host sees.
            if (Vector3.Distance(butler.transform.position, player.transform.position) > HearingRange.Value + 3f) return;

            HandleNoise(butler, player, noiseID);
        }

        private static void OnBump(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong butlerID);
            reader.ReadValueSafe(out int unused);

            ButlerEnemyAI butler = ButlerById(butlerID);
            PlayerControllerB player = PlayerByClientId(sender);
            if (butler == null || player == null || !Valid(player)) return;
            if (butler.isEnemyDead || butler.currentBehaviourStateIndex == 2) return;
            // Checked against where the HOST sees him stand, not where the client remembers.
            if (Vector3.Distance(butler.transform.position, player.transform.position) > 4f) return;

            HandleBump(butler, player);
        }

        private static void OnSay(ulong sender, FastBufferReader reader)
        {
            // Only ever from the host.
            if (sender != NetworkManager.ServerClientId) return;

            reader.ReadValueSafe(out ulong butlerID);
            reader.ReadValueSafe(out int line);
            int variant = 0;
            // A message that ends before the variant field leaves variant at 0 instead of failing
            // the whole message.
            try { reader.ReadValueSafe(out variant); } catch { }

            ButlerEnemyAI butler = ButlerById(butlerID);
            ShowLine(butler, line);
            Express(butler, line, variant);
        }
        private void BindPatrolConfig()
        {
            ActivePatrol = Config.Bind("Butlers", "ActivePatrol", true,
                "A free Butler whose colleague already has a player in hand goes on rounds deeper into the house " +
                "(closing doors, hunting bugs, looking for other players) instead of trailing along. (Host setting)");
            PatrolWhenAlone = Config.Bind("Butlers", "PatrolWhenAlone", false,
                "Also go on rounds when no other Butler is busy (a single Butler does it too). Off: vanilla wandering. (Host setting)");
        }

        // Someone ELSE has a reason to stay close - a player in hand, or a player being stalked.
        private static bool ColleagueBusy(ButlerEnemyAI butler)
        {
            foreach (ButlerEnemyAI other in AliveButlers)
            {
                if (other == null || other == butler || other.isEnemyDead) continue;
                ButlerState os = Butlers.GetOrCreateValue(other);
                // A colleague in AfterKill or in behaviour state 2 counts as busy, as well as one
                // watching or stalking.
                if (os.Watching != null || os.Stalking || os.AfterKill != 0
                    || other.currentBehaviourStateIndex == 2)
                    return true;
            }
            return false;
        }

        private static bool ColleagueStalking(ButlerEnemyAI butler)
        {
            foreach (ButlerEnemyAI other in AliveButlers)
            {
                if (other == null || other == butler || other.isEnemyDead) continue;
                ButlerState os = Butlers.GetOrCreateValue(other);
                if (os.Stalking && Valid(os.StalkTarget)) return true;
            }
            return false;
        }

        private static void EndPatrol(ButlerState s, string why)
        {
            if (!s.Patrolling) return;
            s.Patrolling = false;
            s.PatrolPauseUntil = 0f;
            if (why != null) Note(why);
        }

        // One tick of going on rounds. true = a round is under way (he has his own reason to move and
        // ButlerUpdatePostfix should leave him to it); false = off duty - the caller does vanilla wandering.
        private static bool PatrolStep(ButlerEnemyAI butler, ButlerState s,
                                       NavMeshAgent agent, Vector3 me)
        {
            float now = Time.time;
            // Rounds end silently while patrolling is switched off or while he is stalking or in
            // AfterKill.
            if (!ActivePatrol.Value || s.Stalking || s.AfterKill != 0)
            {
                EndPatrol(s, null);
                return false;
            }

            // With PatrolWhenAlone off (the default) a Butler only goes on rounds when a colleague
            // is busy. Otherwise he just potters about as usual.
            if (!PatrolWhenAlone.Value && !ColleagueBusy(butler))
            {
                EndPatrol(s, "Nobody else is busy - back to his usual wandering.");
                return false;
            }

            // Having a look about at the end of a round.
            if (s.Patrolling && s.PatrolPauseUntil > 0f)
            {
                if (now < s.PatrolPauseUntil)
                {
                    // Keep his destination pinned - the vanilla code underneath is free to be choosing
                    // somewhere else while he stands there.
                    if (now >= s.NextPatrolPath) { s.NextPatrolPath = now + 0.5f; agent.SetDestination(me); }
                    return true;
                }
                s.Patrolling = false;
                s.PatrolPauseUntil = 0f;
                // Allows a new spot to be picked in this same tick.
                s.NextPatrolPick = now;
            }

            bool stalking = ColleagueStalking(butler);

            // A colleague is stalking someone: pick a new spot rather than finish a long round.
            if (s.Patrolling && stalking && now - s.PatrolStart > 12f)
            {
                s.Patrolling = false;
                s.NextPatrolPick = now;
            }

            if (s.Patrolling && now - s.PatrolStart > PatrolGiveUp)
            {
                EndPatrol(s, "That round took too long - picking another spot.");
                // Set after EndPatrol, so this tick falls into the branch below and returns false.
                // The next pick comes no sooner than 1 s later.
                s.NextPatrolPick = now + 1f;
            }

            if (!s.Patrolling)
            {
                if (now < s.NextPatrolPick) return false;
                // Picking is throttled to once every 2 s whether or not a spot is found, because
                // each attempt samples the navmesh and calculates paths.
                s.NextPatrolPick = now + 2f;

                Vector3 pick;
                if (!PickPatrolSpot(butler, s, agent, me, out pick)) return false;

                s.Patrolling = true;
                s.PatrolSpot = pick;
                s.PatrolStart = now;
                s.PatrolPauseUntil = 0f;
                // A round replaces any post he was holding.
                s.HasPost = false;
                agent.SetDestination(pick);

                if (stalking)
                {
                    if (now >= s.NextPatrolNote)
                    {
                        s.NextPatrolNote = now + 15f;
                        Note("A colleague is stalking someone - staying within earshot to lend a hand.");
                    }
                }
                else
                {
                    var roundDistance = FlatDistance(me, pick);
                    Note((ColleagueBusy(butler) ? "A colleague has the guests in hand" : "Nobody else is busy") + " - going on his rounds (" + roundDistance.ToString("0") + " m, deeper into the house).");
                }
            }

            // Reached the end of the round.
            if (FlatDistance(me, s.PatrolSpot) < 2f && Mathf.Abs(me.y - s.PatrolSpot.y) < 2.5f)
            {
                s.PatrolVisited.Add(s.PatrolSpot);
                // Only the last 6 visited spots are remembered, and the oldest is dropped first.
                if (s.PatrolVisited.Count > 6) s.PatrolVisited.RemoveAt(0);
                // He stands and looks about for 3 to 6 s.
                s.PatrolPauseUntil = now + UnityEngine.Random.Range(3f, 6f);
                agent.SetDestination(me);
                Note("Reached the end of his round - having a look about.");
                return true;
            }

            // Keep moving smartly while on his round.
            WalkBriskly(butler, agent);

            if (now >= s.NextPatrolPath)
            {
                s.NextPatrolPath = now + 0.5f;
                // The destination is only re-sent when no path is pending and it has drifted more
                // than 0.5 m from PatrolSpot (0.25 is 0.5 squared). This also undoes any
                // destination set by vanilla code in between.
                if (!agent.pathPending &&
                    (!agent.hasPath || (agent.destination - s.PatrolSpot).sqrMagnitude > 0.25f))
                    agent.SetDestination(s.PatrolSpot);
            }
            return true;
        }

        // Picks somewhere for the round. Prefers spots away from the exits, from players being
        // watched and from other Butlers. Requires a real path, so the Butler cannot be ordered to
        // walk somewhere he cannot get to and then stand there looking lost.
        private static bool PickPatrolSpot(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent,
                                           Vector3 me, out Vector3 spot)
        {
            spot = me;
            GameObject[] nodes = butler.allAINodes;
            if (nodes == null || nodes.Length == 0) return false;

            var doorsSpots = ExitPoints();

            // stalked holds the players other Butlers are stalking, watched holds the players
            // they are only watching, and colleagues holds the other Butlers' own positions.
            var stalked = new List<Vector3>();
            var watched = new List<Vector3>();
            var colleagues = new List<Vector3>();
            foreach (ButlerEnemyAI other in AliveButlers)
            {
                if (other == null || other == butler || other.isEnemyDead) continue;
                colleagues.Add(other.transform.position);
                ButlerState os = Butlers.GetOrCreateValue(other);
                if (os.Stalking && Valid(os.StalkTarget))
                    stalked.Add(os.StalkTarget.transform.position);
                else if (os.Watching != null)
                    watched.Add(os.Watching.transform.position);
            }

            var scored = new List<KeyValuePair<float, Vector3>>();
            // Up to 30 random nodes are drawn with repeats allowed, so the same node can be scored
            // more than once.
            int tries = Mathf.Min(nodes.Length, 30);
            for (int i = 0; i < tries; i++)
            {
                GameObject n = nodes[UnityEngine.Random.Range(0, nodes.Length)];
                if (n == null) continue;
                Vector3 p = n.transform.position;

                // Far enough away to be a round worth the name.
                float here = Vector3.Distance(me, p);
                // While a colleague is stalking, a spot need only be 5 m away. Otherwise it must
                // be at least PatrolMinDistance away.
                if (here < (stalked.Count > 0 ? 5f : PatrolMinDistance)) continue;

                // Not on top of a player a colleague is watching - that one is someone else's job.
                float nearGuest = 40f;
                foreach (Vector3 g in watched) nearGuest = Mathf.Min(nearGuest, Vector3.Distance(g, p));
                if (nearGuest < PatrolAvoidGuest) continue;

                float nearDoor = 60f;
                foreach (Vector3 d in doorsSpots) nearDoor = Mathf.Min(nearDoor, Vector3.Distance(d, p));

                // Other Butlers are not a reason to bunch up.
                float nearCrew = 30f;
                foreach (Vector3 w in colleagues) nearCrew = Mathf.Min(nearCrew, Vector3.Distance(w, p));

                // Just been round here: go somewhere else, so the whole house gets to see them.
                float staleness = 0f;
                foreach (Vector3 v in s.PatrolVisited)
                    if (Vector3.Distance(v, p) < 10f) staleness += 25f;

                float score;
                if (stalked.Count > 0)
                {
                    // Near whoever is being stalked, close enough to lend a hand - but not on them.
                    float nearVictim = 99f;
                    foreach (Vector3 v in stalked) nearVictim = Mathf.Min(nearVictim, Vector3.Distance(v, p));
                    if (nearVictim < 7f) continue;
                    // Inside the 7 to 13 m ring a spot gets a flat 60. Beyond it the score falls
                    // with distance, e.g. a spot 20 m away gets -20. Under 7 m it was already
                    // skipped.
                    score = (nearVictim <= 13f ? 60f : -nearVictim) + nearGuest * 0.3f - staleness * 0.4f
                            + UnityEngine.Random.Range(0f, 8f);
                }
                else
                {
                    score = nearDoor * 0.6f + nearGuest * 0.8f + nearCrew * 0.5f
                            + Mathf.Min(here, 50f) * 0.2f - staleness + UnityEngine.Random.Range(0f, 8f);
                }
                scored.Add(new KeyValuePair<float, Vector3>(score, p));
            }

            // Sorted by descending score, best first.
            scored.Sort((a, b) => b.Key.CompareTo(a.Key));

            var fromHere = me;
            // The start is snapped to the navmesh within 3 m. If nothing is found, his raw
            // position is used.
            if (NavMesh.SamplePosition(me, out NavMeshHit startHit, 3f, NavMesh.AllAreas)) fromHere = startHit.position;

            // Only the five best candidates get a path calculation.
            for (int i = 0; i < scored.Count && i < 5; i++)
            {
                if (NavMesh.SamplePosition(scored[i].Value, out NavMeshHit hit, 2f, agent.areaMask)
                    && NavMesh.CalculatePath(fromHere, hit.position, agent.areaMask, PatrolPath)
                    && PatrolPath.status == NavMeshPathStatus.PathComplete)
                {
                    spot = hit.position;
                    return true;
                }
            }

            // The failure note appears only with DebugLog on, and at most once every 10 s.
            if (DebugLog.Value && Time.time >= s.NextPatrolNote)
            {
                s.NextPatrolNote = Time.time + 10f;
                Note("No good spot for a round (" + scored.Count + " candidates) - wandering as usual.");
            }
            return false;
        }

        // How close a player may come before he steps back; a fixed distance while stalking.
        private static float Space
        {
            get
            {
                if (!stalkMode) return Mathf.Clamp(PersonalSpace.Value, 0.5f, 3f);
                return StalkSpace;
            }
        }

        // The closest he comes on his own.
        private static float Polite
        {
            get
            {
                if (!stalkMode)
                    return Mathf.Max(Space + 1f, Mathf.Clamp(PoliteDistance.Value, ThroughDistance, 6f));
                // While stalking, the gap over Space shrinks to 0.2 m.
                return Mathf.Max(Space + 0.2f, Mathf.Clamp(StalkPoliteDistance.Value, 0.5f, 6f));
            }
        }

        private static float PreferredWatch
        {
            get
            {
                // Never below Polite, even if the configured watch distance is smaller.
                if (!stalkMode)
                    return Mathf.Max(Polite, Mathf.Clamp(PreferredWatchDistance.Value, 3f, 12f));
                return Mathf.Max(Polite, Mathf.Clamp(StalkWatchDistance.Value, 1f, 12f));
            }
        }

        private static float FollowMemory
        {
            get { return Mathf.Clamp(FollowMemorySeconds.Value, 0f, 120f); }
        }

        private static float Guard
        {
            get { return Mathf.Clamp(BeeGuardRadius.Value, 2f, 15f); }
        }

        private static float Chase
        {
            // Never below Guard. With Guard 8 and BeeChaseRadius 5, bees chase out to 8 m.
            get { return Mathf.Max(Guard, Mathf.Clamp(BeeChaseRadius.Value, 3f, 30f)); }
        }

        // ---- Startup ------------------------------------------------------------

        internal static ManualLogSource Log;
        private void Awake()
        {
            // Assigned first because PatchMethod and the binders below log through it.
            Log = Logger;

            // ---- Host settings ------------------------------------------------
            PersonalSpace = Config.Bind("Butler", "PersonalSpace", ThroughDistance,
                new ConfigDescription("When a player comes this close (metres), the Butler steps back. (Host setting)",
                    new AcceptableValueRange<float>(0.5f, 3f)));
            PoliteDistance = Config.Bind("Butler", "PoliteDistance", 3f,
                new ConfigDescription("The closest he comes on his own (metres) when watching a player in a tight space. Always at least PersonalSpace + 1. (Host setting)",
                    new AcceptableValueRange<float>(ThroughDistance, 6f)));
            PreferredWatchDistance = Config.Bind("Butler", "PreferredWatchDistance", 6f,
                new ConfigDescription("He keeps an eye on players from about this far (metres) with a clear view; closer in tight spaces, but never closer than PoliteDistance. (Host setting)",
                    new AcceptableValueRange<float>(3f, 12f)));
            FollowMemorySeconds = Config.Bind("Butler", "FollowMemorySeconds", 40f,
                new ConfigDescription("How long after last seeing a player he still goes after them. 0 = never follows. (Host setting)",
                    new AcceptableValueRange<float>(0f, 120f)));
            BeeGuardRadius = Config.Bind("Bees", "BeeGuardRadius", 5f,
                new ConfigDescription("Bees from a dead Butler attack players who come within this many metres of his body. (Host setting)",
                    new AcceptableValueRange<float>(2f, 15f)));
            BeeChaseRadius = Config.Bind("Bees", "BeeChaseRadius", 10f,
                new ConfigDescription("Bees give up the chase once the player is this many metres from the body. (Host setting)",
                    new AcceptableValueRange<float>(3f, 30f)));

            // ---- Your own settings (purely local, no sync needed) ------------
            MuteAmbience = Config.Bind("Sound", "MuteAmbience", true,
                "Mute the Butler's idle background music. The chase music is not affected. Ignored in [Voice] Mode = Vanilla. (Your own setting)");
            MuteBuzzing = Config.Bind("Sound", "MuteBuzzing", true,
                "Mute the vanilla constant bee buzzing of a living Butler (not the mod's mood buzzing). Ignored in [Voice] Mode = Vanilla. (Your own setting)");
            DebugLog = Config.Bind("Debug", "DebugLog", false,
                "If true, writes a short line to the BepInEx log for each Butler event. Useful for testing. (Your own setting)");

            Harmony harmony = new Harmony("ProperButler");

            // A method that cannot be found or patched is logged and skipped, and the rest of the
            // mod still loads.
            PatchMethod(harmony, typeof(ButlerEnemyAI), "Update", null, "ButlerUpdatePostfix");
            PatchMethod(harmony, typeof(ButlerEnemyAI), "LateUpdate", null, "ButlerLateUpdatePostfix");
            PatchMethod(harmony, typeof(ButlerEnemyAI), "OnCollideWithPlayer",
                        "ButlerCollidePrefix", "ButlerCollidePostfix");
            PatchMethod(harmony, typeof(GameNetcodeStuff.PlayerControllerB), "DamagePlayer",
                        "DamagePlayerPrefix", null);

            PatchMethod(harmony, typeof(ButlerEnemyAI), "SwitchOwnershipAndSetToStateServerRpc",
                        "OwnershipStatePrefix", null);
            // The same prefix guards both the local and the networked state switch.
            PatchMethod(harmony, typeof(EnemyAI), "SwitchToBehaviourStateOnLocalClient",
                        "StatePrefix", null);
            PatchMethod(harmony, typeof(EnemyAI), "SwitchToBehaviourState",
                        "StatePrefix", null);

            PatchMethod(harmony, typeof(ButlerBeesEnemyAI), "Start", null, "BeeStartPostfix");
            PatchMethod(harmony, typeof(ButlerBeesEnemyAI), "DoAIInterval",
                        "BeeAIPrefix", null);

            NaughtyAwake(harmony);
            DoorsAwake(harmony);
            AfterKillAwake();
            BindVoiceConfig();
            BindBuzzConfig();
            LoadVoices();

            Log.LogInfo("ProperButler loaded.");
        }

        private static void PatchMethod(Harmony harmony, Type type, string methodName,
                                        string prefix = null, string postfix = null)
        {
            MethodInfo target = AccessTools.Method(type, methodName);
            if (target == null)
            {
                Log.LogError("Could not find " + type.Name + "." + methodName +
                             " - this part of the mod will not work.");
                return;
            }
            try
            {
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
                Log.LogInfo("Patched " + type.Name + "." + methodName);
            }
            catch (Exception e)
            {
                Log.LogError("Patching " + type.Name + "." + methodName + " failed - " +
                             "this part of the mod will not work: " + e.Message);
            }
        }

        private static void Note(string text)
        {
            if (DebugLog.Value) Log.LogInfo("[Butler] " + text);
        }

    }
}
