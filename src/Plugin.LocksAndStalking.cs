using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler;

public partial class Plugin : BaseUnityPlugin
{
    internal static void UnlockDoorPrefix(DoorLock __instance)
    {
        try
        {
            // Only a panel without its own lock sound source is patched, borrowing the twin's. The
            // twin is found from either side of the link, since only one panel may point at the
            // other.
            if (__instance == null || Get<AudioSource>(LockSfxField, __instance) != null) return;
            var twin = __instance.twinDoor;
            if (twin == null)
                foreach (var d in FindObjectsOfType<DoorLock>())
                    if (d != null && d.twinDoor == __instance) { twin = d; break; }
            if (twin == null) return;
            HarmonyLib.AccessTools.Field(typeof(DoorLock), "doorLockSFX")
                .SetValue(__instance, Get<AudioSource>(LockSfxField, twin));
            if (Get<AudioClip>(UnlockClipField, __instance) == null)
                HarmonyLib.AccessTools.Field(typeof(DoorLock), "unlockSFX")
                    .SetValue(__instance, Get<AudioClip>(UnlockClipField, twin));
        }
        catch { }
    }

    internal static void UnlockDoorPostfix(DoorLock __instance)
    {
        // Opening puts the door to rest, which takes its blocking with it. A trapped
        // door must still be in the way for a player.
        try
        {
            var obstacle = __instance != null ? Get<NavMeshObstacle>(ObstacleField, __instance) : null;
            if (obstacle != null && !__instance.isLocked)
                obstacle.carving = false;
        }
        catch { }
    }

    // Lock this door here and now, for anyone.
    private static void LockHalf(DoorLock door)
    {
        LockLocal(door);
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        foreach (var id in nm.ConnectedClientsIds)
        {
            // The local copy was already locked by LockLocal above.
            if (id == nm.LocalClientId) continue;
            // Writes 8 bytes of id plus 12 of position, 20 in all, within the 32 reserved.
            using var w = new FastBufferWriter(32, Allocator.Temp);
            ulong netId = door.NetworkObjectId;
            w.WriteValueSafe(ref netId);
            Vector3 pos = door.transform.position;
            w.WriteValueSafe(ref pos);
            nm.CustomMessagingManager.SendNamedMessage(LockMsg, id, w, NetworkDelivery.Reliable);
        }
    }

    private static void LockLocal(DoorLock door)
    {
        if (door == null) return;
        try
        {
            LockDoorMethod?.Invoke(door, new object[] { 30f });
            var src = Get<AudioSource>(LockSfxField, door);
            var clip = Get<AudioClip>(UnlockClipField, door);
            if (src != null && clip != null) src.PlayOneShot(clip);
        }
        catch (Exception e) { Log.LogWarning("Butler could not lock a door: " + e.Message); }
    }

