using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace MirageVoces.Tests;

public class NocheTests
{
    private static Scene S => Juego.Scene;

    public NocheTests() => Assert.NotNull(Juego.Scene); // loads the plug-in on the first test

    private static FlowermanAI Bracken(Vector3 at)
    {
        var bracken = S.Rounds.SpawnEnemyGameObject(at, 0, -1, S.Bracken).GetComponent<FlowermanAI>();
        bracken.targetPlayer = S.Host;
        return bracken;
    }

    [Fact]
    public void ElBrackenHablaSegunElMomento()
    {
        Plugin.BrackenAggressive.Value = false;
        FlowermanAI bracken = Bracken(new Vector3(0, 0, 7));
        try
        {
            int mark = Juego.Mark();
            Juego.Run(9);
            Assert.Single(Juego.Said(mark, "[bracken] acecho"));
            Assert.Contains(Juego.Since(mark), l => l.StartsWith("[audio] MirageVoces.Efecto suena MirageVoces (1.00 s, 16000 Hz) en (0.0, 2.0, 7.0) vol 0.85"));

            bracken.currentBehaviourStateIndex = 1;
            Juego.Run(0.5f);
            Assert.Single(Juego.Said(mark, "[bracken] pillado"));

            bracken.currentBehaviourStateIndex = 2;
            Juego.Run(10);
            Assert.InRange(Juego.Said(mark, "[bracken] persecucion").Length, 2, 3);

            // the kill goes before the chase
            bracken.currentBehaviourStateIndex = 0;
            Juego.Run(0.5f);
            mark = Juego.Mark();
            bracken.currentBehaviourStateIndex = 2;
            bracken.inKillAnimation = true;
            Juego.Run(0.5f);
            Assert.Single(Juego.Said(mark, "[bracken] "));
            Assert.Single(Juego.Said(mark, "[bracken] muerte"));

            bracken.inKillAnimation = false;
            bracken.carryingPlayerBody = true; // it runs off with the body
            bracken.currentBehaviourStateIndex = 1;
            Juego.Run(5);
            Assert.Single(Juego.Said(mark, "[bracken] arrastre"));
            Assert.NotEmpty(Juego.Events("bracken"));
        }
        finally
        {
            Juego.Remove(bracken);
            Plugin.BrackenAggressive.Value = true;
        }
    }

    [Fact]
    public void ElBrackenAgresivoSeEnfada()
    {
        FlowermanAI bracken = Bracken(new Vector3(0, 0, 10));
        void Caught(int times)
        {
            for (int i = 0; i < times; i++)
            {
                bracken.currentBehaviourStateIndex = 1;
                Juego.Run(0.5f);
                bracken.currentBehaviourStateIndex = 0;
                Juego.Run(0.5f);
            }
        }
        try
        {
            Juego.Run(0.5f);
            int mark = Juego.Mark();
            Caught(2);
            bracken.currentBehaviourStateIndex = 2; // a chase starts the count again
            Juego.Run(0.5f);
            bracken.currentBehaviourStateIndex = 0;
            Juego.Run(0.5f);
            Caught(2);
            Assert.Empty(Juego.Said(mark, "se enfada"));
            Caught(1);
            Assert.Single(Juego.Said(mark, "[bracken] se enfada (le han pillado 3 veces)"));
            Assert.Single(Juego.Said(mark, "[juego] el Bracken se enfada durante 20 s"));

            Plugin.BrackenPatience.Value = 5f;
            bracken.currentBehaviourStateIndex = 0;
            Juego.Run(6);
            Assert.Single(Juego.Said(mark, "s acechando)"));

            // stalking that stopped a while ago doesn't count when it starts again
            bracken.currentBehaviourStateIndex = 0;
            Juego.Run(2);
            bracken.transform.position = new Vector3(0, 0, 50);
            Juego.Run(6);
            bracken.transform.position = new Vector3(0, 0, 10);
            Juego.Run(1);
            Assert.Single(Juego.Said(mark, "s acechando)"));

            Plugin.BrackenAggressive.Value = false;
            bracken.currentBehaviourStateIndex = 0;
            mark = Juego.Mark();
            Caught(3);
            Juego.Run(6);
            Assert.Empty(Juego.Said(mark, "se enfada"));
        }
        finally
        {
            Juego.Remove(bracken);
            Plugin.BrackenPatience.Value = 120f;
            Plugin.BrackenAggressive.Value = true;
        }
    }

