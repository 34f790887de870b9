using System;
using System.IO;
using System.Linq;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

// The engine stand-in, Harmony and the plug-in hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvoLia.Tests;

/// <summary>
/// The example's host with the console captured: each test loads the plug-in through it, types
/// commands and reads what they printed; Dispose unloads the plug-in and clears the world.
/// </summary>
sealed class Game : IDisposable
{
    static readonly string ConfigFile = Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _output = new();
    public readonly Host Host;

    public Game(params string[] settings)
    {
        Directory.CreateDirectory(Paths.ConfigPath);
        File.WriteAllLines(ConfigFile, ["[Money Rush]", .. settings]);
        Console.SetOut(_output);
        Host = new Host();
    }

    public string Output => _output.ToString();

    /// <summary>Runs the commands and returns what they printed.</summary>
    public string Run(params string[] commands)
    {
        var start = _output.GetStringBuilder().Length;
        foreach (var command in commands) Host.Execute(command);
        return _output.ToString()[start..];
    }

    public string Screen => Run("screen");

    /// <summary>The menu's open state outlives a plug-in, so it is opened only where it is closed.</summary>
    public string Menu(params string[] commands)
    {
        if (!Screen.Contains("Fiesta (F8)")) Run("key F8");
        return Run(commands);
    }

    public static GameObject Find(string name) => Engine.AllObjects.FirstOrDefault(item => item.name == name);

    public void Dispose()
    {
        Host.Dispose();
        Console.SetOut(_console);
        File.Delete(ConfigFile);
    }
}
