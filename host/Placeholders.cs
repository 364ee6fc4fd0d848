using UnityEngine;

namespace Blockville.Host
{
    /// <summary>
    /// Blank placeholder art: bodies and props made of cubes, named as the game's code looks them
    /// up. One maker per kind of body, shared by every scene.
    /// </summary>
    public static class Placeholders
    {
        /// <summary>The characters of the shared list, as the menus and events name them.</summary>
        public static readonly string[] CharacterNames =
        {
            "Police", "Robber", "PixelRunner", "Tessa", "Frog Suit", "Wren", "Nora", "Farmer", "Zombie", "Tux", "Spider-Man"
        };

        static Mesh cube;

        /// <summary>A different colour for each index, so the bodies of a list tell apart.</summary>
        public static Color Tint(int index) => new Color(0.25f + 0.7f * ((index * 37) % 10) / 10f, 0.25f + 0.7f * ((index * 53) % 10) / 10f, 0.25f + 0.7f * ((index * 71) % 10) / 10f);

        static Mesh CubeMesh => cube ??= StandInEngine.Asset(() => GameObject.CreatePrimitive(PrimitiveType.Cube)).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>A cube with a renderer of that colour and no collider.</summary>
        public static GameObject Part(string name, Transform parent, Vector3 localPosition, Vector3 localScale, Color color = default)
        {
            GameObject part = new GameObject(name);
            part.AddComponent<MeshFilter>().sharedMesh = CubeMesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = color.a > 0f ? color : Color.white };
            if (parent != null) part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            return part;
        }

        /// <summary>A cube with a renderer and a box collider at a world position and size: ground, walls, props.</summary>
        public static GameObject Block(string name, Transform parent, Vector3 position, Vector3 size, Color color = default)
        {
            GameObject block = Part(name, null, position, size, color);
            block.AddComponent<BoxCollider>();
            if (parent != null) block.transform.SetParent(parent, true);
            return block;
        }

        /// <summary>
        /// A body for a vehicle: an unscaled root (so riders on its seats keep their size) with a box
        /// collider of that size and its cube inside. It comes inactive for its scripts to be set up.
        /// </summary>
        public static GameObject Body(string name, Vector3 position, Vector3 size, Color color)
        {
            GameObject root = Inactive(name);
            root.transform.position = position;
            root.AddComponent<BoxCollider>().size = size;
            Part(name + " Mesh", root.transform, Vector3.zero, size, color);
            return root;
        }

        /// <summary>
        /// A humanoid about 1.9 units tall with its feet at the pivot, modelled as the game's
        /// characters are: facing -z (so it stands turned half round to face +z), each part a
        /// pivot (shoulders and hips for the limbs) holding its cube, at a tenth scale so an arm's
        /// grip at (∓0.5, -6.5, 0) sits at the hand, or at another scale where a script sets the
        /// limbs' scale itself. Parts: Body, Head, L_Arm, R_Arm, L_Leg, R_Leg.
        /// </summary>
        public static GameObject Humanoid(string name, Color color = default, float partScale = 0.1f)
        {
            GameObject root = new GameObject(name);
            Transform t = root.transform;
            t.localRotation = Quaternion.Euler(0f, 180f, 0f);
            limbScale = partScale;
            Color skin = new Color(0.96f, 0.8f, 0.66f), legs = new Color(0.2f, 0.22f, 0.3f);
            Limb("Body", t, new Vector3(0f, 1.1f, 0f), Vector3.zero, new Vector3(6f, 7f, 3.5f), color);
            Limb("Head", t, new Vector3(0f, 1.45f, 0f), new Vector3(0f, 2.25f, 0f), Vector3.one * 4.5f, skin);
            Limb("L_Arm", t, new Vector3(0.41f, 1.42f, 0f), new Vector3(0f, -3.5f, 0f), new Vector3(1.8f, 7f, 1.8f), color);
            Limb("R_Arm", t, new Vector3(-0.41f, 1.42f, 0f), new Vector3(0f, -3.5f, 0f), new Vector3(1.8f, 7f, 1.8f), color);
            Limb("L_Leg", t, new Vector3(0.16f, 0.75f, 0f), new Vector3(0f, -3.75f, 0f), new Vector3(2.2f, 7.5f, 2.2f), legs);
            Limb("R_Leg", t, new Vector3(-0.16f, 0.75f, 0f), new Vector3(0f, -3.75f, 0f), new Vector3(2.2f, 7.5f, 2.2f), legs);
            return root;
        }

        static float limbScale;

        static void Limb(string name, Transform parent, Vector3 pivot, Vector3 meshOffset, Vector3 meshSize, Color color)
        {
            Transform limb = new GameObject(name).transform;
            limb.SetParent(parent, false);
            limb.localPosition = pivot;
            limb.localScale = Vector3.one * limbScale;
            Part(name + " Mesh", limb, meshOffset * (0.1f / limbScale), meshSize * (0.1f / limbScale), color);
        }

