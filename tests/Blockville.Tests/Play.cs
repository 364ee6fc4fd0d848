using System;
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

        public static GameHost Start(params string[] args) => new GameHost(args);

        public static bool Logged(string text) => StandInEngine.Log.Any(line => line.Contains(text));
    }
}
