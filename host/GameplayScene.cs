/*
 * Builds the PlayerMovementTest world in code. Build makes seven islands as root objects, then the
 * start island's props and chickens, the pause menu, the keyboard player with its chat, and an
 * inactive Gameplay Systems object that receives the character menu, NPC spawner, split screen,
 * world-fall manager and resident population before it is activated. Objects whose scripts need
 * fields are kept inactive until those fields are set, so the scripts wake with their references
 * already in place. Later steps find islands by name with GameObject.Find, so the islands must be
 * built first.
 */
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

        /// <summary>
        /// PlayableCharacters is de-duplicated, so each name has exactly one index, and
        /// characterTemplates[i], the selection options, the spawn menu entries and the residents
        /// all depend on that index pairing a name with its template.
        /// </summary>
        public static void Build()
        {
            // Island takes the point of the top surface: the start island's ground tops out at y
            // 0, so things placed at y 0.05 stand just above it, while the Neighborhood island's
            // top is at y 2.5.
            Transform start = Island("Green Movement Test Platform", new Vector3(0f, 0f, 0f), new Vector3(40f, 2f, 40f), new Color(0.3f, 0.75f, 0.3f));
            Island("Neighborhood Island", new Vector3(45f, 2.5f, 0f), new Vector3(34f, 2f, 34f), new Color(0.45f, 0.7f, 0.4f));
            Island("Snowy Tundra Island", new Vector3(-75f, 2.5f, 0f), new Vector3(44f, 2f, 44f), new Color(0.92f, 0.95f, 1f));
            Island("Farm and Forest Island", new Vector3(0f, 4f, -102f), new Vector3(50f, 2f, 50f), new Color(0.4f, 0.6f, 0.25f));
            Island("Desert Island", new Vector3(0f, 0f, 80f), new Vector3(44f, 2f, 44f), new Color(0.93f, 0.82f, 0.5f));
            Island("Floating Island", new Vector3(90f, 18f, 80f), new Vector3(36f, 2f, 36f), new Color(0.5f, 0.8f, 0.55f));
            Island("Blockville City", new Vector3(-80f, 0f, 80f), new Vector3(50f, 2f, 50f), new Color(0.6f, 0.6f, 0.62f));

            // The start island's props around the player, who starts at the centre facing +z: a
            // step ahead to jump onto, a wall to the left to walk into and hang from, a light box on
            // a shelf to the right at hand height, and a hinged door behind on the left.
            Placeholders.Block("Step", start, new Vector3(0f, 0.2f, 8f), new Vector3(4f, 0.4f, 3f), new Color(0.6f, 0.6f, 0.6f));
            // Block places by world position and parents while keeping it; the start island sits
            // at the origin, so these world positions are also its local ones.
            Placeholders.Block("Climbing Wall", start, new Vector3(-8f, 2f, 0f), new Vector3(1f, 4f, 6f), new Color(0.55f, 0.5f, 0.45f));
            Placeholders.Block("Shelf", start, new Vector3(3f, 0.5f, 0f), new Vector3(2f, 1f, 2f), new Color(0.45f, 0.35f, 0.25f));
            // The shelf's top is at 0.5 + 0.5 = 1.0 and the box's half height is 0.4, so at y 1.4
            // the box rests exactly on the shelf; its 5 kg Rigidbody lets it be moved.
            GameObject box = Placeholders.Block("Light Box", start, new Vector3(3f, 1.4f, 0f), new Vector3(0.8f, 0.8f, 0.8f), new Color(0.85f, 0.6f, 0.3f));
            box.AddComponent<Rigidbody>().mass = 5f;
            // Placed behind the player on the left at (-4, 1.15, -6) with yaw 0, and limited to
            // swing between -100 and 100 degrees about its hinge.
            Placeholders.HingedDoor("Start Door", start, new Vector3(-4f, 1.15f, -6f), 0f, -100f, 100f);

            // Each chicken comes inactive from Placeholders.Chicken, so it is moved onto the start
            // island before SetActive wakes its ChaosChicken.
            foreach (Vector3 spot in new[] { new Vector3(10f, 0.05f, 12f), new Vector3(12f, 0.05f, 10f) })
            {
                ChaosChicken chicken = Placeholders.Chicken("Chicken");
                chicken.transform.position = spot;
                chicken.gameObject.SetActive(true);
            }

            // The pause menu wakes before the player, so each frame it looks at the chat before the
            // chat takes that frame's Escape.
            BlockyPauseMenu pause = new GameObject("Pause Menu").AddComponent<BlockyPauseMenu>();
            // The templates holder gathers every inactive template made below. The player is built
            // before the systems because the selection menu, the spawner and split screen all take
            // it as a field.
            Transform templates = new GameObject("Character Templates").transform;
            PlayerMovementTest player = KeyboardPlayer(new Vector3(0f, 0.05f, 0f), templates);

            GameObject systems = new GameObject("Gameplay Systems");
            // Gameplay Systems stays inactive while the cross-references between selection,
            // spawner, split screen, pause menu and population are filled in, and is activated
            // once, after the residents are assigned.
            systems.SetActive(false);
            // Each template is tinted with Tint(i), so characters next to each other in the list
            // get different colours.
            Transform[] characterTemplates = PlayableCharacters.Select((name, i) =>
                Placeholders.Template(Placeholders.Humanoid(name + " Template", Placeholders.Tint(i)), templates).transform).ToArray();
            CharacterSelectionMenu selection = systems.AddComponent<CharacterSelectionMenu>();
            selection.player = player;
            selection.options = PlayableCharacters.Select((name, i) => new CharacterSelectionMenu.CharacterOption
            {
                displayName = name,
                template = characterTemplates[i]
            }).ToArray();
            // The selection menu, split screen and pause menu share this one spawner, and the
            // selection menu and split screen also refer to each other.
            NPCSpawner spawner = Spawner(systems, player, templates, characterTemplates);
            selection.npcSpawner = spawner;
            SplitScreenPlayers split = systems.AddComponent<SplitScreenPlayers>();
            split.keyboardPlayer = player;
            split.characterSelector = selection;
            split.npcSpawner = spawner;
            selection.splitScreen = split;
            pause.characterSelector = selection;
            pause.splitScreen = split;
            pause.npcSpawner = spawner;
            systems.AddComponent<WorldFallManager>();
            NaturalNPCPopulation population = systems.AddComponent<NaturalNPCPopulation>();
            population.spawner = spawner;
            // Each resident's position is local to its home island. Each name must appear in
            // PlayableCharacters, because its template comes from that name's index.
            population.residents = new[]
            {
                Resident("Police", "Neighborhood Square", "Neighborhood Island", new Vector3(-6f, 0.05f, 4f)),
                Resident("Robber", "Neighborhood Alley", "Neighborhood Island", new Vector3(6f, 0.05f, -4f)),
                Resident("Zombie", "City Plaza", "Blockville City", new Vector3(0f, 0.05f, 0f)),
                Resident("Tux", "City Corner", "Blockville City", new Vector3(12f, 0.05f, 10f)),
                Resident("Farmer", "Farm Field", "Farm and Forest Island", new Vector3(-10f, 0.05f, 8f)),
            };
            systems.SetActive(true);
            // Creatures and Vehicles both find islands by name, so they run only after every
            // island exists.
            Creatures();
            Vehicles(start);

            // The overview camera is held inactive until its target, the snowy island found by
            // name, has been assigned.
            GameObject overview = new GameObject("Mountain Overview Camera");
            overview.SetActive(false);
            overview.AddComponent<Camera>().farClipPlane = 2000f;
            overview.AddComponent<MountainOrbitCamera>().target = GameObject.Find("Snowy Tundra Island").transform;
            overview.SetActive(true);

            // Uses characterTemplates from Build, so it can only be called once that array exists;
            // the home island is looked up by name on each call.
            NaturalNPCPopulation.Resident Resident(string character, string location, string island, Vector3 localPosition) => new NaturalNPCPopulation.Resident
            {
                characterName = character,
                locationName = location,
                template = characterTemplates[System.Array.IndexOf(PlayableCharacters, character)],
                homeIsland = GameObject.Find(island).transform,
                localPosition = localPosition,
            };
        }

        /// <summary>The NPC spawner with its templates, and its menu: every character of the shared list and the five creatures.</summary>
        static NPCSpawner Spawner(GameObject systems, PlayerMovementTest player, Transform templates, Transform[] characterTemplates)
        {
            // The spawner follows the keyboard player's transform; each creature template is made
            // inactive and parked under the templates holder.
            NPCSpawner spawner = systems.AddComponent<NPCSpawner>();
            spawner.player = player.transform;
            spawner.npcVisualTemplate = Placeholders.Template(Placeholders.Humanoid("Crash Test Dummy Template", new Color(0.95f, 0.8f, 0.2f)), templates).transform;
            spawner.chickenTemplate = Placeholders.Template(Placeholders.Chicken("Chicken Template").gameObject, templates);
            spawner.squishCubeTemplate = Placeholders.Template(Placeholders.SquishCube("Squish Cube Template").gameObject, templates);
            spawner.voidJellyTemplate = Placeholders.Template(Placeholders.VoidJelly("Void Jelly Template").gameObject, templates);
            spawner.bobTemplate = Placeholders.Template(Placeholders.Bob("BOB Template").gameObject, templates);
            spawner.coyoteTemplate = Placeholders.Template(Placeholders.Quadruped("Coyote Template").gameObject, templates);
            NPCSpawnMenu menu = new GameObject("NPC Spawn Menu").AddComponent<NPCSpawnMenu>();
            menu.spawner = spawner;
            // The menu lists the playable characters first, in the same order and with the same
            // templates as the selection menu, then five creature entries that set a flag instead
            // of a template.
            menu.options = PlayableCharacters.Select((name, i) => new NPCSpawnMenu.SpawnOption { displayName = name, template = characterTemplates[i] })
                .Concat(new[]
                {
                    new NPCSpawnMenu.SpawnOption { displayName = "Chicken", chicken = true },
                    new NPCSpawnMenu.SpawnOption { displayName = "Squish Cube", squishCube = true },
                    new NPCSpawnMenu.SpawnOption { displayName = "Void Jelly", voidJelly = true },
                    new NPCSpawnMenu.SpawnOption { displayName = "BOB", bob = true },
                    new NPCSpawnMenu.SpawnOption { displayName = "Coyote", coyote = true },
                }).ToArray();
            spawner.spawnMenu = menu;
            return spawner;
        }

        /// <summary>
        /// The creatures: the Yeti in its cave on the snowy island, the forest coyote in its den, the
        /// sand worm, the floating island's squish cube and void jelly, and the rare BOB.
        /// </summary>
        static void Creatures()
        {
            Transform snow = GameObject.Find("Snowy Tundra Island").transform;
            Color rock = new Color(0.5f, 0.52f, 0.56f);
            // A tunnel into the island's west end: the Yeti's home at its back, the mouth 18 units
            // away (YetiHunter's own default), so the guard zone (13) stays inside and a chase
            // that leaves by the mouth gets past the 17 units within which it turns back to it.
            Placeholders.Block("Yeti Cave Back Wall", snow, new Vector3(-97f, 5f, 0f), new Vector3(1f, 5f, 12f), rock);
            // The walls, 5 tall and centred at y 5, run from the ground top at 2.5 up to 7.5,
            // where the 1-thick roof at y 8 begins. The side walls span x -96.5 to -76.5 at z ±6,
            // which leaves an 11-wide tunnel.
            Placeholders.Block("Yeti Cave North Wall", snow, new Vector3(-86.5f, 5f, 6f), new Vector3(20f, 5f, 1f), rock);
            Placeholders.Block("Yeti Cave South Wall", snow, new Vector3(-86.5f, 5f, -6f), new Vector3(20f, 5f, 1f), rock);
            Placeholders.Block("Yeti Cave Roof", snow, new Vector3(-86.5f, 8f, 0f), new Vector3(21f, 1f, 13f), rock);
            Transform entrance = new GameObject("Yeti Cave Entrance").transform;
            entrance.SetParent(snow, false);
            // The position is set after parenting, so the mouth sits at world x -76, just past the
            // walls' open end; from the Yeti at x -94 that is 18 units.
            entrance.position = new Vector3(-76f, 2.5f, 0f);
            YetiHunter yeti = Placeholders.Yeti("Yeti");
            yeti.caveEntrance = entrance;
            // The Yeti stands at y 2.55, just above the ground; a yaw of 90 turns the root's +z to
            // +x, so it faces the mouth.
            Place(yeti, new Vector3(-94f, 2.55f, 0f), 90f);

            // The coyote's den, made as the Yeti's cave: home at its back, the mouth 18 units inland.
            Transform forest = GameObject.Find("Farm and Forest Island").transform;
            // The forest island's ground top is at y 4, so walls centred at 6.5 run from 4 to 9
            // under the roof at 9.5. The side walls at x 6 and 18 span z -120.5 to -100.5.
            Placeholders.Block("Coyote Den Back Wall", forest, new Vector3(12f, 6.5f, -121f), new Vector3(12f, 5f, 1f), rock);
            Placeholders.Block("Coyote Den West Wall", forest, new Vector3(6f, 6.5f, -110.5f), new Vector3(1f, 5f, 20f), rock);
            Placeholders.Block("Coyote Den East Wall", forest, new Vector3(18f, 6.5f, -110.5f), new Vector3(1f, 5f, 20f), rock);
            Placeholders.Block("Coyote Den Roof", forest, new Vector3(12f, 9.5f, -110.5f), new Vector3(13f, 1f, 21f), rock);
            Transform den = new GameObject("Coyote Den Entrance").transform;
            den.SetParent(forest, false);
            den.position = new Vector3(12f, 4f, -100f);
            YetiHunter coyote = Placeholders.Quadruped("Forest Coyote");
            coyote.caveEntrance = den;
            // The coyote's home at z -118 lies 18 units from the mouth at z -100, and yaw 0 faces
            // it along +z toward the opening.
            Place(coyote, new Vector3(12f, 4.05f, -118f), 0f);
            // The sand worm goes at the desert island's top centre, the squish cube just above the
            // floating island's top at 18, the jelly 3 units over it, and BOB on the start island.
            Place(Placeholders.SandWorm("Sand Worm"), new Vector3(0f, 0f, 80f), 0f);
            Place(Placeholders.SquishCube("Floating Island Squish Cube"), new Vector3(84f, 18.05f, 74f), 0f);
            Place(Placeholders.VoidJelly("Floating Island Void Jelly"), new Vector3(96f, 21f, 86f), 0f);
            Place(Placeholders.Bob("Rare BOB"), new Vector3(15f, 0f, 15f), 0f);
        }

        /// <summary>
        /// The vehicles, the ocean and the street props: a car in its garage on the start island
        /// with a snowman on its road and a witness of the two; the ocean all round below the
        /// islands; a boat at a dock off the start island's south edge; a trolley on a rail along
        /// the island's east side; and a plane on the floating island's runway.
        /// </summary>
        static void Vehicles(Transform start)
        {
            // The garage's side walls at x -14 and -10 and its back wall at z -17.5 enclose a bay
            // 7 deep that opens at z -10.5, where the 3.6-wide door fills the gap between the
            // walls' inner faces.
            Color wall = new Color(0.7f, 0.68f, 0.62f);
            Placeholders.Block("Garage West Wall", start, new Vector3(-14f, 1.5f, -14f), new Vector3(0.4f, 3f, 7f), wall);
            Placeholders.Block("Garage East Wall", start, new Vector3(-10f, 1.5f, -14f), new Vector3(0.4f, 3f, 7f), wall);
            Placeholders.Block("Garage Back Wall", start, new Vector3(-12f, 1.5f, -17.5f), new Vector3(4.4f, 3f, 0.4f), wall);
            Placeholders.Block("Garage Roof", start, new Vector3(-12f, 3.1f, -14f), new Vector3(4.4f, 0.2f, 7.4f), wall);
            GameObject door = Placeholders.Block("Garage Door", start, new Vector3(-12f, 1.4f, -10.5f), new Vector3(3.6f, 2.8f, 0.2f), new Color(0.8f, 0.3f, 0.2f));
            door.AddComponent<AutomaticGarageDoor>();

            // Body returns the car inactive, so its 900 kg Rigidbody, DriveableCar and
            // CarImpactBreaker are all added before it wakes. With half its height being 0.55, a
            // centre at y 0.56 leaves its bottom just above the floor.
            GameObject carObject = Placeholders.Body("Red Car", new Vector3(-12f, 0.56f, -14f), new Vector3(1.9f, 1.1f, 3.6f), new Color(0.85f, 0.1f, 0.1f));
            carObject.AddComponent<Rigidbody>().mass = 900f;
            DriveableCar car = carObject.AddComponent<DriveableCar>();
            carObject.AddComponent<CarImpactBreaker>();
            carObject.SetActive(true);

            // At x -12 the snowman is in line with the garage bay, 12.5 units out from the door,
            // and the witness is given both the car and the snowman.
            BreakableStreetProp snowman = new GameObject("Snowman").AddComponent<BreakableStreetProp>();
            snowman.transform.SetParent(start, false);
            snowman.transform.position = new Vector3(-12f, 0f, 2f);
            // A collider centred at 0.9 and 1.8 tall covers the three parts, from the base at 0 up
            // to the head's top at 1.75.
            snowman.gameObject.AddComponent<BoxCollider>().center = new Vector3(0f, 0.9f, 0f);
            snowman.GetComponent<BoxCollider>().size = new Vector3(1.2f, 1.8f, 1.2f);
            Color snow = new Color(0.97f, 0.97f, 1f);
            Placeholders.Part("Snowman Base", snowman.transform, new Vector3(0f, 0.4f, 0f), Vector3.one * 0.8f, snow);
            Placeholders.Part("Snowman Middle", snowman.transform, new Vector3(0f, 1.05f, 0f), Vector3.one * 0.6f, snow);
            Placeholders.Part("Snowman Head", snowman.transform, new Vector3(0f, 1.55f, 0f), Vector3.one * 0.4f, snow);
            ManualDriveWitness witness = new GameObject("Manual Drive Witness").AddComponent<ManualDriveWitness>();
            witness.car = car;
            witness.snowman = snowman;

            // The surface lies at -17.75 + 12.25 = -5.5 and the bottom at -30, and the 24.5-tall
            // collider spans exactly that column. No BoxCollider is added here, so the one fetched
            // is expected to arrive with OceanWaterPhysics.
            GameObject ocean = new GameObject("Ocean");
            ocean.SetActive(false);
            ocean.transform.position = new Vector3(0f, -17.75f, 0f);
            OceanWaterPhysics water = ocean.AddComponent<OceanWaterPhysics>();
            ocean.GetComponent<BoxCollider>().size = new Vector3(600f, 24.5f, 600f);
            Placeholders.Part("Ocean Surface", ocean.transform, new Vector3(0f, 12.25f, 0f), new Vector3(600f, 0.01f, 600f), new Color(0.1f, 0.35f, 0.7f));
            Placeholders.Part("Ocean Bottom", ocean.transform, new Vector3(0f, -12.25f, 0f), new Vector3(600f, 0.01f, 600f), new Color(0.05f, 0.1f, 0.2f));
            ocean.SetActive(true);

            // The start island's edge is at z -20, so the 10-long dock reaches from -20 to -30;
            // its top, at -4.8, stands above the water surface at -5.5.
            Placeholders.Block("Boat Dock", start, new Vector3(0f, -5.3f, -25f), new Vector3(4f, 1f, 10f), new Color(0.5f, 0.35f, 0.2f));
            GameObject boatObject = new GameObject("Boat");
            boatObject.SetActive(false);
            // The dock spans x -2 to 2, so a 2.4-wide hull at x 4.4 floats beside it. Its 0.8
            // height, from -5.75 to -4.95, straddles the surface.
            boatObject.transform.position = new Vector3(4.4f, -5.35f, -26f);
            boatObject.AddComponent<DriveableBoat>();
            boatObject.GetComponent<BoxCollider>().size = new Vector3(2.4f, 0.8f, 5f);
            Placeholders.Part("Hull", boatObject.transform, Vector3.zero, new Vector3(2.4f, 0.8f, 5f), new Color(0.95f, 0.95f, 0.9f));
            // The propeller sits 0.1 behind the hull's rear face at z -2.5. The verifier is added
            // once the boat's parts and fields are in place, just before activation.
            boatObject.GetComponent<DriveableBoat>().propeller = Placeholders.Part("Boat Propeller", boatObject.transform, new Vector3(0f, -0.3f, -2.6f), new Vector3(0.6f, 0.6f, 0.1f), Color.black).transform;
            boatObject.AddComponent<BoatRuntimeVerifier>();
            boatObject.SetActive(true);

            // The track is 30 long and spans z -15 to 15. Limits of ±14 keep the 1.8-long trolley,
            // whose half length is 0.9, on it, because 14 + 0.9 < 15. The rail's origin is at z 0,
            // so local and world z agree.
            Transform rail = new GameObject("Mine Rail").transform;
            rail.position = new Vector3(16f, 0f, 0f);
            Placeholders.Part("Rail Track", rail, new Vector3(0f, 0.02f, 0f), new Vector3(1.2f, 0.04f, 30f), new Color(0.3f, 0.3f, 0.3f));
            GameObject trolley = Placeholders.Body("Mine Trolley", new Vector3(16f, 0.45f, 0f), new Vector3(1.2f, 0.8f, 1.8f), new Color(0.45f, 0.3f, 0.2f));
            // Parenting keeps the world position, so the trolley ends up at local (0, 0.45, 0) on
            // the rail, with its bottom 0.05 above the track base.
            trolley.transform.SetParent(rail, true);
            trolley.AddComponent<Rigidbody>();
            DriveableMinecart minecart = trolley.AddComponent<DriveableMinecart>();
            minecart.rideable = true;
            minecart.railMinimumZ = -14f;
            minecart.railMaximumZ = 14f;
            minecart.seat = new GameObject("Trolley Seat").transform;
            minecart.seat.SetParent(trolley.transform, false);
            minecart.seat.localPosition = new Vector3(0f, 0.3f, 0f);
            trolley.SetActive(true);

            // The runway's top is at 18.1 + 0.1 = 18.2. The plane's collider is 1.5 tall and
            // centred at 18.95, so its bottom rests exactly on the runway, near the runway's west
            // end at x 75.
            Transform floating = GameObject.Find("Floating Island").transform;
            Placeholders.Block("Plane Runway", floating, new Vector3(90f, 18.1f, 70f), new Vector3(30f, 0.2f, 6f), new Color(0.25f, 0.25f, 0.28f));
            GameObject planeObject = new GameObject("Plane");
            planeObject.SetActive(false);
            planeObject.transform.position = new Vector3(79f, 18.95f, 70f);
            FlyablePlane plane = planeObject.AddComponent<FlyablePlane>();
            planeObject.GetComponent<BoxCollider>().size = new Vector3(5f, 1.5f, 4f);
            plane.planeVisual = new GameObject("Plane Visual").transform;
            plane.planeVisual.SetParent(planeObject.transform, false);
            Color paint = new Color(0.9f, 0.75f, 0.2f);
            Placeholders.Part("Fuselage", plane.planeVisual, Vector3.zero, new Vector3(1f, 1f, 4f), paint);
            Placeholders.Part("Wings", plane.planeVisual, new Vector3(0f, 0.2f, 0.3f), new Vector3(5f, 0.1f, 1f), paint);
            // The propeller sits just ahead of the fuselage's front face at z 2. The seats are
            // children of the visual, so riders follow it.
            plane.propeller = Placeholders.Part("Plane Propeller", plane.planeVisual, new Vector3(0f, 0f, 2.05f), new Vector3(1.4f, 0.15f, 0.05f), Color.black).transform;
            plane.seat = new GameObject("Pilot Seat").transform;
            plane.seat.SetParent(plane.planeVisual, false);
            plane.seat.localPosition = new Vector3(0f, 0.2f, 0.4f);
            plane.rearSeat = new GameObject("Rear Seat").transform;
            plane.rearSeat.SetParent(plane.planeVisual, false);
            plane.rearSeat.localPosition = new Vector3(0f, 0.2f, -0.8f);
            planeObject.SetActive(true);
        }

        /// <summary>
        /// Position and yaw are set together before activation, so the creature's scripts wake
        /// already in their final pose.
        /// </summary>
        static void Place(Component creature, Vector3 position, float yaw)
        {
            creature.transform.SetPositionAndRotation(position, Quaternion.Euler(0f, yaw, 0f));
            creature.gameObject.SetActive(true);
        }

        static Transform Form(string name, Color color, Transform templates) =>
            Placeholders.Template(Placeholders.Humanoid(name + " Form Template", color), templates).transform;

        /// <summary>An island: a root object whose top surface is at the given point, with its ground block.</summary>
        static Transform Island(string name, Vector3 top, Vector3 size, Color color)
        {
            Transform island = new GameObject(name).transform;
            island.position = top;
            // The ground is centred half its height below the top, so its upper face sits at the
            // island origin: for the start island, a height of 2 puts the centre at y -1 and the
            // top at y 0.
            Placeholders.Block(name + " Ground", island, top + Vector3.down * (size.y * 0.5f), size, color);
            return island;
        }

        /// <summary>
        /// The keyboard player: CharacterController, PlayerMovementTest, a humanoid visual, a camera
        /// pivot whose camera sits behind it, and its chat with the forms the codes give.
        /// </summary>
        static PlayerMovementTest KeyboardPlayer(Vector3 position, Transform templates)
        {
            // The root is kept inactive until PlayerMovementTest and PrivatePlayerChat have their
            // fields, and is activated last.
            GameObject root = new GameObject("Player");
            root.SetActive(false);
            root.transform.position = position;
            root.tag = "Player";
            Placeholders.Standing(root, 0.4f, 2f);
            Transform visual = Placeholders.Humanoid("Player Visual", new Color(0.2f, 0.45f, 0.85f)).transform;
            visual.SetParent(root.transform, false);
            Transform pivot = new GameObject("Camera Pivot").transform;
            pivot.SetParent(root.transform, false);
            pivot.localPosition = new Vector3(0f, 1.6f, 0f);
            GameObject cameraObject = new GameObject("Player Camera");
            cameraObject.transform.SetParent(pivot, false);
            // The camera sits at the pivot's height of 1.6 plus 0.6, so 2.2 above the feet, and 5
            // units back along -z, behind a player who faces +z.
            cameraObject.transform.localPosition = new Vector3(0f, 0.6f, -5f);
            cameraObject.AddComponent<Camera>().farClipPlane = 2000f;
            cameraObject.AddComponent<AudioListener>();
            // The MainCamera tag makes this the camera that Camera.main returns.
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
