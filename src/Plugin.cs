/*
 * Entry point of the BepInEx plugin. Awake runs once when BepInEx loads it and does everything in
 * order: it sets the shared logger, builds the Mirage folder paths under the game root, and binds
 * every setting into a static ConfigEntry field that other classes read. Then it initialises
 * VoiceCapture, applies its Harmony patches, and creates a hidden GameObject carrying the Runner
 * component. All static fields stay null until Awake has run, so any code that reads them must run
 * after plugin load.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MirageVoces;

/// <summary>
/// BepInEx identifies the plugin by the Guid constant and names its config file after it. The soft
/// dependency lets the plugin load without qwbarch.Mirage but, when that mod is present, loads this
/// one after it.
/// </summary>
[BepInPlugin(Guid, Name, Version)]
[BepInDependency("qwbarch.Mirage", BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "valnorio.miragevoces";
    public const string Name = "MirageVoces";
    public const string Version = "0.6.2";

    /// <summary>
    /// Assigned from BaseUnityPlugin.Logger in Awake; any logging before Awake would hit null.
    /// </summary>
    internal static ManualLogSource Log;
    /// <summary>
    /// Awake only combines these path strings and does not create the folders. For example,
    /// IncomingDir resolves to &lt;game root&gt;/Mirage/Centralizado/Entrantes.
    /// </summary>
    internal static string MirageDir, IncomingDir, ActiveDir;

    /// <summary>
    /// Other classes read settings through these static fields' Value property. The section and key
    /// strings passed to Bind, not the field names, identify each entry in the config file.
    /// </summary>
    internal static ConfigEntry<bool> RecordFriends, RecordDeadPlayers;
    internal static ConfigEntry<float> VoiceThreshold, MinClipSeconds, MaxClipSeconds;
    internal static ConfigEntry<bool> CentralPlayback;
    /// <summary>
    /// These four delays are integer milliseconds, while the effect waits further down are float
    /// seconds.
    /// </summary>
    internal static ConfigEntry<int> MinDelayMasked, MaxDelayMasked, MinDelayOther, MaxDelayOther;

    internal static ConfigEntry<bool> BodiesEnabled, WalkieEnabled, DoorsEnabled;
    internal static ConfigEntry<float> BodyMinSeconds, BodyMaxSeconds, BodyVolume;
    internal static ConfigEntry<float> WalkieMinSeconds, WalkieMaxSeconds, WalkieVolume;
    internal static ConfigEntry<float> DoorMinSeconds, DoorMaxSeconds, DoorVolume;

    internal static ConfigEntry<bool> BrackenEnabled;
    internal static ConfigEntry<float> BrackenVolume, BrackenStalkMin, BrackenStalkMax;

    internal static ConfigEntry<bool> BrackenAggressive;
    /// <summary>
    /// The number of times the Bracken can be caught being watched before it turns aggressive; the
    /// default is 3.
    /// </summary>
    internal static ConfigEntry<int> BrackenCatchesToAnger;
    internal static ConfigEntry<float> BrackenPatience, BrackenAngerSeconds;

    internal static ConfigEntry<bool> HideNames;
    internal static ConfigEntry<bool> LastWordsEnabled;
    internal static ConfigEntry<bool> LonelyEnabled;
    internal static ConfigEntry<float> LonelySeconds, LonelyDistance;
    internal static ConfigEntry<float> LonelyMinSeconds, LonelyMaxSeconds, LonelyVolume;
    internal static ConfigEntry<bool> ShipSpeakerEnabled;
    internal static ConfigEntry<float> ShipMinSeconds, ShipMaxSeconds, ShipChance, ShipVolume;
    internal static ConfigEntry<int> ShipMaxPerMoon;

    internal static ConfigEntry<bool> LiveEnabled, AnswersEnabled;
    internal static ConfigEntry<string> LivePython, LiveScript, Nicknames, ForbiddenWords, SummonPhrase;
    internal static ConfigEntry<bool> TestPhraseEnabled, ForbiddenEnabled, SummonHostOnly;
    internal static ConfigEntry<float> ForbiddenCooldown;
    internal static ConfigEntry<int> ForbiddenMaxPerMoon;
    internal static ConfigEntry<bool> SignalEnabled;
    internal static ConfigEntry<float> SignalMinSeconds, SignalMaxSeconds;

    /// <summary>
    /// The order matters: settings are bound before VoiceCapture.Init and before the patches and
    /// the Runner exist, so that later code finds the fields filled in.
    /// </summary>
    private void Awake()
    {
        Log = Logger;
        // Paths.GameRootPath is the game's install folder, so the Mirage tree lives next to the
        // game executable rather than in the BepInEx folder.
        MirageDir = Path.Combine(Paths.GameRootPath, "Mirage");
        IncomingDir = Path.Combine(MirageDir, "Centralizado", "Entrantes");
        ActiveDir = Path.Combine(MirageDir, "Centralizado", "Activas");

        // Config.Bind takes a section, key, default and description. If the key already exists in
        // the config file, the saved value wins over the default, so renaming a Spanish key
        // silently resets that setting.
        RecordFriends = Config.Bind("Grabacion", "Grabar voces de amigos", true,
            "Si eres el anfitrion, guarda las frases de cada amigo que llegan por el chat de voz.");
        RecordDeadPlayers = Config.Bind("Grabacion", "Grabar a jugadores muertos", true,
            "Tambien graba a los amigos mientras estan muertos (espectando).");
        VoiceThreshold = Config.Bind("Grabacion", "Umbral de voz", 0.008f,
            "Volumen minimo (RMS) para considerar que alguien habla. Subelo si se cuela ruido.");
        MinClipSeconds = Config.Bind("Grabacion", "Duracion minima (s)", 0.3f,
            "Frases mas cortas se ignoran (un \"¡Ah!\" dura menos de medio segundo).");
        MaxClipSeconds = Config.Bind("Grabacion", "Duracion maxima (s)", 12f,
            "Las frases se cortan a esta duracion.");

        CentralPlayback = Config.Bind("Reproduccion", "Reproducir frases curadas", true,
            "Si eres el anfitrion y tienes frases curadas de un amigo, los monstruos que lo imiten usan esas.");
        // Empty descriptions still create the entry; only the key text tells users what it is.
        MinDelayMasked = Config.Bind("Reproduccion", "Espera minima enmascarados (ms)", 4000, "");
        MaxDelayMasked = Config.Bind("Reproduccion", "Espera maxima enmascarados (ms)", 9000, "");
        MinDelayOther = Config.Bind("Reproduccion", "Espera minima otros monstruos (ms)", 20000, "");
        MaxDelayOther = Config.Bind("Reproduccion", "Espera maxima otros monstruos (ms)", 45000, "");

        BodiesEnabled = Config.Bind("Efectos - Cadaveres", "Activado", true,
            "Los cadaveres susurran frases del jugador muerto.");
        BodyMinSeconds = Config.Bind("Efectos - Cadaveres", "Espera minima (s)", 35f, "");
        BodyMaxSeconds = Config.Bind("Efectos - Cadaveres", "Espera maxima (s)", 80f, "");
        // The "0 a 1" range is only description text; no AcceptableValueRange is passed to Bind,
        // so the file can hold any float.
        BodyVolume = Config.Bind("Efectos - Cadaveres", "Volumen", 0.45f, "0 a 1");

        WalkieEnabled = Config.Bind("Efectos - Walkie", "Activado", true,
            "Transmisiones falsas por los walkies encendidos (mejor si quien habla esta muerto).");
        WalkieMinSeconds = Config.Bind("Efectos - Walkie", "Espera minima (s)", 120f, "");
        WalkieMaxSeconds = Config.Bind("Efectos - Walkie", "Espera maxima (s)", 240f, "");
        WalkieVolume = Config.Bind("Efectos - Walkie", "Volumen", 0.8f, "0 a 1");

        DoorsEnabled = Config.Bind("Efectos - Puertas", "Activado", true,
            "Pasos y la voz de un compañero que esta lejos, al otro lado de una puerta cercana.");
        DoorMinSeconds = Config.Bind("Efectos - Puertas", "Espera minima (s)", 90f, "");
        DoorMaxSeconds = Config.Bind("Efectos - Puertas", "Espera maxima (s)", 200f, "");
        DoorVolume = Config.Bind("Efectos - Puertas", "Volumen", 0.9f, "0 a 1");

        // The description points users at per-moment subfolders under Mirage/Importar/Bracken for
        // the host's phrases.
        BrackenEnabled = Config.Bind("Bracken con tu voz", "Activado", true,
            "El Bracken habla con la voz del anfitrion segun lo que hace (acecho, pillado, persecucion, muerte, arrastre). Frases en Mirage/Importar/Bracken/<momento>/.");
        BrackenVolume = Config.Bind("Bracken con tu voz", "Volumen", 1f, "0 a 1");
        BrackenStalkMin = Config.Bind("Bracken con tu voz", "Susurro de acecho espera minima (s)", 10f, "");
        BrackenStalkMax = Config.Bind("Bracken con tu voz", "Susurro de acecho espera maxima (s)", 20f, "");

        BrackenAggressive = Config.Bind("Bracken agresivo", "Activado", true,
            "En el juego base, si miras al Bracken a menudo nunca ataca. Con esto se cansa y va a por ti.");
        BrackenCatchesToAnger = Config.Bind("Bracken agresivo", "Veces pillado para enfadarse", 3,
            "Cuantas veces se le puede pillar mirandolo antes de que se enfade y persiga.");
        // A time limit in seconds: once the Bracken has stalked someone this long without a kill,
        // it gets angry even if the catch count was never reached.
        BrackenPatience = Config.Bind("Bracken agresivo", "Paciencia maxima (s)", 120f,
            "Si lleva este tiempo acechando a alguien sin matar, se enfada igualmente.");
        BrackenAngerSeconds = Config.Bind("Bracken agresivo", "Duracion del enfado (s)", 20f,
            "Cuanto dura la persecucion (si te pilla, te mata).");

        HideNames = Config.Bind("Noche", "Ocultar nombres", true,
            "Quita los nombres de encima de los jugadores, para no distinguir a un enmascarado de un compañero.");
        LastWordsEnabled = Config.Bind("Noche", "Ultimas palabras", true,
            "Un rato despues de morir alguien, un monstruo cercano (o su cadaver) repite lo ultimo que dijo.");
        LonelyEnabled = Config.Bind("Noche", "Susurros al estar solo", true,
            "Quien se queda solo oye muy de vez en cuando una voz de otro jugador (su nombre o algo que llame la atencion). Lo oye el y quien le espectee.");
        LonelySeconds = Config.Bind("Noche", "Segundos solo antes de las voces", 45f, "");
        LonelyDistance = Config.Bind("Noche", "Distancia para estar solo (m)", 20f,
            "Si nadie vivo esta mas cerca que esto, cuenta como solo.");
        LonelyMinSeconds = Config.Bind("Noche", "Voz al estar solo espera minima (s)", 150f, "");
        LonelyMaxSeconds = Config.Bind("Noche", "Voz al estar solo espera maxima (s)", 300f, "");
        LonelyVolume = Config.Bind("Noche", "Volumen de los susurros", 0.6f, "0 a 1");
        ShipSpeakerEnabled = Config.Bind("Noche", "Muertos por el altavoz", true,
            "En tierra, como mucho una vez por luna, el altavoz de la nave suelta la voz de alguien que ha muerto.");
        ShipMinSeconds = Config.Bind("Noche", "Altavoz segundos tras la muerte (min)", 60f, "");
        ShipMaxSeconds = Config.Bind("Noche", "Altavoz segundos tras la muerte (max)", 180f, "");
        ShipMaxPerMoon = Config.Bind("Noche", "Altavoz maximo por luna", 1, "");
        // A probability from 0 to 1; the default 0.5 gives even odds on a moon where someone died.
        ShipChance = Config.Bind("Noche", "Altavoz probabilidad", 0.5f,
            "Probabilidad (0 a 1) de que suene en una luna en la que ha muerto alguien.");
        ShipVolume = Config.Bind("Noche", "Volumen del altavoz", 0.9f, "0 a 1");

        LiveEnabled = Config.Bind("Whisper en vivo", "Activado", true,
            "Arranca Mirage Voces en vivo al hacer de anfitrion: cura las frases durante la partida y reacciona a lo que se dice.");
        LivePython = Config.Bind("Whisper en vivo", "Python", "python", "Comando o ruta de python.exe.");
        // The default is an empty path, which the description ties to the live feature being off
        // even when LiveEnabled is true.
        LiveScript = Config.Bind("Whisper en vivo", "Script", "",
            "Ruta completa de mirage_vivo.py (carpeta de Mirage Voces). Vacio = desactivado.");
        AnswersEnabled = Config.Bind("Whisper en vivo", "Respuestas", true,
            "Si alguien pregunta por un compañero que no puede contestar, responde un monstruo, una puerta o el walkie con su voz.");
        // Mappings use the form SteamName=Nick1,Nick2, with entries separated by semicolons.
        Nicknames = Config.Bind("Whisper en vivo", "Apodos", "",
            "Mejor usa apodos.txt (carpeta de Mirage Voces). Aqui tambien vale: NombreSteam=Apodo1,Apodo2; Otro=Apodo");
        TestPhraseEnabled = Config.Bind("Whisper en vivo", "Frase de prueba", true,
            "Si el anfitrion dice \"activar prueba de voces\" en una luna, suena una frase suya (monstruo, puerta, walkie o delante) para comprobar que todo funciona.");
        ForbiddenEnabled = Config.Bind("Whisper en vivo", "Palabras prohibidas", true,
            "Decir una palabra prohibida dentro del edificio hace aparecer ese monstruo cerca.");
        // Each comma-separated item maps a spoken word to an internal monster name. The default
        // maps "bracken" to Flowerman and "jester" to Jester.
        ForbiddenWords = Config.Bind("Whisper en vivo", "Lista de palabras prohibidas", "bracken=Flowerman, jester=Jester",
            "palabra=NombreInternoDelMonstruo, separadas por comas (Flowerman=Bracken, Jester, Spring=Coilhead, Crawler=Thumper...).");
        // Only this phrase followed by a monster name summons it; the description states that
        // saying the name alone does nothing.
        SummonPhrase = Config.Bind("Whisper en vivo", "Frase para invocar", "que venga el",
            "Lo que hay que decir antes del nombre del monstruo para invocarlo (\"que venga el bracken\"). Nombrarlo sin mas no hace nada.");
        SummonHostOnly = Config.Bind("Whisper en vivo", "Solo invoca el anfitrion", true,
            "Si es true, solo el anfitrion puede invocar monstruos con la frase.");
        ForbiddenCooldown = Config.Bind("Whisper en vivo", "Espera entre palabras prohibidas (s)", 300f, "");
        ForbiddenMaxPerMoon = Config.Bind("Whisper en vivo", "Maximo de palabras prohibidas por luna", 1, "");
        SignalEnabled = Config.Bind("Whisper en vivo", "Signal Translator", true,
            "Si teneis el Signal Translator, de vez en cuando muestra algo que alguien dijo de verdad.");
        SignalMinSeconds = Config.Bind("Whisper en vivo", "Signal Translator espera minima (s)", 240f, "");
        SignalMaxSeconds = Config.Bind("Whisper en vivo", "Signal Translator espera maxima (s)", 480f, "");

        // VoiceCapture.Init is called before any Harmony patch is applied, so its setup is done
        // before patched game code can call into it.
        VoiceCapture.Init();

        var harmony = new Harmony(Guid);
        // PatchAll with a type applies only the Harmony patch attributes declared on VoiceCapture.
        // Patches elsewhere need their own call, as on the next line.
        harmony.PatchAll(typeof(VoiceCapture));
        // Volume patches go through a separate method on the same Harmony instance, so both sets
        // of patches share the Guid id.
        VoiceCapture.PatchVolume(harmony);

        var runner = new GameObject(Name);
        // HideAndDontSave keeps the object out of the hierarchy view and out of scene saving.
        runner.hideFlags = HideFlags.HideAndDontSave;
        // Without DontDestroyOnLoad the object, and the Runner on it, would be destroyed on the
        // first scene change.
        DontDestroyOnLoad(runner);
        // The Runner is attached last, after the object is already persistent, so its Unity
        // callbacks run on an object that survives scene loads.
        runner.AddComponent<Runner>();

        // Logs the version and the resolved Mirage folder, which shows where the plugin expects
        // its files.
        Log.LogInfo($"{Name} {Version} cargado. Carpeta: {MirageDir}");
    }
}
