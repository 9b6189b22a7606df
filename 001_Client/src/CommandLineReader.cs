using System;
using System.Collections.Generic;

/// <summary>
/// Reads the game's own arguments from the command line: "key value" pairs after the host's
/// "--option value" pairs.
/// </summary>
public static class CommandLineReader
{
    /// <summary>
    /// A key with no value after it maps to an empty string.
    /// </summary>
    public static Dictionary<string, string> GetCustomArguments()
    {
        var arguments = new Dictionary<string, string>();
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 1; i < args.Length; i += 2)
        {
            if (args[i].StartsWith("-"))
            {
                continue;
            }
            arguments[args[i]] = i + 1 < args.Length ? args[i + 1] : string.Empty;
        }
        return arguments;
    }
}
