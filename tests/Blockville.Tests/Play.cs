using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Blockville.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blockville.Tests
{
    /// <summary>Starts the host in-process, as a player starts the game, with its own PlayerPrefs file.</summary>
    static class Play
    {
        static Play()
        {
            Environment.SetEnvironmentVariable("BLOCKVILLE_PLAYERPREFS", Path.Combine(Path.GetTempPath(), "blockville-tests-" + Guid.NewGuid().ToString("N") + ".txt"));
            StandInEngine.LogWritten += (line, error) => { };
        }

        /// <summary>A first start of the game: its saved settings are cleared first.</summary>
        public static GameHost Start(params string[] args)
        {
            File.Delete(Environment.GetEnvironmentVariable("BLOCKVILLE_PLAYERPREFS"));
            return Restart(args);
        }

        /// <summary>A start that keeps what earlier runs saved.</summary>
        public static GameHost Restart(params string[] args) => new GameHost(args);

        public static bool Logged(string text) => StandInEngine.Log.Any(line => line.Contains(text));

        /// <summary>Clicks the middle of the button of the last frame whose text starts with the label, and runs one more frame.</summary>
        public static void Click(GameHost host, string label)
        {
            ScreenItem button = StandInEngine.LastScreen.First(item => item.Kind == "button" && item.Text.StartsWith(label));
            host.Execute(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", button.Rect.center.x, button.Rect.center.y));
            host.Execute("frames 1");
        }

        /// <summary>Where a world point shows on the screen, in the pixels the mouse commands take.</summary>
        public static string ScreenPoint(Vector3 world)
        {
            Vector3 viewport = UnityEngine.Object.FindAnyObjectByType<Camera>().WorldToViewportPoint(world);
            return string.Format(CultureInfo.InvariantCulture, "{0:F0} {1:F0}", viewport.x * Screen.width, (1f - viewport.y) * Screen.height);
        }

        public static Vector3 Position(string name) => StandInEngine.FindByName(name).transform.position;
    }
}
