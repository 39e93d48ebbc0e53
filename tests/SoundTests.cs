// Sound: voice lines from WAV files, the buzz, the vanilla sounds and the mutes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using ProperButler;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test starts a fresh World, but Plugin's config entries are read and written statically, so
/// each test that changes VoiceMode, MuteBuzzing or the loaded voices puts them back in a finally
/// block for the tests that follow.
/// </summary>
public class SoundTests
{
    [Fact]
    public void Sound_BuzzModeSpikesPerRemarkAndHumsWithTheHeat()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(17, 3));
        var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
        Engine.Run(1f);
        // The game's own buzzing and idle music are muted.
        Assert.Equal(0f, Source(butler, "Buzzing").volume);
        Assert.Equal(0f, Source(butler, "Ambience1").volume);
        // With the default voice mode a heard noise is answered by a spike of the buzz clip rather
        // than a voice line, as the asserts below check.
        butler.DetectNoise(alice.transform.position, 1f, 0, 75);
        Engine.Run(0.5f);
        var spike = Source(butler, "ProperButlerBuzzSpike");
        Assert.True(spike.isPlaying);
        Assert.Equal("ButlerBuzzing", spike.clip.name);
        Assert.True(spike.volume > 0.5f, "spike volume " + spike.volume);
        // A point scored heats the mood: the hum starts and swells.
        Engine.Run(3f);
        butler.DetectNoise(alice.transform.position, 1f, 0, 75);
        Engine.Run(1.5f);
        var hum = Source(butler, "ProperButlerHum");
        Assert.True(hum.isPlaying);
        Assert.True(hum.volume > 0f);
    }

    // The Murder spike (Trap's too) swells to its full loudness at its 3.2 height before it fades.
    [Fact]
    public void Sound_TheMurderSpikeReachesItsFullLoudness()
    {
        var level = World.Start();
        var butler = level.SpawnButler(level.Cell(19, 2));
        var alice = level.SpawnPlayer(level.Cell(15, 3), "Alice");
        butler.transform.rotation = Quaternion.LookRotation(alice.transform.position - butler.transform.position);
        Engine.Run(1f);
        butler.HitEnemy(0, alice, false, 5);
        Assert.True(World.RunUntil(() => World.Logged("Attacking Alice"), 12f));
        var spike = Source(butler, "ProperButlerBuzzSpike");
        float loudest = 0f, pitch = 0f;
        // The loop stops once the spike stops playing, or after 100 frames. The pitch is taken in
        // the frame of the loudest volume, so it is the pitch at the peak and not at the end of
        // the fade.
        for (int i = 0; i < 100 && spike.isPlaying; i++)
        {
            Engine.Step();
            if (spike.volume > loudest) (loudest, pitch) = (spike.volume, spike.pitch);
        }
        Assert.True(loudest > 0.99f, "loudest " + loudest);
        // The range allows 4% either way: 3.072 to 3.328.
        Assert.InRange(pitch, 3.2f * 0.96f, 3.2f * 1.04f);
    }

    [Fact]
    public void Sound_VoiceFilesGoByTheLongestPrefixAndBadFilesAreRefused()
    {
        var level = World.Start();
        string mode = Plugin.VoiceMode.Value;
        try
        {
            // Of six files, two load as voice lines and one as a whisper. The 8-bit file is
            // refused by its format. The 30-byte file stops inside the 44-byte header that Wav
            // writes. hello.wav fits no event.
            LoadVoices(dir =>
            {
                Wav(dir, "noise_1.wav");
                Wav(dir, "NoiseWarning_1.wav");                  // longer prefix than "noise"
                Wav(dir, "noise_8bit.wav", bits: 8);
                Wav(dir, "noise_cut.wav", cut: 30);
                Wav(dir, "hello.wav");                           // no line starts so
                Wav(dir, "whisper_1.wav");
            });
            // The count covers noise_1 and NoiseWarning_1 only; the whisper is counted on its own
            // line and the refused and skipped files in neither.
            Assert.True(World.Logged("Loaded 2 voice line(s)."));
            Assert.True(World.Logged("Loaded 1 whisper(s) for the chats."));
            Assert.True(World.Logged("noise_8bit.wav: needs 16-bit PCM"));
            Assert.True(World.Logged("noise_cut.wav: not a WAV file"));
            Assert.True(World.Logged("hello.wav matches no event - skipped."));
            // In Voice mode the first shout plays the warning, the second the noise line.
            Plugin.VoiceMode.Value = "Voice";
            var butler = level.SpawnButler(level.Cell(17, 3));
            var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
            Engine.Run(1f);
            butler.DetectNoise(alice.transform.position, 1f, 0, 75);
            var voice = Source(butler, "ProperButlerVoice");
            // Clip names are the file names without the extension, so the test can tell which file
            // played.
            Assert.Equal("NoiseWarning_1", voice.clip.name);
            Assert.True(voice.isPlaying);
            // The 3.5 s gap lies between the two shouts, and the second shout is expected to play
            // the plain noise line.
            Engine.Run(3.5f);
            butler.DetectNoise(alice.transform.position, 1f, 0, 75);
            Assert.Equal("noise_1", voice.clip.name);
            // No buzz in Voice mode.
            Assert.Null(Source(butler, "ProperButlerBuzzSpike"));
        }
        finally
        {
            Plugin.VoiceMode.Value = mode;
            LoadVoices(null);
        }
    }

    [Fact]
    public void Sound_EachRemarkTakesAVariantNeverTheSameTwiceRunning()
    {
        var level = World.Start();
        string mode = Plugin.VoiceMode.Value;
        try
        {
            LoadVoices(dir =>
            {
                for (int i = 1; i <= 3; i++) Wav(dir, "hit_" + i + ".wav");
            });
            Plugin.VoiceMode.Value = "Voice";
            var butler = level.SpawnButler(level.Cell(17, 3));
            var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
            Engine.Run(1f);
            // Every hit gets his reply at once; a harmless tap (force 0) each time.
            var heard = new List<string>();
            // The voice clip is read right after each hit, so the 29 neighbouring pairs compare
            // the reply to each hit. With three variants, "never the same twice" together with
            // "all three heard" excludes a fixed alternation of two.
            for (int i = 0; i < 30; i++)
            {
                butler.HitEnemy(0, alice, false, 1);
                heard.Add(Source(butler, "ProperButlerVoice").clip.name);
            }
            for (int i = 1; i < heard.Count; i++) Assert.NotEqual(heard[i - 1], heard[i]);
            Assert.Equal(3, heard.Distinct().Count());
        }
        finally
        {
            Plugin.VoiceMode.Value = mode;
            LoadVoices(null);
        }
    }

    [Fact]
    public void Sound_ButlersWhisperInTheirChats()
    {
        var level = World.Start();
        try
        {
            LoadVoices(dir =>
            {
                for (int i = 1; i <= 3; i++) Wav(dir, "whisper_" + i + ".wav");
            });
            var a = level.SpawnButler(level.Cell(15, 2));
            var b = level.SpawnButler(level.Cell(20, 3));
            int whispers = 0;
            var was = new Dictionary<ButlerEnemyAI, bool>();
            // Each chat turn starts a whisper in the voice of the Butler whose turn it is.
            Assert.True(World.RunUntil(() =>
            {
                foreach (var butler in new[] { a, b })
                {
                    var v = Source(butler, "ProperButlerVoice");
                    bool on = v != null && v.isPlaying;
                    if (on && !was.GetValueOrDefault(butler)) whispers++;
                    was[butler] = on;
                    if (on) Assert.StartsWith("whisper_", v.clip.name);
                }
                return World.Logged("The chat is over");
            }, 60f));
            // Exactly four such starts, summed over both Butlers, before the log reports the chat
            // over.
            Assert.Equal(4, whispers);
        }
        finally
        {
            LoadVoices(null);
        }
    }

    /// <summary>
    /// The columns are the mode, the MuteBuzzing setting, the volume expected on the game's Buzzing
    /// source and whether the spike should play.
    /// </summary>
    [Theory]
    [InlineData("Vanilla", true, 1f, false)]   // the game's own sounds, no mutes, no buzz
    [InlineData("Off", true, 0f, false)]       // muted and silent
    [InlineData("Buzz", false, 1f, true)]      // the buzz, with the game's buzzing left on
    public void Sound_VanillaAndOffModesAndTheBuzzingMute(string mode, bool muteBuzzing, float buzzing, bool spike)
    {
        var level = World.Start();
        string was = Plugin.VoiceMode.Value;
        bool mute = Plugin.MuteBuzzing.Value;
        try
        {
            Plugin.VoiceMode.Value = mode;
            Plugin.MuteBuzzing.Value = muteBuzzing;
            var butler = level.SpawnButler(level.Cell(17, 3));
            var alice = level.SpawnPlayer(level.Cell(12, 3), "Alice");
            Engine.Run(1f);
            butler.DetectNoise(alice.transform.position, 1f, 0, 75);
            Engine.Run(0.2f);
            Assert.Equal(buzzing, Source(butler, "Buzzing").volume);
            // The idle music keeps full volume only in Vanilla mode; Off and Buzz both silence it.
            Assert.Equal(mode == "Vanilla" ? 1f : 0f, Source(butler, "Ambience1").volume);
            // In modes without the buzz the spike object may not exist at all; a missing spike
            // counts as not playing.
            Assert.Equal(spike, Source(butler, "ProperButlerBuzzSpike")?.isPlaying ?? false);
            // None of the three modes may have a voice object on the Butler.
            Assert.Null(Source(butler, "ProperButlerVoice"));
        }
        finally
        {
            Plugin.VoiceMode.Value = was;
            Plugin.MuteBuzzing.Value = mute;
        }
    }

    // The plug-in reloads its voice files from a temp mod folder the test fills (null: from its own folder again).
    private static void LoadVoices(Action<string> fill)
    {
        var plugin = UnityEngine.Object.FindObjectsOfType<Plugin>()[0];
        // PluginInfo.Location has no public setter, so reflection points it at the chosen path.
        // The private LoadVoices is then invoked to read the files again.
        var location = typeof(PluginInfo).GetProperty("Location");
        string dll = typeof(Plugin).Assembly.Location;
        if (fill != null)
        {
            // A new GUID gives each call its own folder, so files from an earlier test are never
            // picked up. The folder is not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "ProperButlerVoices-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            fill(dir);
            // Only a path is made here: no ProperButler.dll file is written into the folder.
            dll = Path.Combine(dir, "ProperButler.dll");
        }
        location.SetValue(plugin.Info, dll);
        typeof(Plugin).GetMethod("LoadVoices", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
    }

    // A short mono PCM WAV file (a tenth of a second), cut to its first bytes when asked.
    private static void Wav(string dir, string name, short bits = 16, int cut = 0)
    {
        // 4410 samples at 44100 Hz make 0.1 s. At 16 bits that is 8820 data bytes; at 8 bits,
        // 4410.
        int data = 4410 * bits / 8;
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        // Writing a char[] through BinaryWriter gives one byte per ASCII tag. The RIFF size 36 +
        // data counts every byte after the first eight.
        w.Write("RIFF".ToCharArray()); w.Write(36 + data); w.Write("WAVEfmt ".ToCharArray());
        // Fields in order: fmt chunk size 16, format 1 (PCM), one channel, 44100 Hz, then the byte
        // rate.
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(44100); w.Write(44100 * bits / 8);
        // Block align is bits / 8 for mono. The bits field is written as a short because of its
        // parameter type.
        w.Write((short)(bits / 8)); w.Write(bits);
        // The samples are all zero, so the clip is silent.
        w.Write("data".ToCharArray()); w.Write(data); w.Write(new byte[data]);
        byte[] bytes = m.ToArray();
        // With cut set, only the first cut bytes are written, e.g. 30 of a 44-byte header plus
        // data.
        File.WriteAllBytes(Path.Combine(dir, name), cut > 0 ? bytes[..cut] : bytes);
    }

    // One of his audio sources, by the name of its object.
    private static AudioSource Source(ButlerEnemyAI butler, string name) => butler.transform.Find(name)?.GetComponent<AudioSource>();
}
