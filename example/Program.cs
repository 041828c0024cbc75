// The host's part, as the game and BepInEx play it: a world, the plugin loaded on a game object
// so that its Awake runs, frames played, and the console command typed.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Rodnarok;
using UnityEngine;
using UnityEngine.LowLevel;

Paths.GameRootPath = AppContext.BaseDirectory;

var world = new GameObject("World");
world.AddComponent<ZNet>();
world.AddComponent<ZNetScene>();
world.AddComponent<ZoneSystem>();
world.AddComponent<EnvMan>();

var loader = new GameObject("BepInEx_Manager");
loader.AddComponent<Plugin>();
Console.WriteLine($"Patched methods: {Patched()}");
Console.WriteLine($"Steps hooked into the player loop: {Hooked(PlayerLoop.GetCurrentPlayerLoop())}");

Host.Play(1f);

var console = new GameObject("Console").AddComponent<Terminal>();
console.TryRunCommand("rodnarok");
foreach (var line in console.m_chatBuffer)
{
    Console.WriteLine($"> rodnarok\n{line}");
}

UnityEngine.Object.Destroy(loader);
Host.PlayFrame();
Console.WriteLine($"After unloading: {Patched()} patched, {Hooked(PlayerLoop.GetCurrentPlayerLoop())} hooked");

static int Patched() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Count > 0);

static int Hooked(PlayerLoopSystem system) =>
    (system.subSystemList ?? []).Sum(s => (s.updateDelegate != null ? 1 : 0) + Hooked(s));
