using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // One step of a door action: close, lock (then check the lock holds) or unlock. Never while someone is in his way.
        private static bool DoorAction(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            if (s.ActionKind == 0)
            {
                return false;
            }

            DoorLock d = s.ActionDoor;
            if (d == null)
            {
                s.ActionKind = 0;
                return false;
            }

            // He stands still for the whole action, including the wait before ActionAt.
            agent.SetDestination(me);

            if (Time.time < s.ActionAt)
            {
                return true;
            }

            DoorGeo g = GetGeo(d);
            switch (s.ActionKind)
            {
                case Act.Close:
                    if (AnyOpen(d) && !d.isLocked)
                    {
                        // Someone within 1.2 m of the doorway pushes the close back by 0.25 s,
                        // again and again until the doorway is clear.
                        if (g.Ready && AnyPlayerNear(g.Center, 1.2f))
                        {
                            s.ActionAt = Time.time + 0.25f;
                            return true;
                        }
                        CloseDoor(d);
                        Note("Closed a door.");
                    }
                    s.ActionKind = 0;
                    return false;

                case Act.CloseLock:
                    // Stop if the door is already locked, or if there is neither a victim nor a
                    // body to lock in.
                    if (d.isLocked || (s.ActionVictim == null && !s.ActionBody))
                    {
                        s.ActionKind = 0;
                        s.ActionBody = false;
                        s.ActionQuiet = false;
                        return false;
                    }

                    // Closing or locking: wait until no one is crossing the doorway.
                    if (g.Ready && AnyPlayerNear(g.Center, 1.2f))
                    {
                        s.ActionAt = Time.time + 0.25f;
                        return true;
                    }

                    // The lane is clear: shut the door if it is still open.
                    if (AnyOpen(d))
                    {
                        CloseDoor(d);
                    }

                    // Shut: lock it next, then check it really holds.
                    StartAction(s, Act.Lock, d);
                    return true;

                case Act.Lock:
                    // Verify the door is really shut before locking it.
                    if (d.isLocked || (s.ActionVictim == null && !s.ActionBody))
                    {
                        s.ActionKind = 0;
                        s.ActionBody = false;
                        s.ActionQuiet = false;
                        return false;
                    }

                    // CloseLock and Lock alternate until the door stays shut. The victim and body check
                    // at the top of each step is what ends the loop.
                    if (AnyOpen(d))
                    {
                        // Still open - it would not stay shut: close it again.
                        StartAction(s, Act.CloseLock, d);
                        return true;
                    }

                    if (s.ActionBody)
                    {
                        // A body is in there: the room is his now.
                        LockEverywhere(d);
                        // Both leaves go into MyLocks and BodyRooms, so a lookup on either leaf
                        // finds the room. LockedDoor is not set, so CheckLockedDoor never unlocks
                        // a body room.
                        s.MyLocks.Add(d);
                        if (Twin(d) != null)
                        {
                            s.MyLocks.Add(Twin(d));
                        }
                        BodyRooms.Add(d);
                        if (Twin(d) != null)
                        {
                            BodyRooms.Add(Twin(d));
                        }
                        s.ActionKind = 0;
                        s.ActionBody = false;
                        s.ActionQuiet = false;
                        Note("Locked the room with the body in it.");
                        Say(butler, Line.LockBody, true);
                        return false;
                    }

                    LockEverywhere(d);
                    // LockedDoor holds only the latest trap door. It is the one CheckLockedDoor
                    // watches and later unlocks.
                    s.LockedDoor = d;
                    s.MyLocks.Add(d);
                    if (Twin(d) != null)
                    {
                        s.MyLocks.Add(Twin(d));
                    }
                    s.LockedVictim = s.ActionVictim;
                    RegisterTrap(butler, d, s.LockedVictim);
                    // Zero means the victim-gone timer has not started.
                    s.VictimGoneAt = 0f;
                    s.ActionKind = 0;
                    if (!s.ActionQuiet)
                    {
                        // Unless told to keep quiet, he announces the trap.
                        Say(butler, Line.Trap, true);
                    }
                    // The quiet flag is for this one lock only.
                    s.ActionQuiet = false;
                    // ActionVictim is non-null here, because ActionBody is false and the check
                    // above ends the action when both are unset.
                    Note("Locked the door - alone with " + s.LockedVictim.playerUsername + ".");
                    return false;

                case Act.Unlock:
                    if (d.isLocked || (Twin(d) != null && Twin(d).isLocked))
                    {
                        UnlockDoor(d);
                        Note("Unlocked a door.");
                    }
                    s.ActionKind = 0;
                    return false;

                default:
                    s.ActionKind = 0;
                    return false;
            }
        }

        // Walking into a locked door wastes the trip: when his path cannot be completed and a
        // locked door stands between him and where he is going, he goes to unlock it.
        private static void CheckStuck(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent)
        {
            // Nothing is checked while an action runs or an unlock is already planned. The check
            // runs at most twice a second.
            if (s.ActionKind != 0 || s.UnlockTarget != null || Time.time < s.NextStuckCheck)
            {
                return;
            }

            s.NextStuckCheck = Time.time + 0.5f;
            // Only a partial or invalid path counts as stuck. Without a path there is nothing to
            // judge.
            if (!agent.hasPath || agent.pathStatus == NavMeshPathStatus.PathComplete)
            {
                return;
            }

            Vector3 cur = butler.transform.position;
            // The side test uses the after-kill goal first, then his post, then the agent's
            // destination.
            Vector3 want = s.AfterKill != 0 ? s.AkWant : s.HasPost ? s.Post : agent.destination;
            DoorLock blocker = null;
            // A blocker must be nearer than 12 m. Of several, the nearest wins.
            float near = 12f;
            foreach (DoorLock d in AllDoors)
            {
                if (d == null || !d.isLocked)
                {
                    continue;
                }

                DoorGeo g = GetGeo(d);
                // Skip doors without geometry, doors whose geometry is StartLocked, and doors more
                // than 2.5 m above or below him.
                if (!g.Ready || g.StartLocked || Mathf.Abs(g.Center.y - cur.y) > 2.5f)
                {
                    continue;
                }

                if (ColleaguesTrap(butler, d))
                {
                    continue;
                }

                // A grave door is for the kill run only.
                if (BodyRooms.Contains(d) && !(s.AfterKill != 0 && SameDoor(s.AkDoor, d)))
                {
                    continue;
                }

                // His own locked door with the victim still inside: never reopens for him.
                if ((s.MyLocks.Contains(d) || (Twin(d) != null && s.MyLocks.Contains(Twin(d))))
                    && Valid(s.LockedVictim)
                    && Side(g, cur) * Side(g, s.LockedVictim.transform.position) > 0f)
                {
                    continue;
                }

                // A door with him and where he is going on the same side is not in his way.
                if (Side(g, cur) * Side(g, want) >= 0f)
                {
                    continue;
                }

                float dist = FlatDistance(cur, g.Center);
                if (dist < near)
                {
                    near = dist;
                    blocker = d;
                }
            }

            if (blocker == null)
            {
                return;
            }

            s.UnlockTarget = blocker;
            s.UnlockStart = Time.time;
            s.UnlockAnyway = false;
            Note("A locked door is in his way - going to unlock it.");
        }

        private static bool UnlockStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            DoorLock d = s.UnlockTarget;
            if (d == null)
            {
                return false;
            }

            DoorGeo g = GetGeo(d);
            // && binds tighter than ||, so this reads: neither leaf locked, or no geometry, or
            // more than 12 s since he set off. Any of these drops the target.
            if (!d.isLocked && !(Twin(d) != null && Twin(d).isLocked) || !g.Ready || Time.time - s.UnlockStart > 12f)
            {
                s.UnlockTarget = null;
                return false;
            }

            // A colleague's trap stays shut unless he must get through anyway.
            if (!s.UnlockAnyway && ColleaguesTrap(butler, d))
            {
                s.UnlockTarget = null;
                Note("That is a colleague's trap - leaving it shut.");
                return false;
            }

            if (DoorDistance(d, g, me) > 2.2f)
            {
                WalkBriskly(butler, agent);
                if (Time.time >= s.NextUnlockPath)
                {
                    s.NextUnlockPath = Time.time + 0.25f;
                    // Stand out on his side of the door so nothing is pushed into it.
                    float side = Side(g, me) >= 0f ? 1f : -1f;
                    // The spot is 1.2 m out along the door normal on his own side.
                    Vector3 spot = g.Center + g.Normal * (side * 1.2f);
                    // Snap the spot onto the navmesh when there is one close by.
                    if (NavMesh.SamplePosition(spot, out NavMeshHit jh, ThroughDistance, NavMesh.AllAreas))
                    {
                        spot = jh.position;
                    }
                    agent.SetDestination(spot);
                }
                return true;
            }

            // It is no longer one of his locks; then open it from this side.
            s.MyLocks.Remove(d);
            if (Twin(d) != null)
            {
                s.MyLocks.Remove(Twin(d));
            }
            if (d == s.LockedDoor || Twin(d) == s.LockedDoor)
            {
                s.LockedDoor = null;
            }

            s.UnlockTarget = null;
            StartAction(s, Act.Unlock, d);
            return true;
        }

        // A door of his that someone unlocked is his to use again at once.
        private static void CheckLockedDoor(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent)
        {
            if (Time.time < s.NextLockCheck || s.AfterKill != 0)
            {
                return;
            }

            s.NextLockCheck = Time.time + 0.5f;

            // Locks that have since been opened are no longer his.
            s.MyLocks.RemoveWhere(x => x == null || !x.isLocked);
            DoorLock door = s.LockedDoor;
            if (door == null)
            {
                return;
            }

            if (!door.isLocked)
            {
                Note("Someone unlocked his door.");
                s.LockedDoor = null;
                return;
            }

            // While the victim is still valid, the door stays locked.
            if (Valid(s.LockedVictim))
            {
                s.VictimGoneAt = 0f;
                return;
            }

            // The timer starts when the victim is first found invalid; it is zeroed again while
            // the victim is valid.
            if (s.VictimGoneAt == 0f)
            {
                s.VictimGoneAt = Time.time;
            }

            // While his path is still good, he gives it a short while first.
            if (agent.pathStatus == NavMeshPathStatus.PathComplete && Time.time - s.VictimGoneAt < 20f)
            {
                return;
            }

            // LockedDoor is kept, so the unlock is retried at the next check, 0.5 s later.
            if (s.ActionKind != 0)
            {
                return;
            }

            Note("Finished here - unlocking his door.");
            s.LockedDoor = null;
            StartAction(s, Act.Unlock, door);
        }

        // Closing the doors he left open behind him. Never mid-chase (the caller checks), never
        // in anyone's way. Returns true while it is busy with one.
        private static bool TidyDoors(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            float now = Time.time;

            if (s.ChoreDoor == null)
            {
                // A TidyRange of zero or less turns tidying off. Scans happen at most once a
                // second.
                if (TidyRange.Value <= 0f || now < s.NextChoreScan)
                {
                    return false;
                }

                s.NextChoreScan = now + 1f;
                DoorLock best = null;

                // While he is patrolling he reaches a little further.
                float reach = s.Patrolling ? Mathf.Max(TidyRange.Value, PatrolTidyRange) : TidyRange.Value;
                foreach (DoorLock d in AllDoors)
                {
                    if (d == null || d.isLocked || !AnyOpen(d) || ButlerOpened.ContainsKey(d))
                    {
                        continue;
                    }

                    DoorGeo g = GetGeo(d);
                    if (!g.Ready || Mathf.Abs(g.Center.y - me.y) > 2.5f)
                    {
                        continue;
                    }

                    float dist = FlatDistance(me, g.Center);
                    if (dist >= reach)
                    {
                        continue;
                    }

                    // Something at the doorway now is traffic: leave it be.
                    if (AnyPlayerNear(g.Center, ThroughDistance))
                    {
                        continue;
                    }

                    // Whoever opened it gets a grace period first.
                    if (OpenedAt.TryGetValue(d, out float opened) && now - opened < DoorGraceSeconds.Value)
                    {
                        continue;
                    }

                    if (BetweenUs(s, g, me))
                    {
                        continue;
                    }

                    // Shrinking reach to each hit keeps only the nearest door.
                    reach = dist;
                    best = d;
                }

                if (best == null)
                {
                    return false;
                }

                s.ChoreDoor = best;
                s.ChoreStart = now;
                Note("Going to close a door someone left open.");
            }

            DoorLock door = s.ChoreDoor;
            DoorGeo geo = GetGeo(door);

            // Drop the chore once the door is shut, locked, in use, or it is taking too long.
            if (door == null || !AnyOpen(door) || door.isLocked || !geo.Ready || now - s.ChoreStart > 8f
                || AnyPlayerNear(geo.Center, ThroughDistance) || BetweenUs(s, geo, me))
            {
                s.ChoreDoor = null;
                return false;
            }

            float side = Side(geo, me) >= 0f ? 1f : -1f;
            Vector3 spot = geo.Center + geo.Normal * (side * ThroughDistance);
            // He counts as arrived within 0.8 m of the standing spot or 1.6 m of the door
            // centre.
            if (FlatDistance(me, spot) > 0.8f && FlatDistance(me, geo.Center) > 1.6f)
            {
                WalkBriskly(butler, agent);
                if (now >= s.NextChorePath)
                {
                    s.NextChorePath = now + 0.25f;
                    if (NavMesh.SamplePosition(spot, out NavMeshHit ch, ThroughDistance, NavMesh.AllAreas))
                    {
                        spot = ch.position;
                    }
                    agent.SetDestination(spot);
                }
                return true;
            }

            // At the door: pause, then swing it shut - through the same safe stepper as his locks.
            s.ChoreDoor = null;
            StartAction(s, Act.Close, door);
            Note("Closing a door someone left open.");
            return true;
        }

        private void BindExitWaitConfig()
        {
            // The value is clamped to 0–300 s, and 0 turns the wait off.
            ExitWaitSeconds = Config.Bind("Stalking", "ExitWaitSeconds", 20f,
                new ConfigDescription("A marked player he was stalking leaves the building: he waits this long by the exit they used before giving up (they stay marked). 0 = don't wait. (Host setting)",
                    new AcceptableValueRange<float>(0f, 300f)));
        }

        // A marked player he was stalking has left the building: he does not go straight
        // back to doing his chores - he waits at the exit they walked out of (their old way
        // back in) until they re-enter or he runs out of patience. He keeps the mark.
        private static void MaybeStartExitWait(ButlerState s, PlayerControllerB p)
        {
            // The wait is decided only on the host, and only for a live, controlled player who is
            // now outside.
            if (!IsHost || ExitWaitSeconds.Value <= 0f || p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory)
            {
                return;
            }

            Vector3 lastInside = s.StalkLastPos;
            Vector3 spot = Vector3.zero;
            // Exits 40 m or more from the last inside position are ignored, and 40 means none was
            // found.
            float nearest = 40f;
            foreach (EntranceTeleport exit in UnityEngine.Object.FindObjectsOfType<EntranceTeleport>())
            {
                if (exit == null || exit.isEntranceToBuilding)
                {
                    continue;
                }

                Vector3 outside = exit.entrancePoint != null ? exit.entrancePoint.position : exit.transform.position;
                float d = Vector3.Distance(outside, lastInside);
                if (d < nearest)
                {
                    nearest = d;
                    spot = outside;
                }
            }

            if (nearest >= 40f)
            {
                return; // no exit they could have walked out of right here: nothing to wait at.
            }

            if (NavMesh.SamplePosition(spot, out NavMeshHit eh, 3f, NavMesh.AllAreas))
            {
                spot = eh.position;
            }

            s.ExitWaitTarget = p;
            s.ExitWaitPos = spot;
            s.ExitWaitStart = Time.time;
            s.ExitWaitArrived = 0f;
            // His post is dropped, so it is planned afresh after the wait.
            s.HasPost = false;
            Note(p.playerUsername + " left the building - waiting by that exit for " + ExitWaitSeconds.Value.ToString("0") + " s.");
        }

        // One step of the exit wait: walk to the exit, then stand at it (facing outwards)
        // until the player comes back in. Returns false once it has given up.
        private static bool ExitWaitStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            PlayerControllerB p = s.ExitWaitTarget;
            if (p == null)
            {
                return false;
            }

            // Losing the mark ends the wait without recording a give-up time.
            if (!p.isPlayerControlled || p.isPlayerDead || !s.Marked.Contains((int)p.playerClientId))
            {
                s.ExitWaitTarget = null;
                return false;
            }

            if (p.isInsideFactory)
            {
                s.ExitWaitTarget = null;
                Note(p.playerUsername + " came back in.");
                return false;
            }

            float now = Time.time;
            // Two clocks run here. Before he arrives (ExitWaitArrived == 0), a 45 s limit counts
            // from the start. After he arrives, ExitWaitSeconds counts from arrival.
            if (s.ExitWaitArrived == 0f ? now - s.ExitWaitStart > 45f : now - s.ExitWaitArrived > ExitWaitSeconds.Value)
            {
                s.ExitWaitTarget = null;
                // The give-up time is recorded but the mark is kept.
                s.GaveUpAt[(int)p.playerClientId] = now;
                Note("Gave up waiting for " + p.playerUsername + " - back to his duties. Unfinished business, though.");
                return false;
            }

            if (FlatDistance(me, s.ExitWaitPos) > 2.5f)
            {
                WalkBriskly(butler, agent);
                if (now >= s.NextExitPath)
                {
                    // The path to the exit is replanned at most twice a second.
                    s.NextExitPath = now + 0.5f;
                    agent.SetDestination(s.ExitWaitPos);
                }
                return true;
            }

            if (s.ExitWaitArrived == 0f)
            {
                s.ExitWaitArrived = now;
                Note("Waiting by the exit.");
            }

            // Stand still and face the way they went.
            agent.SetDestination(me);
            // He faces a point one unit past the exit, along the line from the player's last
            // inside position. If the two points coincide, normalized gives zero and he faces the
            // exit itself.
            FaceTowards(butler, s.ExitWaitPos + (s.ExitWaitPos - s.StalkLastPos).normalized);
            return true;
        }
        private void BindLootConfig()
        {
            ReturnLoot = Config.Bind("Loot", "ReturnLoot", true,
                "While observing, he carries spawned loot he sees lying out of place back to where it spawned, and after a kill he takes the victim's dropped items to the body's room. (Host setting)");
        }

        private static void ResetLoot()
        {
            LootHome.Clear();
            Stashed.Clear();
            EverMoved.Clear();
            LootList.Clear();
            // Zeroed timers make the next scan and list refresh run immediately.
            nextLootListRefresh = 0f;
            nextLootScan = 0f;
        }

        // Deliberately strict: scrap that did not persist from an earlier round, and neither
        // the apparatus, a body nor a hive.
        private static bool IsHouseLoot(GrabbableObject it)
        {
            return it != null && it.itemProperties != null && it.itemProperties.isScrap
                && !it.scrapPersistedThroughRounds
                && !(it is LungProp)
                && !(it is RagdollGrabbableObject)
                && it.itemProperties.itemName != "Hive";
        }

        // Records where each piece of house loot lies for as long as nobody has held or
        // touched it; once moved, a piece is excluded for good.
        private static void ScanLootHomes()
        {
            if (Time.time < nextLootScan)
            {
                return;
            }

            nextLootScan = Time.time + 2f;
            // Destroyed keys are collected first and removed afterwards, because a Dictionary
            // cannot be changed while it is being enumerated.
            List<GrabbableObject> gone = new List<GrabbableObject>();
            foreach (KeyValuePair<GrabbableObject, Vector3> h in LootHome)
            {
                if (h.Key == null)
                {
                    gone.Add(h.Key);
                }
            }

            foreach (GrabbableObject g in gone)
            {
                LootHome.Remove(g);
            }

            // A stashed piece stops counting as stashed once it is destroyed or picked up.
            Stashed.RemoveWhere(x => x == null || x.isHeld);

            // The full search runs only every so often - the list of factory scrap barely changes.
            if (Time.time >= nextLootListRefresh || LootList.Count == 0)
            {
                nextLootListRefresh = Time.time + 15f;
                LootList.Clear();
                foreach (GrabbableObject it in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                {
                    if (IsHouseLoot(it))
                    {
                        LootList.Add(it);
                    }
                }
            }

            foreach (GrabbableObject it in LootList)
            {
                if (it == null)
                {
                    continue; // destroyed since the refresh
                }

                // Held now or ever, or touched: it has been moved.
                if (it.hasBeenHeld || it.isHeld || it.isHeldByEnemy || Touched.TryGetValue(it, out _))
                {
                    EverMoved.Add(it);
                }

                // Only untouched scrap inside the factory gets a home.
                if (!EverMoved.Contains(it) && !it.isInShipRoom && it.isInFactory)
                {
                    // The home is rewritten on every scan while the piece is untouched. Once it is
                    // in EverMoved, its home stays frozen at the last untouched position.
                    LootHome[it] = it.transform.position;
                }
            }
        }

        // One step of loot duty: carry a misplaced piece home, then go after the next one.
        // Returns true while it has the job (the patrol and the door duties stand back).
        private static bool ReturnLootStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            if (!ReturnLoot.Value)
            {
                return false;
            }

            // Stalking, after a kill, waiting at an exit, unlocking or hunting: no chores.
            bool busy = s.Stalking || s.AfterKill != 0 || s.ExitWaitTarget != null
                || s.UnlockTarget != null || s.HuntBug != null;

            // Carrying a pile: take each piece home, nearest first. Anything more pressing
            // (or taking too long) and he puts the pile down.
            if (s.LootPile.Count > 0)
            {
                // Pieces that were destroyed or lost their home leave the pile before the nearest
                // one is chosen.
                s.LootPile.RemoveAll(x => x == null || !LootHome.ContainsKey(x));
                // More pressing work, or more than 90 s on one pile, makes him drop everything
                // where he stands.
                if (busy || Time.time - s.LootStart > 90f)
                {
                    foreach (GrabbableObject x in s.LootPile)
                    {
                        DropItemEverywhere(butler, x, me);
                    }
                    Note("Put the pile down - something more pressing came up.");
                    s.LootPile.Clear();
                    s.LootCarrying = false;
                    return false;                // the caller resumes whatever it was doing
                }

                // Nearest home first - the round is not paid for by scenic detours.
                GrabbableObject best = null;
                float bestD = float.MaxValue;
                foreach (GrabbableObject p in s.LootPile)
                {
                    float d = Vector3.Distance(me, LootHome[p]);
                    if (d < bestD)
                    {
                        bestD = d;
                        best = p;
                    }
                }

                // Pruning can empty the pile, leaving nothing to choose.
                if (best == null)
                {
                    s.LootCarrying = false;
                    return false;
                }

                Vector3 home = LootHome[best];
                // A piece is home when he is within 1.2 m of it on the flat and 2.5 m vertically.
                if (FlatDistance(me, home) > 1.2f || Mathf.Abs(me.y - home.y) > 2.5f)
                {
                    WalkTo(butler, s, agent, home);
                    return true;
                }

                DropItemEverywhere(butler, best, home);
                // Forgetting the touch lets the piece be judged afresh later. It stays in
                // EverMoved, so its home is not rewritten.
                Touched.Remove(best); // it is home again: forget that he touched it
                s.LootPile.Remove(best);
                Note("Put the " + ItemName(best) + " back where it belongs.");
                if (s.LootPile.Count == 0)
                {
                    s.LootCarrying = false;
                    Say(butler, Line.LootBack, false);
                    return false;                // nothing left in the hand
                }
                return true;                     // gone straight for the next one
            }

            GrabbableObject item = s.LootItem;

            // Heading for a spotted piece: give up if it is no longer loot, taken, or he is busy.
            if (item != null)
            {
                // He gives up after 60 s, or once the piece loses its home or is picked up.
                if (!LootHome.ContainsKey(item) || busy || Time.time - s.LootStart > 60f
                    || item.isHeld || item.isHeldByEnemy)
                {
                    s.LootItem = null;
                    Note("Left the " + ItemName(item) + " be.");
                    return false;
                }

                Vector3 c = item.transform.position;
                if (FlatDistance(me, c) > 1.3f || Mathf.Abs(me.y - c.y) > 2.5f)
                {
                    WalkTo(butler, s, agent, c);
                    return true;
                }

                // Pick it up, then everything misplaced lying close to the pile, up to ten pieces.
                s.LootPile.Add(item);
                GrabItemEverywhere(butler, item, 0);
                bool more = true;
                // Passes repeat until one adds nothing. This picks up chains where each piece lies
                // within 3 m of one already in the pile, whatever order LootHome yields them in.
                // The pile is capped at ten.
                while (more && s.LootPile.Count < 10)
                {
                    more = false;
                    foreach (KeyValuePair<GrabbableObject, Vector3> h in LootHome)
                    {
                        GrabbableObject x = h.Key;
                        if (x == null || s.LootPile.Contains(x) || x.isHeld || x.isHeldByEnemy
                            || x.isInShipRoom || Stashed.Contains(x) || Vector3.Distance(x.transform.position, h.Value) <= LootHomeTolerance)
                        {
                            continue;
                        }

                        // Must lie close to the pile.
                        bool close = false;
                        foreach (GrabbableObject y in s.LootPile)
                        {
                            if (Vector3.Distance(x.transform.position, y.transform.position) <= PileRadius)
                            {
                                close = true;
                                break;
                            }
                        }

                        if (close)
                        {
                            // The pile count before adding is the next free slot (1, 2, ...). Slot
                            // 0 went to the first piece.
                            GrabItemEverywhere(butler, x, s.LootPile.Count);
                            s.LootPile.Add(x);
                            more = true;
                            if (s.LootPile.Count >= 10)
                            {
                                break;
                            }
                        }
                    }
                }

                s.LootItem = null;
                s.LootCarrying = true;
                s.LootStart = Time.time;
                if (s.LootPile.Count > 1)
                {
                    Note("Picked up a pile of " + s.LootPile.Count + " pieces - putting each back in its place.");
                }
                return true;
            }

            // No new search runs during a door action. The search runs at most once a second.
            if (busy || s.ActionKind != 0 || Time.time < s.NextLootLook)
            {
                return false;
            }

            s.NextLootLook = Time.time + 1f;

            // Look for the nearest misplaced piece he can see and walk to.
            GrabbableObject found = null;
            float foundD = LootSeeRange;   // must be within about one house-walk - not across the factory
            Vector3 eye = me + Vector3.up * 1.6f;
            // Without StartOfRound, the mask of -1 tests every layer.
            int lmask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            NavMeshPath rp = new NavMeshPath();
            foreach (KeyValuePair<GrabbableObject, Vector3> h in LootHome)
            {
                GrabbableObject it = h.Key;
                if (it == null || it.isHeld || it.isHeldByEnemy || it.isInShipRoom || !it.isInFactory
                    || Stashed.Contains(it))
                {
                    continue;
                }

                Vector3 c = it.transform.position;
                if (Vector3.Distance(c, h.Value) <= LootHomeTolerance)
                {
                    continue;                         // already where it belongs
                }

                float d = Vector3.Distance(me, c);
                if (d >= foundD)
                {
                    continue;
                }

                // Only what he can see.
                if (Physics.Linecast(eye, c + Vector3.up * 0.25f, lmask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                // And only what he can walk to from where he stands.
                if (!NavMesh.SamplePosition(c, out NavMeshHit nh, ThroughDistance, NavMesh.AllAreas) || !NavMesh.CalculatePath(me, nh.position, NavMesh.AllAreas, rp) || rp.status != NavMeshPathStatus.PathComplete)
                {
                    continue;
                }

                foundD = d;
                found = it;
            }

            if (found == null)
            {
                return false;
            }

            s.LootItem = found;
            s.LootCarrying = false;
            s.LootStart = Time.time;
            // The post is cleared so he replans toward the piece.
            s.HasPost = false;   // replan with the new destination
            Note("Spotted the " + ItemName(found) + " out of place - putting it back.");
            return true;
        }

        // Drop everything in his hands right where he stands.
        private static void DropEverythingHeld(ButlerEnemyAI butler, ButlerState s)
        {
            // Only the host drops the items. The drops are sent from there to the others.
            if (!IsHost)
            {
                return;
            }

            foreach (GrabbableObject it in s.LootPile)
            {
                if (it != null)
                {
                    DropItemEverywhere(butler, it, butler.transform.position);
                }
            }
            s.LootPile.Clear();

            s.LootItem = null;
            s.LootCarrying = false;

            if (s.CarriedItems.Count > 0)
            {
                // Victim items dropped here are not in his room, so none of them counts as
                // stashed.
                DropVictimItems(butler, s, false);
            }
        }

        // The loose items lying by the body that were once held or touched. A piece lying at
        // its own recorded home is left out of this list.
        private static List<GrabbableObject> VictimItems(Vector3 at)
        {
            List<GrabbableObject> list = new List<GrabbableObject>();
            foreach (GrabbableObject it in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Held, ship-room and ragdoll objects are never included.
                if (it == null || it.isHeld || it.isHeldByEnemy || it.isInShipRoom || it is RagdollGrabbableObject)
                {
                    continue;                    // ragdoll = the victim's body itself
                }

                // Only things that were held or touched: anything else is scenery.
                if (!it.hasBeenHeld && !Touched.TryGetValue(it, out _))
                {
                    continue;
                }

                // Only items within 4 m of this body are taken.
                if (Vector3.Distance(it.transform.position, at) > 4f)
                {
                    continue;                    // lying by THIS body, not another's
                }

                // A piece within 2 m of its recorded home is left out.
                if (LootHome.TryGetValue(it, out Vector3 home) && Vector3.Distance(it.transform.position, home) <= LootHomeTolerance)
                {
                    continue;                    // loot lying at its home stays there
                }

                list.Add(it);
            }
            return list;
        }

        // House loot lying by the body is marked as stashed there.
        private static void StashVictimItems(PlayerControllerB victim, Vector3 at)
        {
            if (!ReturnLoot.Value)
            {
                return;
            }

            int n = 0;
            foreach (GrabbableObject it in VictimItems(at))
            {
                // Add returns false for a piece that is already stashed, so n counts only new
                // ones.
                if (IsHouseLoot(it) && Stashed.Add(it))
                {
                    n++;
                }
            }

            if (n > 0)
            {
                Note(n + " piece(s) of loot by the body - they stay with it.");
            }
        }

        // After the kill: carry the victim's loose items along, to be set down in his room.
        private static void PickUpVictimItems(ButlerEnemyAI butler, ButlerState s, PlayerControllerB victim)
        {
            // The list is cleared even when loot return is off or there is no body.
            s.CarriedItems.Clear();
            if (!ReturnLoot.Value || victim == null || victim.deadBody == null)
            {
                return;
            }

            // The first body part's position stands for where the body lies.
            Vector3 at = victim.deadBody.bodyParts[0].transform.position;
            int n = 0;
            foreach (GrabbableObject it in VictimItems(at))
            {
                s.CarriedItems.Add(it);
                // The pre-increment makes slots start at 1, which keeps slot 0, the two-handed
                // hold, free.
                GrabItemEverywhere(butler, it, ++n);
            }

            if (n > 0)
            {
                Note("Taking " + n + " of their thing(s) along.");
            }
        }

        // Set carried items down around him; in his room, house loot among them counts as stashed.
        private static void DropVictimItems(ButlerEnemyAI butler, ButlerState s, bool inRoom)
        {
            if (s.CarriedItems.Count == 0)
            {
                return;
            }

            Vector3 me = butler.transform.position;
            int n = 0;
            foreach (GrabbableObject it in s.CarriedItems)
            {
                if (it == null)
                {
                    continue;
                }

                // Angles step by 2.1 rad (about 120°), so items land at 0, 2.1, 4.2 and 6.3 rad
                // around him at radius 0.6 m. The fourth item comes back close to the
                // first.
                float a = n++ * 2.1f;
                Vector3 spot = me + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.6f;
                // The spot snaps to the navmesh when there is navmesh within 1 m.
                if (NavMesh.SamplePosition(spot, out NavMeshHit h, 1f, NavMesh.AllAreas))
                {
                    spot = h.position;
                }

                DropItemEverywhere(butler, it, spot);
                if (inRoom && IsHouseLoot(it))
                {
                    Stashed.Add(it);
                }
            }

            if (inRoom)
            {
                Note("Stored " + s.CarriedItems.Count + " of their thing(s) in the room.");
            }

            s.CarriedItems.Clear();
        }

        // A child transform on the butler that a carried item hangs from, one per slot.
        private static Transform ItemAnchor(ButlerEnemyAI butler, int index)
        {
            string n = "ProperButlerItem" + index;
            // Anchors are found by name, so each slot reuses its child object instead of adding
            // another.
            Transform t = butler.transform.Find(n);
            if (t != null)
            {
                return t;
            }

            GameObject go = new GameObject(n);
            // Passing false keeps local values, so the position set next is relative to the
            // butler.
            go.transform.SetParent(butler.transform, false);
            // The first item is held in both hands; further pieces are stacked in rows of
            // four, each row a band higher.
            go.transform.localPosition = index == 0
                ? new Vector3(0.35f, 1.15f, 0.55f)
                : new Vector3(-0.30f + 0.15f * (index % 4), 0.80f + 0.18f * (index / 4), 0.45f);
            return go.transform;
        }

        private static void GrabItemEverywhere(ButlerEnemyAI butler, GrabbableObject it, int index)
        {
            // The item is applied locally first, then sent to the other clients.
            ApplyItem(butler, it, index, true, Vector3.zero);
            SendItem(butler, it, index, true, Vector3.zero);
        }

        private static void DropItemEverywhere(ButlerEnemyAI butler, GrabbableObject it, Vector3 spot)
        {
            // Drops always pass slot 0; only the spot matters.
            ApplyItem(butler, it, 0, false, spot);
            SendItem(butler, it, 0, false, spot);
        }
    }
}
