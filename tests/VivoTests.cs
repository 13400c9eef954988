using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using GameNetcodeStuff;
using Mirage.Unity;
using UnityEngine;
using Xunit;

namespace MirageVoces.Tests;

public class VivoTests
{
    private static Scene S => Juego.Scene;
    private static readonly string Script = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/mirage_vivo.py"));

    public VivoTests() => Assert.NotNull(Juego.Scene); // loads the plug-in on the first test

    /// What the live server would write for a phrase it heard, then the frames that read it.
    private static void Hear(PlayerControllerB who, string text)
    {
        string key = who == S.Host ? "yo" : who.playerSteamId.ToString();
        File.AppendAllText(Juego.Mirage("Centralizado", "Vivo", "resultados.jsonl"),
            JsonSerializer.Serialize(new { clave = key, jugador = who.playerUsername, texto = text, categorias = new string[0], guardada = false, t = 0 }) + "\n");
        Juego.Run(2);
    }

    /// Live reactions on, without starting the server: the test writes what it would have heard.
    private static void Live(Action test)
    {
        var start = HostBridge.Start;
        HostBridge.Start = null;
        Plugin.LiveEnabled.Value = true;
        Directory.CreateDirectory(Juego.Mirage("Centralizado", "Vivo"));
        try
        {
            test();
        }
        finally
        {
            HostBridge.Start = start;
            Plugin.LiveEnabled.Value = false;
        }
    }

    [Fact]
    public void ElServidorEnVivoArrancaLateYSePara()
    {
        string vivo = Juego.Mirage("Centralizado", "Vivo");
        Plugin.LivePython.Value = "python3";
        Plugin.LiveEnabled.Value = true;
        try
        {
            Plugin.LiveScript.Value = Path.Combine(Juego.Root, "no-existe.py");
            int mark = Juego.Mark();
            Juego.Run(61);
            Assert.Single(Juego.Said(mark, "no encuentro el script"));

            Plugin.LiveScript.Value = Script;
            Juego.Run(61);
            Assert.Single(Juego.Said(mark, "Whisper en vivo arrancado"));
            Assert.True(HostBridge.IsRunning());
            File.AppendAllText(Path.Combine(vivo, "dictado.txt"), "76561198000000002: hola desde la nave\n");
            string log = Path.Combine(vivo, "servidor.log");
            for (int i = 0; i < 100 && (Juego.Said(mark, "[vivo] Mati: hola desde la nave").Length == 0 || !File.Exists(log) || !File.ReadAllText(log).Contains("Mati: hola")); i++)
            {
                Juego.Run(0.1f);
                Thread.Sleep(50);
            }
            Assert.Single(Juego.Said(mark, "[vivo] Mati: hola desde la nave"));
            Assert.Single(Juego.Said(mark, "Whisper en vivo arrancado")); // not again while it lives
            Assert.True(DateTime.Now - File.GetLastWriteTime(Path.Combine(vivo, "latido.txt")) < TimeSpan.FromSeconds(5));
            Assert.Contains("Mati: hola desde la nave", File.ReadAllText(log));

            Engine.Quit();
            Assert.False(HostBridge.IsRunning());
        }
        finally
        {
            Plugin.LiveScript.Value = "";
            Plugin.LiveEnabled.Value = false;
            HostBridge.Stop();
        }
    }

    [Fact]
    public void QuienNoPuedeContestarRespondeConSuVozGrabada()
    {
        var mimic = S.Mimic.GetComponent<MimicPlayer.MimicPlayer>();
        var opened = HarmonyLib.AccessTools.Field(typeof(DoorLock), "isDoorOpened");
        Live(() =>
        {
            Juego.Run(20); // the waits of earlier answers
            int mark = Juego.Mark();
            Hear(S.Host, "¿Lucía, dónde estás?"); // 40 m away and no walkie: the masked one that mimics her answers
            Assert.Single(Juego.Said(mark, "(Donde) -> contesta Masked con la voz de Lucia: aqui__estoy"));
            Assert.Contains(Juego.Since(mark), l => l.StartsWith("[mirage] Masked transmite aqui__estoy.opus"));

            Hear(S.Host, "Lucia me oyes?"); // within 6 s
            Assert.Single(Juego.Said(mark, "[respuesta]"));
            Juego.Run(5);
            Hear(S.Host, "Lucia me oyes?"); // within 15 s for her voice
            Assert.Single(Juego.Said(mark, "nadie que pueda contestar tiene respuestas de tipo oigo/si/aqui"));

            Hear(S.Host, "Mati, ¿dónde estás?"); // 3 m away: he answers himself
            Assert.Single(Juego.Said(mark, "pregunta (Donde) a quien puede contestar de verdad: no hago nada"));

            try
            {
                mimic.MimickingPlayer = S.Friends[0];
                Juego.Run(10);
                S.Round.inShipPhase = true;
                Hear(S.Host, "Lucia contesta"); // in orbit nothing happens
                S.Round.inShipPhase = false;
                Assert.Equal(3, Juego.Said(mark, "[respuesta]").Length);
                Hear(S.Host, "Lucia contesta");
                Assert.Single(Juego.Said(mark, "(Contesta) -> tras una puerta con la voz de Lucia: aqui__estoy"));
                opened.SetValue(S.Door, true);
                Juego.Run(16);
                Hear(S.Host, "Lucia contesta");
                Assert.Single(Juego.Said(mark, "(Contesta) -> por el walkie con la voz de Lucia"));
                S.Walkie.isBeingUsed = false;
                Juego.Run(16);
                Hear(S.Host, "Lucia contesta");
                Assert.Single(Juego.Said(mark, "(Contesta) -> desde un rincon oculto con la voz de Lucia"));
            }
            finally
            {
                mimic.MimickingPlayer = S.Friends[1];
                opened.SetValue(S.Door, false);
                S.Walkie.isBeingUsed = true;
            }
        });
    }

