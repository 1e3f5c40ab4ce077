using System;
using System.Diagnostics;
using System.IO;

namespace Baggi.Tests
{
    /// <summary>The start command run as a player runs it: a game folder, options and typed actions.</summary>
    internal sealed class GameRun : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "baggi-test-" + Guid.NewGuid().ToString("N"));

        public GameRun() { Directory.CreateDirectory(Folder); }

        public string ConfigFile => Path.Combine(Folder, "BepInEx", "config", "com.garletor.peldebex.baggi.cfg");
        public string SaveFile => Path.Combine(Folder, "characters", "player.chr");

        /// <summary>Starts the game on the folder, types the lines and returns all it printed.</summary>
        public string Play(string options, params string[] lines)
        {
            string game = Path.Combine(AppContext.BaseDirectory, "Game.dll");
            var info = new ProcessStartInfo("dotnet", "\"" + game + "\" \"" + Folder + "\" " + options)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            using (var p = Process.Start(info))
            {
                var err = p.StandardError.ReadToEndAsync();
                foreach (string line in lines) p.StandardInput.WriteLine(line);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output + err.Result;
            }
        }

        /// <summary>Sets a key in the config file, as a player edits it between starts.</summary>
        public void Configure(string key, string value)
        {
            var lines = File.ReadAllLines(ConfigFile);
            for (int i = 0; i < lines.Length; i++)
                if (lines[i].StartsWith(key + " = ")) lines[i] = key + " = " + value;
            File.WriteAllLines(ConfigFile, lines);
        }

        public void Dispose()
        {
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
