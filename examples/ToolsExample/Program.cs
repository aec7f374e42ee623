using System;
using Gartetix.GartetixX.Tools;

namespace ToolsExample
{
    /// <summary>
    /// Starts the way a GartetixX program does: parses its own command line, then shows its name
    /// and version, the settings file, the licence path, the jobs and the database pool path from
    /// the settings.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            if (!IniTools.ParseArgumentsToCommandLineOptions(out IniTools.CommandLineOptions options))
            {
                Console.WriteLine("Could not parse the command line: give the settings folder with -e <folder> or ini=<folder>.");
                return 1;
            }

            Tuple<string, Version> running = SystemTools.GetRunningVersionAndName();
            Console.WriteLine("Program: " + running.Item1 + " " + running.Item2);
            Console.WriteLine("IniFilePath: " + IniTools.IniFilePath);
            Console.WriteLine("LicencePath: " + IniTools.LicencePath);
            Console.WriteLine("Jobs: " + string.Join(", ", IniTools.Jobs ?? new string[0]));
            Console.WriteLine("PoolPfad: " + IniTools.DbIniPath);
            return 0;
        }
    }
}
