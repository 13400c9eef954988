using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace MirageVoces
{
    /// Others' voices played as effects for everyone: the host picks and sends them,
    /// and every client spatialises them locally.
    internal static class Effects
    {
        /// Audio payload for a remote effect: raw 16-bit PCM plus the rate it was recorded at.
        internal sealed class Clip
        {
            public int Rate;
            public byte[] Pcm;
        }

        private static readonly string[] BodyCats = { "ayuda", "grito", "llamada", "nombre", "frase" };
        private static readonly string[] WalkieCats = { "ayuda", "grito", "llamada", "seguir", "nave", "aviso" };
        private static readonly string[] DoorCats = { "llamada", "nombre", "seguir", "ayuda", "botin", "grito" };

        private static readonly System.Random random = new System.Random();

        /// Recorded answers by player, read from Centralizado/Respuestas: each wav with its
        /// opus twin, typed by the part of its filename before "__".
        internal static class Answers
        {
            internal sealed class Entry
            {
                public string Type;
                public string Wav;
                public string Opus;
            }

            private static Dictionary<string, List<Entry>> byPlayer = new Dictionary<string, List<Entry>>();
            private static float nextRefresh;

            private static void RefreshIfStale()
            {
                if (Time.unscaledTime < nextRefresh) return;
                nextRefresh = Time.unscaledTime + 10f;
                string root = Path.Combine(Plugin.MirageDir, "Centralizado", "Respuestas");
                Dictionary<string, List<Entry>> found = new Dictionary<string, List<Entry>>();
                if (Directory.Exists(root))
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        List<Entry> items = Directory.GetFiles(dir, "*.wav")
                            .Where(f => !f.EndsWith(".tmp48.wav", StringComparison.OrdinalIgnoreCase))
                            .Select(f => new Entry
                            {
                                Type = Path.GetFileName(f).Split(new[] { "__" }, 2, StringSplitOptions.None)[0],
                                Wav = f,
                                Opus = Path.ChangeExtension(f, ".opus"),
                            })
                            .Where(e => File.Exists(e.Opus)).ToList();
                        if (items.Count > 0) found[Path.GetFileName(dir)] = items;
                    }
                byPlayer = found;
            }

            internal static string BestType(StartOfRound round, PlayerControllerB p, string[] types)
            {
                RefreshIfStale();
                List<Entry> all;
                if (!byPlayer.TryGetValue(KeyFor(round, p), out all)) return null;
                return types.FirstOrDefault(t => all.Any(e => e.Type == t));
            }

            /// The last answer picked per player, so a random answer of a type doesn't repeat right away.
            private static readonly Dictionary<string, string> lastPicked = new Dictionary<string, string>();

            internal static Entry Pick(StartOfRound round, PlayerControllerB p, string type)
            {
                RefreshIfStale();
                string key = KeyFor(round, p);
                List<Entry> all;
                if (type == null || !byPlayer.TryGetValue(key, out all)) return null;
                List<Entry> same = all.Where(e => e.Type == type).ToList();
                if (same.Count == 0) return null;
                string last; lastPicked.TryGetValue(key, out last);
                List<Entry> pool = same.Count > 1 ? same.Where(e => e.Wav != last).ToList() : same;
                Entry pick = pool[random.Next(pool.Count)];
                lastPicked[key] = pick.Wav;
                return pick;
            }
        }

        private enum Kind : byte
        {
            Door = 0,
            Body = 1,   // a dead player's voice, spatialised from their body
            Walkie = 2, // voice on a walkie that is switched on
            Monster = 3,// an enemy's own voice, from its position
            Lonely = 4,  // heard just behind the target's head
            Ship = 5,
        }

        private const string MessageName = "MirageVoces.Efecto";

        private static CustomMessagingManager registeredOn;

        /// Re-registers on each connection: handlers died with the previous CustomMessagingManager.
        internal static void EnsureRegistered(NetworkManager net)
        {
            CustomMessagingManager manager = net != null && net.IsListening ? net.CustomMessagingManager : null;
            if (manager == null) { registeredOn = null; return; }
            if (manager == registeredOn) return;
            manager.RegisterNamedMessageHandler(MessageName, OnMessage);
            registeredOn = manager;
        }

        private static void Send(Kind kind, Vector3 pos, ulong playerId, int footsteps, Clip clip)
        {
            NetworkManager net = NetworkManager.Singleton;
            int capacity = clip.Pcm.Length + 64;
            using (FastBufferWriter writer = new FastBufferWriter(capacity, Allocator.Temp, capacity))
            {
                byte kindValue = (byte)kind;
                writer.WriteValueSafe(ref kindValue);
                writer.WriteValueSafe(ref pos);
                writer.WriteValueSafe(ref playerId);
                writer.WriteValueSafe(ref footsteps);
                writer.WriteValueSafe(ref clip.Rate);
                int length = clip.Pcm.Length;
                writer.WriteValueSafe(ref length);
                writer.WriteBytesSafe(clip.Pcm);
                net.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableFragmentedSequenced);
            }
            Play(kind, pos, playerId, footsteps, clip.Rate, clip.Pcm); // the host hears it too
        }

        private static void OnMessage(ulong sender, FastBufferReader reader)
        {
            try
            {
                if (NetworkManager.Singleton.IsHost) return; // already played locally on send
                byte kindValue; reader.ReadValueSafe(out kindValue);
                Vector3 pos; reader.ReadValueSafe(out pos);
                ulong playerId; reader.ReadValueSafe(out playerId);
                int footsteps; reader.ReadValueSafe(out footsteps);
                int rate; reader.ReadValueSafe(out rate);
                int length; reader.ReadValueSafe(out length);
                if (length <= 0 || length > 1000000) return;
                byte[] pcm = new byte[length];
                reader.ReadBytesSafe(ref pcm, length);
                Play((Kind)kindValue, pos, playerId, footsteps, rate, pcm);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Efecto recibido con error: " + ex.Message); }
        }

        private static void Play(Kind kind, Vector3 pos, ulong playerId, int footsteps, int rate, byte[] pcm)
        {
            StartOfRound round = StartOfRound.Instance;
            PlayerControllerB local = round != null ? round.localPlayerController : null;
            if (local == null) return;

            float[] data = new float[pcm.Length / 2];
            for (int i = 0; i < data.Length; i++) data[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
            AudioClip clip = AudioClip.Create("MirageVoces", data.Length, 1, rate, false);
            clip.SetData(data, 0);
            UnityEngine.Object.Destroy(clip, clip.length + footsteps * 0.5f + 2f); // once played, footsteps or walkie click first

            if (kind == Kind.Body)
            {
                if (playerId >= (ulong)round.allPlayerScripts.Length) return;
                DeadBodyInfo body = round.allPlayerScripts[playerId].deadBody;
                if (body == null || body.deactivated || !body.gameObject.activeInHierarchy) return;
                Transform parent = body.bodyParts != null && body.bodyParts.Length > 0 && body.bodyParts[0] != null ? body.bodyParts[0].transform : body.transform;
                PlayAndDestroy(MakeSource(parent, parent.position, Plugin.BodyVolume.Value, 1f, 9f), clip, 0f);
            }
            else if (kind == Kind.Walkie)
            {
                PlayerControllerB holder = local.isPlayerDead ? local.spectatedPlayerScript : local;
                if (holder == null || holder.isPlayerDead) return; // nobody alive to hold a walkie
                // only a walkie that is switched on carries the voice
                WalkieTalkie walkie = holder.ItemSlots.OfType<WalkieTalkie>().FirstOrDefault(w => w != null && w.isBeingUsed);
                if (walkie == null) return;
                AudioSource src = MakeSource(walkie.transform, walkie.transform.position, Plugin.WalkieVolume.Value, 1f, 8f);
                src.gameObject.AddComponent<AudioHighPassFilter>().cutoffFrequency = 500f;
                src.gameObject.AddComponent<AudioLowPassFilter>().cutoffFrequency = 3200f;
                src.gameObject.AddComponent<AudioDistortionFilter>().distortionLevel = 0.45f;
                Runner.Instance.StartCoroutine(WalkieRoutine(walkie, src, clip));
            }
            else if (kind == Kind.Lonely)
            {
                bool forMe = local.playerClientId == playerId && !local.isPlayerDead;
                bool spectating = local.isPlayerDead && local.spectatedPlayerScript != null && local.spectatedPlayerScript.playerClientId == playerId;
                if (!forMe && !spectating) return;
                PlayerControllerB who = forMe ? local : local.spectatedPlayerScript;
                Transform head = who.gameplayCamera != null ? who.gameplayCamera.transform : who.transform;
                float side = (random.NextDouble() < 0.5 ? -1f : 1f);
                PlayAndDestroy(MakeSource(head, head.position - head.forward * 1.2f + head.right * side * 0.8f, Plugin.LonelyVolume.Value, 0.5f, spectating ? 12f : 5f), clip, 0f);
            }
            else if (kind == Kind.Ship)
            {
                AudioSource ship = round.speakerAudioSource;
                if (ship == null) return;
                ship.PlayOneShot(clip, Plugin.ShipVolume.Value);
            }
            else if (kind == Kind.Monster)
            {
                if (NetworkManager.Singleton?.SpawnManager?.SpawnedObjects == null ||
                    !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(playerId, out NetworkObject enemy) ||
                    enemy == null) return;
                bool whisper = footsteps == 1;
                AudioSource src = MakeSource(enemy.transform, enemy.transform.position + Vector3.up * 2f,
                    Plugin.BrackenVolume.Value * (whisper ? 0.85f : 1f), whisper ? 3f : 1.5f, whisper ? 24f : 28f);
                src.gameObject.AddComponent<AudioLowPassFilter>();
                src.gameObject.AddComponent<OccludeAudio>();
                PlayAndDestroy(src, clip, 0f);
            }
            else // door / hidden-spot echo: lands at the point, heard round a corner
            {
                AudioSource src = MakeSource(null, pos, Plugin.DoorVolume.Value, 1.5f, 22f);
                src.gameObject.AddComponent<AudioLowPassFilter>();
                src.gameObject.AddComponent<OccludeAudio>();
                Runner.Instance.StartCoroutine(DoorRoutine(src, clip, footsteps));
            }
        }

        private static AudioSource MakeSource(Transform parent, Vector3 pos, float volume, float minDist, float maxDist)
        {
            GameObject go = new GameObject(MessageName);
            go.transform.position = pos;
            if (parent != null) go.transform.SetParent(parent, true);
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = minDist;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.volume = volume;
            src.playOnAwake = false;
            return src;
        }

        private static void PlayAndDestroy(AudioSource src, AudioClip clip, float delay)
        {
            src.clip = clip;
            src.PlayDelayed(delay);
            UnityEngine.Object.Destroy(src.gameObject, delay + clip.length / Mathf.Max(0.1f, src.pitch) + 1f);
        }

        private static IEnumerator WalkieRoutine(WalkieTalkie walkie, AudioSource src, AudioClip clip)
        {
            if (walkie.startTransmissionSFX != null && walkie.startTransmissionSFX.Length > 0 && walkie.thisAudio != null)
                walkie.thisAudio.PlayOneShot(walkie.startTransmissionSFX[random.Next(walkie.startTransmissionSFX.Length)]);
            yield return new WaitForSeconds(0.25f);
            if (src == null) yield break;
            PlayAndDestroy(src, clip, 0f);
            yield return new WaitForSeconds(clip.length + 0.1f);
            if (walkie != null && walkie.stopTransmissionSFX != null && walkie.stopTransmissionSFX.Length > 0 && walkie.thisAudio != null)
                walkie.thisAudio.PlayOneShot(walkie.stopTransmissionSFX[random.Next(walkie.stopTransmissionSFX.Length)]);
        }

        private static IEnumerator DoorRoutine(AudioSource src, AudioClip clip, int footsteps)
        {
            FootstepSurface[] surfaces = StartOfRound.Instance.footstepSurfaces;
            AudioClip[] steps = surfaces != null && surfaces.Length > 0 ? surfaces[0].clips : null;
            for (int i = 0; i < footsteps && steps != null && steps.Length > 0; i++)
            {
                if (src == null) yield break;
                src.PlayOneShot(steps[random.Next(steps.Length)], 0.8f);
                yield return new WaitForSeconds(0.38f + (float)random.NextDouble() * 0.12f);
            }
            if (src == null) yield break;
            yield return new WaitForSeconds(0.4f);
            PlayAndDestroy(src, clip, 0f);
        }

        // ---- host-side triggers ---------------------------------------------------------

        private static readonly Dictionary<ulong, float> nextBody = new Dictionary<ulong, float>();
        private static float nextWalkie;
        private static float nextDoor;
        private static float nextLibraryRefresh;
        private static float nextDoorRefresh;
        private static DoorLock[] doors = new DoorLock[0];
        private static readonly System.Reflection.FieldInfo doorOpenedField = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
        private static float nextNamesRefresh;
        private static List<(string owner, string wav, string who, bool shortName)> names = new List<(string, string, string, bool)>();

        /// The timed triggers, while the ship has landed; dead players count too.
        internal static void Tick(StartOfRound round)
        {
            float now = Time.time;
            if (!round.shipHasLanded || round.inShipPhase)
            {
                nextBody.Clear();
                nextWalkie = now + Range(Plugin.WalkieMinSeconds.Value, Plugin.WalkieMaxSeconds.Value);
                nextDoor = now + Range(Plugin.DoorMinSeconds.Value, Plugin.DoorMaxSeconds.Value);
                return;
            }
            if (now >= nextLibraryRefresh)
            {
                nextLibraryRefresh = now + 10f;
                Library.Refresh();
            }
            if (Library.IsEmpty) return;
            List<PlayerControllerB> players = round.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead)).ToList();

            if (Plugin.BodiesEnabled.Value) TickBodies(round, players, now);
            if (Plugin.WalkieEnabled.Value && now >= nextWalkie) TickWalkie(round, players, now);
            if (Plugin.DoorsEnabled.Value && now >= nextDoor) TickDoor(round, players, now);
        }

        private static void TickBodies(StartOfRound round, List<PlayerControllerB> players, float now)
        {
            foreach (PlayerControllerB p in players)
            {
                DeadBodyInfo body = p.deadBody;
                if (!p.isPlayerDead || body == null || body.deactivated || !body.gameObject.activeInHierarchy)
                {
                    nextBody.Remove(p.playerClientId);
                    continue;
                }
                float at;
                if (!nextBody.TryGetValue(p.playerClientId, out at)) { nextBody[p.playerClientId] = now + Range(15f, 35f); continue; }
                if (now < at) continue;
                nextBody[p.playerClientId] = now + Range(Plugin.BodyMinSeconds.Value, Plugin.BodyMaxSeconds.Value);
                Clip clip = Library.Pick(KeyFor(round, p), BodyCats);
                if (clip == null) continue;
                Send(Kind.Body, body.transform.position, p.playerClientId, 0, clip);
                Plugin.Log.LogInfo("[efecto] el cadaver de " + p.playerUsername + " susurra.");
                Events.Log("cadaver", p.playerUsername, null, null, null);
            }
        }

        private static void TickWalkie(StartOfRound round, List<PlayerControllerB> players, float now)
        {
            nextWalkie = now + Range(Plugin.WalkieMinSeconds.Value, Plugin.WalkieMaxSeconds.Value);
            // a walkie must already be switched on by someone: we don't conjure one up
            if (!players.Any(p => !p.isPlayerDead && p.ItemSlots.OfType<WalkieTalkie>().Any(w => w != null && w.isBeingUsed))) return;
            // dead players' voices first; anyone's when none of them has phrases
            List<PlayerControllerB> pool = players.Where(p => p.isPlayerDead && Library.Has(KeyFor(round, p))).ToList();
            if (pool.Count == 0) pool = players.Where(p => Library.Has(KeyFor(round, p))).ToList();
            if (pool.Count == 0) return;
            PlayerControllerB p = pool[random.Next(pool.Count)];
            Clip clip = Library.Pick(KeyFor(round, p), WalkieCats);
            if (clip == null) return;
            Send(Kind.Walkie, Vector3.zero, p.playerClientId, 0, clip);
            Plugin.Log.LogInfo("[efecto] walkie falso con la voz de " + p.playerUsername + ".");
            Events.Log("walkie", p.playerUsername, null, null, null);
        }

        private static void TickDoor(StartOfRound round, List<PlayerControllerB> players, float now)
        {
            nextDoor = now + Range(Plugin.DoorMinSeconds.Value, Plugin.DoorMaxSeconds.Value);
            if (now >= nextDoorRefresh) { nextDoorRefresh = now + 20f; doors = UnityEngine.Object.FindObjectsOfType<DoorLock>(); }
            List<PlayerControllerB> inside = players.Where(p => !p.isPlayerDead && p.isInsideFactory).ToList();
            if (inside.Count == 0) return;
            PlayerControllerB target = inside[random.Next(inside.Count)];
            Vector3 pos = target.transform.position;
            List<PlayerControllerB> speakers = players.Where(p => p != target && Library.Has(KeyFor(round, p)) &&
                (p.isPlayerDead || Vector3.Distance(p.transform.position, pos) > 25f)).ToList();
            if (speakers.Count == 0) return;
            PlayerControllerB p = speakers[random.Next(speakers.Count)];
            if (DoorNear(round, target, p, DoorCats))
            {
                Plugin.Log.LogInfo("[efecto] voz de " + p.playerUsername + " tras una puerta cerca de " + target.playerUsername + ".");
                Events.Log("puerta", p.playerUsername, target.playerUsername, null, null);
            }
        }

        /// A voice from beyond the door nearest the listener. False if no closed door is near.
        internal static bool DoorNear(StartOfRound round, PlayerControllerB listener, PlayerControllerB speaker, string[] cats)
        {
            DoorLock door = FindDoor(listener);
            if (door == null) return false;
            Clip clip = Library.Pick(KeyFor(round, speaker), cats);
            if (clip == null) return false;
            Send(Kind.Door, door.transform.position + Vector3.up, speaker.playerClientId, random.Next(2, 5), clip);
            return true;
        }

        /// A given clip from a door near the listener.
        internal static bool DoorClip(PlayerControllerB listener, PlayerControllerB speaker, Clip clip, int footsteps)
        {
            DoorLock door = FindDoor(listener);
            if (door == null || clip == null) return false;
            Send(Kind.Door, door.transform.position + Vector3.up, speaker.playerClientId, footsteps, clip);
            return true;
        }

        internal static bool MonsterClip(EnemyAI enemy, Clip clip, bool whisper)
        {
            if (enemy == null || clip == null || enemy.NetworkObject == null) return false;
            Send(Kind.Monster, enemy.transform.position, enemy.NetworkObjectId, whisper ? 1 : 0, clip);
            return true;
        }

        internal static bool WalkieClip(PlayerControllerB speaker, Clip clip)
        {
            if (clip == null) return false;
            Send(Kind.Walkie, Vector3.zero, speaker.playerClientId, 0, clip);
            return true;
        }

        internal static bool HiddenSpotClip(PlayerControllerB listener, PlayerControllerB speaker, Clip clip)
        {
            RoundManager rm = RoundManager.Instance;
            if (clip == null || rm == null) return false;
            GameObject[] nodes = listener.isInsideFactory ? rm.insideAINodes : rm.outsideAINodes;
            if (nodes == null || nodes.Length == 0) return false;
            Vector3 eye = listener.gameplayCamera != null ? listener.gameplayCamera.transform.position : listener.transform.position + Vector3.up * 1.6f;
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            List<Vector3> candidates = nodes.Where(n => n != null).Select(n => n.transform.position + Vector3.up * 1.2f)
                .Where(pos => { float d = Vector3.Distance(pos, eye); return d > 8f && d < 20f; }).ToList();
            if (candidates.Count == 0) return false;
            List<Vector3> hidden = candidates.Where(pos => Physics.Linecast(eye, pos, mask, QueryTriggerInteraction.Ignore)).ToList();
            List<Vector3> pool = hidden.Count > 0 ? hidden : candidates;
            Send(Kind.Door, pool[random.Next(pool.Count)], speaker.playerClientId, random.Next(0, 3), clip);
            return true;
        }

        private static DoorLock FindDoor(PlayerControllerB listener)
        {
            if (!listener.isInsideFactory) return null;
            if (Time.time >= nextDoorRefresh)
            {
                nextDoorRefresh = Time.time + 20f;
                doors = UnityEngine.Object.FindObjectsOfType<DoorLock>();
            }
            Vector3 eye = listener.transform.position; // ground level: a door is vertical, height doesn't matter
            List<DoorLock> near = doors.Where(d => d != null && !IsOpen(d))
                .Where(d => { float dist = Vector3.Distance(d.transform.position, eye); return dist > 4f && dist < 14f; }).ToList();
            return near.Count > 0 ? near[random.Next(near.Count)] : null;
        }

        /// One of a player's phrases, heard from the given point.
        internal static bool PlayAt(StartOfRound round, Vector3 pos, PlayerControllerB speaker, string[] cats)
        {
            if (Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            Clip clip = Library.Pick(KeyFor(round, speaker), cats);
            if (clip == null) return false;
            Send(Kind.Door, pos, speaker.playerClientId, 0, clip);
            return true;
        }

        /// One of a player's phrases, on the walkie.
        internal static bool WalkieFrom(StartOfRound round, PlayerControllerB speaker, string[] cats)
        {
            Clip clip = Library.Pick(KeyFor(round, speaker), cats);
            if (clip == null) return false;
            Send(Kind.Walkie, Vector3.zero, speaker.playerClientId, 0, clip);
            return true;
        }

        internal static bool PointClip(Vector3 pos, PlayerControllerB speaker, Clip clip)
        {
            if (clip == null) return false;
            Send(Kind.Door, pos, speaker.playerClientId, 0, clip);
            return true;
        }

        internal static bool LonelyClip(PlayerControllerB target, PlayerControllerB owner, Clip clip)
        {
            if (clip == null) return false;
            Send(Kind.Lonely, Vector3.zero, target.playerClientId, 0, clip);
            return true;
        }

        internal static bool ShipClip(PlayerControllerB owner, Clip clip)
        {
            if (clip == null) return false;
            Send(Kind.Ship, Vector3.zero, owner.playerClientId, 0, clip);
            return true;
        }

        /// A phrase from any of the given categories, with its path.
        internal static (string path, Clip clip)? PickAnyClip(StartOfRound round, PlayerControllerB p, string[] cats)
        {
            if (Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            string path = Library.PickAnyPath(KeyFor(round, p), cats);
            if (path == null) return null;
            Clip clip = ReadWavFile(path);
            return clip != null ? (path, clip) : null;
        }

        /// Whether this voice has any of the given phrases – peeks without moving the
        /// rotation, so the next pick stays intact.
        internal static bool HasAnyClip(StartOfRound round, PlayerControllerB p, string[] cats)
        {
            if (Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            return Library.PickAnyPath(KeyFor(round, p), cats, peek: true) != null;
        }

        internal static Clip PickClip(StartOfRound round, PlayerControllerB p, string[] cats)
        {
            if (Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            return Library.Pick(KeyFor(round, p), cats);
        }

        /// The latest phrase a voice recorded between two times, by file date.
        /// Key is "yo" or a steam id (Efectos/<key>/).
        internal static string LatestClip(string key, DateTime from, DateTime to)
        {
            string dir = Path.Combine(Plugin.MirageDir, "Centralizado", "Efectos", key);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir, "*.wav").Select(f => (f, time: File.GetLastWriteTime(f)))
                .Where(x => x.time >= from && x.time <= to).OrderByDescending(x => x.time).Select(x => x.f).FirstOrDefault();
        }

        /// The opus twin of a phrase's wav, or null when it has none.
        internal static string OpusFor(string key, string wav)
        {
            string stem = Path.GetFileNameWithoutExtension(wav);
            int split = stem.IndexOf("__", StringComparison.Ordinal);
            string name = (split >= 0 ? stem.Substring(split + 2) : stem) + ".opus";
            string dir = key == "yo" ? Path.Combine(Plugin.MirageDir, "Recording") : Path.Combine(Plugin.ActiveDir, key);
            string opus = Path.Combine(dir, name);
            return File.Exists(opus) ? opus : null;
        }

        /// Another player saying the target's name: a recorded name clip, with who recorded it.
        /// Prefers the ones from the answers when there are any.
        internal static (PlayerControllerB from, string wav)? NameClip(StartOfRound round, PlayerControllerB target, List<PlayerControllerB> players)
        {
            if (Time.unscaledTime >= nextNamesRefresh) { nextNamesRefresh = Time.unscaledTime + 15f; names = ReadNames(); }
            string who = LiveSpeech.Normalize(target.playerUsername);
            string targetKey = KeyFor(round, target);
            Dictionary<string, PlayerControllerB> owners = players.Where(p => p != target).GroupBy(p => KeyFor(round, p)).ToDictionary(g => g.Key, g => g.First());
            List<(string owner, string wav, string who, bool shortName)> matches = names.Where(n =>
                LiveSpeech.Normalize(n.who) == who && n.owner != targetKey && owners.ContainsKey(n.owner) && File.Exists(n.wav)).ToList();
            if (matches.Count == 0) return null;
            List<(string owner, string wav, string who, bool shortName)> shorts = matches.Where(n => n.shortName).ToList();
            List<(string owner, string wav, string who, bool shortName)> pool = shorts.Count > 0 && random.NextDouble() < 0.75 ? shorts : matches;
            var pick = pool[random.Next(pool.Count)];
            return (owners[pick.owner], pick.wav);
        }

        private static List<(string owner, string wav, string who, bool shortName)> ReadNames()
        {
            List<(string, string, string, bool)> found = new List<(string, string, string, bool)>();
            void Read(string file, string root, string ext, bool shortName)
            {
                if (!File.Exists(file)) return; // the Answers folder has its own names.txt
                try
                {
                    foreach (string row in File.ReadAllLines(file))
                    {
                        int split = row.LastIndexOf('|');
                        int slash = row.IndexOf('/');
                        if (split <= 0 || slash <= 0 || slash > split) continue;
                        string owner = row.Substring(0, slash);
                        found.Add((owner, Path.Combine(root, owner, row.Substring(slash + 1, split - slash - 1) + ext), row.Substring(split + 1).Trim(), shortName));
                    }
                }
                catch (IOException) { }
            }
            string root = Path.Combine(Plugin.MirageDir, "Centralizado");
            Read(Path.Combine(root, "Respuestas", "nombres.txt"), Path.Combine(root, "Respuestas"), ".wav", true);
            Read(Path.Combine(root, "Efectos", "nombres.txt"), Path.Combine(root, "Efectos"), "", false);
            return found;
        }

        internal static string FindOpus(StartOfRound round, PlayerControllerB p, string[] cats)
        {
            if (Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            string key = KeyFor(round, p);
            string wav = Library.PickPath(key, cats);
            if (wav == null) return null;
            // the opus twin of the picked phrase
            string stem = Path.GetFileNameWithoutExtension(wav);
            int split = stem.IndexOf("__", StringComparison.Ordinal);
            string opusName = (split >= 0 ? stem.Substring(split + 2) : stem) + ".opus";
            // the local player's own phrases live in Recording
            string opus = key == "yo"
                ? Path.Combine(Plugin.MirageDir, "Recording", opusName)
                : Path.Combine(Plugin.ActiveDir, key, opusName);
            return File.Exists(opus) ? opus : null;
        }

        /// Does this voice have any phrases at all?
        internal static bool HasPhrases(StartOfRound round, PlayerControllerB p)
        {
            if (Library.IsEmpty || Time.time >= nextLibraryRefresh) { nextLibraryRefresh = Time.time + 10f; Library.Refresh(); }
            return Library.Has(KeyFor(round, p));
        }

        private static bool IsOpen(DoorLock d)
        {
            return doorOpenedField != null && (bool)doorOpenedField.GetValue(d);
        }

        /// Everyone's phrases by one key: "yo" for the local player, a steam id for anyone else.
        internal static string KeyFor(StartOfRound round, PlayerControllerB p)
        {
            return p == round.localPlayerController ? "yo" : p.playerSteamId.ToString();
        }

        private static float Range(float a, float b)
        {
            return Mathf.Min(a, b) + (float)random.NextDouble() * Mathf.Abs(b - a);
        }

        /// One phrase's pcm + rate, or null when it can't be read.
        internal static Clip ReadWavFile(string path)
        {
            try { return Library.ReadWav(path); }
            catch (Exception ex) { Plugin.Log.LogWarning("No se pudo leer " + Path.GetFileName(path) + ": " + ex.Message); return null; }
        }

        /// Everyone's voice phrases, scanned from disk and grouped by key
        /// ("yo" for the local player, a steam id for anyone else). A phrase's category is the part of
        /// its filename before "__". Refreshed now and then: files appear as the server writes them.
        private static class Library
        {
            private static Dictionary<string, List<(string cat, string path)>> byPlayer = new Dictionary<string, List<(string, string)>>();

            public static bool IsEmpty { get { return byPlayer.Count == 0; } }

            public static bool Has(string key)
            {
                List<(string, string)> all;
                return byPlayer.TryGetValue(key, out all) && all.Count > 0;
            }

            public static void Refresh()
            {
                string root = Path.Combine(Plugin.MirageDir, "Centralizado", "Efectos");
                Dictionary<string, List<(string, string)>> found = new Dictionary<string, List<(string, string)>>();
                if (Directory.Exists(root))
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        List<(string cat, string path)> items = Directory.GetFiles(dir, "*.wav")
                            .Select(f => (Path.GetFileName(f).Split(new[] { "__" }, 2, StringSplitOptions.None)[0], f)).ToList();
                        if (items.Count > 0) found[Path.GetFileName(dir)] = items;
                    }
                byPlayer = found;
            }

            /// The last phrase picked per voice, so the same one isn't picked twice in a row.
            private static readonly Dictionary<string, string> lastPicked = new Dictionary<string, string>();

            public static string PickPath(string key, string[] cats)
            {
                List<(string cat, string path)> all;
                if (!byPlayer.TryGetValue(key, out all) || all.Count == 0) return null;
                List<(string cat, string path)> pool = all;
                foreach (string cat in cats)
                {
                    List<(string cat, string path)> these = all.Where(c => c.cat == cat).ToList();
                    if (these.Count > 0) { pool = these; break; }
                }
                string last; lastPicked.TryGetValue(key, out last);
                List<(string cat, string path)> fresh = pool.Count > 1 ? pool.Where(c => c.path != last).ToList() : pool;
                string pick = fresh[random.Next(fresh.Count)].path;
                lastPicked[key] = pick;
                return pick;
            }

            /// A phrase from any of these categories, avoiding the last one picked;
            /// a peek just returns the first without moving the rotation.
            public static string PickAnyPath(string key, string[] cats, bool peek = false)
            {
                List<(string cat, string path)> all;
                if (!byPlayer.TryGetValue(key, out all)) return null;
                List<(string cat, string path)> pool = all.Where(c => cats.Contains(c.cat)).ToList();
                if (pool.Count == 0) return null;
                if (peek) return pool[0].path;
                string last; lastPicked.TryGetValue(key, out last);
                List<(string cat, string path)> fresh = pool.Count > 1 ? pool.Where(c => c.path != last).ToList() : pool;
                string pick = fresh[random.Next(fresh.Count)].path;
                lastPicked[key] = pick;
                return pick;
            }

            public static Clip Pick(string key, string[] cats)
            {
                string path = PickPath(key, cats);
                if (path == null) return null;
                try { return ReadWav(path); }
                catch (Exception ex) { Plugin.Log.LogWarning("No se pudo leer " + Path.GetFileName(path) + ": " + ex.Message); return null; }
            }

            /// PCM rate + bytes from a general 16-bit PCM wav.
            internal static Clip ReadWav(string path)
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                {
                    r.ReadBytes(12);
                    int rate = 16000;
                    while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                    {
                        string id = new string(r.ReadChars(4));
                        int size = r.ReadInt32();
                        if (id == "fmt ") rate = BitConverter.ToInt32(r.ReadBytes(size), 4);
                        else if (id == "data")
                        {
                            size = (int)Math.Min(size, r.BaseStream.Length - r.BaseStream.Position);
                            return new Clip { Rate = rate, Pcm = r.ReadBytes(size & ~1) };
                        }
                        else r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                    }
                }
                return null;
            }
        }
    }
}
