// Plays the host's part: a small world built from the game stand-in, the plug-in loaded as the
// loader loads it, and the engine stand-in's frames a second apart. It prints what a player would
// see: the plug-in's log lines and the labels it puts on the screen.
using System;
using System.Linq;
using GarsaVik.CorpseRunHelper;
using UnityEngine;

var player = new GameObject("Player").AddComponent<Player>();
new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 2f, 0f);
new GameObject("_ZNetScene").AddComponent<ZNetScene>();
var minimap = new GameObject("Minimap").AddComponent<Minimap>();
void Pin(Minimap.PinType type, float x, float z) => minimap.m_pins.Add(new Minimap.PinData { m_type = type, m_pos = new Vector3(x, 0f, z) });
Pin(Minimap.PinType.Death, 5f, 20f);      // our tomb lies beside it
Pin(Minimap.PinType.Death, 0f, -40f);     // behind the camera
Pin(Minimap.PinType.Death, -30f, 150f);   // another player's tomb lies beside it
Pin(Minimap.PinType.Death, 400f, 1500f);
Pin(Minimap.PinType.Bed, 2f, 5f);
TombStone Tomb(float x, float z, GameObject owner)
{
    var tomb = new GameObject("TombStone").AddComponent<TombStone>();
    tomb.transform.position = new Vector3(x, 0f, z);
    tomb.m_owner = owner;
    return tomb;
}
var ours = Tomb(6f, 22f, player.gameObject);
Tomb(-28f, 151f, new GameObject("Another player"));

new GameObject("BepInEx_Manager").AddComponent<Plugin>();
void Frames(int n)
{
    for (int i = 0; i < n; i++) Engine.Step(1f);
    foreach (var text in GUI.Labels.Select(l => l.text).Distinct()) Console.WriteLine("  on screen: " + text);
}
Frames(2);
Console.WriteLine("-- the player loots the tomb at 6, 22 --");
UnityEngine.Object.Destroy(ours.gameObject);
Frames(2);
