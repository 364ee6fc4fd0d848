// Stand-in for the Unity engine: Time, Debug, Screen, Application, Cursor, Random, PlayerPrefs and the settings holders.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    /// <summary>Simulated time: 60 frames per second, never the wall clock.</summary>
    public static class Time
    {
        static double scaledTime, fixedTime, unscaled;
        static float m_TimeScale = 1f;

        public static float timeScale { get => m_TimeScale; set => m_TimeScale = Math.Max(0f, value); }
        /// <summary>
        /// Always the fixed 1/60 of a second here, times the scale for deltaTime, whereas Unity's
        /// deltaTime and unscaledDeltaTime follow the real length of each frame.
        /// </summary>
        public static float unscaledDeltaTime => StandInEngine.FrameTime;
        public static float deltaTime => StandInEngine.InFixedStep ? fixedDeltaTime : StandInEngine.FrameTime * m_TimeScale;
        /// <summary>
        /// This property is read-only in this stub, but Unity lets scripts set fixedDeltaTime.
        /// </summary>
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static float time => (float)(StandInEngine.InFixedStep ? fixedTime : scaledTime);
        public static float unscaledTime => (float)unscaled;
        /// <summary>
        /// This is the same simulated clock as unscaledTime and moves only in BeginFrame, while
        /// Unity's realtimeSinceStartup follows the real clock.
        /// </summary>
        public static float realtimeSinceStartup => (float)unscaled;
        public static int frameCount { get; private set; }

        internal static void BeginFrame()
        {
            frameCount++;
            scaledTime += StandInEngine.FrameTime * m_TimeScale;
            unscaled += StandInEngine.FrameTime;
        }

        internal static void BeginFixedStep() => fixedTime += fixedDeltaTime;

        /// <summary>
        /// A new start within one process is a scene load in the same session: the clocks run on
        /// (the game's static timers count on it), from the next whole thousand seconds so that a
        /// start does not depend on how long the one before ran (the first start is at zero), and
        /// the time scale is back to one.
        /// </summary>
        internal static void Reset()
        {
            if (frameCount > 0) scaledTime = fixedTime = unscaled = (Math.Floor(Math.Max(scaledTime, unscaled) / 1000.0) + 1.0) * 1000.0;
            m_TimeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => StandInEngine.Write(message?.ToString() ?? "Null", false);
        /// <summary>
        /// Warnings go out with the error flag, so a LogWritten handler or the console cannot tell
        /// them from errors, unlike Unity's separate warning log type.
        /// </summary>
        public static void LogWarning(object message) => StandInEngine.Write(message?.ToString() ?? "Null", true);
        public static void LogError(object message) => StandInEngine.Write(message?.ToString() ?? "Null", true);
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1280 by 720, where Unity reports the real window size.
        /// </summary>
        public static int width => 1280;
        public static int height => 720;
        public static bool fullScreen { get; set; } = true;
    }

    public static class Application
    {
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// Quit only sets a flag for the host to read, where Unity's Quit ends the player.
        /// </summary>
        public static void Quit() => StandInEngine.QuitRequested = true;
    }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>Seeded at start, so a run repeats.</summary>
    public static class Random
    {
        static System.Random generator = new System.Random(12345);

        internal static void InitState(int seed) => generator = new System.Random(seed);
        /// <summary>
        /// NextDouble never reaches 1, so value and the float Range never return their maximum,
        /// unlike Unity's inclusive range.
        /// </summary>
        public static float value => (float)generator.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : generator.Next(minInclusive, maxExclusive);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f, radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 point;
                do point = new Vector3(value * 2f - 1f, value * 2f - 1f, value * 2f - 1f);
                while (point.sqrMagnitude > 1f);
                return point;
            }
        }
    }

    /// <summary>Kept in one small file; BLOCKVILLE_PLAYERPREFS names it.</summary>
    public static class PlayerPrefs
    {
        static Dictionary<string, string> values;

        static string FilePath => Environment.GetEnvironmentVariable("BLOCKVILLE_PLAYERPREFS") is string path && path.Length > 0
            ? path
            : System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Blockville", "playerprefs.txt");

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                values = new Dictionary<string, string>();
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int tab = line.IndexOf('\t');
                        if (tab > 0) values[line.Substring(0, tab)] = line.Substring(tab + 1);
                    }
                return values;
            }
        }

        /// <summary>Forgets what was read, so the next read takes the file again (a new start of the player).</summary>
        public static void Reload() => values = null;

        public static int GetInt(string key, int defaultValue) =>
            Values.TryGetValue(key, out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : defaultValue;
        public static float GetFloat(string key, float defaultValue) =>
            Values.TryGetValue(key, out string text) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : defaultValue;
        public static string GetString(string key, string defaultValue) => Values.TryGetValue(key, out string text) ? text : defaultValue;
        public static void SetInt(string key, int value) => Values[key] = value.ToString(CultureInfo.InvariantCulture);
        public static void SetFloat(string key, float value) => Values[key] = value.ToString("R", CultureInfo.InvariantCulture);
        public static void SetString(string key, string value) => Values[key] = (value ?? "").Replace('\n', ' ');

        public static void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(FilePath)));
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, string> pair in Values) lines.Add(pair.Key + "\t" + pair.Value);
            File.WriteAllLines(FilePath, lines);
        }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public static class QualitySettings
    {
        static int level = 3;
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static int antiAliasing { get; set; }
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static int vSyncCount { get; set; } = 1;
        public static int GetQualityLevel() => level;
        /// <summary>
        /// The applyExpensiveChanges argument is ignored, and only the clamped index is kept.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public static class ScalableBufferManager
    {
        internal static float widthScaleFactor = 1f, heightScaleFactor = 1f;
        public static void ResizeBuffers(float widthScale, float heightScale)
        {
            widthScaleFactor = widthScale;
            heightScaleFactor = heightScale;
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static float volume { get; set; } = 1f;
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; }
        public static Material skybox { get; set; }
    }
}
