using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Marks a part that has broken off a character or prop. While the part is loose it and its
/// children sit on the Ignore Raycast layer, so the ground, grab and camera queries (which all mask
/// out layer 2) pass through the flying pieces. The marker stays on the part and is prepared again
/// at every break; RestoreLayers puts the authored layers back before the part is reassembled.
/// </summary>
public sealed class BlockvilleBrokenPiece : MonoBehaviour
{
    private const int IgnoreRaycastLayer = 2;

    private readonly List<GameObject> parts = new List<GameObject>();
    private readonly List<int> layers = new List<int>();
    private bool loose;

    public static void Prepare(GameObject piece, Rigidbody body)
    {
        BlockvilleBrokenPiece marker = piece.GetComponent<BlockvilleBrokenPiece>();
        if (marker == null) marker = piece.AddComponent<BlockvilleBrokenPiece>();
        // A piece broken again before it was reassembled keeps the layers remembered the first
        // time, not the Ignore Raycast layer it is on now.
        if (!marker.loose)
        {
            marker.parts.Clear();
            marker.layers.Clear();
            foreach (Transform part in piece.GetComponentsInChildren<Transform>(true))
            {
                marker.parts.Add(part.gameObject);
                marker.layers.Add(part.gameObject.layer);
            }
        }
        marker.loose = true;
        foreach (GameObject part in marker.parts)
            if (part != null) part.layer = IgnoreRaycastLayer;
    }

    public void RestoreLayers()
    {
        if (!loose) return;
        for (int i = 0; i < parts.Count; i++)
            if (parts[i] != null) parts[i].layer = layers[i];
        loose = false;
    }
}
