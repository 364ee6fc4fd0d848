/*
 * Drives a kinematic cart back and forth along its parent's local Z axis, between two rail limits,
 * using one player's vertical move input. Each frame Update looks for the nearest player within
 * BoardingDistance who is not already driving, and remembers them so OnGUI can show a prompt. An
 * interact press from that player boards them through TryBoard. An interact press from the driver
 * leaves through ExitDriver. FixedUpdate then turns the driver's throttle into a speed and moves
 * the body. Both seating and unseating go through PlayerMovementTest.SetDriving.
 */
using UnityEngine;

// A small, simple ride that uses the project's existing player-driver seat and input path.
[RequireComponent(typeof(Rigidbody), typeof(BoxCollider))]
public sealed class DriveableMinecart : MonoBehaviour
{
    public bool rideable;
    public Transform seat;
    public float acceleration = 12f;     // metres per second squared
    public float maximumSpeed = 10f;      // metres per second
    /// <summary>
    /// Both rail limits are local Z values in the parent's space, because FixedUpdate clamps
    /// transform.localPosition.z.
    /// </summary>
    public float railMinimumZ = -33f;
    public float railMaximumZ = 10f;

    private Rigidbody body;
    private PlayerMovementTest driver;
    private float currentSpeed;
    private PlayerMovementTest nearbyPlayer;
    /// <summary>
    /// The same radius is used by the proximity scan in Update and again by the check inside
    /// TryBoard.
    /// </summary>
    private const float BoardingDistance = 4.5f;
    public bool HasDriver => driver != null;
    public float CurrentSpeed => currentSpeed;

    /// <summary>
    /// Succeeds only when this player reports driving afterwards and is parented to the seat. The
    /// cart must be rideable, the seat must be set, the cart must have no driver and the candidate
    /// must be within BoardingDistance.
    /// </summary>
    public bool TryBoard(PlayerMovementTest candidate)
    {
        if (!rideable || candidate == null || driver != null
            || candidate.IsDriving || seat == null) return false;
        if (Vector3.Distance(candidate.transform.position, transform.position) > BoardingDistance) return false;

        driver = candidate;
        // Clearing the nearby player hides the boarding prompt as soon as someone sits down.
        nearbyPlayer = null;
        candidate.SetDriving(true, seat, Vector3.zero);
        return candidate.IsDriving && candidate.transform.parent == seat;
    }

    public void ExitDriver()
    {
        if (driver == null) return;

        PlayerMovementTest rider = driver;
        // The field is cleared before the rider is released, so HasDriver already reads false
        // during SetDriving.
        driver = null;

        // The rider is set down 1.8 units to the cart's right and 0.3 units up.
        var exitPosition = transform.position + transform.right * 1.8f
            + Vector3.up * 0.3f;
        rider.SetDriving(false, null, exitPosition);
    }

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        // The body is kinematic with no gravity, so it moves only through MovePosition in
        // FixedUpdate.
        body.isKinematic = true;
        body.useGravity = false;

        // Turn off back-face culling so the cart's faces show from both sides.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            // The array is changed in place and assigned back at the end of the loop, so the edits
            // reach the renderer.
            var materials = renderer.materials;
            foreach (var material in materials)
            {
                if (material == null) continue;
                if (material.HasProperty("_Cull")) material.SetInt("_Cull", 0);
                if (material.HasProperty("_CullMode")) material.SetInt("_CullMode", 0);
            }
            renderer.materials = materials;
            renderer.enabled = true;
        }
    }

    private void Update()
    {
        // Switching rideable off ejects any driver and suppresses the prompt.
        if (!rideable)
        {
            nearbyPlayer = null;
            if (driver != null) ExitDriver();
            return;
        }

        if (driver != null)
        {
            // This returns whether or not the driver exits, so the press that dismounts cannot
            // board the cart again in the scan below on the same frame.
            if (driver.InteractPressedThisFrame) ExitDriver();
            return;
        }

        nearbyPlayer = null;
        float shortestDistance = float.PositiveInfinity;
        foreach (var candidate in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (candidate.IsDriving) continue;
            float distance = Vector3.Distance(candidate.transform.position, transform.position);
            // Only players within range are kept, and the strictly nearest one wins. On a tie, the
            // first one found stays.
            if (distance <= BoardingDistance && distance < shortestDistance)
            {
                nearbyPlayer = candidate;
                shortestDistance = distance;
            }
        }

        if (nearbyPlayer != null && nearbyPlayer.InteractPressedThisFrame)
            TryBoard(nearbyPlayer);
    }

    private void OnGUI()
    {
        if (!rideable || nearbyPlayer == null || driver != null) return;

        // A 270 by 42 box is centred horizontally, 68% of the way down the screen. Players with an
        // assigned gamepad see Y, and everyone else sees E.
        GUI.Box(new Rect((Screen.width - 270f) * 0.5f, Screen.height * 0.68f, 270f, 42f),
            nearbyPlayer.AssignedGamepad != null ? "Press Y to ride the minecart" : "Press E to ride the minecart");
    }

    private void FixedUpdate()
    {
        if (!rideable)
        {
            currentSpeed = 0f;
            return;
        }

        Vector2 control = driver != null ? driver.MoveAxes : Vector2.zero;
        if (driver == null)
        {
            return;
        }

        float throttle = control.y;
        // The speed eases toward throttle times maximumSpeed. At full throttle with the defaults
        // and a 0.02 s step, that is 12 × 0.02 = 0.24 m/s per tick, so it reaches 10 m/s after
        // about 42 ticks.
        currentSpeed = Mathf.MoveTowards(currentSpeed, throttle * maximumSpeed, acceleration * Time.fixedDeltaTime);
        // When the input is near zero, extra braking is added on top of the step above. With the
        // defaults that is 1.7 × 12 × 0.02 ≈ 0.41 m/s removed per tick.
        if (Mathf.Abs(throttle) < 0.05f) currentSpeed = Mathf.MoveTowards(currentSpeed, 0f, acceleration * 0.7f * Time.fixedDeltaTime);

        Vector3 localPosition = transform.localPosition;
        float nextZ = Mathf.Clamp(localPosition.z + currentSpeed * Time.fixedDeltaTime,
            railMinimumZ, railMaximumZ);
        // Reaching either end of the rail zeroes the speed, so the cart stops instead of pressing
        // against the limit.
        if (Mathf.Approximately(nextZ, railMinimumZ)
            || Mathf.Approximately(nextZ, railMaximumZ)) currentSpeed = 0f;
        localPosition.z = nextZ;
        // The clamped local position is converted to world space through the parent. The rotation
        // is kept equal to the parent's, so the cart stays aligned with the rail frame.
        body.MovePosition(transform.parent.TransformPoint(localPosition));
        body.MoveRotation(transform.parent.rotation);
    }
}
