/*
 * Four-seat car driven by the player in seat 0, using a Rigidbody that keeps normal physics.
 * Update lets a seated player leave with interact, or puts the first nearby player pressing
 * interact into the lowest free seat. FixedUpdate turns the driver's axes into thrust,
 * speed-scaled steering and sideways grip.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
public sealed class DriveableCar : MonoBehaviour
{
    public Transform seat;
    public Transform[] seats;
    public float acceleration = 28f;
    public float steering = 95f;
    public float maximumSpeed = 18f;

    /// <summary>
    /// Slot `i` rides at `seats[i]`; slot 0 is the driver.
    /// </summary>
    readonly PlayerMovementTest[] occupants = new PlayerMovementTest[4];
    Rigidbody body;
    // Driver seat first, then passenger at the front and two rear seats.
    public bool HasDriver => occupants[0] != null;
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
        // Lower the mass center so the driver gets real low-speed turn-in.
        body.centerOfMass = new Vector3(0f, -0.35f, 0f);
        EnsureFourSeats();
    }

    void Update()
    {
        for (int seat = 0; seat < occupants.Length; seat++)
        {
            if (occupants[seat] == null || !occupants[seat].InteractPressedThisFrame) continue;
            PlayerMovementTest leaving = occupants[seat];
            occupants[seat] = null;
            // Exit on the left for driver/rear-left and right for the others.
            float side = seats[seat].localPosition.x < 0f ? -1f : 1f;
            // Exits are 2.7 units to the side and 0.8 units along the car on the same side as the
            // seat's z offset. Seats 0 and 1 sit at z -0.38 and exit at -0.8; seats 2 and 3 sit at
            // 0.72 and exit at +0.8.
            Vector3 exit = transform.position + transform.right * side * 2.7f
                + transform.forward * (seat >= 2 ? 0.8f : -0.8f) + Vector3.up * 0.5f;
            leaving.SetDriving(false, null, exit);
            return;
        }

        int freeSeat = FirstAvailableSeat();
        if (freeSeat < 0) return;
        // The first player found pressing interact within 3.5 units boards, not the nearest. The
        // break lets only one player board per frame.
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (player.IsDriving || !player.InteractPressedThisFrame || Vector3.Distance(player.transform.position, transform.position) >= 3.5f) continue;
            occupants[freeSeat] = player; player.SetDriving(true, seats[freeSeat], Vector3.zero); break;
        }
    }

    void EnsureFourSeats()
    {
        Vector3[] defaults = {
            new Vector3(-0.58f, 0.95f, -0.38f), new Vector3(0.58f, 0.95f, -0.38f),
            new Vector3(-0.58f, 0.95f, 0.72f), new Vector3(0.58f, 0.95f, 0.72f),
        };
        Transform[] resolved = new Transform[4];
        if (seats != null)
            for (int i = 0; i < Mathf.Min(seats.Length, resolved.Length); i++) resolved[i] = seats[i];
        // The single `seat` field fills the driver slot when the array does not.
        if (resolved[0] == null) resolved[0] = seat;
        for (int i = 0; i < resolved.Length; i++)
        {
            if (resolved[i] == null)
            {
                GameObject point = new GameObject("Passenger Seat " + (i + 1)); resolved[i] = point.transform;
                resolved[i].SetParent(transform, false);
            }
            // Every seat, assigned or created, is moved to the default layout.
            resolved[i].localPosition = defaults[i]; resolved[i].localRotation = Quaternion.identity;
        }
        seats = resolved; seat = seats[0];
    }

    int FirstAvailableSeat()
    {
        for (int i = 0; i < occupants.Length; i++) if (occupants[i] == null) return i;
        return -1;
    }

    void FixedUpdate()
    {
        PlayerMovementTest driver = occupants[0];
        // Without a driver no force is applied at all, so the car coasts under normal physics.
        if (driver == null) return;
        Vector2 axes = driver.MoveAxes;
        float drive = axes.y;
        float steer = axes.x;
        Vector3 velocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        // Thrust stops at maximumSpeed in any direction, unless it opposes the forward motion, so
        // braking still works.
        if (velocity.magnitude < maximumSpeed || Vector3.Dot(velocity, transform.forward) * drive < 0f)
            body.AddForce(transform.forward * (drive * acceleration), ForceMode.Acceleration);
        // Steering is full from 2 m/s, so at 1 m/s it turns half as fast.
        float steerScale = Mathf.Clamp01(velocity.magnitude / 2f);
        body.MoveRotation(body.rotation * Quaternion.Euler(0f, steer * steering * steerScale * Time.fixedDeltaTime * Mathf.Sign(drive == 0f ? 1f : drive), 0f));
        // Sideways grip scales with the sideways slide, and 2.8 resists it more strongly than the
        // boat's 2.2.
        body.AddForce(-Vector3.Project(body.linearVelocity, transform.right) * 2.8f, ForceMode.Acceleration);
    }
}
