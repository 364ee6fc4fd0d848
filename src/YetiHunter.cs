/*
 * Guards a cave: the creature patrols near its start point and hunts the nearest player, NPC
 * walker or chicken that enters the guard cylinder around home. It breaks that victim on contact,
 * then walks home through the cave entrance and waits out a cooldown before hunting again. Update
 * picks one destination per frame in priority order: return home, chase, then patrol. While
 * crossing the entrance the CharacterController is switched off and the transform glides at home
 * height. A fast car hit scatters the body into physics pieces that reassemble after four seconds.
 * In network-animation-only mode, Update just animates from observed motion.
 */
using System.Collections;
using UnityEngine;

public sealed class YetiHunter : MonoBehaviour
{
    /// <summary>
    /// Root of the model; its children are found by name ("Body", "Head", "Tail", limb names) for
    /// animation and breakage. A missing child is skipped, and a null root turns both off.
    /// </summary>
    public Transform visual;
    /// <summary>
    /// Optional marker for the cave mouth. When null, the entrance is taken to be 18 units behind
    /// home along the starting rotation.
    /// </summary>
    public Transform caveEntrance;
    public bool quadruped;
    public float awarenessRadius = 38f;
    public float disengageRadius = 52f;
    public float maximumDistanceFromCave = 68f;
    public float chaseSpeed = 5.6f;
    /// <summary>
    /// Horizontal radius of the guard zone checked by IsInsideCave; the zone also allows 7 units of
    /// height difference.
    /// </summary>
    public float caveGuardRadius = 13f;
    /// <summary>
    /// Measured between the Yeti's and the target's positions, both raised by one unit, so it
    /// equals their plain distance.
    /// </summary>
    public float attackDistance = 2.1f;
    /// <summary>
    /// Negative values are clamped to zero when the cooldown is set.
    /// </summary>
    public float huntCooldownSeconds = 6f;

    CharacterController controller;
    Transform target;
    /// <summary>
    /// Captured from the spawn transform in Awake. It is the centre of the guard zone, the patrol
    /// area and the respawn point after a fall.
    /// </summary>
    Vector3 caveHome;
    Quaternion caveRotation;
    float verticalSpeed;
    bool broken;
    float animationPhase;
    Vector3 patrolPoint;
    float patrolTimer;
    Vector3 bodyRestPosition;
    Vector3 headRestPosition;
    Quaternion headRestRotation;
    Quaternion tailRestRotation;
    /// <summary>
    /// True from BeginReturnHome until the Yeti is within 1.2 units of home after passing the
    /// entrance; target scanning is skipped meanwhile.
    /// </summary>
    bool returningHome;
    bool passedReturnEntrance;
    /// <summary>
    /// Set while a chase routes through the entrance to reach a target outside the 13-unit inner
    /// area; cleared once the exterior point is reached or a new target is chosen.
    /// </summary>
    bool leavingCaveThroughEntrance;
    bool passedExitEntrance;
    float nextHuntAllowedTime;
    /// <summary>
    /// When set, another source moves the transform and this component only animates.
    /// </summary>
    bool networkAnimationOnly;
    Vector3 lastNetworkPosition;
    /// <summary>
    /// Keeps the walk cycle playing for 0.3 s after the last observed movement, so single still
    /// frames don't make the animation flicker.
    /// </summary>
    float networkMovingUntil;

    public bool IsBroken => broken;
    public int BreakCount { get; private set; }
    public int RebuildCount { get; private set; }
    public int AnimationTickCount { get; private set; }
    public int TargetsBroken { get; private set; }
    public int ChickenScanCount { get; private set; }
    public int ChickenInsideCaveCount { get; private set; }
    public bool HasTarget => target != null;
    public Transform CurrentTarget => target;
    public bool ReturningHome => returningHome;
    public string CurrentTargetName => target != null ? target.name : string.Empty;
    public Vector3 CaveHome => caveHome;
    public Vector3 CaveEntrancePosition => CaveEntrance;
    /// <summary>
    /// Horizontal distance only; height differences are ignored.
    /// </summary>
    public float DistanceFromHome => Vector3.ProjectOnPlane(transform.position - caveHome, Vector3.up).magnitude;
    public float HuntCooldownRemaining => Mathf.Max(0f, nextHuntAllowedTime - Time.time);
    /// <summary>
    /// Resets the baseline position so the next Update doesn't read the whole gap since the last
    /// sample as movement. Enabling the mode counts as moving for 0.3 s.
    /// </summary>
    public void SetNetworkAnimationOnly(bool value)
    {
        networkAnimationOnly = value;
        lastNetworkPosition = transform.position;
        networkMovingUntil = value ? Time.time + 0.3f : 0f;
    }

