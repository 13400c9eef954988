/*
 * Drives bracken voice lines and anger from repeated calls to Tick, which needs a RoundManager and
 * a landed ship; otherwise every per-bracken state is dropped. Each live bracken gets a State that
 * remembers its last behaviour index and its kill and carry flags, so Tick can react to
 * transitions as well as to timers. Clip paths are rescanned from disk every ten seconds into a
 * map from moment to files. Pick chooses a file for a moment, and Say plays it and keeps the
 * bracken busy for the clip's length. Aggression runs even when the voices are switched off.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace MirageVoces {
    /// <summary>Voces propias de cada monstruo: el bracken acecha, persigue, mata y arrastra.</summary>
    internal static class MonsterVoice {
        /// <summary>
        /// Keyed by the bracken object. Destroyed brackens compare equal to null under Unity rules,
        /// and Tick prunes them first.
        /// </summary>
        private static readonly Dictionary<FlowermanAI, State> states = new Dictionary<FlowermanAI, State>();
        /// <summary>
        /// Maps a moment name, which is the lowercased subfolder name, to the wav paths in that
        /// folder. Refresh rebuilds it.
        /// </summary>
        private static readonly Dictionary<string, List<string>> clips = new Dictionary<string, List<string>>();
        /// <summary>
        /// Holds the last path handed out for each moment, so Pick can avoid playing the same file
        /// twice in a row.
        /// </summary>
        private static readonly Dictionary<string, string> lastClip = new Dictionary<string, string>();
        private static readonly System.Random random = new System.Random();
        /// <summary>
        /// Uses unscaled time, so rescans stay ten seconds apart even when the time scale changes.
        /// </summary>
        private static float nextRefresh;

        private class State {
            public bool Killing, Carrying;
            public float BusyUntil, NextStalk, NextChase, NextDrag;
            public int Catches;
            /// <summary>
            /// -1 means no behaviour has been seen yet. Only the voice loop updates Behaviour, but
            /// Aggression updates LastBehaviourSeen, so anger still sees transitions when voices
            /// are off or no clips exist.
            /// </summary>
            public int Behaviour = -1, LastBehaviourSeen = -1;
            /// <summary>
            /// -1 means no hunt is being timed.
            /// </summary>
            public float HuntingSince = -1;
        }

        internal static void Tick(StartOfRound round) {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.SpawnedEnemies == null || !round.shipHasLanded) {
                states.Clear();
                return;
            }
            // The null keys are copied to a list first, because the dictionary cannot be changed
            // while its keys are being enumerated.
            foreach (FlowermanAI gone in states.Keys.Where(b => b == null).ToList()) states.Remove(gone);

            float now = Time.time;
            List<FlowermanAI> brackens = rm.SpawnedEnemies.OfType<FlowermanAI>().Where(b => b != null && !b.isEnemyDead).ToList();
            foreach (FlowermanAI b in brackens) {
                // A newly seen bracken waits 4 to 8 seconds before its first stalking whisper.
                if (!states.ContainsKey(b)) states[b] = new State { NextStalk = now + Range(4f, 8f) };
            }
            if (Plugin.BrackenAggressive.Value)
                foreach (FlowermanAI b in brackens) Aggression(b, states[b], now);

            if (!Plugin.BrackenEnabled.Value) return;
            if (Time.unscaledTime >= nextRefresh) {
                nextRefresh = Time.unscaledTime + 10f;
                Refresh();
            }
            // With no clip folders there is nothing to say. The remembered flags then stay as they
            // were until clips appear.
            if (clips.Count == 0) return;

            foreach (FlowermanAI b in brackens) {
                State st = states[b];
                int behaviour = b.currentBehaviourStateIndex;
                bool killing = b.inKillAnimation, carrying = b.carryingPlayerBody;

                if (killing && !st.Killing) Say(b, st, "muerte", false, true);
                else if (carrying && !st.Carrying) st.NextDrag = now + Range(2.5f, 4f);
                else if (behaviour == 2 && st.Behaviour != 2) { Say(b, st, "persecucion", false, true); st.NextChase = now + Range(5f, 9f); }
                else if (behaviour == 1 && st.Behaviour == 0) Say(b, st, "pillado", false, true);
                else if (carrying && !killing && now >= st.NextDrag) {
                    st.NextDrag = now + Range(7f, 12f);
                    Say(b, st, "arrastre", false, false);
                } else if (behaviour == 2 && !killing && now >= st.NextChase) {
                    st.NextChase = now + Range(5f, 9f);
                    Say(b, st, "persecucion", false, false);
                } else if (behaviour == 0 && !carrying && now >= st.NextStalk) {
                    // The stalk timer is reset even when the prey check below fails, so the next
                    // attempt waits at least the configured minimum.
                    st.NextStalk = now + Range(Plugin.BrackenStalkMin.Value, Plugin.BrackenStalkMax.Value);
                    PlayerControllerB prey = b.targetPlayer;
                    if (prey != null && !prey.isPlayerDead && Vector3.Distance(prey.transform.position, b.transform.position) < 20f)
                        Say(b, st, "acecho", true, false);
                }

                // These values are stored after the branch, so the next tick compares against this
                // tick.
                st.Behaviour = behaviour;
                st.Killing = killing;
                st.Carrying = carrying;
            }
        }

        /// <summary>
        /// Enfada al bracken cuando le han pillado demasiadas veces o cuando lleva
        /// demasiado tiempo acechando a un jugador cercano.
        /// </summary>
        private static void Aggression(FlowermanAI bracken, State st, float now) {
            int behaviour = bracken.currentBehaviourStateIndex;
            // Caught means the behaviour went from 0 to 1 since the previous call.
            bool caught = behaviour == 1 && st.LastBehaviourSeen == 0;
            st.LastBehaviourSeen = behaviour;

            // Chasing, killing or carrying stops the patience timer and forgets earlier catches.
            if (behaviour == 2 || bracken.inKillAnimation || bracken.carryingPlayerBody) {
                st.HuntingSince = -1;
                st.Catches = 0;
                return;
            }

            PlayerControllerB prey = bracken.targetPlayer;
            bool hunting = prey != null && !prey.isPlayerDead
                && Vector3.Distance(prey.transform.position, bracken.transform.position) < 30f;
            if (!hunting) st.HuntingSince = -1;
            else if (st.HuntingSince < 0) st.HuntingSince = now;
            if (caught) st.Catches++;

            string reason = null;
            // Example with a threshold of 3: three 0-to-1 transitions with no chase, kill or carry
            // between them trigger anger on the third.
            if (caught && st.Catches >= Plugin.BrackenCatchesToAnger.Value)
                reason = $"le han pillado {st.Catches} veces";
            else if (hunting && st.HuntingSince >= 0 && now - st.HuntingSince > Plugin.BrackenPatience.Value)
                reason = $"lleva {(int)(now - st.HuntingSince)} s acechando";
            if (reason == null) return;

            // Both counters reset after anger, so another anger needs a fresh count of catches or
            // a fresh patience timer.
            bracken.EnterAngerModeServerRpc(Plugin.BrackenAngerSeconds.Value);
            st.Catches = 0;
            st.HuntingSince = -1;
            Plugin.Log.LogInfo($"[bracken] se enfada ({reason}).");
            Events.Log("bracken_enfado", null, null, reason);
        }

        private static void Say(FlowermanAI bracken, State st, string moment, bool whisper, bool interrupt) {
            if (!interrupt && Time.time < st.BusyUntil) return;
            string path = Pick(moment);
            if (path == null) return;
            Effects.Clip clip = Effects.ReadWavFile(path);
            if (clip == null || !Effects.MonsterClip(bracken, clip, whisper)) return;
            // The busy time is half the Pcm length divided by the rate, plus half a second. For
            // example, length 96000 at rate 24000 gives 2 + 0.5 = 2.5 seconds. Max(1, rate) stops
            // a zero rate from causing division by zero.
            st.BusyUntil = Time.time + clip.Pcm.Length / 2f / Mathf.Max(1, clip.Rate) + 0.5f;
            Plugin.Log.LogInfo($"[bracken] {moment}: {Path.GetFileNameWithoutExtension(path)}");
            Events.Log("bracken", null, null, moment, path);
        }

        private static string Pick(string moment) {
            if (!clips.TryGetValue(moment, out List<string> list) || list.Count == 0) return null;
            lastClip.TryGetValue(moment, out string last);
            // A moment with a single file may repeat it. With several files the last pick is left
            // out, and when nothing was picked before, the whole list is the pool.
            List<string> pool = list.Count > 1 ? list.Where(c => c != last).ToList() : list;
            string pick = pool[random.Next(pool.Count)];
            lastClip[moment] = pick;
            return pick;
        }

        private static void Refresh() {
            // The map is cleared first, so a removed or emptied folder drops out on the next
            // rescan. Folders with no wav files get no entry.
            clips.Clear();
            string dir = Path.Combine(Plugin.MirageDir, "Centralizado", "Monstruos", "Bracken");
            if (!Directory.Exists(dir)) return;
            foreach (string folder in Directory.GetDirectories(dir)) {
                List<string> files = Directory.GetFiles(folder, "*.wav").ToList();
                if (files.Count > 0) clips[Path.GetFileName(folder).ToLowerInvariant()] = files;
            }
        }

        /// <summary>
        /// Picks uniformly between the smaller and the larger bound in either order, so Range(8, 4)
        /// behaves like Range(4, 8).
        /// </summary>
        private static float Range(float a, float b) => Mathf.Min(a, b) + (float)random.NextDouble() * Mathf.Abs(b - a);
    }
}
