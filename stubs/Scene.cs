// The game's part of a run, for the example and the tests: one scene (the host and two friends with
// their voice objects, the ship landed, a closed door, AI nodes, a walkie, a masked mimic) and the
// plug-in loaded the way BepInEx loads it, after Mirage.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class Scene
{
    public StartOfRound Round;
    public RoundManager Rounds;
    public NetworkManager Network;
    public HUDManager Hud;
    public PlayerControllerB Host;
    public PlayerControllerB[] Friends;
    public DoorLock Door;
    public WalkieTalkie Walkie;
    public MaskedPlayerEnemy Mimic;
    public EnemyType Bracken;

    public static Scene Start(string gameRoot, Type pluginType)
    {
        Paths.GameRootPath = gameRoot;
        Assembly.Load("Mirage");
        new GameObject("BepInEx_Manager").AddComponent(pluginType);
        var scene = new Scene();
        scene.Build();
        return scene;
    }

    private void Build()
    {
        Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        Network.IsListening = Network.IsHost = true;
        NetworkManager.Singleton = Network;
        Hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();
        Rounds.insideAINodes = new[] { Node(20, 0), Node(0, 25), Node(-30, 0), Node(10, 5) };
        Rounds.outsideAINodes = new[] { Node(100, 0), Node(120, 0) };

        Host = Player(0, 76561198000000001, "Valnorio", new Vector3(0, 0, 0));
        Friends = new[]
        {
            Player(1, 76561198000000002, "Mati", new Vector3(3, 0, 0)),
            Player(2, 76561198000000003, "Lucia", new Vector3(40, 0, 0)),
        };
        foreach (PlayerControllerB friend in Friends)
        {
            var voice = new GameObject(friend.playerUsername + " voz");
            friend.currentVoiceChatIngameSettings = voice.AddComponent<PlayerVoiceIngameSettings>();
            friend.currentVoiceChatIngameSettings._playbackComponent = voice.AddComponent<VoicePlayback>();
            friend.voicePlayerState = new VoicePlayerState();
            voice.AddComponent<SamplePlaybackComponent>().PlayerState = friend.voicePlayerState;
        }

        var prefab = new GameObject("Flowerman prefab");
        prefab.AddComponent<FlowermanAI>();
        prefab.SetActive(false);
        Bracken = new EnemyType { enemyName = "Flowerman", enemyPrefab = prefab };
        var level = new SelectableLevel { PlanetName = "41 Experimentation" };
        level.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Bracken, rarity = 10 });

        Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Round.localPlayerController = Host;
        Round.allPlayerScripts = new[] { Host }.Concat(Friends).ToArray();
        Round.currentLevel = level;
        Round.levels = new[] { level };
        Round.shipHasLanded = true;
        Round.inShipPhase = false;
        Round.speakerAudioSource = new GameObject("Altavoz de la nave").AddComponent<AudioSource>();
        Round.speakerAudioSource.transform.position = new Vector3(200, 0, 0);
        Round.footstepSurfaces = new[] { new FootstepSurface { clips = new[] { AudioClip.Create("paso", 4800, 1, 48000, false) } } };

        Door = new GameObject("Puerta").AddComponent<DoorLock>();
        Door.transform.position = new Vector3(8, 0, 0);

        Walkie = new GameObject("Walkie").AddComponent<WalkieTalkie>();
        Walkie.thisAudio = Walkie.gameObject.AddComponent<AudioSource>();
        Walkie.startTransmissionSFX = new[] { AudioClip.Create("walkie inicio", 4800, 1, 48000, false) };
        Walkie.stopTransmissionSFX = new[] { AudioClip.Create("walkie fin", 4800, 1, 48000, false) };
        Walkie.isBeingUsed = true;
        Host.ItemSlots[0] = Walkie;

        Mimic = new GameObject("Masked").AddComponent<MaskedPlayerEnemy>();
        Mimic.transform.position = new Vector3(12, 0, 0);
        Mimic.enemyType = new EnemyType { enemyName = "Masked" };
        Mimic.gameObject.AddComponent<NetworkObject>().NetworkObjectId = 50;
        Network.SpawnManager.SpawnedObjects[50] = Mimic.NetworkObject;
        Component mimicPlayer = Mimic.gameObject.AddComponent(Type.GetType("Mirage.Unity.MimicPlayer+MimicPlayer, Mirage"));
        mimicPlayer.GetType().GetProperty("MimickingPlayer").SetValue(mimicPlayer, Friends[1]);
        Mimic.gameObject.AddComponent(Type.GetType("Mirage.Unity.AudioStream+AudioStream, Mirage"));
        Rounds.SpawnedEnemies.Add(Mimic);
    }

    private static PlayerControllerB Player(ulong id, ulong steamId, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = p.actualClientId = id;
        p.playerSteamId = steamId;
        p.playerUsername = name;
        p.isPlayerControlled = p.isInsideFactory = true;
        p.usernameCanvas = go.AddComponent<Canvas>();
        p.gameplayCamera = go.AddComponent<Camera>();
        return p;
    }

    private static GameObject Node(float x, float z)
    {
        var node = new GameObject("AINode");
        node.transform.position = new Vector3(x, 0, z);
        return node;
    }

    /// A friend's voice arriving through voice chat.
    public static void Speak(PlayerControllerB friend, float[] samples) =>
        friend.currentVoiceChatIngameSettings.GetComponent<SamplePlaybackComponent>().Push(samples);

    /// The first channel of a 16-bit PCM WAV, at AudioSettings.outputSampleRate.
    public static float[] ReadWav(string path)
    {
        byte[] bytes = File.ReadAllBytes(path);
        int pos = 12, channels = 1, rate = AudioSettings.outputSampleRate;
        while (pos + 8 <= bytes.Length)
        {
            string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
            int size = BitConverter.ToInt32(bytes, pos + 4);
            pos += 8;
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(bytes, pos + 2);
                rate = BitConverter.ToInt32(bytes, pos + 4);
            }
            else if (id == "data")
            {
                int frames = Math.Min(size, bytes.Length - pos) / 2 / channels;
                int count = (int)((long)frames * AudioSettings.outputSampleRate / rate);
                return Enumerable.Range(0, count)
                    .Select(i => BitConverter.ToInt16(bytes, pos + (int)((long)i * rate / AudioSettings.outputSampleRate) * 2 * channels) / 32768f).ToArray();
            }
            pos += size + (size & 1);
        }
        return new float[0];
    }
}
