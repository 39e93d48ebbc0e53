/*
 * Runs the Butler bees' guarding and chasing step, and handles Butlers that are stuck, locked in
 * or stopping to chat with a colleague. Bee and Butler state lives in per-object stores (Bees,
 * Butlers), while traps, chat timers and exit points sit in static collections that ResetSocial
 * and the exit cache timer clear or rebuild. Stuck and locked-in checks use navmesh paths from the
 * Butler's position, or from just past a door, to exit points sampled onto the navmesh. Chats pair
 * two free Butlers, have the leader drive four spoken turns, then merge both Butlers' notes on
 * players and block the pair for a cooldown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;
using Object = UnityEngine.Object;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Replaces the bees' AI step: returning false skips the stock method, and only an
        /// exception returns true. The first call records the bees' position as the guarded center,
        /// so the spot is wherever the swarm stands when this first runs.
        /// </summary>
        internal static bool BeeAIPrefix(ButlerBeesEnemyAI __instance)
        {
            try
            {
                ButlerBeesEnemyAI bees = __instance;
                // Per-swarm state is fetched or created here, so Center, Target and NextWander
                // carry over between AI steps.
                BeeState s = Bees.GetOrCreateValue(bees);
                if (!s.HasCenter)
                {
                    s.Center = bees.transform.position;
                    s.HasCenter = true;
                }

                NavMeshAgent agent = bees.agent;

                // keep the agent heading for the stored destination
                if (!bees.inSpecialAnimation &&
                    Get<bool>(MoveTowardsField, bees) &&
                    agent != null && agent.enabled && agent.isOnNavMesh)
                {
                    // Both the moving flag and the destination are read through the Get helper
                    // from stored fields, and the agent is only steered when it is enabled and
                    // standing on the navmesh.
                    agent.SetDestination(Get<Vector3>(DestinationField, bees));
                }

                // Position sync runs before the dead and all-players-dead exit, so clients still
                // get updates on steps where nothing else happens.
                bees.SyncPositionToClients();

                if (bees.isEnemyDead ||
                    StartOfRound.Instance == null || StartOfRound.Instance.allPlayersDead)
                    return false;

                // Something is near the spot: chase after it. Otherwise guard the spot.
                PlayerControllerB target = s.Target;
                // The chase is leashed to the guarded center, not to the bees: a target is dropped
                // once it stands more than Chase from the center, wherever the swarm is.
                if (target != null && (!Valid(target) ||
                    Vector3.Distance(target.transform.position, s.Center) > Chase))
                {
                    Note("Bees gave up on " + target.playerUsername + ".");
                    target = null;
                }
                if (target == null)
                {
                    // A new target is only searched for when there is none, so an existing target
                    // is kept even if a closer player walks in.
                    target = FindIntruder(s.Center);
                    if (target != null)
                        Note("Bees attack " + target.playerUsername + ".");
                }
                s.Target = target;

                if (target != null)
                {
                    // While chasing, speed builds up a little each interval, up to a cap that is
                    // lower when nobody is connected.
                    bees.SetMovingTowardsTargetPlayer(target);
                    if (agent != null)
                    {
                        // Speed rises by AIIntervalTime times 0.75 each step. For example, with an
                        // interval of 0.2 s it grows by 0.15 per step, so going from 3 to a cap of
                        // 4.25 takes about nine steps.
                        float cap = StartOfRound.Instance.connectedPlayersAmount == 0
                            ? 4.25f : BeeChaseMaxSpeed;
                        agent.speed = Mathf.Min(agent.speed + bees.AIIntervalTime * 0.75f, cap);
                    }
                    return false;
                }

                // Nothing near: stop the player-tracking and go back to guarding.
                Set(MovingToPlayerField, bees, false);
                bees.targetPlayer = null;

                // A search routine left running from the stock AI is stopped so that it does not
                // pull the bees away from the spot.
                AISearchRoutine search = Get<AISearchRoutine>(BeeSearchField, bees);
                if (search != null && search.inProgress)
                    bees.StopSearch(search, true);

                if (agent != null)
                    agent.speed = BeeIdleSpeed;

                // Settle around the spot.
                float dist = Vector3.Distance(bees.transform.position, s.Center);
                // A new wander point is picked when the 3 to 5 second timer has run out, or at
                // once when the swarm is more than Guard from the center.
                if (Time.time >= s.NextWander || dist > Guard)
                {
                    s.NextWander = Time.time + UnityEngine.Random.Range(3f, 5f);
                    // The random offset lies within 2 units of the center and is snapped to the
                    // navmesh within 2 units; if no navmesh is found, the bees head for the center
                    // itself.
                    if (NavMesh.SamplePosition(s.Center + UnityEngine.Random.insideUnitSphere * 2f,
                                               out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    {
                        bees.SetDestinationToPosition(hit.position, checkForPath: false);
                    }
                    else
                    {
                        bees.SetDestinationToPosition(s.Center, checkForPath: false);
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                Log.LogWarning("Bee guard check failed: " + e.Message);
                return true;                    // give the stock method a chance rather than freeze her
            }
        }

        /// <summary>
        /// Returns the nearest valid player within Guard of the center, no more than 3 units above
        /// or below it, and with a clear line from one unit above the center to the player's eye;
        /// it returns null when none qualifies.
        /// </summary>
        private static PlayerControllerB FindIntruder(Vector3 center)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB best = null;
            // Starting bestDist at Guard makes Guard the search radius. Because only strictly
            // farther players are skipped, a later player at exactly the same distance replaces
            // the earlier one.
            float bestDist = Guard;

            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (!Valid(p))
                    continue;
                Vector3 pos = p.transform.position;
                if (Mathf.Abs(pos.y - center.y) > 3f)
                    continue;                   // another level
                float d = Vector3.Distance(pos, center);
                if (d > bestDist)
                    continue;
                Vector3 eye = p.gameplayCamera != null ? p.gameplayCamera.transform.position
                                                       : pos + Vector3.up * 1.6f;
                // The eye is the gameplay camera when present, otherwise 1.6 units above the feet,
                // and trigger colliders do not block the view.
                if (Physics.Linecast(center + Vector3.up, eye, round.collidersAndRoomMaskAndDefault,
                                     QueryTriggerInteraction.Ignore))
                    continue;                   // a wall in between
                bestDist = d;
                best = p;
            }
            return best;
        }

        /// <summary>
        /// Decides whether door g leads away from the room side toward an exit. The caller supplies
        /// path, which is reused as a buffer for each CalculatePath call.
        /// </summary>
        private static bool LeadsOut(DoorGeo g, Vector3 room, NavMeshPath path)
        {
            // The room's side of the door is taken from the sign of Side, with zero counted as the
            // positive side, and the sample point is placed 1.3 units along the normal onto the
            // opposite side.
            float signRoom = Side(g, room) >= 0f ? 1f : -1f;
            // Sample a point just past the door, on the door's level.
            if (!NavMesh.SamplePosition(g.Center - g.Normal * (signRoom * 1.3f),
                                        out NavMeshHit otherSide, 2f, NavMesh.AllAreas))
            {
                return false;
            }
            Vector3 outside = otherSide.position;
            // The snapped point must lie at least 0.4 units into the far side, measured by Side; a
            // point that slid back to the room side or onto the door plane does not count.
            if (Side(g, outside) * signRoom > -0.4f)
                return false;               // the far side is not past the door either

            List<Vector3> exits = ExitPoints();
            if (exits.Count == 0)
                return true;            // none known here: do not bench every door on the level

            // An exit counts only if there is a complete path from the far side to it that does
            // not cross this same door again. The first such exit returns true, and false means
            // every exit failed.
            foreach (Vector3 e in exits)
            {
                if (!NavMesh.CalculatePath(outside, e, NavMesh.AllAreas, path))
                    continue;
                if (path.status != NavMeshPathStatus.PathComplete)
                    continue;
                if (PathThrough(path, outside, g))
                    continue;       // needs to pass this door again to get out
                return true;
            }
            return false;
        }

        // Known exits for the level, flattened onto the navmesh surface.
        private static List<Vector3> ExitPoints()
        {
            // The list is shared and rebuilt at most once every 30 seconds. An empty
            // cache is always rebuilt. Callers get the same instance and must not change it.
            if (Time.time - exitCacheAt < 30f && exitCache.Count > 0)
                return exitCache;
            // The timestamp is set before rebuilding. Exit positions more than 3 units from the
            // navmesh are dropped, and if all of them are, the cache stays empty and is rebuilt on
            // the next call.
            exitCacheAt = Time.time;

            exitCache.Clear();
            foreach (Vector3 p in AllExitsInside())
            {
                if (NavMesh.SamplePosition(p, out NavMeshHit h, 3f, NavMesh.AllAreas))
                    exitCache.Add(h.position);
            }
            return exitCache;
        }

        /// <summary>
        /// Walks the path as segments starting from the given point. It reports a crossing when a
        /// segment's ends lie on opposite sides of the door plane and the door center is within 2
        /// flat units of that segment, so crossings of the same plane far from the door are
        /// ignored.
        /// </summary>
        private static bool PathThrough(NavMeshPath path, Vector3 from, DoorGeo g)
        {
            Vector3 prev = from;
            foreach (Vector3 c in path.corners)
            {
                if (Side(g, prev) * Side(g, c) < 0f &&
                    FlatDistanceToSegment(g.Center, prev, c) < 2f)
                    return true;
                prev = c;
            }
            return false;
        }

        /// <summary>
        /// Marks a Butler as stuck when he should be walking but stays within 0.5 flat units of one
        /// spot for 5 seconds. He then either pushes open a nearby closed door once, or gives up on
        /// a door that will not open, and in the second case also drops his current plan.
        /// </summary>
        private static void CheckNotMoving(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            float now = Time.time;
            // Any state where he is not meant to be walking, or where he is cleaning after a kill,
            // resets the timer and anchor position below.
            bool going = agent.hasPath && !agent.isStopped &&
                         agent.remainingDistance > 1.2f && agent.speed > 0.1f &&
                         s.ActionKind == 0;          // waiting to do a door of his own is not being stuck
            if (!going || s.AfterKill == AkClean)
            {
                s.StuckSince = 0f;
                s.StuckPos = me;
                return;
            }

            // Moving more than 0.5 flat units from the anchor restarts the timer from the new
            // spot, so slow but steady progress never counts as stuck.
            if (s.StuckSince == 0f || FlatDistance(me, s.StuckPos) > 0.5f)
            {
                s.StuckSince = now;
                s.StuckPos = me;
                return;
            }
            if (now - s.StuckSince < 5f)
                return;

            // The timer is cleared so the next stuck verdict needs another full 5 seconds.
            s.StuckSince = 0f;

            DoorLock stuckAt = null;
            float best = 3.5f;
            // Finds the closest door within 3.5 units by DoorDistance, skipping doors whose
            // position is more than 3 units above or below him.
            foreach (DoorLock d in AllDoors)
            {
                if (d == null) continue;
                DoorGeo g = GetGeo(d);
                if (Mathf.Abs(d.transform.position.y - me.y) > 3f) continue;
                float dist = DoorDistance(d, g, me);
                if (dist < best)
                {
                    best = dist;
                    stuckAt = d;
                }
            }

            // A door is forced open only once in a row: if he is stuck at the same ForcedDoor
            // again, it falls to the branch that gives the door up.
            if (stuckAt != null && !stuckAt.isLocked && !AnyOpen(stuckAt) &&
                s.ForcedDoor != stuckAt)
            {
                s.ForcedDoor = stuckAt;
                OpenHalf(stuckAt);
                OpenTwin(stuckAt);
                DoorGeo g = GetGeo(stuckAt);
                // The first opener stays on record, because an existing entry is never
                // overwritten, and the Butler's side is stored as plus or minus one.
                if (g.Ready && !ButlerOpened.ContainsKey(stuckAt))
                {
                    ButlerOpened[stuckAt] = new Opened
                    {
                        Butler = butler,
                        At = now,
                        Side = Side(g, me) >= 0f ? 1 : -1
                    }; // Closed for him once he is gone.
                }
                Note("Stuck at a closed door - pushing it open.");
                return;
            }
            else if (stuckAt != null)
            {
                // The door and its twin are added to IgnoredDoors and taken out of AllDoors, so
                // later stuck and locked-in searches no longer see them.
                IgnoredDoors.Add(stuckAt);
                if (Twin(stuckAt) != null) IgnoredDoors.Add(Twin(stuckAt));
                AllDoors.Remove(stuckAt);
                if (Twin(stuckAt) != null) AllDoors.Remove(Twin(stuckAt));
                Note("This door won't open for him - leaving it alone from now on.");
                // On his way to this very door: give that up.
                if (s.AfterKill != 0 && SameDoor(s.AkDoor, stuckAt))
                    EndAfterKill(butler, s, "Stopped tidying (door won't open).");
            }
            else
            {
                Note("Not getting anywhere - trying something else.");
            }

            // Drop the plan, or they just stall on it going forward.
            if (s.UnlockTarget != null)
            {
                // An unlock plan is kept only when a different door was found to be the problem;
                // with no door found, or this same door, it is dropped. The forced-open branch
                // returned earlier and keeps the plan.
                if (stuckAt == null || SameDoor(s.UnlockTarget, stuckAt))
                    s.UnlockTarget = null;
            }
            s.ChoreDoor = null;
            s.HasPost = false;
            agent.ResetPath();
        }

        /// <summary>
        /// Every 2 seconds, while he has no action, unlock plan or after-kill task, looks for the
        /// nearest relevant locked door. If he cannot reach any exit, he sets out to unlock it,
        /// after waiting ForeignTrapWait when the door is an active trap of another Butler.
        /// </summary>
        private static void CheckLockedIn(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            if (s.ActionKind != 0 || s.UnlockTarget != null || s.AfterKill != 0)
                return;
            if (Time.time < s.NextLockedInCheck)
                return;
            // The next check is scheduled before the search, so a check that finds nothing still
            // waits the full 2 seconds.
            s.NextLockedInCheck = Time.time + 2f;

            DoorLock tripway = null;
            float best = 6f;
            foreach (DoorLock d in AllDoors)
            {
                if (d == null || !(d.isLocked || (Twin(d) != null && Twin(d).isLocked)))
                    continue;
                DoorGeo g = GetGeo(d);
                // Doors locked from the start of the level are not his doing and never count as
                // shutting him in, unless a Butler has since locked one as a trap.
                if (!g.Ready || (g.StartLocked && !Traps.ContainsKey(d))) continue;
                if (Mathf.Abs(g.Center.y - me.y) > 2.5f) continue;
                float dist = FlatDistance(me, g.Center);
                if (dist >= best) continue;
                best = dist;
                tripway = d;
            }
            if (tripway == null)
                return;

            // His own trap, with its victim still about: leave it.
            if (Valid(s.LockedVictim) && SameDoor(s.LockedDoor, tripway))
                return;

            // He can still reach an exit: not locked in.
            if (CanGetOut(me)) { s.ForeignTrapSince = 0f; return; }

            // The wait is measured from the first check that saw the colleague's trap. With checks
            // every 2 seconds, a ForeignTrapWait of 10 means about five or six checks before he
            // lets himself out.
            if (ColleaguesTrap(butler, tripway))
            {
                if (s.ForeignTrapSince == 0f)
                {
                    s.ForeignTrapSince = Time.time;
                    Note("Shut in by a colleague's trap - waiting for him to finish.");
                }
                if (Time.time - s.ForeignTrapSince < ForeignTrapWait) return;
                s.ForeignTrapSince = 0f;
                Note("Waited long enough - letting himself out of a colleague's trap.");
                s.UnlockTarget = tripway;
                s.UnlockStart = Time.time;
                s.UnlockAnyway = true;
                return;
            }
            s.ForeignTrapSince = 0f;

            Note("He locked himself in - unlocking the door.");
            // The door and its twin are forgotten as his own locks, so his own bookkeeping no
            // longer treats the door as one he keeps shut.
            s.MyLocks.Remove(tripway);
            if (Twin(tripway) != null) s.MyLocks.Remove(Twin(tripway));
            if (SameDoor(s.LockedDoor, tripway)) s.LockedDoor = null;
            s.UnlockTarget = tripway;
            s.UnlockStart = Time.time;
            s.UnlockAnyway = true;
        }

        // Whether an exit can be reached from here.
        private static bool CanGetOut(Vector3 me)
        {
            // With no known exits this reports true, so he is never treated as locked in.
            // Otherwise his position is snapped within 3 units, and the first exit with a complete
            // path returns true.
            List<Vector3> exits = ExitPoints();
            if (exits.Count == 0) return true;
            if (NavMesh.SamplePosition(me, out NavMeshHit onArea, 3f, NavMesh.AllAreas))
                me = onArea.position;
            var path = new NavMeshPath();
            foreach (Vector3 e in exits)
            {
                if (NavMesh.CalculatePath(me, e, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Patrol settings are bound first. The chat values are limited to the given ranges, 3 to
        /// 60 seconds and 10 to 600 seconds.
        /// </summary>
        private void BindSocialConfig()
        {
            BindPatrolConfig();
            KeepScoreAfterKill = Config.Bind("Testing", "KeepScoreAfterKill", false,
                "Testing: a player killed by a Butler keeps their naughtiness points and mark (normally the slate is wiped clean).");
            ChatSeconds = Config.Bind("Butlers", "ChatSeconds", 10f,
                new ConfigDescription("How long two Butlers chat when they meet. (Host setting)",
                    new AcceptableValueRange<float>(3f, 60f)));
            ChatCooldown = Config.Bind("Butlers", "ChatCooldown", 90f,
                new ConfigDescription("How long before the same two Butlers chat again. (Host setting)",
                    new AcceptableValueRange<float>(10f, 600f)));
        }

        /// <summary>
        /// Clears the shared maintenance door, pair chat timers, skip-note mutes, join attempts,
        /// caught timers and all trap records; per-Butler state is not touched here.
        /// </summary>
        private static void ResetSocial()
        {
            SharedMaintDoor = null;
            SharedMaintSide = 0;
            SharedMaintDrop = Vector3.zero;
            PairNextChat.Clear();
            ChatSkipNoted.Clear();
            JoinTried.Clear();
            MaintCaughtUntil.Clear();
            Traps.Clear();
        }

        // Traps, and who owns them
        private static void RegisterTrap(ButlerEnemyAI owner, DoorLock d, PlayerControllerB victim)
        {
            // Both halves of a double door map to the same TrapInfo object, so a lookup from
            // either half finds it, and registering again on a door overwrites the old owner.
            if (d == null || owner == null) return;
            var info = new TrapInfo { Owner = owner, Victim = victim };
            Traps[d] = info;
            DoorLock o = Twin(d);
            if (o != null) Traps[o] = info;
        }

        /// <summary>
        /// Finds a trap record through either half. It reports the trap only while either half is
        /// locked, the owner is alive and the victim is valid; otherwise it returns null but leaves
        /// the record in place.
        /// </summary>
        private static TrapInfo ActiveTrap(DoorLock d)
        {
            if (d == null) return null;
            DoorLock other = Twin(d);
            if (!Traps.TryGetValue(d, out TrapInfo info))
            {
                if (other == null || !Traps.TryGetValue(other, out info)) return null;
            }
            // A trap whose doors have been unlocked stops counting here even though it stays in
            // Traps until ResetSocial.
            if (!(d.isLocked || (other != null && other.isLocked))) return null;
            if (info.Owner == null || info.Owner.isEnemyDead || !Valid(info.Victim)) return null;
            return info;
        }

        private static bool ColleaguesTrap(ButlerEnemyAI asker, DoorLock d)
        {
            TrapInfo info = ActiveTrap(d);
            return info != null && info.Owner != asker;
        }

        // ---------------------------------------------------------------
        // Butlers chatting.

        private static long PairKey(ButlerEnemyAI a, ButlerEnemyAI b)
        {
            // The smaller id always goes first, so both orders give one key. For example, ids 7
            // and 3 give 3 × 100000 + 7 = 300007.
            ulong ka = a.NetworkObjectId, kb = b.NetworkObjectId;
            return ka < kb ? (long)ka * 100000L + (long)kb : (long)kb * 100000L + (long)ka;
        }

        private static bool ChatFree(ButlerEnemyAI b, ButlerState s)
        {
            // Free means alive, in behaviour state 0, not stunned, and with no stalking,
            // after-kill, bug, exit-wait, loot or corpse task pending.
            return b != null && !b.isEnemyDead && b.currentBehaviourStateIndex == 0
                && b.stunNormalizedTimer <= 0f && !s.Stalking && s.AfterKill == 0
                && s.HuntBug == null && s.BugAfter == 0 && s.ExitWaitTarget == null
                && s.LootPile.Count == 0 && s.LootItem == null && s.Corpse == null;
        }

        /// <summary>
        /// Returns true while this Butler is chatting or has just started a chat. During a chat it
        /// checks that both are still free, brings them to their spots, and lets the leader speak
        /// and end it. Otherwise it looks for a partner at most every 0.5 seconds.
        /// </summary>
        private static bool ChatStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            float now = Time.time;
            ButlerEnemyAI other = s.ChatWith;

            if (other != null)
            {
                ButlerState o = Butlers.GetOrCreateValue(other);
                // A partner who took on another task, or whose ChatWith no longer points back,
                // ends the chat unfinished for both.
                if (!ChatFree(butler, s) || !ChatFree(other, o) || o.ChatWith != butler)
                { EndChat(butler, s, other, o, finished: false); return false; }

                float t = now - s.ChatStart;
                Vector3 spot = s.ChatSpot;

                // He settles at 0.7 units from his spot, 2.9 units from his partner, or after 6
                // seconds, whichever comes first, so a blocked spot cannot hold up the chat.
                if (!s.ChatSettled)
                {
                    // Settled once at the spot or up against each other - they chat without drifting.
                    if (FlatDistance(me, spot) <= 0.7f ||
                        FlatDistance(me, other.transform.position) <= 2.9f || t >= 6f)
                    {
                        s.ChatSettled = true;
                        agent.ResetPath();
                        // stock avoidance would push them apart
                        agent.velocity = Vector3.zero;
                        // The original avoidance settings are saved only once per chat, so
                        // settling again cannot overwrite them with NoObstacleAvoidance before
                        // RestoreAvoidance puts them back.
                        if (!s.AvoidSaved)
                        {
                            s.SavedAvoid = agent.obstacleAvoidanceType;
                            s.SavedPriority = agent.avoidancePriority;
                            s.AvoidSaved = true;
                        }
                        agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
                    }
                }

                if (!s.ChatSettled)
                    WalkTo(butler, s, agent, spot);
                else
                {
                    if (agent.hasPath) agent.ResetPath();
                    // Face the other one.
                    FaceTowards(butler, other.transform.position);
                }
                // Chatting is not cleaning.
                NoSweeping(butler);

                if (s.ChatLeader)
                {
                    // Only the leader speaks lines and ends the chat. For example, with
                    // ChatSeconds 10 the chat ends once t is at least 10, four turns are done and
                    // the last line is over, and at 25 seconds regardless; with ChatSeconds 40,
                    // the hard limit is 40.
                    ChatLines(butler, s, other, o, t);
                    // Done once it has both run its course and finished speaking (never longer than 25s,
                    // or ChatSeconds when that is longer).
                    if ((t >= ChatSeconds.Value && s.ChatStep >= 4 && now >= s.ChatNextLineAt) ||
                        t >= Mathf.Max(25f, ChatSeconds.Value))
                        EndChat(butler, s, other, o, finished: true);
                }
                return true;
            }

            // The look timer only advances while he is free, so a busy Butler starts looking again
            // as soon as he is free.
            if (!ChatFree(butler, s) || now < s.NextChatLook) return false;
            s.NextChatLook = now + 0.5f;
            Vector3 mine = me + Vector3.up * 1.6f;
            // Without a round instance the mask -1 includes every layer.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

            foreach (ButlerEnemyAI b in AliveButlers)
            {
                if (b == null || b == butler) continue;
                {
                    ButlerState ob = Butlers.GetOrCreateValue(b);
                    Vector3 theirs = b.transform.position;
                    float dist = Vector3.Distance(me, theirs);
                    // Range uses straight-line distance, and partners on another floor, more than
                    // 2.5 units apart vertically, are skipped.
                    if (dist > ChatRange || Mathf.Abs(me.y - theirs.y) > 2.5f) continue;
                    if (ob.ChatWith != null || !ChatFree(b, ob))
                    { ChatSkipNote(butler, b, "the other one is busy"); continue; }
                    // A finished chat sets nextPair to its end plus ChatCooldown, so nextPair -
                    // ChatCooldown is when it ended. With news they may talk again once
                    // 20 seconds have passed since then. For example, with ChatCooldown
                    // 90 and a chat finished at t=100, nextPair is 190 and news reopens the pair
                    // after t=120.
                    if (PairNextChat.TryGetValue(PairKey(butler, b), out float nextPair) && now < nextPair
                        && (!HasNews(s, ob) || now <= nextPair - ChatCooldown.Value + 20f)) continue;
                    // Only chat when they can actually see each other.
                    if (Physics.Linecast(mine, theirs + Vector3.up * 1.6f, mask, QueryTriggerInteraction.Ignore)
                        && Physics.Linecast(me + Vector3.up * 0.9f,
                                            theirs + Vector3.up * 0.9f, mask, QueryTriggerInteraction.Ignore)
                        && dist > 4f)                       // point-blank counts as sight
                    { ChatSkipNote(butler, b, "hidden behind something"); continue; }

                    // Two spots on a line drawn through THEM, a little way apart, facing each other -
                    // not at the midpoint now, or they would cross before they get there.
                    Vector3 mid = (me + theirs) * 0.5f;
                    // If they stand almost on top of each other, within 0.1 units, his own facing
                    // is used as the line. Example: he is at (0,0,0) and the other at (6,0,0), so
                    // mid is (3,0,0), his spot (1.75,0,0) and theirs (4.25,0,0), 2.5 apart.
                    Vector3 along = theirs - me; along.y = 0f;
                    along = along.sqrMagnitude > 0.01f ? along.normalized : butler.transform.forward;
                    s.ChatSpot = Floor(mid - along * 1.25f);
                    ob.ChatSpot = Floor(mid + along * 1.25f);
                    // Both start unsettled so each walks to its new spot before the talking
                    // starts.
                    ob.ChatSettled = s.ChatSettled = false;

                    // The Butler who found the partner becomes leader; turn, sharing and line
                    // timing are reset on his state only, since only the leader's copies are read.
                    s.ChatWith = b; ob.ChatWith = butler;
                    s.ChatStart = ob.ChatStart = now;
                    s.ChatLeader = true; ob.ChatLeader = false;
                    s.ChatStep = 0; s.ChatShared = false;
                    s.ChatNextLineAt = 0f;
                    s.HasPost = ob.HasPost = false;
                    Note("Two Butlers stop for a chat.");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// News means either one has a mark the other lacks, or a score that differs by 2 or more,
        /// with a missing score counted as 0. For example, 3 against 4.5 is not news, but a score
        /// of 2 the other lacks is.
        /// </summary>
        private static bool HasNews(ButlerState a, ButlerState b)
        {
            foreach (int id in a.Marked) if (!b.Marked.Contains(id)) return true;
            foreach (int id in b.Marked) if (!a.Marked.Contains(id)) return true;
            foreach (KeyValuePair<int, float> kv in a.Score)
            {
                float other = b.Score.TryGetValue(kv.Key, out float v) ? v : 0f;
                if (Mathf.Abs(kv.Value - other) >= 2f) return true;
            }
            // Keys present in both were already compared in the loop above, so this loop only
            // looks at scores that a lacks.
            foreach (KeyValuePair<int, float> kv in b.Score)
                if (!a.Score.ContainsKey(kv.Key) && kv.Value >= 2f) return true;
            return false;
        }

        private static void ChatSkipNote(ButlerEnemyAI a, ButlerEnemyAI b, string why)
        {
            // Skip notes are only written with debug logging on, and each pair is muted for 10
            // seconds after one.
            if (!DebugLog.Value) return;
            long key = PairKey(a, b);
            if (ChatSkipNoted.TryGetValue(key, out float muted) && Time.time < muted) return;
            ChatSkipNoted[key] = Time.time + 10f;
            Note("Passed a colleague without a chat - " + why + ".");
        }

        /// <summary>
        /// Snaps a point onto the navmesh within 2 units, otherwise returns it unchanged.
        /// </summary>
        private static Vector3 Floor(Vector3 p)
        {
            return NavMesh.SamplePosition(p, out NavMeshHit hit, 2f, NavMesh.AllAreas)
                ? hit.position : p;
        }

        /// <summary>
        /// Puts both agents' avoidance back, merges notes if the chat finished, unlinks the pair
        /// and starts the pair's cooldown: ChatCooldown after a finished chat, 20 seconds after a
        /// cut-short one.
        /// </summary>
        private static void EndChat(ButlerEnemyAI a, ButlerState sa, ButlerEnemyAI b, ButlerState sb, bool finished)
        {
            RestoreAvoidance(a, sa);
            if (b != null && sb != null) RestoreAvoidance(b, sb);
            // Notes are shared only when the chat ran its course. A cut-short chat blocks the pair
            // for only 20 seconds.
            if (finished && !sa.ChatShared) ShareNotes(a, sa, b, sb);
            sa.ChatWith = null;
            if (sb != null && sb.ChatWith == a) sb.ChatWith = null;
            // The same pair won't chat again for a while.
            if (a != null && b != null)
                PairNextChat[PairKey(a, b)] = Time.time + (finished ? ChatCooldown.Value : 20f);
            // The partner's link is only cleared when it still points at this Butler, so a partner
            // who already moved on keeps his new partner.
            Note(finished ? "The chat is over - back to it." : "The chat is cut short.");
        }

        // Four turns between the pair: an opener, a reply, then talk about the naughtiest
        // player they know of.
        private static void ChatLines(ButlerEnemyAI a, ButlerState sa, ButlerEnemyAI b, ButlerState sb, float t)
        {
            // Each call speaks at most one turn, and nothing is said once four turns are done or
            // the previous line has not yet finished.
            float now = Time.time;
            if (sa.ChatStep >= 4 || now < sa.ChatNextLineAt) return;
            // Opening turn: wait until they are close, for up to 3s.
            if (sa.ChatStep == 0 && t < 3f &&
                Vector3.Distance(a.transform.position, b.transform.position) > 2.8f)
                return;

            // The turn number is read and then advanced, so turns run 0 to 3. Even turns are
            // spoken by the leader and odd turns by the partner.
            int i = sa.ChatStep++;
            NaughtiestKnown(sa, sb, out string naughty, out bool marked, out bool warned);
            ButlerEnemyAI voice = i % 2 == 0 ? a : b;
            Line line;
            switch (i)
            {
                case 0:
                    line = Line.ChatOpener;
                    break;
                case 1:
                    line = Line.ChatReply;
                    break;
                case 2:
                    // The third turn picks its line from the naughtiest player's status and merges
                    // notes at the same moment; the merge runs only once per chat because of
                    // ChatShared.
                    line = marked ? Line.ChatMarked : warned ? Line.ChatMarkedNear : Line.ChatObserved;
                    ShareNotes(a, sa, b, sb);
                    break;
                default:
                    line = naughty != null ? Line.ChatPlayerGossip : Line.ChatGossip;
                    break;
            }
            ButlerState vs = Butlers.GetOrCreateValue(voice);
            Say(voice, line, true);
            // Wait until the line has been said before the next turn.
            int ver = vs.LastVersion.TryGetValue((int)line, out int v) ? v : 0;
            // The next turn waits for the longer of 1.5 s and this line's length, plus
            // 0.5s.
            sa.ChatNextLineAt = now + Mathf.Max(1.5f, LineLength((int)line, ver)) + 0.5f;
            // The next turn waits for the longer of 1.5 seconds and this line's LineLength, plus
            // 0.5: a 3.2 s line gives 3.7 s, a 0.8 s line gives 2.0 s.
            if (naughty != null && i == 2) Note("They talk about " + naughty + ".");
        }

        /// <summary>
        /// Picks one element at random; the integer Range excludes its upper bound, so any index in
        /// the array can come out.
        /// </summary>
        private static string Pick(string[] l) { return l[UnityEngine.Random.Range(0, l.Length)]; }

        /// <summary>
        /// Chooses the player the two Butlers jointly consider naughtiest, using the higher of
        /// their two scores and the union of their marks.
        /// </summary>
        private static void NaughtiestKnown(ButlerState sa, ButlerState sb, out string name,
                                            out bool marked, out bool warned)
        {
            name = null; marked = false; warned = false;
            float best = 0f;
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled) continue;
                int id = (int)p.playerClientId;
                bool m = sa.Marked.Contains(id) || sb.Marked.Contains(id);
                float a = sa.Score.TryGetValue(id, out float x) ? x : 0f;
                float b = sb.Score.TryGetValue(id, out float y) ? y : 0f;
                float score = Mathf.Max(a, b);
                // Marked players outrank every unmarked player by adding 1000. Because the rank
                // must be above 0, an unmarked player with no score is never chosen. Example: A
                // unmarked at 7 and B marked at 1 give B a rank of 1001, so B wins.
                float rank = m ? 1000f + score : score;
                if (rank <= best) continue;
                best = rank; name = p.playerUsername; marked = m;
            }
            // Warned is set only for an unmarked top player, and that player always has a score
            // above 0.
            warned = name != null && !marked;
        }

        // They walk off knowing what the other knows, so they do not meet twice about it.
        private static void ShareNotes(ButlerEnemyAI a, ButlerState sa, ButlerEnemyAI b, ButlerState sb)
        {
            // Runs at most once per chat, guarded on the leader's state. Both sides end up with
            // the higher score, the union of marks and the union of noise warnings.
            if (sa.ChatShared) return;
            sa.ChatShared = true;
            var all = new HashSet<int>(sa.Score.Keys);
            all.UnionWith(sb.Score.Keys);
            all.UnionWith(sa.Marked);
            all.UnionWith(sb.Marked);

            // The count goes up once for each score that one side lacked or held lower, and once
            // for each mark added. Example: 3 against 5 leaves both at 5 and adds 1; a score of 0
            // on both sides is never written.
            int changed = 0;
            foreach (int id in all)
            {
                float x = sa.Score.TryGetValue(id, out float t1) ? t1 : 0f;
                float y = sb.Score.TryGetValue(id, out float t2) ? t2 : 0f;
                float m = Mathf.Max(x, y);
                if (m > 0f)
                {
                    if (x != m || y != m) changed++;
                    sa.Score[id] = m;
                    sb.Score[id] = m;
                }
                // The non-short-circuit | makes both Add calls run, so the mark lands on both
                // sides even when the first already had it.
                if ((sa.Marked.Contains(id) || sb.Marked.Contains(id)) && (sa.Marked.Add(id) | sb.Marked.Add(id)))
                    changed++;
                // A squeak one of them heard is a strike both of them have on file.
                if (sa.NoiseWarned.Contains(id) || sb.NoiseWarned.Contains(id))
                {
                    sa.NoiseWarned.Add(id);
                    sb.NoiseWarned.Add(id);
                }
            }
            Note("Notes compared (" + changed + " change(s)).");
            foreach (int id in all)
            {
                // Players no longer found in the round are left out of the listing; each score is
                // shown against NaughtyLimit.
                PlayerControllerB p = PlayerById(id);
                if (p == null) continue;
                float score = sa.Score.TryGetValue(id, out float v) ? v : 0f;
                Note("  " + (p.playerUsername) + ": " + score.ToString("0")
                     + "/" + (NaughtyLimit.Value).ToString()
                     + (sa.Marked.Contains(id) ? " (marked)" : ""));
            }
        }

        /// <summary>
        /// Linear search by client id, returning null without a round or a match.
        /// </summary>
        private static PlayerControllerB PlayerById(int id)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return null;
            foreach (PlayerControllerB p in round.allPlayerScripts)
                if (p != null && (int)p.playerClientId == id) return p;
            return null;
        }

        private static bool WatchedByOther(ButlerEnemyAI butler, PlayerControllerB p)
        {
            // True when another living Butler is watching this player without stalking them.
            foreach (ButlerEnemyAI b in AliveButlers)
            {
                if (b == null || b == butler || b.isEnemyDead) continue;
                ButlerState os = Butlers.GetOrCreateValue(b);
                if (os.Watching == p && !os.Stalking) return true;
            }
            return false;
        }
    }
}
