/*
 * Extends the plugin with group behaviour for Butler enemies and with their spoken lines.
 * AssistPoll and MaintPoll run on Time.time deadlines: the first hands each Butler that started an
 * attack in state 2 to JoinAttack, which pulls nearby free Butlers onto the same victim, and the
 * second scores players seen beyond the shared maintenance door. Per-Butler data lives in
 * ButlerState objects from Butlers.GetOrCreateValue, which every method here reads or writes.
 * Remarks go through SayText, which shows them locally and, on the server, forwards them as a
 * named message to OnSayText on each client. Voice clips are read from WAV files by LoadVoices and
 * played through one AudioSource per Butler, created on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ProperButler;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Recruits every other Butler in AliveButlers that is alive, not already in state 2, not
    /// stunned, has AfterKill at 0, is past its JoinTried cooldown and is not stalking a different
    /// player. It must also be within 3 m of the victim's height and within range of the victim or
    /// of the leader.
    /// </summary>
    private static void JoinAttack(ButlerEnemyAI leader, PlayerControllerB victim)
    {
        foreach (var b in AliveButlers)
        {
            if (b == null || b == leader || b.isEnemyDead || b.currentBehaviourStateIndex == 2 || b.stunNormalizedTimer > 0f) continue;
            var s = Butlers.GetOrCreateValue(b);
            if (s.AfterKill != 0) continue;
            if (s.Stalking && s.StalkTarget != victim) continue; // stalking someone else: let it be
            if (JoinTried.TryGetValue(b, out var tried) && Time.time < tried) continue;
            var bp = b.transform.position;
            var vp = victim.transform.position;
            if (Mathf.Abs(bp.y - vp.y) > 3f) continue; // different floor
            // A stalker may join from further away.
            float joinRange = s.Stalking ? 22.5f : JoinAttackRange;
            // Either distance is enough: a stalker 20 m from the victim joins even with the leader
            // 30 m away, because 20 is within 22.5.
            if (Vector3.Distance(bp, vp) > joinRange && Vector3.Distance(bp, leader.transform.position) > joinRange) continue; // too far away to arrive in time
            // end any chat he is in first
            if (s.ChatWith != null) EndChat(b, s, s.ChatWith, Butlers.GetOrCreateValue(s.ChatWith), false);
            int id = (int)victim.playerClientId;
            // The victim is marked for the joiner whatever its own score. The leader's score then
            // carries over as the larger of the two: leader 8 and joiner 5 gives 8, while a joiner
            // already at 10 keeps 10.
            s.Marked.Add(id);
            // carry the leader's points over
            if (StateOf(leader).Score.TryGetValue(id, out var sc))
                s.Score[id] = Mathf.Max(sc, s.Score.TryGetValue(id, out var cur) ? cur : 0f);
            s.MurderReady = true;
            s.StalkTarget = victim; // BlockMurder lets him kill only his own stalk target
            s.AssistKill = true; // joined, not started
            try
            {
                b.targetPlayer = victim;
                // Both are reflected method handles. If either is null its call is skipped and the
                // cooldown and note below still run. The ButlerState flags above are set before
                // this try, so they stay set even if an invoke throws.
                SwitchStateLocal?.Invoke(b, new object[] { 2 }); // attack state
                OwnershipRpc?.Invoke(b, new object[] { 2, victim.actualClientId, -1f });
                // Only a completed switch sets the 3-second cooldown. A failed one leaves him
                // eligible on the next assist poll.
                JoinTried[b] = Time.time + 3f;
                Note("Another Butler joins the attack on " + victim.playerUsername + " (" + Vector3.Distance(bp, vp).ToString("0") + " m away).");
            }
            catch (Exception e) { Log.LogWarning("Joining the attack failed: " + e.Message); }
        }
    }

    // Shorthand for a Butler's state.
    private static ButlerState StateOf(ButlerEnemyAI b) => Butlers.GetOrCreateValue(b);

    // Restores his saved obstacle avoidance unless he is giving way.
    private static void RestoreAvoidance(ButlerEnemyAI b, ButlerState s)
    {
        // ChatSettled is cleared even when nothing is restored. While Yielding, DoorwayManners
        // owns the agent settings and restores them itself when yielding ends.
        if (s == null) return;
        s.ChatSettled = false;
        if (b == null || b.agent == null || !s.AvoidSaved || s.Yielding) return;
        b.agent.obstacleAvoidanceType = s.SavedAvoid;
        b.agent.avoidancePriority = s.SavedPriority;
    }

    // Two Butlers attacking the same player within 4 m of each other: the one
    // further from the target gives way, with obstacle avoidance switched off
    // and the lowest priority, so the nearer one slips straight past.
    private static void DoorwayManners(ButlerEnemyAI butler, ButlerState s)
    {
        var agent = butler.agent;
        if (agent == null) return;
        bool giveWay = false;
        var target = butler.targetPlayer;
        if (butler.currentBehaviourStateIndex == 2 && !butler.isEnemyDead && target != null && !target.isPlayerDead)
        {
            float mine = Vector3.Distance(butler.transform.position, target.transform.position);
            // Only the host's polls keep the list; a client's peer, which drives the attackers of
            // its own player, fills it here.
            if (!IsHost) RefreshButlers();
            foreach (var other in AliveButlers)
            {
                if (other == null || other == butler || other.isEnemyDead || other.currentBehaviourStateIndex != 2 || other.targetPlayer != target) continue;
                if (Vector3.Distance(other.transform.position, butler.transform.position) > 4f) continue;
                float theirs = Vector3.Distance(other.transform.position, target.transform.position);
                // Distances within 0.05 m count as a tie, broken by the lower instance ID, so
                // exactly one of two tied Butlers yields. Example: mine 5.00 and theirs 4.97 is a
                // tie, while theirs 4.90 makes this one give way.
                if (theirs < mine - 0.05f || (Mathf.Abs(theirs - mine) <= 0.05f && other.GetInstanceID() < butler.GetInstanceID()))
                {
                    giveWay = true;
                    break;
                }
            }
        }
        // Settings change only on a switch between yielding and not. AvoidSaved is never cleared
        // here, so the values captured before the first yield are the ones restored on every later
        // switch back.
        if (giveWay == s.Yielding) return;
        s.Yielding = giveWay;
        if (!s.AvoidSaved)
        {
            s.SavedAvoid = agent.obstacleAvoidanceType;
            s.SavedPriority = agent.avoidancePriority;
            s.AvoidSaved = true;
        }
        if (giveWay)
        {
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            // Unity's NavMeshAgent priority runs from 0 to 99, and agents with a lower number take
            // precedence, so 99 makes every other agent win.
            agent.avoidancePriority = 99;
            return;
        }
        agent.obstacleAvoidanceType = s.SavedAvoid;
        agent.avoidancePriority = s.SavedPriority;
    }

    // Players past the shared maintenance door, seen by a Butler, earn
    // points; every 0.25 s.
    private static void MaintPoll()
    {
        // Skipped entirely until a shared maintenance door has been set.
        if (Time.time < NextMaintPoll || SharedMaintDoor == null) return;
        NextMaintPoll = Time.time + 0.25f;
        var round = StartOfRound.Instance;
        if (round == null) return;
        var g = GetGeo(SharedMaintDoor);
        if (!g.Ready) return;
        var ms = SharedMaintSide;
        foreach (var p in round.allPlayerScripts)
        {
            if (!Valid(p)) continue;
            int id = (int)p.playerClientId;
            if (MaintCaughtUntil.TryGetValue(id, out var until) && Time.time < until) continue;
            var pos = p.transform.position;
            // A player counts only when the product of his Side value and SharedMaintSide is at
            // least 0.4. An opposite sign, or a value too close to the door plane, skips him.
            if (Side(g, pos) * ms < 0.4f) continue;
            // Also limited to 2.5 m above or below the door centre and 10 m from it horizontally.
            if (Mathf.Abs(pos.y - g.Center.y) > 2.5f || FlatDistance(pos, g.Center) > 10f) continue;
            ButlerEnemyAI best = null;
            foreach (var b in AliveButlers)
            {
                // The witness is the first Butler in list order that is not attacking and Sees the
                // player. Later Butlers are not tried.
                if (b == null || b.isEnemyDead || b.currentBehaviourStateIndex == 2) continue;
                if (!Sees(Butlers.GetOrCreateValue(b), p)) continue;
                best = b;
                break;
            }
            if (best == null) continue;
            // The player's position is snapped to the NavMesh within 2 m. SameSpace must then put
            // that point in the same space as the maintenance side along MaintPath, or he is not
            // caught.
            if (!NavMesh.SamplePosition(pos, out var hit, 2f, NavMesh.AllAreas)) continue;
            if (!SameSpace(g, ms, hit.position, MaintPath)) continue;
            // Set before the mark check, so a player draws at most one remark and one score per
            // 20 seconds.
            MaintCaughtUntil[id] = Time.time + 20f;
            var bs = Butlers.GetOrCreateValue(best);
            // a different line once a body lies there or after a kill
            bool knowsTheBody = BodyRooms.Contains(SharedMaintDoor) || bs.AfterKill != 0;
            // The remark plays before the mark check, so an already marked player still hears it
            // every 20 seconds.
            Say(best, knowsTheBody ? Line.WarnedMaintYoureAlsoObserved : Line.WarnedMaint, true);
            if (bs.Marked.Contains(id)) { Note(p.playerUsername + " is in the maintenance room - already marked."); continue; }
            // A missing entry reads as 0. With 4 points per catch and a limit of 10, catches 20 s
            // apart give 4, 8 and 12, and the third one marks him.
            bs.Score.TryGetValue(id, out var score);
            score += MaintenancePoints.Value;
            bs.Score[id] = score;
            Note(p.playerUsername + " +" + MaintenancePoints.Value + " (in the maintenance room) -> " + score.ToString("0") + "/" + NaughtyLimit.Value);
            if (score >= NaughtyLimit.Value) { bs.Marked.Add(id); bs.Score[id] = Mathf.Max(score, NaughtyLimit.Value); Note(p.playerUsername + " is MARKED (saw the maintenance room)."); }
        }
    }

    // Lets other Butlers join any attack in progress; every 0.5 s.
    private static void AssistPoll()
    {
        if (Time.time < NextAssistPoll) return;
        NextAssistPoll = Time.time + 0.5f;
        foreach (var b in AliveButlers)
        {
            if (b == null || b.isEnemyDead || b.currentBehaviourStateIndex != 2) continue;
            // Butlers that joined as assists are skipped, so only the Butler that started the
            // attack recruits and joiners never recruit in turn.
            if (Butlers.GetOrCreateValue(b).AssistKill || !Valid(b.targetPlayer)) continue;
            JoinAttack(b, b.targetPlayer);
        }
    }

    // A kill wipes the victim from every Butler's slate, unless
    // KeepScoreAfterKill is set for testing.
    private static void WipeSlate(PlayerControllerB v)
    {
        if (KeepScoreAfterKill.Value) { Note("(testing) " + v.playerUsername + " keeps their points and mark."); return; }
        int id = (int)v.playerClientId;
        // Only Butlers currently in AliveButlers have their entries removed.
        foreach (var b in AliveButlers)
        {
            if (b == null) continue;
            var s = Butlers.GetOrCreateValue(b);
            s.Marked.Remove(id);
            s.Score.Remove(id);
            s.NoiseWarned.Remove(id);
        }
    }

    // Shows the text locally and, on the host, sends it to every other client.
    private static void SayText(ButlerEnemyAI butler, string text)
    {
        ShowText(butler, text); // the host's own chat too
        var mgr = NetworkManager.Singleton;
        // Clients stop after showing the line locally. Only the server forwards it, and never to
        // itself.
        if (mgr == null || !mgr.IsServer || mgr.CustomMessagingManager == null) return;
        foreach (ulong id in mgr.ConnectedClientsIds)
        {
            if (id == mgr.LocalClientId) continue;
            // One temporary writer per recipient, disposed at the end of each loop pass. The
            // network object id is written first and the string second, the same order OnSayText
            // reads them.
            using var w = new FastBufferWriter(512, Allocator.Temp, -1);
            ulong nid = butler.NetworkObjectId;
            w.WriteValueSafe(in nid);
            w.WriteValueSafe(text);
            mgr.CustomMessagingManager.SendNamedMessage(SayTextMsg, id, w, NetworkDelivery.Reliable);
        }
    }

    private static void OnSayText(ulong sender, FastBufferReader reader)
    {
        // Messages from any sender but the server are dropped. ButlerById may give null, which
        // ShowText turns into no output.
        if (sender != NetworkManager.ServerClientId) return; // host's Butlers only
        reader.ReadValueSafe(out ulong nid);
        reader.ReadValueSafe(out string text);
        ShowText(ButlerById(nid), text);
    }

    // Puts the line in the local chat when the local player is alive and
    // within range of the Butler.
    private static void ShowText(ButlerEnemyAI butler, string text)
    {
        try
        {
            // Every check fails quietly, and the catch swallows any error from the reflected chat
            // call, so a remark can never break the caller.
            if (!ShowRemarks.Value) return;
            var local = LocalPlayer;
            if (local == null || local.isPlayerDead || butler == null) return;
            if (Vector3.Distance(local.transform.position, butler.transform.position) > RemarkRange) return;
            if (HUDManager.Instance != null && ChatMethod != null) ChatMethod.Invoke(HUDManager.Instance, new object[] { text, "Butler", -1, false });
        }
        catch { /* cosmetic */ }
    }

    // ------------------------- voice (WAV assets) ----------------------
    // Voice lines are 16-bit PCM WAV files anywhere in the mod folder, matched
    // to a line by the longest prefix of their name; they load in name order.
    // Volume 0 = silent.
    private void BindVoiceConfig()
    {
        // Both values are clamped by their ranges: volume from 0 to 1, range from 5 to 60 metres.
        VoiceVolume = Config.Bind("Voice", "Volume", 1f, new ConfigDescription("Volume of the Butler's voice lines (0 = silent). (Your own setting)",
            new AcceptableValueRange<float>(0f, 1f)));
        VoiceRange = Config.Bind("Voice", "Range", RemarkRange, new ConfigDescription("How far away (metres) you can hear him. (Your own setting)",
            new AcceptableValueRange<float>(5f, 60f)));
    }

    private void LoadVoices()
    {
        // Each line slot gets an empty list before anything can fail, so VoiceCount sees zero
        // clips instead of null even when loading aborts.
        for (int i = 0; i < VoiceClips.Length; i++) VoiceClips[i] = new List<AudioClip>();
        try
        {
            string dir = System.IO.Path.GetDirectoryName(Info.Location) ?? "";
            if (!System.IO.Directory.Exists(dir)) { Log.LogWarning("Mod folder not found - the Butler stays silent."); return; }
            LoadWhispers(dir);
            // Subfolders are searched too. Sorting ignores case, so a line's variant numbers
            // follow its file names in that order.
            var files = System.IO.Directory.GetFiles(dir, "*.wav", System.IO.SearchOption.AllDirectories);
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
            int loaded = 0;
            foreach (var f in files)
            {
                string lower = System.IO.Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                // Names starting with whisper are left to LoadWhispers.
                if (lower.StartsWith("whisper")) continue;
                int bestPrefix = -1, bestLen = 0;
                // Names are compared in lower case, so only lower-case prefixes can match. The
                // longest match wins: with both ab and abc as prefixes, abcd.wav goes to abc.
                for (int i = 0; i < VoicePrefix.Length; i++)
                {
                    if (lower.StartsWith(VoicePrefix[i]) && VoicePrefix[i].Length > bestLen) { bestPrefix = i; bestLen = VoicePrefix[i].Length; }
                }
                if (bestPrefix < 0) { Log.LogWarning("Voice file " + System.IO.Path.GetFileName(f) + " matches no event - skipped."); continue; }
                var clip = LoadWav(f);
                if (clip == null) continue;
                VoiceClips[bestPrefix].Add(clip);
                loaded++;
            }
            for (int i = 0; i < VoicePrefix.Length; i++)
                if (VoiceClips[i].Count == 0) Log.LogWarning("No voice line for " + VoicePrefix[i] + ".");
            Log.LogInfo("Loaded " + loaded + " voice line(s).");
        }
        catch (Exception e) { Log.LogWarning("Loading the voice lines failed: " + e.Message); }
    }


    private static AudioClip LoadWav(string path)
    {
        try
        {
            var data = System.IO.File.ReadAllBytes(path);
            // 44 bytes is the size of the smallest RIFF WAVE header with a fmt and a data chunk.
            if (data.Length < 44 || !(data[0] == 'R' && data[1] == 'I' && data[2] == 'F' && data[3] == 'F'))
                throw new Exception("not a WAV file");
            // Chunks start at byte 12, after the RIFF id, the RIFF size and the WAVE tag.
            int channels = 0, rate = 0, bits = 0, format = 0, p = 12;
            while (p + 8 <= data.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(data, p, 4);
                int size = BitConverter.ToInt32(data, p + 4);
                int at = p + 8;
                if (id == "fmt ")
                {
                    format = BitConverter.ToInt16(data, at);
                    channels = BitConverter.ToInt16(data, at + 2);
                    rate = BitConverter.ToInt32(data, at + 4);
                    bits = BitConverter.ToInt16(data, at + 14);
                }
                else if (id == "data")
                {
                    // Format 1 is uncompressed PCM, and the data chunk must come after fmt, or
                    // format still reads 0 and the file is rejected.
                    if (format != 1 || bits != 16 || channels < 1) throw new Exception("needs 16-bit PCM");
                    // A data size larger than the bytes left in the file is cut to what is
                    // actually present.
                    size = Math.Min(size, data.Length - at);
                    int samples = size / 2;
                    var floats = new float[samples];
                    // Dividing by 32768 maps the signed 16-bit range onto -1 to just under 1.
                    for (int i = 0; i < samples; i++) floats[i] = BitConverter.ToInt16(data, at + i * 2) / 32768f;
                    // Samples are interleaved, so the clip length is the sample count over the
                    // channel count: 1000 data bytes in stereo give 500 samples and 250 frames.
                    var clip = AudioClip.Create(System.IO.Path.GetFileNameWithoutExtension(path), samples / channels, channels, rate, false);
                    clip.SetData(floats, 0);
                    return clip;
                }
                // RIFF chunks are padded to even length, so a 7-byte chunk is followed by one pad
                // byte and the next header starts 8 bytes on.
                p = at + size + (size & 1);
            }
            throw new Exception("no audio data");
        }
        catch (Exception e) { Log.LogWarning("Voice file " + System.IO.Path.GetFileName(path) + ": " + e.Message); return null; }
    }


    private static int VoiceCount(int line)
    {
        if (line < 0 || line >= VoiceClips.Length || VoiceClips[line] == null) return 0;
        return VoiceClips[line].Count;
    }

    private static float VoiceLength(int line, int version)
    {
        int n = VoiceCount(line);
        // A line with no clip, or a null clip, is timed as 2 seconds.
        if (n == 0) return 2f; // no clip: default length
        // The version is wrapped into the clip count, so version 5 with 3 clips picks clip 2.
        var c = VoiceClips[line][Mathf.Abs(version) % n];
        return c != null ? c.length : 2f;
    }

    // fresh variant per use, never the same one twice running (one-variant
    // lines: that variant every time)
    private static int PickVersion(ButlerState s, int line)
    {
        int n = VariantCount(line);
        if (n <= 1) return 0;
        s.LastVersion.TryGetValue(line, out var last);
        // Random.Range with ints excludes the upper bound, so v is drawn from 0 to n-2 and bumped
        // past the last pick. With n=3 and last=1, a draw of 0 stays 0 and a draw of 1 becomes 2.
        // Before any pick is stored, last reads 0.
        int v = UnityEngine.Random.Range(0, n - 1);
        if (v >= last) v++;
        s.LastVersion[line] = v;
        return v;
    }

    private static void PlayVoice(ButlerEnemyAI butler, int line, int version)
    {
        try
        {
            if (butler == null || butler.isEnemyDead || VoiceVolume.Value <= 0f) return;
            int n = VoiceCount(line);
            if (n == 0) return;
            var clip = VoiceClips[line][Mathf.Abs(version) % n];
            if (clip == null) return;
            var s = Butlers.GetOrCreateValue(butler);
            // The source is made once per Butler as a child 2 m above him, fully 3D with linear
            // rolloff, and uses the same mixer group as his creature voice when there is one.
            if (s.Voice == null)
            {
                var go = new GameObject("ProperButlerVoice");
                go.transform.SetParent(butler.transform, false);
                go.transform.localPosition = new Vector3(0f, 2f, 0f);
                var src = go.AddComponent<AudioSource>();
                src.playOnAwake = false;
                src.spatialBlend = 1f;
                src.rolloffMode = AudioRolloffMode.Linear;
                src.dopplerLevel = 0f;
                src.spread = 30f;
                if (butler.creatureVoice != null) src.outputAudioMixerGroup = butler.creatureVoice.outputAudioMixerGroup;
                s.Voice = src;
            }
            // Distance and volume are set again on every play, so changed config values apply to
            // the next line.
            s.Voice.minDistance = 3f;
            s.Voice.maxDistance = VoiceRange.Value;
            s.Voice.volume = Mathf.Clamp01(VoiceVolume.Value);
            s.Voice.pitch = 1f;
            // Stopping first cuts off any line still playing, so one Butler never speaks two lines
            // at once.
            s.Voice.Stop();
            s.Voice.clip = clip;
            s.Voice.Play();
        }
        catch (Exception e) { Log.LogWarning("Playing a voice line failed: " + e.Message); }
    }
}
