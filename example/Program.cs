// The start: does BepInEx's and PEAK's part on the stand-ins in stubs/. It loads FogPetrify, hosts a room that a
// second player enters, and runs the game's fog for a number of frames (the first argument, else 300) at 60 a
// second with the local character standing in it.
using System;
using System.Reflection;
using FogPetrify;
using Photon.Pun;
using UnityEngine;

// BepInEx creates the plug-in, and Unity calls its private Awake; the settings come from
// BepInEx/config/com.github.LandaNia.FogPetrify.cfg under the working folder.
var plugin = new Plugin();
typeof(Plugin).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(plugin, null);

PhotonNetwork.JoinRoom(1, 1);
PhotonNetwork.PlayerEnters(2);

var handler = new OrbFogHandler();
handler.Start();
var character = new CharacterAfflictions();
var sphere = new FogSphere { localCharacterInFog = character };

int frames = args.Length > 0 ? int.Parse(args[0]) : 300;
Time.deltaTime = 1f / 60f;
for (int i = 0; i < frames; i++)
{
    handler.Update();
    sphere.SetSharderVars();
}

Console.WriteLine($"After {frames} frames in the fog, the character's statuses:");
foreach (CharacterAfflictions.STATUSTYPE status in Enum.GetValues<CharacterAfflictions.STATUSTYPE>())
    Console.WriteLine($"  {(int)status} {status}: {character.GetCurrentStatus(status)}");
Console.WriteLine($"OrbFogHandler: speed {handler.speed}, maxWaitTime {handler.maxWaitTime}");

var shown = new MaterialPropertyBlock();
sphere.rend.GetPropertyBlock(shown);
Console.WriteLine($"Renderer: _DistanceVisibilityOffset {shown.GetFloat("_DistanceVisibilityOffset")}, _FogtintColor {shown.GetVector("_FogtintColor")}");

foreach (var (code, content, options) in PhotonNetwork.Sent)
{
    string receivers = options.TargetActors == null ? options.Receivers.ToString() : "actor " + string.Join(", ", options.TargetActors);
    Console.WriteLine($"Sent event {code} to {receivers}: {string.Join(", ", (object[])content)}");
}
