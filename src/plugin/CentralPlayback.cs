/*
 * Plays per-player recorded Opus clips through Mirage mimic enemies, reaching Mirage only by
 * reflection. Resolve looks up the Mirage types and members once and caches whether all of them
 * were found; every entry point checks it first. Tick walks the spawned enemies and keeps one
 * EnemyState per enemy in a shared dictionary, pruning enemies that are gone. When an enemy is
 * idle and its delay has passed, Tick takes the next clip from the impersonated player's ClipBag
 * and starts Play without awaiting it. Play clears Busy and draws the next delay when the stream
 * ends or fails, so one enemy plays one clip at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using Random = System.Random;

namespace MirageVoces;

/// <summary>
/// Plays a friend's recordings through the Mirage mimics that impersonate that friend.
/// </summary>
internal static class CentralPlayback
{
    /// <summary>
    /// Per-enemy cache of the two Mirage components plus scheduling state; Busy is set when a clip
    /// starts and cleared in Play's finally block, and NextTime is a Time.time value in seconds.
    /// </summary>
    private class EnemyState
    {
        public Component Mimic;
        public Component Stream;
        public bool Busy;
        public float NextTime;
    }

    /// <summary>
    /// Entries are created lazily by Tick or PlayNow and removed by Tick once the enemy is
    /// destroyed or no longer in the spawned list.
    /// </summary>
    private static readonly Dictionary<EnemyAI, EnemyState> states = new Dictionary<EnemyAI, EnemyState>();
    /// <summary>
    /// Keyed by Steam id; a bag lives for the whole session and rescans its folder on its own
    /// schedule.
    /// </summary>
    private static readonly Dictionary<ulong, ClipBag> bags = new Dictionary<ulong, ClipBag>();
    private static readonly Random random = new Random();
    /// <summary>
    /// resolved marks that Resolve has run and available holds its result, so a failed lookup is
    /// never retried.
    /// </summary>
    private static bool resolved;
    private static bool available;
    private static System.Type mimicType;
    private static System.Type streamType;
    private static PropertyInfo mimickingPlayerProp;
    private static PropertyInfo allowedSenderProp;
    private static MethodInfo streamMethod;
    /// <summary>
    /// Static Some factory on the AllowedSenderId property type, used to build the value that names
    /// the permitted sender client.
    /// </summary>
    private static MethodInfo someMethod;

    /// <summary>Closest living mimic impersonating that player within maxDistance.</summary>
    internal static EnemyAI FindMimicking(PlayerControllerB target, Vector3 near, float maxDistance)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null || !Resolve())
        {
            return null;
        }
        EnemyAI best = null;
        // Starts at maxDistance so only enemies strictly closer can win: with maxDistance 10, an
        // enemy exactly 10 away is rejected.
        float bestDistance = maxDistance;
        foreach (EnemyAI enemy in rm.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                continue;
            }
            Component mimic = enemy.GetComponent(mimicType);
            if (mimic == null)
            {
                continue;
            }
            // Skips mimics whose MimickingPlayer is null, not a player, or a different player.
            if (!(mimickingPlayerProp.GetValue(mimic) is PlayerControllerB impersonated) || impersonated != target)
            {
                continue;
            }
            float distance = Vector3.Distance(enemy.transform.position, near);
            if (distance < bestDistance)
            {
                best = enemy;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>Plays the clip on that enemy right now, ignoring the delay.</summary>
    internal static bool PlayNow(EnemyAI enemy, string opusPath)
    {
        if (!Resolve() || enemy == null)
        {
            return false;
        }
        // Creates state for an enemy Tick has not seen yet; NextTime stays 0 here, and Play sets
        // it when this clip ends.
        if (!states.TryGetValue(enemy, out EnemyState st))
        {
            st = new EnemyState
            {
                Mimic = enemy.GetComponent(mimicType),
                Stream = enemy.GetComponent(streamType),
            };
            states[enemy] = st;
        }
        // Refuses when the enemy has no stream component or a clip is already playing, so clips
        // never overlap on one enemy.
        if (st.Stream == null || st.Busy)
        {
            return false;
        }
        var localPlayer = StartOfRound.Instance.localPlayerController;
        allowedSenderProp.SetValue(st.Stream, someMethod.Invoke(null, new object[] { localPlayer.actualClientId }));
        st.Busy = true;
        // Not awaited: Play's finally clears Busy, so the caller gets true as soon as playback is
        // launched.
        _ = Play(enemy, st, opusPath);
        return true;
    }

    /// <summary>Mimics on the listener's side (inside or outside) within maxDistance, closest first.</summary>
    internal static List<(EnemyAI Enemy, PlayerControllerB Player)> MimicsNear(PlayerControllerB listener, float maxDistance)
    {
        var result = new List<(EnemyAI Enemy, PlayerControllerB Player, float Distance)>();
        RoundManager rm = RoundManager.Instance;
        if (rm != null && rm.SpawnedEnemies != null && Resolve())
        {
            foreach (EnemyAI enemy in rm.SpawnedEnemies)
            {
                // The comparison drops enemies on the other side: an outside enemy is kept only
                // for a listener who is not inside the factory, and vice versa.
                if (enemy == null || enemy.isEnemyDead || enemy.isOutside == listener.isInsideFactory)
                {
                    continue;
                }
                Component mimic = enemy.GetComponent(mimicType);
                if (mimic == null || !(mimickingPlayerProp.GetValue(mimic) is PlayerControllerB player))
                {
                    continue;
                }
                float distance = Vector3.Distance(enemy.transform.position, listener.transform.position);
                if (distance <= maxDistance)
                {
                    result.Add((enemy, player, distance));
                }
            }
        }
        // Sorts by distance, then drops the distance from each tuple.
        return result.OrderBy(r => r.Distance).Select(r => (r.Item1, r.Item2)).ToList();
    }

    /// <summary>
    /// Closest living enemy on the given side within maxDistance (inclusive) that has a Mirage
    /// stream component, whether or not it impersonates anyone; null if there is none or Mirage is
    /// unavailable.
    /// </summary>
    internal static EnemyAI AnyMimicNear(Vector3 pos, bool inside, float maxDistance)
    {
        RoundManager rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null || !Resolve())
        {
            return null;
        }
        return rm.SpawnedEnemies
            .Where(e => e != null && !e.isEnemyDead && e.isOutside != inside && e.GetComponent(streamType) != null)
            .Select(e => (Enemy: e, Distance: Vector3.Distance(e.transform.position, pos)))
            .Where(x => x.Distance <= maxDistance)
            .OrderBy(x => x.Distance)
            .Select(x => x.Enemy)
            .FirstOrDefault();
    }

    /// <summary>Resolved once; if a name or a member changes upstream we just stay silent.</summary>
    internal static bool Resolve()
    {
        if (resolved)
        {
            return available;
        }
        // Set before the lookups so a missing type produces one warning, not one per call.
        resolved = true;
        mimicType = AccessTools.TypeByName("Mirage.Unity.MimicPlayer+MimicPlayer");
        streamType = AccessTools.TypeByName("Mirage.Unity.AudioStream+AudioStream");
        mimickingPlayerProp = mimicType?.GetProperty("MimickingPlayer");
        allowedSenderProp = streamType?.GetProperty("AllowedSenderId");
        streamMethod = streamType?.GetMethod("StreamOpusFromFile", new System.Type[] { typeof(string) });
        // The null-conditional chain leaves every later handle null once an earlier type or member
        // is missing, which makes available false.
        someMethod = allowedSenderProp?.PropertyType.GetMethod("Some", BindingFlags.Public | BindingFlags.Static);
        available = mimickingPlayerProp != null && allowedSenderProp != null && streamMethod != null && someMethod != null;
        if (available)
        {
            Plugin.Log.LogInfo("Mirage encontrado: reproduccion centralizada activa.");
        }
        else
        {
            Plugin.Log.LogWarning("No encuentro las piezas de Mirage que necesito; solo se grabaran voces.");
        }
        return available;
    }

    internal static void Tick(StartOfRound round)
    {
        var rm = RoundManager.Instance;
        if (rm == null || rm.SpawnedEnemies == null || !Resolve())
        {
            return;
        }
        PlayerControllerB localPlayer = round.localPlayerController;
        object senderToAll = null;
        float now = Time.time;

        // Materialized with ToList before removing, because the dictionary cannot be modified
        // while its keys are enumerated.
        foreach (EnemyAI enemy in states.Keys.Where(e => e == null || !rm.SpawnedEnemies.Contains(e)).ToList())
        {
            states.Remove(enemy);
        }

        foreach (EnemyAI enemy in rm.SpawnedEnemies)
        {
            if (enemy == null || enemy.isEnemyDead)
            {
                continue;
            }
            if (!states.TryGetValue(enemy, out EnemyState st))
            {
                st = new EnemyState
                {
                    Mimic = enemy.GetComponent(mimicType),
                    Stream = enemy.GetComponent(streamType),
                };
                // First delay counts from when the enemy appears, not from the start of the day.
                st.NextTime = now + NextDelay(enemy) / 1000f;
                states[enemy] = st;
            }
            // Enemies lacking either Mirage component keep their state entry, so the component
            // lookups are not repeated every tick.
            if (st.Mimic == null || st.Stream == null)
            {
                continue;
            }
            // Skips enemies that impersonate no one, the local player, or a player without a Steam
            // id, since clip folders are named by Steam id.
            if (!(mimickingPlayerProp.GetValue(st.Mimic) is PlayerControllerB mimicked) || mimicked == null || mimicked == localPlayer || mimicked.playerSteamId == 0)
            {
                continue;
            }
            // Dead players' recordings are still played.
            if (!mimicked.isPlayerControlled && !mimicked.isPlayerDead)
            {
                continue;
            }
            ClipBag bag = GetBag(mimicked.playerSteamId);
            // A player with no folder or no .opus files yields an empty bag, and the enemy stays
            // silent until files appear.
            if (bag == null || bag.Count == 0)
            {
                continue;
            }
            // The local player is the allowed sender on the stream.
            senderToAll = senderToAll ?? someMethod.Invoke(null, new object[] { localPlayer.actualClientId });
            // The sender is set on every eligible enemy each tick, even busy or waiting ones;
            // senderToAll is built at most once per tick.
            allowedSenderProp.SetValue(st.Stream, senderToAll);
            if (st.Busy || now < st.NextTime)
            {
                continue;
            }
            string clip = bag.Next();
            // Null when the bag is empty or three picks in a row were deleted files; the enemy
            // retries next tick without drawing a new delay.
            if (clip == null)
            {
                continue;
            }
            st.Busy = true;
            Plugin.Log.LogInfo($"[imita] {enemy.enemyType?.enemyName} habla con la voz de {mimicked.playerUsername}.");
            Events.Log("imita", mimicked.playerUsername, null, enemy.enemyType?.enemyName, clip);
            _ = Play(enemy, st, clip);
        }
    }

    private static async Task Play(EnemyAI enemy, EnemyState st, string clip)
    {
        try
        {
            // The value returned by StreamOpusFromFile is awaited through its AsTask method;
            // without one, the finally block runs at once.
            object stream = streamMethod.Invoke(st.Stream, new object[] { clip });
            MethodInfo asTask = stream.GetType().GetMethod("AsTask");
            if (asTask?.Invoke(stream, null) is Task task)
            {
                await task;
            }
        }
        catch (System.Exception e)
        {
            // A cancelled stream is not an error.
            if (e is TaskCanceledException || e.InnerException is TaskCanceledException)
            {
                return;
            }
            // Reflection wraps thrown exceptions in TargetInvocationException, so the inner
            // message is preferred.
            Plugin.Log.LogWarning($"No se pudo reproducir {Path.GetFileName(clip)}: {e.InnerException?.Message ?? e.Message}");
        }
        finally
        {
            // Runs on success, failure and cancellation, so the enemy is never left Busy.
            st.Busy = false;
            // Unity's null check is also true for a destroyed enemy, which then gets no new delay.
            if (enemy != null)
            {
                st.NextTime = Time.time + NextDelay(enemy) / 1000f;
            }
        }
    }

    /// <summary>
    /// Random delay in milliseconds from the masked or the other config range; both callers divide
    /// by 1000 to get seconds.
    /// </summary>
    private static int NextDelay(EnemyAI enemy)
    {
        bool masked = enemy is MaskedPlayerEnemy;
        int min = masked ? Plugin.MinDelayMasked.Value : Plugin.MinDelayOther.Value;
        int max = masked ? Plugin.MaxDelayMasked.Value : Plugin.MaxDelayOther.Value;
        // Min and Max tolerate a reversed config, and the +1 makes the upper bound inclusive: min
        // 8000 and max 3000 gives a value from 3000 to 8000.
        return random.Next(System.Math.Min(min, max), System.Math.Max(min, max) + 1);
    }

    /// <summary>One clip bag per player, from their folder under the active directory.</summary>
    private static ClipBag GetBag(ulong steamId)
    {
        if (!bags.TryGetValue(steamId, out ClipBag bag))
        {
            // The folder is ActiveDir/steamId and need not exist yet.
            bag = new ClipBag(Path.Combine(Plugin.ActiveDir, steamId.ToString()));
            bags[steamId] = bag;
        }
        // Called on every lookup, but rescans at most once every ten seconds of unscaled time.
        bag.RefreshIfStale();
        return bag;
    }

    /// <summary>Clips in random order without repeating, re-reading the folder every few seconds.</summary>
    private class ClipBag
    {
        private readonly string dir;
        /// <summary>
        /// Current .opus listing, replaced wholesale on refresh, while pending keeps the rest of
        /// the running shuffle.
        /// </summary>
        private List<string> files = new List<string>();
        private readonly List<string> pending = new List<string>();
        private string last;
        private float nextRefresh;

        public ClipBag(string dir)
        {
            this.dir = dir;
        }

        public int Count => files.Count;

        public void RefreshIfStale()
        {
            if (Time.unscaledTime < nextRefresh)
            {
                return;
            }
            // nextRefresh starts at 0, so the first call always scans.
            nextRefresh = Time.unscaledTime + 10;
            files = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.opus").ToList() : new List<string>();
        }

        /// <summary>Next clip to play, or null when the folder is empty.</summary>
        public string Next()
        {
            // Up to three tries to skip files deleted since the shuffle; clips added meanwhile
            // wait until pending runs out.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (pending.Count == 0)
                {
                    // Shuffles by sorting on random keys.
                    pending.AddRange(files.OrderBy(_ => random.Next()));
                    // No same clip twice in a row, even between cycles.
                    if (pending.Count > 1 && pending[0] == last)
                    {
                        // Moves the repeat to the end: with last = a and shuffle [a, b, c], the
                        // order becomes [b, c, a].
                        pending.Add(pending[0]);
                        pending.RemoveAt(0);
                    }
                }
                if (pending.Count == 0)
                {
                    return null;
                }
                string file = pending[0];
                pending.RemoveAt(0);
                if (!File.Exists(file))
                {
                    continue; // purged between cycles
                }
                last = file;
                return file;
            }
            return null;
        }
    }
}
