// The host's part: plays Valheim and BepInEx for Mod Configs on the stand-ins in stubs/ (see README.md).
// `dotnet run --project example/Host -- [GAME_DIR]` loads Mod Configs and every plugin dll in
// GAME_DIR/BepInEx/plugins, shows the main menu, then runs one command a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Host
{
    internal static class Program
    {
        private const string Usage = "Commands: show [NAME], click NAME, rclick NAME, hover NAME, type NAME TEXT, slide NAME VALUE, "
            + "key KEY[+KEY], pad BUTTON, wheel NOTCHES, wait SECONDS, play, cfg FILE, quit.";

        private static int Main(string[] args)
        {
            // Without an argument the game folder is game under the working directory; Paths and
            // the greeting both get its full path.
            string gameDir = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
            Paths.SetGameRoot(gameDir);
            // The TorsaZo plugin assembly is passed in directly, so it loads without a copy in the
            // plugins folder; Start skips any dll there whose assembly name it already has.
            Chainloader.Start(Paths.PluginPath, typeof(TorsaZo.TorsaZoPlugin).Assembly);
            Game.ShowMainMenu();
            Settle();
            System.Console.WriteLine("Main menu of " + gameDir + ". " + Usage);
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                line = line.Trim();
                // Blank lines and lines starting with # are skipped without an echo, so a command
                // script can hold notes.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                System.Console.WriteLine("> " + line);
                try
                {
                    if (!Run(Words(line))) break;
                }
                catch (Exception e)
                {
                    // A failing command, such as an unknown key name or a word that is not a
                    // number, is reported here and the next line is read.
                    System.Console.WriteLine("error: " + e.Message);
                }
                System.Console.Out.Flush();
            }
            return 0;
        }

        /// <summary>
        /// UI actions leave the switch by break and then get Settle; show, cfg, wait and unknown
        /// verbs return at once, and wait runs its own frames.
        /// </summary>
        private static bool Run(List<string> words)
        {
            string verb = words[0].ToLowerInvariant();
            string name = words.Count > 1 ? words[1] : null;
            switch (verb)
            {
                case "quit":
                    return false;
                case "show":
                    Ui.Show(name);
                    return true;
                case "cfg":
                    // Without a file name the path is ConfigPath itself, which File.Exists
                    // rejects, so the No file message is printed.
                    string path = Path.Combine(Paths.ConfigPath, name ?? string.Empty);
                    System.Console.WriteLine(File.Exists(path) ? File.ReadAllText(path) : "No file " + path);
                    return true;
                case "wait":
                    // Seconds become frames at 60 a second, rounded up: wait 0.5 runs 30 frames,
                    // wait 0.01 runs one, and no number runs none.
                    int frames = (int)Math.Ceiling(Number(words, 1) * 60f);
                    for (int i = 0; i < frames; i++) Engine.Frame();
                    return true;
                case "click":
                case "rclick":
                    Ui.Click(name, verb == "click" ? KeyCode.Mouse0 : KeyCode.Mouse1);
                    break;
                case "hover":
                    Ui.Hover(name);
                    break;
                case "type":
                    Ui.Type(name, words.Count > 2 ? string.Join(" ", words.GetRange(2, words.Count - 2)) : string.Empty);
                    break;
                case "slide":
                    Ui.Slide(name, Number(words, 2));
                    break;
                case "key":
                    var keys = new List<KeyCode>();
                    // key A+B sends both keys in one Press; each part must be a KeyCode name in
                    // any case, and an unknown or empty part makes Enum.Parse throw.
                    foreach (var key in (name ?? string.Empty).Split('+')) keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), key.Trim(), true));
                    Engine.Press(keys.ToArray());
                    break;
                case "pad":
                    // Direction names are tried first; None is left out so that it reaches
                    // ZInput.PadKey, whose KeyCode.None answer marks a name it does not know.
                    if (Enum.TryParse(name, true, out MoveDirection direction) && direction != MoveDirection.None) Engine.Move(direction);
                    else if (ZInput.PadKey(name) != KeyCode.None) Engine.Press(ZInput.PadKey(name));
                    else System.Console.WriteLine("Unknown pad button " + name + ": Up, Down, Left, Right, JoyButtonA/B/X/Y, JoyTabLeft, JoyTabRight.");
                    break;
                case "wheel":
                    Engine.Scroll(Number(words, 1));
                    break;
                case "play":
                    Game.EnterGame();
                    break;
                default:
                    System.Console.WriteLine(Usage);
                    return true;
            }
            Settle();
            return true;
        }

        // Runs frames until the UI stops changing (at least a few, at most five seconds).
        internal static void Settle()
        {
            int quiet = 0;
            // The loop stops once three or more frames have run and the last two left
            // Engine.Version unchanged, or after 300 frames. If the version changes on the first
            // two frames and then holds, quiet is 1 after the third and 2 after the fourth, so
            // four frames run.
            for (int frames = 0; frames < 300 && (frames < 3 || quiet < 2); frames++)
            {
                int version = Engine.Version;
                Engine.Frame();
                quiet = Engine.Version == version ? quiet + 1 : 0;
            }
        }

        /// <summary>
        /// Without that word the number is 0; the invariant culture reads 0.5 the same under any
        /// locale, and text that is not a number throws.
        /// </summary>
        private static float Number(List<string> words, int index) =>
            float.Parse(words.Count > index ? words[index] : "0", NumberStyles.Float, CultureInfo.InvariantCulture);

        // Splits a command line into words; "double quotes" keep spaces.
        private static List<string> Words(string line)
        {
            var words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (line[i] == ' ') { i++; continue; }
                // A quote opens a word only at the word's start and runs to the next quote or, if
                // there is none, to the end of the line; a"b stays one word, and "" gives an empty
                // word.
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    int end = line.IndexOf(' ', i);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i, end - i));
                    i = end;
                }
            }
            return words;
        }
    }
}
