using System.IO;
using System.Linq;
using System.Threading;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace MirageVoces.Tests;

public class GrabacionTests
{
    [Fact]
    public void ElPluginCargaConLaConfigYElRunnerNoFalla()
    {
        Scene scene = Juego.Scene;
        int mark = Juego.Mark();
        Juego.Run(3);

        Assert.Contains(Engine.Shown, l => l.Contains("MirageVoces 0.6.2 cargado"));
        Assert.Equal(0.01f, Plugin.VoiceThreshold.Value);
        Assert.False(Plugin.LiveEnabled.Value);
        Assert.True(Plugin.RecordFriends.Value); // not in the file: its default
        Assert.DoesNotContain(Juego.Since(mark), l => l.Contains("Error en MirageVoces"));
        Assert.True(File.Exists(Juego.Mirage("Centralizado", "Vivo", "presentes.json")));
        Assert.NotNull(scene.Round);
    }

    [Fact]
    public void LaVozDeUnAmigoSeGuardaPorFrases()
    {
        PlayerControllerB mati = Juego.Scene.Friends[0], lucia = Juego.Scene.Friends[1];
        Juego.Run(1.5f);

        Scene.Speak(mati, Juego.Tone(1.2f));
        string[] mine = Phrases(mati, 1);
        Assert.Single(mine);
        Effects.Clip clip = Effects.ReadWavFile(mine[0]);
        Assert.Equal(AudioSettings.outputSampleRate, clip.Rate);
        Assert.InRange(clip.Pcm.Length / 2f / clip.Rate, 1.1f, 1.3f);

        Scene.Speak(mati, Juego.Tone(0.2f)); // shorter than "Duracion minima (s)"
        Assert.Single(Phrases(mati, 1));

        // A dead friend: silenced by the game for the living host, recorded only with the setting on.
        lucia.KillPlayer(Vector3.zero);
        SamplePlaybackComponent heard = lucia.currentVoiceChatIngameSettings.GetComponent<SamplePlaybackComponent>();
        try
        {
            Plugin.RecordDeadPlayers.Value = false;
            Juego.Run(2.5f);
            Scene.Speak(lucia, Juego.Tone(1f));
            Assert.Empty(Phrases(lucia, 0));

            Plugin.RecordDeadPlayers.Value = true;
            Juego.Run(2.5f);
            heard.heard = 0;
            Scene.Speak(lucia, Juego.Tone(1f));
            Assert.Single(Phrases(lucia, 1));
            Assert.Equal(0f, heard.heard);
        }
        finally
        {
            Plugin.RecordDeadPlayers.Value = true;
            Juego.Revive(lucia);
        }
    }

    /// Runs the game until the friend has that many phrases, or a while.
    private static string[] Phrases(PlayerControllerB friend, int expected)
    {
        string dir = Juego.Mirage("Centralizado", "Entrantes", friend.playerSteamId.ToString());
        string[] found = new string[0];
        for (int i = 0; i < 100; i++)
        {
            Juego.Run(0.1f);
            Thread.Sleep(20);
            found = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.wav") : found;
            if (found.Length >= expected && i >= 25) break;
        }
        return found;
    }
}
