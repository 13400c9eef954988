using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Mirage.Unity;
using UnityEngine;
using Xunit;

namespace MirageVoces.Tests;

public class EfectosTests
{
    private static Scene S => Juego.Scene;

    public EfectosTests() => Assert.NotNull(Juego.Scene); // loads the plug-in on the first test

    [Fact]
    public void LosFicherosDeJugadoresSeMantienen()
    {
        PlayerControllerB mati = S.Friends[0], lucia = S.Friends[1];
        Juego.Run(1.5f);
        try
        {
            mati.playerUsername = "Ma\"ti\\";
            lucia.isPlayerControlled = false; // se ha ido
            Juego.Run(2);
            string players = File.ReadAllText(Juego.Mirage("Centralizado", "jugadores.json"));
            Assert.Contains("\"76561198000000009\": \"Viejo\"", players);
            Assert.Contains("\"76561198000000002\": \"Mati\"", players);
            Assert.Contains("\"76561198000000003\": \"Lucia\"", players);
            Assert.Equal("[\n  \"Mati\",\n  \"Valnorio\"\n]\n", File.ReadAllText(Juego.Mirage("Centralizado", "Vivo", "presentes.json")));
        }
        finally
        {
            mati.playerUsername = "Mati";
            lucia.isPlayerControlled = true;
        }
    }

    [Fact]
    public void LosNombresSeOcultanTambienEnUnCliente()
    {
        try
        {
            S.Network.IsHost = false;
            foreach (PlayerControllerB p in S.Round.allPlayerScripts) p.usernameCanvas.enabled = true;
            Juego.Run(0.5f);
            Assert.All(S.Round.allPlayerScripts, p => Assert.False(p.usernameCanvas.enabled));
        }
        finally
        {
            S.Network.IsHost = true;
        }
    }

