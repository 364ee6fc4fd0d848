/*
 * Orbits the camera around a target after each frame's updates: right-drag turns it, pitch is
 * clamped to -5 to 70 degrees, scrolling zooms within 75 to 420 units, and it looks at a point
 * raised above the target.
 */
using UnityEngine;

public sealed class MountainOrbitCamera : MonoBehaviour
{
    public Transform target;
    public float distance = 245f;
    public float height = 85f;
    public float sensitivity = 0.18f;

    float yaw = 32f;
    float pitch = 17f;

    void LateUpdate()
    {
        if (target == null) return;

        if (Input.GetMouseButton(1))
        {
            yaw += Input.GetAxisRaw("Mouse X") * sensitivity * 10f;
            pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * sensitivity * 10f, -5f, 70f);
        }

        distance = Mathf.Clamp(distance - Input.mouseScrollDelta.y * 8f, 75f, 420f);

        Vector3 focus = target.position + Vector3.up * height;
        // Positive pitch tilts forward downward, so stepping back along it from the focus puts the
        // camera behind and above.
        transform.position = focus - Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward * distance;
        transform.LookAt(focus);
    }
}
