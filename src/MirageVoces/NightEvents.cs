/*
 * Runs night-time events from repeated calls to Tick. It detects landing and take-off edges,
 * resets per-moon state on landing and drops pending work on take-off. While on a moon,
 * TickLastWords spots each player's change from alive to dead, logs it, adds the player to
 * diedOnMoon and may arm the ship-voice timer. It also queues a Death entry that later replays the
 * player's latest clip through a nearby mimic or from the body. TickLonely whispers other players'
 * clips to anyone left apart long enough. TickShip plays a dead player's voice through the ship
 * speaker once its timer is due and someone alive is in the ship room.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace MirageVoces {
    /// <summary>Momentos nocturnos: ultimas palabras, el que se queda solo y la voz del altavoz de la nave.</summary>
    internal static class NightEvents {
        private static readonly string[] ShipCats = { "ayuda", "llamada", "grito", "nombre" };
        private static readonly string[] LonelyCats = { "llamada", "ayuda", "seguir", "aviso", "nombre", "grito", "risa" };
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// Holds the last known dead flag for each client id, and each tick compares against it to
        /// find new deaths. It is never cleared, only reseeded on landing.
        /// </summary>
        private static readonly Dictionary<ulong, bool> wasDead = new Dictionary<ulong, bool>();
        private static readonly List<Death> deaths = new List<Death>();
        /// <summary>
        /// Records the game time at which each player started being apart from everyone.
        /// </summary>
        private static readonly Dictionary<ulong, float> aloneSince = new Dictionary<ulong, float>();
        /// <summary>
        /// Records the earliest game time at which each lonely player may hear the next whisper.
        /// </summary>
        private static readonly Dictionary<ulong, float> nextWhisper = new Dictionary<ulong, float>();
        private static readonly HashSet<ulong> warnedNoNames = new HashSet<ulong>();
        private static readonly List<PlayerControllerB> diedOnMoon = new List<PlayerControllerB>();

        private static bool wasOnMoon, wasLeaving;
        private static int shipVoicesThisMoon;
        /// <summary>
        /// float.MaxValue means no ship voice is scheduled. TickLastWords arms the timer only from
        /// this value, so at most one ship voice is pending at a time.
        /// </summary>
        private static float nextShipVoice = float.MaxValue;

        private class Death {
            public PlayerControllerB Player;
            public DateTime When;
            public Vector3 Where;
            public bool Inside;
            /// <summary>
            /// PlayAt is game time from Time.time, while When is wall-clock time and is used to
            /// search for clips.
            /// </summary>
            public float PlayAt;
        }

        internal static void Tick(StartOfRound round) {
            float now = Time.time;
            bool onMoon = round.shipHasLanded && !round.inShipPhase;
            // Dead players stay in the list, so deaths can be detected and their clips can still
            // be used for others.
            List<PlayerControllerB> players = round.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead)).ToList();

            if (onMoon && !wasOnMoon) {
                deaths.Clear();
                diedOnMoon.Clear();
                aloneSince.Clear();
                nextWhisper.Clear();
                warnedNoNames.Clear();
                shipVoicesThisMoon = 0;
                nextShipVoice = float.MaxValue;
                // Seeding on landing stops players who are already dead from counting as new
                // deaths on this moon.
                foreach (PlayerControllerB p in players) wasDead[p.playerClientId] = p.isPlayerDead;
                Events.Log("luna", null, null, round.currentLevel != null ? round.currentLevel.PlanetName : "?");
            }
            // Take-off drops any unplayed last words and cancels a pending ship voice. diedOnMoon
            // is kept until the next landing.
            if (round.shipIsLeaving && !wasLeaving) {
                Events.Log("despegue", null, null, $"{players.Count(p => !p.isPlayerDead)} vivos de {players.Count}");
                deaths.Clear();
                nextShipVoice = float.MaxValue;
            }
            // The edge flags are stored before the early return, so the next landing or take-off
            // is still detected.
            wasLeaving = round.shipIsLeaving;
            wasOnMoon = onMoon;
            if (!onMoon || round.shipIsLeaving) return;

            TickLastWords(round, players, now);
            if (Plugin.LonelyEnabled.Value) TickLonely(round, players, now);
            if (Plugin.ShipSpeakerEnabled.Value) TickShip(round, players, now);
        }

        // --- ultimas palabras ---

        private static void TickLastWords(StartOfRound round, List<PlayerControllerB> players, float now) {
            foreach (PlayerControllerB p in players) {
                // A missing id reads as false, so a player first seen already dead counts as a new
                // death.
                wasDead.TryGetValue(p.playerClientId, out bool was);
                if (p.isPlayerDead && !was) {
                    Events.Log("muerte", p.playerUsername, KillerNear(p), p.causeOfDeath.ToString());
                    if (!diedOnMoon.Contains(p)) diedOnMoon.Add(p);
                    // The ship voice is rolled once per death, only when none is pending and the
                    // per-moon cap is not yet reached. A successful roll schedules it between the
                    // configured minimum and maximum seconds ahead.
                    if (nextShipVoice == float.MaxValue && shipVoicesThisMoon < Plugin.ShipMaxPerMoon.Value
                        && random.NextDouble() < Plugin.ShipChance.Value)
                        nextShipVoice = now + Range(Plugin.ShipMinSeconds.Value, Plugin.ShipMaxSeconds.Value);
                }
                if (p.isPlayerDead && !was && Plugin.LastWordsEnabled.Value) {
                    // Last words play 25 to 45 seconds after the death is noticed, using the
                    // position and the inside flag captured now.
                    deaths.Add(new Death {
                        Player = p, When = DateTime.Now, Where = p.transform.position,
                        Inside = p.isInsideFactory, PlayAt = now + Range(25f, 45f)
                    });
                }
                wasDead[p.playerClientId] = p.isPlayerDead;
            }

            // The loop runs backwards, so RemoveAt does not shift entries that have not been
            // visited yet.
            for (int i = deaths.Count - 1; i >= 0; i--) {
                Death d = deaths[i];
                if (now < d.PlayAt) continue;
                deaths.RemoveAt(i);
                SayLastWords(round, d);
            }
        }

        /// <summary>Nombre del monstruo mas cercano (a menos de 10 m) al jugador que acaba de morir.</summary>
        private static string KillerNear(PlayerControllerB p) {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null) return null;
            // Distance is measured from the player's position when the death is noticed. Enemies
            // without an enemyType are skipped, and OrderBy is stable, so a tie goes to the
            // earlier entry in SpawnedEnemies.
            return rm.SpawnedEnemies.Where(e => e != null && e.enemyType != null)
                .Select(e => new { E = e, D = Vector3.Distance(e.transform.position, p.transform.position) })
                .Where(x => x.D < 10f).OrderBy(x => x.D).Select(x => x.E).FirstOrDefault()?.enemyType.enemyName;
        }

        private static void SayLastWords(StartOfRound round, Death d) {
            string key = Effects.KeyFor(round, d.Player);
            // Takes the player's most recent clip from 90 seconds before to 20 seconds after the
            // wall-clock time of death.
            string clip = Effects.LatestClip(key, d.When.AddSeconds(-90), d.When.AddSeconds(20));
            if (clip == null) {
                Plugin.Log.LogInfo($"[ultimas] {d.Player.playerUsername} murio sin decir nada que se guardara: no hay ultimas palabras.");
                return;
            }

            EnemyAI mimic = CentralPlayback.AnyMimicNear(d.Where, d.Inside, 30f);
            string opus = Effects.OpusFor(key, clip);
            // A mimic near the death point is tried first. It needs an opus form of the clip and a
            // successful PlayNow, or else the corpse plays the wav instead.
            if (mimic != null && opus != null && CentralPlayback.PlayNow(mimic, opus)) {
                Plugin.Log.LogInfo($"[ultimas] {mimic.enemyType?.enemyName} repite lo ultimo que dijo {d.Player.playerUsername}: {Path.GetFileName(clip)}");
                Events.Log("ultimas", d.Player.playerUsername, null, mimic.enemyType?.enemyName, clip);
                return;
            }

            DeadBodyInfo body = d.Player.deadBody;
            // The sound comes from half a unit above the body, or from one unit above the death
            // point when the body is missing or deactivated.
            Vector3 origin = body != null && !body.deactivated ? body.transform.position + Vector3.up * 0.5f : d.Where + Vector3.up;
            if (Effects.PointClip(origin, d.Player, Effects.ReadWavFile(clip))) {
                Plugin.Log.LogInfo($"[ultimas] el cadaver de {d.Player.playerUsername} repite lo ultimo que dijo: {Path.GetFileName(clip)}");
                Events.Log("ultimas", d.Player.playerUsername, null, "su cadaver", clip);
            }
        }

        // --- el que se queda solo ---

        private static void TickLonely(StartOfRound round, List<PlayerControllerB> players, float now) {
            List<PlayerControllerB> alive = players.Where(p => !p.isPlayerDead && p.isPlayerControlled).ToList();

            foreach (PlayerControllerB p in alive) {
                // Being in the ship room counts as together, whatever the distance to others.
                bool together = p.isInHangarShipRoom
                    || alive.Any(o => o != p && Vector3.Distance(o.transform.position, p.transform.position) < Plugin.LonelyDistance.Value);
                if (together) {
                    aloneSince.Remove(p.playerClientId);
                    // Only the ship room clears the whisper schedule. Rejoining others outside
                    // keeps it, so after being alone long enough again, a whisper that is already
                    // due plays at once.
                    if (p.isInHangarShipRoom) nextWhisper.Remove(p.playerClientId);
                    continue;
                }
                // The first tick spent apart only starts the timer.
                if (!aloneSince.TryGetValue(p.playerClientId, out float since)) { aloneSince[p.playerClientId] = now; continue; }
                if (now - since < Plugin.LonelySeconds.Value) continue;
                if (!nextWhisper.TryGetValue(p.playerClientId, out float next)) {
                    // The first whisper falls within half of LonelyMinSeconds after the threshold.
                    // With LonelySeconds 60 and LonelyMinSeconds 40, a player alone from t=0 is
                    // scheduled at about t=60 to hear a whisper before t=80.
                    nextWhisper[p.playerClientId] = now + Range(0, Plugin.LonelyMinSeconds.Value * 0.5f);
                    continue;
                }
                if (now < next) continue;
                // The next whisper is scheduled before a clip is picked, so a failed pick still
                // waits a full interval.
                nextWhisper[p.playerClientId] = now + Range(Plugin.LonelyMinSeconds.Value, Plugin.LonelyMaxSeconds.Value);

                string path = null;
                PlayerControllerB other = null;
                Effects.Clip clip = null;

                // A veces, otro jugador llamandole por su nombre.
                (PlayerControllerB, string)? named = random.NextDouble() < 0.35
                    ? Effects.NameClip(round, p, players) : null;
                // When the 35% roll fails or NameClip returns nothing, a random other player with
                // any clip in LonelyCats is used instead, dead players included.
                if (named != null) {
                    other = named.Value.Item1;
                    path = named.Value.Item2;
                    clip = Effects.ReadWavFile(path);
                } else {
                    List<PlayerControllerB> others = players.Where(o => o != p && Effects.HasAnyClip(round, o, LonelyCats)).ToList();
                    if (others.Count > 0) {
                        other = others[random.Next(others.Count)];
                        (string, Effects.Clip)? picked = Effects.PickAnyClip(round, other, LonelyCats);
                        if (picked != null) { path = picked.Value.Item1; clip = picked.Value.Item2; }
                    }
                }
                if (clip == null) {
                    // HashSet.Add returns false for a repeat, so this message is logged at most
                    // once per player per moon.
                    if (warnedNoNames.Add(p.playerClientId))
                        Plugin.Log.LogInfo($"[solo] {p.playerUsername} esta solo, pero no hay frases de otros jugadores para susurrarle.");
                    continue;
                }
                if (Effects.LonelyClip(p, other, clip)) {
                    Plugin.Log.LogInfo($"[solo] {p.playerUsername} lleva {(int)(now - since)} s solo: oye a {other.playerUsername} ({Path.GetFileName(path)})");
                    Events.Log("solo", p.playerUsername, other.playerUsername, null, path);
                }
            }
        }

        // --- la voz que suena por el altavoz de la nave ---

        private static void TickShip(StartOfRound round, List<PlayerControllerB> players, float now) {
            // The per-moon cap is checked again here, so a voice armed just before the cap was
            // reached does not play.
            if (now < nextShipVoice || shipVoicesThisMoon >= Plugin.ShipMaxPerMoon.Value) return;
            if (!players.Any(p => !p.isPlayerDead && p.isPlayerControlled && p.isInHangarShipRoom)) {
                // With nobody alive in the ship room, the attempt retries every 20 seconds without
                // spending the chance.
                nextShipVoice = now + 20;
                return;
            }
            // The timer is cleared before playing, so a failed pick or playback is not retried.
            // Only a new death can arm the timer again, and only successful plays count toward the
            // cap.
            nextShipVoice = float.MaxValue;
            // Players who are no longer dead are skipped.
            List<PlayerControllerB> dead = diedOnMoon.Where(p => p != null && p.isPlayerDead).ToList();
            if (dead.Count == 0) return;
            PlayerControllerB who = dead[random.Next(dead.Count)];
            Effects.Clip clip = Effects.PickClip(round, who, ShipCats);
            if (clip == null || !Effects.ShipClip(who, clip)) return;
            shipVoicesThisMoon++;
            Plugin.Log.LogInfo($"[altavoz] suena por el altavoz de la nave la voz de {who.playerUsername}, que ha muerto en esta luna.");
            Events.Log("altavoz", who.playerUsername, null, null);
        }

        /// <summary>
        /// Picks uniformly between the two bounds in either order. For example, Range(0, 20) and
        /// Range(20, 0) both give a value from 0 to 20.
        /// </summary>
        private static float Range(float a, float b) => Mathf.Min(a, b) + (float)random.NextDouble() * Mathf.Abs(b - a);
    }
}
