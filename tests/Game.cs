using System;
using System.IO;
using System.Linq;
using SpiritValeCooldownManager;
using UnityEngine;
using Xunit;

// The plugin's classes are static and Harmony patches once: one host for the run, one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The plugin loaded once, as the stand-in host loads it (with the menu), in a new folder.</summary>
internal static class Game
{
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cdm-tests-" + Guid.NewGuid().ToString("N"));
    public static string CfgPath => Path.Combine(Folder, "BepInEx", "config", Plugin.GUID + ".cfg");

    private static readonly StringWriter Output = new StringWriter();
    private static readonly Host Host = Start();

    private static Host Start()
    {
        // Old flat keys and one seed set by hand, as a user's file from an older version holds them.
        Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
        File.WriteAllText(CfgPath,
            "[9.LegacyDefaults]\nOverlayOpacity = 70\n\n" +
            "[2.Overlay]\nIconSize = 64\n\n[3.UI]\nWindowPosX = -300\n");
        return new Host(Folder, true, Output);
    }

    /// <summary>Runs the host's commands and returns what they printed.</summary>
    public static string Run(params string[] lines)
    {
        Output.GetStringBuilder().Clear();
        foreach (var line in lines)
        {
            Host.Run(line);
        }
        return Output.ToString();
    }

    /// <summary>A character of the test's own, signed in after any other has left.</summary>
    public static void SignIn(string id, string name = "Tester") => Run("signout", $"signin {id} {name}");

    public static string Show() => Run("show");

    public static string ProfileText(string id) =>
        File.ReadAllText(Path.Combine(CharacterSession.ProfilesDirectory, id + ".json"));

    public static GameObject Object(string name) =>
        GameObject.Live.First(g => g.name == name && g.activeInHierarchy);

    /// <summary>What the plugin logged while the action ran.</summary>
    public static string Log(Action action)
    {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return log.ToString();
    }

    /// <summary>A PNG of that size (its header is all the engine stand-in reads).</summary>
    public static void Png(string path, int width, int height)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var header = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
        var size = new[] { width, height }.SelectMany(n => BitConverter.GetBytes(n).Reverse()).ToArray();
        File.WriteAllBytes(path, header.Concat(size).Concat(new byte[17]).ToArray());
    }
}
