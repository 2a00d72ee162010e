using System.Diagnostics;
using System.Reflection;
using System.Text.Json;

namespace SoundMod.Tests;

/// <summary>Drives Program's private static members as its window and Main do, and reads the sound server.</summary>
internal static class App
{
    private static readonly Type Program = Type.GetType("SoundMod.Program, SoundMod")!;

    private static object? Call(object? target, string name, params object?[] args) =>
        (target?.GetType() ?? Program)
        .GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)!
        .Invoke(target, args);

    public static string SettingsFile => Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, "SoundMod", "settings.json");

    /// <summary>The start steps of Main, with settings.json holding the given text in a new config folder.</summary>
    public static void Start(string settingsJson = "{}")
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("soundmod-test-").FullName);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, settingsJson);

        Call(null, "LoadSettings");
        Call(Program.GetField("Engine", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null), "EnsureRouting");
        Call(null, "ApplySavedToEngine");
        Call(null, "LoadSampleSounds");
    }

    /// <summary>A message from the page, as the window hands it on.</summary>
    public static void Send(string json) => Call(null, "OnMessage", null, json);

    public static Dictionary<string, string> Settings() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(SettingsFile))!;

    public static string Pactl(params string[] args)
    {
        var psi = new ProcessStartInfo("pactl") { RedirectStandardOutput = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// <summary>The rows of a `pactl list short` listing, split at tabs.</summary>
    public static List<string[]> Rows(string what) =>
        Pactl("list", "short", what).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')).ToList();

    /// <summary>The module ids of the loaded loopbacks with exactly these arguments' start.</summary>
    public static List<string> Loopbacks(string args) =>
        Rows("modules").Where(r => r[1] == "module-loopback" && r[2].StartsWith(args + " ")).Select(r => r[0]).ToList();

    /// <summary>The sink name of each stream of the given driver (protocol-native.c for paplay).</summary>
    public static List<string> Streams(string driver)
    {
        var sinks = Rows("sinks").ToDictionary(r => r[0], r => r[1]);
        return Rows("sink-inputs").Where(r => r[3] == driver).Select(r => sinks[r[1]]).OrderBy(s => s).ToList();
    }

    /// <summary>The volume percentages that a get-*-volume answer names.</summary>
    public static int[] Percents(string output) =>
        System.Text.RegularExpressions.Regex.Matches(output, @"(\d+)%").Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();

    /// <summary>Waits up to three seconds for the sound server to show what a job did.</summary>
    public static bool Eventually(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(3))
                return false;
            Thread.Sleep(50);
        }
        return true;
    }
}
