using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One start of the game the README's way: the example host in a process of its own (so every run
/// begins as a fresh start), its commands on standard input, separated here by ';'.
/// </summary>
public class Play
{
    /// <summary>From the menu to the battle with a seeded level and the chosen hero (a click such as "click OnClickHeroElfM").</summary>
    public static string Battle(int seed, string chooseHero = "") => $"seed {seed}; frames 40; click OnClickPlay; frames 60; {chooseHero}; click OnClickSelect; frames 100";

    /// <summary>From the menu, signed in, to the waiting screen of a two-player game.</summary>
    public const string ToWaiting = "frames 40; click OnClickMultiplayer; frames 60; click OnClickSelect";

    public static readonly string[] Enemies = { "BigDemon", "BigZombie", "Chort", "Goblin", "IceZombie", "Imp", "MaskedOrc", "Muddy", "Necromancer", "Ogre", "OrcShaman", "OrcWarrior", "Skeleton", "Swampy", "TinyZombie", "Wogol", "Zombie" };

    /// <summary>Command that marks a point in the output: the camera is always there.</summary>
    public const string Mark = "show Main Camera";

    public readonly string Output;
    public readonly string PrefsFile;

    public Play(string commands, string account = null, string opponent = null, string prefsFile = null)
    {
        PrefsFile = prefsFile ?? Prefs();
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["PLAYERPREFS_FILE"] = PrefsFile;
        start.Environment["PLAYGAMES_ACCOUNT"] = account ?? "";
        start.Environment["PLAYGAMES_OPPONENT"] = opponent ?? "";
        using (Process process = Process.Start(start))
        {
            process.StandardInput.Write(string.Join("\n", commands.Split(';').Select(c => c.Trim())) + "\n");
            process.StandardInput.Close();
            Output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
        }
        Assert.DoesNotContain("error:", Output);
    }

    /// <summary>A new PlayerPrefs file holding the given key=value lines.</summary>
    public static string Prefs(params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), "playerprefs-" + Guid.NewGuid() + ".txt");
        File.WriteAllLines(path, lines);
        return path;
    }

    public Dictionary<string, string> Saved => File.ReadAllLines(PrefsFile).Select(l => l.Split('=')).ToDictionary(p => p[0], p => p[1]);

    /// <summary>The output between the marks: part 0 before the first, and so on.</summary>
    public Play Part(int index) => new Play(Output.Split(new[] { "show: Main Camera" }, StringSplitOptions.None)[index]);

    private Play(string output) => Output = output;

    public string[] Lines(string prefix) => Output.Split('\n').Where(l => l.StartsWith(prefix)).Select(l => l.TrimEnd()).ToArray();

    /// <summary>The shown objects whose name starts with name.</summary>
    public string[] Shown(string name) => Lines("show: " + name);

    public int Count(string line) => Lines(line).Length;

    /// <summary>The shown enemies (after "show (Clone)").</summary>
    public string[] ShownEnemies => Shown("").Where(l => Enemies.Any(e => l.StartsWith("show: " + e + "(Clone)"))).ToArray();

    /// <summary>
    /// The game-over numbers (after "show Text" and "show WindowLevel"), top row first, each read from
    /// its digit sprites left to right; the level digits beside the level window are left out.
    /// </summary>
    public string[] Numbers()
    {
        float levelY = Y(Shown("WindowLevel(Clone)").Last());
        return Lines("show: Text").Where(l => Regex.IsMatch(l, @"^show: Text\d\(Clone\)") && Y(l) != levelY)
            .GroupBy(Y).OrderByDescending(g => g.Key).Select(g => string.Concat(g.OrderBy(X).Select(l => l[10]))).ToArray();
    }

    public static float X(string shown) => Coordinates(shown)[0];

    public static float Y(string shown) => Coordinates(shown)[1];

    private static float[] Coordinates(string shown)
    {
        Match m = Regex.Match(shown, @"\((-?[\d.]+), (-?[\d.]+), (-?[\d.]+)\)");
        return new[] { 1, 2 }.Select(i => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture)).ToArray();
    }
}
