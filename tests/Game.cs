using System;
using System.IO;
using System.Linq;
using GameStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WolverineClaws.Tests;

// Runs the start as a player would, in a fresh working folder: the host loads the mod, builds the scene and takes
// the commands; the test reads what was printed, the files written and the scene left behind. WC_* variables and
// the preferences file are set for the run only.
internal sealed class Game
{
    private MelonLoader.MelonMod _mod;
    public string Log { get; private set; }
    public string Folder { get; private set; }
    // where the mod puts its shots when WC_SHOTDIR is not set
    public string ShotDir => Path.Combine(Folder, "UserData", "WolverineClaws");

    public static Game Run(string commands, float seconds = 0f, string preferences = null, params (string Name, string Value)[] env)
    {
        var game = new Game { Folder = Directory.CreateTempSubdirectory("wc").FullName };
        if (preferences != null)
        {
            Directory.CreateDirectory(Path.Combine(game.Folder, "UserData"));
            File.WriteAllText(Path.Combine(game.Folder, "UserData", "MelonPreferences.cfg"), "[WolverineClaws]\n" + preferences);
        }
        foreach (var (n, v) in env) Environment.SetEnvironmentVariable(n, v);
        try { game.Play(() => game._mod = Host.Start(typeof(ClawsMod).Assembly), commands, seconds); }
        finally { foreach (var (n, _) in env) Environment.SetEnvironmentVariable(n, null); }
        return game;
    }

    // the same run goes on with more commands
    public Game Then(string commands)
    {
        Play(null, commands, 0f);
        return this;
    }

    private void Play(Action start, string commands, float seconds)
    {
        var output = new StringWriter();
        var console = Console.Out;
        var cwd = Environment.CurrentDirectory;
        Console.SetOut(output);
        Environment.CurrentDirectory = Folder;
        try
        {
            start?.Invoke();
            Host.Run(_mod, new StringReader(commands), seconds);
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            Console.SetOut(console);
        }
        Log += output.ToString();
    }

    // WC_AUTOTEST pops the claws a second in, and the test mode named in env runs on the right hand
    public static Game AutoTest(float seconds, params (string, string)[] env) =>
        Run("", seconds, null, env.Concat(new[] { ("WC_AUTOTEST", "1"), ("WC_POPDELAY", "1") }).ToArray());

    // the number printed right after the given text
    public float After(string text)
    {
        int i = Log.IndexOf(text, StringComparison.Ordinal);
        Assert.True(i >= 0, "no '" + text + "' in the log:\n" + Log);
        var rest = Log.Substring(i + text.Length);
        var number = new string(rest.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
        return float.Parse(number, System.Globalization.CultureInfo.InvariantCulture);
    }

    // a shot the mod wrote (it joins its paths with '\', as on Windows), and its size from the PNG header
    public (int Width, int Height) Png(string name)
    {
        var bytes = File.ReadAllBytes(ShotDir + "\\" + name);
        Assert.Equal(0x89, bytes[0]);
        int Int(int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
        return (Int(16), Int(20));
    }

    public static UnityEngine.GameObject Find(string name) =>
        UnityEngine.Resources.FindObjectsOfTypeAll<UnityEngine.GameObject>().FirstOrDefault(g => g.name == name);
}
