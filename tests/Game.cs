using System;
using System.IO;
using System.Linq;
using GameStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WolverineClaws.Tests;

// Runs the start as a player would: the host loads the mod, builds the scene and takes the commands; the test reads
// what was printed. WC_* variables are set for the run only.
internal static class Game
{
    public static string Run(string commands, float seconds = 0f, params (string Name, string Value)[] env)
    {
        foreach (var (n, v) in env) Environment.SetEnvironmentVariable(n, v);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            var mod = Host.Start(typeof(ClawsMod).Assembly);
            Host.Run(mod, new StringReader(commands), seconds);
        }
        finally
        {
            Console.SetOut(console);
            foreach (var (n, _) in env) Environment.SetEnvironmentVariable(n, null);
        }
        return output.ToString();
    }
}
