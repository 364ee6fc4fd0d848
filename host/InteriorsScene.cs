/*
 * Builds the BlockvilleInteriors scene: a 20 by 20 room with a wooden floor, walls, and a hinged
 * front door set in a gap in the north wall. The table holds two grabbable props, and a chair
 * stands on the floor. A walker driven by BlockvilleWalkthrough and BlockvilleHandGrab is held
 * inactive until its camera, visual and limb references are set, so its scripts wake with them.
 */
using UnityEngine;

namespace Blockville.Host
{
    /// <summary>
    /// "BlockvilleInteriors": one room with the interior walkthrough character, its two-handed grab,
    /// props to pick up (one too heavy for the hands) and a hinged door in the north wall.
    /// </summary>
    public static class InteriorsScene
    {
        public const string Name = "BlockvilleInteriors";

        public static void Build()
        {
            Transform room = new GameObject("Blockville Interior").transform;
            Color plaster = new Color(0.9f, 0.88f, 0.82f), wood = new Color(0.55f, 0.38f, 0.22f);
            Placeholders.Block("Floor", room, new Vector3(0f, -0.25f, 0f), new Vector3(20f, 0.5f, 20f), wood);
            Placeholders.Block("South Wall", room, new Vector3(0f, 1.5f, -10f), new Vector3(20f, 3f, 0.3f), plaster);
            Placeholders.Block("West Wall", room, new Vector3(-10f, 1.5f, 0f), new Vector3(0.3f, 3f, 20f), plaster);
            Placeholders.Block("East Wall", room, new Vector3(10f, 1.5f, 0f), new Vector3(0.3f, 3f, 20f), plaster);
            Placeholders.Block("North Wall West", room, new Vector3(-5f, 1.5f, 10f), new Vector3(10f, 3f, 0.3f), plaster);
            // The west part spans x -10 to 0 and the east part 1.2 to 10, which leaves a 1.2 gap
            // that the 1.2-wide door fills. Its hinge, at local x -0.5, falls on the gap's west
            // side.
            Placeholders.Block("North Wall East", room, new Vector3(5.6f, 1.5f, 10f), new Vector3(8.8f, 3f, 0.3f), plaster);
            Placeholders.HingedDoor("Front Door", room, new Vector3(0.6f, 1.15f, 10f), 0f, -100f, 100f);

            Placeholders.Block("Table", room, new Vector3(0f, 0.4f, -1.8f), new Vector3(2f, 0.8f, 1f), wood);
            // The table's top is at 0.8, and the lamp (1.05 - 0.25) and the safe (1.1 - 0.3) both
            // rest on it. The 150 kg safe is the one too heavy for the hands, against 3 kg for the
            // lamp and 8 kg for the chair.
            Prop("Lamp", "Reading Lamp", room, new Vector3(-0.4f, 1.05f, -1.8f), new Vector3(0.3f, 0.5f, 0.3f), 3f, new Color(0.95f, 0.85f, 0.4f));
            Prop("Safe", "Iron Safe", room, new Vector3(0.5f, 1.1f, -1.8f), new Vector3(0.6f, 0.6f, 0.6f), 150f, new Color(0.3f, 0.3f, 0.32f));
            Prop("Chair", "Wooden Chair", room, new Vector3(4f, 0.45f, -3f), new Vector3(0.5f, 0.9f, 0.5f), 8f, wood);

            GameObject walker = new GameObject("Walker");
            walker.SetActive(false);
            walker.transform.position = new Vector3(0f, 0.05f, -4f);
            Placeholders.Standing(walker, 0.35f, 1.8f);
            // At partScale 1 the limb pivots are unscaled and the mesh offsets and sizes shrink by
            // 0.1 / 1, so the body looks the same as at the default scale.
            Transform visual = Placeholders.Humanoid("Walker Visual", new Color(0.3f, 0.6f, 0.4f), 1f).transform;
            visual.SetParent(walker.transform, false);
            GameObject cameraObject = new GameObject("Walkthrough Camera");
            cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            BlockvilleWalkthrough walkthrough = walker.AddComponent<BlockvilleWalkthrough>();
            walkthrough.viewCamera = cameraObject.GetComponent<Camera>();
            walkthrough.characterVisual = visual;
            // These names match the limb pivots that Humanoid creates; a different name would make
            // Find return null.
            walkthrough.leftArm = visual.Find("L_Arm");
            walkthrough.rightArm = visual.Find("R_Arm");
            walkthrough.leftLeg = visual.Find("L_Leg");
            walkthrough.rightLeg = visual.Find("R_Leg");
            // The hand grab is given the walkthrough directly, and both wake together when the
            // walker is activated.
            walker.AddComponent<BlockvilleHandGrab>().walker = walkthrough;
            walker.SetActive(true);
        }

        static void Prop(string name, string displayName, Transform room, Vector3 position, Vector3 size, float mass, Color color)
        {
            GameObject prop = Placeholders.Block(name, room, position, size, color);
            prop.AddComponent<Rigidbody>().mass = mass;
            prop.AddComponent<BlockvilleGrabbable>().displayName = displayName;
        }
    }
}