    /// <summary>
    /// Rest poses are read here, before Animate first writes to the parts, because every animation
    /// frame is built as an offset from these values.
    /// </summary>
    void Awake()
    {
        controller = GetComponent<CharacterController>();
        if (visual != null)
        {
            Vector3 visualPosition = visual.localPosition;
            visualPosition.y = -0.1f;
            visual.localPosition = visualPosition;
        }
        caveHome = transform.position;
        caveRotation = transform.rotation;
        // A random phase per instance keeps several Yetis from swinging in step.
        animationPhase = Random.Range(0f, 10f);
        Transform body = visual != null ? visual.Find("Body") : null;
        Transform head = visual != null ? visual.Find("Head") : null;
        bodyRestPosition = body != null ? body.localPosition : Vector3.zero;
        headRestPosition = head != null ? head.localPosition : Vector3.zero;
        headRestRotation = head != null ? head.localRotation : Quaternion.identity;
        Transform tail = visual != null ? visual.Find("Tail") : null;
        tailRestRotation = tail != null ? tail.localRotation : Quaternion.identity;
        PickPatrolPoint();
    }

    void Update()
    {
        // While broken, the rebuild coroutine owns the pieces and the controller.
        if (broken || controller == null) return;
        if (networkAnimationOnly)
        {
            // 0.0004 is 0.02 squared, so horizontal motion above 0.02 units in one frame counts as
            // walking.
            if (Vector3.ProjectOnPlane(transform.position - lastNetworkPosition, Vector3.up).sqrMagnitude > 0.0004f)
                networkMovingUntil = Time.time + 0.3f;
            lastNetworkPosition = transform.position;
            Animate(Time.time < networkMovingUntil);
            return;
        }
        // The controller is normally disabled only while crossing the entrance, so a disabled
        // controller with neither crossing flag set means something else has paused the Yeti.
        if (!controller.enabled && !returningHome && !leavingCaveThroughEntrance) return;
        // Falling more than 18 units below home triggers a teleport back to home. The controller
        // is off during the move because a CharacterController can override direct transform
        // changes.
        if (transform.position.y < caveHome.y - 18f)
        {
            controller.enabled = false;
            transform.SetPositionAndRotation(caveHome, caveRotation);
            verticalSpeed = -2f;
            controller.enabled = true;
        }
        if (!returningHome) AcquireTarget();
        // Patrol only runs with no target and no return in progress.
        if (target == null && !returningHome)
        {
            patrolTimer -= Time.deltaTime;
            // A new point is chosen when the 3–6.5 s timer runs out or the Yeti gets within 1.2
            // units horizontally.
            if (patrolTimer <= 0f || Vector3.ProjectOnPlane(patrolPoint - transform.position, Vector3.up).magnitude < 1.2f)
                PickPatrolPoint();
        }
        // Returning home takes priority over chasing, and chasing over patrol.
        Vector3 destination = returningHome ? ReturnDestination() : target != null ? ChaseDestination(target.position) : patrolPoint;
        bool crossingCaveEntrance = returningHome || leavingCaveThroughEntrance;
        // The visible entrance is a small ground opening. Let the Yeti pass
        // through it in both directions instead of pacing beside the wall.
        controller.detectCollisions = !crossingCaveEntrance;
        // Restores the controller after a crossing, which ran with it disabled.
        if (!crossingCaveEntrance && !controller.enabled) controller.enabled = true;
        Vector3 toDestination = Vector3.ProjectOnPlane(destination - transform.position, Vector3.up);
        // Stops 1.5 units short of a target, which leaves AttackTargetIfClose room to fire, and
        // 0.6 units short of any other destination.
        bool moving = toDestination.magnitude > (target != null ? 1.5f : 0.6f);
        if (moving)
        {
            Vector3 direction = toDestination.normalized;
            // Turn rate scales with frame time: at 60 fps the factor is about 0.117, so the Yeti
            // closes roughly 12% of the remaining angle each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(direction), 7f * Time.deltaTime);
            // Patrol and return run at 55% of chase speed; with defaults that is 5.6 × 0.55 = 3.08
            // units/s.
            float speed = target != null ? chaseSpeed : chaseSpeed * 0.55f;
            CollisionFlags flags = CollisionFlags.None;
            // Crossing moves the transform directly and pins its height to home, so the Yeti can
            // pass through the narrow opening without gravity or wall contacts.
            if (crossingCaveEntrance)
            {
                if (controller.enabled) controller.enabled = false;
                transform.position += direction * speed * Time.deltaTime;
                transform.position = new Vector3(transform.position.x, caveHome.y, transform.position.z);
                verticalSpeed = -2f;
            }
            else
            {
                // Airborne fall speed grows by 24 units/s². The steady −2 while grounded keeps the
                // controller pressed to the floor so isGrounded stays true.
                verticalSpeed = controller.isGrounded ? -2f : verticalSpeed - 24f * Time.deltaTime;
                flags = controller.Move((direction * speed + Vector3.up * verticalSpeed) * Time.deltaTime);
            }
            // On patrol, hitting a wall sideways picks a new point instead of pushing into it.
            if (target == null && (flags & CollisionFlags.Sides) != 0) PickPatrolPoint();
        }
        else
        {
            if (crossingCaveEntrance)
            {
                verticalSpeed = -2f;
            }
            else
            {
                verticalSpeed = controller.isGrounded ? -2f : verticalSpeed - 24f * Time.deltaTime;
                controller.Move(Vector3.up * verticalSpeed * Time.deltaTime);
            }
        }
        Animate(moving);
        // Runs after moving, so the distance check uses this frame's position.
        if (target != null) AttackTargetIfClose();
        // Home counts as reached only after the entrance leg. Collisions are turned back on here
        // because crossing switched them off.
        if (returningHome && passedReturnEntrance && Vector3.ProjectOnPlane(transform.position - caveHome, Vector3.up).magnitude < 1.2f)
        {
            returningHome = false;
            if (!controller.enabled) controller.enabled = true;
            controller.detectCollisions = true;
            PickPatrolPoint();
        }
    }

