/*
 * Turns speech recognised by an external Python process into in-game reactions. Tick, given the
 * current round, keeps that process launched and fed a heartbeat file. It reads the JSON lines
 * appended to resultados.jsonl since a saved byte offset and hands each complete line to OnHeard.
 * OnHeard finds the speaker and keeps the phrase in a 15-minute history. Only while landed, it
 * sends the phrase to the test phrase, to an answer in another player's voice, or to a
 * forbidden-word spawn. Delayed work sits in a shared pending list of timed actions that Tick runs
 * when they fall due, and the same history feeds the periodic Signal Translator message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;

namespace MirageVoces
{
    // El dictado del jugador se escucha en vivo y reacciona al momento.
    // Python mantiene cargado Whisper y suelta cada frase reconocida como una
    // linea JSON en Centralizado/Vivo/resultados.jsonl; este fichero reacciona a ellas:
    //   1. una pregunta se contesta con la voz de otro jugador (monstruo, puerta, walkie o rincon oculto);
    //   2. cada cierto tiempo una frase reciente sale, abreviada, por el Signal Translator;
    //   3. si suena a una palabra prohibida, aparece su monstruo (con espera y un maximo por luna);
    //   4. la frase de prueba suena, en esta luna, en todos los sitios que conozco.
    internal static class LiveSpeech
    {
        /// <summary>
        /// Game time of the last spawn for each normalised forbidden word; it drives the cooldown
        /// and, unlike the per-moon count, is never cleared.
        /// </summary>
        private static readonly Dictionary<string, float> lastForbidden = new Dictionary<string, float>();
        /// <summary>
        /// Spawns per normalised forbidden word since the last landing; a missing key counts as
        /// zero and Tick clears the dictionary on each landing.
        /// </summary>
        private static readonly Dictionary<string, int> forbiddenThisMoon = new Dictionary<string, int>();

        /// <summary>
        /// Unscaled time before which EnsureServer will not try another launch.
        /// </summary>
        private static float nextLaunchTry;
        private static float nextHeartbeat;
        /// <summary>
        /// Game time of the next Signal Translator message, rolled again on every landing and after
        /// every attempt.
        /// </summary>
        private static float nextSignal;
        private static float nextNicknameRead;
        /// <summary>
        /// Counts a missing script and thrown launch errors alike; at three, no further launch is
        /// tried.
        /// </summary>
        private static int launchFailures;
        /// <summary>
        /// Byte position in resultados.jsonl already consumed, so each read picks up only what the
        /// recogniser appended since.
        /// </summary>
        private static long readOffset;
        /// <summary>
        /// Decoded text after the last newline, kept until the rest of that JSON line arrives.
        /// </summary>
        private static string partial = "";
        /// <summary>
        /// Starts far in the past so the 6 s global gap does not block the first answer.
        /// </summary>
        private static float lastAnswer = -9999f;
        private static float lastOpenAnswer = -9999f; // las preguntas sin nombre: como mucho una cada 40 s
        private static bool wasOnMoon;
        private static readonly List<Heard> recent = new List<Heard>();
        /// <summary>
        /// Per-voice answer time keyed by playerClientId, used to keep a 15 s gap before the same
        /// voice answers again.
        /// </summary>
        private static readonly Dictionary<ulong, float> lastAnswerFor = new Dictionary<ulong, float>();
        private static List<(string name, string nicks)> nicknameCache = new List<(string, string)>();

        private static string VivoDir => Path.Combine(Plugin.MirageDir, "Centralizado", "Vivo");
        /// <summary>
        /// Timed actions in game time; Tick runs and removes each one once its time has passed, and
        /// an action may queue more.
        /// </summary>
        private static readonly List<(float at, Action run)> pending = new List<(float, Action)>();
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// The order matters: the launch check and heartbeat come first, then new phrases are read
        /// (which may queue actions), then due actions run, then landing and signal timing.
        /// </summary>
        internal static void Tick(StartOfRound round)
        {
            if (!Plugin.LiveEnabled.Value) return;

            EnsureServer();
            Heartbeat();
            ReadResults(round);

            float now = UnityEngine.Time.time;
            // Walks backwards so RemoveAt does not skip entries; anything a running action adds
            // lands past index i and waits for the next Tick, and a throwing action is already
            // removed, so it is not retried.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (now < pending[i].at) continue;
                var run = pending[i].run;
                pending.RemoveAt(i);
                try { run(); } catch (Exception e) { Plugin.Log.LogWarning("Reaccion en vivo fallida: " + e.Message); }
            }

            // Cada vez que aterrizamos, la lista de lo prohibido ya disparado se empieza de cero.
            bool onMoon = round.shipHasLanded && !round.inShipPhase;
            // Only the ship-to-moon transition resets counts; the first signal then falls a random
            // time after landing, e.g. with limits 30 and 90 it comes 30 to 90 s in.
            if (onMoon && !wasOnMoon)
            {
                forbiddenThisMoon.Clear();
                nextSignal = now + Range(Plugin.SignalMinSeconds.Value, Plugin.SignalMaxSeconds.Value);
            }
            wasOnMoon = onMoon;

            // Cada cierto tiempo, una frase reciente sale por el Signal Translator.
            if (onMoon && Plugin.SignalEnabled.Value && now >= nextSignal)
            {
                // The next time is rolled before the attempt, so an attempt that sends nothing
                // still waits a full interval.
                nextSignal = now + Range(Plugin.SignalMinSeconds.Value, Plugin.SignalMaxSeconds.Value);
                TrySignalTranslator(round);
            }
        }

        // --- servidor ------------------------------------------------------

        private static void EnsureServer()
        {
            // With no start hook nothing is launched; a missing IsRunning hook is treated as not
            // running, so tries keep coming every 60 s until three failures.
            if (HostBridge.Start == null) return;
            if (HostBridge.IsRunning != null && HostBridge.IsRunning()) return;
            // Unscaled time keeps these gates independent of the game's time scale.
            if (UnityEngine.Time.unscaledTime < nextLaunchTry || launchFailures >= 3) return;
            nextLaunchTry = UnityEngine.Time.unscaledTime + 60f;

            string script = Plugin.LiveScript.Value.Trim().Trim('"');
            if (string.IsNullOrEmpty(script) || !File.Exists(script))
            {
                // Post-increment: the warning is logged only when the counter was still zero, but
                // every missing-script check adds one, so the third one stops launching for good.
                if (launchFailures++ == 0)
                    Plugin.Log.LogWarning("Whisper en vivo desactivado: no encuentro el script '" + script +
                        "'. Ponlo en la config (Whisper en vivo > Script).");
                return;
            }
            try
            {
                Directory.CreateDirectory(VivoDir);
                // The heartbeat is written before launch so the new process finds a fresh
                // timestamp at once.
                File.WriteAllText(Path.Combine(VivoDir, "latido.txt"), DateTime.Now.ToString("o"));
                string resultados = Path.Combine(VivoDir, "resultados.jsonl");
                // Reading starts at the file's current end, so lines left from an earlier run are
                // not replayed as new speech.
                readOffset = File.Exists(resultados) ? new FileInfo(resultados).Length : 0;
                partial = "";

                HostBridge.Start(Plugin.LivePython.Value, script, VivoDir);
                Plugin.Log.LogInfo("Whisper en vivo arrancado (registro en " + Path.Combine(VivoDir, "servidor.log") + ").");
            }
            catch (Exception e)
            {
                launchFailures++;
                Plugin.Log.LogWarning("No se pudo arrancar Whisper en vivo (" + Plugin.LivePython.Value + "): " + e.Message);
            }
        }

        /// <summary>
        /// Rewrites the timestamp every 5 s of unscaled time in the round-trip ISO 8601 format
        /// given by "o".
        /// </summary>
        private static void Heartbeat()
        {
            if (UnityEngine.Time.unscaledTime < nextHeartbeat) return;
            nextHeartbeat = UnityEngine.Time.unscaledTime + 5f;
            try { File.WriteAllText(Path.Combine(VivoDir, "latido.txt"), DateTime.Now.ToString("o")); }
            catch { /* la siguiente vuelta lo vuelve a intentar */ }
        }

        /// <summary>
        /// Any exception from the stop hook is swallowed, and a null hook is skipped by the
        /// null-conditional call.
        /// </summary>
        internal static void Shutdown()
        {
            try { HostBridge.Stop?.Invoke(); } catch { /* al cerrar el juego da igual */ }
        }

        // --- lectura -------------------------------------------------------

        [Serializable] private class Line { public string clave, jugador, texto; public string[] categorias; public bool guardada; public double t; }
        /// <summary>
        /// One recognised phrase: Text is the trimmed original, Norm the normalised form used for
        /// all matching, and Time is game time, used for pruning.
        /// </summary>
        private class Heard { public PlayerControllerB Speaker; public string Text; public string Norm; public float Time; }

        /// <summary>
        /// Recognised lines arrive as JSON objects whose fields JsonUtility maps by name onto Line.
        /// </summary>
        private static void ReadResults(StartOfRound round)
        {
            string path = Path.Combine(VivoDir, "resultados.jsonl");
            if (!File.Exists(path)) return;

            int eol;
            try
            {
                // Sharing ReadWrite and Delete lets the Python side keep appending to, or replace,
                // the file while it is open here.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // A file shorter than the offset was recreated, so reading restarts from byte
                    // 0 and stale partial text is dropped.
                    if (fs.Length < readOffset) { readOffset = 0; partial = ""; }   // se rehizo el fichero
                    if (fs.Length == readOffset) return;
                    fs.Seek(readOffset, SeekOrigin.Begin);
                    // Takes all new bytes in one buffer; the offset advances by the count actually
                    // read, so a short read is continued on the next Tick.
                    var buffer = new byte[fs.Length - readOffset];
                    int read = fs.Read(buffer, 0, buffer.Length);
                    readOffset += read;
                    partial += Encoding.UTF8.GetString(buffer, 0, read);
                }
            }
            catch (IOException) { return; }

            // Handles only newline-terminated lines; e.g. "{a}\n{b" processes "{a}" and keeps "{b"
            // for later.
            while ((eol = partial.IndexOf('\n')) >= 0)
            {
                string json = partial.Substring(0, eol).Trim();
                partial = partial.Substring(eol + 1);
                if (json.Length == 0) continue;
                Line line;
                // A line that fails to parse is skipped and not retried, since it is already cut
                // from partial.
                try { line = JsonUtility.FromJson<Line>(json); } catch { continue; }
                if (line == null || string.IsNullOrWhiteSpace(line.texto)) continue;
                OnHeard(round, line);
            }
        }

        // --- reacciones ----------------------------------------------------

        private static void OnHeard(StartOfRound round, Line line)
        {
            // The key "yo" means the local player; any other key is compared with each player's
            // Steam ID written as a decimal string.
            var speaker = line.clave == "yo"
                ? round.localPlayerController
                : round.allPlayerScripts.FirstOrDefault(p => p != null && p.playerSteamId.ToString() == line.clave);
            if (speaker == null) return;

            var heard = new Heard { Speaker = speaker, Text = line.texto.Trim(), Norm = Normalize(line.texto), Time = UnityEngine.Time.time };
            recent.Add(heard);
            // History is kept and pruned even in orbit, so phrases from the ship can still reach
            // the Signal Translator after landing.
            recent.RemoveAll(h => UnityEngine.Time.time - h.Time > 15 * 60f);
            Plugin.Log.LogDebug("[vivo] " + speaker.playerUsername + ": " + heard.Text);

            // Solo se reacciona en la luna.
            if (round.inShipPhase || !round.shipHasLanded) return;

            // Only the local player can trigger the test, which runs 1 s later and replaces
            // answers and forbidden words for this phrase.
            if (speaker == round.localPlayerController && IsTestPhrase(heard.Norm))
            {
                pending.Add((UnityEngine.Time.time + 1f, () => TestVoices(round)));
                return;
            }

            if (Plugin.AnswersEnabled.Value) TryAnswer(round, heard, line.texto);
            if (Plugin.ForbiddenEnabled.Value) TryForbidden(round, heard);
        }

        private static void TryAnswer(StartOfRound round, Heard heard, string raw)
        {
            PlayerControllerB asker = heard.Speaker;
            if (asker.isPlayerDead) return;
            // Dead players count as in game so their voices can answer; disconnected slots are
            // left out.
            List<PlayerControllerB> inGame = round.allPlayerScripts.Where(p => p != null && (p.isPlayerControlled || p.isPlayerDead)).ToList();
            // Detection gets a predicate that is true when a spoken word matches a name or
            // nickname of anyone in game.
            Intent intent = Preguntas.Detect(raw, heard.Norm, w =>
                inGame.Any(p => NameWords(p).Any(n => Preguntas.WordMatchesName(w, n))));
            if (intent == Intent.None) return;
            // The global 6 s gap is checked only after an intent is found.
            if (UnityEngine.Time.time - lastAnswer < 6f) return;

            string[] types = Preguntas.AnswerTypes(intent);
            List<PlayerControllerB> addressed = inGame
                .Where(p => p != asker && NameMentioned(p, heard.Norm)).ToList();

            List<PlayerControllerB> voices;
            // When someone is named, only those who could not really hear the asker may answer; if
            // all of them could, the real player answers and nothing is faked.
            if (addressed.Count > 0)
            {
                voices = addressed.Where(p => !CanReallyAnswer(p, asker)).ToList();
                if (voices.Count == 0)
                {
                    Plugin.Log.LogInfo("[respuesta] " + asker.playerUsername + " pregunta (" + intent + ") a quien puede contestar de verdad: no hago nada.");
                    return;
                }
            }
            else
            {
                // Open questions obey a 40 s gap, and greetings get through only half the time.
                if (UnityEngine.Time.time - lastOpenAnswer < 40f) return;
                if (intent == Intent.Saludo && random.NextDouble() < 0.5) return;
                voices = inGame.Where(p => p != asker && !CanReallyAnswer(p, asker)).ToList();
                // Alone in the game, the asker's own voice is the only possible answer.
                if (inGame.Count == 1) voices.Add(asker);
            }

            // Drops voices used in the last 15 s and those with no clip of any requested answer
            // type.
            voices = voices.Where(p =>
                    (!lastAnswerFor.TryGetValue(p.playerClientId, out float at) || UnityEngine.Time.time - at >= 15f)
                    && Effects.Answers.BestType(round, p, types) != null).ToList();
            if (voices.Count == 0)
            {
                Plugin.Log.LogInfo("[respuesta] " + asker.playerUsername + ": \"" + heard.Text + "\" (" + intent + "), pero nadie que pueda contestar "
                    + "tiene respuestas de tipo " + string.Join("/", types) + " (ver resumen.txt).");
                return;
            }
            // Set now, before the delayed Answer runs, so a second question in the next 6 s cannot
            // queue another reply.
            lastAnswer = UnityEngine.Time.time;

            bool named = addressed.Count > 0;
            // The reply comes 0.4 to 0.9 s later, starting at attempt 0.
            pending.Add((UnityEngine.Time.time + Range(0.4f, 0.9f), () => Answer(round, asker, voices, types, intent, named, heard.Text, 0)));
        }

        /// <summary>
        /// Tries a mimicking enemy first, then a door, the walkie and a hidden spot for one chosen
        /// voice, and stops at the first that plays.
        /// </summary>
        private static void Answer(StartOfRound round, PlayerControllerB asker,
            List<PlayerControllerB> voices, string[] types, Intent intent, bool named, string question, int attempt)
        {
            if (asker == null || asker.isPlayerDead) return;
            // Pairs of enemy and mimicked player within 40 units of the asker, kept only when the
            // mimicked player is one of the chosen voices.
            var mimics = CentralPlayback.MimicsNear(asker, 40f)
                .Where(m => voices.Contains(m.Item2)).ToList();
            bool wait = false;

            // Primero un monstruo que imite a una de las voces; si esta ocupado, se reintenta un poco despues.
            foreach (var m in mimics)
            {
                EnemyAI enemy = m.Item1;
                PlayerControllerB mimicked = m.Item2;
                var entry = Effects.Answers.Pick(round, mimicked, Effects.Answers.BestType(round, mimicked, types));
                if (entry == null) continue;
                if (CentralPlayback.PlayNow(enemy, entry.Opus))
                {
                    Registrar(question, intent, mimicked, asker, named, entry.Wav, "contesta " + enemy.enemyType?.enemyName);
                    return;
                }
                wait = true;
            }
            // A busy mimic reschedules every 0.5 s; attempts 0 to 4 retry, so at most five retries
            // (2.5 s) before falling back to the other routes.
            if (wait && attempt < 5)
            {
                pending.Add((UnityEngine.Time.time + 0.5f, () => Answer(round, asker, voices, types, intent, named, question, attempt + 1)));
                return;
            }

            // Si no, contesta una voz al azar (mejor la de un muerto) tras una puerta, por el walkie o desde un rincon.
            List<PlayerControllerB> dead = voices.Where(p => p.isPlayerDead).ToList();
            // A dead voice is preferred; the choice is random among dead voices, else among all
            // voices.
            PlayerControllerB v = dead.Count > 0 ? dead[random.Next(dead.Count)] : voices[random.Next(voices.Count)];
            var reply = Effects.Answers.Pick(round, v, Effects.Answers.BestType(round, v, types));
            if (reply == null) return;

            // Doors apply only inside the building, always for a named question and 60 % of the
            // time otherwise; random.Next(1, 3) passes 1 or 2.
            if (Plugin.DoorsEnabled.Value && asker.isInsideFactory && (named || random.NextDouble() < 0.6)
                && Effects.DoorClip(asker, v, Effects.ReadWavFile(reply.Wav), random.Next(1, 3)))
            {
                Registrar(question, intent, v, asker, named, reply.Wav, "tras una puerta");
                return;
            }
            // The walkie route needs the asker to be using one, so the reply reaches their radio.
            if (Plugin.WalkieEnabled.Value && HasWalkieOn(asker) && Effects.WalkieClip(v, Effects.ReadWavFile(reply.Wav)))
            {
                Registrar(question, intent, v, asker, named, reply.Wav, "por el walkie");
                return;
            }
            if (Effects.HiddenSpotClip(asker, v, Effects.ReadWavFile(reply.Wav)))
            {
                Registrar(question, intent, v, asker, named, reply.Wav, "desde un rincon oculto");
                return;
            }
            Plugin.Log.LogInfo("[respuesta] " + asker.playerUsername + ": \"" + question + "\" (" + intent + "): no hay monstruo que imite, puerta ni walkie cerca.");
        }

        /// <summary>
        /// True when a living, controlled player could really hear the asker: both are using
        /// walkies, or both are on the same side of the building and within 25 units.
        /// </summary>
        private static bool CanReallyAnswer(PlayerControllerB p, PlayerControllerB asker)
        {
            if (p.isPlayerDead || !p.isPlayerControlled) return false;
            if (HasWalkieOn(p) && HasWalkieOn(asker)) return true;
            return p.isInsideFactory == asker.isInsideFactory && Vector3.Distance(p.transform.position, asker.transform.position) < 25f;
        }

        /// <summary>
        /// Any walkie in the player's item slots that is in use counts.
        /// </summary>
        private static bool HasWalkieOn(PlayerControllerB p)
            => p.ItemSlots.OfType<WalkieTalkie>().Any(w => w != null && w.isBeingUsed);

        /// <summary>
        /// Updates the global, open-question and per-voice timers together, so every route that
        /// plays feeds the same gaps.
        /// </summary>
        private static void Registrar(string question, Intent intent, PlayerControllerB voice,
            PlayerControllerB asker, bool named, string wavPath, string how)
        {
            lastAnswer = UnityEngine.Time.time;
            if (!named) lastOpenAnswer = UnityEngine.Time.time;
            lastAnswerFor[voice.playerClientId] = UnityEngine.Time.time;
            Plugin.Log.LogInfo("[respuesta] " + asker.playerUsername + ": \"" + question + "\" (" + intent + ") -> " + how + " con la voz de "
                + voice.playerUsername + ": " + Path.GetFileNameWithoutExtension(wavPath));
            Events.Log("respuesta", voice.playerUsername, asker.playerUsername, question + " -> " + how, wavPath);
        }

        // --- frase de prueba -----------------------------------------------

        private static bool IsTestPhrase(string norm)
            => Plugin.TestPhraseEnabled.Value && Preguntas.IsTestPhrase(norm);

        /// <summary>
        /// Plays the local voice in stages: right away in front of the player, a door at 6 s, the
        /// walkie at 12 s and a mimicking enemy at 18 s.
        /// </summary>
        private static void TestVoices(StartOfRound round)
        {
            PlayerControllerB me = round.localPlayerController;
            string[] cats = { "llamada", "seguir", "ayuda" };
            if (!Effects.HasPhrases(round, me))
            {
                Plugin.Log.LogWarning("[prueba] No hay frases tuyas en Mirage/Centralizado/Efectos/yo: ¿se ejecuto Mirage Voces?");
                HUDManager.Instance?.DisplayTip("MirageVoces", "No hay frases tuyas todavia", true, false, "LC_Tip1");
                return;
            }

            var where = new List<string>();
            // The spot is 4 units ahead of the player and 1 up.
            if (Effects.PlayAt(round, me.transform.position + me.transform.forward * 4f + Vector3.up, me, cats))
                where.Add("delante de ti");

            pending.Add((UnityEngine.Time.time + 6f, () =>
            {
                if (Effects.DoorNear(round, me, me, cats))
                    Plugin.Log.LogInfo("[prueba] ... y tras una puerta");
            }));
            pending.Add((UnityEngine.Time.time + 12f, () =>
            {
                if (HasWalkieOn(me) && Effects.WalkieFrom(round, me, cats))
                    Plugin.Log.LogInfo("[prueba] ... y por el walkie");
            }));

            EnemyAI enemy = CentralPlayback.FindMimicking(me, me.transform.position, 30f);
            // The clip is looked up only when an enemy within 30 units mimics the player; without
            // one the enemy stage is not queued.
            string opus = enemy != null ? Effects.FindOpus(round, me, cats) : null;
            if (opus != null)
            {
                pending.Add((UnityEngine.Time.time + 18f, () =>
                {
                    if (CentralPlayback.PlayNow(enemy, opus))
                        Plugin.Log.LogInfo("[prueba] ... y desde " + enemy.enemyType?.enemyName);
                }));
                where.Add("luego " + enemy.enemyType?.enemyName);
            }

            // The summary lists only the immediate spot and the enemy; door and walkie results are
            // logged later, when they play.
            string summary = where.Count > 0 ? string.Join(", ", where) : "nada (sin sitio donde sonar)";
            Plugin.Log.LogInfo("[prueba] Tu voz suena en: " + summary);
            HUDManager.Instance?.DisplayTip("MirageVoces", "Prueba: " + summary, false, false, "LC_Tip1");
        }

        // --- palabras prohibidas -------------------------------------------

        private static void TryForbidden(StartOfRound round, Heard heard)
        {
            // The first configured word heard decides: if it is blocked, later words are not
            // checked, but an unknown monster name moves on to the next word.
            PlayerControllerB speaker = heard.Speaker;
            foreach (var (word, enemyName) in ParseForbidden())
            {
                if (!Preguntas.IsSummon(heard.Norm, Plugin.SummonPhrase.Value, word)) continue;

                forbiddenThisMoon.TryGetValue(word, out int count);
                string why = null;
                if (Plugin.SummonHostOnly.Value && speaker != round.localPlayerController)
                    why = "solo puede invocar el anfitrion";
                else if (speaker.isPlayerDead)
                    why = "esta muerto";
                else if (!speaker.isInsideFactory)
                    why = "esta fuera del edificio";
                else if (count >= Plugin.ForbiddenMaxPerMoon.Value)
                    why = "ya salio " + count + " vez en esta luna";
                else if (lastForbidden.TryGetValue(word, out float at) && UnityEngine.Time.time - at < Plugin.ForbiddenCooldown.Value)
                    why = "faltan " + (int)(Plugin.ForbiddenCooldown.Value - (UnityEngine.Time.time - at)) + " s de espera";

                if (why != null)
                {
                    Plugin.Log.LogInfo("[vivo] " + speaker.playerUsername + " dijo '" + word + "' (\"" + heard.Text + "\"), pero no aparece: " + why + ".");
                    return;
                }

                EnemyType type = FindEnemyType(round, enemyName);
                if (type == null)
                {
                    Plugin.Log.LogWarning("Palabra prohibida '" + word + "': no existe el monstruo '" + enemyName + "'.");
                    continue;
                }

                // The monster appears at a random inside AI node 15 to 35 units from the speaker;
                // with no such node nothing spawns and nothing is recorded.
                GameObject[] nodes = RoundManager.Instance?.insideAINodes;
                if (nodes == null || nodes.Length == 0) return;
                Vector3 pos = speaker.transform.position;
                List<GameObject> candidates = nodes.Where(n => n != null).Where(n =>
                {
                    float d = Vector3.Distance(n.transform.position, pos);
                    return d > 15f && d < 35f;
                }).ToList();
                if (candidates.Count == 0) return;

                GameObject node = candidates[random.Next(candidates.Count)];
                // The yaw is random from 0 to 359, and -1 is passed as the third argument.
                RoundManager.Instance.SpawnEnemyGameObject(node.transform.position, random.Next(360), -1, type);
                // Cooldown and count are recorded only after the spawn call.
                lastForbidden[word] = UnityEngine.Time.time;
                forbiddenThisMoon[word] = count + 1;
                Plugin.Log.LogInfo("[vivo] " + speaker.playerUsername + " dijo '" + word + "': aparece " + type.enemyName + ".");
                Events.Log("invocacion", speaker.playerUsername, null, type.enemyName, null);
                return;
            }
        }

        // --- Signal Translator ---------------------------------------------

        private static void TrySignalTranslator(StartOfRound round)
        {
            // Messages go out only when a Signal Translator exists in the scene.
            if (UnityEngine.Object.FindObjectOfType<SignalTranslator>() == null) return;
            HUDManager hud = HUDManager.Instance;
            if (hud == null || recent.Count == 0) return;

            // Mejor lo que dijeron los muertos.
            List<Heard> pool = recent.Where(h => h.Speaker != null && h.Speaker.isPlayerDead).ToList();
            if (pool.Count == 0) pool = recent;
            List<string> messages = pool.Select(h => ShortMessage(h.Norm)).Where(m => m != null).ToList();
            if (messages.Count == 0) return;

            string message = messages[random.Next(messages.Count)];
            // The chosen text is sent through the HUD's server RPC.
            hud.UseSignalTranslatorServerRpc(message);
            Plugin.Log.LogInfo("[vivo] Signal Translator: " + message);
        }

        // El Signal Translator solo admite 10 caracteres: palabras enteras hasta llenarlos.
        private static string ShortMessage(string norm)
        {
            // e.g. "donde estas tu" is 14 characters: "donde" fits, "donde estas" makes 11, so the
            // result is "DONDE"; a first word over 10 characters leaves nothing and returns null.
            if (string.IsNullOrWhiteSpace(norm)) return null;
            if (norm.Length <= 10) return norm.ToUpperInvariant();
            string result = "";
            foreach (string word in norm.Split(' '))
            {
                string next = result.Length == 0 ? word : result + " " + word;
                if (next.Length > 10) break;
                result = next;
            }
            // A short norm of 10 or fewer characters is returned whole, but a trimmed result under
            // 3 characters is dropped.
            return result.Length < 3 ? null : result.ToUpperInvariant();
        }

        // --- utilidades ----------------------------------------------------

        // "palabra=Monstruo,otra=Monstruo"
        private static IEnumerable<(string word, string enemy)> ParseForbidden()
            => Plugin.ForbiddenWords.Value.Split(',')
                .Select(p => p.Split('='))
                .Where(p => p.Length == 2 && p[0].Trim().Length > 0 && p[1].Trim().Length > 0)
                .Select(p => (Normalize(p[0]), p[1].Trim()));

        /// <summary>
        /// Looks in the current level's inside enemies first, then in every level's inside and then
        /// outside lists, comparing names without case.
        /// </summary>
        private static EnemyType FindEnemyType(StartOfRound round, string name)
        {
            bool Matches(SpawnableEnemyWithRarity e)
                => e?.enemyType != null && string.Equals(e.enemyType.enemyName, name, StringComparison.OrdinalIgnoreCase);

            var found = round.currentLevel?.Enemies?.FirstOrDefault(Matches);
            if (found != null) return found.enemyType;

            foreach (SelectableLevel level in round.levels)
            {
                if (level == null) continue;
                found = level.Enemies?.FirstOrDefault(Matches) ?? level.OutsideEnemies?.FirstOrDefault(Matches);
                if (found != null) return found.enemyType;
            }
            return null;
        }

        /// <summary>
        /// A multi-word name must appear as a phrase; a single-word name may match any spoken word
        /// through the name matcher.
        /// </summary>
        private static bool NameMentioned(PlayerControllerB p, string norm)
        {
            string[] words = norm.Split(' ');
            foreach (string n in NameWords(p))
            {
                if (n.Contains(' ') ? ContainsPhrase(norm, n) : words.Any(w => Preguntas.WordMatchesName(w, n)))
                    return true;
            }
            return false;
        }

        // Partes del nombre de Steam mas los apodos de la config ("Nombre=apodo1,apodo2;...") y de apodos.txt.
        private static List<string> NameWords(PlayerControllerB p)
        {
            // Splits the normalised username on anything outside a-z, 0-9 and ñ and keeps parts of
            // 3 or more characters; e.g. "el-zorro" keeps only "zorro".
            List<string> words = Regex.Split(Normalize(p.playerUsername), "[^a-z0-9ñ]+").Where(w => w.Length >= 3).ToList();
            // Config entries are separated by ';' and need exactly one '='; the name is compared
            // after normalising both sides, and nicknames of 2 or more characters are added.
            var fromConfig = Plugin.Nicknames.Value.Split(';')
                .Select(e => e.Split('='))
                .Where(parts => parts.Length == 2)
                .Select(parts => (parts[0], parts[1]));
            foreach (var (name, nicks) in fromConfig.Concat(NicknameFile()))
            {
                if (Normalize(name) == Normalize(p.playerUsername))
                    words.AddRange(nicks.Split(',').Select(Normalize).Where(n => n.Length >= 2));
            }
            return words;
        }

        // apodos.txt junto al script: "Nombre: apodo1,apodo2", se relee cada 30 s.
        private static List<(string name, string nicks)> NicknameFile()
        {
            // The file is read at most once every 30 s of unscaled time; between reads the cached
            // list is returned.
            if (UnityEngine.Time.unscaledTime < nextNicknameRead) return nicknameCache;
            nextNicknameRead = UnityEngine.Time.unscaledTime + 30f;

            var result = new List<(string, string)>();
            try
            {
                // apodos.txt is looked for in the folder of the configured live script; with no
                // folder nothing is read.
                string dir = Path.GetDirectoryName(Plugin.LiveScript.Value.Trim().Trim('"'));
                string file = string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, "apodos.txt");
                if (file != null && File.Exists(file))
                {
                    foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        // The last ':' splits name from nicknames, so a name may itself contain
                        // colons; blank lines, '#' lines and lines starting with ':' are skipped.
                        int colon = line.LastIndexOf(':');
                        if (line.Length == 0 || line.StartsWith("#") || colon <= 0) continue;
                        result.Add((line.Substring(0, colon).Trim(), line.Substring(colon + 1)));
                    }
                }
            }
            catch (Exception) { }
            // Whatever was read, even an empty or partial list after an error, becomes the cache
            // until the next read.
            nicknameCache = result;
            return result;
        }

        private static bool SoundsLike(string norm, string word)
            => Preguntas.SoundsLike(norm, word);

        private static bool ContainsPhrase(string norm, string phrase)
            => Preguntas.ContainsPhrase(norm, phrase);

        internal static string Normalize(string text)
            => Preguntas.Normalize(text);

        /// <summary>
        /// Works with the limits in either order; e.g. Range(90, 30) gives 30 plus a random
        /// fraction of 60.
        /// </summary>
        private static float Range(float a, float b)
            => Mathf.Min(a, b) + (float)random.NextDouble() * Mathf.Abs(b - a);
    }
}
