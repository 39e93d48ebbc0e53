/*
 * Tracks and punishes player misbehaviour around butler enemies, and mirrors the items a butler
 * carries onto client replicas. On the host, Update polls every 0.2 s. Poll compares each player's
 * inventory with the previous tick to spot loot pickups and tool drops, and measures how fast
 * players move to catch sprinting. Delayed offences (kept loot, litter, doors left open) sit in
 * pending lists until they are forgiven or scored. Noises, bumps and door openings are noticed by
 * the player they happen to, then handled on the host or sent to it. All offences go through
 * AddNaughty, which adds points per butler and per player and marks the player once the score
 * reaches NaughtyLimit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Transfer one grabbable object between the host's butler and the client's
        // local copy of the same butler, placing it in the same hand anchor.
        // on=true grab, on=false discard (index = anchor slot, spot = drop point).
        static void SendItem(ButlerEnemyAI butler, GrabbableObject it, int index,
            bool on, Vector3 spot)
        {
            // Returns without sending if messaging is not ready or the item has no network object,
            // because the receiver looks the item up by its NetworkObjectId.
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || it == null ||
                it.NetworkObject == null) return;
            foreach (var id in nm.ConnectedClientsIds)
            {
                // Each connected client except the local one gets its own copy of the message.
                if (id == nm.LocalClientId) continue;
                // 64 bytes is enough for the payload: two ulongs (16), an int (4), a bool (1) and
                // a Vector3 (12), 33 bytes in all. With `using var`, each writer is disposed at
                // the end of its loop pass.
                using var w = new FastBufferWriter(64, Allocator.Temp);
                ulong b = butler.NetworkObjectId, o = it.NetworkObject.NetworkObjectId;
                // The write order must match the read order in OnItem exactly: butler id, object
                // id, anchor index, grab flag, drop point.
                w.WriteValueSafe(b); w.WriteValueSafe(o);
                w.WriteValueSafe(index); w.WriteValueSafe(on); w.WriteValueSafe(spot);
                nm.CustomMessagingManager.SendNamedMessage(ItemMsg, id, w);
            }
        }

        /// <summary>
        /// Reads the fields in the same order SendItem wrote them. It finds the butler with
        /// ButlerById and the item in the spawn manager's table, and drops the message if either is
        /// not spawned on this machine.
        /// </summary>
        static void OnItem(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out ulong b); reader.ReadValueSafe(out ulong o);
            reader.ReadValueSafe(out int index); reader.ReadValueSafe(out bool on);
            reader.ReadValueSafe(out Vector3 spot);
            var butler = ButlerById(b);
            var nm = NetworkManager.Singleton;
            if (butler == null || nm == null || nm.SpawnManager == null ||
                !nm.SpawnManager.SpawnedObjects.TryGetValue(o, out var obj) || obj == null)
                return;
            // GetComponent may return null here; ApplyItem returns at once in that case.
            ApplyItem(butler, obj.GetComponent<GrabbableObject>(), index, on, spot);
        }

        // Local only, no messaging - works on a client's replica of the butler.
        static void ApplyItem(ButlerEnemyAI butler, GrabbableObject it, int index,
            bool on, Vector3 spot)
        {
            if (it == null) return;
            try
            {
                // For a grab, parentObject is set to the anchor before GrabItemFromEnemy runs.
                // That call is itself patched with EnemyGrabPostfix, so the postfix also fires on
                // replicas.
                if (on)
                {
                    it.parentObject = ItemAnchor(butler, index);
                    it.hasHitGround = false;
                    it.GrabItemFromEnemy(butler);
                    it.isHeldByEnemy = true;
                    it.EnablePhysics(false);
                }
                else
                {
                    // Dropping an item no enemy holds does nothing, so a repeated or stale discard
                    // message has no effect.
                    if (!it.isHeldByEnemy) return;
                    it.parentObject = null;
                    var props = StartOfRound.Instance != null
                        ? StartOfRound.Instance.propsContainer : null;
                    // Passing true keeps the item's world position while it moves under the props
                    // container.
                    if (props != null) it.transform.SetParent(props, true);
                    it.EnablePhysics(true);
                    it.fallTime = 0f;
                    // The parent is read after the reparenting, so the fall start and target are
                    // in that parent's local space, or in world space if the item has no parent.
                    var pc = it.transform.parent;
                    it.startFallingPosition = pc != null
                        ? pc.InverseTransformPoint(it.transform.position)
                        : it.transform.position;
                    // The landing point is raised by the item's verticalOffset. For example, spot
                    // y 0 with offset 0.2 gives a target y of 0.2.
                    var drop = spot + Vector3.up *
                        (it.itemProperties != null ? it.itemProperties.verticalOffset : 0f);
                    it.targetFloorPosition = pc != null
                        ? pc.InverseTransformPoint(drop) : drop;
                    it.floorYRot = -1;
                    it.DiscardItemFromEnemy();
                    it.isHeldByEnemy = false;
                }
            }
            catch (Exception e) { Log.LogWarning("Item carry failed: " + e.Message); }
        }

        void NaughtyAwake(Harmony harmony)
        {
            // HideAndDontSave keeps the plugin's object out of the scene hierarchy and out of
            // saved scenes.
            gameObject.hideFlags = HideFlags.HideAndDontSave;

            // The minimum of 1 means a score of zero can never mark anyone. With a limit of 1, any
            // positive award marks the player at once.
            NaughtyLimit = Config.Bind("Naughtiness", "NaughtyLimit", 15,
                new ConfigDescription("Naughtiness points at which a player is marked for the rest of the day. Only marked players can be murdered. (Host setting)",
                new AcceptableValueRange<int>(1, 100)));
            // With the defaults, 15 points equals NaughtyLimit, so a single award of this kind
            // marks the player outright.
            MaintenancePoints = Config.Bind("Naughtiness", "MaintenancePoints", 15,
                new ConfigDescription("Seen inside the Butler's maintenance room (where the bodies and the lost and found are kept). 15 = marked on the spot. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            LootPoints = Config.Bind("Naughtiness", "LootPoints", 5,
                new ConfigDescription("Taking untouched spawned loot while he sees you - and still holding it after LootGraceSeconds. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            // Poll counts this grace from the moment the pickup is noticed.
            LootGraceSeconds = Config.Bind("Naughtiness", "LootGraceSeconds", 5f,
                new ConfigDescription("After he sees you take loot (and asks you to put it back), you have this long to drop it without penalty. (Host setting)",
                new AcceptableValueRange<float>(0f, 60f)));
            NoisePoints = Config.Bind("Naughtiness", "NoisePoints", 1,
                new ConfigDescription("Loud noise near him (horns, boombox, shouting...). The first time is only a warning. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            BumpPoints = Config.Bind("Naughtiness", "BumpPoints", 1,
                new ConfigDescription("Bumping into him. (Host setting)", new AcceptableValueRange<int>(0, 100)));
            SprintPoints = Config.Bind("Naughtiness", "SprintPoints", 1,
                new ConfigDescription("Sprinting right past him while he sees you. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            // LitterPoints is charged by Poll once a witnessed drop has lain for LitterSeconds.
            LitterPoints = Config.Bind("Naughtiness", "LitterPoints", 1,
                new ConfigDescription("Dropping a tool (not loot) where he sees it and leaving it on the floor. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            LitterSeconds = Config.Bind("Naughtiness", "LitterSeconds", 10f,
                new ConfigDescription("How long a dropped tool may lie on the floor before it counts (lets players swap tools). (Host setting)",
                new AcceptableValueRange<float>(1f, 120f)));
            // NoisePrefix checks this radius against the distance from the noise to the butler,
            // not to the player.
            HearingRange = Config.Bind("Naughtiness", "HearingRange", 15f,
                new ConfigDescription("He hears loud noises within this many metres. (Host setting)",
                new AcceptableValueRange<float>(3f, 40f)));
            // Unlike the other entries this is a plain bool with no acceptable-value range, read
            // on each player's own machine.
            ShowRemarks = Config.Bind("Voice", "ShowTextRemarks", false,
                "Also show his remarks as text in the chat when you are near him (roughly what he says - the voice lines are the real thing). (Your own setting)");
            DoorPoints = Config.Bind("Naughtiness", "DoorPoints", 1,
                new ConfigDescription("Opening a door in front of him and not closing it within DoorSeconds. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));
            // Poll compares the age of each OpenDoor record against this value.
            DoorSeconds = Config.Bind("Naughtiness", "DoorSeconds", 3f,
                new ConfigDescription("How long a door you opened may stay open. (Host setting)",
                new AcceptableValueRange<float>(1f, 60f)));
            LockpickPoints = Config.Bind("Naughtiness", "LockpickPoints", 10,
                new ConfigDescription("Picking a locked door with a lockpicker while he sees you or is within hearing range of the door. (Host setting)",
                new AcceptableValueRange<int>(0, 100)));

            // Each patch names a static method of this class as the prefix or postfix. HitPrefix
            // takes hitID by ref so it can rewrite it before the original runs.
            PatchMethod(harmony, typeof(ButlerEnemyAI), nameof(ButlerEnemyAI.HitEnemy),
                prefix: nameof(HitPrefix), postfix: nameof(HitPostfix));
            PatchMethod(harmony, typeof(HoarderBugAI), nameof(HoarderBugAI.HitEnemy),
                prefix: nameof(BugHitPrefix));
            PatchMethod(harmony, typeof(HoarderBugAI), nameof(HoarderBugAI.DoAIInterval),
                prefix: nameof(BugAIPrefix));
            PatchMethod(harmony, typeof(GrabbableObject), nameof(GrabbableObject.GrabItemFromEnemy),
                postfix: nameof(EnemyGrabPostfix));
            PatchMethod(harmony, typeof(DoorLock), nameof(DoorLock.OpenOrCloseDoor),
                prefix: nameof(DoorPrefix));
            PatchMethod(harmony, typeof(LockPicker), nameof(LockPicker.PlaceOnDoor),
                prefix: nameof(PlacePickerPrefix));
            PatchMethod(harmony, typeof(LockPicker), nameof(LockPicker.FinishPickingLock),
                prefix: nameof(FinishPickPrefix));
            // DetectNoise is named by a string rather than nameof, so a rename in the game would
            // surface only through PatchMethod.
            PatchMethod(harmony, typeof(ButlerEnemyAI), "DetectNoise", prefix: nameof(NoisePrefix));
            PatchMethod(harmony, typeof(PlayerControllerB), nameof(PlayerControllerB.ConnectClientToPlayerObject),
                postfix: nameof(ConnectPostfix));
        }

        // ----- naughtiness -----

        static bool IsMarked(ButlerEnemyAI butler, PlayerControllerB p)
        {
            // Uses TryGetValue, so asking about a butler creates no state for it; a butler with no
            // state marks no one.
            if (butler == null || p == null) return false;
            return Butlers.TryGetValue(butler, out var s) && s.Marked.Contains((int)p.playerClientId);
        }

        static void AddNaughty(ButlerEnemyAI butler, PlayerControllerB p, int points,
            string reason, Line line)
        {
            // State is created on demand. A player who is already marked only gets a note, and
            // their score stays frozen.
            var s = Butlers.GetOrCreateValue(butler);
            int cid = (int)p.playerClientId;
            if (s.Marked.Contains(cid)) { Note(p.playerUsername + " (" + reason + ") - already marked."); return; }
            s.Score.TryGetValue(cid, out float cur);
            cur += points;
            s.Score[cid] = cur;
            Note(p.playerUsername + " +" + points + " (" + reason + ") -> " + cur.ToString("0") +
                "/" + NaughtyLimit.Value);
            // Example: limit 15, score 14, +1 gives 15, which marks the player. At 13, +1 gives
            // 14, which only plays the offence line.
            if (cur >= NaughtyLimit.Value) Mark(butler, s, p, "reached the limit");
            else Say(butler, line, false);
        }

        static void Mark(ButlerEnemyAI butler, ButlerState s, PlayerControllerB p, string why)
        {
            int cid = (int)p.playerClientId;
            // HashSet.Add returns false for a player already marked, so Mark is idempotent.
            if (!s.Marked.Add(cid)) return;
            s.Score.TryGetValue(cid, out float cur);
            // The score is raised to at least the limit: a player marked with 3 points under a
            // limit of 15 ends at 15, so the score agrees with the mark.
            s.Score[cid] = Mathf.Max(cur, NaughtyLimit.Value);
            Note(p.playerUsername + " is MARKED (" + why + ").");
            Say(butler, Line.Marked, true);
        }

        static bool CooledDown(ButlerState s, string key, float seconds)
        {
            // Both tests and arms the cooldown: it returns true only once the key's deadline has
            // passed, and then sets a new one. With 5 s, calls at t=10, 12 and 15 return true,
            // false and true.
            float now = Time.time;
            if (s.Cooldown.TryGetValue(key, out float until) && now < until) return false;
            s.Cooldown[key] = now + seconds;
            return true;
        }

        // Seen by him within the last moment.
        static bool Sees(ButlerState s, PlayerControllerB p)
        {
            // SeenAt is stamped per player id. A sighting counts for 0.35 s, a little longer than
            // the 0.2 s poll step, so consecutive polls can overlap.
            return s.SeenAt.TryGetValue((int)p.playerClientId, out float at) && Time.time - at < 0.35f;
        }

        // ----- host-side watching -----

        static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// Matches on actualClientId, the network id, not on playerClientId, the slot index used
        /// elsewhere in this file. Only controlled players are matched.
        /// </summary>
        static PlayerControllerB PlayerByClientId(ulong clientId)
        {
            var round = StartOfRound.Instance;
            if (round == null) return null;
            foreach (var p in round.allPlayerScripts)
                if (p != null && p.isPlayerControlled && p.actualClientId == clientId) return p;
            return null;
        }

        static void RefreshButlers()
        {
            // Rebuilt from scratch on each call, so dead or destroyed butlers drop out. The `b !=
            // null` test uses Unity's check for destroyed objects.
            AliveButlers.Clear();
            var round = RoundManager.Instance;
            if (round == null || round.SpawnedEnemies == null) return;
            foreach (var e in round.SpawnedEnemies)
                if (e is ButlerEnemyAI b && b != null && !b.isEnemyDead) AliveButlers.Add(b);
        }

        void Update()
        {
            // Runs every frame on every machine, before the host check, so clients also get their
            // handlers.
            EnsureHandlers();
            if (!IsHost || Time.time < nextPoll) return;
            nextPoll = Time.time + 0.2f;
            // dt is measured from the last poll that actually ran; Poll uses it to turn distance
            // into speed.
            float dt = Time.time - lastPollTime;
            lastPollTime = Time.time;
            // One try covers every pass, so an exception in an early pass skips the later ones for
            // that tick.
            try { Poll(dt); DoorsPoll(); BugsPoll(); AssistPoll(); MaintPoll(); HeatPoll(); ScanLootHomes(); }
            catch (Exception e) { Log.LogWarning("Butler watch failed: " + e.Message); }
        }

        // Loot taken while he sees it, and still not dropped after the grace.
        sealed class PendingLoot
        {
            public GrabbableObject Item;
            public PlayerControllerB Player;
            public float At;
            /// <summary>
            /// Every butler that saw the pickup; each of them later charges the player against its
            /// own score.
            /// </summary>
            public List<ButlerEnemyAI> Witnesses;
        }

        // Tools dropped where he sees them, and how they lie now.
        sealed class PendingDrop
        {
            public GrabbableObject Item;
            public PlayerControllerB Player;
            public float At;
            public List<ButlerEnemyAI> Witnesses;
            /// <summary>
            /// Where the tool lay when the drop was noticed; NoLongerLying compares its current
            /// position against this.
            /// </summary>
            public Vector3 Pos;
        }

        // Doors we pushed or pulled open ourselves, by what saw us do it.
        sealed class OpenDoor
        {
            public DoorLock Door;
            public PlayerControllerB Player;
            public float At;
            /// <summary>
            /// Butlers that saw the door opened; each one charges the player if the door stays
            /// open.
            /// </summary>
            public List<ButlerEnemyAI> Witnesses;
        }

        static void Poll(float dt)
        {
            var round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return;
            // The butler list is rebuilt before any pass, so witnesses are drawn only from living
            // butlers.
            RefreshButlers();
            foreach (var p in round.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                int pcid = (int)p.playerClientId;
                if (!LastSlots.TryGetValue(pcid, out var last))
                { last = new List<GrabbableObject>(); LastSlots[pcid] = last; }
                // A snapshot of the non-null inventory slots for this tick; it is compared with
                // last, the snapshot from the previous tick.
                var now = new List<GrabbableObject>();
                if (p.ItemSlots != null) foreach (var it in p.ItemSlots) if (it != null) now.Add(it);

                foreach (var it in now)
                {
                    if (last.Contains(it)) continue;
                    // Touched records every item any player has picked up, so only the first-ever
                    // pickup of an object can count as taking loot. Picking the same object up
                    // again later is ignored.
                    bool first = !Touched.TryGetValue(it, out _);
                    if (first) Touched.Add(it, null);
                    if (first && IsSpawnedLoot(it) && p.isInsideFactory)
                    {
                        // Take-loot-while-watched.
                        var witnesses = new List<ButlerEnemyAI>();
                        foreach (var b in AliveButlers)
                        {
                            // Butlers in behaviour state 2 are never counted as witnesses.
                            if (b.currentBehaviourStateIndex == 2) continue;
                            var bs = Butlers.GetOrCreateValue(b);
                            if (Sees(bs, p)) witnesses.Add(b);
                        }
                        if (witnesses.Count > 0)
                        {
                            PendingLoots.Add(new PendingLoot { Item = it, Player = p, At = Time.time, Witnesses = witnesses });
                            // Unmarked players hear the loot line; marked players are still
                            // tracked but hear nothing here.
                            foreach (var b in witnesses) if (!IsMarked(b, p)) Say(b, Line.Loot, true);
                            Note(p.playerUsername + " took " + ItemName(it) + " - " + LootGraceSeconds.Value.ToString("0") + " s to put it back.");
                        }
                    }
                }

                // A tool out of the pocket and onto the floor under his nose.
                foreach (var it in last)
                {
                    // Items that left the inventory but are now held by someone, carried by an
                    // enemy, or are spawned loot are skipped.
                    if (it == null || now.Contains(it) || it.isHeld || it.isHeldByEnemy || IsSpawnedLoot(it)) continue;
                    // Any scrap is skipped here, including scrap kept from earlier rounds that
                    // IsSpawnedLoot does not cover, so only tools count as litter.
                    if (it.itemProperties != null && it.itemProperties.isScrap) continue;
                    if (it.isInShipRoom || !p.isInsideFactory) continue;
                    var witnesses = new List<ButlerEnemyAI>();
                    foreach (var b in AliveButlers)
                    {
                        if (b.currentBehaviourStateIndex == 2) continue;
                        var bs = Butlers.GetOrCreateValue(b);
                        if (Sees(bs, p)) witnesses.Add(b);
                    }
                    if (witnesses.Count > 0)
                    {
                        Drops.Add(new PendingDrop { Item = it, Player = p, At = Time.time,
                            Witnesses = witnesses, Pos = it.transform.position });
                        Note(p.playerUsername + " dropped " + ItemName(it) + " - it had better not stay there.");
                    }
                }

                // The list is refilled in place, so the object stored in LastSlots stays the same.
                last.Clear(); last.AddRange(now);

                // Sprinting past: fast flat movement close to him while he sees us.
                var pos = p.transform.position;
                // Needs a previous position and at least 0.05 s since the last poll, so a tiny
                // interval cannot produce a huge speed.
                if (LastPos.TryGetValue(pcid, out var prev) && dt > 0.05f && p.isInsideFactory)
                {
                    // Horizontal metres per second. Example: 1.2 m in 0.2 s gives 6 m/s, which is
                    // then compared with SprintSpeed.
                    float speed = FlatDistance(pos, prev) / dt;
                    // Steps faster than 20 m/s, or that change height by a metre or more, are
                    // filtered out.
                    if (speed > SprintSpeed && speed < 20f && Mathf.Abs(pos.y - prev.y) < 1f)
                    {
                        foreach (var b in AliveButlers)
                        {
                            if (b.currentBehaviourStateIndex == 2) continue;
                            if (FlatDistance(b.transform.position, pos) > SprintRange) continue;
                            var bs = Butlers.GetOrCreateValue(b);
                            // The cooldown key combines the action with the player id and is
                            // stored per butler, so each butler throttles each player on its own.
                            if (Sees(bs, p) && CooledDown(bs, "sprint" + pcid, SprintCooldown))
                                AddNaughty(b, p, SprintPoints.Value, "sprinting past him", Line.Sprint);
                        }
                    }
                }
                // Stored even outside the factory, so the first step after entering is measured
                // against a real previous position.
                LastPos[pcid] = pos;
            }

            // Doors opened in front of him and left open.
            for (int i = Doors.Count - 1; i >= 0; i--)
            {
                var d = Doors[i];
                // A record is dropped without points once the door is closed again (read by
                // reflection) or its door or player is gone. Looping backwards keeps RemoveAt from
                // skipping entries.
                if (d.Door == null || d.Player == null || !Get<bool>(DoorOpenedField, d.Door)) { Doors.RemoveAt(i); continue; }
                if (Time.time - d.At < DoorSeconds.Value) continue;
                Doors.RemoveAt(i);
                // Each living witness adds DoorPoints to its own score, so two witnesses mean two
                // separate awards.
                foreach (var b in d.Witnesses) if (b != null && !b.isEnemyDead) AddNaughty(b, d.Player, DoorPoints.Value, "left a door open", Line.Door);
            }

            // Loot that outlived the grace period.
            for (int i = PendingLoots.Count - 1; i >= 0; i--)
            {
                var pl = PendingLoots[i];
                if (pl.Item == null || pl.Player == null || pl.Player.isPlayerDead)
                { PendingLoots.RemoveAt(i); continue; }
                // "Held" means still in one of the player's slots. Putting the item down before
                // the grace ends clears the record with no points.
                bool held = pl.Player.ItemSlots != null && Array.IndexOf(pl.Player.ItemSlots, pl.Item) >= 0;
                if (!held)
                { PendingLoots.RemoveAt(i); Note(pl.Player.playerUsername + " put the " + ItemName(pl.Item) + " down - no harm done."); continue; }
                if (Time.time - pl.At < LootGraceSeconds.Value) continue;
                PendingLoots.RemoveAt(i);
                foreach (var b in pl.Witnesses)
                    if (b != null && !b.isEnemyDead) AddNaughty(b, pl.Player, LootPoints.Value,
                        "kept " + ItemName(pl.Item), Line.LootKept);
            }

            // Tools left lying that then got picked back up are forgiven; ones
            // that stayed for LitterSeconds are counted.
            for (int i = Drops.Count - 1; i >= 0; i--)
            {
                var d = Drops[i];
                // The drop is forgiven if the tool is picked up, taken by an enemy, moved into the
                // ship room, or NoLongerLying says it has moved or gone.
                if (d.Item == null || d.Item.isHeld || d.Item.isHeldByEnemy || d.Item.isInShipRoom
                    || d.Player == null || NoLongerLying(d)) { Drops.RemoveAt(i); continue; }
                // Only drops that lie untouched for LitterSeconds get this far.
                if (Time.time - d.At < LitterSeconds.Value) continue;
                Drops.RemoveAt(i);
                foreach (var b in d.Witnesses) if (b != null && !b.isEnemyDead)
                        AddNaughty(b, d.Player, LitterPoints.Value,
                            "left " + ItemName(d.Item) + " on the floor", Line.Litter);
            }
        }

        // Rescooped, carried off, or hidden again on their own - no penalty.
        static bool NoLongerLying(PendingDrop d)
        {
            var it = d.Item;
            // A deactivated item, or one attached to a parent object, is no longer lying on the
            // floor.
            if (!it.gameObject.activeInHierarchy || it.parentObject != null) return true;
            // An item whose main renderer is switched off counts as hidden.
            if (it.mainObjectRenderer != null && !it.mainObjectRenderer.enabled) return true;
            // After 1.5 seconds, an item lying more than 2.5 m from where it was
            // dropped counts as carried off.
            return Time.time - d.At > 1.5f && Vector3.Distance(it.transform.position, d.Pos) > 2.5f;
        }

        static bool IsSpawnedLoot(GrabbableObject it)
        {
            // Spawned loot means scrap that has not carried over from earlier rounds, is not in
            // the ship room, and is not a ragdoll body.
            return it != null && it.itemProperties != null && it.itemProperties.isScrap &&
                !it.scrapPersistedThroughRounds && !it.isInShipRoom && !(it is RagdollGrabbableObject);
        }

        static string ItemName(GrabbableObject it)
        {
            // Falls back to "something" so log lines never get a null name.
            if (it == null || it.itemProperties == null) return "something";
            return it.itemProperties.itemName;
        }

        // ----- noise, bumps and doors, reported by the player they happen to -----

        internal static void NoisePrefix(ButlerEnemyAI __instance, Vector3 noisePosition,
            float noiseLoudness, int noiseID)
        {
            // Runs on every machine before the butler's own DetectNoise. Only a local player
            // within 2.5 m of the source reports a noise, which pins it on the player who made it.
            // The host scores it directly; a client sends at most one report per second.
            try
            {
                if (__instance == null || __instance.isEnemyDead || __instance.currentBehaviourStateIndex == 2) return;
                // Noise IDs 6, 7 and 941 never count.
                if (noiseID == 6 || noiseID == 7 || noiseID == 941) return;
                // ID 75 is measured against VoiceLoudness and every other ID against ItemLoudness,
                // so the two kinds have separate loudness floors.
                if (noiseLoudness < (noiseID == 75 ? VoiceLoudness : ItemLoudness)) return;
                if (Vector3.Distance(noisePosition, __instance.transform.position) > HearingRange.Value) return;
                var local = LocalPlayer;
                if (local == null || !Valid(local) ||
                    Vector3.Distance(local.transform.position, noisePosition) > 2.5f) return;
                if (IsHost) HandleNoise(__instance, local, noiseID);
                else if (Time.time >= nextClientNoise)
                {
                    nextClientNoise = Time.time + 1f;
                    SendToHost(NoiseMsg, __instance, noiseID);
                }
            }
            catch (Exception e) { Log.LogWarning("Butler noise check failed: " + e.Message); }
        }

        static void HandleNoise(ButlerEnemyAI butler, PlayerControllerB p, int noiseID)
        {
            // The cooldown is checked before the warning, so even a first noise inside the
            // cooldown window is ignored.
            var s = Butlers.GetOrCreateValue(butler);
            int cid = (int)p.playerClientId;
            if (!CooledDown(s, "noise" + cid, NoiseCooldown)) return;
            string what = noiseID == 75 ? "shouting" : "loud noise (" + noiseID + ")";
            // The first noise a player makes near a given butler is only a warning. For example, a
            // first horn blast gives a warning, and a second one after NoiseCooldown adds
            // NoisePoints.
            if (s.NoiseWarned.Add(cid))
            {
                Note(p.playerUsername + " warned for " + what + ".");
                Say(butler, Line.NoiseWarning, false);
                return;
            }
            AddNaughty(butler, p, NoisePoints.Value, what, Line.Noise);
        }

        internal static void ReportBump(ButlerEnemyAI butler, Collider other)
        {
            try
            {
                // Only a collision with the local player's own object is reported, so each bump is
                // reported once, by the player who bumped.
                var p = other != null ? other.GetComponent<PlayerControllerB>() : null;
                if (p == null || p != LocalPlayer || !Valid(p)) return;
                if (IsHost) HandleBump(butler, p);
                else if (Time.time >= nextClientBump)
                {
                    nextClientBump = Time.time + 1f;
                    SendToHost(BumpMsg, butler, 0);
                }
            }
            catch { }
        }

        static void HandleBump(ButlerEnemyAI butler, PlayerControllerB p)
        {
            // The cooldown is keyed by player per butler, so bumping two different butlers can
            // score twice.
            if (CooledDown(Butlers.GetOrCreateValue(butler), "bump" + (int)p.playerClientId, BumpCooldown))
                AddNaughty(butler, p, BumpPoints.Value, "bumped into him", Line.Bump);
        }

        internal static void HitPrefix(ref int hitID)
        {
            // Through ref, hit ID 5 reaches the original HitEnemy as -1.
            if (hitID == 5) hitID = -1;
        }

        internal static void DoorPrefix(DoorLock __instance, PlayerControllerB playerWhoTriggered)
        {
            // As a prefix, this sees the door before it toggles. A door that is already open is
            // being closed, so only openings by the local player are recorded.
            try
            {
                if (__instance == null || playerWhoTriggered == null || playerWhoTriggered != LocalPlayer) return;
                if (Get<bool>(DoorOpenedField, __instance)) return;
                if (IsHost) HandleDoorOpen(__instance, playerWhoTriggered);
                else
                {
                    var nm = NetworkManager.Singleton;
                    if (nm == null || nm.CustomMessagingManager == null) return;
                    using var w = new FastBufferWriter(16, Allocator.Temp);
                    ulong door = __instance.NetworkObjectId;
                    // The message is the door id followed by an int that is always zero here.
                    int unused = 0;
                    w.WriteValueSafe(door); w.WriteValueSafe(unused);
                    // Sent reliably to the server's client id, where the host matches it to a
                    // player and calls HandleDoorOpen.
                    nm.CustomMessagingManager.SendNamedMessage(DoorMsg, NetworkManager.ServerClientId, w,
                        NetworkDelivery.Reliable);
                }
            }
            catch { }
        }

        static void HandleDoorOpen(DoorLock door, PlayerControllerB p)
        {
            // The butler list is refreshed here because this can run between polls, when the list
            // may be out of date.
            RefreshButlers();
            var witnesses = new List<ButlerEnemyAI>();
            foreach (var b in AliveButlers)
            {
                if (b.currentBehaviourStateIndex == 2) continue;
                if (Sees(Butlers.GetOrCreateValue(b), p)) witnesses.Add(b);
            }
            if (witnesses.Count == 0) return;
            // A new opening replaces any earlier record for the same door, which restarts its
            // timer and uses the new witnesses.
            Doors.RemoveAll(d => d.Door == door);
            Doors.Add(new OpenDoor { Door = door, Player = p, At = Time.time, Witnesses = witnesses });
            Note(p.playerUsername + " opened a door - it had better be closed again.");
        }
    }
}
