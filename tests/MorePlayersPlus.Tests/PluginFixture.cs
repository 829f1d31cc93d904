// Loads the plug-in once, as the start does: out-of-range settings in the .cfg, the stand-in
// Chainloader, a hosted lobby and a hole on the stand-in game.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MorePlayersPlus.Tests;

/// <summary>
/// xUnit creates this once for the "plugin" collection, so every test class in it shares one loaded
/// plug-in, one scene and one log file.
/// </summary>
public sealed class PluginFixture
{
    internal const float FRAME = 1f / 60f;

    public PluginFixture()
    {
        // A fresh temp directory is made current so the relative config and log paths resolve
        // there and no earlier run's files are read.
        string dir = Path.Combine(Path.GetTempPath(), "mpp-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
        Directory.SetCurrentDirectory(dir);
        // Both values are out of range, and the tests expect MaxPlayers clamped to 64 and
        // RowsPerPage raised to 4.
        File.WriteAllText(ConfigPath, "[General]\nMaxPlayers = 500\n\n[Lists]\nRowsPerPage = 2\n");
        Chainloader.LoadPlugin(typeof(Plugin));
        Scenes.HostLobby();
        Scenes.LoadHole();
        Mouse.current = new Mouse();
        Keyboard.current = new Keyboard();
        PlayerLoop.Step(FRAME);
    }

    internal static string ConfigPath => Path.Combine("BepInEx", "config", "com.mivatix.moreplayersplus.cfg");

    internal static string Log => File.ReadAllText(Path.Combine("BepInEx", "LogOutput.log"));

    /// <summary>
    /// Takes the first object found, and the indexing throws if none exists.
    /// </summary>
    internal static T Find<T>() where T : UnityEngine.Object =>
        UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)[0];
}

/// <summary>
/// This name ties the classes marked [Collection("plugin")] to the shared fixture, and the assembly
/// attribute stops them running in parallel against the same static settings.
/// </summary>
[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>
{
}