    /// <summary>
    /// Height is always flattened to home level so the horizontal distance checks and the pinned
    /// crossing height agree.
    /// </summary>
    Vector3 CaveEntrance
    {
        get
        {
            Vector3 entrance = caveEntrance != null
                ? caveEntrance.position
                : caveHome + caveRotation * (Vector3.back * 18f);
            entrance.y = caveHome.y;
            return entrance;
        }
    }

    // The Yeti walks back through the cave mouth first; home is reached
    // only after passing that entrance.
    Vector3 ReturnDestination()
    {
        // The flag latches once the Yeti is within 1.7 units of the entrance. BeginReturnHome
        // presets it when the Yeti already stands in the guard zone, so it walks straight home.
        if (!passedReturnEntrance)
        {
            if (Vector3.ProjectOnPlane(transform.position - CaveEntrance, Vector3.up).magnitude > 1.7f)
                return CaveEntrance;
            passedReturnEntrance = true;
        }
        return caveHome;
    }

    /// <summary>
    /// A target within 13 units of home is chased directly. Otherwise, if the Yeti is within 17
    /// units of home, it first walks to the entrance, then to a point 3 units past it toward the
    /// target, then chases directly. For example, with the Yeti at home and a target 30 units out,
    /// it takes three legs: entrance, exterior point, target.
    /// </summary>
    Vector3 ChaseDestination(Vector3 targetPosition)
    {
        if (Vector3.ProjectOnPlane(targetPosition - caveHome, Vector3.up).magnitude < 13f)
        {
            leavingCaveThroughEntrance = false;
            passedExitEntrance = false;
            return targetPosition;
        }

        if (!leavingCaveThroughEntrance &&
            Vector3.ProjectOnPlane(transform.position - caveHome, Vector3.up).magnitude < 17f)
        {
            leavingCaveThroughEntrance = true;
            passedExitEntrance = false;
        }

        if (leavingCaveThroughEntrance)
        {
            if (!passedExitEntrance)
            {
                if (Vector3.ProjectOnPlane(transform.position - CaveEntrance, Vector3.up).magnitude > 1.7f)
                    return CaveEntrance;
            }
            // Latches so the Yeti doesn't turn back to the entrance once it moves toward the
            // exterior point.
            passedExitEntrance = true;
            Vector3 towardTarget = Vector3.ProjectOnPlane(targetPosition - CaveEntrance, Vector3.up).normalized;
            // The exterior point is recomputed each frame, so it follows the target's bearing from
            // the entrance.
            Vector3 exteriorPoint = CaveEntrance + towardTarget * 3f;
            if (Vector3.ProjectOnPlane(transform.position - exteriorPoint, Vector3.up).magnitude > 1.7f)
                return exteriorPoint;
            leavingCaveThroughEntrance = false;
            passedExitEntrance = false;
        }
        return targetPosition;
    }

