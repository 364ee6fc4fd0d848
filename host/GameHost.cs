/*
 * Drives the game from typed commands. The constructor resets StandInEngine, reloads PlayerPrefs,
 * registers scenes, loads the scene named by --scene (BlockvilleStartup by default), then attaches
 * each MonoBehaviour type named by --add to its own new GameObject. Run reads lines until the
 * input ends or Ended turns true, and passes each line to Execute, which dispatches it to Command.
 * Input commands set key, mouse, text or gamepad state and most then run frames through Frames, so
 * state set by one command is seen in the frames that command or a later one runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Blockville.Host
{
    /// <summary>
    /// Does Unity's part for the game: loads the first scene, adds the objects asked for, and runs
    /// frames only when a typed command says so.
    /// </summary>
    public sealed class GameHost
    {
        public const string FirstScene = "BlockvilleStartup";
        bool quit;

        /// <summary>
        /// The order matters: engine state is reset and scenes are registered before LoadSceneNow,
        /// and the added scripts are created only after the scene has loaded.
        /// </summary>
        public GameHost(string[] args)
        {
            StandInEngine.Reset();
            PlayerPrefs.Reload();
            Scenes.RegisterAll();
            string scene = FirstScene;
            List<string> added = new List<string>();
            // The loop stops one short of the end so args[++i] always exists; a trailing --scene
            // or --add with nothing after it is ignored, and other words are skipped. A repeated
            // --scene keeps the last value, and "--add A --add B" gives added = [A, B].
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--scene") scene = args[++i];
                else if (args[i] == "--add") added.Add(args[++i]);
            }
            StandInEngine.LoadSceneNow(scene);
            foreach (string typeName in added)
            {
                // Names are looked up only in the assembly holding SolsarixModsStartup, and
                // Assembly.GetType needs the full namespaced name; the first bad name throws, but
                // scripts attached before it stay attached.
                Type type = typeof(SolsarixModsStartup).Assembly.GetType(typeName);
                if (type == null || !typeof(MonoBehaviour).IsAssignableFrom(type)) throw new ArgumentException("no game script named " + typeName);
                new GameObject(typeName).AddComponent(type);
            }
        }

        public bool Ended => quit || StandInEngine.QuitRequested;

        public void Run(TextReader input, TextWriter output)
        {
            string line;
            // Ended is checked before reading, so no further line is consumed once quit is set.
            // Flushing after every command, even a silent one, lets a caller waiting line by line
            // see each reply at once.
            while (!Ended && (line = input.ReadLine()) != null)
            {
                string result = Execute(line);
                if (result.Length > 0) output.Write(result);
                output.Flush();
            }
        }

        public void Frames(int count)
        {
            // Ended is rechecked every frame, so a quit cuts the count short; a zero or negative
            // count runs nothing.
            for (int i = 0; i < count && !Ended; i++) StandInEngine.Frame();
        }

        /// <summary>Runs one command line and returns what it prints.</summary>
        public string Execute(string line)
        {
            // A null separator array splits on any whitespace, so runs of spaces or tabs count as
            // one gap; blank lines and lines starting with # print nothing.
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return "";
            try
            {
                // A missing argument surfaces as IndexOutOfRangeException and a bad number as
                // FormatException, and both become an error reply; exceptions of any other kind
                // still reach the caller.
                return Command(words, line.Trim());
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                return "error: " + e.Message + "\n";
            }
        }

        string Command(string[] w, string line)
        {
            switch (w[0])
            {
                // Seconds become a whole frame count: if FrameTime were 0.02, "wait 0.5" would run
                // 0.5 / 0.02 = 25 frames, with Math.Round choosing the nearest count.
                case "wait": Frames((int)Math.Round(Number(w[1]) / StandInEngine.FrameTime)); return "";
                case "frames": Frames(int.Parse(w[1], CultureInfo.InvariantCulture)); return "";
                // Only the held state changes and no frame runs, so the change is seen by the next
                // command that runs frames.
                case "key": Input.SetKey(Key(w[1]), Down(w[2])); return "";
                // The key is held for one frame and released for another, so the game sees the
                // press and the release on separate frames.
                case "press":
                    Input.SetKey(Key(w[1]), true); Frames(1);
                    Input.SetKey(Key(w[1]), false); Frames(1);
                    return "";
                // Everything after the first space is sent, inner spacing included; a bare "type"
                // finds no space, so IndexOf returns -1 and the word "type" itself is sent.
                case "type": Input.AddText(line.Substring(line.IndexOf(' ') + 1)); Frames(1); return "";
                case "mouse": Input.SetMousePosition(Number(w[1]), Number(w[2])); return "";
                case "click":
                    Input.SetMousePosition(Number(w[1]), Number(w[2]));
                    Input.SetKey(KeyCode.Mouse0, true); Frames(1);
                    Input.SetKey(KeyCode.Mouse0, false); Frames(1);
                    return "";
                case "look": Input.AddMouseDelta(Number(w[1]), Number(w[2])); Frames(1); return "";
                case "scroll": Input.AddScroll(Number(w[1])); Frames(1); return "";
                case "pad": return Pad(w);
                case "screen": return Screen();
                // The whole rest of the line is the name, so object names may contain spaces.
                case "find": return Find(line.Substring(line.IndexOf(' ') + 1).Trim());
                case "scene": return StandInEngine.ActiveSceneName + "\n";
                case "quit": quit = true; return "";
                default: return "error: unknown command " + w[0] + "\n";
            }
        }

        /// <summary>
        /// "pad add" prints the new pad's index, which is the last in Gamepad.all; otherwise w[1]
        /// is an index, then "press BUTTON", "stick SIDE X Y" (true is passed only when SIDE is
        /// left) or "BUTTON down|up".
        /// </summary>
        string Pad(string[] w)
        {
            if (w[1] == "add")
            {
                Gamepad.Add();
                return "pad " + (Gamepad.all.Count - 1) + "\n";
            }
            Gamepad pad = Gamepad.all[int.Parse(w[1], CultureInfo.InvariantCulture)];
            switch (w[2])
            {
                case "press":
                    pad.SetButton(w[3], true); Frames(1);
                    pad.SetButton(w[3], false); Frames(1);
                    return "";
                case "stick": pad.SetStick(w[3] == "left", new Vector2(Number(w[4]), Number(w[5]))); return "";
                default: pad.SetButton(w[2], Down(w[3])); return "";
            }
        }

        /// <summary>
        /// Prints the string form of each item of StandInEngine.LastScreen on its own line, leaving
        /// out items whose Kind is texture.
        /// </summary>
        static string Screen()
        {
            StringBuilder text = new StringBuilder();
            foreach (ScreenItem item in StandInEngine.LastScreen)
                if (item.Kind != "texture") text.Append(item).Append('\n');
            return text.ToString();
        }

        /// <summary>
        /// Prints the active state in the hierarchy, the world position, the Euler rotation to one
        /// decimal and the parent's name, all in invariant culture.
        /// </summary>
        static string Find(string name)
        {
            GameObject go = StandInEngine.FindByName(name);
            if (go == null) return name + " not found\n";
            Transform t = go.transform;
            return string.Format(CultureInfo.InvariantCulture, "{0} active={1} position={2} rotation={3} parent={4}\n",
                go.name, go.activeInHierarchy ? "yes" : "no", t.position, t.eulerAngles.ToString("F1"), t.parent != null ? t.parent.name : "none");
        }

        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static bool Down(string text) => text == "down" ? true : text == "up" ? false : throw new FormatException("say down or up, not " + text);

        /// <summary>
        /// Matching ignores case, and Enum.TryParse also accepts a numeric string as a KeyCode
        /// value.
        /// </summary>
        static KeyCode Key(string name) => Enum.TryParse(name, true, out KeyCode key) ? key : throw new FormatException("no key named " + name);
    }
}
