// Stand-in for the host's part of the start: the game started with MelonLoader, which loads the mod file and runs the
// game's frames. Plain: the mod is loaded from WolverineClaws.dll beside this program, the player's commands come
// from standard input, and the working folder stays the caller's (the mod's UserData/ and WC_* variables).
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using GameStandIn;

namespace Start
{
    public static class Program
    {
        private const string Usage = "usage: dotnet run --project stubs/Start -- [--seconds N]   (commands on standard input)";

        public static int Main(string[] args)
        {
            float seconds = 0f;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] != "--seconds")
                {
                    Console.Error.WriteLine($"unknown argument '{args[i]}'");
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                string value = i + 1 < args.Length ? args[++i] : "";
                bool ok = float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds);
                if (!ok || !float.IsFinite(seconds) || seconds < 0f)
                {
                    Console.Error.WriteLine($"bad value '{value}' for --seconds");
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            var modAssembly = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WolverineClaws.dll"));
            var mod = Host.Start(modAssembly);
            Host.Run(mod, Console.In, seconds);
            return 0;
        }
    }
}
