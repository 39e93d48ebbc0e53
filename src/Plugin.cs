/*
 * Runs a Butler's tidy-up after a kill, and binds the host settings for it. DetectKill, on the
 * host, remembers who the Butler is attacking while he is in behaviour state 2. Once that player
 * is dead, it either hands the job to another Butler (AssistKill) or starts the job by filling the
 * Ak* fields of ButlerState and setting s.AfterKill to AkWaitBody. DoAfterKill then moves
 * s.AfterKill through waiting, cleaning, pick-up, carrying, recovering and leaving, driving the
 * NavMeshAgent through WalkTo. EndAfterKill resets the job, and ClearVanillaCrimeScene keeps
 * clearing the game's own kill and search flags throughout.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using System;
using Unity.Netcode;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ProperButler
{
    [BepInPlugin("ProperButler", "Proper(British)Butler", "0.12.0")]
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The AfterKill settings below are bound in AfterKillAwake and read while tidying; values
        /// are read through .Value on each use.
        /// </summary>
        internal static ConfigEntry<float> CleanSeconds;
        internal static ConfigEntry<float> BodyCarryDistance;
        internal static ConfigEntry<bool> LockBodyRoom;
        internal static ConfigEntry<float> CosySize;
        internal static ConfigEntry<string> HideStyle;

        private const string CarryMsg = "ProperButler.Carry";
        private const string CleanMsg = "ProperButler.Clean";
        private const float CleanRadius = 3.5f;
        /// <summary>
        /// The steps of the tidying after a kill. s.AfterKill holds the current one, or 0 when he is
        /// not tidying.
        /// </summary>
        private const int AkWaitBody = 1;
        private const int AkClean = 2;
        private const int AkPickUp = 3;
        private const int AkCarry = 4;
        private const int AkLeave = 5;
        private const int AkRecover = 6;
        /// <summary>
        /// Used three ways: how long DetectKill keeps a living target after state 2 ends, how long
        /// AkWaitBody waits for the body, and how long AkClean stares before sweeping.
        /// </summary>
        private const float StareSeconds = 3f;

        internal static ConfigEntry<bool> HuntBugs;
        internal static ConfigEntry<int> BugSwatDamage;
        internal static ConfigEntry<int> ButlerBugBiteDamage;
        internal static ConfigEntry<float> BugBiteSeconds;
        private const string SwatMsg = "ProperButler.Swat";
        private const int SwatHitId = 4271;
        private const float BugBiteRange = 3.1f;
        private const float SwatRange = 2.9f;
        private const float SwatCooldown = 1.4f;
        private const float BugSeeRange = 18f;

        internal static ConfigEntry<string> VoiceMode;
        internal static ConfigEntry<float> BuzzVolume;
        private const string HeatMsg = "ProperButler.Heat";
        private static float NextHeatPoll;

        internal static ConfigEntry<int> ButlerHealth;
        internal static ConfigEntry<float> CloseBehindSeconds;
        internal static ConfigEntry<float> TidyRange;
        internal static ConfigEntry<bool> TrapMarked;
        internal static ConfigEntry<bool> NoMurder;
        internal static ConfigEntry<float> StalkPoliteDistance;
        internal static ConfigEntry<float> StalkWatchDistance;
        internal static ConfigEntry<float> AloneSeconds;
        internal static ConfigEntry<float> KnifeDamageMultiplier;
        internal static ConfigEntry<float> WitnessRange;
        internal static ConfigEntry<float> DoorGraceSeconds;
        internal static ConfigEntry<float> StalkSpeedMultiplier;
        internal static ConfigEntry<bool> NoLookAroundWalking;
        private const string StalkMsg = "ProperButler.Stalk";
        private const float DoorSpeed = 10f;
        private const float DoorActionTime = 0.1f;
        private const float ThroughDistance = 1.5f;
        private const float StalkSpace = 0.8f;
        private const string LockMsg = "ProperButler.Lock";
        private const string HealthMsg = "ProperButler.Health";
        private static float nextDoorRefresh;

        internal static ConfigEntry<float> ExitWaitSeconds;
        internal static ConfigEntry<bool> ReturnLoot;
        private const string ItemMsg = "ProperButler.Item";
        private const float LootHomeTolerance = 2f;
        private const float LootSeeRange = 15f;
        private const float PileRadius = 3f;
        private static float nextLootScan;
        private static float nextLootListRefresh;

        internal static ConfigEntry<int> NaughtyLimit;
        internal static ConfigEntry<int> LootPoints;
        internal static ConfigEntry<int> MaintenancePoints;
        internal static ConfigEntry<float> LootGraceSeconds;
        internal static ConfigEntry<int> NoisePoints;
        internal static ConfigEntry<int> BumpPoints;
        internal static ConfigEntry<int> SprintPoints;
        internal static ConfigEntry<int> LitterPoints;
        internal static ConfigEntry<float> LitterSeconds;
        internal static ConfigEntry<float> HearingRange;
        internal static ConfigEntry<bool> ShowRemarks;
        internal static ConfigEntry<int> DoorPoints;
        internal static ConfigEntry<float> DoorSeconds;
        internal static ConfigEntry<int> LockpickPoints;
        private const float SprintRange = 4f;
        private const float SprintSpeed = 6f;
        private const float NoiseCooldown = 3f;
        private const float BumpCooldown = 5f;
        private const float SprintCooldown = 4f;
        private const float LineGap = 2.5f;
        private const float RemarkRange = 20f;
        private const float VoiceLoudness = 0.85f;
        private const float ItemLoudness = 0.6f;
        private const string NoiseMsg = "ProperButler.Noise";
        private const string BumpMsg = "ProperButler.Bump";
        private const string SayMsg = "ProperButler.Say";
        private const string DoorMsg = "ProperButler.Door";
        private static float nextPoll;
        private static float lastPollTime;
        private static CustomMessagingManager registeredFor;
        private static float nextClientNoise;
        private static float nextClientBump;

        internal static ConfigEntry<bool> ActivePatrol;
        internal static ConfigEntry<bool> PatrolWhenAlone;
        private const float PatrolTidyRange = 6f;
        private const float PatrolMinDistance = 12f;
        private const float PatrolAvoidGuest = 14f;
        private const float PatrolGiveUp = 45f;

        internal static ConfigEntry<float> PersonalSpace;
        internal static ConfigEntry<float> PoliteDistance;
        internal static ConfigEntry<float> PreferredWatchDistance;
        internal static ConfigEntry<float> FollowMemorySeconds;
        internal static ConfigEntry<float> BeeGuardRadius;
        internal static ConfigEntry<float> BeeChaseRadius;
        internal static ConfigEntry<bool> MuteAmbience;
        internal static ConfigEntry<bool> MuteBuzzing;
        internal static ConfigEntry<bool> DebugLog;
        private static bool stalkMode;
        private const float SightRange = 35f;
        private const float FollowSpeed = 4.5f;
        private const float BackOffExtra = 1f;
        private const float BackOffMaxSeconds = 2.5f;
        private const float BackOffStep = 2.5f;
        private const float BackOffMinSpeed = 3.5f;
        private const float BeeIdleSpeed = 3f;
        private const float BeeChaseMaxSpeed = 5.4f;
        /// <summary>
        /// ThreadStatic gives each thread its own copy of this flag, so a value set on one thread
        /// is not seen on another.
        /// </summary>
        [ThreadStatic]
        private static bool butlerStabbing;

        internal static ConfigEntry<bool> KeepScoreAfterKill;
        internal static ConfigEntry<float> ChatSeconds;
        internal static ConfigEntry<float> ChatCooldown;
        private const string SayTextMsg = "ProperButler.SayText";
        private const float ChatRange = 10f;
        private const float JoinAttackRange = 15f;
        /// <summary>
        /// Static copy of the maintenance room, written when a Bracken-style Butler picks a new one
        /// with FarRoom; the per-Butler copy lives in s.MaintDoor, s.MaintSide and s.MaintDrop.
        /// </summary>
        private static DoorLock SharedMaintDoor;
        private static int SharedMaintSide;
        private static Vector3 SharedMaintDrop;
        private const float ForeignTrapWait = 30f;
        private static float NextMaintPoll;
        private static float NextAssistPoll;

        internal static ConfigEntry<float> VoiceVolume;
        internal static ConfigEntry<float> VoiceRange;

        // ---------------- Remembering the kill ----------------

        void AfterKillAwake()
        {
            // BepInEx holds the value to 0.5–10 seconds; the sweeping lasts this long after the
            // StareSeconds of looking.
            CleanSeconds = Config.Bind("AfterKill", "CleanSeconds", 2f,
                new ConfigDescription("How long he sweeps the blood away after a kill. (Host setting)",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            // The value is kept within 5–100.
            BodyCarryDistance = Config.Bind("AfterKill", "BodyCarryDistance", 30f,
                new ConfigDescription("How far (walking distance, metres) he carries a body to hide it. (Host setting)",
                    new AcceptableValueRange<float>(5f, 100f)));
            LockBodyRoom = Config.Bind("AfterKill", "LockBodyRoom", true,
                "He locks the door of the room he leaves the body in. (Host setting)");

            // AcceptableValueList limits the setting to the two names "Rooms" and "Bracken".
            HideStyle = Config.Bind("AfterKill", "HideStyle", "Bracken",
                new ConfigDescription("Where he hides bodies. Bracken (default) = like the Bracken: always carries the body far away - to the nearest proper room around his favourite spot (the place farthest from all exits) - and locks it. That room becomes his maintenance room: every later body goes there too. If that fails he falls back to Rooms. Rooms = picks a quiet room nearby (cosy spots, locks the door). (Host setting)",
                    new AcceptableValueList<string>("Rooms", "Bracken")));
            // The value is kept within 0–10; RoomSize results are compared against sizes of this
            // kind.
            CosySize = Config.Bind("AfterKill", "CosySpotSize", 3.5f,
                new ConfigDescription("If the kill happened in a snug spot - a dead end, a nook, a small room (average distance to the walls this many metres or less) - he leaves the body there, doors or not. One-door rooms up to 4.5 m also count, and get locked. (Host setting)",
                    new AcceptableValueRange<float>(0f, 10f)));
        }

        // ---------------- Seeing the kill happen ----------------

        static void DetectKill(ButlerEnemyAI butler, ButlerState s)
        {
            // Only the host, and only a living Butler, notices kills; clients never start a
            // tidy-up here.
            if (!IsHost || butler.isEnemyDead) return;

            // While he stays in state 2 with a target, the victim and timestamp are refreshed on
            // every call, so MurderSeenAt is the last moment he was seen attacking.
            if (butler.currentBehaviourStateIndex == 2 && butler.targetPlayer != null)
            {
                s.MurderVictim = butler.targetPlayer;
                s.MurderSeenAt = Time.time;
            }

            var victim = s.MurderVictim;
            // Forgets a target who is still alive once he has been out of state 2 for more than
            // StareSeconds. Example: state 2 ends at t=10; at t=12 the victim is kept, at t=13.5
            // he is dropped.
            if (victim != null && !victim.isPlayerDead &&
                butler.currentBehaviourStateIndex != 2 && Time.time - s.MurderSeenAt > StareSeconds)
            {
                s.MurderVictim = null;
                s.AssistKill = false;
                victim = null;
            }

            // only helped with the kill: the other Butler does the tidying
            if (s.AfterKill == 0 && victim != null && victim.isPlayerDead && s.AssistKill)
            {
                // Clearing MurderReady and the victim here means the next branch cannot also start
                // a tidy-up for the same death.
                s.MurderVictim = null;
                s.AssistKill = false;
                s.MurderReady = false;
                ClearVanillaCrimeScene(butler);
                Note("Helped with " + victim.playerUsername + " - leaving the tidying to the other Butler.");
                // Ownership goes to client id 0, the host's id in Netcode. Failures from the
                // reflected call are swallowed.
                if (!butler.IsOwner) try { ChangeOwnerMethod?.Invoke(butler, new object[] { 0UL }); } catch { }
                // Only the owner may switch behaviour state, so a Butler still waiting for
                // ownership stays in state 2 until a later call.
                if (butler.IsOwner && butler.currentBehaviourStateIndex == 2)
                {
                    try { butler.SwitchToBehaviourState(0); } catch { }
                }
                return;
            }

            // Reached only for his own kill, since an assisted kill returned above; AfterKill == 0
            // stops a second kill from restarting a job already running.
            if (s.AfterKill == 0 && victim != null && victim.isPlayerDead)
            {
                // remember the kill, then take over ownership
                s.MurderVictim = null;
                s.AfterKill = AkWaitBody;
                s.AkVictim = victim;
                s.AkStart = Time.time;
                // Kept in realtimeSinceStartup because the "attacked" check compares it with the
                // value read through LastDamageField.
                s.AkStartReal = Time.realtimeSinceStartup;
                s.AkCleanStart = 0f;
                s.AkKillPos = victim.transform.position;
                s.AkDoor = null;
                s.AkSweeping = false;
                s.AkRetries = 0;
                // Only a pending CloseLock or Lock is cancelled; any other action he was doing
                // carries on.
                if (s.ActionKind == Act.CloseLock || s.ActionKind == Act.Lock)
                {
                    s.ActionKind = 0;     // the killing outranks the tidying
                    s.ActionVictim = null;
                    s.ActionBody = false;
                    s.ActionQuiet = false;
                }
                WipeSlate(victim);
                Note("Killed " + victim.playerUsername + " - tidying up.");

                if (!butler.IsOwner) try { ChangeOwnerMethod?.Invoke(butler, new object[] { 0UL }); } catch { }
            }

            // whatever we are doing must not trip vanilla's crime / search reactions
            if (s.AfterKill != 0 && butler.IsOwner && butler.currentBehaviourStateIndex == 2)
            {
                try { butler.SwitchToBehaviourState(0); } catch { }
            }
        }

        /// <summary>
        /// Advances the tidy-up by one step per call and steers the agent for that step. Returns
        /// false when there is no job or the job has just ended through EndAfterKill; otherwise it
        /// returns true.
        /// </summary>
        static bool DoAfterKill(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 me)
        {
            if (s.AfterKill == 0) return false;
            float now = Time.time;
            // Called on every step, not just at the start, so the game's crime flags cannot come
            // back while he is busy.
            ClearVanillaCrimeScene(butler);

            // give-ups: victim gone, too long about it, attacked, or the body is lost
            PlayerControllerB victim = s.AkVictim;
            DeadBodyInfo body = victim != null ? victim.deadBody : null;
            string bail = null;
            // The checks run in order and the first match names the reason. Example: a job started
            // at t=100 gives up after t=160 in Rooms style, or after t=250 in Bracken style.
            if (victim == null) bail = "victim gone";
            else if (now - s.AkStart > (BrackenStyle() ? 150f : 60f)) bail = "took too long";            // Bracken: has to be able to finish
            else if (Get<float>(LastDamageField, butler) > s.AkStartReal) bail = "attacked";
            else if (s.AfterKill > AkWaitBody && (body == null || !body.gameObject.activeSelf)) bail = "the body is gone";   // someone stole it
            else if (s.AfterKill == AkCarry && body != null && body.attachedTo != CarryAnchor(butler)) bail = "someone took the body";
            if (bail != null)
            {
                EndAfterKill(butler, s, "Stopped tidying (" + bail + ").");
                return false;
            }

            switch (s.AfterKill)
            {
                case AkWaitBody:                    // wait for the body to rise from the ground
                    // The body counts only once it is active and has parts; its first part becomes
                    // the point he cleans around, replacing the victim's position taken at the
                    // kill.
                    if (body != null && body.gameObject.activeSelf && body.bodyParts != null && body.bodyParts.Length > 0)
                    {
                        s.AkKillPos = body.bodyParts[0].transform.position;   // centre of the mess
                        s.AfterKill = AkClean;
                    }
                    else if (now - s.AkStart > StareSeconds)
                    {
                        EndAfterKill(butler, s, "No body to tidy away.");
                        return false;
                    }
                    // Setting the destination to his own position holds him still while he waits.
                    agent.SetDestination(me);
                    return true;

                case AkClean:                       // stand in it, look at it, sweep
                    Vector3 spot = s.AkKillPos;
                    // Walking only happens before the cleaning clock starts, so being pushed more
                    // than 1.3 m away afterwards does not send him back.
                    if (FlatDistance(me, spot) > 1.3f && s.AkCleanStart == 0f)   // walk over to the mess first
                    {
                        WalkTo(butler, s, agent, spot);
                        return true;
                    }
                    agent.SetDestination(me);
                    if (s.AkCleanStart == 0f)
                    {
                        s.AkCleanStart = now;
                        Say(butler, Line.Clean, true);
                        Note("Looking at the mess.");
                    }

                    // Timeline from AkCleanStart with the default CleanSeconds of 2: face the spot
                    // for 0–3 s, sweep from 3 s, and finish at 5 s.
                    if (now - s.AkCleanStart < StareSeconds)          // 3s of considering first
                    {
                        // The sweep timer is reset to 10 on every call while looking and sweeping,
                        // and set to 2 when the sweep ends.
                        Set(SweepTimerField, butler, 10f);
                        if (Get<bool>(IsSweepingField, butler))
                        {
                            Set(IsSweepingField, butler, false);
                            try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { }
                        }
                        FaceTowards(butler, spot);
                        return true;
                    }

                    Set(SweepTimerField, butler, 10f);
                    if (!s.AkSweeping)                       // a few seconds of actual sweeping
                    {
                        s.AkSweeping = true;
                        Set(IsSweepingField, butler, true);
                        try { SweepRpc?.Invoke(butler, new object[] { true }); } catch { }
                        Note("Sweeping up the blood.");
                    }
                    if (now - s.AkCleanStart < StareSeconds + CleanSeconds.Value) return true;

                    // Sweeping ends by cleaning around the spot, then stopping the sweep flag and
                    // sending the RPC to all clients.
                    CleanEverywhere(spot);
                    s.AkSweeping = false;
                    Set(SweepTimerField, butler, 2f);
                    Set(IsSweepingField, butler, false);
                    try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { }
                    s.AfterKill = AkPickUp;
                    return true;

                case AkPickUp:                     // pick it up and head for the door
                    // bodyParts[0] cannot be missing here. AkWaitBody only moves on when bodyParts
                    // has at least one entry, and the give-ups end the job once the body is null
                    // or inactive past AkWaitBody.
                    Transform part = body.bodyParts[0].transform;
                    // He must be within 1.5 m on the flat before the items are stashed and the
                    // body is picked up.
                    if (FlatDistance(me, part.position) > 1.5f)
                    {
                        WalkTo(butler, s, agent, part.position);
                        return true;
                    }
                    StashVictimItems(victim, part.position);
                    // SHUT IN WITH THE BODY? Unlock the nearest locked door first - he can't
                    // leave with it otherwise.
                    {
                        // He counts as shut in when the door he last locked, or its twin half, is
                        // still locked.
                        bool locked = s.LockedDoor != null && (s.LockedDoor.isLocked ||
                                      (Twin(s.LockedDoor) != null && Twin(s.LockedDoor).isLocked));

                        if (locked || !CanGetOut(me))
                        {
                            DoorLock open = locked ? s.LockedDoor : null;
                            // Only locked doors within 10 m on the flat are candidates, and the
                            // nearest one wins.
                            float bestD = 10f;
                            if (open == null)
                                foreach (DoorLock d in AllDoors)
                                {
                                    if (d == null) continue;
                                    if (!(d.isLocked || (Twin(d) != null && Twin(d).isLocked))) continue;
                                    DoorGeo g = GetGeo(d);
                                    if (!g.Ready || g.StartLocked) continue;   // those stay the player's call
                                    float dist = FlatDistance(me, g.Center);
                                    if (dist < bestD) { bestD = dist; open = d; }
                                }

                            if (open != null)
                            {
                                // Opening the door he locked for a victim also clears that record,
                                // so it is not treated as his lock any more.
                                if (SameDoor(s.LockedDoor, open)) { s.LockedDoor = null; s.LockedVictim = null; }
                                s.MyLocks.Remove(open);
                                if (Twin(open) != null) s.MyLocks.Remove(Twin(open));
                                DoorGeo og = GetGeo(open);
                                // Close enough (door distance up to 7 m, height difference under
                                // 2.5 m) means unlocking at once; otherwise the door is stored in
                                // UnlockTarget with a start time instead.
                                if (og.Ready && DoorDistance(open, og, me) <= 7f && Mathf.Abs(og.Center.y - me.y) < 2.5f)
                                {
                                    StartAction(s, Act.Unlock, open);
                                    Note("Shut in with the body - unlocking the door from here.");
                                }
                                else
                                {
                                    s.UnlockTarget = open;
                                    s.UnlockStart = Time.time;
                                    Note("Shut in with the body - unlocking the door first.");
                                }
                                // The state stays AkPickUp, so the shut-in check runs again on
                                // the next tick until no locked door is found.
                                return true;
                            }
                        }
                    }

                    // HIDING SPOT: Bracken style carries the body FAR away to a room he will lock
                    // (it becomes his maintenance room); Rooms style tucks it away locally.
                    if (BrackenStyle())
                    {
                        bool found = true;
                        // A maintenance room that still checks out is reused; otherwise FarRoom
                        // writes its door, side and drop point straight into the Ak* fields.
                        if (MaintenanceRoomOk(s, me))
                        {
                            // HIS ROOM: same door every time - hide the next one in it too.
                            s.AkDoor = s.MaintDoor;
                            s.AkSide = s.MaintSide;
                            s.AkDrop = s.MaintDrop;
                            Note("Off to his maintenance room again.");
                        }
                        else if (FarRoom(s, me, out s.AkDoor, out s.AkSide, out s.AkDrop))
                        {
                            // it becomes his maintenance room: every body goes there from now on.
                            s.MaintDoor = s.AkDoor;
                            s.MaintSide = s.AkSide;
                            s.MaintDrop = s.AkDrop;
                            // The static copies let the room be known beyond this one Butler's
                            // state.
                            SharedMaintDoor = s.MaintDoor; SharedMaintSide = s.MaintSide; SharedMaintDrop = s.MaintDrop;
                        }
                        else { Note("Picking a room the usual way instead."); found = false; }

                        if (found)
                        {
                            CarryEverywhere(butler, victim, true); s.AfterKill = AkCarry;
                            // The logged figure is the straight-line distance to the drop point,
                            // not the walking distance.
                            Note("Bracken style: carrying the body " + Vector3.Distance(me, s.AkDrop).ToString("0") +
                                 " m away" + (s.AkDoor != null ? ", into a room he will lock." : "."));
                            return true;
                        }
                    }

                    // a snug spot (dead end / nook / small room) is left as it lies
                    if (!BrackenStyle() && CosyRoom(s, part.position, out s.AkDoor, out s.AkSide))
                    {
                        s.AfterKill = AkLeave;
                        if (s.AkDoor != null) Note("The body is already somewhere quiet - just locking up.");
                        return true;
                    }

                    // Bracken style also reaches this line when neither the maintenance room nor
                    // FarRoom worked.
                    bool carry = ChooseBodyRoom(s, butler, me, out s.AkDoor, out s.AkSide, out s.AkDrop);
                    // Is a journey actually worth it? Not from a snug spot to a room no roomier.
                    NavMeshHit bodyHit;
                    // Only for Rooms style, and only if the body's spot can be snapped to the
                    // navmesh within 2.5 m. The trip is dropped when the body lies in a space of
                    // 4.5 m or less and the target is no
                    // more than 0.5 m smaller. Example: here 3.0, there 2.8 stays; there 2.4 is
                    // carried.
                    if (carry && !BrackenStyle() && NavMesh.SamplePosition(part.position, out bodyHit, 2.5f, NavMesh.AllAreas))
                    {
                        float here = RoomSize(bodyHit.position);
                        float there = RoomSize(s.AkDrop);
                        if (here <= 4.5f && there >= here - 0.5f)
                        {
                            s.AkDoor = null;
                            EndAfterKill(butler, s, "Not worth moving (here " + here.ToString("0.0") +
                                " m, there " + there.ToString("0.0") + " m) - leaving the body where it lies.");
                            return false;
                        }
                    }

                    // Bracken style, but no room found: locking the snug spot beats
                    // dumping it in a corridor
                    if (!carry && BrackenStyle() && CosyRoom(s, part.position, out s.AkDoor, out s.AkSide)) { s.AfterKill = AkLeave; return true; }
                    if (!carry)
                    {
                        EndAfterKill(butler, s, "Nowhere to put the body - leaving it.");
                        return false;
                    }

                    if (s.AkDoor != null)
                    {
                        DoorGeo aG = GetGeo(s.AkDoor);
                        // Body already in the room -> skip the round trip and lock up.
                        if (aG.Ready && Side(aG, part.position) * s.AkSide >= 0.6f &&
                            FlatDistance(part.position, aG.Center) < 9f)
                        {
                            s.AfterKill = AkLeave;
                            Note("The body is already somewhere quiet - just locking up.");
                            return true;
                        }
                    }

                    CarryEverywhere(butler, victim, true); s.AfterKill = AkCarry;
                    Note(s.AkDoor != null ? "Carrying the body into a room." : "Carrying the body out of the way.");
                    return true;

                case AkCarry:                      // put it in the room
                    // Either half of his target door being locked stops the carry until it is
                    // unlocked.
                    if (s.AkDoor != null && (s.AkDoor.isLocked ||
                        (Twin(s.AkDoor) != null && Twin(s.AkDoor).isLocked)))
                    {
                        // his room is locked - unlock it first
                        DoorGeo mG = GetGeo(s.AkDoor);
                        if (!mG.Ready) { EndAfterKill(butler, s, "Lost his room's door - leaving the body."); return false; }
                        if (FlatDistance(me, mG.Center) > 2f)
                        {
                            // He stands 1.2 m from the door on the side opposite AkSide, snapped
                            // to the navmesh within 2 m when possible.
                            Vector3 mStand = mG.Center - mG.Normal * (s.AkSide * 1.2f);
                            NavMeshHit mH;
                            if (NavMesh.SamplePosition(mStand, out mH, 2f, NavMesh.AllAreas)) mStand = mH.position;
                            WalkTo(butler, s, agent, mStand);
                        }
                        else
                        {
                            // The unlock starts only when no other action is running; this branch
                            // repeats on each call until the door is no longer locked.
                            if (s.ActionKind == 0)
                            {
                                Note("Unlocking his maintenance room.");
                                StartAction(s, Act.Unlock, s.AkDoor);
                            }
                            agent.SetDestination(me);
                        }
                        return true;
                    }

                    // He walks until he is within 0.8 m of the drop point, then lets go of the
                    // body.
                    if (FlatDistance(me, s.AkDrop) > 0.8f)
                    {
                        WalkTo(butler, s, agent, s.AkDrop);
                        return true;
                    }
                    CarryEverywhere(butler, victim, false);

                    // CORRIDOR spot (no door to walk through): he's put it down already.
                    if (s.AkDoor == null)
                    {
                        // With no door there is nothing to lock, so the job ends at the drop
                        // point.
                        EndAfterKill(butler, s, "Body put away.");
                        return false;
                    }
                    s.AfterKill = AkLeave;     // step straight into the locking
                    return true;

                // He walks back to within 1.5 m of the body's first part before picking it up
                // again.
                case AkRecover:                    // the body slipped out of the room - fetch it back
                    if (body != null)
                    {
                        Vector3 bp = body.bodyParts[0].transform.position;
                        if (FlatDistance(me, bp) > 1.5f) { WalkTo(butler, s, agent, bp); return true; }
                    }
                    CarryEverywhere(butler, victim, true);
                    // Back to AkCarry: after picking the body up again he
                    // goes back to walking to s.AkDrop and redoes the locking steps.
                    s.AfterKill = AkCarry;
                    return true;

                case AkLeave:                       // lock the door, let go, finish
                    // A cosy spot with no door ends here without any locking.
                    if (s.AkDoor == null)
                    {
                        EndAfterKill(butler, s, "Body left where it lies.");
                        return false;
                    }
                    DoorGeo aDG = GetGeo(s.AkDoor);
                    if (!aDG.Ready) { EndAfterKill(butler, s, "Body put away."); return false; }

                    // He must be at least ThroughDistance (1.5 m) out on the side opposite AkSide;
                    // the walk aims 2.3 m out from the door centre.
                    if (Side(aDG, me) * -s.AkSide < ThroughDistance)      // come all the way
                    {                                                     // out of the room first
                        WalkTo(butler, s, agent, aDG.Center + aDG.Normal * (-s.AkSide * 2.3f));
                        return true;
                    }
                    // Waits while any player is within 1.2 m of the door, so the door does not
                    // close on them.
                    if (AnyPlayerNear(aDG.Center, 1.2f)) { agent.SetDestination(me); return true; }
                    // At most two fetch-backs: on the third slip AkRetries is 2, and he locks up
                    // anyway.
                    if (body != null && Side(aDG, body.bodyParts[0].transform.position) * s.AkSide < 0.6f && s.AkRetries < 2)
                    {
                        // the body slipped OUT of the room (tripped in the doorway) -
                        // fetch it back in rather than leaving half of it in the way
                        s.AkRetries++;
                        s.AfterKill = AkRecover;
                        Note("The body slipped out of the room - fetching it back.");
                        return true;
                    }

                    // An action still running, such as an unlock, is allowed to finish before the
                    // door is handled.
                    if (s.ActionKind != 0) return true;
                    DoorLock lk = s.AkDoor;
                    // The job ends before the lock action starts, so the door work goes on through
                    // ActionKind rather than through AfterKill.
                    s.AfterKill = 0;
                    if (s.LockedDoor != null && SameDoor(s.LockedDoor, lk)) { s.LockedDoor = null; s.LockedVictim = null; }
                    // Only a door that is already locked is recorded in BodyRooms here, with its
                    // twin half when there is one.
                    if (lk.isLocked || (Twin(lk) != null && Twin(lk).isLocked))   // already locked: just record it
                    {
                        BodyRooms.Add(lk);
                        if (Twin(lk) != null) BodyRooms.Add(Twin(lk));
                    }
                    ClearVanillaCrimeScene(butler);
                    // Only this half's isLocked is checked here, unlike the twin-aware checks
                    // above.
                    if (LockBodyRoom.Value && !lk.isLocked)
                    {
                        // The action is marked as a body-room lock and as quiet, with no victim
                        // attached.
                        s.ActionVictim = null; s.ActionBody = true; s.ActionQuiet = true;
                        // CloseLock when either half is open, otherwise Lock.
                        StartAction(s, AnyOpen(lk) ? Act.CloseLock : Act.Lock, lk);
                    }
                    else if (AnyOpen(lk)) StartAction(s, Act.Close, lk);

                    Note("Body put away" + (LockBodyRoom.Value ? " - locking the room." : "."));
                    return true;
            }
            return false;
        }

        // ---------------- Small helpers ----------------

        static void EndAfterKill(ButlerEnemyAI butler, ButlerState s, string why)
        {
            // Giving up during the walk to the room (AkCarry) always lets go of
            // the body first, instead of leaving it attached.
            if (s.AfterKill == AkCarry && s.AkVictim != null) CarryEverywhere(butler, s.AkVictim, false);
            // AkCleanStart above zero covers both the looking and the sweeping phases, so the
            // sweep flag is cleared in either case.
            if (s.AfterKill == AkClean && s.AkCleanStart > 0f)   // stopped mid-sweep
            {
                Set(IsSweepingField, butler, false);
                try { SweepRpc?.Invoke(butler, new object[] { false }); } catch { }
            }
            // Clearing AkDoor means a later job does not start with the old door; the other Ak*
            // fields are reset when DetectKill starts a new job.
            s.AfterKill = 0;
            s.AkDoor = null;
            ClearVanillaCrimeScene(butler);
            Note(why);
        }

        /// <summary>
        /// Each flag is sent over RPC only when it is actually set, so calling this on every step
        /// does not flood the network.
        /// </summary>
        static void ClearVanillaCrimeScene(ButlerEnemyAI butler)
        {
            if (Get<bool>(KilledLastField, butler))
            {
                Set(KilledLastField, butler, false);
                try { KilledFalseRpc?.Invoke(butler, null); } catch { }
            }
            if (butler.madlySearchingForPlayers)
            {
                butler.madlySearchingForPlayers = false;
                try { MadlyRpc?.Invoke(butler, new object[] { false }); } catch { }
            }
        }

        /// <summary>
        /// Records the wanted target on every call but plans a new path at most every 0.25 s. The
        /// target is snapped to the navmesh within 1.5 m. No new path is set while one is still
        /// being worked out, or while a complete path already ends within 0.5 m (squared 0.25) of
        /// the target. Example: a target moving by 0.3 m keeps the old path.
        /// </summary>
        static void WalkTo(ButlerEnemyAI butler, ButlerState s, NavMeshAgent agent, Vector3 target)
        {
            WalkBriskly(butler, agent);
            s.AkWant = target;
            if (Time.time < s.AkNextPath) return;
            s.AkNextPath = Time.time + 0.25f;
            NavMeshHit hit;
            if (NavMesh.SamplePosition(target, out hit, ThroughDistance, NavMesh.AllAreas)) target = hit.position;
            if (agent.pathPending) return;
            if (agent.hasPath && (agent.destination - target).sqrMagnitude < 0.25f &&
                agent.pathStatus == NavMeshPathStatus.PathComplete) return;
            agent.SetDestination(target);
        }
    }
}
