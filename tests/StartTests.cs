/*
 * Tests plugin start-up and shutdown. On a client, start-up writes the config, applies the Harmony
 * patches, adds the console command and hooks a step into Unity's player loop; destroying the
 * plugin removes all of these. On a server only the settings are bound. The tests also cover a
 * player loop that lacks the needed step, and the console command's two kinds of answer.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.LowLevel;
using Xunit;

namespace Rodnarok.Tests;

public class StartTests
{
    /// <summary>
    /// Counts only the patched methods whose patch owners include the plugin's Guid, so patches
    /// from other owners are left out.
    /// </summary>
    private static int Patched() =>
        Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(About.Guid));

    [Fact]
    public void ClientStartBindsPatchesRegistersAndHooksThenStopTakesThemAway()
    {
        using var world = new World();
        Assert.True(File.Exists(world.ConfigPath));
        Assert.Contains("[Fishing]", File.ReadAllText(world.ConfigPath));
        Assert.True(Patched() > 0);
        Assert.True(Terminal.commands.ContainsKey("rodnarok"));
        Assert.Equal(2, AfterAnimation.PlacesForTest());

        // Object.Destroy takes effect at the end of the frame, so a frame is played before
        // checking.
        Object.Destroy(world.Plugin);
        Host.PlayFrame();
        Assert.Equal(0, Patched());
        Assert.Equal(0, AfterAnimation.PlacesForTest());
    }

    [Fact]
    public void ALoopWithoutTheAnimationStepFallsBackToLateUpdate()
    {
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        var without = PlayerLoop.GetDefaultPlayerLoop();
        // Keeping only the first two top-level subsystems leaves no place after animation. The
        // warning is caught by redirecting Console output, and both the output and the loop are
        // restored in finally.
        without.subSystemList = without.subSystemList.Take(2).ToArray();
        PlayerLoop.SetPlayerLoop(without);
        var console = System.Console.Out;
        var told = new StringWriter();
        System.Console.SetOut(told);
        try
        {
            using var world = new World();
            Assert.Equal(0, AfterAnimation.PlacesForTest());
            Assert.True(Patched() > 0);
            Assert.Contains("[Warning:Rodnarök] Unity's loop has no place after its animation", told.ToString());
        }
        finally
        {
            System.Console.SetOut(console);
            PlayerLoop.SetPlayerLoop(loop);
        }
    }

    [Fact]
    public void ServerStartBindsSettingsAndPatchesNothing()
    {
        // The command is removed first, so its absence afterwards proves the server start did not
        // add it.
        Terminal.commands.Remove("rodnarok");
        using var world = new World(graphics: false);
        Assert.True(File.Exists(world.ConfigPath));
        Assert.Equal(0, Patched());
        Assert.False(Terminal.commands.ContainsKey("rodnarok"));
        Assert.Equal(0, AfterAnimation.PlacesForTest());
    }

    private sealed class Runner : SelfTestHost.IRunner
    {
        public int Ticks;
        public void Tick() => Ticks++;
        /// <summary>
        /// Empty input gives null, and then the command falls back to its help text.
        /// </summary>
        public string Answer(string typed) => typed == "" ? null : "ran " + typed;
    }

    [Fact]
    public void ConsoleCommandGivesTheHelpTextOrTheRunnersAnswer()
    {
        using var world = new World();
        var console = new GameObject("Console").AddComponent<Terminal>();
        console.TryRunCommand("rodnarok");
        Assert.Contains("fennovex.Rodnarok.cfg", console.m_chatBuffer.Single());

        var runner = new Runner();
        SelfTestHost.Register(runner);
        try
        {
            // The runner receives the argument trimmed to "bites". A bare command still gives the
            // help text while a runner is registered.
            console.TryRunCommand("rodnarok  bites ");
            console.TryRunCommand("rodnarok");
            world.Play(0.1f);
            Assert.Equal("ran bites", console.m_chatBuffer[1]);
            Assert.Contains("fennovex.Rodnarok.cfg", console.m_chatBuffer[2]);
            Assert.True(runner.Ticks > 0);
        }
        finally
        {
            // Register(null) clears the registered runner so that later tests get only the help
            // text.
            SelfTestHost.Register(null);
        }
    }
}
