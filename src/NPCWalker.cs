/*
 * Simulates one pedestrian per frame. Update returns early while the body is broken. Network
 * replicas only animate from their observed horizontal motion. Otherwise the heading comes from
 * zombie hunting first, Police/Robber pursuit second, or timed wandering that leans toward
 * homeCenter. The NPC turns toward that heading, is turned back when the ground 1.25 m ahead is
 * not the home island, and is moved by the CharacterController with gravity that OceanWaterPhysics
 * scales under water. A fast car hit, a landing after a long fall or an outside BreakApart call
 * starts BreakAndRebuild. RespawnAt can cut that coroutine short and reattaches the same
 * PieceState records through activePieces.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// City pedestrian that wanders around its home island. Zombie, Police and
/// Robber variants hunt, chase or flee. Cars and long falls break the body
/// into physical pieces, which are rebuilt after a short delay. Network
/// replicas only animate the walk cycle from their replicated movement.
/// </summary>
public sealed class NPCWalker : MonoBehaviour
{
    /// <summary>
    /// Root of the limb hierarchy. Its name prefix selects the Zombie, Police or Robber variant.
    /// Its direct children Body, Head, L_Arm, R_Arm, L_Leg and R_Leg are the animated and
    /// detachable pieces; the animation methods return early when it is null.
    /// </summary>
    public Transform visual;

    private CharacterController controller;
    /// <summary>
    /// Horizontal unit heading, or zero to stand still; Update only turns when its squared length
    /// exceeds 0.01, and only walks under the same condition.
    /// </summary>
    private Vector3 direction;
    /// <summary>
    /// Seconds left before wandering picks a new heading. Pursuit code sets it to 1, so wandering
    /// resumes about a second after a chase ends.
    /// </summary>
    private float directionTimer;
    /// <summary>
    /// Vertical velocity in m/s handed to the CharacterController, negative downward.
    /// </summary>
    private float verticalSpeed;
    /// <summary>
    /// Height where the body last left the ground; it is compared on landing to detect a long fall.
    /// </summary>
    private float fallStartY;
    private bool broken;
    private float animationPhase;
    private Coroutine breakupRoutine;
    /// <summary>
    /// Pieces currently detached by BreakAndRebuild. RespawnAt reads this list to reattach them
    /// early, and both paths set it back to null once the pose is restored.
    /// </summary>
    private List<PieceState> activePieces;
    /// <summary>
    /// Root transform whose colliders count as home ground; while it is null, every position counts
    /// as home.
    /// </summary>
    private Transform homeIsland;
    /// <summary>
    /// Wander anchor, taken from the NPC's position at Start or SetHomeIsland rather than from the
    /// island's geometry.
    /// </summary>
    private Vector3 homeCenter;
    private Transform zombieTarget;
    private Transform policeTarget;
    private Transform robberThreat;
    private bool policeChasing;
    private bool robberFleeing;
    /// <summary>
    /// In replica mode, lastNetworkPosition holds last frame's position and networkMovingUntil the
    /// time until which the replica still counts as walking.
    /// </summary>
    private bool networkAnimationOnly;
    private Vector3 lastNetworkPosition;
    private float networkMovingUntil;
    /// <summary>
    /// Horizontal distance from homeCenter beyond which wandering repicks a heading every frame
    /// until the NPC is back inside.
    /// </summary>
    private const float WanderRadius = 28f;
    public bool IsBroken => broken;
    public int BreakCount { get; private set; }
    /// <summary>
    /// The variant flags depend only on the visual's name prefix, so renaming the visual changes
    /// behavior.
    /// </summary>
    public bool ZombieNPCEnabled => visual != null &&
        visual.name.StartsWith("Zombie");
    public bool ZombieIsHunting => ZombieCombat.IsValid(zombieTarget);
    public bool PoliceNPCEnabled => visual != null &&
        visual.name.StartsWith("Police");
    public bool RobberNPCEnabled => visual != null &&
        visual.name.StartsWith("Robber");
    public bool PoliceIsChasing => policeChasing;
    public bool RobberIsFleeing => robberFleeing;
    public Transform PoliceTarget => policeTarget;
    public Vector3 CurrentMoveDirection => direction;

    // Counts each remote walking-frame evaluation and records the largest
    // limb angle seen while the replica was moving.
    public int NetworkAnimationTickCount { get; private set; }
    public float NetworkAnimationMaxLimbAngle { get; private set; }

    private void Start()
    {
        controller = GetComponent<CharacterController>();
        // A random phase offset keeps neighbouring walkers from swinging their limbs in lockstep.
        animationPhase = Random.Range(0f, 20f);
        homeCenter = transform.position;
        // The raycast runs only when SetHomeIsland was not called before Start.
        if (homeIsland == null)
            homeIsland = FindIslandBelow(transform.position);
        PickDirection();
    }

    /// <summary>
    /// Also moves homeCenter to the current position, so call it after the NPC has been placed.
    /// </summary>
    public void SetHomeIsland(Transform island)
    {
        homeIsland = island;
        homeCenter = transform.position;
    }

    // Replicas do not simulate their own movement; they only evaluate the
    // visible walking cycle while their replicated position keeps changing.
    public void SetNetworkAnimationOnly(bool value)
    {
        networkAnimationOnly = value;
        lastNetworkPosition = transform.position;
        // Switching on grants 0.3 s of walking animation at once; switching off zeroes that
        // window.
        networkMovingUntil = value ? Time.time + 0.3f : 0f;
    }

    private void Update()
    {
        if (broken)
            return;
        if (networkAnimationOnly)
        {
            // Only horizontal displacement counts, so vertical jitter cannot start the walk cycle.
            // A squared threshold of 0.0004 means more than 0.02 m per frame. Each such frame
            // extends walking by 0.3 s, so short gaps between network updates do not drop the
            // replica to the idle pose.
            float positionDelta = Vector3.ProjectOnPlane(
                    transform.position - lastNetworkPosition,
                    Vector3.up)
                .sqrMagnitude;
            if (positionDelta > 0.0004f)
                networkMovingUntil = Time.time + 0.3f;
            lastNetworkPosition = transform.position;
            AnimateNetworkReplica(Time.time < networkMovingUntil);
            return;
        }
        // Zombie hunting has priority, and Police/Robber logic is skipped on frames when a zombie
        // hunts. Wandering runs only when neither produced a heading.
        bool huntingZombie = UpdateZombieNPCHunt();
        bool objectivePursuit = !huntingZombie &&
            UpdatePoliceRobberBehavior();

        if (!huntingZombie && !objectivePursuit)
        {
            // Avoid tiny oscillations and make each NPC choose new paths slowly.
            directionTimer -= Time.deltaTime;
            // Outside WanderRadius, PickDirection runs every frame with its pull toward homeCenter
            // until the NPC is back inside.
            if (directionTimer <= 0f ||
                Vector3.ProjectOnPlane(transform.position - homeCenter, Vector3.up).magnitude > WanderRadius)
                PickDirection();
        }

        if (direction.sqrMagnitude > 0.01f)
        {
            // Turning eases in at a rate of 5 per second, and movement always follows
            // transform.forward, so a new heading takes effect over several frames.
            transform.rotation = Quaternion.Slerp(
                transform.rotation,
                Quaternion.LookRotation(direction),
                5f * Time.deltaTime);
        }

        // A simple per-character home-island boundary.
        Vector3 ahead = transform.position + transform.forward * 1.25f;
        // The probe looks 1.25 m in front of the current facing. When it misses home ground, the
        // NPC snaps to face homeCenter, or reverses if it stands on homeCenter. The 1.5–3 s timer
        // stops timed wandering from repicking right away.
        if (!IsOnHomeIsland(ahead))
        {
            direction = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.1f)
                direction = -transform.forward;
            directionTimer = Random.Range(1.5f, 3f);
            transform.rotation = Quaternion.LookRotation(direction);
        }

        bool grounded = controller.isGrounded;
        float waterMovementScale =
            OceanWaterPhysics.MovementScaleAt(transform.position);
        // A steady -2 while grounded keeps the controller pressed onto the ground, so isGrounded
        // stays true and vertical speed does not build up.
        if (grounded)
            verticalSpeed = -2f;
        else
        {
            // Gravity is 24 m/s², multiplied by the water's gravity scale and capped when
            // submerged. With the ocean defaults it becomes 4.32 m/s² and falls stop at 2.8 m/s.
            verticalSpeed += -24f *
                OceanWaterPhysics.GravityScaleAt(transform.position) *
                Time.deltaTime;
            verticalSpeed = OceanWaterPhysics.ClampFallSpeed(
                transform.position,
                verticalSpeed);
        }

        // Speeds are in m/s and are multiplied by waterMovementScale, so wandering at 2.4 becomes
        // 0.912 with the default 0.38 water multiplier. A zero heading gives no horizontal motion,
        // which is how police stop beside a suspect; the limbs still swing.
        float speed = huntingZombie ? 3.35f :
            policeChasing ? 3.9f :
                robberFleeing ? 4.35f : 2.4f;
        Vector3 horizontal = direction.sqrMagnitude > 0.01f
            ? transform.forward * (speed * waterMovementScale)
            : Vector3.zero;
        controller.Move((horizontal + Vector3.up * verticalSpeed) * Time.deltaTime);
        AnimateForCinematic();

        bool nowGrounded = controller.isGrounded;
        // wasGrounded holds the previous frame's state. Example: leaving the ground at y 10 and
        // landing at y 4 is a 6 m drop, which breaks the body; a 5 m drop does not.
        if (wasGrounded && !nowGrounded)
            fallStartY = transform.position.y;

        // If moving traffic knocks the pedestrian into the air and it lands
        // after a meaningful fall, break it into a ragdoll pile. The body is
        // rebuilt after a short delay so crossing traffic can continue.
        if (!wasGrounded && nowGrounded && fallStartY - transform.position.y >= 5.5f)
            BreakApart(Vector3.up * 2f);

        wasGrounded = nowGrounded;
    }

    /// <summary>
    /// Evaluates the walk cycle for the current time: arms and legs swing in
    /// opposite pairs.
    /// </summary>
    public void AnimateForCinematic()
    {
        // Transform.Find with a plain name searches only the visual's direct children.
        if (visual == null)
            return;

        // The swing is ±17 degrees at 8 rad/s, a period of about 0.79 s; the left arm moves with
        // the right leg, and the right arm with the left leg.
        float swing = Mathf.Sin(Time.time * 8f + animationPhase) * 17f;
        Transform leftArm = visual.Find("L_Arm");
        Transform rightArm = visual.Find("R_Arm");
        Transform leftLeg = visual.Find("L_Leg");
        Transform rightLeg = visual.Find("R_Leg");
        if (leftArm) leftArm.localRotation = Quaternion.Euler(-swing, 0f, 0f);
        if (rightArm) rightArm.localRotation = Quaternion.Euler(swing, 0f, 0f);
        if (leftLeg) leftLeg.localRotation = Quaternion.Euler(swing, 0f, 0f);
        if (rightLeg) rightLeg.localRotation = Quaternion.Euler(-swing, 0f, 0f);
    }

    // Idle replicas restore the neutral pose rather than freezing whichever
    // phase happened to be sampled on the previous frame.
    private void AnimateNetworkReplica(bool moving)
    {
        if (visual == null)
            return;
        // The tick counter grows on every call, moving or idle. The maximum angle is sampled from
        // L_Arm only, so with AnimateForCinematic it stays at or below 17 degrees.
        ++NetworkAnimationTickCount;
        if (moving)
        {
            AnimateForCinematic();
            Transform leftArm = visual.Find("L_Arm");
            if (leftArm != null)
                NetworkAnimationMaxLimbAngle = Mathf.Max(
                    NetworkAnimationMaxLimbAngle,
                    Quaternion.Angle(Quaternion.identity, leftArm.localRotation));
            return;
        }

        string[] limbs = { "L_Arm", "R_Arm", "L_Leg", "R_Leg" };
        foreach (string limbName in limbs)
        {
            Transform limb = visual.Find(limbName);
            if (limb != null)
                limb.localRotation = Quaternion.identity;
        }
    }

    /// <summary>
    /// Returns true whenever a zombie has a target this frame, including the frame it attacks. A
    /// target is replaced when it is no longer valid or has itself become a zombie.
    /// </summary>
    private bool UpdateZombieNPCHunt()
    {
        if (!ZombieNPCEnabled)
        {
            zombieTarget = null;
            return false;
        }
        if (!ZombieCombat.IsValid(zombieTarget) ||
            ZombieCombat.IsZombie(zombieTarget))
            zombieTarget = ZombieCombat.FindNearest(
                transform.position,
                this,
                IsOnHomeIsland,
                true);
        if (zombieTarget == null)
            return false;
        Vector3 toTarget = zombieTarget.position - transform.position;
        Vector3 horizontal = Vector3.ProjectOnPlane(toTarget, Vector3.up);
        // The attack test uses full 3D distance, while steering uses only the horizontal part.
        // After an attack the heading is zero, so the zombie stands still that frame.
        if (toTarget.magnitude <= ZombieCombat.AttackDistance)
        {
            ZombieCombat.BreakTarget(
                zombieTarget,
                transform.position,
                true);
            zombieTarget = null;
            direction = Vector3.zero;
            return true;
        }
        direction = horizontal.normalized;
        directionTimer = 1f;
        return true;
    }

    /// <summary>
    /// Gives Police and Robber NPCs actual movement goals. Police pursue the
    /// nearest Robber NPC on the same island; Robbers flee from the nearest
    /// Police NPC on that island.
    /// </summary>
    private bool UpdatePoliceRobberBehavior()
    {
        // Both flags are cleared first so a chase or flight state never outlives the frame that
        // stops producing it; Update reads them to choose the speed.
        policeChasing = false;
        robberFleeing = false;
        if (PoliceNPCEnabled)
        {
            // Police keep a suspect only while it is still a Robber, within 45 m
            // and on the home island.
            if (!PoliceRobberAI.IsRobber(policeTarget) ||
                (policeTarget.position - transform.position).sqrMagnitude > PoliceRobberAI.PoliceChaseRange * PoliceRobberAI.PoliceChaseRange ||
                !IsOnHomeIsland(policeTarget.position))
                policeTarget = PoliceRobberAI.FindNearestRobber(
                    transform.position,
                    this,
                    IsOnHomeIsland);
            if (policeTarget == null)
                return false;
            Vector3 toSuspect = Vector3.ProjectOnPlane(
                policeTarget.position - transform.position,
                Vector3.up);
            // Police stop within 0.85 m of the suspect horizontally but still report chasing.
            direction = toSuspect.magnitude > 0.85f
                ? toSuspect.normalized
                : Vector3.zero;
            policeChasing = true;
            directionTimer = 1f;
            return true;
        }

        // A non-Police NPC drops any suspect. Robbers look up the nearest Police every frame
        // instead of keeping one.
        policeTarget = null;
        if (!RobberNPCEnabled)
        {
            robberThreat = null;
            return false;
        }
        robberThreat = PoliceRobberAI.FindNearestPolice(
            transform.position,
            this,
            IsOnHomeIsland);
        if (robberThreat == null)
            return false;
        Vector3 fromPolice = Vector3.ProjectOnPlane(
            transform.position - robberThreat.position,
            Vector3.up);
        // When the Robber stands within 0.1 m of the Police position, it flees sideways instead of
        // normalizing a near-zero vector.
        if (fromPolice.sqrMagnitude < 0.01f)
            fromPolice = transform.right;
        direction = fromPolice.normalized;
        robberFleeing = true;
        directionTimer = 1f;
        return true;
    }

    /// <summary>
    /// Blends a pull of length 0.65 toward homeCenter with a random x/z offset in [-1, 1], so
    /// headings lean homeward without being fixed. At homeCenter the pull normalizes to zero and
    /// the heading is fully random; the fallback catches a sum that normalizes to zero. Wandering
    /// keeps the result for 2.5–6 s.
    /// </summary>
    private void PickDirection()
    {
        Vector3 towardIsland = Vector3.ProjectOnPlane(homeCenter - transform.position, Vector3.up);
        direction = (towardIsland.normalized * 0.65f + new Vector3(UnityEngine.Random.Range(-1f, 1f), 0f, UnityEngine.Random.Range(-1f, 1f))).normalized;
        if (direction.sqrMagnitude < 0.1f)
            direction = Vector3.forward;
        directionTimer = UnityEngine.Random.Range(2.5f, 6f);
    }

    /// <summary>
    /// Casts from 5 m above the point and 20 m down, so ground up to 15 m below counts. Hits are
    /// sorted nearest first because RaycastAll returns them unordered. Rigidbody colliders and
    /// CharacterControllers are skipped, so cars, broken pieces and other walkers never count as
    /// ground. The first remaining hit decides by its root, and finding no ground returns false.
    /// </summary>
    private bool IsOnHomeIsland(Vector3 position)
    {
        if (homeIsland == null)
            return true;

        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 5f, Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.attachedRigidbody != null || hit.collider is CharacterController)
                continue;
            return hit.collider.transform.root == homeIsland;
        }
        return false;
    }

    /// <summary>
    /// Uses the same nearest-static-ground rule as IsOnHomeIsland, reaching from 6 m above to 24 m
    /// below, and returns that collider's root or null.
    /// </summary>
    private static Transform FindIslandBelow(Vector3 position)
    {
        RaycastHit[] hits = Physics.RaycastAll(
            position + Vector3.up * 6f,
            Vector3.down,
            30f,
            ~0,
            QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.attachedRigidbody != null ||
                hit.collider is CharacterController)
                continue;
            return hit.collider.transform.root;
        }
        return null;
    }

    /// <summary>
    /// Only hits whose root name contains "car" in any letter case, moving at 2.5 m/s or more,
    /// break the pedestrian. Pieces inherit 55 percent of the car's velocity, so a 10 m/s car adds
    /// 5.5 m/s.
    /// </summary>
    private void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (broken)
            return;
        if (!hit.collider.transform.root.name.ToLowerInvariant().Contains("car"))
            return;

        Rigidbody body = hit.collider.attachedRigidbody;
        if (body == null || body.linearVelocity.magnitude < 2.5f)
            return;
        BreakApart(body.linearVelocity);
    }

    /// <summary>
    /// StartCoroutine runs BreakAndRebuild up to its first yield at once, so broken is already true
    /// when this returns and later calls are ignored. Dropping the targets makes the rebuilt NPC
    /// search afresh.
    /// </summary>
    public void BreakApart(Vector3 impactVelocity)
    {
        if (broken)
            return;
        zombieTarget = null;
        policeTarget = null;
        robberThreat = null;
        ++BreakCount;
        breakupRoutine = StartCoroutine(BreakAndRebuild(impactVelocity));
    }

    /// <summary>
    /// Works whether or not a break is in progress: it stops the coroutine and reattaches detached
    /// pieces the way BreakAndRebuild's last step does.
    /// </summary>
    public void RespawnAt(Vector3 position, Quaternion rotation)
    {
        if (breakupRoutine != null)
            StopCoroutine(breakupRoutine);
        breakupRoutine = null;

        if (activePieces != null)
        {
            foreach (PieceState piece in activePieces)
            {
                BlockvilleBrokenPiece metadata =
                    piece.transform.GetComponent<BlockvilleBrokenPiece>();
                if (metadata != null)
                    metadata.RestoreLayers();
                if (piece.body != null)
                {
                    // Destroy only takes effect at the end of the frame, so the body is first made
                    // kinematic and collision-free to stop it acting for the rest of this frame.
                    // The colliders below are disabled for the same reason.
                    piece.body.isKinematic = true;
                    piece.body.detectCollisions = false;
                    Destroy(piece.body);
                }
                foreach (Collider col in piece.colliders)
                {
                    if (col == null)
                        continue;
                    col.enabled = false;
                    Destroy(col);
                }
                piece.transform.SetParent(piece.parent, false);
                piece.transform.localPosition = piece.localPosition;
                piece.transform.localRotation = piece.localRotation;
                piece.transform.localScale = piece.localScale;
            }
            activePieces = null;
        }

        if (controller == null)
            controller = GetComponent<CharacterController>();
        // The controller is disabled while teleporting because an enabled CharacterController can
        // overwrite a direct transform change.
        controller.enabled = false;
        transform.SetPositionAndRotation(position, rotation);
        verticalSpeed = -2f;
        // Resetting fallStartY and wasGrounded at the new spot stops the next landing from
        // counting the teleport as a fall.
        fallStartY = position.y;
        wasGrounded = true;
        broken = false;
        zombieTarget = null;
        policeTarget = null;
        robberThreat = null;
        controller.enabled = true;
        PickDirection();
    }

    private IEnumerator BreakAndRebuild(Vector3 impactVelocity)
    {
        broken = true;
        controller.enabled = false;
        // Sharing the list through activePieces lets RespawnAt undo the break at any point of its
        // timeline: detach, 4 s of physics, a 0.9 s blend back, then reattach.
        List<PieceState> pieces = new List<PieceState>();
        activePieces = pieces;
        string[] names =
        {
            "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg"
        };

        foreach (string name in names)
        {
            Transform piece = visual.Find(name);
            if (piece == null)
                continue;
            // The original parent and local pose are saved before detaching. SetParent with
            // worldPositionStays true leaves the piece where it was.
            PieceState state = new PieceState
            {
                transform = piece,
                parent = piece.parent,
                localPosition = piece.localPosition,
                localRotation = piece.localRotation,
                localScale = piece.localScale
            };
            piece.SetParent(null, true);

            MeshFilter[] meshes =
                piece.GetComponentsInChildren<MeshFilter>();
            foreach (MeshFilter mesh in meshes)
            {
                // One box collider per mesh, sized to the mesh's local bounds. They are kept in
                // state.colliders so both rebuild paths remove exactly these.
                BoxCollider col =
                    mesh.gameObject.AddComponent<BoxCollider>();
                if (mesh.sharedMesh != null)
                {
                    col.center = mesh.sharedMesh.bounds.center;
                    col.size = mesh.sharedMesh.bounds.size;
                }
                state.colliders.Add(col);
            }

            state.body = piece.gameObject.AddComponent<Rigidbody>();
            state.body.mass = 0.7f;
            BlockvilleBrokenPiece.Prepare(piece.gameObject, state.body);
            // The launch adds 2.5 m/s outward from the NPC's origin and a random part of up to 2
            // m/s. Its vertical part is made positive and raised by 2.5 m/s, so every piece rises
            // at least that fast before the impact share.
            Vector3 outward = (piece.position - transform.position).normalized;
            Vector3 burst = outward * 2.5f + Random.insideUnitSphere * 2f;
            burst.y = Mathf.Abs(burst.y) + 2.5f;
            state.body.linearVelocity = impactVelocity * 0.55f + burst;
            state.body.angularVelocity = Random.insideUnitSphere * 8f;
            pieces.Add(state);
        }

        yield return new WaitForSeconds(4f);
        List<Vector3> starts = new List<Vector3>();
        List<Quaternion> rotations = new List<Quaternion>();
        foreach (PieceState piece in pieces)
        {
            // Pieces are frozen and made kinematic so the blend below controls them fully. Their
            // start poses go into lists that run parallel to pieces.
            piece.body.linearVelocity = Vector3.zero;
            piece.body.angularVelocity = Vector3.zero;
            piece.body.isKinematic = true;
            piece.body.detectCollisions = false;
            foreach (Collider col in piece.colliders)
                col.enabled = false;
            starts.Add(piece.transform.position);
            rotations.Add(piece.transform.rotation);
        }

        float elapsed = 0f;
        while (elapsed < 0.9f)
        {
            // SmoothStep eases in and out, and targets are recomputed each frame from the parent's
            // current transform. The loop can end with amount just below 1, so the reattach step
            // below snaps the exact saved pose.
            float amount = Mathf.SmoothStep(0f, 1f, elapsed / 0.9f);
            for (int i = 0; i < pieces.Count; i++)
            {
                PieceState piece = pieces[i];
                piece.transform.position = Vector3.Lerp(
                    starts[i],
                    piece.parent.TransformPoint(piece.localPosition),
                    amount);
                piece.transform.rotation = Quaternion.Slerp(
                    rotations[i],
                    piece.parent.rotation * piece.localRotation,
                    amount);
            }
            elapsed += Time.deltaTime;
            yield return null;
        }

        foreach (PieceState piece in pieces)
        {
            BlockvilleBrokenPiece metadata =
                piece.transform.GetComponent<BlockvilleBrokenPiece>();
            if (metadata != null)
                metadata.RestoreLayers();
            Destroy(piece.body);
            foreach (Collider col in piece.colliders)
                Destroy(col);
            piece.transform.SetParent(piece.parent, false);
            piece.transform.localPosition = piece.localPosition;
            piece.transform.localRotation = piece.localRotation;
            piece.transform.localScale = piece.localScale;
        }
        activePieces = null;

        breakupRoutine = null;
        // Movement state is reset as in RespawnAt. broken is cleared only after the controller is
        // enabled again, so Update never moves a disabled controller.
        verticalSpeed = -2f;
        fallStartY = transform.position.y;
        wasGrounded = true;
        controller.enabled = true;
        broken = false;
        PickDirection();
    }

    /// <summary>
    /// Starts true so the first airborne frame records fallStartY before any landing check can run.
    /// </summary>
    private bool wasGrounded = true;

    /// <summary>
    /// Snapshot of one detached piece: its original parent and local pose, plus the rigidbody and
    /// colliders added for the break.
    /// </summary>
    private sealed class PieceState
    {
        public Transform transform;
        public Transform parent;
        public Vector3 localPosition;
        public Vector3 localScale;
        public Quaternion localRotation;
        public Rigidbody body;
        public readonly List<Collider> colliders = new List<Collider>();
    }
}
