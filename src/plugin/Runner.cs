/*
 * Drives the plugin from Unity's Update, throttled to one pass per 0.25 unscaled seconds. Each
 * pass enables voice capture only for a listening host, hides name tags when configured, and on
 * the host runs each subsystem's Tick in a fixed order. Once a second the host rebuilds the list
 * of remote players whose voice playback can be captured. The same refresh writes two JSON files
 * under the Mirage directory: a cumulative Steam-id-to-name map and the list of players present
 * now. Both writers skip the write when the text equals the last one written.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace MirageVoces;

/// <summary>Ticks four times per second; on the host it refreshes the speaker list every second.</summary>
internal class Runner : MonoBehaviour
{
    internal static Runner Instance;
    private float nextTick;
    private float nextSpeakerRefresh;
    private string lastPlayersJson;
    private string lastPresent;
    /// <summary>
    /// Loaded from jugadores.json on first use, then kept in memory and only added to.
    /// </summary>
    private SortedDictionary<ulong, string> knownNames;

    /// <summary>
    /// Private Dissonance field read by reflection; if it is not found, no speakers are collected.
    /// </summary>
    private static readonly FieldInfo playbackField = AccessTools.Field(typeof(PlayerVoiceIngameSettings), "_playbackComponent");

    private void Awake()
    {
        Instance = this;
    }

    private void OnApplicationQuit()
    {
        LiveSpeech.Shutdown();
    }

    private void Update()
    {
        if (Time.unscaledTime < nextTick)
        {
            return;
        }
        // Scheduled before the work so an exception still delays the next pass; the catch extends
        // that to five seconds.
        nextTick = Time.unscaledTime + 0.25f;

        try
        {
            NetworkManager net = NetworkManager.Singleton;
            // Runs before the host check, so it also runs on clients.
            Effects.EnsureRegistered(net);
            StartOfRound round = StartOfRound.Instance;
            bool meHost = net != null && net.IsListening && net.IsHost && round != null && round.localPlayerController != null;
            // Recomputed every pass, so capture stops as soon as the player is not a listening
            // host or the setting is turned off.
            VoiceCapture.Active = meHost && Plugin.RecordFriends.Value;

            if (Plugin.HideNames.Value)
            {
                // Runs on clients too; a tag the game re-enables is hidden again on the next pass.
                HideNameTags(round);
            }

            if (!meHost)
            {
                return;
            }

            if (Time.unscaledTime >= nextSpeakerRefresh)
            {
                nextSpeakerRefresh = Time.unscaledTime + 1f;
                RefreshSpeakers(round);
            }

            if (Plugin.CentralPlayback.Value)
            {
                CentralPlayback.Tick(round);
            }
            Effects.Tick(round);
            MonsterVoice.Tick(round);
            NightEvents.Tick(round);
            LiveSpeech.Tick(round);
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError("Error en MirageVoces: " + e);
            // A persistent error is then logged every five seconds instead of four times a second.
            nextTick = Time.unscaledTime + 5f;
        }
    }

    private static void HideNameTags(StartOfRound round)
    {
        if (round == null || round.allPlayerScripts == null)
        {
            return;
        }
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            if (player != null && player.usernameCanvas != null && player.usernameCanvas.enabled)
            {
                player.usernameCanvas.enabled = false;
            }
        }
    }

    private void RefreshSpeakers(StartOfRound round)
    {
        // The rate Dissonance opens the microphones at; read here because this is the main thread.
        VoiceCapture.SampleRate = AudioSettings.outputSampleRate;

        var speakers = new List<(SamplePlaybackComponent Playback, ulong SteamId, string Name, bool Dead)>();
        SortedDictionary<ulong, string> names = new SortedDictionary<ulong, string>();
        foreach (PlayerControllerB player in round.allPlayerScripts)
        {
            // Excludes the local player and players without a Steam id, since recordings are keyed
            // by it.
            if (player == null || player == round.localPlayerController || player.playerSteamId == 0)
            {
                continue;
            }
            // Keeps connected players and dead ones; empty slots are neither.
            if (!(player.isPlayerControlled || player.isPlayerDead))
            {
                continue;
            }
            // Names are kept even when the voice component below is missing.
            names[player.playerSteamId] = player.playerUsername;

            PlayerVoiceIngameSettings settings = player.currentVoiceChatIngameSettings;
            if (settings == null)
            {
                continue;
            }
            if (playbackField?.GetValue(settings) is not Component playbackComponent)
            {
                continue;
            }
            if (playbackComponent.GetComponent<SamplePlaybackComponent>() is SamplePlaybackComponent playback)
            {
                speakers.Add((playback, player.playerSteamId, player.playerUsername, player.isPlayerDead));
            }
        }
        // Replaces the capture set each second, so players who leave drop out within a second.
        VoiceCapture.SetSpeakers(speakers);
        SavePlayerNames(names);
        SavePresent(round);
    }

    /// <summary>Who is in the session right now, for the presence map.</summary>
    private void SavePresent(StartOfRound round)
    {
        IOrderedEnumerable<string> entries = round.allPlayerScripts
            .Where(p => p != null && (p == round.localPlayerController || p.isPlayerControlled || p.isPlayerDead))
            .Select(p => "  \"" + p.playerUsername.Replace("\\", string.Empty).Replace("\"", string.Empty) + "\"")
            .OrderBy(s => s);
        string json = "[\n" + string.Join(",\n", entries) + "\n]\n";
        // lastPresent is set only after a successful write, so a failed write is retried on the
        // next refresh.
        if (json == lastPresent)
        {
            return;
        }
        try
        {
            string dir = Path.Combine(Plugin.MirageDir, "Centralizado", "Vivo");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "presentes.json"), json, new UTF8Encoding(false));
            lastPresent = json;
        }
        catch (IOException)
        {
        }
    }

    /// <summary>Keeps a steamid -> name map so the player panel works from any save, even solo.</summary>
    private void SavePlayerNames(SortedDictionary<ulong, string> current)
    {
        if (current.Count == 0)
        {
            return; // nobody else on the session: keep what we already know
        }
        string path = Path.Combine(Plugin.MirageDir, "Centralizado", "jugadores.json");
        if (knownNames == null)
        {
            knownNames = new SortedDictionary<ulong, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    // "steamid": "name"
                    string[] parts = line.Trim().TrimEnd(',').Split(new[] { "\": \"" }, System.StringSplitOptions.None);
                    // Reads only the one-entry-per-line format this method writes: the line "123":
                    // "Name", splits into "123 and Name", which trim to 123 and Name. Other lines
                    // are ignored.
                    if (parts.Length == 2 && ulong.TryParse(parts[0].Trim('"', ' '), out ulong id))
                    {
                        knownNames[id] = parts[1].TrimEnd('"');
                    }
                }
            }
        }
        foreach (KeyValuePair<ulong, string> kv in current)
        {
            // Names from this session overwrite stored ones; entries for absent players are kept.
            knownNames[kv.Key] = kv.Value.Replace("\\", string.Empty).Replace("\"", string.Empty);
        }
        // SortedDictionary keeps keys in numeric order, so the same data always yields the same
        // text and the comparison below works.
        string json = "{\n" + string.Join(",\n", knownNames.Select(kv => $"  \"{kv.Key}\": \"{kv.Value}\"")) + "\n}\n";
        if (json == lastPlayersJson)
        {
            return;
        }
        // Unlike SavePresent, IO errors here reach Update's catch and pause all ticking for five
        // seconds; lastPlayersJson stays unchanged, so the write is retried.
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, json, new UTF8Encoding(false));
        lastPlayersJson = json;
    }
}