    [Fact]
    public void LaFraseDePruebaSuenaEnTodosLosSitios()
    {
        var mimic = S.Mimic.GetComponent<MimicPlayer.MimicPlayer>();
        string mine = Juego.Mirage("Centralizado", "Efectos", "yo");
        Live(() =>
        {
            try
            {
                mimic.MimickingPlayer = S.Host;
                int mark = Juego.Mark();
                Hear(S.Host, "Activar prueba de voces.");
                Juego.Run(18);
                Assert.Single(Juego.Said(mark, "[prueba] Tu voz suena en: delante de ti, luego Masked"));
                Assert.Contains(Juego.Since(mark), l => l.StartsWith("[audio] MirageVoces.Efecto suena MirageVoces (1.00 s, 16000 Hz) en (0.0, 1.0, 4.0)"));
                Assert.Single(Juego.Said(mark, "[prueba] ... y tras una puerta"));
                Assert.Single(Juego.Said(mark, "[prueba] ... y por el walkie"));
                Assert.Single(Juego.Said(mark, "[prueba] ... y desde Masked"));
                Assert.Single(Juego.Said(mark, "[mirage] Masked transmite ven.opus"));
                Assert.Equal("Prueba: delante de ti, luego Masked", S.Hud.lastTip);

                Directory.Move(mine, mine + ".aparte");
                Juego.Run(11);
                Hear(S.Host, "activar prueba de voces");
                Assert.Equal("No hay frases tuyas todavia", S.Hud.lastTip);
            }
            finally
            {
                mimic.MimickingPlayer = S.Friends[1];
                if (Directory.Exists(mine + ".aparte")) Directory.Move(mine + ".aparte", mine);
                Juego.Run(11);
            }
        });
    }

    [Fact]
    public void UnaPalabraProhibidaTraeASuMonstruo()
    {
        int brackens = S.Rounds.SpawnedEnemies.Count;
        Live(() =>
        {
            try
            {
                Juego.Land();
                int mark = Juego.Mark();
                Hear(S.Friends[0], "que venga el bracken");
                Assert.Single(Juego.Said(mark, "pero no aparece: solo puede invocar el anfitrion."));
                S.Host.isInsideFactory = false;
                Hear(S.Host, "que venga el bracken");
                S.Host.isInsideFactory = true;
                Assert.Single(Juego.Said(mark, "pero no aparece: esta fuera del edificio."));

                Hear(S.Host, "ke benga el braken ya"); // garbled, as Whisper hears it
                Assert.Single(Juego.Said(mark, "[vivo] Valnorio dijo 'bracken': aparece Flowerman."));
                EnemyAI bracken = S.Rounds.SpawnedEnemies.Last();
                Assert.InRange(Vector3.Distance(bracken.transform.position, S.Host.transform.position), 15f, 35f);

                Hear(S.Host, "que venga el bracken");
                Assert.Single(Juego.Said(mark, "pero no aparece: ya salio 1 vez en esta luna."));
                Juego.Land(); // the count starts again, the wait does not
                Hear(S.Host, "que venga el bracken");
                Assert.Single(Juego.Said(mark, "s de espera."));

                Plugin.ForbiddenWords.Value = "jester=Jester";
                Hear(S.Host, "que venga el jester");
                Assert.Single(Juego.Said(mark, "Palabra prohibida 'jester': no existe el monstruo 'Jester'."));
                Plugin.ForbiddenWords.Value = "hoarding bug=Hoarder";
                Hear(S.Host, "que venga el hoarding bug");
                Assert.Single(Juego.Said(mark, "Palabra prohibida 'hoarding bug': no existe el monstruo 'Hoarder'."));
            }
            finally
            {
                Plugin.ForbiddenWords.Value = "bracken=Flowerman, jester=Jester";
                S.Host.isInsideFactory = true;
                foreach (EnemyAI e in S.Rounds.SpawnedEnemies.Skip(brackens).ToList()) Juego.Remove(e);
            }
        });
    }

    [Fact]
    public void ElSignalTranslatorMuestraAlgoDichoDeVerdad()
    {
        PlayerControllerB lucia = S.Friends[1];
        Plugin.SignalMinSeconds.Value = Plugin.SignalMaxSeconds.Value = 5f;
        SignalTranslator translator = null;
        Live(() =>
        {
            try
            {
                Juego.Land();
                lucia.KillPlayer(Vector3.zero);
                int mark = Juego.Mark();
                Hear(lucia, "¡Ayudadme, por favor, que me muero!");
                Hear(S.Host, "vamos a la nave");
                Juego.Run(2);
                Assert.Empty(Juego.Said(mark, "Signal Translator")); // none on the ship

                translator = new GameObject("Signal Translator").AddComponent<SignalTranslator>();
                Juego.Run(6);
                Assert.Single(Juego.Said(mark, "[vivo] Signal Translator: AYUDADME"));
                Assert.Equal("AYUDADME", S.Hud.lastSignal);
            }
            finally
            {
                if (translator != null) UnityEngine.Object.Destroy(translator.gameObject);
                Juego.Revive(lucia);
                Plugin.SignalMinSeconds.Value = 240f;
                Plugin.SignalMaxSeconds.Value = 480f;
            }
        });
    }
}
