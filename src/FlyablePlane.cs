/*
 * A dynamic rigidbody aircraft with a pilot seat and a rear seat, powered only by the pilot's
 * forward axis clamped to 0..1. Update spins the propeller at a rate set by that power, and
 * handles leaving or boarding on an interact press. With power on the ground, FixedUpdate taxis
 * horizontally and counts up takeoffTimer until it reaches takeoffDelay. The airborne latch then
 * switches off gravity and flies along the pilot's look direction. Without power, gravity returns
 * and leftover speed is cut once. IsTouchingGround resets the latch whenever the plane rests on
 * something outside its own hierarchy.
 */
using UnityEngine;

// Fuel-free controlled flight: a timed takeoff roll on runways, then flight along the look direction.
[RequireComponent(typeof(Rigidbody), typeof(BoxCollider))]
public sealed class FlyablePlane : MonoBehaviour
{
    public Transform seat;
    public Transform rearSeat;
    public Transform propeller;
    public Transform planeVisual;
    public float flightSpeed = 22f;
    public float taxiSpeed = 9f;
    public float takeoffDelay = 1f;
    public float turnResponsiveness = 5f;
    public float boardingDistance = 5.5f;
    public float idlePropellerSpeed = 240f;
    public float flyingPropellerSpeed = 1440f;

