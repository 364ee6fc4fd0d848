/*
 * Drives a physics chicken that wanders around the island below its spawn point, hops, shoves
 * light rigidbodies nearby, and can chase a visible player as part of a flock. FixedUpdate steers
 * the Rigidbody each physics step, and Update animates wings and legs by posing named children of
 * visual. All enabled chickens share a static set, which DecideWhetherToChase scans to find a
 * flock; that flock's leader starts the chase for every member. A hard collision calls BreakApart,
 * whose coroutine scatters visual's children as temporary rigidbodies, then glides them back and
 * restores their saved local poses. RespawnAt can cut this short and reassemble at once.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(Rigidbody), typeof(CapsuleCollider))]
public sealed class ChaosChicken : MonoBehaviour
{
    /// <summary>
    /// Registry of enabled chickens, kept by OnEnable and OnDisable, and scanned when looking for a
    /// flock.
    /// </summary>
    private static readonly HashSet<ChaosChicken> ActiveChickens = new HashSet<ChaosChicken>();

    /// <summary>
    /// Everything needed to undo one detached visual part: its original parent, its local pose, and
    /// the Rigidbody and colliders added to it during the breakup.
    /// </summary>
    private sealed class PieceState
    {
        public Transform part;
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
        public Rigidbody rigidbody;
        public readonly List<Collider> colliders = new List<Collider>();
    }

    public Transform visual;
    public float walkSpeed = 3.2f;
    public float hopForce = 3.2f;
    /// <summary>
    /// Minimum flock size, counting this chicken, before a chase can start.
    /// </summary>
    public int chaseFlockSize = 10;
    public float flockRadius = 14f;
    public float chaseRange = 30f;
    /// <summary>
    /// Seconds a target may stay out of sight before the chase ends. It is also the delay before
    /// the next flock decision once a chase begins.
    /// </summary>
    public float loseInterestAfter = 3.5f;
    public float eyeHeight = 0.7f;

    private Rigidbody body;
    private Vector3 heading;
    private float nextTurn;
    private float nextHop;
    private float nextMischief;
    private float animationPhase;
    private bool broken;
    private CapsuleCollider mainCollider;

    private PlayerMovementTest chaseTarget;
    private Vector3 lastSeenPosition;
    private float lastSeenTime;
    private bool targetVisible;
    private float nextFlockDecision;
    private Coroutine breakupRoutine;
    /// <summary>
    /// Non-null only while a breakup is in progress, so RespawnAt can find and reassemble scattered
    /// parts.
    /// </summary>
    private List<PieceState> activePieces;

    private Transform homeIsland;
    private Vector3 homeCenter;
    private const float WanderRadius = 28f;
    /// <summary>
    /// When set, AI and physics steering are skipped and only the limb animation runs.
    /// </summary>
    private bool networkAnimationOnly;

    public bool IsBroken => broken;
    public int BreakCount { get; private set; }
    public Transform HomeIsland => homeIsland;
    public Vector3 HomeCenter => homeCenter;

    void Awake()
    {
        body = GetComponent<Rigidbody>();
        mainCollider = GetComponent<CapsuleCollider>();
        // A random offset so chickens in a group do not flap in step.
        animationPhase = Random.Range(0f, 10f);
        // homeCenter still holds its default value here, so Start picks again once the real home
        // is known.
        ChooseHeading();
    }

    void Start()
    {
        // Start sets homeCenter to the current position even if SetHomeIsland ran earlier. An
        // island that was already assigned is kept.
        homeCenter = transform.position;
        if (homeIsland == null)
        {
            homeIsland = FindIslandBelow(transform.position);
        }
        ChooseHeading();
    }

    public void SetHomeIsland(Transform island)
    {
        homeIsland = island;
        homeCenter = transform.position;
        ChooseHeading();
    }

    public void SetNetworkAnimationOnly(bool value)
    {
        networkAnimationOnly = value;
    }

    void OnEnable()
    {
        ActiveChickens.Add(this);
    }

    void OnDisable()
    {
        ActiveChickens.Remove(this);
    }

    void FixedUpdate()
    {
        if (networkAnimationOnly) return;
        // Broken, kinematic or parented chickens are not steered. Being parented covers being
        // carried.
        if (broken || body.isKinematic || transform.parent != null) return;

        if (Time.time >= nextFlockDecision)
        {
            DecideWhetherToChase();
        }

        if (chaseTarget != null)
        {
            if (CanSee(chaseTarget))
            {
                targetVisible = true;
                lastSeenTime = Time.time;
                lastSeenPosition = chaseTarget.transform.position;
                // The offset is flattened so the chicken only turns around the vertical axis.
                Vector3 toward = Vector3.ProjectOnPlane(lastSeenPosition - transform.position, Vector3.up);
                if (toward.sqrMagnitude > 0.01f) heading = toward.normalized;
            }
            else
            {
                targetVisible = false;
                // A zero heading makes the force below brake to a stop, so the bird waits where it
                // lost sight of the target.
                heading = Vector3.zero;
                if (Time.time - lastSeenTime >= loseInterestAfter) StopChasing();
            }
        }
        else if (Time.time >= nextTurn ||
                 Vector3.ProjectOnPlane(transform.position - homeCenter, Vector3.up).magnitude > WanderRadius)
        {
            ChooseHeading();
        }

        // Strays do not walk off their island; chasing birds are exempt.
        if (chaseTarget == null && heading.sqrMagnitude > 0.01f)
        {
            // Probes 1.4 units ahead, so a stray turns back before its body reaches the edge.
            Vector3 next = transform.position + heading * 1.4f;
            if (!IsOnHomeIsland(next))
            {
                heading = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up).normalized;
                // Standing exactly on homeCenter gives a zero direction, so the bird reverses its
                // facing instead.
                if (heading.sqrMagnitude < 0.01f) heading = -transform.forward;
                // Delays the next random pick so the bird keeps walking home for a while.
                nextTurn = Time.time + Random.Range(1.5f, 3f);
            }
        }

        Vector3 currentVelocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);
        float speed = (targetVisible ? walkSpeed * 1.35f : walkSpeed) * OceanWaterPhysics.MovementScaleAt(transform.position);
        // Proportional controller on horizontal velocity. With the bird at rest, walkSpeed 3.2, a
        // visible target and a movement scale of 1, the target speed is 4.32, so the acceleration
        // is 21.6.
        body.AddForce((heading * speed - currentVelocity) * 5f, ForceMode.Acceleration);

        if (heading.sqrMagnitude > 0.01f)
        {
            Quaternion look = Quaternion.LookRotation(heading);
            body.MoveRotation(Quaternion.Slerp(body.rotation, look, 7f * Time.fixedDeltaTime));
        }

        // Counts as grounded only if something lies within 0.2 below the pivot, so hops only start
        // from the ground.
        if (Physics.Raycast(transform.position + Vector3.up * 0.15f, Vector3.down, 0.35f,
                            ~0, QueryTriggerInteraction.Ignore) && Time.time >= nextHop)
        {
            // VelocityChange adds hopForce straight to the vertical speed, whatever the mass.
            body.AddForce(Vector3.up * hopForce, ForceMode.VelocityChange);
            nextHop = Time.time + Random.Range(0.7f, 1.7f);
        }

        if (Time.time >= nextMischief)
        {
            nextMischief = Time.time + Random.Range(1.5f, 3f);
            Collider[] nearby = Physics.OverlapSphere(transform.position, 2f, ~0, QueryTriggerInteraction.Ignore);
            foreach (Collider other in nearby)
            {
                Rigidbody otherBody = other.attachedRigidbody;
                if (otherBody != null && otherBody != body && !otherBody.isKinematic && otherBody.mass <= 25f)
                {
                    // The sum is not renormalised, so the push is about 3.1 in size, slightly
                    // upward and away from the chicken.
                    Vector3 push = (otherBody.position - body.position).normalized + Vector3.up * 0.3f;
                    otherBody.AddForce(push * 3f, ForceMode.VelocityChange);
                    // At most one body is shoved per mischief tick.
                    break;
                }
            }
        }
    }

    void DecideWhetherToChase()
    {
        // Rescheduled before any early return, so every chicken rethinks every 2 to 4 seconds.
        nextFlockDecision = Time.time + Random.Range(2f, 4f);
        if (chaseTarget != null) return;

        List<ChaosChicken> flock = new List<ChaosChicken>();
        float radiusSquared = flockRadius * flockRadius;
        foreach (ChaosChicken chicken in ActiveChickens)
        {
            if (chicken == null || chicken.broken || chicken.body == null || chicken.body.isKinematic ||
                chicken.homeIsland != homeIsland) continue;
            Vector3 offset = chicken.transform.position - transform.position;
            if (offset.sqrMagnitude <= radiusSquared) flock.Add(chicken);
        }
        if (flock.Count < chaseFlockSize) return;

        // Choose a deterministic leader so only one chicken decides for the flock.
        ChaosChicken leader = flock[0];
        foreach (ChaosChicken chicken in flock)
        {
            // The lowest hash code wins, and a tie keeps the earlier bird.
            if (chicken.GetHashCode() < leader.GetHashCode()) leader = chicken;
        }
        // Even the leader starts a chase only half the time.
        if (leader != this || Random.value >= 0.5f) return;

        PlayerMovementTest target = null;
        int seen = 0;
        PlayerMovementTest[] players = Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None);
        foreach (PlayerMovementTest player in players)
        {
            if (!CanSee(player)) continue;

            // Reservoir sampling gives every visible player a fair chance in one pass.
            seen++;
            // Random.Range with integers excludes the maximum, so the chance is 1 in seen. For
            // example, the third visible player replaces the current pick with probability one
            // third.
            if (Random.Range(0, seen) == 0) target = player;
        }
        if (target == null) return;

        Vector3 seenPosition = target.transform.position;
        foreach (ChaosChicken chicken in flock)
        {
            // The whole flock, the leader included, gets the same target and last-seen position.
            chicken.BeginChasing(target, seenPosition);
        }
    }

    void BeginChasing(PlayerMovementTest player, Vector3 seenPosition)
    {
        chaseTarget = player;
        lastSeenPosition = seenPosition;
        lastSeenTime = Time.time;
        // Visibility is checked per bird, so members without line of sight begin by standing
        // still.
        targetVisible = CanSee(player);
        nextFlockDecision = Time.time + loseInterestAfter;
    }

    void StopChasing()
    {
        chaseTarget = null;
        targetVisible = false;
        nextFlockDecision = Time.time + Random.Range(2f, 4f);
        ChooseHeading();
    }

    bool CanSee(PlayerMovementTest player)
    {
        if (player == null || !player.isActiveAndEnabled) return false;
        CharacterController controller = player.GetComponent<CharacterController>();
        if (controller == null || !controller.enabled) return false;
        // Players off this bird's home island are never seen, which keeps chases on one island.
        if (homeIsland != null && !IsOnHomeIsland(player.transform.position)) return false;

        Vector3 eye = transform.position + Vector3.up * eyeHeight;
        Vector3 target = controller.bounds.center;
        Vector3 offset = target - eye;
        float distance = offset.magnitude;
        // Beyond chaseRange there is no sight. A near-zero distance is also rejected, which avoids
        // dividing by zero for the ray direction.
        if (distance > chaseRange || distance < 0.01f) return false;

        RaycastHit[] hits = Physics.RaycastAll(eye, offset / distance, distance,
                                               ~0, QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits unordered, so they are sorted to find the first blocker.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.transform.IsChildOf(transform) ||
                hit.collider.GetComponentInParent<ChaosChicken>() != null) continue;
            // The first remaining hit decides the result: sight counts only if it belongs to the
            // targeted player.
            return hit.collider.GetComponentInParent<PlayerMovementTest>() == player;
        }
        // Nothing was hit along the ray, so nothing blocks the view.
        return true;
    }

    void Update()
    {
        if (networkAnimationOnly)
        {
            AnimateForCinematic();
            return;
        }
        // Outside network mode, animation stops for the same states that stop steering.
        if (visual == null || broken || body.isKinematic || transform.parent != null)
            return;
        AnimateForCinematic();
    }

    public void AnimateForCinematic()
    {
        if (visual == null || broken) return;

        // 13 radians per second; wings swing 18 degrees at 1.25 times the leg rate, and legs swing
        // 22 degrees in opposite phase.
        float phase = Time.time * 13f + animationPhase;
        float wing = Mathf.Sin(phase * 1.25f) * 18f;
        float stride = Mathf.Sin(phase) * 22f;
        SetPartRotation("L Wing", 0f, 0f, wing);
        SetPartRotation("R Wing", 0f, 0f, -wing);
        SetLegAndFootPose("L Leg", "L Foot", stride);
        SetLegAndFootPose("R Leg", "R Foot", -stride);
    }

    void SetPartRotation(string name, float x, float y, float z)
    {
        // Transform.Find with a plain name searches only direct children of visual.
        Transform part = visual.Find(name);
        if (part != null) part.localRotation = Quaternion.Euler(x, y, z);
    }

    void SetLegAndFootPose(string legName, string footName, float stride)
    {
        Transform leg = visual.Find(legName);
        Transform foot = visual.Find(footName);
        if (leg == null || foot == null) return;

        Vector3 restPosition = leg.localPosition;
        leg.localRotation = Quaternion.Euler(stride, 0f, 0f);
        // The foot hangs from the leg's rest position, offset by a fixed vector turned by the
        // leg's rotation. This relies on leg and foot sharing visual as parent.
        foot.localPosition = restPosition + leg.localRotation * new Vector3(0f, -2f, -0.5f);
        // The foot counter-rotates by 35 percent of the stride, which keeps it flatter than the
        // leg.
        foot.localRotation = Quaternion.Euler(-stride * 0.35f, 0f, 0f);
    }

    void OnCollisionEnter(Collision collision)
    {
        if (broken || body.isKinematic || transform.parent != null) return;
        // Contacts slower than 5 units per second are ignored.
        if (collision.relativeVelocity.magnitude < 5f) return;

        Rigidbody other = collision.rigidbody;
        // Against a static collider, the reversed relative velocity stands in for the impact.
        Vector3 impact = other != null ? other.linearVelocity : -collision.relativeVelocity;
        BreakApart(impact);
    }

    public void BreakApart(Vector3 impactVelocity)
    {
        if (broken || visual == null) return;
        // BreakCount counts every accepted break and is never reset, including by RespawnAt.
        BreakCount++;
        breakupRoutine = StartCoroutine(BreakAndRebuild(impactVelocity));
    }

    public void RespawnAt(Vector3 position, Quaternion rotation)
    {
        // Stop a breakup in progress and reassemble any airborne pieces before moving.
        if (breakupRoutine != null)
        {
            // The coroutine stops at its current yield, so its cleanup never runs. The loop below
            // does that cleanup instead.
            StopCoroutine(breakupRoutine);
        }
        breakupRoutine = null;

        if (activePieces != null)
        {
            foreach (PieceState state in activePieces)
            {
                BlockvilleBrokenPiece physicsPiece = state.part.GetComponent<BlockvilleBrokenPiece>();
                if (physicsPiece != null) physicsPiece.RestoreLayers();
                if (state.rigidbody != null)
                {
                    // Destroy takes effect at the end of the frame, so the body and colliders are
                    // disabled first to stop contacts in the meantime.
                    state.rigidbody.isKinematic = true;
                    state.rigidbody.detectCollisions = false;
                    Destroy(state.rigidbody);
                }
                foreach (Collider collider in state.colliders)
                {
                    if (collider == null) continue;
                    collider.enabled = false;
                    Destroy(collider);
                }
                // Reparents without keeping world pose, then restores the exact saved local
                // values.
                state.part.SetParent(state.parent, false);
                state.part.localPosition = state.localPosition;
                state.part.localRotation = state.localRotation;
                state.part.localScale = state.localScale;
            }
            activePieces = null;
        }

        // Kinematic while teleporting, so the move is not swept through the physics step.
        body.isKinematic = true;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        transform.SetPositionAndRotation(position, rotation);
        mainCollider.enabled = true;
        body.isKinematic = false;
        chaseTarget = null;
        targetVisible = false;
        broken = false;
        ChooseHeading();
    }

    IEnumerator BreakAndRebuild(Vector3 impactVelocity)
    {
        // Setting broken first blocks any new break and stops steering and animation for the whole
        // sequence.
        broken = true;
        chaseTarget = null;
        targetVisible = false;
        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.isKinematic = true;
        mainCollider.enabled = false;

        List<PieceState> pieces = new List<PieceState>();
        activePieces = pieces;
        List<Transform> children = new List<Transform>();
        // Children are copied first because detaching them while looping over visual would change
        // the set being enumerated.
        foreach (Transform child in visual) children.Add(child);

        foreach (Transform part in children)
        {
            PieceState state = new PieceState
            {
                part = part,
                parent = part.parent,
                localPosition = part.localPosition,
                localRotation = part.localRotation,
                localScale = part.localScale
            };

            // Detached keeping world pose, so the parts fly from where they were drawn.
            part.SetParent(null, true);
            foreach (MeshFilter mesh in part.GetComponentsInChildren<MeshFilter>())
            {
                // Every mesh in the part's subtree gets a box fitted to the mesh's local bounds.
                BoxCollider pieceCollider = mesh.gameObject.AddComponent<BoxCollider>();
                if (mesh.sharedMesh != null)
                {
                    pieceCollider.center = mesh.sharedMesh.bounds.center;
                    pieceCollider.size = mesh.sharedMesh.bounds.size;
                }
                state.colliders.Add(pieceCollider);
            }
            Rigidbody pieceBody = part.gameObject.AddComponent<Rigidbody>();
            state.rigidbody = pieceBody;
            pieceBody.mass = 0.25f;
            BlockvilleBrokenPiece.Prepare(part.gameObject, pieceBody);
            Vector3 outward = part.position - transform.position;
            Vector3 launch = outward.normalized + Random.insideUnitSphere * 1.5f;
            // Vertical launch is forced up, at least 2 above zero.
            launch.y = Mathf.Abs(launch.y) + 2f;
            // Adds 45 percent of the impact; an impact of (10, 0, 0) contributes (4.5, 0, 0).
            pieceBody.linearVelocity = impactVelocity * 0.45f + launch;
            pieceBody.angularVelocity = Random.insideUnitSphere * 8f;
            pieces.Add(state);
        }

        // Pieces tumble freely for 4 seconds.
        yield return new WaitForSeconds(4f);

        List<Vector3> startPositions = new List<Vector3>();
        List<Quaternion> startRotations = new List<Quaternion>();
        foreach (PieceState state in pieces)
        {
            // Each piece is frozen, and its world pose recorded as the start of the glide back.
            state.rigidbody.linearVelocity = Vector3.zero;
            state.rigidbody.angularVelocity = Vector3.zero;
            state.rigidbody.isKinematic = true;
            state.rigidbody.detectCollisions = false;
            foreach (Collider pieceCollider in state.colliders) pieceCollider.enabled = false;
            startPositions.Add(state.part.position);
            startRotations.Add(state.part.rotation);
        }

        const float rebuild = 0.9f;
        for (float elapsed = 0f; elapsed < rebuild; elapsed += Time.deltaTime)
        {
            // SmoothStep eases in and out over 0.9 seconds. The target is recomputed from the
            // parent every frame.
            float t = Mathf.SmoothStep(0f, 1f, elapsed / rebuild);
            for (int i = 0; i < pieces.Count; i++)
            {
                PieceState state = pieces[i];
                state.part.position = Vector3.Lerp(startPositions[i], state.parent.TransformPoint(state.localPosition), t);
                state.part.rotation = Quaternion.Slerp(startRotations[i], state.parent.rotation * state.localRotation, t);
            }
            // t stays below 1 in the last frame, so the restore below snaps each part exactly
            // home.
            yield return null;
        }

        foreach (PieceState state in pieces)
        {
            BlockvilleBrokenPiece physicsPiece = state.part.GetComponent<BlockvilleBrokenPiece>();
            if (physicsPiece != null) physicsPiece.RestoreLayers();
            Destroy(state.rigidbody);
            foreach (Collider pieceCollider in state.colliders) Destroy(pieceCollider);
            state.part.SetParent(state.parent, false);
            state.part.localPosition = state.localPosition;
            state.part.localRotation = state.localRotation;
            state.part.localScale = state.localScale;
        }

        mainCollider.enabled = true;
        body.isKinematic = false;
        broken = false;
        activePieces = null;
        breakupRoutine = null;
        ChooseHeading();
    }

    void ChooseHeading()
    {
        Vector3 centreBias = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up);
        Vector3 random = new Vector3(Random.Range(-1f, 1f), 0f, Random.Range(-1f, 1f));
        // Farther than 22 units from home, the centre pull (1.8) outweighs each random component
        // (at most 1), so the bird heads mostly home. Closer in, the pull is only 0.25.
        heading = (random + centreBias.normalized * (centreBias.magnitude > 22f ? 1.8f : 0.25f)).normalized;
        // Guards a zero heading when the random part and the pull cancel.
        if (heading.sqrMagnitude < 0.01f) heading = Vector3.forward;
        // A short interval of 0.6 to 2.3 seconds gives the jittery wandering.
        nextTurn = Time.time + Random.Range(0.6f, 2.3f);
    }

    bool IsOnHomeIsland(Vector3 position)
    {
        // Without a home island, every position counts as home.
        if (homeIsland == null) return true;
        // The ray starts 6 above the point and reaches 24 below it.
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 6f, Vector3.down, 30f,
                                               ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // Bodies with a Rigidbody and CharacterControllers are skipped, so chickens, flying
            // pieces and players never count as ground.
            if (hit.collider.attachedRigidbody != null || hit.collider is CharacterController) continue;
            // The first static hit decides: the point is home only if that collider's root is the
            // home island.
            return hit.collider.transform.root == homeIsland;
        }
        // No ground under the point means it is not on the island.
        return false;
    }

    static Transform FindIslandBelow(Vector3 position)
    {
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 6f, Vector3.down, 30f,
                                               ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.attachedRigidbody != null || hit.collider is CharacterController) continue;
            // The root of the first static collider below becomes the home island. With none
            // below, the result is null and every position counts as home.
            return hit.collider.transform.root;
        }
        return null;
    }
}
