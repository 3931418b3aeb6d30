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

        public void Dispose()
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        }
    }
}
