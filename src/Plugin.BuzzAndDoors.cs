/*
 * Drives the Butler's sounds and its door handling. Express picks a sound for each line by voice
 * mode: a recorded voice, a whisper plus a buzz spike, or nothing. BuzzUpdate then shapes the
 * spike's volume over time and glides a looping mood hum whose loudness, range and pitch follow a
 * heat value kept per butler in LocalHeat. HeatPoll derives that heat per player and sends it in
 * named messages; OnHeat, OnSwat and OnHealth take only messages from the server and read the
 * fields in the order the senders write them. The door helpers measure a door's side and distance
 * and open, close or unlock both leaves of a double door through Twin.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;

namespace ProperButler
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sends the butler's network id, the kind and the bug's network id to each connected
        /// client except this machine, as one reliable message per client. The 32-byte buffer holds
        /// the 20 bytes written (8 + 4 + 8), and OnSwat reads them back in that order.
        /// </summary>
        static void SendSwat(ButlerEnemyAI butler, int kind, HoarderBugAI bug)
        {
            var nm = NetworkManager.Singleton;
            // Without a network manager or a messaging manager nothing is sent, and this machine
            // plays no sound here either.
            if (nm == null || nm.CustomMessagingManager == null) { return; }
            foreach (var client in nm.ConnectedClientsIds)
            {
                if (client == nm.LocalClientId) { continue; }
                using (var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                {
                    ulong butlerId = butler.NetworkObjectId;
                    w.WriteValueSafe(in butlerId);
                    w.WriteValueSafe(in kind);
                    // 0 stands for no bug, and OnSwat reads 0 back as a null bug.
                    ulong bugId = bug != null ? bug.NetworkObjectId : 0UL;
                    w.WriteValueSafe(in bugId);
                    nm.CustomMessagingManager.SendNamedMessage(SwatMsg, client, w, NetworkDelivery.Reliable);
                }
            }
        }

        /// <summary>
        /// Messages from any sender but the server are dropped, so only the host can start a swat
        /// on clients. A butler id that doesn't resolve on this machine ends it silently.
        /// </summary>
        static void OnSwat(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) { return; }
            reader.ReadValueSafe(out ulong butlerId);
            reader.ReadValueSafe(out int kind);
            reader.ReadValueSafe(out ulong bugId);
            var butler = ButlerById(butlerId);
            if (butler == null) { return; }
            HoarderBugAI bug = null;
            var nm = NetworkManager.Singleton;
            // The bug stays null when the id is 0 or no longer spawned here, and PlaySwat still
            // runs with a null bug.
            if (bugId != 0 && nm != null && nm.SpawnManager != null && nm.SpawnManager.SpawnedObjects.TryGetValue(bugId, out var obj) && obj != null)
            {
                bug = obj.GetComponent<HoarderBugAI>();
            }
            PlaySwat(butler, kind, bug);
        }

        /// <summary>
        /// The comparisons ignore case, so "buzz" in the config file also counts. "Off", or any
        /// value outside the list, leaves all three false, and Express and VariantCount then treat
        /// the Butler as silent.
        /// </summary>
        static bool BuzzMode => string.Equals(VoiceMode.Value, "Buzz", System.StringComparison.OrdinalIgnoreCase);
        static bool VanillaSoundMode => string.Equals(VoiceMode.Value, "Vanilla", System.StringComparison.OrdinalIgnoreCase);
        static bool VoiceLinesMode => string.Equals(VoiceMode.Value, "Voice", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both settings are per player. AcceptableValueList limits Mode to the four names, and the
        /// range clamps BuzzVolume to 0–1.
        /// </summary>
        void BindBuzzConfig()
        {
            VoiceMode = Config.Bind("Voice", "Mode", "Buzz",
                new ConfigDescription("How the Butler sounds. Buzz: bee buzzing (mood hum + angry spikes, whispers in chats). " +
                                      "Voice: the recorded voice lines. Vanilla: the game's own Butler sounds (idle music and constant bee buzzing; ignores MuteAmbience/MuteBuzzing). Off: silent. (Your own setting)",
                    new AcceptableValueList<string>("Buzz", "Voice", "Vanilla", "Off")));
            BuzzVolume = Config.Bind("Voice", "BuzzVolume", 1f,
                new ConfigDescription("Volume of his buzzing (mood hum and spikes). (Your own setting)", new AcceptableValueRange<float>(0f, 1f)));
        }

        /// <summary>
        /// Clears the list first, so loading again doesn't add duplicates. It then loads every
        /// whisper*.wav under dir, subfolders included, in case-insensitive name order, so a given
        /// index names the same file on machines with the same files. A missing folder leaves the
        /// list empty. An exception is logged and keeps any clips added before it.
        /// </summary>
        static void LoadWhispers(string dir)
        {
            Whispers.Clear();
            try
            {
                if (!Directory.Exists(dir)) { return; }
                var files = Directory.GetFiles(dir, "whisper*.wav", SearchOption.AllDirectories);
                System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                foreach (var f in files)
                {
                    var clip = LoadWav(f);
                    // Files that LoadWav can't read are skipped, so the count can be lower than
                    // the number of files.
                    if (clip != null) { Whispers.Add(clip); }
                }
                Log.LogInfo("Loaded " + Whispers.Count + " whisper(s) for the chats.");
            }
            catch (System.Exception e) { Log.LogWarning("Loading whispers failed: " + e.Message); }
        }

        /// <summary>
        /// Depends on the enum order: every Line value from Chat to Greet, both included, counts as
        /// a chat line, including any value later placed between them.
        /// </summary>
        static bool IsChatLine(int line) => line >= (int)Line.Chat && line <= (int)Line.Greet;

        // Style: height over baseline, loudness at fullest, duration (s), attack (s), tremolo rate (Hz; 0 = none).
        static BuzzStyle StyleFor(Line line)
        {
            // Sorts lines into six sound shapes. Any line not listed here, the chat lines
            // included, gets the quiet chatter shape: 0.22 loud, 0.9 s long.
            switch (line)
            {
                case Line.Loot: case Line.NoiseWarning: case Line.Bump: case Line.Sprint: case Line.Litter: case Line.Door:
                    return new BuzzStyle(1.0f, 0.9f, 1.4f, 0.04f, 0f);
                case Line.LootBack:
                    return new BuzzStyle(1.2f, 0.35f, 0.85f, 0.3f, 0f);
                case Line.Noise: case Line.Lockpick: case Line.LootKept: case Line.Bug:
                case Line.Intruder: case Line.IntruderBody: case Line.Hit:
                case Line.WarnedMaint: case Line.WarnedMaintYoureAlsoObserved:
                    // Here BuzzUpdate's tremolo swings the volume between 0.5 and 1.0 of the
                    // envelope, eleven times a second.
                    return new BuzzStyle(1.6f, 1.0f, 1.6f, 0.03f, 11f);
                case Line.Marked:
                    return new BuzzStyle(2.6f, 1.0f, 1.75f, 0.03f, 14f);
                case Line.Trap: case Line.Murder:
                    // With a 0.7 s attack over a 1.4 s duration, the volume rises until 0.7 s, and
                    // the fade takes the last 0.56 s (40 %). The two overlap from 0.84 s on.
                    return new BuzzStyle(3.2f, 1.0f, 1.4f, 0.7f, 0f);
                case Line.Clean: case Line.BugDead: case Line.LockBody:
                    return new BuzzStyle(1.8f, 0.45f, 0.8f, 0.4f, 0f);
                default: // chatter
                    return new BuzzStyle(2.4f, 0.22f, 0.9f, 0.3f, 0f);
            }
        }

        /// <summary>
        /// 0 means the line has no versions to choose from. In Buzz mode the whisper count is
        /// returned for chat lines only.
        /// </summary>
        static int VariantCount(int line)
        {
            if (VoiceLinesMode) { return VoiceCount(line); }
            if (BuzzMode && IsChatLine(line)) { return Whispers.Count; }
            // Vanilla and Off have no variants, and in Buzz mode only the chat lines (whispers) have them.
            return 0;
        }

        /// <summary>
        /// In Buzz mode the length is the spike duration, e.g. Marked gives 1.75 s. Vanilla and Off
        /// always report 1 s.
        /// </summary>
        static float LineLength(int line, int version)
        {
            if (VoiceLinesMode) { return VoiceLength(line, version); }
            if (BuzzMode) { return StyleFor((Line)line).Dur; }
            return 1f;
        }

        /// <summary>
        /// Returns early for a null or dead butler. Voice mode plays the recorded line and returns.
        /// Vanilla and Off return with no sound. Buzz mode adds a whisper for chat lines when any
        /// are loaded, and always starts a spike in the line's style.
        /// </summary>
        static void Express(ButlerEnemyAI butler, int line, int version)
        {
            if (butler == null || butler.isEnemyDead) { return; }
            if (VoiceLinesMode) { PlayVoice(butler, line, version); return; }
            if (!BuzzMode) { return; }
            var style = StyleFor((Line)line);
            if (IsChatLine(line))
            {
                if (Whispers.Count > 0)
                {
                    // Mathf.Abs allows a negative version. Because the files are sorted on load, a
                    // given version picks the same file on every machine that has the same
                    // whispers.
                    PlayClip(butler, Whispers[Mathf.Abs(version) % Whispers.Count], 1f);
                }
                // Only the spike's pitch changes, stepping through four values with the line
                // number: line % 4 of 0, 1, 2, 3 gives 0.85, 0.91, 0.97, 1.03. The whisper itself
                // plays at pitch 1. For example, with 5 whispers, version 7 or -7 both pick index
                // 2.
                style.Pitch = 0.85f + 0.06f * (line % 4);
            }
            StartSpike(butler, style);
        }

        // One-off sound at the butler, a bit higher up.
        static void PlayClip(ButlerEnemyAI butler, AudioClip clip, float pitch)
        {
            // A null clip does nothing.
            if (clip == null) { return; }
            var state = Butlers.GetOrCreateValue(butler);
            // The voice source is made once per butler, 2 m above it, and then reused. Stop before
            // Play means a new clip cuts off the one playing.
            var src = EnsureSource(butler, ref state.Voice, "ProperButlerVoice", 2.0f);
            if (src == null) { return; }
            src.loop = false;
            // Range and volume are read from the config on every play, so changes apply from the
            // next clip.
            src.maxDistance = VoiceRange.Value;
            src.volume = Mathf.Clamp01(VoiceVolume.Value);
            src.pitch = pitch;
            src.Stop();
            src.clip = clip;
            src.Play();
        }

        /// <summary>
        /// Creates the source only when the field passed by ref holds none, and stores it back
        /// through the ref so the caller's state keeps it. Unity's == also treats a destroyed
        /// source as null, so one is remade. A new source is a 3D child at the given height with
        /// linear rolloff from 1 to 15 m and no doppler. It uses the butler's creatureVoice mixer
        /// group when there is one.
        /// </summary>
        static AudioSource EnsureSource(ButlerEnemyAI butler, ref AudioSource src, string name, float height)
        {
            if (src != null) { return src; }
            var go = new GameObject(name);
            go.transform.SetParent(butler.transform, false);
            go.transform.localPosition = new Vector3(0f, height, 0f);
            src = go.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.dopplerLevel = 0f;
            src.minDistance = 1f;
            src.maxDistance = 15f;
            if (butler.creatureVoice != null)
            {
                src.outputAudioMixerGroup = butler.creatureVoice.outputAudioMixerGroup;
            }
            return src;
        }

        static AudioClip BuzzClip(ButlerEnemyAI butler)
        {
            // Reads the butler's own buzzing AudioSource through the BuzzingField accessor. Both
            // the spike and the hum reuse its clip, so without it neither plays.
            var src = Get<AudioSource>(BuzzingField, butler);
            return src != null ? src.clip : null;
        }

        static void StartSpike(ButlerEnemyAI butler, BuzzStyle style)
        {
            // No buzz clip means no spike, and SpikeOn stays as it was.
            AudioClip clip = BuzzClip(butler);
            if (clip == null) { return; }
            var s = Butlers.GetOrCreateValue(butler);
            var spike = EnsureSource(butler, ref s.Spike, "ProperButlerBuzzSpike", 1.6f);
            spike.clip = clip;
            spike.loop = true;
            spike.maxDistance = 15f;
            // A random start point is picked only when the spike isn't already playing. A spike
            // that comes during another keeps its playback position and only restarts the envelope
            // timer and the style. For clips shorter than 0.1 s the start is 0.
            if (!spike.isPlaying)
            {
                spike.time = Random.Range(0f, Mathf.Max(0f, clip.length - 0.1f));
                spike.Play();
            }
            s.SpikeStart = Time.time;
            s.SpikeStyle = style;
            s.SpikeOn = true;
        }

        // Buzz spikes + per-player mood hum, driven from the local butler state
        // (reads the heat the host keeps in sync — see HeatPoll).
        static void BuzzUpdate(ButlerEnemyAI butler, ButlerState s)
        {
            // Out of Buzz mode, after death, or at zero volume, both loops stop and SpikeOn
            // clears. Only a new Express starts a spike again.
            float vol = Mathf.Clamp01(BuzzVolume.Value);
            if (!BuzzMode || butler.isEnemyDead || vol <= 0f)
            {
                if (s.Spike != null && s.Spike.isPlaying) { s.Spike.Stop(); }
                if (s.Hum != null && s.Hum.isPlaying) { s.Hum.Stop(); }
                s.SpikeOn = false;
                return;
            }

            // spike envelope
            if (s.SpikeOn && s.Spike != null)
            {
                BuzzStyle st = s.SpikeStyle;
                // e is the time since StartSpike. The volume multiplies a linear attack over
                // Attack seconds, a fade over the last 40 % of Dur, an optional tremolo, the
                // style's loudness and the configured volume. For example, Loot (Dur 1.4, Attack
                // 0.04, Vol 0.9) at e = 1.12 gives env 1 and fade 0.28 / 0.56 = 0.5, so the volume
                // is vol × 0.45.
                float e = Time.time - s.SpikeStart;
                if (e >= st.Dur) { s.Spike.Stop(); s.SpikeOn = false; }
                else
                {
                    float env = st.Attack > 0f ? Mathf.Clamp01(e / st.Attack) : 1f;
                    float fade = Mathf.Clamp01((st.Dur - e) / (st.Dur * 0.4f));
                    float trem = st.Trem > 0f ? 0.75f + 0.25f * Mathf.Sin(e * st.Trem * Mathf.PI * 2f) : 1f;
                    s.Spike.volume = vol * st.Vol * env * fade * trem;
                    // sin(7e) wobbles the pitch by ±4 % about 1.1 times a second.
                    s.Spike.pitch = st.Pitch * (1f + 0.04f * Mathf.Sin(e * 7f));
                }
            }

            // per-player mood hum
            float heat = LocalHeat.TryGetValue(butler.NetworkObjectId, out var h) ? h : 0f;
            // Heat is this machine's own value for the butler, 0 when none has arrived. At 0.01 or
            // below the hum stops, but the spike envelope above has already been applied.
            if (heat <= 0.01f)
            {
                if (s.Hum != null && s.Hum.isPlaying) { s.Hum.Stop(); }
                return;
            }
            AudioClip clip = BuzzClip(butler);
            if (clip == null) { return; }
            var hum = EnsureSource(butler, ref s.Hum, "ProperButlerHum", 1.4f);
            if (hum.clip != clip) { hum.clip = clip; }
            hum.loop = true;
            hum.minDistance = 0.3f;
            // Heat sets range, loudness and pitch together. At heat 0.5 that is 6.75 m range, a
            // target of vol × 0.51 and pitch 1.0. While a spike plays the target drops to 40 %, so
            // the spike stands out.
            hum.maxDistance = Mathf.Lerp(3.75f, 9.75f, heat);
            float target = vol * Mathf.Lerp(0.18f, 0.84f, heat) * (s.SpikeOn ? 0.4f : 1f);
            // A step of 0.5 per second means going from silent to the full 0.84 takes about 1.7 s.
            hum.volume = Mathf.MoveTowards(hum.volume, target, Time.deltaTime * 0.5f); // glide, don't switch
            hum.pitch = Mathf.Lerp(0.85f, 1.15f, heat);
            if (!hum.isPlaying)
            {
                // A fresh start begins at volume 0 from a random point, so the glide fades in from
                // silence.
                hum.volume = 0f;
                hum.time = Random.Range(0f, Mathf.Max(0f, clip.length - 0.1f));
                hum.Play();
            }
        }

        // Per-player heat between host and each client. Every ~0.5s the host walks its alive
        // butlers, derives a heat per player (1 while marked, else score/limit), and sends a
        // message only when that value changed — a few bytes, reliable, no per-frame traffic.
        static void HeatPoll()
        {
            // NextHeatPoll limits the whole pass to once every 0.5 s.
            if (Time.time < NextHeatPoll) { return; }
            NextHeatPoll = Time.time + 0.5f;
            var nm = NetworkManager.Singleton;
            var sor = StartOfRound.Instance;
            if (nm == null || sor == null || nm.CustomMessagingManager == null) { return; }
            foreach (var b in AliveButlers)
            {
                if (b == null) { continue; }
                var bs = Butlers.GetOrCreateValue(b);
                foreach (var p in sor.allPlayerScripts)
                {
                    if (p == null || !p.isPlayerControlled) { continue; }
                    int id = (int)p.playerClientId;
                    // Marked players get 1. Otherwise heat is score / limit, clamped to 0–1, and a
                    // limit below 1 counts as 1. For example, score 6 with limit 10 gives 0.6.
                    float heat = bs.Marked.Contains(id) ? 1f
                        : Mathf.Clamp01((bs.Score.TryGetValue(id, out var score) ? score : 0f) / Mathf.Max(1f, NaughtyLimit.Value));
                    // Packs the butler id above the low 8 bits, which hold the player index. For
                    // example, butler 3 with player 2 gives (3 << 8) | 2 = 770.
                    long key = ((long)b.NetworkObjectId << 8) | (uint)id;
                    // A change under 0.01 from the last value sent is skipped. A pair with no
                    // entry yet is always sent.
                    if (HeatSent.TryGetValue(key, out var prev) && Mathf.Abs(prev - heat) < 0.01f) { continue; }
                    HeatSent[key] = heat;
                    // This machine's own player is written straight into LocalHeat, with no
                    // message.
                    if (p == LocalPlayer) { LocalHeat[b.NetworkObjectId] = heat; continue; }
                    using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                    {
                        ulong butlerId = b.NetworkObjectId;
                        w.WriteValueSafe(in butlerId);
                        w.WriteValueSafe(in heat);
                        // Messages go to actualClientId, the network id. playerClientId is only
                        // the index used for scores and marks.
                        nm.CustomMessagingManager.SendNamedMessage(HeatMsg, p.actualClientId, w, NetworkDelivery.Reliable);
                    }
                }
            }
        }

        /// <summary>
        /// Takes heat only from the server and overwrites the stored value, which BuzzUpdate reads
        /// next. The butler id isn't checked against spawned butlers.
        /// </summary>
        static void OnHeat(ulong sender, FastBufferReader reader)
        {
            if (sender != NetworkManager.ServerClientId) { return; }
            reader.ReadValueSafe(out ulong butlerId);
            reader.ReadValueSafe(out float heat);
            LocalHeat[butlerId] = heat;
        }

        /// <summary>
        /// With HeatSent empty, the next HeatPoll sends every pair again, because no earlier value
        /// exists to compare against.
        /// </summary>
        static void ResetBuzz()
        {
            LocalHeat.Clear();
            HeatSent.Clear();
        }

        /// <summary>
        /// Binds the door, stalking, health and knife settings, then the settings of the exit-wait,
        /// loot, bug and social parts. After that it patches DoorLock.OnTriggerStay with a prefix
        /// and DoorLock.UnlockDoor with a prefix and a postfix, all found by method name.
        /// </summary>
        void DoorsAwake(Harmony harmony)
        {
            // Config -----------------------------------------------------------------------------

            ButlerHealth = Config.Bind("Butler", "Health", 6,
                new ConfigDescription("His health (vanilla: 2). A shovel hit takes 1. (Host setting)", new AcceptableValueRange<int>(1, 50)));
            CloseBehindSeconds = Config.Bind("Doors", "CloseBehindSeconds", 0.2f,
                new ConfigDescription("He starts closing a door he opened this long after he is fully through (closing itself takes another 0.5 s). (Host setting)",
                    new AcceptableValueRange<float>(0f, 10f)));
            TidyRange = Config.Bind("Doors", "TidyRange", 4f,
                new ConfigDescription("When not watching anyone, he goes and closes open doors this close to him (metres). 0 = never. (Host setting)",
                    new AcceptableValueRange<float>(0f, 15f)));
            TrapMarked = Config.Bind("Doors", "TrapMarkedPlayers", true,
                "A marked player who goes through a door in front of him gets followed in; he closes and locks the door behind them both. (Host setting)");
            StalkPoliteDistance = Config.Bind("Stalking", "StalkPoliteDistance", 1f,
                new ConfigDescription("While stalking a marked player: the closest he comes on his own (metres). (Host setting)", new AcceptableValueRange<float>(0.5f, 6f)));
            StalkWatchDistance = Config.Bind("Stalking", "StalkWatchDistance", 3f,
                new ConfigDescription("While stalking a marked player: the distance he prefers to watch them from (metres). (Host setting)", new AcceptableValueRange<float>(1f, 12f)));
            AloneSeconds = Config.Bind("Stalking", "AloneSeconds", 7f,
                new ConfigDescription("A marked player must be alone this long before he attacks. (Host setting)", new AcceptableValueRange<float>(1f, 120f)));
            WitnessRange = Config.Bind("Stalking", "WitnessRange", 15f,
                new ConfigDescription("Another player this close to the marked player counts as a witness (so does any other player he can see). (Host setting)", new AcceptableValueRange<float>(1f, 40f)));
            StalkSpeedMultiplier = Config.Bind("Stalking", "StalkSpeedMultiplier", 1.35f,
                new ConfigDescription("His speed while stalking a marked player and while attacking, times vanilla. (Host setting)", new AcceptableValueRange<float>(1f, 3f)));
            NoLookAroundWalking = Config.Bind("Butler", "NoLookAroundWhileWalking", true,
                "While he walks somewhere on purpose (to a watching spot, a door, after a player) he skips vanilla's stop-and-look-around pauses. Off = only while stalking. (Host setting)");
            DoorGraceSeconds = Config.Bind("Doors", "DoorGraceSeconds", 5f,
                new ConfigDescription("He leaves a freshly opened door alone this long before tidying it shut. (Host setting)", new AcceptableValueRange<float>(0f, 60f)));
            BindExitWaitConfig();
            BindLootConfig();
            BindBugConfig();
            BindSocialConfig();
            KnifeDamageMultiplier = Config.Bind("Butler", "KnifeDamageMultiplier", 2f,
                new ConfigDescription("His knife damage, times vanilla (vanilla: 10 per stab). Applied on the stabbed player's own computer, so everyone should use the same value.",
                    new AcceptableValueRange<float>(0.5f, 10f)));
            NoMurder = Config.Bind("Testing", "NoMurder", false,
                "TESTING: he never attacks (he still stalks marked players and locks doors, but skips the final attack). Turn off for real games. (Host setting)");

            PatchMethod(harmony, typeof(DoorLock), "OnTriggerStay", "DoorStayPrefix");
            PatchMethod(harmony, typeof(DoorLock), "UnlockDoor", "UnlockDoorPrefix", "UnlockDoorPostfix");
        }

        /// <summary>
        /// Clears every door map and sets the refresh time back to 0, so no time from the earlier
        /// session stays behind.
        /// </summary>
        static void ResetDoors()
        {
            AllDoors.Clear();
            IgnoredDoors.Clear();
            BodyRooms.Clear();
            ButlerOpened.Clear();
            NoReopenUntil.Clear();
            PlayerDoorSide.Clear();
            ButlerDoorSide.Clear();
            LastCrossed.Clear();
            LastCrossSide.Clear();
            OpenedAt.Clear();
            WasOpen.Clear();
            nextDoorRefresh = 0f;
        }

        /// <summary>
        /// Only the host sets health. It applies the configured HP locally, marks HealthSet, then
        /// sends the butler id and HP to every other client. Without a messaging manager it returns
        /// after the local change, skipping the note.
        /// </summary>
        static void ApplyHealth(ButlerEnemyAI butler, ButlerState s)
        {
            if (!IsHost) { return; }
            s.HealthSet = true;
            butler.enemyHP = ButlerHealth.Value;
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) { return; }
            foreach (var client in nm.ConnectedClientsIds)
            {
                if (client == nm.LocalClientId) { continue; }
                using (var w = new FastBufferWriter(16, Unity.Collections.Allocator.Temp))
                {
                    ulong butlerId = butler.NetworkObjectId;
                    w.WriteValueSafe(in butlerId);
                    int hp = ButlerHealth.Value;
                    w.WriteValueSafe(in hp);
                    nm.CustomMessagingManager.SendNamedMessage(HealthMsg, client, w, NetworkDelivery.Reliable);
                }
            }
            Note("Health set to " + ButlerHealth.Value + ".");
        }

        static void OnHealth(ulong sender, FastBufferReader reader)
        {
            // Taken only from the server. An unknown butler is ignored. A known one gets the HP
            // and is marked HealthSet on this client too.
            if (sender != NetworkManager.ServerClientId) { return; }
            reader.ReadValueSafe(out ulong butlerId);
            reader.ReadValueSafe(out int hp);
            var butler = ButlerById(butlerId);
            if (butler == null) { return; }
            butler.enemyHP = hp;
            Butlers.GetOrCreateValue(butler).HealthSet = true;
        }

        /// <summary>
        /// Reads the door's open flag through the DoorOpenedField accessor.
        /// </summary>
        static bool IsOpen(DoorLock d) => Get<bool>(DoorOpenedField, d);

        static DoorLock Twin(DoorLock d)
        {
            // Returns null for a null door, for a door with no twin entry, and for a twin that was
            // destroyed.
            if (d == null || !Twins.TryGetValue(d, out var t) || t == null) { return null; }
            return t;
        }

        static bool AnyOpen(DoorLock d)
        {
            var t = Twin(d);
            return IsOpen(d) || (t != null && IsOpen(t));
        }

        /// <summary>
        /// True for the same leaf, or when b is registered as a's twin.
        /// </summary>
        static bool SameDoor(DoorLock a, DoorLock b) => a == b || (a != null && Twin(a) == b);

        // Which side of a door something is on: the sign of (pos - center) . normal, where the
        // door's obstacle box defines both (long edge = opening, its normal is the walking
        // axis). Falls back to the renderer bounds when the door has no usable obstacle box.
        static DoorGeo GetGeo(DoorLock door)
        {
            // A null door gets the shared NoGeo.
            if (door == null) { return NoGeo; }
            var g = Geo.GetOrCreateValue(door);
            // The first time a door is seen, it records whether the door started out locked.
            if (!g.Seen) { g.Seen = true; g.StartLocked = door.isLocked; }
            // Once Ready, the result is cached for good. An open door isn't measured, and it
            // returns whatever is stored, which may not be Ready yet.
            if (g.Ready || IsOpen(door)) { return g; }
            try
            {
                var ob = Get<NavMeshObstacle>(ObstacleField, door);
                if (ob != null && ob.shape == NavMeshObstacleShape.Box)
                {
                    var tt = ob.transform;
                    var ls = tt.lossyScale;
                    // The world-scaled sizes pick the box's thinner axis as the walking normal.
                    // For example, size x = 2 and z = 0.2 at unit scale gives hz < hx, so the
                    // normal is tt.forward.
                    float hx = Mathf.Abs(ob.size.x * ls.x), hz = Mathf.Abs(ob.size.z * ls.z);
                    var basis = hx < hz ? tt.right : tt.forward;
                    basis.y = 0f;
                    // The axis is flattened to horizontal. One that was nearly vertical (squared
                    // length 0.01 or less afterwards) is rejected, and the renderers are used
                    // instead.
                    if (basis.sqrMagnitude > 0.01f)
                    {
                        g.Center = tt.TransformPoint(ob.center);
                        g.Normal = basis.normalized;
                        g.Ready = true;
                        return g;
                    }
                }
                // no usable obstacle box: fall back to the renderer bounds
                var rends = door.GetComponentsInChildren<Renderer>();
                // With no renderers the geometry stays not Ready, so the next call tries again.
                if (rends.Length == 0) { return g; }
                Bounds bb = rends[0].bounds;
                foreach (var r in rends) { bb.Encapsulate(r.bounds); }
                g.Center = bb.center;
                // The fallback uses only the world x or z axis, whichever extent is thinner, so a
                // door turned diagonally gets an approximate normal.
                g.Normal = bb.extents.x < bb.extents.z ? Vector3.right : Vector3.forward;
                g.Ready = true;
            }
            catch { }
            return g;
        }

        static float Side(DoorGeo g, Vector3 pos)
        {
            // Height is ignored, and the result is the distance along the normal in metres. For
            // example, centre (0,0,0), normal (0,0,1) and position (1,5,-2) give -2. Only the sign
            // of one position compared with another shows whether they are on the same side.
            var p = pos - g.Center;
            p.y = 0f;
            return Vector3.Dot(p, g.Normal);
        }

        static bool AnyPlayerNear(Vector3 pos, float range)
        {
            var sor = StartOfRound.Instance;
            if (sor == null) { return false; }
            foreach (var p in sor.allPlayerScripts)
            {
                // A player counts when nearer than range on the flat and within 2.5 m in height,
                // so players on another floor don't count.
                if (Valid(p) && FlatDistance(p.transform.position, pos) < range && Mathf.Abs(p.transform.position.y - pos.y) < 2.5f) { return true; }
            }
            return false;
        }

        // Close both leaves of a double door; a missing twin just means one leaf.
        static void CloseDoor(DoorLock door)
        {
            // CloseHalf skips a leaf that is already closed.
            CloseHalf(door);
            var twin = Twin(door);
            if (twin != null) { CloseHalf(twin); }
        }

        // Open the other leaf of a double door too. No-op for single doors.
        static void OpenTwin(DoorLock door)
        {
            var twin = Twin(door);
            if (twin == null || twin.isLocked || IsOpen(twin)) { return; }
            try
            {
                var trigger = twin.GetComponent<AnimatedObjectTrigger>();
                // The animation trigger toggles only when its bool is false, so it goes from
                // closed to open. Then the open RPC runs. A missing reflected method is skipped by
                // ?. and exceptions are ignored.
                if (trigger != null && !Get<bool>(AnimBoolField, trigger)) { AnimNonPlayer?.Invoke(trigger, new object[] { false, false, false }); }
                OpenDoorRpc?.Invoke(twin, null);
            }
            catch { }
        }

        // Open a door half: the animation first, then the network open.
        // No-op when the half is locked or already open.
        static void OpenHalf(DoorLock door)
        {
            if (door == null || door.isLocked || IsOpen(door)) { return; }
            try
            {
                var trigger = door.GetComponent<AnimatedObjectTrigger>();
                if (trigger != null && !Get<bool>(AnimBoolField, trigger)) { AnimNonPlayer?.Invoke(trigger, new object[] { false, false, false }); }
                OpenDoorRpc?.Invoke(door, null);
            }
            catch { }
        }

        // Distance from a door to a world position: measured from the collider root's flat
        // x/z and, when known, from the door's centre; the smaller one wins.
        static float DoorDistance(DoorLock d, DoorGeo g, Vector3 p)
        {
            // The root is lifted to p's height, so only the flat offset counts. For example, root
            // (0,0,0) and p (3,2,0) give 3. When the geometry is Ready, the smaller of this and
            // the distance to the centre is returned.
            float fromRoot = Vector3.Distance(new Vector3(d.transform.position.x, p.y, d.transform.position.z), p);
            return g.Ready ? Mathf.Min(fromRoot, FlatDistance(p, g.Center)) : fromRoot;
        }

        // Close one door half: the animation state flips back first, then the network close.
        // NoReopenUntil keeps an open invoke that was already in flight from bouncing the door
        // open again after the close lands.
        static void CloseHalf(DoorLock door)
        {
            // A closed half is left alone, and NoReopenUntil isn't touched.
            if (!IsOpen(door)) { return; }
            try
            {
                var trigger = door.GetComponent<AnimatedObjectTrigger>();
                // This is the mirror of OpenHalf: the trigger toggles only while its bool is true,
                // so it goes from open to closed.
                if (trigger != null && Get<bool>(AnimBoolField, trigger)) { AnimNonPlayer?.Invoke(trigger, new object[] { false, false, false }); }
                CloseDoorRpc?.Invoke(door, null);
                // Stamps a window of 3 s from now. A failure before this line leaves the stamp
                // unset and is logged.
                NoReopenUntil[door] = Time.time + 3f;
            }
            catch (System.Exception e) { Log.LogWarning("Butler could not close a door: " + e.Message); }
        }

        // Lock a door half and its twin half, if there is one.
        static void LockEverywhere(DoorLock door)
        {
            LockHalf(door);
            var twin = Twin(door);
            if (twin != null) { LockHalf(twin); }
        }

        static void UnlockDoor(DoorLock door)
        {
            try
            {
                // Each leaf gets the unlock RPC only when it is locked. A null door throws inside
                // the try and is logged as a warning.
                if (door.isLocked) { UnlockDoorRpc?.Invoke(door, null); }
                var twin = Twin(door);
                if (twin != null && twin.isLocked) { UnlockDoorRpc?.Invoke(twin, null); }
            }
            catch (System.Exception e) { Log.LogWarning("Butler could not unlock a door: " + e.Message); }
        }
    }
}
