/*
 * Moves a small blob with a CharacterController. Each frame it either flees from the nearest
 * enabled player inside fleeRadius or follows a wander heading biased toward its start point. It
 * steers back toward home whenever a probe 1.2 units ahead misses its home island. Gravity is
 * integrated by hand, and the visual squashes in a sine pulse. In network-animation-only mode all
 * steering is skipped, and the pulse depends on whether the transform has been moved from outside.
 */
using UnityEngine;

/// <summary>Gentle cartoon blob that wanders on its island and flees from nearby players.</summary>
[RequireComponent(typeof(CharacterController))]
public sealed class SquishCubeNPC : MonoBehaviour
{
    public Transform visual;
    public float fleeRadius = 18f;
    public float fleeSpeed = 5.2f;
    public float wanderSpeed = 1.5f;
    CharacterController controller;
    Transform homeIsland;
    Vector3 homeCenter;
    Vector3 wanderDirection;
    float changeDirectionAt;
    float verticalSpeed;
    Vector3 visualBaseScale;
    bool networkAnimationOnly;
    Vector3 lastNetworkPosition;
    float networkMovingUntil;

    public bool IsFleeing { get; private set; }
    public Vector3 CurrentDirection { get; private set; }

    void Awake()
    {
        controller = GetComponent<CharacterController>();
        if (visual != null) visualBaseScale = visual.localScale;
    }

    void Start()
    {
        // Home centre is the position at Start even if SetHomeIsland ran earlier; the island is
        // found by raycast only when none was supplied.
        homeCenter = transform.position;
        if (homeIsland == null) homeIsland = FindIslandBelow(transform.position);
        PickWanderDirection();
    }

    public void SetHomeIsland(Transform island)
    {
        homeIsland = island;
        homeCenter = transform.position;
    }

    public void SetNetworkAnimationOnly(bool value)
    {
        networkAnimationOnly = value;
        lastNetworkPosition = transform.position;
        networkMovingUntil = value ? Time.time + 0.3f : 0f;
    }

    void Update()
    {
        if (networkAnimationOnly)
        {
            // More than 0.02 units of horizontal movement in a frame (0.0004 squared) keeps the
            // energetic pulse on for another 0.3 seconds.
            if (Vector3.ProjectOnPlane(transform.position - lastNetworkPosition, Vector3.up).sqrMagnitude > 0.0004f)
                networkMovingUntil = Time.time + 0.3f;
            lastNetworkPosition = transform.position;
            AnimateSquish(Time.time < networkMovingUntil);
            return;
        }
        Transform threat = FindNearestPlayer();
        IsFleeing = threat != null;
        Vector3 direction;
        float speed;
        if (IsFleeing)
        {
            // Normalising a near-zero vector gives zero, so a player directly overhead falls back
            // to the current forward.
            direction = Vector3.ProjectOnPlane(transform.position - threat.position, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.01f) direction = transform.forward;
            speed = fleeSpeed;
        }
        else
        {
            if (Time.time >= changeDirectionAt || Vector3.Distance(transform.position, homeCenter) > 22f)
                PickWanderDirection();
            direction = wanderDirection;
            speed = wanderSpeed;
        }
        // This also overrides the flee direction, so a fleeing blob heads back toward home instead
        // of going past the island edge.
        if (!IsOnHomeIsland(transform.position + direction * 1.2f))
            direction = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up).normalized;
        CurrentDirection = direction;
        if (direction.sqrMagnitude > 0.01f)
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction),
                9f * Time.deltaTime);
        // When grounded it keeps a small downward speed of 2 so it stays pressed to the ground;
        // when airborne it gains 24 units per second squared.
        verticalSpeed = controller.isGrounded ? -2f : verticalSpeed - 24f * Time.deltaTime;
        controller.Move((direction * speed + Vector3.up * verticalSpeed) * Time.deltaTime);
        AnimateSquish(IsFleeing);
    }

    void AnimateSquish(bool energetic)
    {
        if (visual == null) return;
        float frequency = energetic ? 12f : 6f;
        // Fleeing pulses at 12 radians per second with amplitude 0.11, idle at 6 with 0.045; width
        // and depth grow while height shrinks by the same amount.
        float pulse = Mathf.Sin(Time.time * frequency) * (energetic ? 0.11f : 0.045f);
        visual.localScale = Vector3.Scale(visualBaseScale, new Vector3(1f + pulse, 1f - pulse, 1f + pulse));
    }

    Transform FindNearestPlayer()
    {
        Transform nearest = null;
        float nearestSqr = fleeRadius * fleeRadius;
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (!player.isActiveAndEnabled) continue;
            float sqr = (player.transform.position - transform.position).sqrMagnitude;
            if (sqr >= nearestSqr) continue;
            nearestSqr = sqr;
            nearest = player.transform;
        }
        return nearest;
    }

    void PickWanderDirection()
    {
        Vector3 towardHome = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up).normalized;
        Vector3 random = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
        // The home pull weighs 0.55 against a random vector of up to 1 per axis; at the home
        // centre the pull is zero and the heading is purely random.
        wanderDirection = (towardHome * 0.55f + random).normalized;
        changeDirectionAt = Time.time + Random.Range(2f, 5f);
    }

    bool IsOnHomeIsland(Vector3 point)
    {
        // Without a known island every point counts as on it, so wandering is unconstrained.
        if (homeIsland == null) return true;
        // The ray starts 5 above the point and reaches 9 below it. A hit counts only if its root
        // is the island and its surface faces mostly up, with normal y above 0.45.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 5f, Vector3.down, 14f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.transform.root == homeIsland && hit.normal.y > 0.45f) return true;
        }
        return false;
    }

    /// <summary>Finds static terrain under the given point.</summary>
    static Transform FindIslandBelow(Vector3 point)
    {
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 6f, Vector3.down, 30f,
                                               ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so they are sorted nearest-first and the
        // topmost static surface is taken.
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // Character controllers and colliders on rigidbodies are skipped, so moving bodies,
            // this blob included, are not taken as ground.
            if (hit.collider is CharacterController || hit.collider.attachedRigidbody != null) continue;
            return hit.collider.transform.root;
        }
        return null;
    }
}
