using UnityEngine;

// The day/night skybox needs a global directional light, but the user's sun only needs to be a
// tiny cube in the sky. This keeps the cube fixed in world space instead of following the player.
[ExecuteAlways]
public sealed class FixedCubeSun : MonoBehaviour
{
    public Vector3 fixedWorldPosition;
    public float cubeSize = 100f;

    /// <summary>
    /// This is always false. The sun never tracks a player.
    /// </summary>
    public bool FollowsPlayer => false;

    private void OnEnable()
    {
        ApplyFixedPosition();
    }

    private void LateUpdate()
    {
        // The position is re-applied only after a drift of more than 1 cm (a squared distance of
        // 0.0001).
        if ((transform.position - fixedWorldPosition).sqrMagnitude > 0.0001f)
            ApplyFixedPosition();
    }

    private void ApplyFixedPosition()
    {
        transform.position = fixedWorldPosition;
        var visual = transform.Find("Cube Sun Visual");
        // The child named "Cube Sun Visual" is scaled uniformly by cubeSize. If that child is
        // absent, only the position is set.
        if (visual != null) visual.localScale = Vector3.one * cubeSize;
    }
}
