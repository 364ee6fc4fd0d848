/*
 * Registers four scene builders with StandInEngine under their scene names, so that loading a
 * scene by name runs the matching method. The intro and title builders are here; the gameplay and
 * interiors builders belong to their own classes. MainMenu builds the title stage in order:
 * camera, ground, the hall with its entrance and web anchor children, the door, the sun and, last,
 * the chaos director. The director is filled in while inactive and switched on at the end.
 */
using System.Linq;
using UnityEngine;

namespace Blockville.Host
{
    /// <summary>The scenes, built in code as Unity would load them from the project.</summary>
    public static class Scenes
    {
        public static void RegisterAll()
        {
            // Each name is a constant on another class, such as the gameplay name that the LAN
            // play menu also passes to SceneManager.LoadScene.
            StandInEngine.RegisterScene(GameHost.FirstScene, Startup);
            StandInEngine.RegisterScene(SolsarixModsStartup.MainMenuScene, MainMenu);
            StandInEngine.RegisterScene(MainMenuChaosDirector.GameplaySceneName, GameplayScene.Build);
            StandInEngine.RegisterScene(InteriorsScene.Name, InteriorsScene.Build);
        }

        /// <summary>The intro: SolsarixModsStartup with a placeholder Cynetra prefab and a blank logo.</summary>
        static void Startup()
        {
            SolsarixModsStartup startup = new GameObject("SOLSARIX MODS Startup").AddComponent<SolsarixModsStartup>();
            // The humanoid is built inside the lambda handed to StandInEngine.Asset, not on this
            // line.
            startup.cynetraPrefab = StandInEngine.Asset(() => Placeholders.Humanoid("Cynetra"));
            startup.logoTexture = new Texture2D(1024, 512) { name = "SOLSARIX MODS Logo" };
        }

        /// <summary>
        /// The title stage: a fixed camera 31 units from the stage centre, flat ground, the city
        /// building with its entrance and web anchors, a hinged door, the cube sun, and the chaos
        /// director with its inactive templates.
        /// </summary>
        static void MainMenu()
        {
            GameObject cameraObject = new GameObject("Menu Camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.farClipPlane = 5000f;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.transform.position = new Vector3(0f, 6f, -30f);
            // The camera sits 6 units up and 30 back and tilts down toward a point 1 unit above
            // the origin, so the hall at z 27 lies straight ahead.
            cameraObject.transform.LookAt(new Vector3(0f, 1f, 0f));

            Placeholders.Block("Menu Ground", null, new Vector3(0f, -0.5f, 20f), new Vector3(400f, 1f, 200f), new Color(0.35f, 0.62f, 0.3f));

            Transform city = new GameObject("Blockville City").transform;
            // Taking blocks as centred on their position, the hall spans y 0 to 16 and z 22 to 32.
            // The entrance at z 21.4 then stands just in front of the front face at ground level,
            // and the web anchors sit on the front roof edge at y 16, 8 units either side of the
            // middle.
            Transform hall = Placeholders.Block("City Hall", city, new Vector3(0f, 8f, 27f), new Vector3(20f, 16f, 10f), new Color(0.8f, 0.78f, 0.72f)).transform;
            Transform entrance = new GameObject("Building Entrance").transform;
            // Parenting comes first and the world position after it, so the child follows the hall
            // yet starts at an exact world point.
            entrance.SetParent(hall, false);
            entrance.position = new Vector3(0f, 0f, 21.4f);
            Transform webLeft = new GameObject("Spider Web Anchor Left").transform;
            webLeft.SetParent(hall, false);
            webLeft.position = new Vector3(-8f, 16f, 22f);
            Transform webRight = new GameObject("Spider Web Anchor Right").transform;
            webRight.SetParent(hall, false);
            webRight.position = new Vector3(8f, 16f, 22f);

            // Side-on to the camera, so a drag across the screen swings it.
            Placeholders.HingedDoor("Menu Door", null, new Vector3(-13f, 1.15f, 9f), 90f, -100f, 100f);

            GameObject sunObject = new GameObject("Cube Sun");
            // While the object is inactive, FixedCubeSun's Awake and OnEnable wait, so they first
            // run after fixedWorldPosition is assigned.
            sunObject.SetActive(false);
            Placeholders.Part("Cube Sun Visual", sunObject.transform, Vector3.zero, Vector3.one, new Color(1f, 0.93f, 0.6f));
            sunObject.AddComponent<FixedCubeSun>().fixedWorldPosition = new Vector3(600f, 1400f, 2600f);
            sunObject.SetActive(true);

            Transform templates = new GameObject("Menu Templates").transform;
            GameObject directorObject = new GameObject("Main Menu Chaos Director");
            // As with the sun, the director's Awake and OnEnable wait until every reference below
            // is set, at SetActive(true).
            directorObject.SetActive(false);
            MainMenuChaosDirector director = directorObject.AddComponent<MainMenuChaosDirector>();
            director.menuCamera = camera;
            director.buildingEntrance = entrance;
            director.spiderWebAnchorLeft = webLeft;
            director.spiderWebAnchorRight = webRight;
            director.chickenTemplate = Placeholders.Template(Placeholders.Chicken("Chicken Template").gameObject, templates);
            director.bobTemplate = Placeholders.Template(Placeholders.Bob("BOB Template").gameObject, templates);
            director.coyoteTemplate = Placeholders.Template(Placeholders.Quadruped("Coyote Template").gameObject, templates);
            director.dummyTemplate = Placeholders.Template(Placeholders.Humanoid("Crash Test Dummy Template", new Color(0.95f, 0.8f, 0.2f)), templates).transform;
            director.ghostTemplate = Placeholders.Template(Placeholders.Humanoid("Ghost Template", new Color(0.92f, 0.95f, 1f)), templates).transform;
            director.syrelorTemplate = Placeholders.Template(Placeholders.Humanoid("Syrelor Template", new Color(0.45f, 0.2f, 0.7f)), templates).transform;
            director.cynetraTemplate = Placeholders.Template(Placeholders.Humanoid("Cynetra Template", new Color(0.15f, 0.7f, 0.75f)), templates).transform;
            // One entry per name in Placeholders.CharacterNames, each template tinted by its index
            // through Placeholders.Tint.
            director.characters = Placeholders.CharacterNames.Select((name, i) => new MainMenuChaosDirector.NamedCharacter
            {
                name = name,
                template = Placeholders.Template(Placeholders.Humanoid(name + " Template", Placeholders.Tint(i)), templates).transform
            }).ToArray();
            directorObject.SetActive(true);
        }
    }
}
