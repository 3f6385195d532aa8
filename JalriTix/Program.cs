/*
 * Starts the console program. Parse turns --name value pairs into AppOptions, and Main builds the
 * App and a Commands over it. Main then feeds each console line to Commands.Execute until quit or
 * end of input. A bad command line prints the usage and exits with 2.
 */
using JalriTix.Core.Analysis;

namespace JalriTix;

public static class Program
{
    public const string Usage = """
        JalriTix --data <folder> [--driver <name>] [--units metric|imperial] [--wrc <telemetry folder>]
                 [--rbr <game folder>] [--acr-save <save file>] [--acr-config <GameUserSettings.ini>] [--server <url>]
        """;

    public static int Main(string[] args)
    {
        if (Parse(args) is not { } options)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        // The App is disposed when Main returns.
        using var app = new App(options, Console.WriteLine);
        var commands = new Commands(app);
        Console.WriteLine($"JalriTix {App.Version}: data in {options.DataFolder}. Type help for the commands.");
        // ReadLine gives null at end of input, which ends the loop just as quit does.
        while (!commands.Quit && Console.ReadLine() is { } line)
        {
            var answer = commands.Execute(line);
            // Blank lines give an empty answer and print nothing.
            if (answer.Length > 0) Console.WriteLine(answer);
        }
        return 0;
    }

    public static AppOptions? Parse(string[] args)
    {
        var named = new Dictionary<string, string>();
        // Reads arguments in pairs. A repeated flag keeps its last value. For example, --data d
        // --wrc has an odd count, so it gives null.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            // Names are stored without the leading -- and are case-sensitive.
            if (!args[i].StartsWith("--")) return null;
            named[args[i][2..]] = args[i + 1];
        }
        // --data is the only required option.
        if (args.Length % 2 != 0 || !named.TryGetValue("data", out var data)) return null;
        // Any units value other than imperial, or none at all, gives metric.
        return new AppOptions
        {
            DataFolder = Path.GetFullPath(data),
            Driver = named.GetValueOrDefault("driver") ?? Environment.UserName,
            Units = named.GetValueOrDefault("units") == "imperial" ? UnitSystem.Imperial : UnitSystem.Metric,
            WrcFolder = named.GetValueOrDefault("wrc"),
            RbrFolder = named.GetValueOrDefault("rbr"),
            AcrSave = named.GetValueOrDefault("acr-save"),
            AcrConfig = named.GetValueOrDefault("acr-config"),
            Server = named.GetValueOrDefault("server"),
        };
    }
}