    [Fact]
    public void TrasMorirSeRepitenLasUltimasPalabras()
    {
        PlayerControllerB mati = S.Friends[0], lucia = S.Friends[1];
        string efectos = Juego.Mirage("Centralizado", "Efectos");
        File.SetLastWriteTime(Path.Combine(efectos, "76561198000000003", "llamada__oye.wav"), DateTime.Now.AddSeconds(-10));
        File.SetLastWriteTime(Path.Combine(efectos, "76561198000000003", "ayuda__socorro.wav"), DateTime.Now.AddSeconds(-200));
        File.SetLastWriteTime(Path.Combine(efectos, "76561198000000002", "grito__aah.wav"), DateTime.Now.AddSeconds(-30));
        File.SetLastWriteTime(Path.Combine(efectos, "76561198000000002", "nombre__valnorio.wav"), DateTime.Now.AddSeconds(-100));
        try
        {
            int mark = Juego.Mark();
            lucia.KillPlayer(Vector3.zero); // the masked one, 28 m away, mimics her
            mati.KillPlayer(Vector3.zero);
            Juego.Run(24.5f);
            Assert.Empty(Juego.Said(mark, "[ultimas]"));
            Juego.Run(21.5f);
            Assert.Single(Juego.Said(mark, "[ultimas] Masked repite lo ultimo que dijo Lucia: llamada__oye.wav"));
            Assert.Single(Juego.Said(mark, "[ultimas] el cadaver de Mati repite lo ultimo que dijo: grito__aah.wav"));
            Assert.Contains(Juego.Since(mark), l => l.StartsWith("[mirage] Masked transmite oye.opus"));
        }
        finally
        {
            Juego.Revive(lucia);
            Juego.Revive(mati);
        }
    }

    [Fact]
    public void LatestClipSoloMiraEntreLasDosHoras()
    {
        string dir = Juego.Mirage("Centralizado", "Efectos", "76561198000000099");
        DateTime death = DateTime.Now;
        foreach (var (name, seconds) in new[] { ("antes", -95), ("justo", -85), ("luego", 15), ("tarde", 25) })
        {
            Juego.Wav(Path.Combine(dir, "frase__" + name + ".wav"), 0.1f);
            File.SetLastWriteTime(Path.Combine(dir, "frase__" + name + ".wav"), death.AddSeconds(seconds));
        }
        Assert.EndsWith("frase__luego.wav", Effects.LatestClip("76561198000000099", death.AddSeconds(-90), death.AddSeconds(20)));
        Assert.EndsWith("frase__justo.wav", Effects.LatestClip("76561198000000099", death.AddSeconds(-90), death));
        Assert.Null(Effects.LatestClip("76561198000000099", death.AddSeconds(-80), death));
        Assert.Null(Effects.LatestClip("nadie", death.AddSeconds(-90), death));
    }

