// The start: what BepInEx and the game do to run MirageVoces, and no more.
// dotnet run --project example -- <game folder> [seconds]
using System.Globalization;
using System.IO;
using System.Threading;
using GameNetcodeStuff;
using UnityEngine;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : "partida");
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 60f;

Scene scene = Scene.Start(root, typeof(MirageVoces.Plugin));
foreach (PlayerControllerB friend in scene.Friends)
{
    string voice = Path.Combine(root, "voces", friend.playerSteamId + ".wav");
    if (File.Exists(voice)) Scene.Speak(friend, Scene.ReadWav(voice));
}

// Ten times real speed: 50 ms of game for every 5 ms of real time.
for (float t = 0; t < seconds; t += 0.05f)
{
    Engine.Frame(0.05f);
    Thread.Sleep(5);
}
Engine.Quit();
Thread.Sleep(500); // the last phrases are written off the audio thread