    private Rigidbody body;
    private PlayerMovementTest pilot;
    private PlayerMovementTest passenger;
    private PlayerMovementTest nearbyPlayer;
    private bool wasPowered;
    private bool airborne;
    private float takeoffTimer;
    public bool HasPilot => pilot != null;
    public bool HasPassenger => passenger != null;
    public int OccupiedSeatCount => (pilot != null ? 1 : 0) + (passenger != null ? 1 : 0);
    public bool IsAirborne => airborne;
    /// <summary>
    /// This is the timer as a fraction of the delay: 0.5 s of a 1 s delay reads 0.5. A delay of
    /// zero or less always reads 1.
    /// </summary>
    public float TakeoffProgress => takeoffDelay <= 0f ? 1f : Mathf.Clamp01(takeoffTimer / takeoffDelay);
    /// <summary>
    /// This adds up the absolute degrees the propeller has turned, whatever the direction of spin.
    /// </summary>
    public float PropellerDegreesRotated { get; private set; }
    /// <summary>
    /// The pilot's camera pivot steers the plane; with no pilot or pivot, the body's forward is
    /// used.
    /// </summary>
    public Vector3 CurrentLookDirection => pilot != null && pilot.cameraPivot != null
        ? pilot.cameraPivot.forward.normalized : transform.forward;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        body.isKinematic = false;
        body.useGravity = true;
        // Frozen rotation keeps collisions from tipping the body; the visible heading is applied
        // to planeVisual instead.
        body.constraints = RigidbodyConstraints.FreezeRotation;
        body.linearDamping = 0.45f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.Continuous;
    }

    /// <summary>
    /// The first boarder takes the pilot seat and a second one takes the rear seat. Both seats must
    /// be assigned even when only one is used.
    /// </summary>
    public bool TryBoard(PlayerMovementTest candidate)
    {
        if (candidate == null || (pilot != null && passenger != null) || candidate.IsDriving
            || seat == null || rearSeat == null) return false;
        if (Vector3.Distance(candidate.transform.position, transform.position) > boardingDistance) return false;
        var selectedSeat = pilot == null ? seat : rearSeat;
        if (pilot == null) pilot = candidate; else passenger = candidate;
        nearbyPlayer = null;
        candidate.SetDriving(true, selectedSeat, Vector3.zero);
        // Boarding while grounded restarts the takeoff roll from zero.
        if (IsTouchingGround()) { airborne = false; takeoffTimer = 0f; }

        return candidate.IsDriving && candidate.transform.parent == selectedSeat;
    }

    public void ExitPilot()
    {
        if (pilot == null) return;

        PlayerMovementTest rider = pilot;
        pilot = null;
        // The pilot steps off 3.2 units to the right and the passenger to the left, each 0.5 units
        // up.
        rider.SetDriving(false, null, transform.position + transform.right * 3.2f + Vector3.up * 0.5f);
    }

    public void ExitPassenger()
    {
        if (passenger == null) return;
        PlayerMovementTest rider = passenger;
        passenger = null;
        rider.SetDriving(false, null, transform.position - transform.right * 3.2f + Vector3.up * 0.5f);
    }

    private void Update()
    {
        float power = pilot != null ? Mathf.Clamp01(pilot.MoveAxes.y) : 0f;
        if (propeller != null)
        {
            // The spin rate blends from idle to flying speed: at half power that is 240 + (1440 −
            // 240) × 0.5 = 840 degrees per second.
            float rotation = Mathf.Lerp(idlePropellerSpeed, flyingPropellerSpeed, power) * Time.deltaTime;
            propeller.Rotate(0f, 0f, rotation, Space.Self);
            PropellerDegreesRotated += Mathf.Abs(rotation);
        }

        if (pilot != null)
        {
            nearbyPlayer = null;
            if (pilot.InteractPressedThisFrame)
            {
                ExitPilot();
                // Returning here stops the same interact press from boarding someone again in the
                // scan below.
                return;
            }
        }

        if (passenger != null)
        {
            nearbyPlayer = null;
            if (passenger.InteractPressedThisFrame) { ExitPassenger(); return; }
        }

        nearbyPlayer = null;
        // The proximity scan runs only while a seat is free, which also keeps the prompt hidden
        // when the plane is full.
        if (pilot != null && passenger != null) return;
        float nearest = float.PositiveInfinity;
        foreach (var candidate in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (candidate.IsDriving) continue;
            float distance = Vector3.Distance(candidate.transform.position, transform.position);
            if (distance <= boardingDistance && distance < nearest) { nearbyPlayer = candidate; nearest = distance; }
        }
        if (nearbyPlayer != null && nearbyPlayer.InteractPressedThisFrame) TryBoard(nearbyPlayer);
    }

    private void FixedUpdate()
    {
        float power = pilot != null ? Mathf.Clamp01(pilot.MoveAxes.y) : 0f;
        if (power <= 0.01f)
        {
            // Enabling gravity restores the aircraft after someone steps off at altitude.
            body.useGravity = true;
            // Resting on the ground with no power clears the latch, so the next powered run starts
            // a fresh taxi.
            if (IsTouchingGround()) { airborne = false; takeoffTimer = 0f; }
            if (wasPowered)
            {
                // Short parting inertia is acceptable; never leave the aircraft gliding away.
                Vector3 idle = body.linearVelocity;
                // This runs only on the first unpowered tick after power, because wasPowered is
                // cleared below. Horizontal speed is cut to 45% and any upward speed is removed,
                // so (10, 3, 4) becomes (4.5, 0, 1.8).
                body.linearVelocity = new Vector3(idle.x * 0.45f, Mathf.Min(0f, idle.y), idle.z * 0.45f);
            }
            wasPowered = false;
            return;
        }

        Vector3 flightDirection = CurrentLookDirection;
        if (flightDirection.sqrMagnitude < 0.5f) flightDirection = transform.forward;
        flightDirection.Normalize();
        bool touchingGround = IsTouchingGround();
        // A latched plane counts as landed only once it touches ground while rising no faster than
        // 0.5.
        if (airborne && touchingGround && body.linearVelocity.y <= 0.5f)
        {
            // Landing clears the takeoff latch so the plane can become a runway taxi vehicle again.
            airborne = false;
            takeoffTimer = 0f;
        }

        if (!airborne)
        {
            Vector3 runwayDirection = Vector3.ProjectOnPlane(flightDirection, Vector3.up);
            // Looking nearly straight up or down leaves little horizontal heading, so the taxi
            // falls back to the body's flattened forward.
            if (runwayDirection.sqrMagnitude < 0.1f) runwayDirection = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            runwayDirection.Normalize();

            // Ground movement uses normal gravity.
            body.useGravity = true;
            // Horizontal speed is taxiSpeed times power. Only downward vertical velocity is kept,
            // so gravity can settle the plane but taxiing never lifts it.
            body.linearVelocity = runwayDirection * (taxiSpeed * power)
                + Vector3.up * Mathf.Min(body.linearVelocity.y, 0f);
            // The roll counts only on powered ground ticks: a 1 s delay at a 0.02 s step takes 50
            // ticks.
            takeoffTimer += Time.fixedDeltaTime;
            Quaternion runwayRotation = Quaternion.LookRotation(runwayDirection, Vector3.up);
            if (planeVisual != null)
            {
                planeVisual.rotation = Quaternion.Slerp(planeVisual.rotation, runwayRotation,
                    turnResponsiveness * Time.fixedDeltaTime);
                if (pilot != null) pilot.PreserveDrivingLookDirection(flightDirection);
            }
            wasPowered = true;

            // On the tick the timer reaches the delay, control falls through and the plane flies
            // on that same tick.
            if (takeoffTimer < takeoffDelay) return;
            airborne = true;
        }

        // One-way takeoff: powered flight follows the look direction, with no climb caps.
        body.useGravity = false;
        // Velocity is replaced outright each tick, with gravity off. At half power the default
        // speed is 22 × 0.5 = 11 along the look direction.
        body.linearVelocity = flightDirection * (flightSpeed * power);
        wasPowered = true;
        Quaternion targetRotation = Quaternion.LookRotation(flightDirection, Vector3.up);
        if (planeVisual != null)
        {
            planeVisual.rotation = Quaternion.Slerp(planeVisual.rotation, targetRotation,
                turnResponsiveness * Time.fixedDeltaTime);
            if (pilot != null) pilot.PreserveDrivingLookDirection(flightDirection);
        }
    }

    /// <summary>
    /// Casts all hits downward from the collider's centre, reaching 0.3 units past its bottom on
    /// every layer and skipping triggers. Only hits whose root differs from this plane's root count
    /// as ground.
    /// </summary>
    private bool IsTouchingGround()
    {
        var ownCollider = GetComponent<Collider>();
        if (ownCollider == null) return false;

        var bounds = ownCollider.bounds;
        var hits = Physics.RaycastAll(bounds.center, Vector3.down,
            bounds.extents.y + 0.3f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            if (hit.collider != null && hit.collider.transform.root != transform.root) return true;
        }
        return false;
    }

    private void OnGUI()
    {
        // The prompt names the seat the next boarder will get: the pilot seat while it is empty,
        // otherwise the rear seat.
        if ((pilot != null && passenger != null) || nearbyPlayer == null) return;

        var prompt = new Rect((Screen.width - 270) * 0.5f, Screen.height * 0.68f, 270, 42);
        string seatName = pilot == null ? "pilot seat" : "rear seat";
        GUI.Box(prompt, nearbyPlayer.AssignedGamepad != null ? "Press Y for the " + seatName : "Press E for the " + seatName);
    }
}
