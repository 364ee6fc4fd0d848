/*
 * Drives a CharacterController player. Update reads either the keyboard bindings or an assigned
 * gamepad and turns camera-relative input into walking, jumping, noclip flight, jetpack thrust,
 * web swinging or zombie auto-hunting. It then runs the per-hand grab or web logic and detects
 * hard landings. The prefix of the visual's name picks the abilities, so ReplaceVisual changes
 * them and rebuilds both HandState records. BreakApart starts a coroutine that throws the body
 * parts off as physics pieces and later puts them back. Respawn, SetDriving and the teleports
 * reset the shared verticalSpeed, fallStartY and wasGrounded state. LateUpdate then pulls the
 * camera in along the pivot wherever geometry blocks it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(CharacterController))]
public sealed class PlayerMovementTest : MonoBehaviour
{
    /// <summary>
    /// Reach limit in world units, shared by the sphere-cast grab and by player detection. The
    /// nearest point of the target's collider must lie within 0.8 of the hand's grip.
    /// </summary>
    private const float MaximumGrabReachFromHand = 0.8f;

    /// <summary>
    /// A null gamepad selects the keyboard and mouse path, through BlockvilleInputBindings and the
    /// legacy mouse axes, in every input check of this class.
    /// </summary>
    public UnityEngine.InputSystem.Gamepad AssignedGamepad => gamepad;

    public float moveSpeed = 6f;
    /// <summary>
    /// Walking applies this only when sprintEnabled is set and sprint is held. Noclip flight
    /// applies it whenever sprint is held.
    /// </summary>
    public float ghostSprintMultiplier = 2f;
    /// <summary>
    /// Used as a Slerp factor per second. At 12 and a 60 Hz frame, each frame closes about a fifth
    /// of the remaining turn angle.
    /// </summary>
    public float turnSpeed = 12f;
    /// <summary>
    /// The mouse value multiplies the raw per-frame axis delta with no deltaTime. The controller
    /// value is in degrees per second at full stick deflection, and the vertical axis uses 0.765 of
    /// it.
    /// </summary>
    public float mouseLookSensitivity = 3f;
    public float controllerLookSensitivity = 170f;
    /// <summary>
    /// Turned into a take-off speed of sqrt(jumpHeight * -2 * gravity). With 1.5 and -24 that is
    /// sqrt(72), about 8.49 units per second, so gravity is expected to be negative.
    /// </summary>
    public float jumpHeight = 1.5f;
    public float gravity = -24f;

    [Header("Third Person Camera Collision")]
    [Min(0.05f)]
    public float cameraCollisionRadius = 0.3f;
    [Min(0f)]
    public float cameraCollisionPadding = 0.12f;
    [Min(0.1f)]
    public float cameraPullInSpeed = 30f;
    [Min(0.1f)]
    public float cameraReturnSpeed = 9f;

    /// <summary>
    /// The model child. The start of its name selects the abilities, and its children Body, Head,
    /// L_Arm, R_Arm, L_Leg and R_Leg are animated, posed and broken off by name.
    /// </summary>
    public Transform visual;
    /// <summary>
    /// Free look sets its world rotation, and driving sets its local rotation. A child Camera found
    /// under it is used for aiming, grabbing and collision.
    /// </summary>
    public Transform cameraPivot;

    private CharacterController controller;
    /// <summary>
    /// Units per second. While grounded it is held at -2, so each Move keeps pressing the
    /// controller into the floor.
    /// </summary>
    private float verticalSpeed;
    /// <summary>
    /// World yaw for free look. It builds up without bounds and is refreshed from the pivot when
    /// the player leaves a vehicle.
    /// </summary>
    private float cameraYaw;
    private float cameraPitch;
    /// <summary>
    /// Yaw relative to the seat while driving, kept within plus or minus 150 degrees.
    /// </summary>
    private float carLookYaw;
    /// <summary>
    /// The height at which the player last left the ground. Landing at least 5.5 units below it
    /// breaks the player apart.
    /// </summary>
    private float fallStartY;
    private bool wasGrounded = true;
    /// <summary>
    /// True from the first step of BreakAndRebuild until its last step, or until Respawn. While it
    /// is set, Update does nothing but check for respawn.
    /// </summary>
    private bool broken;
    private bool driving;
    public bool IsFlying => flying;
    public bool IsDriving => driving;
    public bool SprintEnabled => sprintEnabled;
    public bool SyrelorTeleportEnabled => syrelorTeleportEnabled;
    public bool DirectHandMapping => directHandMapping;
    public bool ReverseGrabPitch => reverseGrabPitch;

    /// <summary>
    /// The ability flags are worked out from visual.name on every read, so swapping or renaming the
    /// visual switches abilities at once.
    /// </summary>
    public bool BatmanGrappleEnabled =>
        visual != null && visual.name.StartsWith("Batman");

    /// <summary>
    /// Two name prefixes enable web swinging, and the grapple mode is one of them, so grappling
    /// runs on the web code and only changes how it is drawn.
    /// </summary>
    public bool WebSwingEnabled =>
        visual != null &&
        (visual.name.StartsWith("Spider-Man") || BatmanGrappleEnabled);

    public bool LeftWebAttached => leftHand != null && leftHand.webAttached;
    public bool RightWebAttached => rightHand != null && rightHand.webAttached;

    /// <summary>
    /// Reports zero instead of the stored length while the hand has no web attached.
    /// </summary>
    public float LeftWebLength =>
        leftHand != null && leftHand.webAttached ? leftHand.webLength : 0f;

    public float RightWebLength =>
        rightHand != null && rightHand.webAttached ? rightHand.webLength : 0f;

    public bool BatmanHookVisible =>
        BatmanGrappleEnabled &&
        ((leftHand != null && leftHand.grappleHookLine != null && leftHand.grappleHookLine.enabled) ||
         (rightHand != null && rightHand.grappleHookLine != null && rightHand.grappleHookLine.enabled));

    /// <summary>
    /// Only the left hand's line is checked. It counts as black when its brightest start color
    /// channel is below 0.15, which the dark cable color set in DrawWeb meets.
    /// </summary>
    public bool BatmanCableIsBlack =>
        BatmanGrappleEnabled &&
        leftHand != null &&
        leftHand.webLine != null &&
        leftHand.webLine.startColor.maxColorComponent < 0.15f;

    public bool MandalorianJetpackEnabled =>
        visual != null && visual.name.StartsWith("Mandalorian");

    public bool JetpackActive => jetpackActive;
    public float JetpackSecondsRemaining => jetpackFuel;

    /// <summary>
    /// True only when both flame lines exist and are enabled.
    /// </summary>
    public bool JetpackVisualActive =>
        leftJetFlame != null &&
        leftJetFlame.enabled &&
        rightJetFlame != null &&
        rightJetFlame.enabled;

    public bool PlayableZombieEnabled =>
        visual != null && visual.name.StartsWith("Zombie");

    public bool PlayablePoliceEnabled =>
        visual != null && visual.name.StartsWith("Police");

    public bool PlayableRobberEnabled =>
        visual != null && visual.name.StartsWith("Robber");

    public bool CanUseNpcSpawnMenu =>
        visual != null && (visual.name.StartsWith("Cynetra") || visual.name.StartsWith("Syrelor"));

    public bool ZombieHuntActive => zombieHuntActive;
    /// <summary>
    /// Seconds without manual movement before a playable zombie starts hunting. It resets to zero
    /// whenever the hunt resets.
    /// </summary>
    public float ZombieIdleSeconds => zombieIdleTimer;

    /// <summary>
    /// Counts only successful short teleports from TrySyrelorTeleport. TrySyrelorTravel does not
    /// add to it.
    /// </summary>
    public int SyrelorTeleportCount { get; private set; }

    public bool IsBroken => broken;
    /// <summary>
    /// Goes up once for each BreakApart that actually starts, because calls made while already
    /// broken return early.
    /// </summary>
    public int BreakCount { get; private set; }
    public Vector3 LastBreakImpactVelocity { get; private set; }

    /// <summary>
    /// Keyboard input gives -1, 0 or 1 on each axis, so a diagonal has a length of about 1.41.
    /// Update clamps the combined direction afterwards. The stick value is returned as read.
    /// </summary>
    public Vector2 MoveAxes
    {
        get
        {
            // While the pause menu holds gameplay input, movement reads as zero, so Update and any
            // outside readers both see no movement.
            if (BlockyPauseMenu.GameplayInputLocked)
                return Vector2.zero;

            if (gamepad == null)
            {
                return new Vector2(
                    (BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.MoveRight) ? 1f : 0f) -
                    (BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.MoveLeft) ? 1f : 0f),
                    (BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.MoveForward) ? 1f : 0f) -
                    (BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.MoveBackward) ? 1f : 0f));
            }
            return gamepad.leftStick.ReadValue();
        }
    }

    public bool InteractPressedThisFrame
    {
        get
        {
            if (BlockyPauseMenu.GameplayInputLocked)
                return false;

            // The gamepad's north button or the Interact binding, pressed on this frame only.
            return gamepad == null
                ? BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Interact)
                : gamepad.buttonNorth.wasPressedThisFrame;
        }
    }

    public bool PauseBlocksGameplayInput =>
        BlockyPauseMenu.GameplayInputLocked;

    /// <summary>
    /// Turns a world direction into the pivot's seated pitch and yaw relative to the player root.
    /// For example, a direction straight behind the car gives a local yaw of 180, which stays 180
    /// after NormalizeAngle and is clamped to 150.
    /// </summary>
    public void PreserveDrivingLookDirection(Vector3 worldDirection)
    {
        // Directions shorter than 0.1 units give no usable rotation and are ignored.
        if (cameraPivot == null || worldDirection.sqrMagnitude < 0.01f)
            return;

        Quaternion targetWorld = Quaternion.LookRotation(
            worldDirection.normalized,
            Vector3.up);
        Quaternion localTarget = Quaternion.Inverse(transform.rotation) * targetWorld;
        Vector3 euler = localTarget.eulerAngles;

        // Uses the same pitch limits as UpdateCameraLook, so mouse or stick look carries on from
        // here without a jump.
        cameraPitch = Mathf.Clamp(NormalizeAngle(euler.x), -60f, 65f);
        carLookYaw = Mathf.Clamp(NormalizeAngle(euler.y), -150f, 150f);
        cameraPivot.localRotation = Quaternion.Euler(cameraPitch, carLookYaw, 0f);
    }

    /// <summary>
    /// Maps eulerAngles output in the range 0 to 360 onto -180 to 180. For example, 350 becomes -10
    /// and 180 stays 180. It undoes only a single wrap.
    /// </summary>
    private static float NormalizeAngle(float angle)
    {
        return angle > 180f ? angle - 360f : angle;
    }

    /// <summary>
    /// Records the join frame so that the south-button press that assigned the pad is not also read
    /// as a jump on that same frame.
    /// </summary>
    public void AssignGamepad(UnityEngine.InputSystem.Gamepad assigned)
    {
        gamepad = assigned;
        joinedFrame = Time.frameCount;
    }

    /// <summary>
    /// Clears vertical speed and sets wasGrounded, so a fall after flight is measured from where
    /// flight ended. Turning flight on also re-enables this component.
    /// </summary>
    public void SetFlying(bool enabled)
    {
        flying = enabled;
        verticalSpeed = 0f;
        wasGrounded = true;
        if (enabled)
            this.enabled = true;
        if (controller == null) controller = GetComponent<CharacterController>();
        // The controller is off during flight, so MoveNoclip moves the transform through
        // colliders. While driving or broken, other code owns controller.enabled, so it is left
        // alone.
        if (controller != null && !driving && !broken)
            controller.enabled = !enabled;
    }

    public void SetSprintEnabled(bool enabled)
    {
        sprintEnabled = enabled;
    }

    public void SetSyrelorTeleportEnabled(bool enabled)
    {
        syrelorTeleportEnabled = enabled;
    }

    /// <summary>
    /// Moves the player 4.25 units along the direction and returns whether it moved. It is refused
    /// while broken, driving, or with a disabled controller.
    /// </summary>
    public bool TrySyrelorTeleport(Vector3 direction)
    {
        if (!syrelorTeleportEnabled || broken || driving ||
            controller == null || !controller.enabled)
        {
            return false;
        }

        // A near-zero direction falls back to the player's forward. The second check covers a
        // degenerate forward too.
        if (direction.sqrMagnitude < 0.01f)
            direction = transform.forward;
        if (direction.sqrMagnitude < 0.01f)
            return false;

        Vector3 before = transform.position;
        // Both hands let go first, so carried bodies, webs and anchors don't stay attached across
        // the jump.
        ReleaseHand(leftHand);
        ReleaseHand(rightHand);
        // The controller is switched off around the direct position write and then back on, so the
        // new position is written straight to the transform instead of going through Move.
        controller.enabled = false;
        transform.position = before + direction.normalized * 4.25f;
        controller.enabled = true;
        verticalSpeed = 0f;
        fallStartY = transform.position.y;
        wasGrounded = true;
        // Syncs the transforms so that physics queries later this frame see the new position.
        Physics.SyncTransforms();
        // Movement under 0.1 units counts as a failure and does not raise SyrelorTeleportCount.
        if (Vector3.Distance(transform.position, before) < 0.1f)
            return false;

        SyrelorTeleportCount++;
        return true;
    }

    /// <summary>
    /// Places the player at an absolute destination and detaches it from any parent. Unlike the
    /// short teleport it also works with the controller disabled, and it always returns true once
    /// its guards pass.
    /// </summary>
    public bool TrySyrelorTravel(Vector3 destination)
    {
        if (!syrelorTeleportEnabled || broken || driving || controller == null)
            return false;

        ReleaseHand(leftHand);
        ReleaseHand(rightHand);
        bool wasEnabled = controller.enabled;
        if (wasEnabled)
            controller.enabled = false;

        transform.SetParent(null, true);
        transform.position = destination;
        // Starts with the usual ground-hugging -2 and a fresh fall origin, so arriving high up is
        // not treated as a fall from the old spot.
        verticalSpeed = -2f;
        fallStartY = destination.y;
        wasGrounded = true;

        if (wasEnabled)
            controller.enabled = true;
        Physics.SyncTransforms();
        return true;
    }

    /// <summary>
    /// Used only while flying. The direction is clamped to length 1, and negative multipliers count
    /// as zero. For example, speed 6, multiplier 2, water scale 1 and a frame of 0.02 seconds move
    /// the player 0.24 units.
    /// </summary>
    public void MoveNoclip(Vector3 direction, float deltaTime, float speedMultiplier = 1f)
    {
        if (!flying || direction.sqrMagnitude <= 0f || deltaTime <= 0f)
            return;
        transform.position +=
            Vector3.ClampMagnitude(direction, 1f) * moveSpeed * Mathf.Max(0f, speedMultiplier) *
            OceanWaterPhysics.MovementScaleAt(transform.position) * deltaTime;
    }

    /// <summary>
    /// Another player's hand calls this each frame through UpdateHand. With an enabled controller
    /// the pull goes through Move, so walls still block it. Otherwise the position is moved
    /// directly.
    /// </summary>
    public void ApplyPlayerPull(Vector3 displacement)
    {
        if (broken || driving || displacement.sqrMagnitude <= 0f)
            return;
        if (flying || controller == null || !controller.enabled)
        {
            transform.position += displacement;
            return;
        }
        controller.Move(displacement);
    }

    /// <summary>
    /// Per-hand state for both grabbing and webs. buttonHeld holds last frame's trigger state, so
    /// press and release edges can be told apart.
    /// </summary>
    private sealed class HandState
    {
        public Transform arm;
        public Transform grip;
        public Rigidbody heldBody;
        public BlockvilleGrabbable heldDoor;
        public PlayerMovementTest heldPlayer;
        public Transform originalParent;
        public bool wasKinematic;
        /// <summary>
        /// Set when the hand latches onto something fixed or heavy. The player is then pulled
        /// toward anchorPoint, which is rebuilt from anchorLocalPoint whenever anchorTransform
        /// moves.
        /// </summary>
        public bool fixedAnchor;
        public Vector3 anchorPoint;
        public Transform anchorTransform;
        public Vector3 anchorLocalPoint;
        public bool buttonHeld;
        public bool webAttached;
        /// <summary>
        /// Rope length. The web constraint pulls only when the grip is farther from the anchor than
        /// this.
        /// </summary>
        public float webLength;
        public Vector3 webAnchorPoint;
        public Vector3 webAnchorLocalPoint;
        public Transform webAnchorTransform;
        public Rigidbody webAnchorBody;
        public LineRenderer webLine;
        public LineRenderer grappleHookLine;
    }

    /// <summary>
    /// Keeps a body part's original parent and local position, rotation and scale so the rebuild
    /// can restore them exactly, along with the rigidbody and box colliders added during breakup.
    /// </summary>
    private sealed class PieceState
    {
        public Transform transform;
        public Transform parent;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
        public Rigidbody body;
        public readonly List<Collider> temporaryColliders = new List<Collider>();
    }

    /// <summary>
    /// Null when the current visual has no matching arm. Every hand method checks for null before
    /// using one.
    /// </summary>
    private HandState leftHand;
    private HandState rightHand;
    private Vector3 visualRestPosition;
    private Vector3 respawnPosition;
    private Quaternion respawnRotation;
    private Coroutine breakupRoutine;
    /// <summary>
    /// Set only while a breakup is in progress, so Respawn can put the pieces back if it interrupts
    /// the coroutine.
    /// </summary>
    private List<PieceState> activePieces;
    private UnityEngine.InputSystem.Gamepad gamepad;
    private int joinedFrame;
    private bool directHandMapping;
    private bool reverseGrabPitch;
    private bool flying;
    private bool sprintEnabled;
    private bool syrelorTeleportEnabled;
    private Vector3 webSwingVelocity;
    private bool jetpackActive;
    /// <summary>
    /// Seconds of thrust left. It is refilled to the full duration on landing, on respawn and when
    /// the visual is replaced.
    /// </summary>
    private float jetpackFuel = MandalorianJetpackDuration;
    private bool jetpackWasGrounded = true;
    private LineRenderer leftJetFlame;
    private LineRenderer rightJetFlame;
    private float zombieIdleTimer;
    private bool zombieHuntActive;
    private Transform zombieTarget;
    private Camera playerCamera;
    private Vector3 cameraRestLocalPosition;
    private float cameraRestDistance;
    private float currentCameraDistance;
    /// <summary>
    /// A preallocated buffer for the camera sphere cast. With the non-allocating cast, hits beyond
    /// the 32nd are not returned.
    /// </summary>
    private readonly RaycastHit[] cameraCollisionHits = new RaycastHit[32];
    /// <summary>
    /// The longest web shot, in units, measured from the camera along its forward.
    /// </summary>
    private const float WebMaximumDistance = 75f;
    private const float WebSwingAcceleration = 14f;
    private const float WebMaximumSpeed = 24f;
    private const float WebReelSpeed = 9f;
    private const float WebObjectPullAcceleration = 24f;
    /// <summary>
    /// Seven seconds of total thrust per refill, spent one second per second of thrust.
    /// </summary>
    private const float MandalorianJetpackDuration = 7f;
    private const float MandalorianJetpackRiseSpeed = 8.5f;

    /// <summary>
    /// Swaps in a new model, resets the jetpack and zombie hunt, and rebuilds both hands against
    /// the new arms. Passing null or the current visual does nothing.
    /// </summary>
    public void ReplaceVisual(
        Transform replacement,
        bool useDirectHandMapping = false,
        bool useReverseGrabPitch = false,
        bool fitGripToRenderedArm = false)
    {
        if (replacement == null || replacement == visual)
            return;

        // Releasing first returns carried bodies to their original parents. Otherwise they would
        // still hang under the old arm's grip when the old visual is destroyed.
        ReleaseHand(leftHand);
        ReleaseHand(rightHand);

        Transform oldVisual = visual;
        visual = replacement;
        directHandMapping = useDirectHandMapping;
        reverseGrabPitch = useReverseGrabPitch;
        jetpackFuel = MandalorianJetpackDuration;
        jetpackActive = false;
        jetpackWasGrounded = true;
        UpdateJetpackVisual(false);
        ResetZombieHunt();
        // Passing false keeps the replacement's authored local pose relative to the player.
        visual.SetParent(transform, false);
        visual.gameObject.SetActive(true);
        // Captured after parenting, so the idle bob and the seated pose offset from the new
        // model's position.
        visualRestPosition = visual.localPosition;

        // The old hands' web and hook lines hang under the player, not the old visual, so they
        // are destroyed with their materials before the new hands replace them.
        foreach (HandState oldHand in new[] { leftHand, rightHand })
            foreach (LineRenderer line in new[] { oldHand?.webLine, oldHand?.grappleHookLine })
                if (line != null) { Destroy(line.sharedMaterial); Destroy(line.gameObject); }

        // Runs after visual is reassigned, so CreateHand finds the arms in the new model.
        leftHand   = CreateHand("L_Arm", new Vector3(-0.5f, -6.5f, 0f), fitGripToRenderedArm);
        rightHand  = CreateHand("R_Arm", new Vector3(0.5f, -6.5f, 0f), fitGripToRenderedArm);

        if (oldVisual != null)
        {
            // Destroy takes effect only at the end of the frame, so the old model is deactivated
            // first to hide it straight away.
            oldVisual.gameObject.SetActive(false);
            Destroy(oldVisual.gameObject);
        }
    }

    /// <summary>
    /// Caches the controller, takes the starting yaw, records the spawn pose for Respawn, builds
    /// the hands and locks the cursor.
    /// </summary>
    void Awake()
    {
        controller = GetComponent<CharacterController>();
        cameraYaw = transform.eulerAngles.y;
        EnsureCameraCollisionState();
        if (visual != null)
            visualRestPosition = visual.localPosition;

        respawnPosition = transform.position;
        respawnRotation = transform.rotation;

        leftHand   = CreateHand("L_Arm", new Vector3(-0.5f, -6.5f, 0f));   // left hand
        rightHand  = CreateHand("R_Arm", new Vector3(0.5f, -6.5f, 0f));   // right hand

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>
    /// Runs after Update has rotated the pivot, so the cast uses this frame's look direction.
    /// Unscaled time lets the distance keep easing even when the time scale is zero.
    /// </summary>
    void LateUpdate()
    {
        UpdateCameraCollision(Time.unscaledDeltaTime);
    }

    /// <summary>
    /// Finds the camera lazily, including an inactive one. A rest distance of 0.001 or less doubles
    /// as the not-yet-captured flag, so a camera placed exactly at the pivot origin leaves
    /// collision switched off.
    /// </summary>
    private void EnsureCameraCollisionState()
    {
        if (cameraPivot == null)
            return;

        if (playerCamera == null)
            playerCamera = cameraPivot.GetComponentInChildren<Camera>(true);
        if (playerCamera == null)
            return;

        // Store the camera's authored local placement once.
        if (cameraRestDistance <= 0.001f)
        {
            cameraRestLocalPosition = playerCamera.transform.localPosition;
            cameraRestDistance = cameraRestLocalPosition.magnitude;
            currentCameraDistance = cameraRestDistance;
        }
    }

    /// <summary>
    /// Casts a sphere from the pivot toward the camera's rest offset and keeps the nearest hit. The
    /// target distance becomes that hit minus the padding, clamped between the radius and the rest
    /// distance. For example, rest 4, padding 0.12 and a hit at 2.5 give 2.38. The camera then
    /// moves there at 30 units per second, about 0.48 per 60 Hz frame.
    /// </summary>
    private void UpdateCameraCollision(float deltaTime)
    {
        EnsureCameraCollisionState();
        if (cameraPivot == null || playerCamera == null || cameraRestDistance <= 0.001f)
            return;

        // TransformVector applies the pivot's rotation and scale, so the cast follows the current
        // look direction.
        Vector3 restWorldOffset = cameraPivot.TransformVector(cameraRestLocalPosition);
        Vector3 direction = restWorldOffset.normalized;
        float desiredDistance = cameraRestDistance;

        int count = Physics.SphereCastNonAlloc(
            cameraPivot.position,
            cameraCollisionRadius,
            direction,
            cameraCollisionHits,
            cameraRestDistance + cameraCollisionPadding,
            ~0,
            QueryTriggerInteraction.Ignore);

        // Every collider under the same root is skipped. While seated, the player is parented to
        // the seat, so the vehicle shares that root and never blocks the camera.
        Transform ownRoot = transform.root;
        float nearestObstruction = float.PositiveInfinity;

        for (int index = 0; index < count; index++)
        {
            Collider hitCollider = cameraCollisionHits[index].collider;
            if (hitCollider == null || hitCollider is CharacterController ||
                hitCollider.transform.root == ownRoot)
                continue;

            nearestObstruction = Mathf.Min(
                nearestObstruction,
                cameraCollisionHits[index].distance);
        }

        // With no counted hit, the desired distance stays at the full rest distance and the camera
        // eases back out.
        if (!float.IsPositiveInfinity(nearestObstruction))
        {
            desiredDistance = Mathf.Clamp(
                nearestObstruction - cameraCollisionPadding,
                cameraCollisionRadius,
                cameraRestDistance);
        }

        // A faster speed is used for pulling in than for returning, so walls are cleared quickly
        // but the camera recovers gently.
        float speed = desiredDistance < currentCameraDistance
            ? cameraPullInSpeed
            : cameraReturnSpeed;
        currentCameraDistance = Mathf.MoveTowards(
            currentCameraDistance,
            desiredDistance,
            Mathf.Max(0f, deltaTime) * speed);
        // Scaling the rest offset keeps its direction and changes only its length.
        playerCamera.transform.localPosition =
            cameraRestLocalPosition * (currentCameraDistance / cameraRestDistance);
    }

    /// <summary>
    /// Locks and hides the cursor again when the window regains focus, unless the pause menu holds
    /// input.
    /// </summary>
    void OnApplicationFocus(bool focused)
    {
        if (!focused)
            return;
        if (BlockyPauseMenu.GameplayInputLocked)
            return;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }

    /// <summary>
    /// Per-frame order: pause check, respawn key, manual break, stop if broken, camera look, stop
    /// if driving, teleport, movement direction, zombie override, hand-hold lock, limb animation,
    /// vertical speed, the move itself, hands, and finally landing detection.
    /// </summary>
    void Update()
    {
        if (BlockyPauseMenu.GameplayInputLocked)
            return;

        // The respawn key exists only on the keyboard path and is ignored while driving.
        if (gamepad == null && BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Respawn) && !driving)
        {
            Respawn();
            return;
        }

        bool manualBreakRequested = gamepad != null
            ? gamepad.buttonWest.wasPressedThisFrame
            : BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Break);
        if (manualBreakRequested && !broken && !driving)
        {
            // A manual break throws the pieces up and forward: 3 units per second up plus 2 along
            // the player's facing.
            BreakApart(Vector3.up * 3f + transform.forward * 2f);
            return;
        }

        if (broken) return;

        // Look runs before the driving return, so the seated camera can still look around.
        UpdateCameraLook();
        if (driving) return;

        // Teleport shares the sprint binding and the east button. A press teleports, while holding
        // still counts as sprinting below.
        bool syrelorTeleportRequested = syrelorTeleportEnabled &&
                                       (gamepad != null
                                            ? gamepad.buttonEast.wasPressedThisFrame
                                            : BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Sprint));
        if (syrelorTeleportRequested)
        {
            Vector3 lookDirection = cameraPivot != null ? cameraPivot.forward : transform.forward;
            TrySyrelorTeleport(lookDirection);
        }

        Vector3 cameraForward = cameraPivot != null ? cameraPivot.forward : Vector3.forward;
        Vector3 cameraRight = cameraPivot != null ? cameraPivot.right : Vector3.right;
        // Walking drops the vertical part, so looking up or down neither tilts nor slows movement.
        // Pitch is clamped to 65 degrees, so the flattened forward never becomes zero length.
        // Flight keeps the vertical part for 3D movement.
        if (!flying) { cameraForward.y = 0f; cameraRight.y = 0f; }

        Vector2 movementInput = MoveAxes;
        Vector3 inputDirection =
            cameraForward.normalized * movementInput.y +
            cameraRight.normalized * movementInput.x;
        // For example, a keyboard diagonal of length 1.41 is cut to 1, so diagonals are not
        // faster.
        inputDirection = Vector3.ClampMagnitude(inputDirection, 1f);

        // While a zombie hunt runs, its flat direction replaces whatever the player entered.
        if (UpdatePlayableZombieHunt(
            movementInput,
            Time.deltaTime,
            out Vector3 huntDirection))
            inputDirection = huntDirection;

        bool webSwingActive = WebSwingEnabled &&
                              (LeftWebAttached || RightWebAttached);
        // Holding a fixed anchor without a web freezes walking, and it also blocks jumping and
        // jetpack thrust below.
        bool handHoldLocked = !webSwingActive &&
                              ((leftHand != null && leftHand.fixedAnchor) ||
                               (rightHand != null && rightHand.fixedAnchor));
        if (handHoldLocked) inputDirection = Vector3.zero;

        if (inputDirection.sqrMagnitude > 0.01f)
        {
            // Flight turns the body only by the horizontal part of the direction. The check below
            // skips turning when the player flies straight up or down, which would leave
            // LookRotation a zero vector.
            Vector3 facingDirection = flying
                ? new Vector3(inputDirection.x, 0f, inputDirection.z)
                : inputDirection;
            if (facingDirection.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation,
                Quaternion.LookRotation(facingDirection), turnSpeed * Time.deltaTime);
            if (visual != null)
            {
                // While walking, legs swing plus or minus 18 degrees at 11 radians per second,
                // about 1.75 Hz. Each arm swings opposite its own leg. In flight the limbs are
                // held straight.
                float swing = flying
                    ? 0f
                    : Mathf.Sin(Time.time * 11f) * 18f;
                Transform leftLeg = visual.Find("L_Leg");
                Transform rightLeg = visual.Find("R_Leg");
                Transform leftArm = visual.Find("L_Arm");
                Transform rightArm = visual.Find("R_Arm");
                if (leftLeg) leftLeg.localRotation = Quaternion.Euler(swing, 0f, 0f);
                if (rightLeg) rightLeg.localRotation = Quaternion.Euler(-swing, 0f, 0f);
                if (leftArm) leftArm.localRotation = Quaternion.Euler(-swing, 0f, 0f);
                if (rightArm) rightArm.localRotation = Quaternion.Euler(swing, 0f, 0f);
                Transform body = visual.Find("Body");
                Transform head = visual.Find("Head");
                if (body) body.localRotation = Quaternion.identity;
                if (head) head.localRotation = Quaternion.identity;
                // Clears any idle bob offset left from standing still.
                visual.localPosition = visualRestPosition;
            }
        }
        else if (visual != null)
        {
            // Idle pose: the model bobs up and down by 0.012 units, the body and head sway
            // slightly, and the arms sway plus or minus 2.2 degrees at a slower rate.
            float wave = Mathf.Sin(Time.time * 2.2f);
            float limbWave = Mathf.Sin(Time.time * 1.65f) * 2.2f;
            Transform body = visual.Find("Body");
            Transform head = visual.Find("Head");
            Transform leftLeg = visual.Find("L_Leg");
            Transform rightLeg = visual.Find("R_Leg");
            Transform leftArm = visual.Find("L_Arm");
            Transform rightArm = visual.Find("R_Arm");

            visual.localPosition = visualRestPosition + Vector3.up * (wave * 0.012f);
            if (body) body.localRotation = Quaternion.Euler(0f, wave * 0.7f, wave * 0.35f);
            if (head) head.localRotation = Quaternion.Euler(wave * 0.45f, -wave * 1.2f, 0f);
            if (leftArm) leftArm.localRotation = Quaternion.Euler(limbWave, 0f, 0f);
            if (rightArm) rightArm.localRotation = Quaternion.Euler(-limbWave, 0f, 0f);
            if (leftLeg) leftLeg.localRotation = Quaternion.identity;
            if (rightLeg) rightLeg.localRotation = Quaternion.identity;
        }

        // A disabled controller is never treated as grounded, so a stale isGrounded value is not
        // used.
        bool grounded = !flying && controller.enabled && controller.isGrounded;
        bool jumpHeld = gamepad != null
            ? gamepad.buttonSouth.isPressed
            : BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.Jump);
        // Thrust can be requested only while jump is held and the player is neither hanging from
        // an anchor nor swinging, because jump reels the web in instead.
        bool jetpackActiveThisFrame = UpdateMandalorianJetpack(
            jumpHeld && !handHoldLocked && !webSwingActive,
            grounded,
            Time.deltaTime);
        // Vertical speed comes from the first case that applies: flying, jetpack thrust, grounded,
        // or airborne.
        if (flying) verticalSpeed = 0f;
        else if (jetpackActiveThisFrame)
        {
            // Sustained, limited thrust: the rider is pulled upward until
            // landing replenishes the jetpack.
            verticalSpeed = Mathf.MoveTowards(
                verticalSpeed,
                MandalorianJetpackRiseSpeed,
                32f * Time.deltaTime);
        }
        else if (grounded)
        {
            verticalSpeed = -2f;
            // On the frame a gamepad joined, its south-button press is ignored.
            bool jumpPressed = gamepad != null
                ? Time.frameCount != joinedFrame && gamepad.buttonSouth.wasPressedThisFrame
                : BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Jump);
            if (!handHoldLocked && jumpPressed)
                verticalSpeed = Mathf.Sqrt(jumpHeight * -2f * gravity);
        }
        else
        {
            // In the air, gravity is scaled by the water function at the current position, and the
            // fall speed is then clamped there.
            verticalSpeed += gravity * OceanWaterPhysics.GravityScaleAt(transform.position) *
                             Time.deltaTime;
            verticalSpeed = OceanWaterPhysics.ClampFallSpeed(
                transform.position,
                verticalSpeed);
        }

        bool sprintHeld = gamepad != null
            ? gamepad.buttonEast.isPressed
            : BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.Sprint);
        float horizontalSpeed = moveSpeed *
            (sprintEnabled && sprintHeld ? ghostSprintMultiplier : 1f) *
            OceanWaterPhysics.MovementScaleAt(transform.position);
        // Flight ignores sprintEnabled and uses the multiplier whenever sprint is held.
        if (flying) MoveNoclip(
            inputDirection,
            Time.deltaTime,
            sprintHeld ? ghostSprintMultiplier : 1f);
        else if (webSwingActive)
        {
            // Jump shortens every attached web by WebReelSpeed while it is held.
            bool reelHeld = gamepad != null
                ? gamepad.buttonSouth.isPressed
                : BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.Jump);
            if (reelHeld)
            {
                ReelWeb(leftHand, Time.deltaTime);
                ReelWeb(rightHand, Time.deltaTime);
            }

            // Swing physics: input accelerates at 14 units per second squared, gravity acts at
            // 0.72 of its normal strength (about -17.3), and the total speed is capped at 24.
            webSwingVelocity += inputDirection *
                                (WebSwingAcceleration * Time.deltaTime);
            webSwingVelocity += Vector3.up *
                                (gravity * 0.72f * Time.deltaTime);
            webSwingVelocity = Vector3.ClampMagnitude(
                webSwingVelocity,
                WebMaximumSpeed);
            // The free move comes first, then each rope pulls the player back within its length.
            // The vertical speed then copies the swing's, so letting go continues the fall without
            // a jump.
            controller.Move(webSwingVelocity * Time.deltaTime);
            ApplyWebConstraint(leftHand);
            ApplyWebConstraint(rightHand);
            verticalSpeed = webSwingVelocity.y;
        }
        else controller.Move((inputDirection * horizontalSpeed +
                              Vector3.up * verticalSpeed) * Time.deltaTime);

        // An analog trigger counts as held above 0.35.
        bool pullLeft = gamepad != null ? gamepad.leftTrigger.ReadValue() > 0.35f : BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.LeftHand);
        bool pullRight = gamepad != null ? gamepad.rightTrigger.ReadValue() > 0.35f : BlockvilleInputBindings.Held(BlockvilleInputBindings.Action.RightHand);
        if (WebSwingEnabled)
        {
            // Unless directHandMapping is set, the inputs cross over: the left trigger or binding
            // drives the right hand and the right drives the left.
            if (directHandMapping)
            {
                UpdateWebHand(leftHand, pullLeft);
                UpdateWebHand(rightHand, pullRight);
            }
            else
            {
                UpdateWebHand(rightHand, pullLeft);
                UpdateWebHand(leftHand, pullRight);
            }
        }
        else if (directHandMapping)
        {
            UpdateHand(leftHand, pullLeft);
            UpdateHand(rightHand, pullRight);
        }
        else
        {
            UpdateHand(rightHand, pullLeft);
            UpdateHand(leftHand, pullRight);
        }

        // Flight skips landing detection and keeps wasGrounded true, so the next fall starts
        // measuring fresh.
        if (flying)
        {
            wasGrounded = true;
            return;
        }

        // Reads isGrounded after this frame's Move. For example, leaving a ledge at height 10 and
        // landing at 4 is a 6-unit drop, at least 5.5, so the player breaks apart.
        bool isGrounded = controller.isGrounded;
        if (wasGrounded && !isGrounded) fallStartY = transform.position.y;
        if (!wasGrounded && isGrounded && fallStartY - transform.position.y >= 5.5f)
        { BreakApart(Vector3.up * 2f); return; }
        wasGrounded = isGrounded;
    }

    /// <summary>
    /// Returns whether thrust is applied this frame. Fuel drains by deltaTime, limited to what is
    /// left, so holding jump gives at most 7 seconds of thrust per landing. Any visual without the
    /// jetpack prefix forces it off.
    /// </summary>
    private bool UpdateMandalorianJetpack(
        bool requested,
        bool grounded,
        float deltaTime)
    {
        if (!MandalorianJetpackEnabled)
        {
            jetpackActive = false;
            UpdateJetpackVisual(false);
            return false;
        }

        // Refills only on the frame the player lands after being airborne, so the fuel cannot be
        // topped up in mid-air.
        if (grounded && !jetpackWasGrounded)
            jetpackFuel = MandalorianJetpackDuration;
        jetpackWasGrounded = grounded;

        float consumed = requested
            ? Mathf.Min(Mathf.Max(0f, deltaTime), jetpackFuel)
            : 0f;
        // Once fuel hits zero, consumed is zero and the jetpack stays off, even while jump is
        // held, until the next refill.
        jetpackActive = requested && consumed > 0f;
        if (jetpackActive)
            jetpackFuel = Mathf.Max(0f, jetpackFuel - consumed);

        UpdateJetpackVisual(jetpackActive);
        return jetpackActive;
    }

    /// <summary>
    /// Creates both flames the first time thrust starts, then switches them on or off. Because they
    /// are drawn in world space, their points are rewritten every active frame.
    /// </summary>
    private void UpdateJetpackVisual(bool active)
    {
        if (active && (leftJetFlame == null || rightJetFlame == null))
        {
            leftJetFlame = CreateJetFlame("Left Jet Flame");
            rightJetFlame = CreateJetFlame("Right Jet Flame");
        }
        if (leftJetFlame != null) leftJetFlame.enabled = active;
        if (rightJetFlame != null) rightJetFlame.enabled = active;
        if (!active || leftJetFlame == null || rightJetFlame == null) return;

        // Keep the exhaust anchored beneath the back jets and point it in the
        // rider's heading.
        float pulse = 0.62f + Mathf.Sin(Time.time * 31f) * 0.1f;
        // Each flame starts 1.12 units up, 0.28 behind the player and 0.2 to either side. It
        // points downward and leans slightly forward.
        Vector3 backOffset = -transform.forward * 0.28f;
        Vector3 leftBase = transform.position + Vector3.up * 1.12f + backOffset -
                           transform.right * 0.2f;
        Vector3 rightBase = transform.position + Vector3.up * 1.12f + backOffset +
                            transform.right * 0.2f;
        leftJetFlame.SetPosition(0, leftBase);
        leftJetFlame.SetPosition(1,
            leftBase - Vector3.up * pulse + transform.forward * 0.08f);
        rightJetFlame.SetPosition(0, rightBase);
        rightJetFlame.SetPosition(1,
            rightBase - Vector3.up * (pulse * 0.94f) + transform.forward * 0.08f);
    }

    /// <summary>
    /// The line is parented to the player but uses world-space points. If neither shader is found,
    /// the line keeps Unity's default material.
    /// </summary>
    private LineRenderer CreateJetFlame(string flameName)
    {
        GameObject flameObject = new GameObject(flameName);
        flameObject.transform.SetParent(transform, false);
        LineRenderer line = flameObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.useWorldSpace = true;
        line.startWidth = 0.15f;
        line.endWidth = 0.035f;
        line.numCapVertices = 5;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        Shader shader = Shader.Find("Sprites/Default") ??
                        Shader.Find("Universal Render Pipeline/Unlit");
        if (shader != null) line.material = new Material(shader);
        line.startColor = new Color(1f, 0.9f, 0.25f);
        line.endColor = new Color(1f, 0.12f, 0.015f, 0.12f);
        return line;
    }

    /// <summary>
    /// After two seconds without keyboard/controller movement a playable
    /// zombie chooses the nearest non-zombie and hunts toward that live target.
    /// Returns true while that autonomous steering should replace player input.
    /// </summary>
    private bool UpdatePlayableZombieHunt(
        Vector2 manualInput,
        float deltaTime,
        out Vector3 huntDirection)
    {
        // The idle timer only advances while no hunt is running, and any manual input resets it.
        huntDirection = Vector3.zero;
        if (!PlayableZombieEnabled)
        {
            ResetZombieHunt();
            return false;
        }

        if (!zombieHuntActive)
        {
            if (manualInput.sqrMagnitude > 0.01f)
                zombieIdleTimer = 0f;
            else
                zombieIdleTimer += Mathf.Max(0f, deltaTime);

            if (zombieIdleTimer < 2f)
                return false;

            // If no target is found, the hunt stays off while the timer stays above 2, so the
            // search is tried again on every idle frame.
            zombieTarget = ZombieCombat.FindNearest(
                transform.position,
                this,
                null,
                true);
            zombieHuntActive = zombieTarget != null;
        }

        // An active hunt picks a new target when the current one is no longer valid or has become
        // a zombie itself, and gives up when none is left.
        if (!ZombieCombat.IsValid(zombieTarget) ||
            ZombieCombat.IsZombie(zombieTarget))
        {
            zombieTarget = ZombieCombat.FindNearest(
                transform.position,
                this,
                null,
                true);
            if (zombieTarget == null)
            {
                ResetZombieHunt();
                return false;
            }
        }

        // The strike check uses the full 3D distance, while steering uses only the horizontal
        // part.
        Vector3 toTarget = zombieTarget.position - transform.position;
        Vector3 flatDirection = Vector3.ProjectOnPlane(toTarget, Vector3.up);
        // The strike range uses full 3D distance, while steering uses only the horizontal
        // direction.
        if (toTarget.magnitude <= ZombieCombat.AttackDistance)
        {
            // After a strike the hunt resets, so the next hunt needs another two idle seconds.
            ZombieCombat.BreakTarget(zombieTarget, transform.position, true);
            ResetZombieHunt();
            return false;
        }

        // A target directly above or below gives a zero flat direction. Update treats that as no
        // movement, because its length is under 0.1.
        huntDirection = flatDirection.normalized;
        return true;
    }

    private void ResetZombieHunt()
    {
        zombieIdleTimer = 0f;
        zombieHuntActive = false;
        zombieTarget = null;
    }

    /// <summary>
    /// The mouse path uses the legacy Input axes, whose values are already per-frame deltas. The
    /// stick path multiplies by deltaTime. For example, a full right stick on a 60 Hz frame turns
    /// 170 × 0.0167, about 2.8 degrees.
    /// </summary>
    void UpdateCameraLook()
    {
        Vector2 lookInput = gamepad != null
            ? gamepad.rightStick.ReadValue()
            : Vector2.zero;
        float horizontalMouse = gamepad != null
            ? lookInput.x * controllerLookSensitivity * Time.deltaTime
            : Input.GetAxis("Mouse X") * mouseLookSensitivity;
        float verticalMouse = gamepad != null
            ? lookInput.y * (controllerLookSensitivity * 0.765f) * Time.deltaTime
            : Input.GetAxis("Mouse Y") * mouseLookSensitivity;
        // Vertical input is subtracted, so pushing up tilts the camera upward. Pitch stays between
        // -60 and 65 degrees in both modes.
        cameraPitch = Mathf.Clamp(cameraPitch - verticalMouse, -60f, 65f);
        if (driving)
        {
            // The car remains the body root. Preserve the vehicle's forward
            // direction while the player clamps their own view within its seat
            // arc. Claiming the whole 360 degree horizon here would free-spin
            // the camera around the vehicle.
            carLookYaw = Mathf.Clamp(carLookYaw + horizontalMouse, -150f, 150f);
            if (cameraPivot != null)
                cameraPivot.localRotation = Quaternion.Euler(cameraPitch, carLookYaw, 0f);
        }
        else
        {
            cameraYaw += horizontalMouse;
            if (cameraPivot != null)
                cameraPivot.rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0f);
        }
    }

    /// <summary>
    /// Any collider whose own name or root name contains "car", in any case, counts as a vehicle. A
    /// moving vehicle body under 2.5 units per second is ignored. A collider without a rigidbody
    /// always breaks the player, at 7 units per second opposite the contact normal.
    /// </summary>
    void OnControllerColliderHit(ControllerColliderHit hit)
    {
        if (broken) return;
        bool carByRoot = hit.collider.transform.root.name.ToLowerInvariant().Contains("car");
        bool carByCollider = hit.collider.name.ToLowerInvariant().Contains("car");
        if (!carByRoot && !carByCollider) return;

        Vector3 impact = hit.collider.attachedRigidbody != null
            ? hit.collider.attachedRigidbody.linearVelocity
            : -hit.normal * 7f;
        if (hit.collider.attachedRigidbody != null && impact.magnitude < 2.5f) return;
        BreakApart(impact.sqrMagnitude > 1f ? impact : -hit.normal * 7f);
    }

    /// <summary>
    /// StartCoroutine runs BreakAndRebuild up to its first yield straight away, so broken is
    /// already true when this returns and a second call in the same frame is ignored.
    /// </summary>
    public void BreakApart(Vector3 impactVelocity)
    {
        if (broken) return;
        LastBreakImpactVelocity = impactVelocity;
        jetpackActive = false;
        UpdateJetpackVisual(false);
        ResetZombieHunt();
        BreakCount++;
        ReleaseHand(leftHand);
        ReleaseHand(rightHand);
        breakupRoutine = StartCoroutine(BreakAndRebuild(impactVelocity));
    }

    /// <summary>
    /// Can interrupt a breakup. The coroutine is stopped and the pieces are put back first, so they
    /// are not left loose in the world when the player moves.
    /// </summary>
    public void Respawn()
    {
        if (breakupRoutine != null) StopCoroutine(breakupRoutine);
        breakupRoutine = null;
        ReleaseHand(leftHand);
        ReleaseHand(rightHand);
        RestorePiecesImmediately();

        // The controller is switched off before the transform is moved and switched back on at the
        // end, left off if flying, so the write takes effect directly.
        if (controller.enabled) controller.enabled = false;
        transform.SetParent(null, true);
        transform.position = respawnPosition;
        transform.rotation = respawnRotation;
        if (visual != null)
        {
            visual.localPosition = visualRestPosition;
            // Clears walking, idle and seated limb poses.
            foreach (string name in new[] { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" })
            {
                Transform part = visual.Find(name);
                if (part != null) part.localRotation = Quaternion.identity;
            }
        }
        verticalSpeed = -2f; fallStartY = respawnPosition.y; wasGrounded = true;
        driving = false; broken = false;
        jetpackFuel = MandalorianJetpackDuration;
        jetpackActive = false;
        jetpackWasGrounded = true;
        UpdateJetpackVisual(false);
        ResetZombieHunt();
        controller.enabled = !flying;
    }

    /// <summary>
    /// Returns null when there is no visual or no matching arm. An existing grip child is reused,
    /// so calling this again does not add duplicates. A new grip is placed at gripPosition in the
    /// arm's local space.
    /// </summary>
    private HandState CreateHand(string armName, Vector3 gripPosition, bool fitToRenderedArm = false)
    {
        if (visual == null) return null;
        Transform arm = visual.Find(armName);
        if (arm == null) return null;
        Transform grip = arm.Find(armName + " Grip");
        if (grip == null)
        {
            GameObject gripObject = new GameObject(armName + " Grip");
            grip = gripObject.transform;
            grip.SetParent(arm, false);
            grip.localPosition = gripPosition;
        }

        // Place the grab/hang origin at the bottom of the rendered arm.
        if (fitToRenderedArm)
        {
            Renderer[] renderers = arm.GetComponentsInChildren<Renderer>();
            if (renderers.Length > 0)
            {
                Bounds bounds = renderers[0].bounds;
                for (int index = 1; index < renderers.Length; index++)
                    bounds.Encapsulate(renderers[index].bounds);
                grip.position = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            }
        }
        return new HandState { arm = arm, grip = grip };
    }

    /// <summary>
    /// Grabbing happens only on the press edge, through TryGrab, and release only on the release
    /// edge. The actions while held run every frame and depend on what TryGrab latched onto.
    /// </summary>
    private void UpdateHand(HandState hand, bool held)
    {
        if (hand == null) return;

        if (held)
        {
            hand.arm.localRotation = Quaternion.Euler(reverseGrabPitch ? -82f : 82f, 0f, 0f);
            if (!hand.buttonHeld) TryGrab(hand);
            if (hand.heldPlayer != null)
            {
                // Drags the held player toward a point 1.05 below the grip, the same torso height
                // used by FindPlayerAlongRay, at up to 7.5 units per second.
                Vector3 pull = Vector3.ClampMagnitude(
                    hand.grip.position - Vector3.up * 1.05f -
                    hand.heldPlayer.transform.position,
                    7.5f * Time.deltaTime);
                hand.heldPlayer.ApplyPlayerPull(pull);
            }
            if (hand.heldDoor != null)
            {
                hand.heldDoor.DragDoorTo(hand.grip.position);
            }
            if (hand.fixedAnchor && controller.enabled)
            {
                if (hand.anchorTransform != null)
                    hand.anchorPoint = hand.anchorTransform.TransformPoint(hand.anchorLocalPoint);
                Vector3 toAnchor = hand.anchorPoint - hand.grip.position;
                // Moves the player up to 1.2 units per frame toward the anchor. The next line
                // stops downward speed, so gravity does not build up while hanging.
                controller.Move(Vector3.ClampMagnitude(
                    toAnchor,
                    1.2f));
                verticalSpeed = Mathf.Max(verticalSpeed, 0f);
            }
        }
        else if (hand.buttonHeld)
        {
            ReleaseHand(hand);
            hand.arm.localRotation = Quaternion.identity;
        }

        hand.buttonHeld = held;
    }

    /// <summary>
    /// Fires on the press edge, and follows and draws the anchor every held frame. If FireWeb hit
    /// nothing, the later calls return early and a new press is needed.
    /// </summary>
    private void UpdateWebHand(HandState hand, bool held)
    {
        if (hand == null) return;

        if (held)
        {
            hand.arm.localRotation =
                Quaternion.Euler(reverseGrabPitch ? -82f : 82f, 0f, 0f);
            if (!hand.buttonHeld) FireWeb(hand);
            RefreshWebAnchor(hand);
            DrawWeb(hand);
        }
        else if (hand.buttonHeld)
        {
            ReleaseWeb(hand);
            hand.arm.localRotation = Quaternion.identity;
        }

        hand.buttonHeld = held;
    }

    /// <summary>
    /// RaycastAll returns hits in no set order, so they are sorted by distance. The first hit
    /// outside the player's own hierarchy becomes the anchor, and only a non-kinematic rigidbody is
    /// stored as a body that can be pulled.
    /// </summary>
    private void FireWeb(HandState hand)
    {
        Camera aimCamera = cameraPivot != null
            ? cameraPivot.GetComponentInChildren<Camera>()
            : null;
        if (aimCamera == null) return;
        RaycastHit[] hits = Physics.RaycastAll(
            new Ray(aimCamera.transform.position, aimCamera.transform.forward),
            WebMaximumDistance,
            ~0,
            QueryTriggerInteraction.Ignore);
        System.Array.Sort(
            hits,
            (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (!hit.collider.transform.IsChildOf(transform))
            {
                Rigidbody hitBody = hit.collider.attachedRigidbody;
                AttachWeb(
                    hand,
                    hit.point,
                    hitBody != null
                        ? hitBody.transform
                        : hit.collider.transform,
                    hitBody != null && !hitBody.isKinematic
                        ? hitBody
                        : null);
                return;
            }
        }
    }

    /// <summary>
    /// The rope is set to 0.92 of the current distance, with a minimum of 1.25, so it starts
    /// slightly taut. For example, an anchor 20 units away gives length 18.4, and the first
    /// constraint pass pulls the player 1.6 units in.
    /// </summary>
    private void AttachWeb(
        HandState hand,
        Vector3 anchor,
        Transform anchorTransform,
        Rigidbody anchorBody = null)
    {
        if (hand == null) return;
        hand.webAttached = true;
        hand.webAnchorPoint = anchor;
        hand.webAnchorTransform = anchorTransform;
        hand.webAnchorBody = anchorBody;
        hand.webAnchorLocalPoint = anchorTransform != null
            ? anchorTransform.InverseTransformPoint(anchor)
            : Vector3.zero;
        hand.webLength = Mathf.Max(
            1.25f,
            Vector3.Distance(hand.grip.position, anchor) * 0.92f);
        // Only an almost still swing takes the controller's velocity. A first web therefore keeps
        // running momentum, while a second web keeps the current swing.
        if (webSwingVelocity.sqrMagnitude < 0.1f)
            webSwingVelocity = controller != null && controller.enabled
                ? controller.velocity
                : Vector3.zero;
        EnsureWebLine(hand);
        DrawWeb(hand);
    }

    /// <summary>
    /// Keeps the anchor attached to a moving object by rebuilding the world point from the stored
    /// local point.
    /// </summary>
    private void RefreshWebAnchor(HandState hand)
    {
        if (hand == null || !hand.webAttached) return;
        if (hand.webAnchorTransform != null)
            hand.webAnchorPoint = hand.webAnchorTransform.TransformPoint(
                hand.webAnchorLocalPoint);
    }

    /// <summary>
    /// The rope acts only when it is stretched. On a fixed anchor the player is moved back by the
    /// full stretch. On a dynamic body, the body is pushed toward the player at 24 + 10 × stretch,
    /// and the player moves only min(0.12 × stretch, 0.2). For example, a stretch of 1 gives 34 and
    /// 0.12.
    /// </summary>
    private void ApplyWebConstraint(HandState hand)
    {
        if (hand == null || !hand.webAttached || controller == null ||
            !controller.enabled) return;
        RefreshWebAnchor(hand);
        Vector3 toAnchor = hand.webAnchorPoint - hand.grip.position;
        float distance = toAnchor.magnitude;
        if (distance <= hand.webLength || distance < 0.001f) return;

        Vector3 pull = toAnchor / distance;
        float stretch = distance - hand.webLength;
        if (hand.webAnchorBody != null && !hand.webAnchorBody.isKinematic)
        {
            float force = WebObjectPullAcceleration + stretch * 10f;
            hand.webAnchorBody.AddForce(-pull * force, ForceMode.Acceleration);
            controller.Move(pull * Mathf.Min(stretch * 0.12f, 0.2f));
        }
        else controller.Move(pull * stretch);

        // Remove the part of the swing velocity that points away from the anchor.
        float outwardSpeed = Vector3.Dot(webSwingVelocity, -pull);
        // Like a pendulum, the speed along the rope toward and along the swing is kept.
        if (outwardSpeed > 0f)
            webSwingVelocity += pull * outwardSpeed;
    }

    /// <summary>
    /// Shortens the rope by 9 units per second, down to a minimum of 1.25.
    /// </summary>
    private void ReelWeb(HandState hand, float deltaTime)
    {
        if (hand == null || !hand.webAttached || deltaTime <= 0f) return;
        hand.webLength = Mathf.Max(
            1.25f,
            hand.webLength - WebReelSpeed * deltaTime);
    }

    /// <summary>
    /// Created once per hand and reused. DrawWeb overwrites its colors every frame.
    /// </summary>
    private void EnsureWebLine(HandState hand)
    {
        if (hand.webLine != null) return;
        GameObject lineObject = new GameObject(hand.arm.name + " Web");
        lineObject.transform.SetParent(transform, false);
        LineRenderer line = lineObject.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.useWorldSpace = true;
        line.startWidth = 0.035f;
        line.endWidth = 0.018f;
        line.numCapVertices = 3;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        Shader shader = Shader.Find("Sprites/Default") ??
                        Shader.Find("Universal Render Pipeline/Unlit");
        if (shader != null) line.material = new Material(shader);
        line.startColor = Color.white;
        line.endColor = new Color(0.82f, 0.9f, 1f);
        if (BatmanGrappleEnabled)
        {
            line.startColor = new Color(0.015f, 0.02f, 0.025f);
            line.endColor = new Color(0.08f, 0.09f, 0.1f);
        }
        hand.webLine = line;
    }

    /// <summary>
    /// Colors are reapplied on every draw, so switching between the web and grapple visuals updates
    /// an existing line.
    /// </summary>
    private void DrawWeb(HandState hand)
    {
        if (hand == null || !hand.webAttached || hand.webLine == null) return;
        hand.webLine.enabled = true;
        hand.webLine.startColor = BatmanGrappleEnabled
            ? new Color(0.015f, 0.02f, 0.025f)
            : Color.white;
        hand.webLine.endColor = BatmanGrappleEnabled
            ? new Color(0.08f, 0.09f, 0.1f)
            : new Color(0.82f, 0.9f, 1f);
        hand.webLine.SetPosition(0, hand.grip.position);
        hand.webLine.SetPosition(1, hand.webAnchorPoint);

        if (BatmanGrappleEnabled)
            DrawGrappleHook(hand);
        else if (hand.grappleHookLine != null)
            hand.grappleHookLine.enabled = false;
    }

    /// <summary>
    /// Draws a five-point line: two prongs 0.3 to either side and 0.18 back toward the player, each
    /// meeting at the head, then a shank 0.42 toward the player. The branch axis is perpendicular
    /// to the rope and the view direction, so the prongs face the camera.
    /// </summary>
    private void DrawGrappleHook(HandState hand)
    {
        if (hand.grappleHookLine == null)
        {
            GameObject hookObject = new GameObject(hand.arm.name + " Grappling Hook");
            hookObject.transform.SetParent(transform, false);
            LineRenderer hook = hookObject.AddComponent<LineRenderer>();
            hook.positionCount = 5;
            hook.useWorldSpace = true;
            hook.startWidth = 0.075f;
            hook.endWidth = 0.055f;
            hook.numCapVertices = 4;
            hook.shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            hook.receiveShadows = false;
            Shader hookShader = Shader.Find("Sprites/Default") ??
                                Shader.Find("Universal Render Pipeline/Unlit");
            if (hookShader != null) hook.material = new Material(hookShader);
            hook.startColor = new Color(0.01f, 0.012f, 0.015f);
            hook.endColor = new Color(0.09f, 0.1f, 0.11f);
            hand.grappleHookLine = hook;
        }

        Vector3 outward = (hand.grip.position - hand.webAnchorPoint).normalized;
        // A grip exactly at the anchor makes the normalized vector zero, so straight down is used
        // instead.
        if (outward.sqrMagnitude < 0.01f) outward = Vector3.down;
        Camera aimCamera = cameraPivot != null
            ? cameraPivot.GetComponentInChildren<Camera>()
            : null;
        Vector3 viewForward = aimCamera != null
            ? aimCamera.transform.forward
            : transform.forward;
        Vector3 branchAxis = Vector3.Cross(outward, viewForward).normalized;
        // When the rope lines up with the view, or with up, the cross product vanishes, so further
        // fallback axes are tried.
        if (branchAxis.sqrMagnitude < 0.01f)
            branchAxis = Vector3.Cross(outward, Vector3.up).normalized;
        if (branchAxis.sqrMagnitude < 0.01f)
            branchAxis = transform.right;
        Vector3 head = hand.webAnchorPoint + outward * 0.08f;

        LineRenderer hookLine = hand.grappleHookLine;
        hookLine.enabled = true;
        hookLine.SetPosition(0, head - branchAxis * 0.3f + outward * 0.18f);
        hookLine.SetPosition(1, head);
        hookLine.SetPosition(2, head + branchAxis * 0.3f + outward * 0.18f);
        hookLine.SetPosition(3, head);
        hookLine.SetPosition(4, head + outward * 0.42f);
    }

    /// <summary>
    /// The stored length is kept but not used until the next attach recalculates it.
    /// </summary>
    private void ReleaseWeb(HandState hand)
    {
        if (hand == null) return;
        hand.webAttached = false;
        hand.webAnchorTransform = null;
        hand.webAnchorBody = null;
        // The swing ends with the last web, so a later web starts from the walk velocity again.
        if (!LeftWebAttached && !RightWebAttached) webSwingVelocity = Vector3.zero;
        if (hand.webLine != null) hand.webLine.enabled = false;
        if (hand.grappleHookLine != null) hand.grappleHookLine.enabled = false;
    }

    /// <summary>
    /// Checked in order: a player found along the aim ray, then sphere-cast hits within reach.
    /// Among those, another player wins at once, then the first dynamic body of mass 25 or less,
    /// and otherwise the nearest reachable hit.
    /// </summary>
    private void TryGrab(HandState hand)
    {
        Camera cam = cameraPivot != null ? cameraPivot.GetComponentInChildren<Camera>() : null;
        if (cam == null) return;
        Ray ray = new Ray(cam.transform.position, cam.transform.forward);

        // Players are often capsules without a matching large collider. Distinguish
        // player-versus-player swings by ray distance to their chest, not by waiting for
        // the eight-unit sphere cast below to fail.
        PlayerMovementTest playerTarget =
            FindPlayerAlongRay(ray, hand.grip.position);
        if (playerTarget != null)
        {
            hand.heldPlayer = playerTarget;
            return;
        }

        // Sphere cast from the camera, nearest hits first.
        RaycastHit[] hits = Physics.SphereCastAll(ray, 0.55f, 8f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        RaycastHit? chosen = null;
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.transform.IsChildOf(transform)) continue;
            if (Vector3.Distance(hit.collider.ClosestPoint(hand.grip.position), hand.grip.position) > MaximumGrabReachFromHand) continue;

            PlayerMovementTest player = hit.collider.GetComponentInParent<PlayerMovementTest>();
            if (player != null && player != this) { hand.heldPlayer = player; return; }

            Rigidbody body = hit.collider.attachedRigidbody;
            // Any light dynamic body is preferred over a closer static hit that was already held
            // as the fallback.
            if (body != null && !body.isKinematic && body.mass <= 25f)
            {
                chosen = hit;
                break;
            }
            if (chosen == null) chosen = hit;
        }

        if (chosen == null) return;
        RaycastHit selected = chosen.Value;

        Rigidbody selectedBody = selected.collider.attachedRigidbody;
        // A shared interaction is requested only for rigidbodies. The answer decides whether a
        // kinematic body may be carried.
        bool interactionGranted = selectedBody != null &&
                                  BlockvilleLanMultiplayer.TryBeginSharedObjectInteraction(selectedBody);
        BlockvilleGrabbable grabbable = selectedBody != null
            ? selectedBody.GetComponent<BlockvilleGrabbable>()
            : null;
        // The door path returns before the fixed-anchor test, so the door's kinematic body never
        // turns into a hanging anchor.
        if (grabbable != null && grabbable.IsHingedDoor)
        {
            // Doors are anchored (kinematic), but remain a distinct owned
            // interaction path: the hand may rotate them, yet callers such as
            // ordinary world-prop handling must not teleport the door.
            hand.heldDoor = grabbable;
            grabbable.BeginDoorDrag(selected.point);
            return;
        }
        // Hits without a rigidbody, kinematic bodies without a granted interaction, and bodies
        // over 25 mass become fixed anchors to reach toward.
        if (selectedBody == null ||
            ((selectedBody.isKinematic && !interactionGranted) || selectedBody.mass > 25f))
        {
            // Fixed or heavy objects fall back to reaching, not reparenting. Nothing is carried,
            // so a shared interaction granted above is ended at once.
            if (interactionGranted) BlockvilleLanMultiplayer.EndSharedObjectInteraction(selectedBody);
            hand.fixedAnchor = true;
            hand.anchorPoint = selected.point;
            hand.anchorTransform = selected.collider.transform;
            // Stored in local space, so hanging follows the object if it moves.
            hand.anchorLocalPoint = hand.anchorTransform.InverseTransformPoint(selected.point);
            return;
        }

        // The previous parent and kinematic flag are stored for ReleaseHand. Velocities are
        // cleared, the body is made kinematic and it is snapped to the grip's origin, keeping its
        // world rotation.
        hand.heldBody = selectedBody;
        hand.originalParent = selectedBody.transform.parent;
        hand.wasKinematic = selectedBody.isKinematic;
        selectedBody.linearVelocity = Vector3.zero;
        selectedBody.angularVelocity = Vector3.zero;
        selectedBody.isKinematic = true;
        selectedBody.transform.SetParent(hand.grip, true);
        selectedBody.transform.localPosition = Vector3.zero;
    }


    /// <summary>
    /// Checks every active player in the scene. A candidate needs its torso, 1.05 above its root,
    /// between 0 and 8 units along the ray and within 0.9 of it, and its collider's nearest point
    /// within grab reach of the hand. Each accepted candidate lowers the distance limit, so the
    /// nearest one along the ray wins.
    /// </summary>
    private PlayerMovementTest FindPlayerAlongRay(Ray ray, Vector3 handPosition)
    {
        PlayerMovementTest best = null;
        float bestDistance = 8f;

        foreach (PlayerMovementTest candidate in
                 FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (candidate == this || !candidate.gameObject.activeInHierarchy) continue;

            // Approximate the other actor by its torso.
            Vector3 torso = candidate.transform.position + Vector3.up * 1.05f;
            float along = Vector3.Dot(torso - ray.origin, ray.direction);
            if (along < 0f || along > bestDistance) continue;
            Vector3 closestOnRay = ray.origin + ray.direction * along;
            const float effectiveActorRadius = 0.9f;
            if ((torso - closestOnRay).sqrMagnitude >
                effectiveActorRadius * effectiveActorRadius) continue;

            Collider actorBounds = candidate.GetComponent<Collider>();
            Vector3 closestPoint = actorBounds != null
                ? actorBounds.ClosestPoint(handPosition)
                : torso;
            if (Vector3.Distance(closestPoint, handPosition) >
                MaximumGrabReachFromHand) continue;

            best = candidate;
            bestDistance = along;
        }

        return best;
    }

    /// <summary>
    /// Safe to call with null or an empty hand. It clears the web, the anchor and any held player,
    /// ends a door drag, and returns a carried body to its stored parent and kinematic state.
    /// </summary>
    private void ReleaseHand(HandState hand)
    {
        if (hand == null) return;
        ReleaseWeb(hand);
        hand.buttonHeld = false;
        hand.fixedAnchor = false;
        hand.anchorTransform = null;
        hand.heldPlayer = null;

        if (hand.heldDoor != null)
        {
            Rigidbody doorBody = hand.heldDoor.GetComponent<Rigidbody>();
            hand.heldDoor.EndDoorDrag();
            BlockvilleLanMultiplayer.EndSharedObjectInteraction(doorBody);
            hand.heldDoor = null;
        }

        if (hand.heldBody == null) return;
        Rigidbody body = hand.heldBody;
        body.transform.SetParent(hand.originalParent, true);
        body.isKinematic = hand.wasKinematic;
        // A dynamic body is released with the player's velocity plus a forward push of 1.2 units
        // per second, or at rest if the controller is off.
        if (!body.isKinematic)
            body.linearVelocity = controller != null && controller.enabled
                ? controller.velocity + transform.forward * 1.2f
                : Vector3.zero;

        BlockvilleLanMultiplayer.EndSharedObjectInteraction(body);
        hand.heldBody = null;
        hand.originalParent = null;
    }


    /// <summary>
    /// Destroy takes effect only at the end of the frame, so each body is made kinematic and stops
    /// colliding before then.
    /// </summary>
    private void RestorePiecesImmediately()
    {
        if (activePieces == null) return;
        foreach (PieceState record in activePieces)
        {
            var marker = record.transform.GetComponent<BlockvilleBrokenPiece>();
            if (marker != null) marker.RestoreLayers();
            if (record.body != null)
            {
                record.body.isKinematic = true;
                record.body.detectCollisions = false;
                Destroy(record.body);
            }
            foreach (Collider collider in record.temporaryColliders)
            {
                if (collider != null) Destroy(collider);
            }
            // Setting the parent with false and then writing the stored local values restores the
            // exact original pose.
            record.transform.SetParent(record.parent, false);
            record.transform.localPosition = record.localPosition;
            record.transform.localRotation = record.localRotation;
            record.transform.localScale = record.localScale;
        }
        activePieces = null;
    }

    /// <summary>
    /// Jetpack thrust stops in both directions. Entering disables the controller, seats the player
    /// at the seat origin and poses the limbs. Leaving puts the player at exitPosition upright and
    /// re-enables the controller unless flying.
    /// </summary>
    public void SetDriving(bool value, Transform seat, Vector3 exitPosition)
    {
        jetpackActive = false;
        UpdateJetpackVisual(false);

        // Preserve the free-look camera when leaving a vehicle.
        if (!value && cameraPivot != null)
            cameraYaw = cameraPivot.eulerAngles.y;

        driving = value;
        if (value)
        {
            // A new seat view starts facing the seat's forward.
            carLookYaw = 0f;
            controller.enabled = false;
            transform.SetParent(seat, false);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            if (visual != null)
            {
                // Seated pose: the model drops 0.85 units, the arms rise to 68 degrees and the
                // legs to 72.
                visual.localPosition = visualRestPosition + Vector3.down * 0.85f;
                Transform leftArm = visual.Find("L_Arm");
                Transform rightArm = visual.Find("R_Arm");
                Transform leftLeg = visual.Find("L_Leg");
                Transform rightLeg = visual.Find("R_Leg");
                if (leftArm) leftArm.localRotation = Quaternion.Euler(68f, 0f, 0f);
                if (rightArm) rightArm.localRotation = Quaternion.Euler(68f, 0f, 0f);
                if (leftLeg) leftLeg.localRotation = Quaternion.Euler(72f, 0f, 0f);
                if (rightLeg) rightLeg.localRotation = Quaternion.Euler(72f, 0f, 0f);
            }
        }
        else
        {
            transform.SetParent(null, true);
            transform.position = exitPosition;
            transform.rotation = Quaternion.identity;
            verticalSpeed = -2f;
            if (visual != null)
            {
                visual.localPosition = visualRestPosition;
                foreach (string name in new[] { "L_Arm", "R_Arm", "L_Leg", "R_Leg" })
                {
                    Transform part = visual.Find(name);
                    if (part) part.localRotation = Quaternion.identity;
                }
            }
            controller.enabled = !flying;
        }
    }

    /// <summary>
    /// Works in phases: the body parts are flung as physics pieces for 4 seconds, then frozen, then
    /// eased back over 0.9 seconds, then restored to the hierarchy. activePieces shares the list,
    /// so Respawn can restore the pieces if it stops this coroutine part way through.
    /// </summary>
    private IEnumerator BreakAndRebuild(Vector3 impactVelocity)
    {
        broken = true;
        controller.enabled = false;

        List<PieceState> pieces = new List<PieceState>();
        activePieces = pieces;
        foreach (string name in new[] { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" })
        {
            Transform part = visual.Find(name);
            if (part == null) continue;

            PieceState record = new PieceState
            {
                transform = part, parent = part.parent,
                localPosition = part.localPosition, localRotation = part.localRotation, localScale = part.localScale
            };
            // Passing true keeps the part's world pose when it is detached.
            part.SetParent(null, true);

            foreach (MeshFilter mesh in part.GetComponentsInChildren<MeshFilter>())
            {
                // Each mesh gets a box collider fitted to its own local bounds, and the collider
                // is recorded for removal.
                BoxCollider collider = mesh.gameObject.AddComponent<BoxCollider>();
                if (mesh.sharedMesh != null)
                {
                    collider.center = mesh.sharedMesh.bounds.center;
                    collider.size = mesh.sharedMesh.bounds.size;
                }
                record.temporaryColliders.Add(collider);
            }

            record.body = part.gameObject.AddComponent<Rigidbody>();
            record.body.mass = 0.7f;
            BlockvilleBrokenPiece.Prepare(part.gameObject, record.body);
            // Every piece moves at 0.55 of the impact velocity plus an outward push of 2.5 plus a
            // random part. The upward speed is forced positive and raised by 2.5. For example, a
            // landing impact of 2 up gives at least 3.6 up.
            Vector3 away = (part.position - transform.position).normalized;
            Vector3 separation = away * 2.5f + Random.insideUnitSphere * 2f;
            separation.y = Mathf.Abs(separation.y) + 2.5f;
            record.body.linearVelocity = impactVelocity * 0.55f + separation;
            record.body.angularVelocity = Random.insideUnitSphere * 8f;
            pieces.Add(record);
        }

        yield return new WaitForSeconds(4f);

        // Physics is frozen first so it does not fight the scripted return.
        foreach (PieceState record in pieces)
        {
            if (record.body != null)
            {
                record.body.linearVelocity = Vector3.zero;
                record.body.angularVelocity = Vector3.zero;
                record.body.isKinematic = true;
                record.body.detectCollisions = false;
            }
            foreach (Collider collider in record.temporaryColliders)
            {
                if (collider != null) collider.enabled = false;
            }
        }

        float reconnectTime = 0f;
        const float reconnectDuration = 0.9f;
        List<Vector3> startPositions = new List<Vector3>();
        List<Quaternion> startRotations = new List<Quaternion>();
        foreach (PieceState record in pieces)
        {
            startPositions.Add(record.transform.position);
            startRotations.Add(record.transform.rotation);
        }

        while (reconnectTime < reconnectDuration)
        {
            reconnectTime += Time.deltaTime;
            // SmoothStep eases in and out, and Clamp01 makes the last frame land exactly on the
            // target.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(reconnectTime / reconnectDuration));

            for (int index = 0; index < pieces.Count; index++)
            {
                PieceState record = pieces[index];
                // The targets are recalculated every frame from the parent, so the pieces follow
                // the player if it moves.
                Vector3 targetPosition = record.parent.TransformPoint(record.localPosition);
                Quaternion targetRotation = record.parent.rotation * record.localRotation;
                record.transform.position = Vector3.Lerp(startPositions[index], targetPosition, t);
                record.transform.rotation = Quaternion.Slerp(startRotations[index], targetRotation, t);
            }
            yield return null;
        }

        foreach (PieceState record in pieces)
        {
            var marker = record.transform.GetComponent<BlockvilleBrokenPiece>();
            if (marker != null) marker.RestoreLayers();
            if (record.body != null) Destroy(record.body);
            foreach (Collider collider in record.temporaryColliders)
            {
                if (collider != null) Destroy(collider);
            }
            record.transform.SetParent(record.parent, false);
            record.transform.localPosition = record.localPosition;
            record.transform.localRotation = record.localRotation;
            record.transform.localScale = record.localScale;
        }

        // Resets the landing state, so the rebuild does not set off another fall break.
        verticalSpeed = -2f; fallStartY = transform.position.y; wasGrounded = true;
        controller.enabled = !flying; broken = false; activePieces = null; breakupRoutine = null;
    }
}
