using UnityEngine;

// Horizontal expansion factor for the generated interiors.
public class BlockvilleSpaciousLayout : MonoBehaviour
{
    /// <summary>
    /// At 1.6, a span of 5 m becomes 8 m.
    /// </summary>
    public float horizontalScale = 1.6f;
}
