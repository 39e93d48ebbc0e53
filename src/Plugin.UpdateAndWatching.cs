/*
 * Harmony hooks that drive the Butler enemy. The update postfix does the shared per-frame work on
 * every client, then owner-only speed handling, then a host-only chain of steps, and ends with a
 * personal-space back-off. The steps run in a fixed order and the first that reports true ends the
 * frame. Per-butler state lives in a ButlerState fetched from Butlers and carries timers,
 * sightings and posts between frames. Other hooks decide murder state changes and knife damage:
 * the static butlerStabbing flag is set in the collide prefix, read by the damage prefix and
 * cleared in the collide postfix, so this only works in that order. Further hooks mute sounds and
 * record where the bees start.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Reads a field by reflection. A null field or any failure, including a failed cast to T,
        /// yields default(T), so a missing field reads as false, 0 or null.
        /// </summary>
        private static T Get<T>(FieldInfo field, object obj) { try { return field != null ? (T)field.GetValue(obj) : default(T); } catch { return default(T); } }
        /// <summary>
        /// Writes a field by reflection and silently does nothing if the field is null or the write
        /// throws.
        /// </summary>
        private static void Set(FieldInfo field, object obj, object value) { try { if (field != null) field.SetValue(obj, value); } catch { } }

        /// <summary>
        /// Only living, player-controlled players inside the factory count anywhere in this file,
        /// so players outside are never seen, watched, crowded or backed away from.
        /// </summary>
        private static bool Valid(PlayerControllerB p)
        {
            return p != null && p.isPlayerControlled && !p.isPlayerDead && p.isInsideFactory;
        }

        /// <summary>
        /// Runs after the butler's own Update on every client. Work above the owner check is
        /// cosmetic or bookkeeping and runs everywhere, and the host-only steps need IsHost. Any
        /// exception is logged as a warning, and the rest of that frame's logic is skipped.
        /// </summary>
        internal static void ButlerUpdatePostfix(ButlerEnemyAI __instance)
        {
            try
            {
                if (__instance == null) return;
                __instance.openDoorSpeedMultiplier = DoorSpeed;
                // The state is created on first use, so a new butler gets its health applied once
                // here and HealthSet guards later frames.
                ButlerState s = Butlers.GetOrCreateValue(__instance);
                if (!s.HealthSet) ApplyHealth(__instance, s);
                if (s.ShowStalk && __instance.currentBehaviourStateIndex != 2 && __instance.creatureAnimator != null)
                    __instance.creatureAnimator.SetInteger("HeldItem", 0);
                // This runs after the ShowStalk line, so when both flags are on, HeldItem ends at
                // 2 outside state 2.
                if (s.BugKnife && __instance.currentBehaviourStateIndex != 2 && __instance.creatureAnimator != null)
                {
                    __instance.creatureAnimator.SetInteger("HeldItem", 2);
                    __instance.creatureAnimator.SetBool("Running", true);
                }
                DetectKill(__instance, s);
                DoorwayManners(__instance, s);

                // everything below is decision-making - only whoever owns this instance decides
                if (!__instance.IsOwner) return;

                // Any of the checks below may read a null or disabled agent, so each use of
                // navAgent is guarded by the conditions around it.
                NavMeshAgent navAgent = __instance.agent;
                // only while he's murdering: a vanilla state transition wrote a new base speed - scale it
                if (__instance.currentBehaviourStateIndex == 2 && !__instance.isEnemyDead && navAgent != null && navAgent.enabled
                    && __instance.stunNormalizedTimer <= 0f
                    && Mathf.Abs(navAgent.speed - s.MurderSetSpeed) > 0.01f)
                {
                    // MurderSetSpeed remembers the last speed written here, so a value is scaled
                    // only once. For example, with a base of 4 and a multiplier of 1.5 it writes
                    // 6. On the next frame the speed is still 6, which matches, so it is not
                    // scaled to 9.
                    s.MurderSetSpeed = navAgent.speed * StalkSpeedMultiplier.Value;
                    navAgent.speed = s.MurderSetSpeed;
                }

                if (__instance.isEnemyDead || __instance.currentBehaviourStateIndex == 2 || __instance.inSpecialAnimation || __instance.stunNormalizedTimer > 0f || navAgent == null || !navAgent.enabled || !navAgent.isOnNavMesh)
                {
                    // out of a job (murdering, dead, stunned or off the mesh): anything he is holding goes
                    s.BackingOff = false;
                    // Dead, he never finishes the tidying: he lets go of the body and their things.
                    if (IsHost && s.AfterKill != 0 && __instance.isEnemyDead) EndAfterKill(__instance, s, "Stopped tidying (killed).");
                    // && binds tighter than ||, so loot in hand or in the pile is always dropped,
                    // but carried items are dropped only when no after-kill job is running.
                    if (s.LootItem != null || s.LootPile.Count > 0 || s.CarriedItems.Count > 0 && s.AfterKill == 0) DropEverythingHeld(__instance, s);
                    return;
                }

                Vector3 me = __instance.transform.position;
                StartOfRound round = StartOfRound.Instance;
                // Everything below needs the player list, so without a round he does nothing more
                // this frame.
                if (round == null) return;

                // Sightings are recorded before any decision, so the watching and following steps
                // see fresh data.
                Observe(__instance, s, me, round);

                // standing still while watching someone: keep facing them
                PlayerControllerB watch = s.Watching;
                // He faces the watched player only when nearly stopped (below 0.6 m/s), not
                // holding loot, and not after a kill.
                if (watch != null && Valid(watch) && s.AfterKill == 0 && s.LootItem == null
                    && navAgent.velocity.magnitude < 0.6f)
                    FaceTowards(__instance, watch.transform.position);

                UpdateMode(__instance, s, round);
                // stalkMode is one shared static, so with several butlers it holds whichever one
                // updated last.
                stalkMode = s.Stalking;
                // While stalking he stops sweeping and takes stalk speed. An after-kill job at or
                // past AkPickUp also gets stalk speed.
                if (s.Stalking && s.AfterKill == 0) { NoSweeping(__instance); StalkSpeed(__instance, navAgent); }
                else if (s.AfterKill >= AkPickUp) StalkSpeed(__instance, navAgent);

                // The four Check calls run every host frame and never end it. The steps after them
                // each return true when they have taken charge, and then nothing later runs this
                // frame.
                if (IsHost)
                {
                    CheckLockedDoor(__instance, s, navAgent);
                    CheckStuck(__instance, s, navAgent);
                    CheckLockedIn(__instance, s, navAgent, me);
                    CheckNotMoving(__instance, s, navAgent, me);
                    if (DoorAction(__instance, s, navAgent, me)) return;
                    if (UnlockStep(__instance, s, navAgent, me)) return;
                    if (DoAfterKill(__instance, s, navAgent, me)) return;
                    if (s.AfterKill == 0 && ExitWaitStep(__instance, s, navAgent, me)) return;
                    ScanLootHomes();
                    if (BugStep(__instance, s, navAgent, me)) return;
                    if (s.AfterKill == 0 && ChatStep(__instance, s, navAgent, me)) return;
                    if (s.AfterKill == 0 && ReturnLootStep(__instance, s, navAgent, me)) return;
                }

                // The larger radius while already backing off gives hysteresis, so he does not
                // flicker in and out of backing off at the edge.
                float personal = s.BackingOff ? Space + BackOffExtra : Space;       // he keeps a little further clear of whoever is standing in his way
                PlayerControllerB closest = null;
                // Starting dist at the radius means only players closer than it can become
                // closest, and dist ends as their flat distance.
                float dist = personal;
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    if (!Valid(p)) continue;
                    Vector3 span = p.transform.position - me;
                    // The height gap is checked before y is zeroed, so a player two metres or more
                    // above or below is ignored even when standing right over him.
                    if (Mathf.Abs(span.y) > 2.0f) continue;                 // a floor above or below is no obstruction
                    span.y = 0f;
                    float d = span.magnitude;
                    if (d < dist) { dist = d; closest = p; }
                }

                if (!s.BackingOff)
                {
                    if (closest == null)
                    {
                        // The idle chain only runs when nobody is inside his space: traps first,
                        // then door chores, then watching, then patrol, and keeping a polite
                        // distance as the fallback.
                        if (IsHost && TrapStep(__instance, s, navAgent, me)) return;
                        // Door tidying is tried while he has a chore door, is patrolling, or is
                        // standing nearly still (under 0.5 m/s) and not walking to a watch post.
                        if (IsHost && !s.Stalking && (s.ChoreDoor != null || s.Patrolling || (!s.WalkingToPost && navAgent.velocity.magnitude < 0.5f)) && TidyDoors(__instance, s, navAgent, me)) return;
                        // While he is watching a player, any patrol is ended so it does not resume
                        // mid-watch.
                        if (WatchPlayer(__instance, s, navAgent, me, round)) { EndPatrol(s, null); return; }
                        if (IsHost && PatrolStep(__instance, s, navAgent, me)) return;
                        KeepPoliteDistance(__instance, s, navAgent, me, round);
                        return;
                    }
                    s.BackingOff = true;
                    // BackOffUntil caps a single retreat, so a player who keeps following cannot
                    // hold him in back-off mode forever.
                    s.BackOffUntil = Time.time + BackOffMaxSeconds;
                    if (DebugLog.Value && Time.time >= s.NextBackOffNote)
                    {
                        // The note is rate-limited to once every two seconds per butler.
                        s.NextBackOffNote = Time.time + 2f;
                        Note("Too close to " + closest.playerUsername + " (" + dist.ToString("0.0") + " m) - stepping back.");
                    }
                }
                else
                {
                    // Once nobody is within the enlarged radius, or time is up, he stops backing
                    // off. He takes no step that frame.
                    if (closest == null || Time.time > s.BackOffUntil) { s.BackingOff = false; return; }    // got the message
                }

                Vector3 away = me - closest.transform.position;
                away.y = 0f;
                // When he stands almost exactly on the player, there is no away direction, so he
                // uses the reverse of the player's facing.
                if (away.sqrMagnitude < 0.01f) away = -closest.transform.forward;
                away.Normalize();

                // He tries straight away first, then 45 and then 90 degrees to either side. The
                // first sample on the mesh that ends farther from the player than he is now wins.
                foreach (float angle in new float[] { 0f, 45f, -45f, 90f, -90f })
                {
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * away;
                    if (NavMesh.SamplePosition(me + dir * BackOffStep, out NavMeshHit hit, ThroughDistance, NavMesh.AllAreas)
                        && Vector3.Distance(hit.position, closest.transform.position) > dist)
                    {
                        navAgent.SetDestination(hit.position);
                        // Backing off never slows him, and it lifts a slower speed up to
                        // BackOffMinSpeed.
                        navAgent.speed = Mathf.Max(navAgent.speed, BackOffMinSpeed);
                        return;
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Butler personal space check failed: " + e.Message); }
        }

        // Records when and where he last saw each player - checked five times a second.
        private static void Observe(ButlerEnemyAI butler, ButlerState s, Vector3 me, StartOfRound round)
        {
            // Throttled to once every 0.2 s. A player in view therefore has SeenAt refreshed at
            // least that often, which WatchPlayer relies on for its 0.5 s seen window.
            if (Time.time < s.NextObserve) return;
            s.NextObserve = Time.time + 0.2f;

            // Without an eye transform the ray starts 2 m above his position, and players' heads
            // fall back to 1.6 m above their feet.
            Vector3 eye = butler.eye != null ? butler.eye.position : me + Vector3.up * 2f;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (!Valid(p)) continue;
                Vector3 head = p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
                float d = Vector3.Distance(eye, head);
                if (d > SightRange) continue;
                Vector3 span = head - eye;
                span.y = 0f;
                // Within 75 degrees of his facing counts as in front; the player he already
                // watches counts from any angle up to 12 m.
                bool inFront = Vector3.Angle(butler.transform.forward, span) < 75f      // almost straight ahead
                    || (p == s.Watching && d <= 12f);           // already watching them: any angle counts up close
                // Within 4 m a player is seen from any angle. Farther out they must be in front,
                // unless they are the watched player within 12 m.
                if (d > 4f && !inFront) continue;      // further off and not in front of him: not seen
                // Anything on the round's collider mask between eye and head blocks the sighting,
                // and trigger colliders are ignored.
                if (Physics.Linecast(eye, head, round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;

                // Sightings are keyed by client id, so entries persist across frames and are never
                // removed here.
                int id = (int)p.playerClientId;
                s.SeenAt[id] = Time.time;
                s.SeenPos[id] = p.transform.position;
            }
        }

        // Picks the player he saw most recently, walks to a post it has worked out is safe, and
        // watches from there - or follows them to where he last saw them.
        private static bool WatchPlayer(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me, StartOfRound round)
        {
            float now = Time.time;

            PlayerControllerB sighted = null;
            float newest = -1f;
            // while stalking he stays fixed on his own target as long as he has seen them since he last gave up on them
            float stalkSeen, gaveUp;
            // The stalk target stays locked as long as it has a sighting newer than the last time
            // he gave up on it, even if others were seen more recently.
            if (s.Stalking && s.StalkTarget != null && s.SeenAt.TryGetValue((int)s.StalkTarget.playerClientId, out stalkSeen)
                && !(s.GaveUpAt.TryGetValue((int)s.StalkTarget.playerClientId, out gaveUp) && stalkSeen <= gaveUp))
            { sighted = s.StalkTarget; newest = stalkSeen; }
            else foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    if (!Valid(p)) continue;
                    int id = (int)p.playerClientId;
                    float t;
                    if (!s.SeenAt.TryGetValue(id, out t)) continue;
                    // A player another butler is already watching is skipped, so two butlers do
                    // not pick the same player through this branch.
                    if (WatchedByOther(butler, p)) continue;
                    // A sighting no newer than the give-up time is ignored, so a player he
                    // abandoned is only picked again after being seen afresh.
                    if (s.GaveUpAt.TryGetValue(id, out float gave) && t <= gave) continue;
                    if (t > newest) { newest = t; sighted = p; }
                }
            // The memory has a floor of 0.5 s. With FollowMemory at 0, a sighting up to half a
            // second old still counts.
            if (sighted == null || now - newest > Mathf.Max(FollowMemory, 0.5f))
            {
                if (s.Watching != null)
                {
                    Note("Lost track of the players - back to his duties.");
                    StopWatching(s);
                }
                return false;
            }
            // Switching to a new player clears the old post and chase, so no post chosen for
            // someone else is reused.
            if (s.Watching != sighted) { StopWatching(s); s.Watching = sighted; }
            int sid = (int)sighted.playerClientId;
            // Observe refreshes visible players every 0.2 s, so a player in view always falls
            // inside this 0.5 s window.
            bool seen = (now - newest) < 0.5f;
            // chasing a last-seen spot ends once they are in sight again or he has arrived there
            if (s.ChasingLastSeen)
                if (seen || FlatDistance(me, s.Post) < ThroughDistance)
                {
                    // When he arrived at the spot without seeing them again, the spot is stored as
                    // reached. FollowPoint then will not send him back while they have not moved.
                    if (!seen && s.SeenPos.TryGetValue(sid, out Vector3 lastChased) && FlatDistance(s.Post, lastChased) < 0.5f)
                        s.ReachedSeenPos[sid] = lastChased;
                    // Setting NextPostSearch to 0 lets a fresh post search run at once instead of
                    // waiting out the timer.
                    s.ChasingLastSeen = false; s.HasPost = false; s.NextPostSearch = 0f;
                }
            // Posts are re-checked every frame, since the player may have moved, but a last-seen
            // chase target is exempt because it is not meant to have a view.
            if (s.HasPost && !s.ChasingLastSeen && !PostValid(s.Post, sighted, round)) s.HasPost = false;

            if (!s.HasPost)
            {
                // While waiting for the next search he keeps claiming the frame only if he was
                // already walking to a post.
                if (now < s.NextPostSearch) return s.WalkingToPost;     // the search is not free
                s.NextPostSearch = now + 0.75f;
                s.HasPost = FindPost(agent, me, sighted, round, out s.Post);
                Vector3 fp;
                // The fallback to follow a door or a last-seen spot is used only when no post was
                // found and the player is out of sight.
                if (!s.HasPost && !seen && FollowPoint(s, sid, me, out fp)) { s.Post = fp; s.HasPost = true; s.ChasingLastSeen = true; Note("Following " + sighted.playerUsername + (s.FollowDoor != null ? " through the door." : " to where he last saw them.")); }
                if (!s.HasPost)
                {
                    // Giving up on an unseen player stamps GaveUpAt, so this old sighting cannot
                    // pick them again.
                    if (!seen) { s.GaveUpAt[sid] = now; Note("No spot to keep an eye on " + sighted.playerUsername + " from - back to his duties."); StopWatching(s); }
                    return false;
                }
                if (DebugLog.Value && now >= s.NextWatchNote)
                {
                    s.NextWatchNote = now + 6f;
                    Note("Watching " + sighted.playerUsername + " from " + FlatDistance(s.Post, sighted.transform.position).ToString("0.0")
                        + " m" + (seen ? "." : " (went out of sight)."));
                }
            }

            // Within 1.2 m of the post he counts as arrived. That also lets the main update turn
            // him to face the watched player once his speed drops.
            bool travel = FlatDistance(me, s.Post) > 1.2f;
            if (travel) WalkBriskly(butler, agent);
            s.WalkingToPost = travel;
            // The path is refreshed at most four times a second rather than every frame.
            if (now >= s.NextFollowPath) { s.NextFollowPath = now + 0.25f; agent.SetDestination(s.Post); }
            return true;
        }

        /// <summary>
        /// Clears the sweeping flag and sends the sweep RPC only if he was sweeping, then sets the
        /// sweep timer field to 2 on every call.
        /// </summary>
        private static void NoSweeping(ButlerEnemyAI butler)
        {
            if (Get<bool>(IsSweepingField, butler)) { Set(IsSweepingField, butler, false); try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { } }
            Set(SweepTimerField, butler, 2f);
        }

        /// <summary>
        /// Does the same as NoSweeping, then may hurry him. ButlerState is fetched again here
        /// because callers do not pass it.
        /// </summary>
        private static void WalkBriskly(ButlerEnemyAI butler, NavMeshAgent agent)
        {
            if (Get<bool>(IsSweepingField, butler)) { Set(IsSweepingField, butler, false); try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { } }
            Set(SweepTimerField, butler, 2f);
            ButlerState st = Butlers.GetOrCreateValue(butler);
            // When stalking, chasing a last-seen spot, after a kill, or with NoLookAroundWalking
            // set, the checking timer is pushed to at least 2. That forces the speed-up below.
            if (st.Stalking || st.ChasingLastSeen || st.AfterKill != 0 || NoLookAroundWalking.Value)
                Set(CheckingTimeField, butler, Mathf.Max(Get<float>(CheckingTimeField, butler), 2f));
            // Speed is only ever raised here. For example, FollowSpeed 5 with a 1.5 stalk
            // multiplier gives at least 7.5 while stalking.
            if (Get<float>(CheckingTimeField, butler) >= 2f)      // a look is underway: get some ground covered, fast
                agent.speed = Mathf.Max(agent.speed, FollowSpeed * (st.Stalking ? StalkSpeedMultiplier.Value : 1f));
        }

        // Where to go for a player he has lost: the door they went through, the player himself when
        // stalking and within reach, or the spot where he last saw them.
        private static bool FollowPoint(ButlerState s, int id, Vector3 me, out Vector3 point)
        {
            // On a false return, point is left at his own position.
            point = me;
            float now = Time.time;
            // The window for doors has a five-second floor, independent of how short FollowMemory
            // is.
            float memory = Mathf.Max(FollowMemory, 5f);
            // With no recorded sighting, the target becomes his own position, which later makes
            // the last-seen branch fail.
            Vector3 target, t; target = s.SeenPos.TryGetValue(id, out t) ? t : me;
            DoorLock best = null;
            float newest = -1f; int bestSide = 0;
            foreach (KeyValuePair<DoorLock, KeyValuePair<int, float>> kv in LastCrossed)
            {
                if (kv.Key == null || kv.Value.Key != id) continue;
                // Of the crossings by this player, the most recent one within the window is kept.
                if (now - kv.Value.Value > memory || kv.Value.Value <= newest) continue;
                DoorGeo gk = GetGeo(kv.Key);
                // The door must have ready geometry and lie within 10 m across and 3 m vertically
                // of where the player was last seen.
                if (!gk.Ready || FlatDistance(gk.Center, target) > 10f || Mathf.Abs(gk.Center.y - target.y) > 3f) continue;
                int crossSide;
                // Side times crossSide is how far he already stands on the player's side. At
                // ThroughDistance or more there is no door left to walk through.
                if (!LastCrossSide.TryGetValue(kv.Key, out crossSide) || Side(gk, me) * crossSide >= ThroughDistance) continue;   // already on their side: nothing to walk up to
                best = kv.Key; newest = kv.Value.Value; bestSide = crossSide;
            }
            if (best != null)
            {
                DoorGeo g = GetGeo(best);
                // Normal times the crossing side points onto the player's side. The spot is
                // snapped to the mesh when a point lies within ThroughDistance, and otherwise used
                // as is.
                Vector3 door = g.Center + g.Normal * (bestSide * 2.5f);   // two and a half metres past the frame, on their side
                if (NavMesh.SamplePosition(door, out NavMeshHit hit, ThroughDistance, NavMesh.AllAreas)) door = hit.position;
                point = door;
                s.FollowDoor = best;
                return true;
            }
            StartOfRound round = StartOfRound.Instance;
            if (s.Stalking && round != null)
            {
                foreach (PlayerControllerB p in round.allPlayerScripts)
                {
                    if (!Valid(p) || (int)p.playerClientId != id) continue;
                    // This branch only applies while stalking. It walks straight to the live
                    // player when a path exists.
                    NavMeshPath path = new NavMeshPath();
                    // A partial path is accepted; the player must be within 20 m by path
                    // yet more than ThroughDistance away.
                    if (NavMesh.CalculatePath(me, p.transform.position, NavMesh.AllAreas, path) && path.status != NavMeshPathStatus.PathInvalid
                        && PathLength(me, path) <= 20f && FlatDistance(me, p.transform.position) > ThroughDistance)
                    {
                        point = p.transform.position;
                        s.FollowDoor = null;
                        return true;   // walk to whoever he can still reach, not the old mark
                    }
                }
            }
            // If he already reached this exact spot (within 0.5 m) and they have not been seen
            // anywhere new, there is nowhere worth going.
            if (s.ReachedSeenPos.TryGetValue(id, out t) && Vector3.Distance(t, target) < 0.5f) return false;   // been, checked, they haven't moved
            // He only travels if the spot is farther than ThroughDistance. Otherwise he is there
            // already, so it is marked reached.
            if (FlatDistance(me, target) > ThroughDistance)
            {
                point = target;
                s.FollowDoor = null;
                return true;
            }
            s.ReachedSeenPos[id] = target;
            return false;
        }

        /// <summary>
        /// Resets everything tied to the current watch without touching sightings or give-up times.
        /// </summary>
        private static void StopWatching(ButlerState s)
        {
            s.ChasingLastSeen = false;
            s.Watching = null;
            s.HasPost = false;
            s.WalkingToPost = false;
        }

        /// <summary>
        /// This is the same head estimate as in Observe: the camera if present, else 1.6 m above
        /// the feet.
        /// </summary>
        private static Vector3 Head(PlayerControllerB p)
        {
            return p.gameplayCamera != null ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.6f;
        }

        private static bool ViewFrom(Vector3 spot, PlayerControllerB p, StartOfRound round)
        {
            // Casts from 1.8 m above the spot, roughly his own eye height, to the player's head.
            // Any blocking collider means no view.
            return !Physics.Linecast(spot + Vector3.up * 1.8f, Head(p), round.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
        }

        // A post is good if it is on the player's floor, at a polite distance, and he can see them from it.
        private static bool PostValid(Vector3 post, PlayerControllerB p, StartOfRound round)
        {
            Vector3 pos = p.transform.position;
            // A post more than 2.5 m above or below the player counts as another floor.
            if (Mathf.Abs(post.y - pos.y) > 2.5f) return false;
            float d = FlatDistance(post, pos);
            // The allowed band runs from Polite minus 0.3 to PreferredWatch plus ThroughDistance,
            // so slightly close samples still pass.
            return d >= Polite - 0.3f && d <= PreferredWatch + ThroughDistance && ViewFrom(post, p, round);
        }

        // Rings of candidate spots around the player, preferred distance first; the nearest few of each
        // ring are path-checked, at most nine paths in all.
        private static bool FindPost(NavMeshAgent agent, Vector3 me, PlayerControllerB p, StartOfRound round, out Vector3 post)
        {
            // On failure, post is returned as Vector3.zero.
            post = Vector3.zero;
            Vector3 pos = p.transform.position;
            Vector3 dir = me - pos;
            dir.y = 0f;
            // The rings start on his side of the player. If he stands on them, the player's facing
            // is used instead.
            if (dir.sqrMagnitude < 0.01f) dir = p.transform.forward;
            dir.Normalize();

            // Rings are tried in this order. For example, PreferredWatch 6 and Polite 3 give 6, 7,
            // 5, 4, 3. With Polite 3.5 they give 6, 7, 5, 4 and then 3.5 is appended.
            List<float> radii = new List<float> { PreferredWatch, PreferredWatch + 1f };
            for (float r = PreferredWatch - 1f; r >= Polite - 0.01f; r--) radii.Add(r);
            if (!radii.Contains(Polite)) radii.Add(Polite);

            int tries = 0;
            List<Vector3> spots = new List<Vector3>();
            foreach (float r in radii)
            {
                spots.Clear();
                for (int i = 0; i < 16; i++)
                {
                    Vector3 step = Quaternion.Euler(0f, i * 22.5f, 0f) * dir;
                    // Sixteen directions, 22.5 degrees apart. Each sample must lie within 1 m of
                    // the mesh on the agent's own areas and pass PostValid.
                    if (NavMesh.SamplePosition(pos + step * r, out NavMeshHit hit, 1f, agent.areaMask) && PostValid(hit.position, p, round))
                        spots.Add(hit.position);
                }
                // Within a ring, the spots nearest to him are path-checked first.
                spots.Sort((a, b) => FlatDistance(a, me).CompareTo(FlatDistance(b, me)));
                for (int i = 0; i < spots.Count && i < 3; i++)
                {
                    // The counter grows before each path check, so a tenth attempt returns false
                    // and at most nine paths are ever calculated.
                    if (++tries > 9) return false;
                    // PostPath is a single shared path object reused by every call, and only a
                    // complete path accepts the spot.
                    if (NavMesh.CalculatePath(me, spots[i], agent.areaMask, PostPath) && PostPath.status == NavMeshPathStatus.PathComplete)
                    {
                        post = spots[i];
                        return true;
                    }
                }
            }
            return false;
        }

        // Nothing else to do: if his destination or his way there crowds a player, pick a spot a polite distance from them instead.
        private static void KeepPoliteDistance(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me, StartOfRound round)
        {
            // Throttled to five checks a second per butler.
            if (Time.time < s.NextPoliteCheck) return;
            s.NextPoliteCheck = Time.time + 0.2f;

            Vector3 dest = agent.destination;
            // Without a path, the segment collapses to the line from him straight to the
            // destination.
            Vector3 steer = agent.hasPath ? agent.steeringTarget : dest;
            PlayerControllerB crowded = null;
            float nearest = float.MaxValue;
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (!Valid(p)) continue;
                Vector3 pos = p.transform.position;
                // A player is skipped only when both his destination and he himself are more than
                // 2 m above or below them.
                if (Mathf.Abs(dest.y - pos.y) > 2f && Mathf.Abs(me.y - pos.y) > 2f) continue;
                float d = FlatDistance(dest, pos);
                float onWay = FlatDistanceToSegment(pos, me, steer);
                // A player counts as crowded if the destination is within Polite of them or his
                // way passes within Space plus 0.5. The one nearest the destination is chosen.
                if ((d < Polite || onWay < Space + 0.5f) && d < nearest) { nearest = d; crowded = p; }
            }
            if (crowded == null) return;

            Vector3 them = crowded.transform.position;
            Vector3 away = me - them;
            away.y = 0f;
            // If he stands on them, their right-hand side is used as the way out.
            if (away.sqrMagnitude < 0.01f) away = crowded.transform.right;
            away.Normalize();

            foreach (float angle in new float[] { 0f, 30f, -30f, 60f, -60f })
            {
                // Candidates lie Polite metres from the player, at 0, 30 and 60 degrees to either
                // side of the away direction.
                if (!NavMesh.SamplePosition(them + Quaternion.Euler(0f, angle, 0f) * away * Polite, out NavMeshHit hit, ThroughDistance, NavMesh.AllAreas)) continue;
                Vector3 off = hit.position - them;
                off.y = 0f;
                // A snapped point that ended up too close to the player is rejected.
                if (off.magnitude < Space + 0.5f) continue;
                agent.SetDestination(hit.position);
                if (DebugLog.Value && Time.time >= s.NextPoliteNote)
                {
                    s.NextPoliteNote = Time.time + 5f;
                    Note("Keeping a polite distance from " + crowded.playerUsername + ".");
                }
                return;
            }
        }

        /// <summary>
        /// Horizontal distance only, so height differences between floors are ignored.
        /// </summary>
        private static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        /// <summary>
        /// The projection is clamped to the segment. For example, with a=(0,0), b=(4,0) and p=(2,3)
        /// this gives t 0.5 and a distance of 3. With p=(6,1), t clamps to 1 and the distance to b
        /// is about 2.24.
        /// </summary>
        private static float FlatDistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            p.y = a.y = b.y = 0f;
            Vector3 d = b - a;
            float sq = d.sqrMagnitude;
            if (sq < 0.0001f) return Vector3.Distance(p, a);
            float t = Mathf.Clamp01(Vector3.Dot(p - a, d) / sq);
            return Vector3.Distance(p, a + d * t);
        }

        // A bump only stabs while he is murdering.
        internal static bool ButlerCollidePrefix(ButlerEnemyAI __instance, Collider other)
        {
            // Returning true lets the original collision run and stab. The flag makes the damage
            // prefix scale that hit until the postfix clears it.
            if (__instance.currentBehaviourStateIndex == 2)
            {
                butlerStabbing = true;
                return true;
            }
            // Outside state 2, false skips the original collision entirely, so no damage is done.
            ReportBump(__instance, other);
            ButlerState s = Butlers.GetOrCreateValue(__instance);
            if (DebugLog.Value && Time.time >= s.NextBumpNote)
            {
                s.NextBumpNote = Time.time + 3f;
                Note("Someone bumped into him - no stab.");
            }
            return false;
        }

        internal static void ButlerCollidePostfix()
        {
            // Clears the flag after the collision, so damage from any other source is not scaled.
            butlerStabbing = false;
        }

        internal static void DamagePlayerPrefix(ref int damageNumber)
        {
            // Only hits landing while the flag is set are scaled and then rounded. For example, 50
            // with a 0.5 multiplier becomes 25.
            if (butlerStabbing) damageNumber = Mathf.RoundToInt(damageNumber * KnifeDamageMultiplier.Value);
        }

        // berserk, or hit within the last three seconds
        private static bool MurderAllowed(ButlerEnemyAI butler)
        {
            // Any positive berserk timer allows a murder outright.
            if (Get<float>(BerserkField, butler) > 0f) return true;
            float lastDamage = Get<float>(LastDamageField, butler);
            // A zero last-damage value means never hit. Otherwise the hit must be under 3 s old on
            // the realtime clock.
            return lastDamage > 0f && Time.realtimeSinceStartup - lastDamage < 3f;
        }

        private static bool BlockMurder(ButlerEnemyAI butler, PlayerControllerB victim)
        {
            // NoMurder overrides every other rule, including berserk and recent damage.
            if (NoMurder.Value)
            {
                ButlerState ns = Butlers.GetOrCreateValue(butler);
                if (DebugLog.Value && Time.time >= ns.NextBlockNote)
                {
                    ns.NextBlockNote = Time.time + 5f;
                    Note("Murder blocked (testing: NoMurder is on).");
                }
                return true;
            }
            if (MurderAllowed(butler)) return false;
            ButlerState s = Butlers.GetOrCreateValue(butler);
            // A marked victim passes only if they are his current stalk target and MurderReady is
            // set.
            if (victim != null && s.MurderReady && s.StalkTarget == victim && IsMarked(butler, victim))
            {
                Note("Murder allowed: " + victim.playerUsername + " is marked and alone.");
                return false;
            }
            if (DebugLog.Value && Time.time >= s.NextBlockNote)
            {
                s.NextBlockNote = Time.time + 5f;
                string who = butler.targetPlayer != null ? butler.targetPlayer.playerUsername : "someone";
                Note("Vanilla wanted to murder " + who + " - blocked (not marked, or not alone long enough).");
            }
            return true;
        }

        internal static bool StatePrefix(EnemyAI __instance, int __0)
        {
            // Only transitions into states 1 or 2 are judged, and everything else runs as normal.
            if (__0 != 1 && __0 != 2) return true;
            ButlerEnemyAI butler = __instance as ButlerEnemyAI;
            // Non-butlers, repeat requests for the current state and non-owners pass through
            // untouched.
            if (butler == null || __instance.currentBehaviourStateIndex == __0) return true;
            if (!__instance.IsOwner) return true;
            // Moves into state 1 are always suppressed for the owner, while state 2 goes through
            // BlockMurder against the current target.
            if (__0 == 1) return false;
            return !BlockMurder(butler, butler.targetPlayer);
        }

        internal static bool OwnershipStatePrefix(ButlerEnemyAI __instance, int __0, ulong __1)
        {
            // Only a change into state 2 is judged. The victim is looked up by client id, falling
            // back to the current target.
            if (__0 != 2 || __instance.currentBehaviourStateIndex == 2) return true;
            PlayerControllerB victim = PlayerByClientId(__1) ?? __instance.targetPlayer;
            return !BlockMurder(__instance, victim);
        }

        internal static void ButlerLateUpdatePostfix(ButlerEnemyAI __instance)
        {
            try
            {
                if (__instance == null) return;
                // The three sources are read by reflection and may be null, and each use is
                // guarded.
                AudioSource ambience1 = Get<AudioSource>(AmbienceField1, __instance);
                AudioSource ambience2 = Get<AudioSource>(AmbienceField2, __instance);
                AudioSource buzzing = Get<AudioSource>(BuzzingField, __instance);
                ButlerState s = Butlers.GetOrCreateValue(__instance);
                // The clip names are logged once per butler, and only with debug logging on.
                if (!s.SoundsLogged && DebugLog.Value)
                {
                    s.SoundsLogged = true;
                    Note("Sounds: ambience1 = " + ClipName(ambience1) + ", ambience2 = " + ClipName(ambience2) + ", buzzing = " + ClipName(buzzing) + ".");
                }
                if (!VanillaSoundMode)
                {
                    // Volumes are forced to zero on every LateUpdate while muting applies, so
                    // volume changes made elsewhere do not bring the sound back.
                    if (MuteAmbience.Value && ambience1 != null) ambience1.volume = 0f;
                    if (MuteBuzzing.Value && buzzing != null) buzzing.volume = 0f;
                }
                BuzzUpdate(__instance, s);
            }
            catch { }
        }

        private static string ClipName(AudioSource src)
        {
            if (src == null) return "none";
            return src.clip != null ? src.clip.name : "no clip";
        }

        internal static void BeeStartPostfix(ButlerBeesEnemyAI __instance)
        {
            // The bees' position at start becomes the fixed centre of their guard area.
            BeeState b = Bees.GetOrCreateValue(__instance);
            b.Center = __instance.transform.position;
            b.HasCenter = true;
            Note("Bees out - guarding " + Guard.ToString("0.#") + " m around the body, chasing up to " + Chase.ToString("0.#") + " m.");
        }
    }
}
