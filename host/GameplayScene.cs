using System.Linq;
using UnityEngine;

namespace Blockville.Host
{
    /// <summary>
    /// The gameplay scene "PlayerMovementTest": the islands as root objects, the keyboard player with
    /// its camera, the character choice, split screen, the world-fall respawn and the start
    /// island's props.
    /// </summary>
    public static class GameplayScene
    {
        /// <summary>The characters a player may be: the shared list and the ability characters.</summary>
        public static readonly string[] PlayableCharacters =
            Placeholders.CharacterNames.Concat(new[] { "Batman", "Mandalorian", "Syrelor", "Cynetra" }).Distinct().ToArray();

        public static void Build()
        {
            Transform start = Island("Green Movement Test Platform", new Vector3(0f, 0f, 0f), new Vector3(40f, 2f, 40f), new Color(0.3f, 0.75f, 0.3f));
            Island("Neighborhood Island", new Vector3(45f, 2.5f, 0f), new Vector3(34f, 2f, 34f), new Color(0.45f, 0.7f, 0.4f));
            Island("Snowy Tundra Island", new Vector3(-75f, 2.5f, 0f), new Vector3(44f, 2f, 44f), new Color(0.92f, 0.95f, 1f));
            Island("Farm and Forest Island", new Vector3(0f, 4f, -102f), new Vector3(50f, 2f, 50f), new Color(0.4f, 0.6f, 0.25f));
            Island("Desert Island", new Vector3(0f, 0f, 80f), new Vector3(44f, 2f, 44f), new Color(0.93f, 0.82f, 0.5f));
            Island("Floating Island", new Vector3(90f, 18f, 80f), new Vector3(36f, 2f, 36f), new Color(0.5f, 0.8f, 0.55f));
            Island("Blockville City", new Vector3(-80f, 0f, 80f), new Vector3(50f, 2f, 50f), new Color(0.6f, 0.6f, 0.62f));

            // The start island's props around the player, who starts at the centre facing +z: a
            // step ahead to jump onto, a wall to the left to walk into and hang from, a light box on
            // a shelf to the right at hand height, and a hinged door behind.
            Placeholders.Block("Step", start, new Vector3(0f, 0.2f, 8f), new Vector3(4f, 0.4f, 3f), new Color(0.6f, 0.6f, 0.6f));
            Placeholders.Block("Climbing Wall", start, new Vector3(-8f, 2f, 0f), new Vector3(1f, 4f, 6f), new Color(0.55f, 0.5f, 0.45f));
            Placeholders.Block("Shelf", start, new Vector3(3f, 0.5f, 0f), new Vector3(2f, 1f, 2f), new Color(0.45f, 0.35f, 0.25f));
            GameObject box = Placeholders.Block("Light Box", start, new Vector3(3f, 1.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f), new Color(0.85f, 0.6f, 0.3f));
            box.AddComponent<Rigidbody>().mass = 5f;
            Placeholders.HingedDoor("Start Door", start, new Vector3(0f, 1.15f, -6f), 0f, -100f, 100f);

            foreach (Vector3 spot in new[] { new Vector3(10f, 0.05f, 12f), new Vector3(12f, 0.05f, 10f) })
            {
                ChaosChicken chicken = Placeholders.Chicken("Chicken");
                chicken.transform.position = spot;
                chicken.gameObject.SetActive(true);
            }

            Transform templates = new GameObject("Character Templates").transform;
            PlayerMovementTest player = KeyboardPlayer(new Vector3(0f, 0.05f, 0f), templates);

            GameObject systems = new GameObject("Gameplay Systems");
            systems.SetActive(false);
            CharacterSelectionMenu selection = systems.AddComponent<CharacterSelectionMenu>();
            selection.player = player;
            selection.options = PlayableCharacters.Select((name, i) => new CharacterSelectionMenu.CharacterOption
            {
                displayName = name,
                template = Placeholders.Template(Placeholders.Humanoid(name + " Template", Placeholders.Tint(i)), templates).transform
            }).ToArray();
            SplitScreenPlayers split = systems.AddComponent<SplitScreenPlayers>();
            split.keyboardPlayer = player;
            split.characterSelector = selection;
            selection.splitScreen = split;
            BlockyPauseMenu pause = systems.AddComponent<BlockyPauseMenu>();
            pause.characterSelector = selection;
            pause.splitScreen = split;
            systems.AddComponent<WorldFallManager>();
            systems.SetActive(true);
        }

        static Transform Form(string name, Color color, Transform templates) =>
            Placeholders.Template(Placeholders.Humanoid(name + " Form Template", color), templates).transform;

        /// <summary>An island: a root object whose top surface is at the given point, with its ground block.</summary>
        static Transform Island(string name, Vector3 top, Vector3 size, Color color)
        {
            Transform island = new GameObject(name).transform;
            island.position = top;
            Placeholders.Block(name + " Ground", island, top + Vector3.down * (size.y * 0.5f), size, color);
            return island;
        }

        /// <summary>
        /// The keyboard player: CharacterController, PlayerMovementTest, a humanoid visual, a camera
        /// pivot whose camera sits behind it, and its chat with the forms the codes give.
        /// </summary>
        static PlayerMovementTest KeyboardPlayer(Vector3 position, Transform templates)
        {
            GameObject root = new GameObject("Player");
            root.SetActive(false);
            root.transform.position = position;
            root.tag = "Player";
            CharacterController controller = root.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, 1f, 0f);
            controller.height = 2f;
            controller.radius = 0.4f;
            Transform visual = Placeholders.Humanoid("Player Visual", new Color(0.2f, 0.45f, 0.85f)).transform;
            visual.SetParent(root.transform, false);
            Transform pivot = new GameObject("Camera Pivot").transform;
            pivot.SetParent(root.transform, false);
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            GameObject cameraObject = new GameObject("Player Camera");
            cameraObject.transform.SetParent(pivot, false);
            cameraObject.transform.localPosition = new Vector3(0f, 0.6f, -5f);
            cameraObject.AddComponent<Camera>().farClipPlane = 2000f;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.tag = "MainCamera";
            PlayerMovementTest player = root.AddComponent<PlayerMovementTest>();
            player.visual = visual;
            player.cameraPivot = pivot;
            PrivatePlayerChat chat = root.AddComponent<PrivatePlayerChat>();
            chat.player = player;
            chat.ghostTemplate = Form("Ghost", new Color(0.92f, 0.95f, 1f), templates);
            chat.dummyTemplate = Form("Crash Test Dummy", new Color(0.95f, 0.8f, 0.2f), templates);
            chat.syrelorTemplate = Form("Syrelor", new Color(0.45f, 0.2f, 0.7f), templates);
            chat.cynetraTemplate = Form("Cynetra", new Color(0.15f, 0.7f, 0.75f), templates);
            root.SetActive(true);
            return player;
        }
    }
}