    [Fact]
    public void QuienSeQuedaSoloOyeSusurros()
    {
        PlayerControllerB mati = S.Friends[0];
        Plugin.LonelySeconds.Value = 2f;
        Plugin.LonelyMinSeconds.Value = Plugin.LonelyMaxSeconds.Value = 3f;
        try
        {
            S.Host.isInHangarShipRoom = true; // whispers of an earlier night start over
            Juego.Run(0.5f);
            S.Host.isInHangarShipRoom = false;
            mati.transform.position = new Vector3(60, 0, 0);
            int mark = Juego.Mark();
            Juego.Run(5);
            string[] heard = Juego.Said(mark, "[solo] Valnorio lleva");
            Assert.Single(heard);
            Assert.Contains(Juego.Since(mark), l => l.StartsWith("[audio] MirageVoces.Efecto suena MirageVoces (1.00 s, 16000 Hz) en (") && l.Contains(".8, 0.0, -1.2) vol 0.60"));
            Assert.Equal(1, Juego.Since(mark).Count(l => l.Contains(", 0.0, -1.2) vol 0.60"))); // only the one alone hears his own

            // being in the ship starts the count again
            S.Host.isInHangarShipRoom = true;
            Juego.Run(1);
            S.Host.isInHangarShipRoom = false;
            mark = Juego.Mark();
            Juego.Run(1.9f);
            Assert.Empty(Juego.Said(mark, "[solo] Valnorio"));
            Juego.Run(2);
            Assert.Single(Juego.Said(mark, "[solo] Valnorio"));
        }
        finally
        {
            mati.transform.position = new Vector3(3, 0, 0);
            Plugin.LonelySeconds.Value = 45f;
            Plugin.LonelyMinSeconds.Value = 150f;
            Plugin.LonelyMaxSeconds.Value = 300f;
            S.Host.isInHangarShipRoom = false;
        }
    }

    [Fact]
    public void LaVozDeUnMuertoSuenaPorElAltavoz()
    {
        PlayerControllerB lucia = S.Friends[1];
        Plugin.ShipChance.Value = 1f;
        Plugin.ShipMinSeconds.Value = Plugin.ShipMaxSeconds.Value = 2f;
        try
        {
            Juego.Land();
            int mark = Juego.Mark();
            lucia.KillPlayer(Vector3.zero);
            Juego.Run(3);
            Assert.Empty(Juego.Said(mark, "[altavoz]")); // nobody in the ship yet
            S.Host.isInHangarShipRoom = true;
            Juego.Run(22);
            Assert.Single(Juego.Said(mark, "[altavoz] suena por el altavoz de la nave la voz de Lucia"));
            Assert.Single(Juego.Said(mark, "[audio] Altavoz de la nave suena MirageVoces (1.00 s, 16000 Hz)"));
            Juego.Run(25); // at most once on this moon
            Assert.Single(Juego.Said(mark, "[altavoz]"));
        }
        finally
        {
            Juego.Revive(lucia);
            S.Host.isInHangarShipRoom = false;
            Plugin.ShipChance.Value = 0.5f;
            Plugin.ShipMinSeconds.Value = 60f;
            Plugin.ShipMaxSeconds.Value = 180f;
        }
    }

    [Fact]
    public void LaNocheQuedaEnElRegistroDeEventos()
    {
        PlayerControllerB mati = S.Friends[0];
        FlowermanAI bracken = Bracken(new Vector3(3, 0, 4));
        try
        {
            Juego.Land();
            mati.KillPlayer(Vector3.zero, true, CauseOfDeath.Strangulation);
            Juego.Run(1);
            S.Round.shipIsLeaving = true;
            Juego.Run(1);

            byte[] raw = File.ReadAllBytes(Juego.Mirage("Centralizado", "eventos.jsonl"));
            Assert.NotEqual(0xEF, raw[0]); // no BOM
            JsonElement death = JsonDocument.Parse(Juego.Events("muerte").Last()).RootElement;
            Assert.Equal("Mati", death.GetProperty("jugador").GetString());
            Assert.Equal("Flowerman", death.GetProperty("otro").GetString());
            Assert.Equal("Strangulation", death.GetProperty("detalle").GetString());
            Assert.Equal(JsonValueKind.Null, death.GetProperty("clip").ValueKind);
            Assert.True(DateTime.Now - DateTime.Parse(death.GetProperty("hora").GetString()) < TimeSpan.FromMinutes(1));
            Assert.Equal("\"41 Experimentation\"", JsonDocument.Parse(Juego.Events("luna").Last()).RootElement.GetProperty("detalle").GetRawText());
            Assert.Contains("\"detalle\": \"2 vivos de 3\"", Juego.Events("despegue").Last());
        }
        finally
        {
            S.Round.shipIsLeaving = false;
            Juego.Remove(bracken);
            Juego.Revive(mati);
            Juego.Land();
        }
    }
}
