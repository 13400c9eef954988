// Stand-in for Lethal Company (Assembly-CSharp): the game's classes and fields the plug-in reads,
// with the few things the game does by itself (silencing the dead, spawning, the HUD) done plainly.
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId, playerSteamId;
        public string playerUsername = "Player";
        public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom;
        public Canvas usernameCanvas;
        public Camera gameplayCamera;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;
        public VoicePlayerState voicePlayerState;
        public DeadBodyInfo deadBody;
        public PlayerControllerB spectatedPlayerScript;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public CauseOfDeath causeOfDeath;

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            this.causeOfDeath = causeOfDeath;
            if (spawnBody)
            {
                deadBody = new GameObject(playerUsername + " cadaver").AddComponent<DeadBodyInfo>();
                deadBody.transform.position = transform.position;
            }
            Engine.Show($"[juego] muere {playerUsername} ({causeOfDeath})");
        }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }

public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public VoicePlayback _playbackComponent;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts;
    public bool shipHasLanded, inShipPhase = true, shipIsLeaving;
    public SelectableLevel currentLevel;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public AudioSource speakerAudioSource;
    public FootstepSurface[] footstepSurfaces;
    public int collidersAndRoomMaskAndDefault = 2305;
    private float nextVoiceEffects;

    private void Awake() => Instance = this;

    private void Update()
    {
        if (Time.time < nextVoiceEffects) return;
        nextVoiceEffects = Time.time + 2f;
        UpdatePlayerVoiceEffects();
    }

    /// A dead player is silenced for a living local player.
    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (player == null || player.voicePlayerState == null || player == localPlayerController) continue;
            player.voicePlayerState.Volume = player.isPlayerDead && !localPlayerController.isPlayerDead ? 0f : 1f;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public GameObject[] insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    private ulong nextObjectId = 1000;

    private void Awake() => Instance = this;

    public NetworkObject SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        var go = new GameObject(enemyType.enemyName);
        go.transform.position = spawnPosition;
        var enemy = (EnemyAI)go.AddComponent(enemyType.enemyPrefab.GetComponent<EnemyAI>().GetType());
        enemy.enemyType = enemyType;
        NetworkObject netObject = go.AddComponent<NetworkObject>();
        netObject.NetworkObjectId = nextObjectId++;
        NetworkManager.Singleton.SpawnManager.SpawnedObjects[netObject.NetworkObjectId] = netObject;
        SpawnedEnemies.Add(enemy);
        Engine.Show($"[juego] aparece {enemyType.enemyName} en {spawnPosition}");
        return netObject;
    }
}

public class EnemyType
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableEnemyWithRarity> OutsideEnemies = new List<SpawnableEnemyWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead, isOutside;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
}

/// The Bracken: 0 stalking, 1 caught looking, 2 angry and chasing.
public class FlowermanAI : EnemyAI
{
    public bool inKillAnimation, carryingPlayerBody;

    public void EnterAngerModeServerRpc(float angerTime)
    {
        currentBehaviourStateIndex = 2;
        Engine.Show($"[juego] el Bracken se enfada durante {angerTime:0} s");
    }
}

public class MaskedPlayerEnemy : EnemyAI { }

public class DeadBodyInfo : MonoBehaviour
{
    public bool deactivated;
    public Rigidbody[] bodyParts = new Rigidbody[0];
}

public class GrabbableObject : NetworkBehaviour { }

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
    public AudioSource thisAudio;
    public AudioClip[] startTransmissionSFX, stopTransmissionSFX;
}

public class DoorLock : NetworkBehaviour
{
    private bool isDoorOpened;
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public string lastTip, lastSignal;

    private void Awake() => Instance = this;

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        lastTip = bodyText;
        Engine.Show($"[hud] {headerText}: {bodyText}");
    }

    public void UseSignalTranslatorServerRpc(string signalMessage)
    {
        lastSignal = signalMessage;
        Engine.Show($"[hud] Signal Translator: {signalMessage}");
    }
}

public class SignalTranslator : NetworkBehaviour { }

public class FootstepSurface
{
    public AudioClip[] clips;
}

public class OccludeAudio : MonoBehaviour { }