        /// <summary>
        /// A new object kept inactive while it is set up, as a scene object is loaded: its scripts
        /// wake with their fields already set. The makers below return their bodies inactive;
        /// SetActive(true) brings one into play, and a template stays as it is.
        /// </summary>
        static GameObject Inactive(string name)
        {
            GameObject root = new GameObject(name);
            root.SetActive(false);
            return root;
        }

        /// <summary>A character controller of that size standing on the object's pivot.</summary>
        public static CharacterController Standing(GameObject root, float radius, float height)
        {
            CharacterController controller = root.AddComponent<CharacterController>();
            controller.center = new Vector3(0f, height * 0.5f, 0f);
            controller.radius = radius;
            controller.height = height;
            return controller;
        }

        /// <summary>A chicken: ChaosChicken with its body and capsule, and a visual with wings, legs and feet.</summary>
        public static ChaosChicken Chicken(string name)
        {
            GameObject root = Inactive(name);
            ChaosChicken chicken = root.AddComponent<ChaosChicken>();
            CapsuleCollider capsule = root.GetComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.36f, 0f);
            capsule.radius = 0.3f;
            capsule.height = 0.72f;
            Transform visual = new GameObject("Chicken Visual").transform;
            visual.SetParent(root.transform, false);
            visual.localScale = Vector3.one * 0.15f;
            Color white = Color.white, orange = new Color(1f, 0.55f, 0.1f);
            Part("Body", visual, new Vector3(0f, 3f, 0f), new Vector3(2.4f, 2f, 3f), white);
            Part("Head", visual, new Vector3(0f, 4.6f, 1.2f), new Vector3(1.2f, 1.2f, 1.2f), white);
            Part("L Wing", visual, new Vector3(-1.35f, 3f, 0f), new Vector3(0.3f, 1.4f, 2f), white);
            Part("R Wing", visual, new Vector3(1.35f, 3f, 0f), new Vector3(0.3f, 1.4f, 2f), white);
            Part("L Leg", visual, new Vector3(-0.5f, 2f, 0f), new Vector3(0.25f, 1.2f, 0.25f), orange);
            Part("L Foot", visual, new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.6f, 0.2f, 0.8f), orange);
            Part("R Leg", visual, new Vector3(0.5f, 2f, 0f), new Vector3(0.25f, 1.2f, 0.25f), orange);
            Part("R Foot", visual, new Vector3(0.5f, 0f, -0.5f), new Vector3(0.6f, 0.2f, 0.8f), orange);
            chicken.visual = visual;
            return chicken;
        }

        /// <summary>BOB: BobRealityNPC with a humanoid visual and its six limbs assigned.</summary>
        public static BobRealityNPC Bob(string name)
        {
            GameObject root = Inactive(name);
            Transform visual = Humanoid("BOB Visual", new Color(0.3f, 0.5f, 0.95f)).transform;
            visual.SetParent(root.transform, false);
            BobRealityNPC bob = root.AddComponent<BobRealityNPC>();
            bob.visual = visual;
            bob.body = visual.Find("Body"); bob.head = visual.Find("Head");
            bob.leftArm = visual.Find("L_Arm"); bob.rightArm = visual.Find("R_Arm");
            bob.leftLeg = visual.Find("L_Leg"); bob.rightLeg = visual.Find("R_Leg");
            return bob;
        }

        /// <summary>A four-legged YetiHunter (the coyote): Body, Head with Mouth_Top, Tail and four legs.</summary>
        public static YetiHunter Quadruped(string name)
        {
            GameObject root = Inactive(name);
            Standing(root, 0.45f, 1.24f);
            Transform visual = new GameObject("Coyote Visual").transform;
            visual.SetParent(root.transform, false);
            visual.localScale = Vector3.one * 0.3f;
            Color fur = new Color(0.72f, 0.55f, 0.36f);
            Part("Body", visual, new Vector3(0f, 2.4f, 0f), new Vector3(1.6f, 1.4f, 3.6f), fur);
            Transform head = Part("Head", visual, new Vector3(0f, 3.4f, 2.4f), new Vector3(1.3f, 1.3f, 1.3f), fur).transform;
            Part("Mouth_Top", head, new Vector3(0f, -0.1f, 0.6f), new Vector3(0.5f, 0.25f, 0.6f), fur);
            Part("Tail", visual, new Vector3(0f, 2.8f, -2.2f), new Vector3(0.4f, 0.4f, 1.8f), fur);
            Part("FL Leg", visual, new Vector3(-0.6f, 1f, 1.3f), new Vector3(0.4f, 2f, 0.4f), fur);
            Part("FR Leg", visual, new Vector3(0.6f, 1f, 1.3f), new Vector3(0.4f, 2f, 0.4f), fur);
            Part("BL Leg", visual, new Vector3(-0.6f, 1f, -1.3f), new Vector3(0.4f, 2f, 0.4f), fur);
            Part("BR Leg", visual, new Vector3(0.6f, 1f, -1.3f), new Vector3(0.4f, 2f, 0.4f), fur);
            YetiHunter hunter = root.AddComponent<YetiHunter>();
            hunter.visual = visual;
            hunter.quadruped = true;
            return hunter;
        }

        /// <summary>The Yeti: a two-legged YetiHunter with a humanoid visual, larger than a player.</summary>
        public static YetiHunter Yeti(string name)
        {
            GameObject root = Inactive(name);
            Standing(root, 0.7f, 2.6f);
            Transform visual = Humanoid("Yeti Visual", new Color(0.9f, 0.93f, 0.98f)).transform;
            visual.SetParent(root.transform, false);
            visual.localScale = Vector3.one * 1.35f;
            YetiHunter hunter = root.AddComponent<YetiHunter>();
            hunter.visual = visual;
            return hunter;
        }

        /// <summary>A squish cube: SquishCubeNPC on its controller, with a cube visual that squashes.</summary>
        public static SquishCubeNPC SquishCube(string name)
        {
            GameObject root = Inactive(name);
            Standing(root, 0.5f, 1f);
            SquishCubeNPC cube = root.AddComponent<SquishCubeNPC>();
            cube.visual = Part("Squish Cube Visual", root.transform, new Vector3(0f, 0.5f, 0f), Vector3.one, new Color(0.5f, 0.9f, 0.6f)).transform;
            return cube;
        }

        /// <summary>A void jelly: a bell with tentacles of joints named "Joint__T01 Seg 1" onward.</summary>
        public static VoidJellyNPC VoidJelly(string name)
        {
            GameObject root = Inactive(name);
            Transform visual = new GameObject("Void Jelly Visual").transform;
            visual.SetParent(root.transform, false);
            Color violet = new Color(0.45f, 0.2f, 0.75f);
            Part("Bell", visual, Vector3.zero, new Vector3(1.4f, 0.8f, 1.4f), violet);
            for (int tentacle = 1; tentacle <= 4; tentacle++)
            {
                Transform parent = visual;
                Vector3 start = Quaternion.Euler(0f, tentacle * 90f, 0f) * new Vector3(0.45f, -0.4f, 0f);
                for (int segment = 1; segment <= 3; segment++)
                {
                    Transform joint = new GameObject(string.Format("Joint__T{0:00} Seg {1}", tentacle, segment)).transform;
                    joint.SetParent(parent, false);
                    joint.localPosition = segment == 1 ? start : new Vector3(0f, -0.35f, 0f);
                    Part("Tentacle", joint, new Vector3(0f, -0.17f, 0f), new Vector3(0.12f, 0.35f, 0.12f), violet);
                    parent = joint;
                }
            }
            VoidJellyNPC jelly = root.AddComponent<VoidJellyNPC>();
            jelly.visual = visual;
            return jelly;
        }

        /// <summary>A sand worm: a buried body of "Seg 1".."Seg 8" with a "Head Joint" leading along -z.</summary>
        public static SandWorm SandWorm(string name)
        {
            GameObject root = Inactive(name);
            Transform visual = new GameObject("Sand Worm Visual").transform;
            visual.SetParent(root.transform, false);
            Color sand = new Color(0.8f, 0.6f, 0.4f);
            for (int i = 1; i <= 8; i++)
                Part("Seg " + i, visual, new Vector3(0f, 0f, (i - 1) * 0.9f), Vector3.one * (1.3f - i * 0.06f), sand);
            Transform head = new GameObject("Head Joint").transform;
            head.SetParent(visual, false);
            head.localPosition = new Vector3(0f, 0.2f, -0.9f);
            head.localScale = Vector3.one * 0.1f;
            Part("Worm Head", head, Vector3.zero, Vector3.one * 13f, sand);
            SandWorm worm = root.AddComponent<SandWorm>();
            worm.visual = visual;
            return worm;
        }

        /// <summary>A door leaf turning on a hinge at its left edge: BlockvilleGrabbable, HingeJoint, Rigidbody, BoxCollider.</summary>
        public static BlockvilleGrabbable HingedDoor(string name, Transform parent, Vector3 position, float yaw, float minimumAngle, float maximumAngle)
        {
            GameObject door = Block(name, parent, position, new Vector3(1.2f, 2.2f, 0.12f), new Color(0.55f, 0.35f, 0.2f));
            door.SetActive(false);
            door.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            door.AddComponent<Rigidbody>().mass = 20f;
            HingeJoint hinge = door.AddComponent<HingeJoint>();
            hinge.anchor = new Vector3(-0.5f, 0f, 0f);
            hinge.axis = Vector3.up;
            hinge.useLimits = true;
            hinge.limits = new JointLimits { min = minimumAngle, max = maximumAngle };
            BlockvilleGrabbable grabbable = door.AddComponent<BlockvilleGrabbable>();
            grabbable.displayName = name;
            door.SetActive(true);
            return grabbable;
        }

        /// <summary>Keeps a template out of play: inactive under the given holder, as the scene stores it.</summary>
        public static GameObject Template(GameObject template, Transform holder)
        {
            template.SetActive(false);
            template.transform.SetParent(holder, false);
            return template;
        }
    }
}
