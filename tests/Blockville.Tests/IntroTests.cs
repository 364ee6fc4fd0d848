/*
 * Checks the startup sequence. With its verifier added, the game shows the engine splash within
 * 7.5 seconds, moves to the main menu within five more and logs the verification marker. With a
 * startup component that has no prefab or logo assigned, it logs the missing-reference error and
 * never leaves its scene.
 */
using Blockville.Host;
using UnityEngine;
using Xunit;

namespace Blockville.Tests
{
    public class IntroTests
    {
        [Fact]
        public void IntroBreaksCynetraShowsTheSplashAndLoadsTheMainMenu()
        {
            GameHost host = Play.Start("--add", "SolsarixModsStartupRuntimeVerifier");
            host.Execute("wait 7.5");
            Assert.Contains("Made with Unity", host.Execute("screen"));
            host.Execute("wait 5");
            Assert.Equal("BlockvilleMainMenu\n", host.Execute("scene"));
            Assert.True(Play.Logged("SOLSARIX_MODS_STARTUP_RUNTIME_VERIFIED"));
        }

        [Fact]
        public void IntroWithoutItsArtLogsTheMissingReferenceAndStays()
        {
            // Registers a scene made only of a bare startup component, so its art references stay
            // unset.
            StandInEngine.RegisterScene("StartupWithoutArt", () => new GameObject("Startup").AddComponent<SolsarixModsStartup>());
            GameHost host = Play.Start("--scene", "StartupWithoutArt");
            host.Execute("wait 12");
            Assert.True(Play.Logged("MissingReferenceException: SOLSARIX MODS startup needs the Cynetra prefab and company logo texture."));
            Assert.Equal("StartupWithoutArt\n", host.Execute("scene"));
        }
    }
}
