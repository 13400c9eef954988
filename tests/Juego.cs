using System;
using System.IO;
using System.Linq;
using MirageVoces;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MirageVoces.Tests;

/// The scene of stubs/ with the plug-in loaded once for the whole run, as the example does.
internal static class Juego
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "miragevoces-" + Guid.NewGuid().ToString("N"));
    internal static readonly Scene Scene = Start();

    private static Scene Start()
    {
        Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
        Directory.CreateDirectory(Mirage("Centralizado", "Activas", "76561198000000003"));
        Directory.CreateDirectory(Mirage("Recording"));
        File.WriteAllText(Path.Combine(Root, "BepInEx", "config", "valnorio.miragevoces.cfg"),
            "[Grabacion]\nUmbral de voz = 0.01\nDuracion minima (s) = 0.5\n\n[Whisper en vivo]\n# sin servidor salvo en su prueba\nActivado = false\n");
        File.WriteAllText(Mirage("Centralizado", "jugadores.json"), "{\n  \"76561198000000009\": \"Viejo\"\n}\n");
        // What Mirage Voces would have curated: Mati is 76561198000000002, Lucia 76561198000000003.
        foreach (string f in new[] { "Efectos/yo/llamada__ven", "Efectos/yo/seguir__sigueme", "Efectos/76561198000000002/grito__aah",
            "Efectos/76561198000000002/nombre__valnorio", "Efectos/76561198000000003/llamada__oye", "Efectos/76561198000000003/ayuda__socorro" }
            .Concat(new[] { "acecho", "pillado", "persecucion", "muerte", "arrastre" }.Select(m => "Monstruos/Bracken/" + m + "/" + m)))
            Wav(Mirage("Centralizado", f + ".wav"), 1f);
        File.WriteAllText(Mirage("Centralizado", "Efectos", "nombres.txt"), "76561198000000002/nombre__valnorio.wav|Valnorio\n");
        foreach (string f in new[] { "76561198000000003/aqui__estoy", "76561198000000002/aqui__voy" })
            Wav(Mirage("Centralizado", "Respuestas", f + ".wav"), 1f);
        foreach (string f in new[] { "Centralizado/Activas/76561198000000003/oye", "Centralizado/Activas/76561198000000003/socorro", "Recording/ven",
            "Centralizado/Respuestas/76561198000000003/aqui__estoy", "Centralizado/Respuestas/76561198000000002/aqui__voy" })
            File.WriteAllText(Mirage(f + ".opus"), "opus");
        return Scene.Start(Root, typeof(Plugin));
    }

    /// Game seconds through the stand-in's frame loop; time only moves forward.
    internal static void Run(float seconds)
    {
        int mark = Mark();
        for (float t = 0; t < seconds; t += 0.05f) Engine.Frame(0.05f);
        Assert.DoesNotContain(Since(mark), l => l.Contains("Error en MirageVoces"));
    }

    internal static void Revive(GameNetcodeStuff.PlayerControllerB player)
    {
        player.isPlayerDead = false;
        player.isPlayerControlled = true;
        if (player.deadBody != null) UnityEngine.Object.Destroy(player.deadBody.gameObject);
        player.deadBody = null;
    }

    /// An enemy gone from the round, as when it despawns.
    internal static void Remove(EnemyAI enemy)
    {
        Scene.Rounds.SpawnedEnemies.Remove(enemy);
        UnityEngine.Object.Destroy(enemy.gameObject);
    }

    /// Leaves the moon and lands again, as the ship does: the timers of the night start over.
    internal static void Land()
    {
        Scene.Round.inShipPhase = true;
        Run(0.5f);
        Scene.Round.inShipPhase = false;
        Run(0.5f);
    }

    /// The event log's lines of one kind.
    internal static string[] Events(string kind) =>
        File.ReadAllLines(Mirage("Centralizado", "eventos.jsonl")).Where(l => l.Contains("\"tipo\": \"" + kind + "\"")).ToArray();

    internal static string Mirage(params string[] parts) => Path.Combine(new[] { Root, "Mirage" }.Concat(parts).ToArray());

    /// Lines shown from this mark on.
    internal static string[] Since(int mark)
    {
        lock (Engine.Shown) return Engine.Shown.Skip(mark).ToArray();
    }

    /// Lines shown from this mark on that say this.
    internal static string[] Said(int mark, string what) => Since(mark).Where(l => l.Contains(what)).ToArray();

    internal static int Mark()
    {
        lock (Engine.Shown) return Engine.Shown.Count;
    }

    internal static float[] Tone(float seconds, int rate = 48000) =>
        Enumerable.Range(0, (int)(seconds * rate)).Select(i => 0.3f * (float)Math.Sin(2 * Math.PI * 220 * i / rate)).ToArray();

    /// A 16-bit mono WAV of a tone, as Mirage Voces writes its phrases.
    internal static void Wav(string path, float seconds, int rate = 16000)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        short[] pcm = Tone(seconds, rate).Select(s => (short)(s * 32767)).ToArray();
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8.ToArray()); w.Write(36 + pcm.Length * 2); w.Write("WAVEfmt "u8.ToArray());
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8.ToArray()); w.Write(pcm.Length * 2);
        foreach (short s in pcm) w.Write(s);
    }
}
