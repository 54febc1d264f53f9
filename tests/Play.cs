using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace ShipwrightAndTransport.Tests
{
    /// <summary>
    /// Plays the example as a player would: its own process and root folder, the chosen other mods,
    /// the actions on standard input. Output is what the player saw; Log is the BepInEx log.
    /// </summary>
    internal sealed class Play
    {
        internal string Output;
        internal string Root;
        internal string Log => File.ReadAllText(Path.Combine(Root, "BepInEx", "LogOutput.log"));

        private static readonly string Example = typeof(Play).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "Example").Value;

        /// <summary>The player's Dhow, admitted at Gold Rock City, stored there through the menu's Store ship card.</summary>
        internal const string StoreDhow = "click shifting world/Gold Rock City/shipyard/documents\nwait 2\nclick Store\\nship\nclick Store\nwait 3\n";

        internal static Play Run(string actions, string mods = null, string root = null, string[] args = null)
        {
            root = root ?? Directory.CreateTempSubdirectory("shipwright-").FullName;
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Example, "--root", root }.Concat(mods != null ? new[] { "--mods", mods } : new string[0]).Concat(args ?? new string[0]))
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                process.StandardInput.Write(actions);
                process.StandardInput.Close();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(300000)) process.Kill();
                return new Play { Output = output + error.Result, Root = root };
            }
        }

        /// <summary>What each "screen" action printed, in order.</summary>
        internal string[] Screens => Output.Split("\n> ").Where(part => part.StartsWith("screen")).ToArray();
    }
}
