using System;
using UnityEngine;

// Records generated room data without changing the imported building's
// scripted configuration fields.
public class BlockvilleInteriorLayout : MonoBehaviour
{
    /// <summary>
    /// Serializable, so the rooms and doors arrays are saved with the scene and can be edited in
    /// the Inspector.
    /// </summary>
    [Serializable] public class Room { public string name; public Rect bounds; public float floor; public Vector3 visitPoint; }
    [Serializable] public class Portal { public string name; public Vector3 center; public Vector3 normal; public float width, height; public Transform leaf; }
    public string layoutName;
    public Room[] rooms;
    public Portal[] doors;
}