    /// <summary>
    /// Picks a random point in a 7.5-unit disk centred 3 units in front of home along the starting
    /// rotation, and a new 3–6.5 s timer.
    /// </summary>
    void PickPatrolPoint()
    {
        Vector2 flat = Random.insideUnitCircle * 7.5f;
        patrolPoint = caveHome + caveRotation * new Vector3(flat.x, 0f, flat.y + 3f);
        patrolTimer = Random.Range(3f, 6.5f);
    }

    /// <summary>
    /// A target that becomes inactive ends the hunt with a return home. Scanning only happens with
    /// no target, no return and an expired cooldown. Players are checked before NPCs and chickens,
    /// and a tie keeps the earlier one.
    /// </summary>
    void AcquireTarget()
    {
        if (target != null && !target.gameObject.activeInHierarchy) BeginReturnHome();
        if (returningHome) return;
        if (target != null) return;
        if (Time.time < nextHuntAllowedTime) return;
        float nearest = float.PositiveInfinity;
        var players = FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++) Consider(players[i].transform, ref nearest);
        var npcs = FindObjectsByType<NPCWalker>(FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++) Consider(npcs[i].transform, ref nearest);
        var chickens = FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None);
        for (int i = 0; i < chickens.Length; i++)
        {
            // The chicken counters only record how many chickens were seen and how many were in
            // the zone; they don't affect targeting.
            ChickenScanCount++;
            if (IsInsideCave(chickens[i].transform.position)) ChickenInsideCaveCount++;
            Consider(chickens[i].transform, ref nearest);
        }
    }

    /// <summary>
    /// Only candidates inside the guard zone qualify. The strict less-than keeps the first of
    /// equally near candidates. Each new best resets the exit-route flags so the route is planned
    /// for that target.
    /// </summary>
    void Consider(Transform candidate, ref float best)
    {
        if (candidate == null || !IsInsideCave(candidate.position)) return;
        float squared = (candidate.position - transform.position).sqrMagnitude;
        if (squared >= best) return;
        target = candidate;
        leavingCaveThroughEntrance = false;
        passedExitEntrance = false;
        best = squared;
    }

    /// <summary>
    /// The zone is a vertical cylinder: for example, with radius 13, an offset of (10, 5, 0) is
    /// inside and (0, 8, 0) is outside.
    /// </summary>
    bool IsInsideCave(Vector3 position)
    {
        Vector3 offset = position - caveHome;
        return Vector3.ProjectOnPlane(offset, Vector3.up).magnitude <= caveGuardRadius &&
               Mathf.Abs(offset.y) <= 7f;
    }

    void AttackTargetIfClose()
    {
        // A target out of reach is left alone, and the chase continues next frame.
        if (target == null || Vector3.Distance(transform.position + Vector3.up, target.position + Vector3.up) > attackDistance) return;
        // The victim is flung 6 units/s horizontally away from the Yeti plus 3 units/s upward.
        Vector3 launchVelocity = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up).normalized * 6f + Vector3.up * 3f;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        NPCWalker npc = target.GetComponent<NPCWalker>();
        ChaosChicken chicken = target.GetComponent<ChaosChicken>();
        // A driving player, or a target that is already broken or has none of the three
        // components, keeps the target without starting a cooldown or a return. The player
        // component is checked first, then NPC, then chicken.
        if (player != null && player.IsDriving) return;
        else if (player != null && !player.IsBroken) player.BreakApart(launchVelocity);
        else if (npc != null && !npc.IsBroken) npc.BreakApart(launchVelocity);
        else if (chicken != null && !chicken.IsBroken) chicken.BreakApart(launchVelocity);
        else return;
        TargetsBroken++;
        // The cooldown only starts after a successful break, and AcquireTarget will not look again
        // until it passes.
        nextHuntAllowedTime = Time.time + Mathf.Max(0f, huntCooldownSeconds);
        BeginReturnHome();
    }

    /// <summary>
    /// Clears the target and any exit route. The entrance leg is skipped if the Yeti is already
    /// inside the guard zone.
    /// </summary>
    void BeginReturnHome()
    {
        target = null;
        returningHome = true;
        leavingCaveThroughEntrance = false;
        passedExitEntrance = false;
        passedReturnEntrance = IsInsideCave(transform.position);
    }

    /// <summary>
    /// Moving runs the cycle at 9 rad/s with ±32° swings; idle runs it at 2 rad/s with ±4°.
    /// Quadrupeds move diagonal leg pairs together, and bipeds swing each arm opposite its leg. The
    /// body bounces up to 1.15 units while walking.
    /// </summary>
    void Animate(bool moving)
    {
        AnimationTickCount++;
        float cycle = Time.time * (moving ? 9f : 2f) + animationPhase;
        float swing = Mathf.Sin(cycle) * (moving ? 32f : 4f);
        if (quadruped)
        {
            SetRotation("FL Leg", swing); SetRotation("BR Leg", swing);
            SetRotation("FR Leg", -swing); SetRotation("BL Leg", -swing);
            Transform tail = visual != null ? visual.Find("Tail") : null;
            if (tail != null)
                tail.localRotation = tailRestRotation * Quaternion.Euler(0, Mathf.Sin(cycle * 0.85f) * (moving ? 22f : 9f), 0);
        }
        else
        {
            SetRotation("L_Arm", -swing); SetRotation("R_Arm", swing);
            SetRotation("L_Leg", swing); SetRotation("R_Leg", -swing);
        }
        Transform body = visual != null ? visual.Find("Body") : null;
        if (body != null)
            body.localPosition = bodyRestPosition + Vector3.up * (moving ? Mathf.Abs(Mathf.Sin(cycle)) * 1.15f : Mathf.Sin(cycle) * 0.18f);
        Transform head = visual != null ? visual.Find("Head") : null;
        if (head != null)
        {
            head.localPosition = headRestPosition + Vector3.up * (moving ? Mathf.Abs(Mathf.Sin(cycle)) * 0.35f : 0f);
            head.localRotation = headRestRotation * Quaternion.Euler(0, moving ? 0 : Mathf.Sin(cycle * 0.55f) * 8f, 0);
            Transform mouth = head.Find("Mouth_Top");
            if (mouth != null)
                mouth.localRotation = Quaternion.Euler(moving ? Mathf.Abs(Mathf.Sin(cycle)) * 12f : 0f, 0, 0);
        }
    }

    /// <summary>
    /// Lets outside code play the walk or idle pose without running the movement logic in Update.
    /// </summary>
    public void AnimateForCinematic(bool moving)
    {
        Animate(moving);
    }

    /// <summary>
    /// Sets a pure X rotation, so any rest rotation on the limb is replaced, not offset.
    /// </summary>
    void SetRotation(string name, float angle)
    {
        Transform part = visual != null ? visual.Find(name) : null;
        if (part != null) part.localRotation = Quaternion.Euler(angle, 0, 0);
    }

    /// <summary>
    /// Only a rigidbody belonging to a DriveableCar moving at 2.5 units/s or more breaks the Yeti;
    /// its velocity becomes the impact.
    /// </summary>
    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        Rigidbody body = hit.collider.attachedRigidbody;
        if (!broken && body != null && body.GetComponentInParent<DriveableCar>() != null && body.linearVelocity.magnitude >= 2.5f)
            BreakApart(body.linearVelocity);
    }

    /// <summary>
    /// Ignored while already broken. The return is queued first so the Yeti heads home after the
    /// rebuild even if no target was set.
    /// </summary>
    public void BreakApart(Vector3 impactVelocity)
    {
        if (broken) return;
        BeginReturnHome();
        StartCoroutine(BreakAndRebuild(impactVelocity));
    }

    /// <summary>
    /// Detaches each named part with a collider and rigidbody and flings it. After four seconds the
    /// parts are frozen, eased back to their rest poses over 0.9 s, and reattached with the physics
    /// components removed.
    /// </summary>
    IEnumerator BreakAndRebuild(Vector3 impactVelocity)
    {
        broken = true;
        BreakCount++;
        target = null;
        controller.enabled = false;
        var pieces = new System.Collections.Generic.List<PieceState>();
        string[] names = quadruped
            ? new[] { "Body", "Head", "Tail", "FL Leg", "FR Leg", "BL Leg", "BR Leg" }
            : new[] { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" };
        foreach (string name in names)
        {
            Transform piece = visual != null ? visual.Find(name) : null;
            if (piece == null) continue;
            var state = new PieceState
            {
                transform = piece, parent = piece.parent,
                localPosition = piece.localPosition, localRotation = piece.localRotation, localScale = piece.localScale
            };
            // Keeps the world pose so the piece starts flying from where it stood.
            piece.SetParent(null, true);
            foreach (MeshFilter meshPart in piece.GetComponentsInChildren<MeshFilter>())
            {
                BoxCollider collider = meshPart.gameObject.AddComponent<BoxCollider>();
                // Box colliders match each mesh's local bounds; a missing mesh leaves Unity's
                // default box.
                if (meshPart.sharedMesh != null) { collider.center = meshPart.sharedMesh.bounds.center; collider.size = meshPart.sharedMesh.bounds.size; }
                state.colliders.Add(collider);
            }
            state.body = piece.gameObject.AddComponent<Rigidbody>();
            state.body.mass = 1.1f;
            BlockvilleBrokenPiece.Prepare(piece.gameObject, state.body);
            // Each piece flies outward from the Yeti at 3 units/s with up to 2.2 random, and its
            // vertical part is made positive and raised by 3 so pieces pop upward.
            Vector3 awayFromYeti = (piece.position - transform.position).normalized * 3f + Random.insideUnitSphere * 2.2f;
            awayFromYeti.y = Mathf.Abs(awayFromYeti.y) + 3f;
            // Only 55% of the impact carries into the pieces.
            state.body.linearVelocity = impactVelocity * 0.55f + awayFromYeti;
            state.body.angularVelocity = Random.insideUnitSphere * 7f;
            pieces.Add(state);
        }
        yield return new WaitForSeconds(4f);
        var starts = new System.Collections.Generic.List<Vector3>();
        var rotations = new System.Collections.Generic.List<Quaternion>();
        foreach (PieceState piece in pieces)
        {
            piece.body.linearVelocity = Vector3.zero;
            piece.body.angularVelocity = Vector3.zero;
            // Kinematic and collision-free so physics doesn't fight the scripted easing back.
            piece.body.isKinematic = true;
            piece.body.detectCollisions = false;
            foreach (Collider collider in piece.colliders)
                collider.enabled = false;
            starts.Add(piece.transform.position);
            rotations.Add(piece.transform.rotation);
        }
        for (float elapsed = 0f; elapsed < 0.9f; elapsed += Time.deltaTime)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / 0.9f);
            for (int i = 0; i < pieces.Count; i++)
            {
                PieceState piece = pieces[i];
                // The goal pose is recomputed each frame from the parent's current transform and
                // the saved local pose.
                piece.transform.position = Vector3.Lerp(starts[i], piece.parent.TransformPoint(piece.localPosition), t);
                piece.transform.rotation = Quaternion.Slerp(rotations[i], piece.parent.rotation * piece.localRotation, t);
            }
            yield return null;
        }
        foreach (PieceState piece in pieces)
        {
            BlockvilleBrokenPiece marker = piece.transform.GetComponent<BlockvilleBrokenPiece>();
            if (marker != null) marker.RestoreLayers();
            Destroy(piece.body);
            foreach (Collider collider in piece.colliders) Destroy(collider);
            // Reparenting without keeping world pose, then writing back the saved local values,
            // gives an exact rest pose whatever the last eased frame left.
            piece.transform.SetParent(piece.parent, false);
            piece.transform.localPosition = piece.localPosition;
            piece.transform.localRotation = piece.localRotation;
            piece.transform.localScale = piece.localScale;
        }
        controller.enabled = true;
        verticalSpeed = -2f;
        broken = false;
        RebuildCount++;
        // The rebuilt Yeti always heads home first, with its target cleared.
        BeginReturnHome();
    }

    /// <summary>
    /// Snapshot of one detached part: its original parent and local pose for the rebuild, plus the
    /// physics components added for the scatter so they can be removed afterwards.
    /// </summary>
    sealed class PieceState
    {
        public Transform transform;
        public Transform parent;
        public Vector3 localPosition;
        public Vector3 localScale;
        public Quaternion localRotation;
        public Rigidbody body;
        public readonly System.Collections.Generic.List<Collider> colliders = new System.Collections.Generic.List<Collider>();
    }
}
