using UnityEngine;

namespace Blockville.Host
{
    /// <summary>The scenes, built in code as Unity would load them from the project.</summary>
    public static class Scenes
    {
        public static void RegisterAll()
        {
            StandInEngine.RegisterScene(GameHost.FirstScene, Startup);
            StandInEngine.RegisterScene(SolsarixModsStartup.MainMenuScene, () => { });
        }

        /// <summary>The intro: SolsarixModsStartup with a placeholder Cynetra prefab and a blank logo.</summary>
        static void Startup()
        {
            SolsarixModsStartup startup = new GameObject("SOLSARIX MODS Startup").AddComponent<SolsarixModsStartup>();
            startup.cynetraPrefab = StandInEngine.Asset(() => Placeholders.Humanoid("Cynetra"));
            startup.logoTexture = new Texture2D(1024, 512) { name = "SOLSARIX MODS Logo" };
        }
    }
}