    private static void OnLock(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong netId);
        reader.ReadValueSafe(out Vector3 pos);
        var nm = NetworkManager.Singleton;
        // A door that is not spawned on this client is ignored.
        if (nm == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out var no)) return;
        // A network object can hold several DoorLock panels, so the one nearest the sent position
        // is picked. If none is within 3 units, best stays null and LockLocal ignores it.
        DoorLock best = null; float bd = 3f;
        foreach (var d in no.GetComponentsInChildren<DoorLock>())
        {
            var dd = Vector3.Distance(d.transform.position, pos);
            if (dd < bd) { bd = dd; best = d; }
        }
        LockLocal(best);
    }

    /// <summary>
    /// Harmony prefix: returning true lets the game's own trigger handling run, false skips it. For
    /// a butler this copy owns, it is skipped unless he is within 2.5 of the door, moving, and
    /// actually headed across, so he no longer opens every door he brushes past.
    /// </summary>
    internal static bool DoorStayPrefix(DoorLock __instance, Collider other)
    {
        try
        {
            if (__instance == null || other == null || __instance.isLocked || IsOpen(__instance) || IgnoredDoors.Contains(__instance)) return true;
            if (!other.CompareTag("Enemy")) return true;
            var det = other.GetComponent<EnemyAICollisionDetect>();
            if (det == null || !(det.mainScript is ButlerEnemyAI b) || b.isEnemyDead) return true;
            if (!b.IsOwner) return true;
            var geo = GetGeo(__instance);
            if (!geo.Ready) return true;
            Vector3 wp = b.transform.position;
            if (DoorDistance(__instance, geo, wp) > 2.5f) return false;
            if (b.agent == null || b.agent.isStopped) return false;
            if (!PathCrosses(b, geo) && !DestinationAcross(b, geo) && !SteeringAcross(b, geo)) return false;
            // The first touch records the side he starts from and opens the twin panel. Later
            // touches only refresh At, so the start side is kept.
            if (!ButlerOpened.ContainsKey(__instance))
            {
                // An exact zero reading counts as the positive side.
                ButlerOpened[__instance] = new Opened { Butler = b, At = Time.time, Side = Side(geo, wp) >= 0 ? 1 : -1 };
                OpenTwin(__instance);
            }
            else ButlerOpened[__instance].At = Time.time;
        }
        catch { }
        return true;
    }

    // His destination lies on the far side of this door.
    private static bool DestinationAcross(ButlerEnemyAI b, DoorGeo g)
    {
        var agent = b.agent;
        if (agent == null) return false;
        Vector3 dest = agent.destination;
        Vector3 me = b.transform.position;
        if (FlatDistance(dest, me) <= 1f) return false;
        // A destination within 0.5 of the plane is not taken as across, so a target standing in
        // the frame does not trigger it.
        return Side(g, me) * Side(g, dest) < 0f && Mathf.Abs(Side(g, dest)) > 0.5f;
    }

    // Path and destination say where he is heading now; this also catches where
    // he is actually turning once it is drawn in close.
    private static bool SteeringAcross(ButlerEnemyAI b, DoorGeo g)
    {
        var agent = b.agent;
        if (agent == null || !agent.hasPath) return false;
        Vector3 t = agent.steeringTarget;
        Vector3 me = b.transform.position;
        // A product of zero or more means the same side, or on the plane.
        if (Side(g, me) * Side(g, t) >= 0f) return false;
        return FlatDistanceToSegment(g.Center, me, t) < 2f;
    }

    // The path ahead either cuts this door from this side to the other, or ends
    // with him on it - he is going, and the door is only the stepping off point.
    private static bool PathCrosses(ButlerEnemyAI b, DoorGeo g)
    {
        var agent = b.agent;
        if (agent == null || !agent.hasPath) return false;
        Vector3[] corners = agent.path.corners;
        Vector3 prev = b.transform.position;
        foreach (Vector3 corner in corners)
        {
            // A product of zero or less also takes a corner lying on the plane, so a path ending
            // in the doorway still counts.
            if (FlatDistanceToSegment(g.Center, prev, corner) < 1.8f
                && Side(g, prev) * Side(g, corner) <= 0f)
                return true;
            prev = corner;
        }
        return false;
    }

    // Door bookkeeping: open states, player and butler crossings, and doors a
    // butler has left open behind him.
    private static void DoorsPoll()
    {
        float now = Time.time;
        if (now >= nextDoorRefresh)
        {
            // FindObjectsOfType is costly, so the list is rebuilt only every 5 s. Doors spawned in
            // between are missed until then.
            nextDoorRefresh = now + 5f;
            AllDoors.Clear();
            AllDoors.AddRange(FindObjectsOfType<DoorLock>());
            AllDoors.RemoveAll(x => x == null || IgnoredDoors.Contains(x));
            // A double door carries a second panel, its twin; pair the two.
            Twins.Clear();
            foreach (var d in AllDoors)
            {
                GetGeo(d);
                if (d != null && d.twinDoor != null && d.twinDoor != d)
                {
                    // Stored both ways, so the twin can be found from either panel.
                    Twins[d] = d.twinDoor;
                    Twins[d.twinDoor] = d;
                }
            }
        }
        foreach (var d in AllDoors)
        {
            if (d == null) continue;
            bool open = IsOpen(d);
            // The first time a door is seen open also counts as an opening.
            if (open && (!WasOpen.TryGetValue(d, out bool was) || !was))
                OpenedAt[d] = now;
            WasOpen[d] = open;
        }

        var round = StartOfRound.Instance;
        if (round == null || round.allPlayerScripts == null) return;

        // Players walking through, so a door that closes behind a party is seen as
        // what it is rather than left to read, on reopening, as a butler's work.
        foreach (var p in round.allPlayerScripts)
        {
            if (!Valid(p)) continue;
            int pid = (int)p.playerClientId;
            var pos = p.transform.position;

            DoorLock nearDoor = null; float nearD = 2.5f;
            foreach (DoorLock d in AllDoors)
            {
                if (d == null) continue;
                DoorGeo g = GetGeo(d);
                if (!g.Ready) continue;
                // Doors more than 3 above or below are on another floor and are skipped.
                if (Mathf.Abs(g.Center.y - pos.y) > 3f) continue;
                float dist = FlatDistance(g.Center, pos);
                if (dist < nearD) { nearD = dist; nearDoor = d; }
            }
            if (nearDoor == null) continue;
            float sideNow = Side(GetGeo(nearDoor), pos);
            // Within 0.35 of the door plane counts as still in the doorway. The side is not
            // updated there, so standing in the frame never counts as a crossing.
            if (Mathf.Abs(sideNow) < 0.35f) continue;
            int newSide = sideNow > 0 ? 1 : -1;

            // A crossing only counts when the last clear reading was on the same door. Moving
            // nearer to another door replaces the record without triggering.
            if (PlayerDoorSide.TryGetValue(pid, out var last) && last.Key == nearDoor && last.Value != newSide)
                OnCrossed(p, nearDoor, newSide);
            PlayerDoorSide[pid] = new KeyValuePair<DoorLock, int>(nearDoor, newSide);
        }

        // A butler crossing an open, unlocked door counts as having opened it.
        foreach (var b in AliveButlers)
        {
            if (b == null || b.isEnemyDead) continue;
            Vector3 bpos = b.transform.position;

            DoorLock near = null; float nearD = 2.5f;
            foreach (DoorLock d in AllDoors)
            {
                if (d == null) continue;
                DoorGeo g = GetGeo(d);
                if (!g.Ready) continue;
                if (Mathf.Abs(g.Center.y - bpos.y) > 3f) continue;
                float dist = FlatDistance(g.Center, bpos);
                if (dist < nearD) { nearD = dist; near = d; }
            }
            if (near == null) continue;
            float sideNow = Side(GetGeo(near), bpos);
            if (Mathf.Abs(sideNow) < 0.35f) continue;
            int newSide = sideNow > 0 ? 1 : -1;

            // Only an open, unlocked door counts. The side stored is the one he came from
            // (last.Value), matching what DoorStayPrefix records.
            if (ButlerDoorSide.TryGetValue(b, out var last) && last.Key == near && last.Value != newSide
                && AnyOpen(near) && !near.isLocked)
                ButlerOpened[near] = new Opened { Butler = b, At = now, Side = last.Value };

            ButlerDoorSide[b] = new KeyValuePair<DoorLock, int>(near, newSide);
        }

        if (ButlerOpened.Count == 0) return;
        // The keys are copied because entries are removed inside the loop.
        foreach (DoorLock door in new List<DoorLock>(ButlerOpened.Keys))
        {
            var o = ButlerOpened[door];
            if (door == null || o.Butler == null || o.Butler.isEnemyDead) { ButlerOpened.Remove(door); continue; }
            // A closed door is kept for 2 s, in case it is only swinging, before being dropped.
            if (!AnyOpen(door)) { if (now - o.At > 2f) ButlerOpened.Remove(door); continue; }
            DoorGeo g = GetGeo(door);
            Vector3 bp = o.Butler.transform.position;
            // Give up on a door held open too long, already locked, or left far behind.
            if (now - o.At > 30f || door.isLocked || !g.Ready
                || FlatDistance(bp, g.Center) > 12f)
            { ButlerOpened.Remove(door); continue; }
            // The clock only starts once he is clear of the doorway.
            if (Mathf.Abs(Side(g, bp)) < ThroughDistance) { o.AwayAt = 0f; continue; }
            // He acts only after being clear of it for CloseBehindSeconds.
            if (o.AwayAt == 0f) o.AwayAt = now;
            if (now - o.AwayAt < CloseBehindSeconds.Value) continue;
            // Now, out of anyone's sight, the motive.
            if (AnyPlayerNear(g.Center, ThroughDistance) || TrapOn(door)) continue;
            var s = Butlers.GetOrCreateValue(o.Butler);
            if (s.ActionKind != 0) continue;
            // The steps before AkCarry, and AkRecover, always hold him. Any other step holds him
            // only for its own door or the shared one.
            bool acting = s.AfterKill != 0 && (s.AfterKill < AkCarry || s.AfterKill == AkRecover
                || SameDoor(s.AkDoor, door) || SameDoor(SharedMaintDoor, door));
            if (acting) continue;
            PlayerControllerB quarry = s.Stalking ? s.StalkTarget : s.Watching;
            // Leave it open while the one he is after is still on the other side.
            if (quarry != null && Valid(quarry) && Side(g, bp) * Side(g, quarry.transform.position) < 0f) continue;
            // Lock the stalked player in if they just came through and are on his side.
            PlayerControllerB stalked = s.StalkTarget;
            // CloseLock locks in the stalked player who just came through to his side. Otherwise
            // Close acts on the door alone.
            if (s.Stalking && stalked != null && Valid(stalked)
                && CrossedBy(door, (int)stalked.playerClientId, now)
                && Side(g, bp) * Side(g, stalked.transform.position) > 0f)
            {
                s.ActionVictim = stalked;
                StartAction(s, Act.CloseLock, door);
            }
            else
                StartAction(s, Act.Close, door);
            // Removed once handled, so the same door cannot start a second action.
            ButlerOpened.Remove(door);
        }
    }

    // Did this player go through the door, or through its twin half?
    private static bool CrossedBy(DoorLock door, int pid, float now)
    {
        // Only the latest crosser per door is stored. A later crossing by anyone else hides this
        // player's, even inside the 30 s window.
        if (LastCrossed.TryGetValue(door, out var rec) && rec.Key == pid && now - rec.Value < 30f) return true;
        var twin = Twin(door);
        return twin != null && LastCrossed.TryGetValue(twin, out var rec2)
            && rec2.Key == pid && now - rec2.Value < 30f;
    }

    // So two butlers don't both pick up the same door.
    private static bool TrapOn(DoorLock door)
    {
        foreach (var b in AliveButlers)
            if (b != null && SameDoor(Butlers.GetOrCreateValue(b).TrapDoor, door)) return true;
        return false;
    }

    // Is the player he watches across this door from him, or did they just go
    // through it with him following?
    private static bool BetweenUs(ButlerState s, DoorGeo g, Vector3 me)
    {
        var w = s.Watching;
        if (w == null) return false;
        int pid = (int)w.playerClientId;
        // If the watched player is not valid, their last seen position is used. Failing that, his
        // own position is used, which never reads as across.
        Vector3 t = Valid(w) ? w.transform.position
            : s.SeenPos.TryGetValue(pid, out var lk) ? lk : me;
        if (Side(g, me) * Side(g, t) < 0f) return true;
        // It also counts as between them if he followed this player within 10 s and they are
        // within 6 of the door.
        return s.FollowPid == pid && Time.time - s.FollowAt < 10f && FlatDistance(g.Center, t) < 6f;
    }

    private static void UpdateMode(ButlerEnemyAI butler, ButlerState s, StartOfRound round)
    {
        float now = Time.time;
        PlayerControllerB pick = null;
        float bestT = -1;
        var cur = s.StalkTarget;
        // Stay with the current victim while he has seen them recently.
        if (s.Stalking && Valid(cur) && s.Marked.Contains((int)cur.playerClientId)
            && s.SeenAt.TryGetValue((int)cur.playerClientId, out var ct)
            && now - ct <= Math.Max(FollowMemory, 5f))
        { pick = cur; bestT = float.MaxValue; }
        if (pick == null)
        {
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (!Valid(p) || !s.Marked.Contains((int)p.playerClientId)) continue;
                if (!s.SeenAt.TryGetValue((int)p.playerClientId, out float last)) continue;
                if (now - last > Math.Max(FollowMemory, 5f)) continue;
                // Otherwise the marked player seen most recently wins.
                if (last > bestT) { bestT = last; pick = p; }
            }
        }
        bool picked = pick != null;
        // The last position is kept only while the target is inside.
        if (s.Stalking && s.StalkTarget != null && s.StalkTarget.isInsideFactory)
            s.StalkLastPos = s.StalkTarget.transform.position;
        if (picked != s.Stalking || !ReferenceEquals(pick, s.StalkTarget))
        {
            var was = s.StalkTarget;
            if (picked) { Note($"Stalking {pick.playerUsername}."); s.ExitWaitTarget = null; }
            else if (s.Stalking) Note("Stopped stalking - back to observing.");
            if (!picked && was != null) MaybeStartExitWait(s, was);
            s.Stalking = picked;
            s.StalkTarget = pick;
            if (IsHost) SetStalkLook(butler, s, picked);
            // Any change of target restarts the alone countdown.
            s.AloneSince = 0; s.MurderReady = false; s.HasPost = false;
        }
        // Only the host decides attacks.
        if (picked && IsHost) CheckAlone(butler, s, round);
    }

    // Speed him up while stalking, capped at the multiplied normal speed.
    private static void StalkSpeed(ButlerEnemyAI butler, NavMeshAgent agent)
    {
        if (agent.speed < 0.1f) return;
        float normal = Mathf.Max(Get<float>(IdleSpeedField, butler), FollowSpeed);
        // For example, speed 4, normal 5, multiplier 1.5: min(6, 7.5) gives 6. The speed never
        // rises above 7.5.
        agent.speed = Mathf.Min(agent.speed * StalkSpeedMultiplier.Value, normal * StalkSpeedMultiplier.Value);
    }

    private static void SetStalkLook(ButlerEnemyAI butler, ButlerState s, bool on)
    {
        ApplyStalkLook(butler, s, on);
        var nm = NetworkManager.Singleton;
        if (nm == null || nm.CustomMessagingManager == null) return;
        foreach (var id in nm.ConnectedClientsIds)
        {
            if (id == nm.LocalClientId) continue;
            // Writes 8 bytes of id plus 1 of flag, within the 16 reserved.
            using var w = new FastBufferWriter(16, Allocator.Temp);
            ulong netId = butler.NetworkObjectId;
            w.WriteValueSafe(ref netId);
            w.WriteValueSafe(ref on);
            nm.CustomMessagingManager.SendNamedMessage(StalkMsg, id, w, NetworkDelivery.Reliable);
        }
    }

    private static void ApplyStalkLook(ButlerEnemyAI butler, ButlerState s, bool on)
    {
        // Repeats are ignored, so the sound plays only when the look actually changes.
        if (s.ShowStalk == on) return;
        s.ShowStalk = on;
        try
        {
            // In state 2, the attack state used by CheckAlone, the animator is left alone.
            if (butler.creatureAnimator != null && butler.currentBehaviourStateIndex != 2)
                butler.creatureAnimator.SetInteger("HeldItem", on ? 0 : 1);
            var clips = butler.enemyType != null ? butler.enemyType.audioClips : null;
            // The sound needs at least two clips on the enemy type.
            if (butler.creatureSFX != null && clips != null && clips.Length > 1 && clips[1] != null)
                butler.creatureSFX.PlayOneShot(clips[1]);
        }
        catch { }
    }

    private static void OnStalk(ulong sender, FastBufferReader reader)
    {
        reader.ReadValueSafe(out ulong netId);
        reader.ReadValueSafe(out bool on);
        var butler = ButlerById(netId);
        if (butler != null) ApplyStalkLook(butler, Butlers.GetOrCreateValue(butler), on);
    }

    // Strikes once the stalked player has been seen alone for AloneSeconds.
    private static void CheckAlone(ButlerEnemyAI butler, ButlerState s, StartOfRound round)
    {
        float now = Time.time;
        // Not while an after-kill routine is still running.
        if (s.AfterKill != 0)
        {
            s.AloneSince = 0;
            s.MurderReady = false;
            return;
        }
        var target = s.StalkTarget;
        int tpid = (int)target.playerClientId;
        // Seen within the last 1.5 seconds.
        bool seen = s.SeenAt.TryGetValue(tpid, out float seenAt) && now - seenAt < 1.5f;
        string witness = null;
        if (seen)
        {
            foreach (PlayerControllerB p in round.allPlayerScripts)
            {
                if (p == target || !Valid(p)) continue;
                int pid = (int)p.playerClientId;
                // A witness is within WitnessRange of the target on the flat and within 4
                // vertically.
                bool here = FlatDistance(p.transform.position, target.transform.position) < WitnessRange.Value
                    && Mathf.Abs(p.transform.position.y - target.transform.position.y) < 4f;
                // Or someone else he has only just seen himself.
                bool aware = s.SeenAt.TryGetValue(pid, out float pSeenAt) && now - pSeenAt < 0.5f;
                if (here || aware) { seen = false; witness = p.playerUsername; break; }
            }
        }
        if (!seen)
        {
            // Notes only when a countdown was running, so losing sight repeatedly does not spam.
            if (s.AloneSince != 0) Note(witness != null ? $"{witness} is a witness - no attack."
                : $"Lost sight of {target.playerUsername} - waiting.");
            s.AloneSince = 0; s.MurderReady = false;
            return;
        }
        if (s.AloneSince == 0)
        {
            s.AloneSince = now;
            Note($"{target.playerUsername} is alone - {AloneSeconds.Value:0} s without witnesses and he strikes.");
        }
        if (now - s.AloneSince < AloneSeconds.Value) return;
        s.MurderReady = true;
        // With NoMurder, MurderReady still becomes true, but only a note is written, at most every
        // 10 s.
        if (NoMurder.Value)
        {
            if (now >= s.NextMurderNote) { s.NextMurderNote = now + 10f; Note($"Would attack {target.playerUsername} now (testing: NoMurder is on)."); }
            return;
        }
        // While the target stays alone, the attack is retried at most every 3 s.
        if (now < s.NextMurderNote) return;
        s.NextMurderNote = now + 3f;
        try
        {
            Note($"Attacking {target.playerUsername} - alone for {AloneSeconds.Value:0} s.");
            Say(butler, Line.Murder, true);
            butler.targetPlayer = target;
            // The state is switched locally before the ownership call goes out.
            SwitchStateLocal?.Invoke(butler, new object[] { 2 });
            OwnershipRpc?.Invoke(butler, new object[] { 2, target.actualClientId, -1f });
            s.AssistKill = false;
            JoinAttack(butler, target);
        }
        catch (Exception e) { Log.LogWarning("Butler attack failed: " + e.Message); }
    }

    private static void OnCrossed(PlayerControllerB p, DoorLock door, int newSide)
    {
        LastCrossed[door] = new KeyValuePair<int, float>((int)p.playerClientId, Time.time);
        LastCrossSide[door] = newSide;
        // Any butler that saw them within the last two seconds follows them through.
        foreach (var o in AliveButlers)
        {
            if (o == null || o.isEnemyDead) continue;
            var os = Butlers.GetOrCreateValue(o);
            if (os.SeenAt.TryGetValue((int)p.playerClientId, out var oLast)
                && Time.time - oLast <= 2f)
            {
                os.FollowDoor = door; os.FollowSide = newSide; os.FollowPid = (int)p.playerClientId; os.FollowAt = Time.time;
            }
        }
        // The trap needs TrapMarked on and the door unlocked.
        if (!TrapMarked.Value || door.isLocked) return;
        int pid = (int)p.playerClientId;
        var g = GetGeo(door);
        // The first free butler nearby who has them marked and just saw them.
        foreach (var b in AliveButlers)
        {
            // A butler already attacking (state 2) is not pulled away.
            if (b == null || b.isEnemyDead || b.currentBehaviourStateIndex == 2) continue;
            var s = Butlers.GetOrCreateValue(b);
            if (s.TrapDoor != null) continue;
            if (!s.Marked.Contains(pid) || !s.SeenAt.TryGetValue(pid, out float last) || Time.time - last > 1.5f) continue;
            if (FlatDistance(b.transform.position, g.Center) > 20f) continue;
            s.TrapDoor = door; s.TrapSide = newSide; s.TrapTarget = p; s.TrapStart = Time.time;
            s.ChoreDoor = null;
            Note($"{p.playerUsername} went through a door - following them in to lock it.");
            // Only the first qualifying butler takes the trap.
            return;
        }
    }

    // Follow the marked player through their door, then lock it behind them.
    // Returns false to let him carry on as before, true while the trap keeps him busy.
    private static bool TrapStep(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
    {
        var door = s.TrapDoor;
        if (door == null) return false;
        var target = s.TrapTarget;
        DoorGeo g = GetGeo(door);
        float now = Time.time;
        string gone = null;
        // An empty reason cancels without a note.
        if (!TrapMarked.Value || !g.Ready) gone = "";
        else if (target == null || !Valid(target) || !s.Marked.Contains((int)target.playerClientId)) gone = "target gone";
        else if (door.isLocked) gone = "door already locked";
        else if (now - s.TrapStart > 20f) gone = "took too long";
        else if (Side(g, target.transform.position) * s.TrapSide < -0.5f) gone = $"{target.playerUsername} came back out";
        if (gone != null)
        {
            if (gone.Length > 0) Note($"No locking after all ({gone}).");
            s.TrapDoor = null;
            return false;
        }
        // A lock action is already under way, so the trap keeps him busy.
        if (s.ActionKind == Act.CloseLock || s.ActionKind == Act.Lock) return true;
        if (Side(g, me) * s.TrapSide < ThroughDistance)
        {
            WalkBriskly(butler, agent);
            if (now >= s.NextTrapPath)
            {
                // Re-pathing at most every 0.25 s.
                s.NextTrapPath = now + 0.25f;
                // Aim 2.3 past the door centre on the target's side, snapped to the navmesh within
                // 1.5. If no point is found, the raw spot is used.
                Vector3 beyond = g.Center + g.Normal * (s.TrapSide * 2.3f);
                if (NavMesh.SamplePosition(beyond, out var hit, 1.5f, NavMesh.AllAreas)) beyond = hit.position;
                agent.SetDestination(beyond);
            }
            return true;
        }
        // Waits while anyone is within 1.2 of the doorway, so the door is not shut on them.
        if (AnyPlayerNear(g.Center, 1.2f)) return true;
        // Dropped here so DoorsPoll does not start another action on this door.
        ButlerOpened.Remove(door);
        s.ActionVictim = target;
        s.TrapDoor = null;
        // Kind 2 if the door is still open, kind 3 if it has already closed.
        StartAction(s, AnyOpen(door) ? Act.CloseLock : Act.Lock, door);
        return true;
    }

    private static void StartAction(ButlerState s, int kind, DoorLock door)
    {
        s.ActionKind = kind;
        s.ActionDoor = door;
        // ActionAt is the moment the action fires, DoorActionTime from now.
        s.ActionAt = Time.time + DoorActionTime;
    }
}