    [Fact]
    public void UnImitadorHablaConLasFrasesCuradasDelAmigo()
    {
        var stream = S.Mimic.GetComponent<AudioStream.AudioStream>();
        var mimic = S.Mimic.GetComponent<MimicPlayer.MimicPlayer>();
        int before = stream.Streamed.Count;
        Juego.Run(30);
        List<string> played = stream.Streamed.Skip(before).ToList();
        Assert.InRange(played.Count, 3, 8); // a masked one waits 4-9 s after each clip
        Assert.All(played, f => Assert.StartsWith(Juego.Mirage("Centralizado", "Activas", "76561198000000003"), f));
        Assert.All(played.Zip(played.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        Assert.Equal(0UL, stream.AllowedSenderId.Value);

        try
        {
            mimic.MimickingPlayer = S.Host; // a mimic of the host says nothing
            before = stream.Streamed.Count;
            Juego.Run(12);
            Assert.Equal(before, stream.Streamed.Count);
        }
        finally
        {
            mimic.MimickingPlayer = S.Friends[1];
        }
    }

    [Fact]
    public void ElCadaverSusurraFrasesDelMuerto()
    {
        PlayerControllerB lucia = S.Friends[1];
        try
        {
            lucia.KillPlayer(Vector3.zero);
            int mark = Juego.Mark();
            Juego.Run(14.5f);
            Assert.DoesNotContain(Juego.Since(mark), l => l.Contains("el cadaver de Lucia susurra"));
            Juego.Run(21.5f);
            string[] shown = Juego.Since(mark);
            int said = System.Array.FindIndex(shown, l => l.Contains("el cadaver de Lucia susurra"));
            Assert.True(said >= 0);
            Assert.Contains(shown.Take(said), l => l.StartsWith("[audio] MirageVoces.Efecto suena MirageVoces (1.00 s, 16000 Hz) en (40.0, 0.0, 0.0)"));
        }
        finally
        {
            Juego.Revive(lucia);
        }
    }

    [Fact]
    public void ElWalkieTransmiteUnaVozFalsa()
    {
        try
        {
            Plugin.WalkieMinSeconds.Value = Plugin.WalkieMaxSeconds.Value = 2f;
            Juego.Land();
            int mark = Juego.Mark();
            Juego.Run(3);
            string[] shown = Juego.Since(mark);
            int said = System.Array.FindIndex(shown, l => l.Contains("[efecto] walkie falso con la voz de"));
            Assert.True(said >= 0);
            // the host plays it as it sends it: start sound, the voice on the walkie, stop sound
            string[] sounds = shown.Where(l => l.StartsWith("[audio] ")).Select(l => l.Split(" suena ")[1]).ToArray();
            int start = System.Array.FindIndex(sounds, l => l.StartsWith("walkie inicio"));
            Assert.StartsWith("MirageVoces (1.00 s, 16000 Hz) en (0.0, 0.0, 0.0) vol 0.80", sounds[start + 1]);
            Assert.StartsWith("walkie fin", sounds[start + 2]);

            S.Walkie.isBeingUsed = false; // nobody has a walkie on
            mark = Juego.Mark();
            Juego.Run(5);
            Assert.DoesNotContain(Juego.Since(mark), l => l.Contains("walkie"));
        }
        finally
        {
            S.Walkie.isBeingUsed = true;
            Plugin.WalkieMinSeconds.Value = 120f;
            Plugin.WalkieMaxSeconds.Value = 240f;
            Juego.Land();
        }
    }

    [Fact]
    public void UnaVozLejanaSuenaTrasUnaPuertaCerrada()
    {
        var opened = AccessTools.Field(typeof(DoorLock), "isDoorOpened");
        try
        {
            Plugin.DoorMinSeconds.Value = Plugin.DoorMaxSeconds.Value = 1f;
            Juego.Land();
            int mark = Juego.Mark();
            Juego.Run(20);
            string[] shown = Juego.Since(mark);
            string[] doors = shown.Where(l => l.Contains("tras una puerta")).ToArray();
            Assert.NotEmpty(doors);
            Assert.All(doors, l => Assert.StartsWith("[Info   :MirageVoces] [efecto] voz de Lucia tras una puerta", l));
            int said = System.Array.IndexOf(shown, doors[0]);
            string[] sounds = shown.Skip(said).Where(l => l.StartsWith("[audio] ")).Take(3).ToArray();
            Assert.Contains(" suena paso ", sounds[0]);
            Assert.Contains("en (8.0, 1.0, 0.0)", sounds[0]);

            opened.SetValue(S.Door, true);
            mark = Juego.Mark();
            Juego.Run(10);
            Assert.DoesNotContain(Juego.Since(mark), l => l.Contains("tras una puerta"));
        }
        finally
        {
            opened.SetValue(S.Door, false);
            Plugin.DoorMinSeconds.Value = 90f;
            Plugin.DoorMaxSeconds.Value = 200f;
            Juego.Land();
        }
    }

    [Fact]
    public void CadaEfectoLlegaALosClientes()
    {
        var messages = S.Network.CustomMessagingManager.Sent;
        PlayerControllerB lucia = S.Friends[1];
        string path = Path.Combine(Juego.Root, "efecto.wav");
        Juego.Wav(path, 0.7f, 22050);
        Effects.Clip clip = Effects.ReadWavFile(path);
        int mark = Juego.Mark(), sent = messages.Count;
        Assert.True(Effects.PointClip(new Vector3(5, 1, 5), lucia, clip));
        Assert.True(Effects.WalkieClip(lucia, clip));
        Assert.True(Effects.MonsterClip(S.Mimic, clip, true));
        Assert.True(Effects.LonelyClip(S.Host, lucia, clip));
        Assert.True(Effects.ShipClip(lucia, clip));
        var kinds = messages.Skip(sent).ToList();
        Assert.All(kinds, m => Assert.Equal("MirageVoces.Efecto", m.Name));
        foreach (var m in kinds) S.Network.CustomMessagingManager.Receive(m.Name, 0, m.Data); // the host doesn't play them twice
        Juego.Run(2);
        // the side of a whisper behind the head is picked by each listener
        string[] Played(int from) => Juego.Since(from).Where(l => l.Contains(" suena MirageVoces (0.70 s, 22050 Hz)"))
            .Select(l => l.Replace("(-0.8, 0.0, -1.2)", "(0.8, 0.0, -1.2)")).OrderBy(l => l).ToArray();
        string[] onHost = Played(mark);
        Assert.Equal(5, onHost.Length);
        try
        {
            S.Network.IsHost = false;
            mark = Juego.Mark();
            foreach (var m in kinds) S.Network.CustomMessagingManager.Receive(m.Name, 0, m.Data);
            Juego.Run(2);
            Assert.Equal(onHost, Played(mark));
        }
        finally
        {
            S.Network.IsHost = true;
        }
    }

    [Fact]
    public void ReadWavSaltaLosTrozosQueNoSonDeAudio()
    {
        string path = Path.Combine(Juego.Root, "con-lista.wav");
        Juego.Wav(path, 0.5f, 22050);
        byte[] wav = File.ReadAllBytes(path);
        // A LIST chunk of odd size (padded) between fmt and data, as some editors write.
        byte[] list = "LIST"u8.ToArray().Concat(System.BitConverter.GetBytes(3)).Concat(new byte[] { 1, 2, 3, 0 }).ToArray();
        File.WriteAllBytes(path, wav.Take(36).Concat(list).Concat(wav.Skip(36)).ToArray());

        Effects.Clip clip = Effects.ReadWavFile(path);
        Assert.Equal(22050, clip.Rate);
        Assert.Equal(wav.Skip(44).ToArray(), clip.Pcm);
    }

    [Fact]
    public void NameClipSoloDaLaVozDeOtroJugadorPresente()
    {
        List<PlayerControllerB> players = S.Round.allPlayerScripts.ToList();
        Juego.Run(16); // names.txt is read every 15 s
        var named = Effects.NameClip(S.Round, S.Host, players);
        Assert.Equal(S.Friends[0], named.Value.from);
        Assert.EndsWith("nombre__valnorio.wav", named.Value.wav);

        Assert.Null(Effects.NameClip(S.Round, S.Host, players.Where(p => p != S.Friends[0]).ToList())); // its owner is not here
        Assert.Null(Effects.NameClip(S.Round, S.Friends[0], players)); // nobody has recorded Mati's name
    }
}
