using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;

namespace MirageVoces;

/// <summary>
/// Records each friend's phrases from voice chat (host only): one 16-bit mono WAV per phrase
/// in Entrantes/&lt;steamid&gt;/, for Mirage Voces to curate.
/// </summary>
[HarmonyPatch]
internal static class VoiceCapture
{
    private const float FrameSeconds = 0.02f;   // the RMS window
    private const float SilenceSeconds = 0.6f;  // a phrase closes after this much silence

    internal static volatile bool Active;
    internal static volatile int SampleRate = 48000;

    private class Speaker
    {
        public ulong SteamId;
        public string Name;
        public bool Dead;
    }

    private class Phrase
    {
        public readonly List<float> Samples = new List<float>();
        public readonly List<float> Frame = new List<float>();
        public int Silence;
    }

    // Swapped whole from the main thread; read on the audio thread.
    private static Dictionary<SamplePlaybackComponent, Speaker> speakers = new Dictionary<SamplePlaybackComponent, Speaker>();
    private static readonly Dictionary<SamplePlaybackComponent, Phrase> phrases = new Dictionary<SamplePlaybackComponent, Phrase>();
    // The game's volume for a voice kept at full level while recorded.
    private static readonly ConcurrentDictionary<SamplePlaybackComponent, float> gameVolume = new ConcurrentDictionary<SamplePlaybackComponent, float>();

    internal static void Init()
    {
        Directory.CreateDirectory(Plugin.IncomingDir);
    }

    internal static void SetSpeakers(List<(SamplePlaybackComponent Playback, ulong SteamId, string Name, bool Dead)> list)
    {
        speakers = list.ToDictionary(s => s.Playback, s => new Speaker { SteamId = s.SteamId, Name = s.Name, Dead = s.Dead });
    }

    internal static void PatchVolume(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(StartOfRound), "UpdatePlayerVoiceEffects"),
            postfix: new HarmonyMethod(typeof(VoiceCapture), nameof(KeepRecordedVolume)));
    }

    /// After the game sets each voice's volume: a friend being recorded stays at full level in the data,
    /// and the game's volume is applied after the capture.
    private static void KeepRecordedVolume(StartOfRound __instance)
    {
        if (!Active || !Plugin.RecordDeadPlayers.Value)
        {
            gameVolume.Clear();
            return;
        }
        foreach (KeyValuePair<SamplePlaybackComponent, Speaker> s in speakers)
        {
            PlayerControllerB player = __instance.allPlayerScripts.FirstOrDefault(p => p != null && p.playerSteamId == s.Value.SteamId);
            if (player == null || player.voicePlayerState == null)
            {
                continue;
            }
            gameVolume[s.Key] = player.voicePlayerState.Volume;
            player.voicePlayerState.Volume = 1f;
        }
    }

    [HarmonyPatch(typeof(SamplePlaybackComponent), nameof(SamplePlaybackComponent.OnAudioFilterRead))]
    [HarmonyPostfix]
    private static void AfterFilterRead(SamplePlaybackComponent __instance, float[] data, int channels)
    {
        if (Active && speakers.TryGetValue(__instance, out Speaker who) && (!who.Dead || Plugin.RecordDeadPlayers.Value))
        {
            Listen(__instance, who, data, channels);
        }
        // What the host hears keeps the game's volume: a dead friend stays silent for a living host.
        if (gameVolume.TryGetValue(__instance, out float volume) && volume < 1f)
        {
            for (int i = 0; i < data.Length; i++)
            {
                data[i] *= volume;
            }
        }
    }

    private static void Listen(SamplePlaybackComponent playback, Speaker who, float[] data, int channels)
    {
        if (!phrases.TryGetValue(playback, out Phrase phrase))
        {
            phrases[playback] = phrase = new Phrase();
        }
        int rate = SampleRate;
        int frameLength = Math.Max(1, (int)(rate * FrameSeconds));
        for (int i = 0; i < data.Length; i += Math.Max(1, channels))
        {
            phrase.Frame.Add(data[i]);
            if (phrase.Frame.Count < frameLength)
            {
                continue;
            }
            bool speech = Math.Sqrt(phrase.Frame.Sum(s => s * s) / phrase.Frame.Count) >= Plugin.VoiceThreshold.Value;
            if (speech || phrase.Samples.Count > 0)
            {
                phrase.Samples.AddRange(phrase.Frame);
                phrase.Silence = speech ? 0 : phrase.Silence + phrase.Frame.Count;
            }
            phrase.Frame.Clear();
            if (phrase.Samples.Count > 0 && (phrase.Silence >= rate * SilenceSeconds || phrase.Samples.Count >= rate * Plugin.MaxClipSeconds.Value))
            {
                Close(who, phrase, rate);
            }
        }
    }

    private static void Close(Speaker who, Phrase phrase, int rate)
    {
        int length = Math.Min(phrase.Samples.Count - phrase.Silence, (int)(rate * Plugin.MaxClipSeconds.Value));
        float[] samples = phrase.Samples.Take(length).ToArray();
        phrase.Samples.Clear();
        phrase.Silence = 0;
        if (length >= rate * Plugin.MinClipSeconds.Value)
        {
            Task.Run(() => Write(who, samples, rate)); // off the audio thread
        }
    }

    private static void Write(Speaker who, float[] samples, int rate)
    {
        try
        {
            string dir = Path.Combine(Plugin.IncomingDir, who.SteamId.ToString());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".wav");
            using (var w = new BinaryWriter(File.Create(path + ".tmp")))
            {
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + samples.Length * 2);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1); // PCM
                w.Write((short)1); // mono
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(samples.Length * 2);
                foreach (float s in samples)
                {
                    w.Write((short)(Math.Max(-1f, Math.Min(1f, s)) * 32767));
                }
            }
            File.Move(path + ".tmp", path);
            Plugin.Log.LogInfo($"[grabacion] frase de {who.Name}: {samples.Length / (float)rate:0.0} s -> {Path.GetFileName(path)}");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"No se pudo guardar la frase de {who.Name}: {e.Message}");
        }
    }
}
