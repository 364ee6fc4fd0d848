using UnityEngine;

namespace Blockville.Host
{
    /// <summary>Blank placeholder art: bodies made of cubes, named as the game's code looks them up.</summary>
    public static class Placeholders
    {
        static Mesh cube;

        static Mesh CubeMesh => cube ??= StandInEngine.Asset(() => GameObject.CreatePrimitive(PrimitiveType.Cube)).GetComponent<MeshFilter>().sharedMesh;

        /// <summary>A cube with a renderer and no collider.</summary>
        public static GameObject Part(string name, Transform parent, Vector3 localPosition, Vector3 localScale)
        {
            GameObject part = new GameObject(name);
            part.AddComponent<MeshFilter>().sharedMesh = CubeMesh;
            part.AddComponent<MeshRenderer>();
            if (parent != null) part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            part.transform.localScale = localScale;
            return part;
        }

        /// <summary>A humanoid about 2 units tall with its feet at the pivot: Body, Head, L_Arm, R_Arm, L_Leg, R_Leg.</summary>
        public static GameObject Humanoid(string name)
        {
            GameObject root = new GameObject(name);
            Transform t = root.transform;
            Part("Body", t, new Vector3(0f, 1.15f, 0f), new Vector3(0.6f, 0.8f, 0.35f));
            Part("Head", t, new Vector3(0f, 1.8f, 0f), new Vector3(0.45f, 0.45f, 0.45f));
            Part("L_Arm", t, new Vector3(-0.42f, 1.15f, 0f), new Vector3(0.18f, 0.75f, 0.18f));
            Part("R_Arm", t, new Vector3(0.42f, 1.15f, 0f), new Vector3(0.18f, 0.75f, 0.18f));
            Part("L_Leg", t, new Vector3(-0.16f, 0.38f, 0f), new Vector3(0.22f, 0.76f, 0.22f));
            Part("R_Leg", t, new Vector3(0.16f, 0.38f, 0f), new Vector3(0.22f, 0.76f, 0.22f));
            return root;
        }
    }
}
