/*
 * Four-seat boat that floats at a fixed water height and lets players board, drive and leave with
 * the interact input. Update handles leaving first, then boards the nearest player in range into
 * the lowest free seat. FixedUpdate feeds the driver's axes into SimulateBoat. SimulateBoat holds
 * the hull at the water line with a damped spring and applies thrust, steering and side drag. Seat
 * 0 is always the driver, and both HasDriver and the controls read `occupants[0]`.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody), typeof(BoxCollider))]
public sealed class DriveableBoat : MonoBehaviour
{
    public float waterSurfaceY = -5.5f;
    public float floatingHeight = 0.15f;
    public float acceleration = 12f;
    public float steering = 48f;
    public float maximumSpeed = 14f;
    public float boardingDistance = 5.5f;
    // Driver seat first, then passenger and two rear seats.
    public Transform[] seats;
    public Transform propeller;

    /// <summary>
    /// Index matches `seats`, so a player in `occupants[i]` rides at `seats[i]`.
    /// </summary>
    readonly PlayerMovementTest[] occupants = new PlayerMovementTest[4];
    Rigidbody body;
    PlayerMovementTest nearbyPlayer;
    float propellerDegrees;
    public bool HasDriver => occupants[0] != null;
    public float PropellerDegreesRotated => propellerDegrees;
    public int OccupiedSeatCount
    {
        get
        {
            int occupied = 0;
            foreach (PlayerMovementTest occupant in occupants)
                if (occupant != null) occupied++;
            return occupied;
        }
    }

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        // Gravity is off because SimulateBoat's spring force alone sets the vertical position; the
        // mass floor keeps impacts from tossing the hull.
        body.isKinematic = false; body.useGravity = false; body.mass = Mathf.Max(800f, body.mass);
        body.linearDamping = 0.7f; body.angularDamping = 2.4f; body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Only yaw is free, so the hull never pitches or rolls.
        body.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
        EnsureFourSeats();
    }

    /// <summary>
    /// Keeps up to four assigned seats and creates any missing ones. It then resets every seat,
    /// including assigned ones, to the default layout. Example: a two-seat array gets seats 3 and 4
    /// created, and seats 1 and 2 are moved to the defaults.
    /// </summary>
    void EnsureFourSeats()
    {
        Vector3[] defaults = {
            new Vector3(-0.78f, 1.12f, 0.55f), new Vector3(0.78f, 1.12f, 0.55f),
            new Vector3(-0.78f, 1.08f, -1.15f), new Vector3(0.78f, 1.08f, -1.15f),
        };
        Transform[] resolved = new Transform[4];
        if (seats != null)
            for (int i = 0; i < Mathf.Min(seats.Length, resolved.Length); i++) resolved[i] = seats[i];
        for (int i = 0; i < resolved.Length; i++)
        {
            if (resolved[i] == null)
            {
                resolved[i] = new GameObject("Boat Seat " + (i + 1)).transform;
                resolved[i].SetParent(transform, false);
            }
            resolved[i].localPosition = defaults[i];
            resolved[i].localRotation = Quaternion.identity;
        }
        seats = resolved;
    }

    void Update()
    {
        // A player who presses interact while seated leaves. The method returns right away, so
        // only one player leaves per frame and the same press cannot board them again.
        for (int seat = 0; seat < occupants.Length; seat++)
        {
            if (occupants[seat] == null || !occupants[seat].InteractPressedThisFrame) continue;
            PlayerMovementTest leaving = occupants[seat];
            occupants[seat] = null;
            Collider boatCollider = GetComponent<Collider>();
            // The exit is lifted above the top of the collider, or 3 units above the pivot if
            // there is none, so the player lands on top rather than inside the hull.
            float topY = boatCollider != null ? boatCollider.bounds.max.y + 0.2f : transform.position.y + 3f;
            // The seat's local x and z offsets are turned into world space, so a player leaves
            // beside their own seat.
            Vector3 lateral = transform.right * seats[seat].localPosition.x + transform.forward * seats[seat].localPosition.z;
            Vector3 exit = transform.position + lateral; exit.y = topY;
            leaving.SetDriving(false, null, exit);
            return;
        }

        // The nearest non-driving player within boardingDistance is kept for OnGUI's prompt, even
        // if they are not pressing interact.
        nearbyPlayer = null;
        int freeSeat = FirstAvailableSeat();
        if (freeSeat < 0) return;
        float nearestDistance = float.PositiveInfinity;
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (player.IsDriving) continue;
            float distance = Vector3.Distance(player.transform.position, transform.position);
            // A tie with the current nearest is skipped, so the first player found keeps the slot.
            if (distance > boardingDistance || distance >= nearestDistance) continue;
            nearestDistance = distance; nearbyPlayer = player;
        }
        if (nearbyPlayer == null || !nearbyPlayer.InteractPressedThisFrame) return;
        occupants[freeSeat] = nearbyPlayer;
        nearbyPlayer.SetDriving(true, seats[freeSeat], Vector3.zero);
        nearbyPlayer = null;
    }

    int FirstAvailableSeat()
    {
        for (int i = 0; i < occupants.Length; i++) if (occupants[i] == null) return i;
        return -1;
    }

    void FixedUpdate()
    {
        // With no driver, zero controls still run the float spring, so an empty boat stays at the
        // water line.
        Vector2 controls = occupants[0] != null ? occupants[0].MoveAxes : Vector2.zero;
        SimulateBoat(controls, Time.fixedDeltaTime);
    }

    void SimulateBoat(Vector2 controls, float deltaTime)
    {
        // Example: a surface of -5.5 plus 0.15 gives a target of -5.35. A body at -5.6 has an
        // error of 0.25, so it gets 5.5 m/s² upward, minus 7 times its vertical speed.
        float heightError = waterSurfaceY + floatingHeight - body.position.y;
        // Strong enough for the heavy model; damping prevents elastic bouncing.
        body.AddForce(Vector3.up * (heightError * 22f - body.linearVelocity.y * 7f), ForceMode.Acceleration);

        float throttle = controls.y;
        float rudder = controls.x;
        Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        float forwardSpeed = Vector3.Dot(velocity, transform.forward);
        // Thrust stops at the speed limit, unless the throttle opposes the motion, so braking and
        // reversing still work at top speed.
        if (Mathf.Abs(forwardSpeed) < maximumSpeed || Mathf.Sign(forwardSpeed) != Mathf.Sign(throttle))
            body.AddForce(transform.forward * (throttle * acceleration), ForceMode.Acceleration);
        // Turning power grows with speed and is full at 1.2 m/s, so a speed of 0.6 gives half.
        // Reversing flips the turn direction, and zero throttle counts as forward.
        float steer = Mathf.Clamp01(velocity.magnitude / 1.2f) * Mathf.Sign(Mathf.Abs(throttle) < 0.01f ? 1f : throttle);
        body.MoveRotation(body.rotation * Quaternion.Euler(0f, rudder * steering * steer * deltaTime, 0f));
        // This side drag removes part of the sideways slide each step, so the boat carves turns
        // instead of drifting.
        body.AddForce(-Vector3.Project(velocity, transform.right) * 2.2f, ForceMode.Acceleration);
        velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // The horizontal speed is clamped after the forces, and the vertical velocity is kept so
        // the float spring is not disturbed.
        if (velocity.magnitude > maximumSpeed) body.linearVelocity = velocity.normalized * maximumSpeed + Vector3.up * body.linearVelocity.y;
        if (propeller != null)
        {
            // Full throttle turns the propeller 1080 degrees per second; PropellerDegreesRotated
            // adds up the absolute amount.
            float turn = throttle * 1080f * deltaTime;
            propeller.Rotate(0f, 0f, turn, Space.Self);
            propellerDegrees += Mathf.Abs(turn);
        }
    }

    void OnGUI()
    {
        // The prompt shows only while a player is in range and a seat is free. The wording depends
        // on whether the driver seat is taken.
        if (nearbyPlayer == null || FirstAvailableSeat() < 0) return;
        Rect box = new Rect((Screen.width - 280) * 0.5f, Screen.height * 0.68f, 280f, 42f);
        string verb = occupants[0] == null ? "drive the boat" : "ride in the boat";
        GUI.Box(box, nearbyPlayer.AssignedGamepad != null ? "Press Y to " + verb : "Press E to " + verb);
    }
}
