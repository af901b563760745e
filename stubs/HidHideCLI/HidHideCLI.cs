// Stand-in for HidHide's command-line tool (HidHideCLI.exe), which switches the HidHide filter
// driver; neither exists off Windows. It takes the arguments the remapper passes: --cloak-on,
// --cloak-off, --dev-hide "<device instance>" and --app-reg "<executable>". Instead of the driver
// it keeps the state in HidHideCLI.state beside itself: a line "cloak on" or "cloak off", then a
// line "hide <device instance>" for each hidden device and "app <executable>" for each registered
// application. It exits 0, or 1 with a message on stderr for an argument it cannot take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

internal static class HidHideCli
{
    private static int Main(string[] args)
    {
        string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HidHideCLI.state");
        var state = File.Exists(path) ? File.ReadAllLines(path).Where(l => l.Length > 0).ToList() : new List<string>();
        if (state.Count == 0 || !state[0].StartsWith("cloak ", StringComparison.Ordinal)) state.Insert(0, "cloak off");
        for (int i = 0; i < args.Length; i++)
        {
            string arg = args[i];
            if (arg == "--cloak-on" || arg == "--cloak-off")
            {
                state[0] = arg == "--cloak-on" ? "cloak on" : "cloak off";
                continue;
            }
            if (arg != "--dev-hide" && arg != "--app-reg")
                return Fail("unknown argument: " + arg);
            if (i + 1 >= args.Length || args[i + 1].Trim().Length == 0)
                return Fail(arg + " needs a value");

            string line = (arg == "--dev-hide" ? "hide " : "app ") + args[++i].Trim();
            if (!state.Contains(line, StringComparer.OrdinalIgnoreCase)) state.Add(line);
        }
        File.WriteAllLines(path, state);
        return 0;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine(message);
        return 1;
    }
}
