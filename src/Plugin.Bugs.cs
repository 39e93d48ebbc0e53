using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ===================
        //  BUGS
        // ===================
        // Hoarding bugs are pests in his house: he goes after a live one he
        // can see and reach, swats it with the broom, and sweeps the dead ones
        // away. Bug bites hurt him too. AI ownership is taken over while he
        // fights.

        private void BindBugConfig()
        {
            HuntBugs = Config.Bind("Bugs", "HuntBugs", true,
                "He kills Hoarding Bugs on sight (while observing or about his duties). (Host setting)");
            BugSwatDamage = Config.Bind("Bugs", "BugSwatDamage", 1,
                new ConfigDescription("Damage of one broom jab to a Hoarding Bug. (Host setting)",
                    new AcceptableValueRange<int>(1, 10)));
            // 0 is allowed: bites still play but do no harm.
            ButlerBugBiteDamage = Config.Bind("Bugs", "ButlerBugBiteDamage", 1,
                new ConfigDescription("Damage of one bug bite to him. (Host setting)",
                    new AcceptableValueRange<int>(0, 10)));
            // Per bug, the gap between two bites.
            BugBiteSeconds = Config.Bind("Bugs", "BugBiteSeconds", 2.0f,
                new ConfigDescription("How often an angry bug can bite him. (Host setting)",
                    new AcceptableValueRange<float>(0.5f, 10f)));
        }

        /// <summary>
        /// These static tables are shared by every butler, so they are cleared together.
        /// </summary>
        private static void ResetBugs()
        {
            BugFights.Clear();
            NextBite.Clear();
            DespawnAt.Clear();
            DeadSince.Clear();
            EnemyList.Clear();
        }

        private static bool BugAlive(HoarderBugAI b)
        {
            // A disabled bug counts as gone even if it is not marked dead.
            return b != null && !b.isEnemyDead && b.gameObject.activeInHierarchy;
        }

        // Bug interest overrides the ordinary watch and takes him through the
        // open. Returns true while it owns the steering.
        private static bool BugStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            // This runs before the HuntBugs check, so a sweep left running still ends when hunting
            // is switched off.
            SwatSweepEnd(butler, s);
            if (!HuntBugs.Value) return false;
            float t = Time.time;

            // Bite window: a bug fighting him within reach gets swatted.
            foreach (KeyValuePair<HoarderBugAI, ButlerEnemyAI> f in BugFights)
                if (f.Value == butler && BugAlive(f.Key) && Vector3.Distance(me, f.Key.transform.position) < SwatRange)
                { Swat(butler, s, f.Key); break; }

            // Only with no stalk, kill follow-up, exit wait, unlock, action or loot job in hand
            // may he start or keep a hunt.
            bool free = !s.Stalking && s.AfterKill == 0 && s.ExitWaitTarget == null
                        && s.UnlockTarget == null && s.ActionKind == 0
                        && (s.LootItem == null || !s.LootCarrying) && s.LootPile.Count == 0;

            // Already going for one? Head there, or give up when he is needed
            // elsewhere, it got away or the hunt took too long.
            HoarderBugAI chase = s.HuntBug;
            if (chase != null)
            {
                if (!free || !BugAlive(chase) || t - s.HuntStart > 40f
                    || Vector3.Distance(me, chase.transform.position) > 30f)
                {
                    // The note is only for a bug that got away or a hunt that timed out, not for
                    // one that died or when other work called him off.
                    if (BugAlive(chase) && free) Note("Lost the bug.");
                    s.HuntBug = null; SetBugKnife(butler, s, false); return false;
                }
                FaceTowards(butler, chase.transform.position);
                // Thresholds work in order: the knife comes out at 3 units, the bug is angered at
                // 2, and inside 2.3 he stops walking and stands in reach.
                if (!s.BugKnife && FlatDistance(me, chase.transform.position) <= 3f) SetBugKnife(butler, s, true);
                if (FlatDistance(me, chase.transform.position) <= 2f) Anger(butler, chase);
                if (FlatDistance(me, chase.transform.position) > SwatRange - 0.6f)
                { WalkTo(butler, s, agent, chase.transform.position); StalkSpeed(butler, agent); }
                else agent.SetDestination(me);
                // Called every tick; Swat itself enforces range and cooldown.
                Swat(butler, s, chase);
                return true;
            }

            // A bug fighting him right now is the first to go after.
            if (free)
                foreach (KeyValuePair<HoarderBugAI, ButlerEnemyAI> f in BugFights)
                    if (f.Value == butler && BugAlive(f.Key) && Vector3.Distance(me, f.Key.transform.position) < 25f)
                    { s.HuntBug = f.Key; s.HuntStart = t; s.HasPost = false; return true; }

            // Looser than free: the action and unlock checks are left out, so the door actions the
            // tidy-up starts for itself do not make it abandon the tidy-up.
            bool calm = !s.Stalking && s.AfterKill == 0 && s.ExitWaitTarget == null;

            // Right after a kill: tidy up - the dead bugs are swept away and
            // what lay about is taken to the lost and found.
            if (BugAfterStep(butler, s, agent, me, calm)) return true;

            // A dead monster left on a floor gets swept away the same way.
            if (CorpseStep(butler, s, agent, me, free)) return true;

            // The scan runs at most every 0.75 s, since it searches every bug in the scene.
            if (!free || t < s.NextBugLook) return false;
            s.NextBugLook = t + 0.75f;
            // The nearest live bug inside that he can see and reach by a
            // complete path.
            HoarderBugAI best = null;
            // Starts at BugSeeRange, so only bugs strictly nearer count, and each closer find
            // shrinks the limit.
            float bd = BugSeeRange;
            // The sight line runs from 1.6 units above his feet to 0.5 above the bug's, so the
            // floor does not block it.
            Vector3 eye = me + Vector3.up * 1.6f;
            // Without StartOfRound every layer blocks the sight line.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            NavMeshPath bp = new NavMeshPath();
            HoarderBugAI[] bugs = UnityEngine.Object.FindObjectsOfType<HoarderBugAI>();
            for (int i = 0; i < bugs.Length; i++)
            {
                HoarderBugAI bug = bugs[i];
                if (!BugAlive(bug) || bug.isOutside) continue;
                Vector3 bpos = bug.transform.position;
                float bdist = Vector3.Distance(me, bpos);
                if (bdist >= bd) continue;
                if (Physics.Linecast(eye, bpos + Vector3.up * 0.5f, mask, QueryTriggerInteraction.Ignore)) continue;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(bpos, out hit, 2f, NavMesh.AllAreas)) continue;
                // Only a complete path counts, so a bug he cannot walk all the way to is ignored.
                if (!NavMesh.CalculatePath(me, hit.position, NavMesh.AllAreas, bp) || bp.status != NavMeshPathStatus.PathComplete) continue;
                best = bug; bd = bdist;
            }
            if (best == null) return false;
            s.HuntBug = best;
            s.HuntStart = t;
            s.HasPost = false;
            // The shout is held back for 20 seconds after the last one.
            if (Time.time >= s.NextBugShout)
            { Say(butler, Line.Bug, true); s.NextBugShout = Time.time + 20f; }
            Note("A Hoarding Bug! Going for it.");
            return true;
        }

        // One broom jab, throttled; tells the other clients about it.
        private static void Swat(ButlerEnemyAI butler, ButlerState s, HoarderBugAI bug)
        {
            float t = Time.time;
            if (t < s.NextSwat || FlatDistance(butler.transform.position, bug.transform.position) > SwatRange) return;
            // The cooldown is set before the hit, so a hit that throws still waits SwatCooldown
            // before the next try.
            s.NextSwat = t + SwatCooldown;
            if (!s.BugKnife) SetBugKnife(butler, s, true);
            PlaySwat(butler, 0, null);
            SendSwat(butler, 0, null);
            Vector3 away = (bug.transform.position - butler.transform.position).normalized;
            // SwatHitId routes this hit to BugHitPrefix, which takes BugSwatDamage straight off
            // the bug's HP.
            try { bug.HitEnemyOnLocalClient(BugSwatDamage.Value, away, null, true, SwatHitId); }
            catch (Exception e) { Log.LogWarning("Swat failed: " + e.Message); }
            Anger(butler, bug);
        }

        // Turns a bug, and the bugs close to it, against him.
        private static void Anger(ButlerEnemyAI butler, HoarderBugAI bug)
        {
            // The entry on the next line is written before the neighbours are angered, so this
            // check is what stops two bugs within 4 units of each other from angering each other
            // back and forth without end.
            if (BugFights.ContainsKey(bug) || !BugAlive(bug)) return;
            BugFights[bug] = butler;
            // The first bite waits 0.8 seconds after the bug turns.
            NextBite[bug] = Time.time + 0.8f;
            // Ownership goes to client 0; a failed transfer is ignored and the fight goes on.
            try { if (!bug.IsOwner) bug.ChangeOwnershipOfEnemy(0ul); }
            catch { }
            try
            {
                bug.angryTimer = 6f;
                // State 2 is the angry state that BugAIPrefix keys off.
                if (bug.currentBehaviourStateIndex != 2) bug.SwitchToBehaviourState(2);
            }
            catch (Exception e) { Log.LogWarning("Bug anger failed: " + e.Message); }
            Note("The bug turns on him!");
            HoarderBugAI[] bugs = UnityEngine.Object.FindObjectsOfType<HoarderBugAI>();
            // Bugs within 4 units of this one join the fight, and each of them spreads it further
            // in the same way.
            for (int i = 0; i < bugs.Length; i++)
                if (bugs[i] != bug && BugAlive(bugs[i]) && !BugFights.ContainsKey(bugs[i])
                    && Vector3.Distance(bugs[i].transform.position, bug.transform.position) <= 4f)
                    Anger(butler, bugs[i]);
        }

        // Ends a kill sweep if its timer ran out before the sweeping ended
        // normally (interruption, fight torn off, cancel): the broom has to
        // go down or he sweeps on his feet forever.
        private static void SwatSweepEnd(ButlerEnemyAI butler, ButlerState s)
        {
            // Zero means no sweep deadline is set.
            if (s.SwatSweepUntil == 0f || Time.time < s.SwatSweepUntil) return;
            s.SwatSweepUntil = 0f;
            Set(SweepTimerField, butler, 2f);
            // The sweep RPC goes out only when he was still sweeping.
            if (Get<bool>(IsSweepingField, butler))
            { Set(IsSweepingField, butler, false); try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { } }
        }

        // A dead monster left lying on a floor inside is swept away when he
        // is free: he walks over, sweeps, and DespawnEnemyOnServer clears it.
        // Masked players, butlers and bugs still queued for the after-kill
        // tidy-up are left alone.
        private static readonly List<EnemyAI> EnemyList = new List<EnemyAI>();
        /// <summary>
        /// Shared by every butler and refreshed at most every 5 s, so a new corpse may wait that
        /// long to be noticed.
        /// </summary>
        private static float nextEnemyList;
        private static readonly Dictionary<EnemyAI, float> DeadSince = new Dictionary<EnemyAI, float>();

        private static bool Tidyable(EnemyAI e)
        {
            // Needs a spawned NetworkObject, since removal goes through DespawnEnemyOnServer.
            return e != null && e.isEnemyDead && !QueuedCorpse(e) && !e.isOutside && !(e is MaskedPlayerEnemy) && !(e is ButlerEnemyAI)
                   && e.NetworkObject != null && e.NetworkObject.IsSpawned;
        }

        private static bool CorpseStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me, bool free)
        {
            float t = Time.time;
            EnemyAI corpse = s.Corpse;
            if (corpse != null)
            {
                if (!free || !Tidyable(corpse) || t - s.CorpseStart > 40f)
                {
                    s.Corpse = null; s.CorpseSweep = 0f; SwatSweepEnd(butler, s); return false;
                }
                // Once the sweep has started he no longer follows the body.
                if (FlatDistance(me, corpse.transform.position) > 1.8f && s.CorpseSweep == 0f)
                { WalkTo(butler, s, agent, corpse.transform.position); return true; }
                agent.SetDestination(me);
                // SwatSweepUntil is set to the sweep's length, so SwatSweepEnd puts the broom down
                // even when this job is dropped before the sweep ends.
                if (s.CorpseSweep == 0f)
                {
                    // The sweep itself.
                    s.CorpseSweep = t; s.SwatSweepUntil = t + 1.5f;
                    Set(SweepTimerField, butler, 10f); Set(IsSweepingField, butler, true);
                    try { SweepRpc?.Invoke(butler, new object[] { true }); } catch { }
                    return true;
                }
                if (t - s.CorpseSweep < 1.5f) return true;
                string what = corpse.enemyType != null ? corpse.enemyType.enemyName : "monster";
                // No sweep end here: SwatSweepUntil has passed by now, so SwatSweepEnd at the top
                // of the next BugStep puts the broom down.
                try { RoundManager.Instance.DespawnEnemyOnServer(corpse.NetworkObject); }
                catch (Exception e) { Log.LogWarning("Corpse removal failed: " + e.Message); }
                DeadSince.Remove(corpse);
                Note("Tidied away a dead " + what + ".");
                s.Corpse = null; s.CorpseSweep = 0f;
                return false; // the caller's own bug handling may follow immediately
            }
            if (!free || t < s.NextCorpseLook) return false;
            s.NextCorpseLook = t + 1.5f;
            // The nearest corpse he can see and reach by a complete path.
            if (t >= nextEnemyList) { nextEnemyList = t + 5f; EnemyList.Clear(); EnemyList.AddRange(UnityEngine.Object.FindObjectsOfType<EnemyAI>()); }
            Vector3 eye = me + Vector3.up * 1.6f;
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            NavMeshPath path = new NavMeshPath();
            EnemyAI best = null;
            float bestDist = BugSeeRange;
            foreach (EnemyAI e in EnemyList)
            {
                if (!Tidyable(e)) continue;
                float since;
                // A corpse seen for the first time is only timed here and considered on a later
                // look.
                if (!DeadSince.TryGetValue(e, out since)) { DeadSince[e] = t; continue; }
                if (t - since < 3f) continue; // let it settle/freeze first
                Vector3 pos = e.transform.position;
                float d = Vector3.Distance(me, pos);
                if (d >= bestDist) continue;
                if (Physics.Linecast(eye, pos + Vector3.up * 0.5f, mask, QueryTriggerInteraction.Ignore)) continue;
                NavMeshHit hit;
                if (!NavMesh.SamplePosition(pos, out hit, 2f, NavMesh.AllAreas)) continue;
                if (!NavMesh.CalculatePath(me, hit.position, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                best = e; bestDist = d;
            }
            if (best == null) return false;
            s.Corpse = best;
            s.CorpseStart = t;
            s.CorpseSweep = 0f;
            s.HasPost = false;
            Note("A dead " + (best.enemyType != null ? best.enemyType.enemyName : "monster") + " on the floor - tidying it away.");
            return true;
        }

        // A bug a butler still has queued for his after-kill tidy-up is his.
        private static bool QueuedCorpse(EnemyAI e)
        {
            HoarderBugAI bug = e as HoarderBugAI;
            if (bug == null) return false;
            // Every live butler's queue is checked, so no butler sweeps a bug that another is
            // about to tidy.
            foreach (ButlerEnemyAI b in AliveButlers)
                if (Butlers.GetOrCreateValue(b).BugKills.Contains(bug)) return true;
            return false;
        }

        // Tidies up after a swatted bug: sweep the dead bugs away, collect
        // everything that was lying about into the lost and found (the
        // maintenance room), then step out and shut the door.
        private static bool BugAfterStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me, bool calm)
        {
            if (s.BugKills.Count == 0 && s.BugAfter == 0) return false;
            float t = Time.time;
            // The 120-second limit counts from the start of the whole tidy-up, not from the
            // current phase.
            if (!calm || (s.BugAfter != 0 && t - s.BugAfterStart > 120f))
            {
                // Busy elsewhere or gave up mid-way: whatever he was carrying
                // for the lost and found is dropped here, and the half-done
                // job is dropped too.
                foreach (GrabbableObject g in s.LostFound)
                    if (g != null) DropItemEverywhere(butler, g, me);
                s.LostFound.Clear();
                s.BugKills.Clear(); s.BugKillSpots.Clear();
                s.BugAfter = 0; s.CorpseSweep = 0f;
                SwatSweepEnd(butler, s);
                // The note appears only on a time-out; when he is busy elsewhere the job ends
                // silently.
                if (calm) Note("Gave up on tidying after the bugs.");
                return false;
            }
            switch (s.BugAfter)
            {
                case 0:
                    s.BugAfter = 1; s.BugAfterStart = t; s.BugPhaseAt = t;
                    Say(butler, Line.BugDead, true);
                    agent.SetDestination(me);
                    return true;
                case 1: // a beat over the last kill before the clearing up
                    agent.SetDestination(me);
                    if (s.BugKillSpots.Count > 0) FaceTowards(butler, s.BugKillSpots[s.BugKillSpots.Count - 1]);
                    if (t - s.BugPhaseAt >= 3f) { s.BugAfter = 2; s.CorpseSweep = 0f; }
                    return true;
                case 2: // the dead bugs: swept away one by one (DespawnEnemyOnServer)
                    // Bugs already despawned by other means drop out here; a missing NetworkObject
                    // counts as gone.
                    s.BugKills.RemoveAll(delegate(HoarderBugAI x) { return x == null || !x.NetworkObject || !x.NetworkObject.IsSpawned; });
                    if (s.BugKills.Count == 0) { s.BugAfter = 3; return true; }
                    HoarderBugAI bugKill = s.BugKills[0];
                    if (s.CorpseSweep == 0f && FlatDistance(me, bugKill.transform.position) > 1.8f)
                    { WalkTo(butler, s, agent, bugKill.transform.position); return true; }
                    agent.SetDestination(me);
                    if (s.CorpseSweep == 0f)
                    {
                        s.CorpseSweep = t;
                        s.SwatSweepUntil = t + 1.5f; // the deadline check catches a sweep end that never runs
                        Set(SweepTimerField, butler, 10f); Set(IsSweepingField, butler, true);
                        try { SweepRpc?.Invoke(butler, new object[] { true }); } catch { }
                        return true;
                    }
                    if (t - s.CorpseSweep < 1.5f) return true;
                    try { RoundManager.Instance.DespawnEnemyOnServer(bugKill.NetworkObject); }
                    catch (Exception eDespawn) { Log.LogWarning("Bug removal failed: " + eDespawn.Message); }
                    // Removed after the despawn attempt whether or not it succeeded, so a failing
                    // despawn cannot stall the queue.
                    s.BugKills.RemoveAt(0);
                    DeadSince.Remove(bugKill);
                    s.CorpseSweep = 0f;
                    Note("Swept away a dead bug.");
                    return true;
                case 3: // the loot lying near the kills
                    s.LostFound.Clear();
                    GrabbableObject[] items = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
                    for (int i = 0; i < items.Length; i++)
                    {
                        GrabbableObject g = items[i];
                        // Held items, items carried by an enemy and items already in the ship room
                        // are skipped, as are bodies, LungProp and anything parented.
                        if (g == null || g.isHeld || g.isHeldByEnemy || g.isInShipRoom) continue;
                        if (g is RagdollGrabbableObject || g is LungProp) continue;
                        if (!g.gameObject.activeInHierarchy || g.parentObject != null) continue;
                        // The cap is checked before adding, so at most 12 items are gathered.
                        if (s.LostFound.Count >= 12) break;
                        // An item counts when it is within 3 units of any kill spot; the break
                        // keeps it from being added once per spot.
                        for (int k = 0; k < s.BugKillSpots.Count; k++)
                            if (Vector3.Distance(g.transform.position, s.BugKillSpots[k]) <= 3f)
                            { s.LostFound.Add(g); break; }
                    }
                    s.BugKillSpots.Clear();
                    // When no items are found the tidy-up ends here and the door is never touched.
                    if (s.LostFound.Count == 0) { s.BugAfter = 0; Note("Nothing left lying about."); return false; }
                    s.LostIndex = 0; s.BugAfter = 4; s.BugCollecting = true;
                    return true;
                case 4: // collecting; opening his room; walking it all in
                    if (s.BugCollecting)
                    {
                        // Gone or taken items are removed at the current index without advancing
                        // it, so the next item slides into that slot.
                        while (s.LostIndex < s.LostFound.Count
                               && (s.LostFound[s.LostIndex] == null || s.LostFound[s.LostIndex].isHeld))
                            s.LostFound.RemoveAt(s.LostIndex);
                        if (s.LostIndex < s.LostFound.Count)
                        {
                            GrabbableObject near = s.LostFound[s.LostIndex];
                            if (FlatDistance(me, near.transform.position) > 1.3f)
                            { WalkTo(butler, s, agent, near.transform.position); return true; }
                            GrabItemEverywhere(butler, near, s.LostIndex);
                            s.LostIndex++;
                            return true;
                        }
                        s.BugCollecting = false;
                        if (s.LostFound.Count == 0) { s.BugAfter = 0; return false; }
                        // When MaintenanceRoomOk fails, FarRoom supplies another door, side and
                        // drop point; with neither, the pile is left at his feet.
                        if (!MaintenanceRoomOk(s, me))
                        {
                            DoorLock target; int tside; Vector3 tdrop;
                            if (FarRoom(s, me, out target, out tside, out tdrop))
                            { s.MaintDoor = target; s.MaintSide = tside; s.MaintDrop = tdrop; SharedMaintDoor = target; SharedMaintSide = tside; SharedMaintDrop = tdrop; }
                            else
                            {
                                foreach (GrabbableObject g in s.LostFound) DropItemEverywhere(butler, g, me);
                                s.LostFound.Clear(); s.BugAfter = 0;
                                Note("No room for the lost and found - leaving the pile here.");
                                return false;
                            }
                        }
                        Note("Taking " + s.LostFound.Count + " thing(s) to the lost and found in his maintenance room.");
                    }
                    {
                        // Reached straight from collecting in the same tick, and on every later
                        // tick of phase 4.
                        DoorLock dr = s.MaintDoor;
                        DoorGeo g = GetGeo(dr);
                        // Without door geometry he stows the items right where he stands.
                        if (!g.Ready) { s.BugAfter = 5; return true; }
                        StalkSpeed(butler, agent);
                        // If this door or its Twin is locked, he unlocks first.
                        if (dr.isLocked || (Twin(dr) != null && Twin(dr).isLocked))
                        {
                            if (FlatDistance(me, g.Center) > 2f)
                            {
                                // A point 1.2 units off the door centre along the normal, on the
                                // side MaintSide picks, snapped to the navmesh when there is mesh
                                // within 2.
                                Vector3 there = g.Center - g.Normal * (s.MaintSide * 1.2f);
                                NavMeshHit nh;
                                if (NavMesh.SamplePosition(there, out nh, 2f, NavMesh.AllAreas)) there = nh.position;
                                WalkTo(butler, s, agent, there);
                                return true;
                            }
                            // Only one action runs at a time; until the door opens he stays put
                            // and this branch repeats.
                            if (s.ActionKind == 0) StartAction(s, Act.Unlock, dr);
                            agent.SetDestination(me);
                            return true;
                        }
                        // He walks in until he is within 0.8 m of the drop point.
                        if (FlatDistance(me, s.MaintDrop) > 0.8f)
                        { WalkTo(butler, s, agent, s.MaintDrop); return true; }
                        // Door open, stuff inside - go on to the stowing phase.
                        s.BugAfter = 5;
                        return true;
                    }
                case 5: // put it all away
                    int placed = 0;
                    foreach (GrabbableObject g in s.LostFound)
                    {
                        if (g == null) continue;
                        // Items go out in a spiral around him: item n (from 1) sits at angle
                        // (n-1)*1.3 radians and radius 0.4 + 0.12n. The first lands 0.52 out at
                        // angle 0, the second 0.64 out at 1.3 rad, the third 0.76 out at 2.6 rad.
                        float a = placed++ * 1.3f;
                        Vector3 where = me + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (0.4f + 0.12f * placed);
                        NavMeshHit hit;
                        // Each spot is snapped to the navmesh within 1 unit; otherwise the raw
                        // spot is used.
                        if (NavMesh.SamplePosition(where, out hit, 1f, NavMesh.AllAreas)) where = hit.position;
                        DropItemEverywhere(butler, g, where);
                        // Only house loot is recorded in Stashed.
                        if (IsHouseLoot(g)) Stashed.Add(g);
                    }
                    Note("Stored " + s.LostFound.Count + " thing(s) in the lost and found.");
                    s.LostFound.Clear();
                    s.BugAfter = 6;
                    return true;
                case 6: // close the door and be done
                    DoorLock dr2 = s.MaintDoor;
                    DoorGeo g2 = GetGeo(dr2);
                    if (!g2.Ready) { s.BugAfter = 0; return false; }
                    StalkSpeed(butler, agent);
                    // He first walks out to at least ThroughDistance on the far side of the door
                    // from where he stowed, aiming 2.3 units past the centre.
                    if (Side(g2, me) * -s.MaintSide < ThroughDistance)
                    { WalkTo(butler, s, agent, g2.Center + g2.Normal * (-s.MaintSide * 2.3f)); return true; }
                    // He waits while someone stands in the doorway.
                    if (AnyPlayerNear(g2.Center, 1.2f)) { agent.SetDestination(me); return true; }
                    // Cleared before the door action starts, so the job counts as done whether or
                    // not an action runs.
                    s.BugAfter = 0;
                    // With LockBodyRoom on and the door unlocked, it is closed and locked, or only
                    // locked when already shut; otherwise an open door is just closed.
                    if (LockBodyRoom.Value && !dr2.isLocked && s.ActionKind == 0)
                    { s.ActionVictim = null; s.ActionBody = true; s.ActionQuiet = true; StartAction(s, AnyOpen(dr2) ? Act.CloseLock : Act.Lock, dr2); }
                    else if (AnyOpen(dr2) && s.ActionKind == 0) StartAction(s, Act.Close, dr2);
                    return false;
            }
            return false;
        }

        // Anything an enemy picks up counts as moved.
        internal static void EnemyGrabPostfix(GrabbableObject __instance)
        {
            if (__instance != null) EverMoved.Add(__instance);
        }

        // Bug fights and cleanups: keep the attackers angry, let them bite,
        // record the kills, and despawn what is due.
        private static void BugsPoll()
        {
            if (!IsHost || (BugFights.Count == 0 && DespawnAt.Count == 0)) return;
            float t = Time.time;
            // Entries are gathered here and removed after the loop, since removing from a
            // Dictionary while enumerating it throws.
            List<HoarderBugAI> dead = new List<HoarderBugAI>();
            foreach (KeyValuePair<HoarderBugAI, ButlerEnemyAI> f in BugFights)
            {
                HoarderBugAI bug = f.Key;
                ButlerEnemyAI victim = f.Value;
                if (bug == null) { dead.Add(bug); continue; }
                if (bug.isEnemyDead)
                {
                    dead.Add(bug);
                    if (victim != null)
                    {
                        Note("Swatted the bug. Good riddance.");
                        ButlerState s = Butlers.GetOrCreateValue(victim);
                        // The kill spot feeds phase 3's item search; DeadSince starts the corpse's
                        // clock.
                        s.BugKills.Add(bug); s.BugKillSpots.Add(bug.transform.position);
                        DeadSince[bug] = t;
                        SetBugKnife(victim, s, false);
                        if (s.HuntBug == bug) s.HuntBug = null;
                    }
                    continue;
                }
                // The fight ends when he is gone or dead or the bug is more than 25 units away;
                // its anger is cleared so it stops coming at him, and his knife goes away unless he
                // is out hunting a bug.
                if (victim == null || victim.isEnemyDead || Vector3.Distance(bug.transform.position, victim.transform.position) > 25f)
                {
                    dead.Add(bug); bug.angryTimer = 0f;
                    if (victim != null && !victim.isEnemyDead && StateOf(victim).HuntBug == null) SetBugKnife(victim, StateOf(victim), false);
                    continue;
                }
                // Topped up on every poll so the anger never runs out mid-fight; 3 is a floor, not
                // a reset.
                if (bug.angryTimer < 3f) bug.angryTimer = 3f;
                if (FlatDistance(bug.transform.position, victim.transform.position) > BugBiteRange) continue;
                float next;
                if (NextBite.TryGetValue(bug, out next) && t < next) continue;
                NextBite[bug] = t + BugBiteSeconds.Value;
                PlaySwat(victim, 1, bug);
                SendSwat(victim, 1, bug);
                int dmg = ButlerBugBiteDamage.Value;
                // With a damage setting of 0 the bite still plays.
                if (dmg > 0)
                {
                    // HP may drop below zero; the note never shows less than 0.
                    victim.enemyHP -= dmg;
                    Note("Bitten by the bug (" + Mathf.Max(0, victim.enemyHP) + " HP left).");
                    if (victim.enemyHP <= 0 && victim.IsOwner)
                    { Note("The bugs got him!"); victim.KillEnemyOnOwnerClient(); }
                }
            }
            for (int i = 0; i < dead.Count; i++) { BugFights.Remove(dead[i]); NextBite.Remove(dead[i]); }
            List<HoarderBugAI> done = new List<HoarderBugAI>();
            foreach (KeyValuePair<HoarderBugAI, float> d in DespawnAt)
            {
                if (t < d.Value) continue;
                done.Add(d.Key);
                // The entry is removed even when the despawn fails, so each bug is tried only
                // once.
                try { if (d.Key != null && d.Key.NetworkObject != null && d.Key.NetworkObject.IsSpawned) RoundManager.Instance.DespawnEnemyOnServer(d.Key.NetworkObject); }
                catch (Exception e) { Log.LogWarning("Bug removal failed: " + e.Message); }
            }
            for (int i = 0; i < done.Count; i++) DespawnAt.Remove(done[i]);
        }

        // While a bug is fighting him, it heads for him instead of running
        // its own AI; an angry bug with no player to be angry at is held back.
        internal static bool BugAIPrefix(HoarderBugAI __instance)
        {
            ButlerEnemyAI victim;
            if (!BugFights.TryGetValue(__instance, out victim) || victim == null || victim.isEnemyDead || __instance.isEnemyDead)
                return __instance.currentBehaviourStateIndex != 2 || __instance.angryAtPlayer != null || __instance.isEnemyDead;
            try
            {
                // Keeps the bug's own steering from pulling it towards a player.
                __instance.movingTowardsTargetPlayer = false;
                __instance.SetDestinationToPosition(victim.transform.position);
                if (__instance.agent != null && __instance.agent.enabled && __instance.agent.isOnNavMesh)
                    __instance.agent.SetDestination(victim.transform.position);
            }
            catch { return true; }
            return false;
        }

        // Incoming swats: only hits tagged with this mod's hit ID. Other hits
        // go through untouched.
        internal static bool BugHitPrefix(HoarderBugAI __instance, int force, int hitID)
        {
            if (hitID != SwatHitId) return true;
            // A dead bug swallows further swats.
            if (__instance.isEnemyDead) return false;
            __instance.enemyHP -= force;
            try { __instance.creatureAnimator.SetTrigger("damage"); } catch { }
            if (__instance.enemyHP <= 0 && __instance.IsOwner) __instance.KillEnemyOnOwnerClient();
            return false;
        }

        private static void SetBugKnife(ButlerEnemyAI butler, ButlerState s, bool on)
        {
            // A no-op when the knife is already in the wanted state; PlaySwat sets the flag, so it
            // stays in step with the animation.
            if (s.BugKnife == on) return;
            PlaySwat(butler, on ? 2 : 3, null);
            SendSwat(butler, on ? 2 : 3, null);
        }

        // kind: 0 = broom jab, 1 = the bug biting (its hit sound),
        // 2 = draw the knife, 3 = holster it.
        // Cosmetic throughout - a missing animation is just skipped.
        private static void PlaySwat(ButlerEnemyAI butler, int kind, HoarderBugAI bug)
        {
            try
            {
                ButlerState s = Butlers.GetOrCreateValue(butler);
                if (kind == 0) { butler.creatureAnimator.SetTrigger("Stab"); }
                else if (kind == 2 || kind == 3)
                {
                    s.BugKnife = kind == 2;
                    butler.creatureAnimator.SetInteger("HeldItem", s.BugKnife ? 2 : 1);
                    butler.creatureAnimator.SetBool("Running", s.BugKnife);
                }
                else if (bug != null && bug.hitPlayerSFX != null) { bug.creatureSFX.PlayOneShot(bug.hitPlayerSFX); }
            }
            catch { }
        }
    }
}
