// Test helper: a fresh game folder with the sample plugins dropped in, played through the host program
// (example/Host) in its own process, as a player would type the commands.
using System;
using System.Diagnostics;
using System.IO;

namespace ModConfigs.Tests
{
    internal sealed class GameFolder : IDisposable
    {
        internal readonly string Root = Path.Combine(Path.GetTempPath(), "modconfigs-" + Guid.NewGuid().ToString("N"));

        internal GameFolder(bool samplePlugins = true)
        {
            Directory.CreateDirectory(Config);
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            if (samplePlugins) File.Copy(Path.Combine(AppContext.BaseDirectory, "SamplePlugin.dll"), Path.Combine(plugins, "SamplePlugin.dll"));
        }

        internal string Config => Path.Combine(Root, "BepInEx", "config");

        internal string Read(string file) => File.ReadAllText(Path.Combine(Config, file));

        internal void Write(string file, string text) => File.WriteAllText(Path.Combine(Config, file), text);

        /// <summary>Starts the host on this folder, types the commands and returns everything it printed.</summary>
        internal string Play(params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            start.ArgumentList.Add(Root);
            using var host = Process.Start(start);
            var error = host.StandardError.ReadToEndAsync();
            foreach (var command in commands) host.StandardInput.WriteLine(command);
            host.StandardInput.Close();
            string output = host.StandardOutput.ReadToEnd();
            if (!host.WaitForExit(120000)) host.Kill();
            return output + error.Result;
        }

        /// <summary>What the host printed for a command (its nth use), up to the next command.</summary>
        internal static string After(string output, string command, int nth = 1)
        {
            int start = -1;
            for (int i = 0; i < nth; i++)
            {
                start = output.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
                if (start < 0) return string.Empty;
            }
            start += command.Length + 3;
            int end = output.IndexOf("\n> ", start - 1, StringComparison.Ordinal);
            return end < 0 ? output.Substring(start) : output.Substring(start, end + 1 - start);
        }

        /// <summary>The value of "Key = value" in a .cfg text, or null.</summary>
        internal static string Setting(string cfg, string key)
        {
            foreach (var line in cfg.Split('\n'))
            {
                int eq = line.IndexOf(" = ", StringComparison.Ordinal);
                if (eq > 0 && line.Substring(0, eq) == key) return line.Substring(eq + 3).TrimEnd('\r');
            }
            return null;
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
