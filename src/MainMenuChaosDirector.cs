/*
 * Runs an animated main-menu background. A coroutine loop starts ten scripted "chaos" events in
 * shuffled order, and each event spawns puppet actors from templates, walks them across a stage
 * laid out in front of the menu camera, then walks them off the opposite edge and destroys them.
 * All actor motion goes through MoveSafe, which pushes actors apart in the horizontal plane and
 * then capsule-casts against scene colliders so bodies stop at walls. Update adds player toys: a
 * keyboard-driven golden chicken, summoned walking chickens, and mouse dragging of chickens and
 * hinged doors. OnGUI draws the title, the Play/Options/Quit buttons and the shared options panel,
 * and public counters report what happened.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Stage geometry, spawn visibility checks and edge tests all read menuCamera directly, so it must
/// be assigned before ChaosLoop runs its first event.
/// </summary>
public sealed class MainMenuChaosDirector : MonoBehaviour
{
    /// <summary>
    /// Inspector entry that maps a name to a template. SpawnCharacter compares names ignoring case
    /// and uses the first match.
    /// </summary>
    [Serializable]
    public sealed class NamedCharacter
    {
        public string name;
        public Transform template;
    }

    /// <summary>
    /// Runtime record for one spawned actor. root is an empty GameObject that the director moves,
    /// and visual is the instantiated template under it. radius and height describe the upright
    /// capsule used for crowd spacing, wall casts, grounding and the test checks.
    /// </summary>
    sealed class EventActor
    {
        public readonly Transform root;
        public readonly Transform visual;
        public readonly NPCWalker walker;
        public readonly ChaosChicken chicken;
        public readonly YetiHunter creature;
        public readonly BobRealityNPC bob;
        /// <summary>
        /// While true, MoveSafe ignores requests for this actor unless allowDragged is set, and
        /// UpdateReleasedChickenFalls skips it.
        /// </summary>
        public bool mouseDragged;
        /// <summary>
        /// Downward speed in units per second for a released chicken. It grows by 24 per second and
        /// is capped at 18.
        /// </summary>
        public float fallSpeed;
        /// <summary>
        /// These defaults are human-sized. Readonly fields can still be assigned in the
        /// constructor, which overrides them for cars, chickens and creatures.
        /// </summary>
        public readonly float radius = 0.48f;
        public readonly float height = 1.85f;

        public EventActor(Transform root, Transform visual, string actorName)
        {
            this.root = root;
            this.visual = visual;
            // The true argument includes inactive children, so components on disabled parts of the
            // template are still found.
            chicken = visual.GetComponentInChildren<ChaosChicken>(true);
            creature = visual.GetComponentInChildren<YetiHunter>(true);
            bob = visual.GetComponentInChildren<BobRealityNPC>(true);
            // SpawnProp runs PrepareVisual, which disables every Behaviour, before building this
            // record, so BOB has to be switched back on here to react to the blink calls.
            if (bob != null)
                bob.enabled = true;
            // Only plain characters get an NPCWalker, and it goes on the root rather than the
            // visual. It is left disabled so it does not run on its own. AnimateWalk drives it
            // each frame through AnimateForCinematic.
            if (chicken == null && creature == null && !actorName.Contains("Car"))
            {
                walker = root.gameObject.AddComponent<NPCWalker>();
                walker.visual = visual;
                walker.enabled = false;
            }
            // The checks run in order car, then chicken, then creature, and each returns early, so
            // the first match sets the size. Contains is case-sensitive, so only names with a
            // capital "Car" count.
            if (actorName.Contains("Car"))
            {
                radius = 1.5f;
                height = 1.4f;
                return;
            }
            if (chicken != null)
            {
                radius = 0.34f;
                height = 0.72f;
                return;
            }
            if (creature != null)
            {
                radius = 0.58f;
                height = 1.25f;
            }
        }
    }

    /// <summary>
    /// Sets the number of RunEvent cases that ShuffleOrder permutes. ChickensChaseFarmer also uses
    /// it as the flock size, which gives ten chickens.
    /// </summary>
    public const int ChaosEventCount = 10;
    public const string GameplaySceneName = "PlayerMovementTest";

    public Camera menuCamera;
    public Transform buildingEntrance;
    public Transform spiderWebAnchorLeft;
    public Transform spiderWebAnchorRight;
    public GameObject chickenTemplate;
    public GameObject bobTemplate;
    public GameObject coyoteTemplate;
    public Transform dummyTemplate;
    public Transform ghostTemplate;
    public Transform syrelorTemplate;
    public Transform cynetraTemplate;
    public NamedCharacter[] characters;
    /// <summary>
    /// World height of the stage floor. Point snaps spawn positions to it, and falls, drags and the
    /// golden chicken are clamped so they never go below it.
    /// </summary>
    public float groundY;
    public float firstEventDelay = 0.8f;
    /// <summary>
    /// The gap before the next event start is drawn uniformly between the minimum and maximum gap.
    /// </summary>
    public float minimumEventGap = 2.6f;
    public float maximumEventGap = 4.2f;
    /// <summary>
    /// MoveSafe multiplies every movement by this value unless the caller passes applySpeedScale
    /// false. With the default 0.68, a walker asked for 10.2 units per second covers about 6.9.
    /// </summary>
    public float movementSpeedScale = 0.68f;
    /// <summary>
    /// ChaosLoop waits while activeEventCount is at this value, and StartEventForTest refuses to
    /// start an event.
    /// </summary>
    public int maximumConcurrentEvents = 2;

    /// <summary>
    /// Holds the current round's event order, which is a permutation of 0 to ChaosEventCount - 1.
    /// </summary>
    readonly List<int> lastOrder = new List<int>();
    readonly List<GameObject> liveEventRoots = new List<GameObject>();
    /// <summary>
    /// Lists every actor that MoveSafe and ResolveSpawnSeparation keep others away from, and that
    /// mouse picking scans. ExitOpposite removes actors as soon as they are off-screen so they stop
    /// blocking the rest, before Cleanup destroys them.
    /// </summary>
    readonly List<EventActor> liveActors = new List<EventActor>();
    /// <summary>
    /// RunEvent increments this before an event and decrements it after, so it counts events still
    /// in progress.
    /// </summary>
    int activeEventCount;
    bool optionsOpen;
    /// <summary>
    /// Index of the highlighted options row. It is drawn with optionStyle instead of buttonStyle.
    /// </summary>
    int optionSelected;
    GUIStyle titleStyle;
    GUIStyle subtitleStyle;
    GUIStyle buttonStyle;
    GUIStyle quitStyle;
    GUIStyle footerStyle;
    GUIStyle optionsPanelStyle;
    GUIStyle optionStyle;
    Texture2D buttonTexture;
    Texture2D quitTexture;
    Texture2D optionsPanelTexture;
    /// <summary>
    /// At most one of mouseDraggedChicken and mouseDraggedDoor is set at a time, because each Begin
    /// method ends any current drag first.
    /// </summary>
    EventActor mouseDraggedChicken;
    EventActor lastVKeyChicken;
    EventActor controlledGoldenChicken;
    /// <summary>
    /// Vertical speed in units per second, positive upward. A jump sets it to 7.2 and gravity
    /// removes 19 per second.
    /// </summary>
    float goldenChickenVerticalSpeed;
    BlockvilleGrabbable mouseDraggedDoor;
    /// <summary>
    /// The drag plane faces the camera and passes through the grab point, so cursor motion maps to
    /// motion parallel to the screen.
    /// </summary>
    Plane mouseDragPlane;
    /// <summary>
    /// Holds the chicken root's position relative to the grabbed point, so the root does not snap
    /// onto the cursor ray. It stays zero for doors.
    /// </summary>
    Vector3 mouseDragOffset;
    /// <summary>
    /// Distance of the grab point along the camera's forward axis, which the scroll wheel changes.
    /// </summary>
    float mouseDragDepth;

    /// <summary>
    /// Each scroll step moves a dragged chicken 2.4 units along the view axis, within 6 to 70 units
    /// from the camera.
    /// </summary>
    const float ChickenScrollDepthPerStep = 2.4f;
    const float MinimumChickenDragDepth = 6f;
    const float MaximumChickenDragDepth = 70f;

    public int EventsStarted { get; private set; }
    public int SpawnedOnScreenCount { get; private set; }
    public int ActiveEventCount { get { return activeEventCount; } }
    public int PeakConcurrentEvents { get; private set; }
    /// <summary>
    /// Increments only when an ExitOpposite call gets every actor off-screen before its 30-second
    /// limit.
    /// </summary>
    public int OppositeEdgeExitCount { get; private set; }
    public int BobBlinkCount { get; private set; }
    /// <summary>
    /// Largest difference between the initial target–chaser distance and the distance in any Chase
    /// frame.
    /// </summary>
    public float MaximumChaseSpacingError { get; private set; }
    public float BobMaximumBlinkDrift { get; private set; }
    /// <summary>
    /// Starts at infinity so the first Mathf.Min in Chase always replaces it.
    /// </summary>
    public float MinimumChaseSpacing { get; private set; } = float.PositiveInfinity;
    public string LastEventName { get; private set; }
    public IReadOnlyList<int> LastShuffledOrder { get { return lastOrder; } }
    /// <summary>
    /// The fixed flags below report capabilities to callers and read no state.
    /// </summary>
    public bool HasPlayButton { get { return true; } }
    public bool HasOptionsButton { get { return true; } }
    public bool HasQuitButton { get { return true; } }
    public bool HasCarHitsGuyEvent { get { return false; } }
    public int MainMenuSettingsCount { get { return BlockyPauseMenu.SharedOptionCount; } }
    public bool UsesCollisionSafeMovement { get { return true; } }
    public bool BlocksAllBuildingParts { get { return true; } }
    /// <summary>
    /// Dragging casts rays from the camera, so it is only possible when one is assigned.
    /// </summary>
    public bool SupportsMouseBackgroundDragging { get { return menuCamera != null; } }
    public bool IsMouseDraggingBackground { get { return mouseDraggedChicken != null || mouseDraggedDoor != null; } }
    public int LiveDraggableChickenCount
    {
        get
        {
            // The ?. guards against null records. The comparison on root uses Unity's overloaded
            // equality, so actors whose roots were destroyed are not counted.
            return liveActors.FindAll(actor => actor?.root != null && actor.chicken != null).Count;
        }
    }
    public int DraggableDoorCount
    {
        get
        {
            // Searches the whole scene on every read, so it costs more than the list-based
            // counters.
            return FindObjectsByType<BlockvilleGrabbable>(FindObjectsSortMode.None).Count(door => door != null && door.IsHingedDoor);
        }
    }
    public int VKeyChickenSummonCount { get; private set; }
    public int GoldenChickenSpawnCount { get; private set; }

    /// <summary>
    /// Checks every pair of live actors. Pairs whose feet differ by more than the taller actor's
    /// height are skipped. Otherwise their horizontal distance must be at least the sum of the
    /// radii, for example 0.96 for two humans. MoveSafe keeps 0.12 more than that, so normal motion
    /// passes this check.
    /// </summary>
    public bool LiveActorsAreSeparated()
    {
        for (int first = 0; first < liveActors.Count; first++)
        {
            for (int second = first + 1; second < liveActors.Count; second++)
            {
                EventActor firstActor = liveActors[first];
                EventActor secondActor = liveActors[second];
                if (firstActor?.root == null || secondActor?.root == null)
                    continue;
                if (Mathf.Abs(firstActor.root.position.y - secondActor.root.position.y) > Mathf.Max(firstActor.height, secondActor.height))
                    continue;
                float minimum = firstActor.radius + secondActor.radius;
                if (Vector3.ProjectOnPlane(firstActor.root.position - secondActor.root.position, Vector3.up).sqrMagnitude < minimum * minimum)
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Counts actors standing near the floor (between groundY - 0.5 and groundY + 3) whose shrunken
    /// body box overlaps a scene collider. For a human the box is centred 0.96 above the root with
    /// half-extents 0.35, 0.74 and 0.35, so grazing contact at the capsule edge is not counted.
    /// </summary>
    public int LiveActorWallPenetrations()
    {
        int penetrations = 0;
        foreach (EventActor actor in liveActors)
        {
            if (actor?.root == null || actor.root.position.y > groundY + 3f || actor.root.position.y < groundY - 0.5f)
                continue;
            Vector3 center = actor.root.position + Vector3.up * (actor.height * 0.52f);
            Vector3 halfExtents = new Vector3(actor.radius * 0.72f, actor.height * 0.4f, actor.radius * 0.72f);
            foreach (Collider collider in Physics.OverlapBox(center, halfExtents, actor.root.rotation, ~0, QueryTriggerInteraction.Ignore))
            {
                // Colliders whose top is within 0.05 of the floor count as ground, not walls. The
                // break counts each actor at most once.
                if (collider.transform.IsChildOf(actor.visual) || collider.bounds.max.y <= groundY + 0.05f)
                    continue;
                penetrations++;
                break;
            }
        }
        return penetrations;
    }

    /// <summary>
    /// Stage centre is 31 units along the camera's view. Its height is ignored because Point forces
    /// every stage point to groundY.
    /// </summary>
    Vector3 StageCenter { get { return menuCamera.transform.position + menuCamera.transform.forward * 31f; } }
    /// <summary>
    /// Right and forward are flattened onto the horizontal plane, so walking stays level even when
    /// the camera is pitched.
    /// </summary>
    Vector3 StageRight { get { return Vector3.ProjectOnPlane(menuCamera.transform.right, Vector3.up).normalized; } }
    Vector3 StageForward { get { return Vector3.ProjectOnPlane(menuCamera.transform.forward, Vector3.up).normalized; } }
    /// <summary>
    /// Half the visible width at the stage distance, plus a 7-unit margin. For example, with a 60°
    /// vertical field of view and a 16:9 aspect, 31 × tan 30° ≈ 17.9, times 1.78 ≈ 31.8, plus 7 ≈
    /// 38.8 units from centre.
    /// </summary>
    float OffscreenDistance
    {
        get
        {
            float halfVertical = 31f * Mathf.Tan(menuCamera.fieldOfView * Mathf.Deg2Rad * 0.5f);
            return halfVertical * menuCamera.aspect + 7f;
        }
    }

    /// <summary>
    /// WaitForSeconds uses scaled time, so timeScale must be 1 or ChaosLoop would never advance.
    /// The cursor is freed so the menu can be clicked.
    /// </summary>
    void Start()
    {
        Time.timeScale = 1f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        BlockyPauseMenu.ApplySavedSharedSettings();
        StartCoroutine(ChaosLoop());
    }

    void Update()
    {
        // While the multiplayer play menu is open, every menu toy freezes, including
        // golden-chicken gravity and chicken falls, and any drag is released.
        if (BlockvilleLanMultiplayer.IsPlayMenuOpen)
        {
            if (IsMouseDraggingBackground)
                EndMouseBackgroundDrag();
            return;
        }

        // Keyboard toys do not need a mouse, so they run before the mouse-presence check. Each V
        // press starts an independent chicken that is not limited by maximumConcurrentEvents.
        if (!optionsOpen && Input.GetKeyDown(KeyCode.G))
            SpawnOrResetGoldenChicken();
        UpdateGoldenChickenControl();
        UpdateReleasedChickenFalls();
        if (!optionsOpen && Input.GetKeyDown(KeyCode.V))
            StartCoroutine(SummonWalkingChicken());
        if (!Input.mousePresent || menuCamera == null)
            return;
        // An open options panel releases any drag and blocks new ones, so clicks on option rows do
        // not grab objects behind the panel.
        if (optionsOpen)
        {
            if (IsMouseDraggingBackground)
                EndMouseBackgroundDrag();
            return;
        }

        // Clicks over the three menu buttons are excluded so pressing a button does not also grab
        // a chicken or door behind it.
        if (!IsMouseDraggingBackground && Input.GetMouseButtonDown(0) && !PointerOverMenuButton(Input.mousePosition))
            TryBeginMouseBackgroundDrag(menuCamera.ScreenPointToRay(Input.mousePosition));
        // Depth is adjusted before the drag update so the same frame's drag uses the new plane.
        if (mouseDraggedChicken?.root != null && Input.GetMouseButton(0) && Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
            AdjustDraggedChickenDepth(Input.mouseScrollDelta.y);
        if (IsMouseDraggingBackground && Input.GetMouseButton(0))
            UpdateMouseBackgroundDrag(menuCamera.ScreenPointToRay(Input.mousePosition));
        if (IsMouseDraggingBackground && Input.GetMouseButtonUp(0))
            EndMouseBackgroundDrag();
    }

    /// <summary>
    /// Repeats OnGUI's button layout and must be kept in step with it. Input.mousePosition has its
    /// origin at the bottom left and GUI at the top left, hence the flip. At 1080 pixels high the
    /// scale is 1.2, so PLAY spans x 69.6 to 393.6 and y 727.2 to 811.2.
    /// </summary>
    bool PointerOverMenuButton(Vector3 mousePosition)
    {
        Vector2 guiPosition = new Vector2(mousePosition.x, Screen.height - mousePosition.y);
        float interfaceScale = Mathf.Clamp(Screen.height / 900f, 0.72f, 1.35f);
        float buttonWidth = 270f * interfaceScale;
        float buttonHeight = 70f * interfaceScale;
        float buttonX = 58f * interfaceScale;
        float firstButtonY = Screen.height - 294f * interfaceScale;
        Rect playButton = new Rect(buttonX, firstButtonY, buttonWidth, buttonHeight);
        if (playButton.Contains(guiPosition))
            return true;
        Rect optionsButton = new Rect(buttonX, firstButtonY + 84f * interfaceScale, buttonWidth, buttonHeight);
        if (optionsButton.Contains(guiPosition))
            return true;
        Rect quitButton = new Rect(buttonX, firstButtonY + 168f * interfaceScale, buttonWidth, buttonHeight);
        return quitButton.Contains(guiPosition);
    }

    /// <summary>
    /// Picks the nearest hinged door hit by the ray, trigger colliders included, and the nearest
    /// live chicken. A chicken wins ties. Update ignores the return value.
    /// </summary>
    bool TryBeginMouseBackgroundDrag(Ray ray)
    {
        BlockvilleGrabbable selectedDoor = null;
        Vector3 doorGrabPoint = default;
        float doorHitDistance = float.PositiveInfinity;
        RaycastHit[] hits = Physics.RaycastAll(ray, menuCamera.farClipPlane, ~0, QueryTriggerInteraction.Collide);
        foreach (RaycastHit hit in hits)
        {
            BlockvilleGrabbable door = hit.collider.GetComponentInParent<BlockvilleGrabbable>();
            if (door == null || !door.IsHingedDoor || hit.distance >= doorHitDistance)
                continue;
            selectedDoor = door;
            doorGrabPoint = hit.point;
            doorHitDistance = hit.distance;
        }

        EventActor selectedChicken = null;
        Vector3 chickenHitPoint = default;
        float chickenHitDistance = float.PositiveInfinity;
        foreach (EventActor actor in liveActors)
        {
            if (actor?.root == null || actor.chicken == null || !actor.root.gameObject.activeInHierarchy)
                continue;
            // PrepareVisual disabled the chickens' colliders, so chickens are picked by testing
            // the ray against their renderer bounds instead of by physics.
            Renderer[] renderers = actor.visual.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer renderer in renderers)
            {
                if (!renderer.enabled || !renderer.bounds.IntersectRay(ray, out float hitDistance) || hitDistance >= chickenHitDistance)
                    continue;
                selectedChicken = actor;
                chickenHitDistance = hitDistance;
                chickenHitPoint = ray.GetPoint(hitDistance);
            }
        }

        if (selectedChicken != null && chickenHitDistance <= doorHitDistance)
        {
            BeginChickenMouseDrag(selectedChicken, chickenHitPoint);
            return true;
        }

        if (selectedDoor != null)
        {
            BeginDoorMouseDrag(selectedDoor, doorGrabPoint);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any existing drag is ended first, so only one object is held at a time.
    /// </summary>
    void BeginChickenMouseDrag(EventActor chicken, Vector3 worldGrabPoint)
    {
        EndMouseBackgroundDrag();
        mouseDraggedChicken = chicken;
        chicken.mouseDragged = true;
        chicken.fallSpeed = 0f;
        // Depth is the grab point's distance along the camera's forward axis, which is the value
        // the scroll wheel later changes.
        mouseDragDepth = Vector3.Dot(worldGrabPoint - menuCamera.transform.position, menuCamera.transform.forward);
        mouseDragPlane = new Plane(-menuCamera.transform.forward, worldGrabPoint);
        mouseDragOffset = chicken.root.position - worldGrabPoint;
    }

    /// <summary>
    /// Moves the dragged chicken along the view axis by 2.4 units per scroll step, within 6 units
    /// and the smaller of 70 and the far clip plane minus 2. For example, a depth of 10 with one
    /// step forward becomes 12.4. If MoveSafe is stopped by a wall, the plane has still moved, so
    /// later drag updates keep pulling toward the new depth.
    /// </summary>
    void AdjustDraggedChickenDepth(float scrollSteps)
    {
        if (mouseDraggedChicken?.root == null || menuCamera == null || Mathf.Abs(scrollSteps) < 0.01f)
            return;
        float firstDepth = mouseDragDepth;
        float farthestSafeDepth = Mathf.Min(MaximumChickenDragDepth, menuCamera.farClipPlane - 2f);
        mouseDragDepth = Mathf.Clamp(firstDepth + scrollSteps * ChickenScrollDepthPerStep, MinimumChickenDragDepth, farthestSafeDepth);
        float changedDepth = mouseDragDepth - firstDepth;
        MoveSafe(mouseDraggedChicken, menuCamera.transform.forward * changedDepth, null, false, true);
        mouseDragPlane = new Plane(-menuCamera.transform.forward,
            menuCamera.transform.position + menuCamera.transform.forward * mouseDragDepth);
        mouseDraggedChicken.fallSpeed = 0f;
    }

    /// <summary>
    /// The offset stays zero because the door is handed the grab point directly through
    /// BeginDoorDrag and DragDoorTo.
    /// </summary>
    void BeginDoorMouseDrag(BlockvilleGrabbable door, Vector3 worldGrabPoint)
    {
        EndMouseBackgroundDrag();
        mouseDraggedDoor = door;
        mouseDragPlane = new Plane(-menuCamera.transform.forward, worldGrabPoint);
        mouseDragOffset = Vector3.zero;
        door.BeginDoorDrag(worldGrabPoint);
    }

    /// <summary>
    /// When the cursor ray does not meet the drag plane, the frame is skipped and the object stays
    /// put.
    /// </summary>
    void UpdateMouseBackgroundDrag(Ray ray)
    {
        if (!mouseDragPlane.Raycast(ray, out float enterDistance))
            return;
        Vector3 targetGrabPoint = ray.GetPoint(enterDistance) + mouseDragOffset;
        if (mouseDraggedChicken?.root != null)
        {
            // The target height is clamped to the floor so a chicken cannot be pushed into the
            // ground. The move is unscaled so the chicken follows the cursor one-to-one unless it
            // is blocked.
            targetGrabPoint.y = Mathf.Max(groundY, targetGrabPoint.y);
            Vector3 chickenMovement = targetGrabPoint - mouseDraggedChicken.root.position;
            MoveSafe(mouseDraggedChicken, chickenMovement, applySpeedScale: false, allowDragged: true);
            mouseDraggedChicken.fallSpeed = 0f;
        }
        else if (mouseDraggedDoor != null)
        {
            mouseDraggedDoor.DragDoorTo(targetGrabPoint);
        }
    }

    /// <summary>
    /// A released chicken stays where it was let go, and UpdateReleasedChickenFalls then drops it
    /// from rest.
    /// </summary>
    void EndMouseBackgroundDrag()
    {
        if (mouseDraggedChicken != null)
        {
            mouseDraggedChicken.mouseDragged = false;
            mouseDraggedChicken.fallSpeed = 0f;
            mouseDraggedChicken = null;
        }
        if (mouseDraggedDoor != null)
        {
            mouseDraggedDoor.EndDoorDrag();
            mouseDraggedDoor = null;
        }
    }

    /// <summary>
    /// Applies gravity of 24 units per second squared, capped at 18 units per second, to free
    /// chickens. At 60 fps the first frame drops about 0.007 units, and the cap is reached after
    /// 0.75 seconds. The golden chicken is skipped because StepGoldenChicken handles its gravity.
    /// </summary>
    void UpdateReleasedChickenFalls()
    {
        foreach (EventActor actor in liveActors)
        {
            if (actor?.root == null || actor.chicken == null || actor.mouseDragged || actor == controlledGoldenChicken)
                continue;
            // Anything at or within 0.001 of the floor is snapped to it and stops falling.
            if (actor.root.position.y <= groundY + 0.001f)
            {
                Vector3 grounded = actor.root.position;
                grounded.y = groundY;
                actor.root.position = grounded;
                actor.fallSpeed = 0f;
                continue;
            }
            actor.fallSpeed = Mathf.Min(actor.fallSpeed + 24f * Time.deltaTime, 18f);
            float startY = actor.root.position.y;
            float fallDistance = actor.fallSpeed * Time.deltaTime;
            MoveSafe(actor, Vector3.down * fallDistance, null, applySpeedScale: false);
            // Moving less than requested, with a 0.002 tolerance, means a collider stopped the
            // fall, so the speed resets and the chicken rests on that surface.
            if (startY - actor.root.position.y < fallDistance - 0.002f)
                actor.fallSpeed = 0f;
        }
    }

    /// <summary>
    /// The first press spawns the golden chicken at stage centre. Later presses teleport it back
    /// there and straighten it, without going through MoveSafe. The counter increments both times.
    /// </summary>
    void SpawnOrResetGoldenChicken()
    {
        if (controlledGoldenChicken?.root == null)
        {
            controlledGoldenChicken = SpawnProp(chickenTemplate, "Golden Chicken", Point(0f, 0f));
            if (controlledGoldenChicken == null)
                return;
            TintChickenYellow(controlledGoldenChicken.visual);
        }
        else
        {
            controlledGoldenChicken.root.position = Point(0f, 0f);
            controlledGoldenChicken.root.rotation = Quaternion.identity;
        }
        goldenChickenVerticalSpeed = 0f;
        controlledGoldenChicken.fallSpeed = 0f;
        GoldenChickenSpawnCount++;
    }

    /// <summary>
    /// Keys are ignored while options are open, but the step still runs so the chicken keeps
    /// falling and settling.
    /// </summary>
    void UpdateGoldenChickenControl()
    {
        if (controlledGoldenChicken?.root == null || controlledGoldenChicken.mouseDragged)
            return;
        float sideways = 0f;
        float depth = 0f;
        bool jump = false;
        if (!optionsOpen)
        {
            if (Input.GetKey(KeyCode.A)) sideways -= 1f;
            if (Input.GetKey(KeyCode.D)) sideways += 1f;
            if (Input.GetKey(KeyCode.S)) depth -= 1f;
            if (Input.GetKey(KeyCode.W)) depth += 1f;
            jump = Input.GetKeyDown(KeyCode.Space);
        }
        StepGoldenChicken(new Vector2(sideways, depth), jump, Time.deltaTime);
    }

    /// <summary>
    /// Snaps to the floor only within 0.04 of it, clears downward speed and starts jumps while
    /// grounded. Movement follows stage axes, with diagonals normalised. Horizontal speed 6.8 is
    /// scaled by movementSpeedScale (4.6 units per second at 0.68). A 7.2 jump against gravity of
    /// 19 asks for about 1.36 units of rise, which the scale reduces to about 0.93.
    /// </summary>
    void StepGoldenChicken(Vector2 input, bool jump, float deltaTime)
    {
        if (controlledGoldenChicken?.root == null)
            return;
        Transform root = controlledGoldenChicken.root;
        if (IsActorGrounded(controlledGoldenChicken))
        {
            if (root.position.y <= groundY + 0.04f)
            {
                Vector3 corrected = root.position;
                corrected.y = groundY;
                root.position = corrected;
            }
            if (goldenChickenVerticalSpeed < 0f)
                goldenChickenVerticalSpeed = 0f;
            if (jump)
                goldenChickenVerticalSpeed = 7.2f;
        }
        Vector3 movement = StageRight * input.x + StageForward * input.y;
        if (movement.sqrMagnitude > 1f)
            movement.Normalize();
        if (movement.sqrMagnitude > 0.001f)
        {
            FaceTowards(root, movement);
            AnimateWalk(controlledGoldenChicken, Time.time, 12f);
        }
        goldenChickenVerticalSpeed -= 19f * deltaTime;
        Vector3 requestedMovement = movement * (6.8f * deltaTime) +
                                    Vector3.up * (goldenChickenVerticalSpeed * deltaTime);
        float startingHeight = root.position.y;
        MoveSafe(controlledGoldenChicken, requestedMovement, applySpeedScale: true);
        // The expected vertical move includes the speed scale. A shortfall larger than 0.002 means
        // a ceiling or surface stopped the chicken, so its vertical speed is cleared.
        float actualVerticalMove = requestedMovement.y * movementSpeedScale;
        if (Mathf.Abs(actualVerticalMove) > 0.001f &&
            Mathf.Abs(root.position.y - startingHeight) < Mathf.Abs(actualVerticalMove) - 0.002f)
        {
            goldenChickenVerticalSpeed = 0f;
        }
        // A final clamp keeps the chicken from ending a frame below the floor.
        if (root.position.y < groundY)
        {
            Vector3 corrected = root.position;
            corrected.y = groundY;
            root.position = corrected;
            goldenChickenVerticalSpeed = 0f;
        }
    }

    /// <summary>
    /// Only near-white materials, where every channel is at least 0.65, are recoloured, and each
    /// keeps its own alpha. Reading renderer.materials gives this instance its own material copies,
    /// so the shared template materials stay white.
    /// </summary>
    static void TintChickenYellow(Transform visual)
    {
        if (visual == null)
            return;
        Color yellow = new Color(1f, 0.76f, 0.05f, 1f);
        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.materials)
            {
                if (material == null || !material.HasProperty("_Color"))
                    continue;
                Color original = material.color;
                // Color the golden chicken without flattening bill, comb, or
                // shading into a bright yellow silhouette.
                bool chickenFeather = original.r >= 0.65f &&
                                      original.g >= 0.65f &&
                                      original.b >= 0.65f;
                if (!chickenFeather)
                    continue;
                yellow.a = original.a;
                material.color = yellow;
            }
        }
    }

    /// <summary>
    /// Ends any drag so a held door gets its EndDoorDrag call.
    /// </summary>
    void OnDisable()
    {
        EndMouseBackgroundDrag();
    }

    public bool OptionsOpen { get { return optionsOpen; } }
    /// <summary>
    /// The OPTIONS button also calls this. It always highlights the first row.
    /// </summary>
    public void OpenOptionsForTesting() { optionsOpen = true; optionSelected = 0; }
    /// <summary>
    /// Play opens the multiplayer play menu rather than loading a scene. While that menu is open,
    /// Update pauses all background toys.
    /// </summary>
    public void PlayGame() { BlockvilleLanMultiplayer.OpenPlayMenu(); }
    public void QuitGame() { Application.Quit(); }
    /// <summary>
    /// Each round shuffles the order and starts the events one after another as separate
    /// coroutines, so several can overlap. Before each start it waits frame by frame while the
    /// concurrency limit is reached, then waits a random gap. Rounds are separated by a further 1.4
    /// to 2.8 seconds.
    /// </summary>
    IEnumerator ChaosLoop()
    {
        yield return new WaitForSeconds(firstEventDelay);
        while (true)
        {
            ShuffleOrder();
            foreach (int eventIndex in lastOrder)
            {
                while (activeEventCount >= maximumConcurrentEvents)
                    yield return null;
                StartCoroutine(RunEvent(eventIndex));
                yield return new WaitForSeconds(UnityEngine.Random.Range(minimumEventGap, maximumEventGap));
            }
            yield return new WaitForSeconds(UnityEngine.Random.Range(1.4f, 2.8f));
        }
    }

    /// <summary>
    /// Uses a Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, so i + 1
    /// lets position i keep its own value. If the result is the identity order, the first two
    /// entries are swapped, so no round runs the events as 0, 1, 2, and so on.
    /// </summary>
    public void ShuffleOrder()
    {
        lastOrder.Clear();
        for (int i = 0; i < ChaosEventCount; i++)
            lastOrder.Add(i);
        for (int i = lastOrder.Count - 1; i > 0; i--)
        {
            int swapIndex = UnityEngine.Random.Range(0, i + 1);
            int value = lastOrder[swapIndex]; lastOrder[swapIndex] = lastOrder[i]; lastOrder[i] = value;
        }
        bool isOriginalOrder = true;
        for (int i = 0; i < lastOrder.Count; i++)
            isOriginalOrder &= lastOrder[i] == i;
        if (isOriginalOrder)
        {
            int value = lastOrder[0]; lastOrder[0] = lastOrder[1]; lastOrder[1] = value;
        }
    }

    /// <summary>
    /// Indices outside the event range, and requests made while the concurrency limit is reached,
    /// are ignored without notice.
    /// </summary>
    public void StartEventForTest(int eventIndex)
    {
        if (eventIndex >= 0 && eventIndex < ChaosEventCount && activeEventCount < maximumConcurrentEvents)
            StartCoroutine(RunEvent(eventIndex));
    }

    /// <summary>
    /// Yielding a nested IEnumerator makes Unity run it to completion first, so the decrement
    /// happens only after the event has finished. An index with no case decrements straight away.
    /// </summary>
    IEnumerator RunEvent(int index)
    {
        activeEventCount++;
        PeakConcurrentEvents = Mathf.Max(PeakConcurrentEvents, activeEventCount);
        EventsStarted++;
        switch (index)
        {
            case 0: LastEventName = "Police chase robber"; yield return Chase("Police", "Robber", 0f, 7.2f); break;
            case 1: LastEventName = "Milo, BOB and PixelRunner"; yield return CynetraBobNinja(); break;
            case 2: LastEventName = "Jordan chases Tessa"; yield return SyrelorChasesSadie(); break;
            case 3: LastEventName = "Wren and Nora chase frog and chicken"; yield return FriendsChaseFrog(); break;
            case 4: LastEventName = "Ten chickens chase farmer"; yield return ChickensChaseFarmer(); break;
            case 5: LastEventName = "Zombie chases Tux"; yield return Chase("Zombie", "Tux", -2.5f, 7f); break;
            case 6: LastEventName = "Spider-Man swings by"; yield return SpiderManSwing(); break;
            case 7: LastEventName = "Dummy hops into building"; yield return DummyHopsInside(); break;
            case 8: LastEventName = "Coyote walks by"; yield return CoyoteWalksBy(); break;
            case 9: LastEventName = "Ghost peeks out of ground"; yield return GhostPeek(); break;
        }
        activeEventCount--;
    }

    /// <summary>
    /// The target starts just off-screen on the side opposite its travel direction, with the chaser
    /// 3.2 units further back in the same lane. Both walk along StageRight multiplied by direction.
    /// </summary>
    IEnumerator Chase(string chaserName, string targetName, float lane, float duration)
    {
        bool fromLeft = UnityEngine.Random.value > 0.5f;
        float direction = fromLeft ? -1f : 1f;
        float distance = OffscreenDistance;
        EventActor target = SpawnCharacter(targetName, Point(-direction * distance, lane));
        EventActor chaser = SpawnCharacter(chaserName, Point(-direction * (distance + 3.2f), lane));
        // If either character template is missing, whichever one spawned is destroyed and the
        // event ends.
        if (target == null || chaser == null) { Cleanup(target, chaser); yield break; }
        Face(target.root, direction); Face(chaser.root, direction);
        float chaseSpacing = Vector3.Distance(target.root.position, chaser.root.position);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            Vector3 previousTarget = target.root.position;
            MoveWalker(target, StageRight * direction * 10.2f, elapsed, 9f);
            // The chaser copies the target's actual displacement after walls and crowding. It is
            // divided by the speed scale because MoveSafe multiplies it again. For example, at
            // 0.68 a 0.1 target step becomes a 0.147 request and is scaled back to 0.1, so spacing
            // stays constant unless the chaser is blocked.
            MoveSafe(chaser, (target.root.position - previousTarget) / Mathf.Max(0.01f, movementSpeedScale));
            AnimateWalk(chaser, elapsed, 9f);
            float spacing = Vector3.Distance(target.root.position, chaser.root.position);
            MinimumChaseSpacing = Mathf.Min(MinimumChaseSpacing, spacing);
            MaximumChaseSpacingError = Mathf.Max(MaximumChaseSpacingError, Mathf.Abs(spacing - chaseSpacing));
            yield return null;
        }
        yield return ExitOpposite(new[] { target, chaser }, new[] { direction, direction }, 10.2f);
        Cleanup(target, chaser);
    }

    /// <summary>
    /// Two characters cross each other in opposite directions at depths 4.5 and -4.5, while BOB
    /// stands at a fixed anchor 4 units toward the first walker's exit side. Every 0.32 seconds BOB
    /// hides if shown, or otherwise plays a random emote from 1 to 10, and the drift from the
    /// anchor is recorded. BOB is not walked off. Cleanup removes it at the end.
    /// </summary>
    IEnumerator CynetraBobNinja()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float distance = OffscreenDistance;
        EventActor cynetra = SpawnTemplate(cynetraTemplate, "Milo", Point(-direction * distance, 4.5f));
        EventActor ninja = SpawnCharacter("PixelRunner", Point(direction * distance, -4.5f));
        // The depth passed here is 2.4, the value of ChickenScrollDepthPerStep.
        EventActor bob = SpawnProp(bobTemplate, "BOB", Point(-direction * (distance + 2f), ChickenScrollDepthPerStep));
        if (cynetra != null) Face(cynetra.root, direction);
        if (ninja != null) Face(ninja.root, -direction);
        Vector3 bobAnchor = Point(direction * 4f, ChickenScrollDepthPerStep);
        if (bob != null)
        {
            if (bob.bob != null)
                bob.bob.HideNowForTesting();
            bob.root.position = bobAnchor;
            // BOB is teleported, then separated from anything already there, and the anchor is
            // moved to where it ended up so drift is measured from that point.
            ResolveSpawnSeparation(bob);
            bobAnchor = bob.root.position;
        }
        float elapsed = 0f;
        float blink = 0f;
        while (elapsed < 7f)
        {
            elapsed += Time.deltaTime;
            blink += Time.deltaTime;
            if (cynetra != null) MoveWalker(cynetra, StageRight * direction * 10.2f, elapsed, 8f);
            if (ninja != null) MoveWalker(ninja, StageRight * -direction * 10.2f, elapsed + 0.4f, 8f);
            if (bob != null && blink > 0.32f)
            {
                blink = 0f;
                BobBlinkCount++;
                if (bob.bob != null)
                {
                    if (bob.bob.IsInReality)
                        bob.bob.HideNowForTesting();
                    else
                        bob.bob.ForceEmoteForTesting((BobRealityNPC.BobEmote)UnityEngine.Random.Range(1, 11));
                }
            }
            if (bob != null)
                BobMaximumBlinkDrift = Mathf.Max(BobMaximumBlinkDrift, Vector3.Distance(bobAnchor, bob.root.position));
            yield return null;
        }
        if (bob?.bob != null)
            bob.bob.HideNowForTesting();
        yield return ExitOpposite(new[] { cynetra, ninja }, new[] { direction, -direction }, 10.2f);
        Cleanup(cynetra, ninja, bob);
    }

    /// <summary>
    /// The chaser starts 4 units behind and asks for 10.8 against the target's 10.2. After two
    /// seconds it also gets an unscaled 2.1-unit lunge roughly once per 1.15-second cycle, on the
    /// frame where the repeated time falls inside 1.5 frames. MoveSafe still keeps it from
    /// overlapping the target.
    /// </summary>
    IEnumerator SyrelorChasesSadie()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float distance = OffscreenDistance;
        EventActor target = SpawnCharacter("Tessa", Point(-direction * distance, 3.5f));
        EventActor chaser = SpawnTemplate(syrelorTemplate, "Jordan", Point(-direction * (distance + 4f), 3.5f));
        if (target == null || chaser == null) { Cleanup(target, chaser); yield break; }
        Face(target.root, direction); Face(chaser.root, direction);
        float elapsed = 0f;
        while (elapsed < 7f)
        {
            elapsed += Time.deltaTime;
            MoveWalker(target, StageRight * direction * 10.2f, elapsed, 11f);
            MoveWalker(chaser, StageRight * direction * 10.8f, elapsed, 12f);
            if (elapsed > 2f && Mathf.Repeat(elapsed, 1.15f) < Time.deltaTime * 1.5f)
                MoveSafe(chaser, StageRight * direction * 2.1f, null, applySpeedScale: false);
            yield return null;
        }
        yield return ExitOpposite(new[] { target, chaser }, new[] { direction, direction }, 10.8f);
        Cleanup(target, chaser);
    }

    /// <summary>
    /// Four actors start 0, 2, 5 and 8 units apart. Each higher index walks 0.16 units per second
    /// faster and has its animation time offset by 0.27 seconds. Missing actors are skipped
    /// throughout, and ExitOpposite and Cleanup ignore null entries.
    /// </summary>
    IEnumerator FriendsChaseFrog()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float distance = OffscreenDistance;
        EventActor frog = SpawnCharacter("Frog Suit", Point(-direction * distance, -3.5f));
        EventActor chicken = SpawnProp(chickenTemplate, "Chicken", Point(-direction * (distance + 2f), -4.4f));
        EventActor cami = SpawnCharacter("Wren", Point(-direction * (distance + 5f), -3.1f));
        EventActor charlotte = SpawnCharacter("Nora", Point(-direction * (distance + 8f), -4.4f));
        EventActor[] actors = { frog, chicken, cami, charlotte };
        foreach (EventActor actor in actors) if (actor != null) Face(actor.root, direction);
        float elapsed = 0f;
        while (elapsed < 7.3f)
        {
            elapsed += Time.deltaTime;
            for (int index = 0; index < actors.Length; index++)
                if (actors[index] != null) MoveWalker(actors[index], StageRight * direction * (10.1f + index * 0.16f), elapsed + index * 0.27f, 10f + index);
            yield return null;
        }
        yield return ExitOpposite(actors, new[] { direction, direction, direction, direction }, 10.4f);
        Cleanup(actors);
    }

    /// <summary>
    /// Ten chickens trail the farmer. i % 5 sets how far back each starts (3.5 to 8.1 behind, in
    /// steps of 1.15), i / 5 puts the first five on one side of the farmer's lane, and i % 3
    /// spreads the depth. For example, chicken 7 starts distance + 5.8 back at depth 0.5 + 1.55 =
    /// 2.05.
    /// </summary>
    IEnumerator ChickensChaseFarmer()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float distance = OffscreenDistance;
        EventActor farmer = SpawnCharacter("Farmer", Point(-direction * distance, 0.5f));
        List<EventActor> flock = new List<EventActor>();
        for (int i = 0; i < ChaosEventCount; i++)
        {
            float depth = distance + 3.5f + (i % 5) * 1.15f;
            float side = i / 5 == 0 ? -1f : 1f;
            float chickenDepth = 0.5f + side * (1f + (i % 3) * 0.55f);
            flock.Add(SpawnProp(chickenTemplate, "Chicken " + (i + 1), Point(-direction * depth, chickenDepth)));
        }
        if (farmer != null) Face(farmer.root, direction);
        foreach (EventActor chicken in flock) if (chicken != null) Face(chicken.root, direction);
        float elapsed = 0f;
        while (elapsed < 7.6f)
        {
            elapsed += Time.deltaTime;
            if (farmer != null) MoveWalker(farmer, StageRight * direction * 10.1f, elapsed, 12f);
            for (int i = 0; i < flock.Count; i++)
                if (flock[i] != null) MoveWalker(flock[i], StageRight * direction * (10.3f + (i % 3) * 0.12f), elapsed + i * 0.18f, 14f);
            yield return null;
        }
        // The farmer is appended after the flock, and every actor exits in the same direction.
        List<EventActor> all = new List<EventActor>(flock); all.Add(farmer);
        float[] directions = new float[all.Count];
        for (int i = 0; i < directions.Length; i++) directions[i] = direction;
        yield return ExitOpposite(all.ToArray(), directions, 10.4f);
        Cleanup(all.ToArray());
    }

    /// <summary>
    /// Picks a random lane between -4.2 and 4.2 and starts 2 units beyond the off-screen edge. The
    /// chicken walks at 6.2 until it passes the far edge, its root is destroyed, or 30 seconds
    /// pass. It does not count toward activeEventCount.
    /// </summary>
    IEnumerator SummonWalkingChicken()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float depth = UnityEngine.Random.Range(-4.2f, 4.2f);
        EventActor chicken = SpawnProp(chickenTemplate, "V-Key Chicken " + (VKeyChickenSummonCount + 1), Point(-direction * (OffscreenDistance + 2f), depth));
        if (chicken == null)
            yield break;
        VKeyChickenSummonCount++;
        lastVKeyChicken = chicken;
        Face(chicken.root, direction);
        float elapsed = 0f;
        while (chicken.root != null && !PassedOppositeEdge(chicken, direction) && elapsed < 30f)
        {
            elapsed += Time.deltaTime;
            MoveWalker(chicken, StageRight * direction * 6.2f, elapsed, 10f);
            yield return null;
        }
        // lastVKeyChicken is cleared only if it still points at this chicken, because a newer
        // summon may have replaced it.
        if (ReferenceEquals(lastVKeyChicken, chicken))
            lastVKeyChicken = null;
        Cleanup(chicken);
    }

    /// <summary>
    /// The spider starts 8 units up at the edge and follows a point that moves linearly across the
    /// stage at depth -1. The point's height is 7 + 10·sin(πp), which is 7 at the ends and 17
    /// mid-swing. MoveSafe scales each frame's step by movementSpeedScale, so the spider trails
    /// that point.
    /// </summary>
    IEnumerator SpiderManSwing()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        float edge = OffscreenDistance;
        EventActor spider = SpawnCharacter("Spider-Man", Point(-direction * edge, 0f) + Vector3.up * 8f);
        if (spider == null) yield break;
        Face(spider.root, direction);
        LineRenderer leftWeb = MakeWeb(spider.root, "Left Web"), rightWeb = MakeWeb(spider.root, "Right Web");
        float elapsed = 0f, duration = 5.2f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = elapsed / duration;
            Vector3 target = Point(Mathf.Lerp(-direction * edge, direction * edge, progress), -1f) + Vector3.up * (7f + Mathf.Sin(progress * Mathf.PI) * 10f);
            MoveSafe(spider, target - spider.root.position);
            // Rotation is set directly each frame, facing the travel direction with a roll of up
            // to 18 degrees that swings twice per crossing.
            spider.root.rotation = Quaternion.LookRotation(StageRight * direction, Vector3.up) * Quaternion.Euler(0f, 0f, Mathf.Sin(progress * Mathf.PI * 2f) * 18f);
            // Without explicit anchors, the left web goes 14 units above buildingEntrance and the
            // right web 3 units to its stage-right.
            Vector3 left = spiderWebAnchorLeft != null ? spiderWebAnchorLeft.position : buildingEntrance.position + Vector3.up * 14f;
            Vector3 right = spiderWebAnchorRight != null ? spiderWebAnchorRight.position : left + StageRight * 3f;
            SetWeb(leftWeb, spider.root.position - StageRight * 0.25f + Vector3.up * 1.1f, left);
            SetWeb(rightWeb, spider.root.position + StageRight * 0.25f + Vector3.up * 1.1f, right);
            AnimateWalk(spider, elapsed, 8f);
            yield return null;
        }
        yield return ExitOpposite(new[] { spider }, new[] { direction }, 11f);
        // Cleanup destroys the webs with the spider, but not the materials MakeWeb made for them.
        Destroy(leftWeb.sharedMaterial); Destroy(rightWeb.sharedMaterial);
        Cleanup(spider);
    }

    /// <summary>
    /// Always enters from the left edge at depth 4 and heads for the building entrance, or 10 units
    /// beyond stage centre if no entrance is set. |sin(14πp)| gives 14 hops of up to 1.7 units over
    /// 6.5 seconds, about 0.46 seconds each. The dummy is destroyed on arrival instead of walking
    /// off-screen.
    /// </summary>
    IEnumerator DummyHopsInside()
    {
        EventActor dummy = SpawnTemplate(dummyTemplate, "Crash Test Dummy", Point(-OffscreenDistance, 4f));
        if (dummy == null) yield break;
        Vector3 destination = buildingEntrance != null ? buildingEntrance.position : StageCenter + StageForward * 10f;
        Vector3 start = dummy.root.position;
        FaceTowards(dummy.root, destination - start);
        float elapsed = 0f, duration = 6.5f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            float progress = Mathf.Clamp01(elapsed / duration);
            Vector3 lateral = Vector3.Lerp(start, destination, progress);
            Vector3 hop = Vector3.up * Mathf.Abs(Mathf.Sin(progress * Mathf.PI * 14f)) * 1.7f;
            MoveSafe(dummy, lateral + hop - dummy.root.position);
            AnimateWalk(dummy, elapsed, 13f);
            yield return null;
        }
        Cleanup(dummy);
    }

    /// <summary>
    /// A single prop walks across for 7 seconds at 10.3 and then exits at the same speed.
    /// </summary>
    IEnumerator CoyoteWalksBy()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        EventActor coyote = SpawnProp(coyoteTemplate, "Coyote", Point(-direction * OffscreenDistance, 2f));
        if (coyote == null)
            yield break;
        Face(coyote.root, direction);
        float elapsed = 0f;
        while (elapsed < 7f)
        {
            elapsed += Time.deltaTime;
            MoveWalker(coyote, StageRight * direction * 10.3f, elapsed, 12f);
            yield return null;
        }
        yield return ExitOpposite(new[] { coyote }, new[] { direction }, 10.3f);
        Cleanup(coyote);
    }

    /// <summary>
    /// The ghost travels 3 units below the floor from one edge to a random point within 12 units of
    /// centre, rises there, sinks, and travels to the opposite edge. Positions are set directly
    /// rather than through MoveSafe, so scene colliders do not stop it underground.
    /// </summary>
    IEnumerator GhostPeek()
    {
        float direction = UnityEngine.Random.value > 0.5f ? -1f : 1f;
        Vector3 undergroundStart = Point(-direction * OffscreenDistance, 4.2f) + Vector3.down * 3f;
        Vector3 undergroundCenter = Point(UnityEngine.Random.Range(-12f, 12f), 4.2f) + Vector3.down * 3f;
        Vector3 undergroundExit = Point(direction * OffscreenDistance, 4.2f) + Vector3.down * 3f;
        EventActor ghost = SpawnTemplate(ghostTemplate, "Ghost", undergroundStart);
        if (ghost == null) yield break;
        Transform headAnchor = FindDeep(ghost.visual, "Head");
        Renderer headRenderer = headAnchor != null ? headAnchor.GetComponentInChildren<Renderer>() : null;
        // The offset lifts the head's centre to 0.48 above the floor. It is measured at the start
        // position, which is valid because the whole root moves rigidly. Without a Head renderer
        // it falls back to a 2.1-unit rise.
        float headVerticalOffset = headRenderer != null
            ? groundY + 0.48f - headRenderer.bounds.center.y
            : 2.1f;

        float travel = 0f;
        while (travel < 1.2f)
        {
            travel += Time.deltaTime;
            ghost.root.position = Vector3.Lerp(undergroundStart,
                                               undergroundCenter,
                                               Mathf.Clamp01(travel / 1.2f));
            yield return null;
        }

        Vector3 hidden = undergroundCenter;
        Vector3 peeking = hidden + Vector3.up * headVerticalOffset;
        float elapsed = 0f;
        while (elapsed < 4.6f)
        {
            elapsed += Time.deltaTime;
            // Rises over 1.1 seconds, holds until 3.2, then sinks over 1.4 seconds, with
            // SmoothStep easing. For example, at 3.9 seconds the amount is 1 - 0.7 / 1.4 = 0.5.
            float peekAmount = elapsed < 1.1f ? elapsed / 1.1f : elapsed < 3.2f ? 1f : 1f - (elapsed - 3.2f) / 1.4f;
            ghost.root.position = Vector3.Lerp(hidden, peeking, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(peekAmount)));
            yield return null;
        }

        travel = 0f;
        while (travel < 1.2f)
        {
            travel += Time.deltaTime;
            ghost.root.position = Vector3.Lerp(hidden,
                                               undergroundExit,
                                               Mathf.Clamp01(travel / 1.2f));
            yield return null;
        }
        Cleanup(ghost);
    }

    /// <summary>
    /// Converts stage coordinates to world space: horizontal along the flattened right, depth along
    /// the flattened forward from stage centre, with y forced to the floor. Point(0, 0) is stage
    /// centre on the ground.
    /// </summary>
    Vector3 Point(float horizontal, float depth)
    {
        Vector3 point = StageCenter + StageRight * horizontal + StageForward * depth;
        point.y = groundY;
        return point;
    }

    /// <summary>
    /// Returns null when no entry matches. Every event checks for null before using the result.
    /// </summary>
    EventActor SpawnCharacter(string characterName, Vector3 position)
    {
        if (characters == null) return null;
        foreach (NamedCharacter character in characters)
            if (character != null && string.Equals(character.name, characterName, StringComparison.OrdinalIgnoreCase))
                return SpawnTemplate(character.template, characterName, position);
        return null;
    }

    EventActor SpawnTemplate(Transform template, string actorName, Vector3 position)
    {
        return SpawnProp(template != null ? template.gameObject : null, actorName, position);
    }

    /// <summary>
    /// Builds an empty root at the position and instantiates the template under it at local zero.
    /// The copy is activated even if the template was inactive, then stripped to a puppet by
    /// PrepareVisual. The EventActor must be created after PrepareVisual so BOB's re-enable and the
    /// added walker survive. The new actor is registered and separated before the on-screen spawn
    /// count is checked.
    /// </summary>
    EventActor SpawnProp(GameObject template, string actorName, Vector3 position)
    {
        if (template == null) return null;
        GameObject eventRoot = new GameObject("Menu Event - " + actorName);
        eventRoot.transform.position = position;
        GameObject visual = Instantiate(template, eventRoot.transform);
        visual.name = actorName + " Visual";
        visual.transform.localPosition = Vector3.zero;
        visual.SetActive(true);
        PrepareVisual(visual);
        liveEventRoots.Add(eventRoot);
        EventActor actor = new EventActor(eventRoot.transform, visual.transform, actorName);
        liveActors.Add(actor);
        ResolveSpawnSeparation(actor);
        Vector3 viewport = menuCamera.WorldToViewportPoint(actor.root.position + Vector3.up * actor.height * 0.5f);
        if (viewport.z > 0 && viewport.x >= 0 && viewport.x <= 1 && viewport.y >= 0 && viewport.y <= 1)
            SpawnedOnScreenCount++;
        return actor;
    }

    /// <summary>
    /// Makes up to 20 attempts. On any overlap only the new actor moves, stepping away from the
    /// camera along StageForward by the required gap plus 0.35, and the scan restarts. For two
    /// humans the gap is 1.14 and the step 1.49. After 20 attempts it stops even if an overlap
    /// remains. The 0.18 margin is wider than MoveSafe's 0.12.
    /// </summary>
    void ResolveSpawnSeparation(EventActor actor)
    {
        // Separate the stationary body first, but do not move another live
        // menu walker while it is already entering the frame.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            bool resolved = true;
            foreach (EventActor other in liveActors)
            {
                if (other == null || other == actor || other.root == null)
                    continue;
                float minimum = actor.radius + other.radius + 0.18f;
                Vector3 delta = Vector3.ProjectOnPlane(actor.root.position - other.root.position, Vector3.up);
                if (delta.sqrMagnitude < minimum * minimum)
                {
                    resolved = false;
                    actor.root.position += StageForward * (minimum + 0.35f);
                    break;
                }
            }
            if (resolved)
                return;
        }
    }

    /// <summary>
    /// Disables every Behaviour, collider and rigidbody response in the copy, so template scripts
    /// do not run and the copy is not seen by physics queries, including this class's own casts.
    /// </summary>
    static void PrepareVisual(GameObject visual)
    {
        foreach (Behaviour behaviour in visual.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.detectCollisions = false; }
    }

    /// <summary>
    /// Turns a per-second velocity into this frame's displacement, which MoveSafe then scales and
    /// resolves.
    /// </summary>
    void MoveWalker(EventActor actor, Vector3 velocity, float time, float pace)
    {
        MoveSafe(actor, velocity * Time.deltaTime);
        AnimateWalk(actor, time, pace);
    }

    /// <summary>
    /// Keeps walking each actor that has not yet passed its exit edge. Actors that have passed
    /// leave liveActors at once but stay in the scene until the caller's Cleanup. The loop ends
    /// when every actor, null entries included, has passed, or after 30 seconds, in which case a
    /// warning lists each actor still on-screen with its world and viewport positions.
    /// </summary>
    IEnumerator ExitOpposite(EventActor[] actors, float[] directions, float speed)
    {
        if (actors == null || directions == null) yield break;
        float elapsed = 0f;
        while (elapsed < 30f)
        {
            elapsed += Time.deltaTime;
            bool allPassed = true;
            // Iteration stops at the shorter of the two arrays.
            for (int i = 0; i < actors.Length && i < directions.Length; i++)
            {
                EventActor actor = actors[i];
                if (actor?.root == null) continue;
                if (PassedOppositeEdge(actor, directions[i])) { liveActors.Remove(actor); continue; }
                allPassed = false;
                MoveWalker(actor, StageRight * directions[i] * speed, elapsed, 9f);
            }
            if (allPassed) { OppositeEdgeExitCount++; yield break; }
            yield return null;
        }
        string stillVisible = string.Empty;
        for (int i = 0; i < actors.Length && i < directions.Length; i++)
        {
            EventActor actor = actors[i];
            if (actor?.root == null || PassedOppositeEdge(actor, directions[i])) continue;
            Vector3 viewport = menuCamera.WorldToViewportPoint(actor.root.position + Vector3.up * actor.height * 0.5f);
            stillVisible += actor.root.name + " world=" + actor.root.position + " viewport=" + viewport + "; ";
        }
        Debug.LogWarning("A menu event needed the full collision-safe exit window. Stuck: " + stillVisible);
    }

    /// <summary>
    /// Projects the actor's mid-height point into the viewport. A point behind the camera counts as
    /// passed. A point still inside the exit-side bound does not. Otherwise, any enabled renderer
    /// whose bounds still touch the frustum keeps the actor counted as visible. For example, a
    /// centre at x 1.05 moving right still waits for a trailing arm to leave.
    /// </summary>
    bool PassedOppositeEdge(EventActor actor, float direction)
    {
        Vector3 viewport = menuCamera.WorldToViewportPoint(actor.root.position + Vector3.up * actor.height * 0.5f);
        if (viewport.z <= 0) return true;
        if (direction > 0f ? viewport.x <= 1f : viewport.x >= 0f) return false;
        Plane[] frustum = GeometryUtility.CalculateFrustumPlanes(menuCamera);
        foreach (Renderer renderer in actor.visual.GetComponentsInChildren<Renderer>(true))
            if (renderer.enabled && GeometryUtility.TestPlanesAABB(frustum, renderer.bounds)) return false;
        return true;
    }

    /// <summary>
    /// Chicken animation takes priority over creature animation, then walker animation. Actors with
    /// none of these, such as cars, are moved without animation.
    /// </summary>
    static void AnimateWalk(EventActor actor, float time, float pace)
    {
        if (actor.chicken != null) actor.chicken.AnimateForCinematic();
        else if (actor.creature != null) actor.creature.AnimateForCinematic(true);
        else if (actor.walker != null) actor.walker.AnimateForCinematic();
    }

    /// <summary>
    /// First pushes the target position out of each other actor's horizontal circle, in list order.
    /// The gap is the sum of the radii plus 0.12, so a human 0.8 from another human is pushed out
    /// by 0.28. When positions coincide, it pushes along StageForward. The horizontal part is then
    /// resolved against colliders with sliding, and the vertical part without.
    /// </summary>
    void MoveSafe(EventActor actor, Vector3 movement,
                  EventActor allowedOverlap = null,
                  bool applySpeedScale = true,
                  bool allowDragged = false)
    {
        // Moves shorter than about 0.0003 units are dropped as no motion.
        if (actor?.root == null || (!allowDragged && actor.mouseDragged) || movement.sqrMagnitude < 0.0000001f) return;
        if (applySpeedScale)
            movement *= movementSpeedScale;
        Vector3 candidate = actor.root.position + movement;
        foreach (EventActor other in liveActors)
        {
            if (other == null || other == actor || other == allowedOverlap || other.root == null) continue;
            Vector3 delta = Vector3.ProjectOnPlane(candidate - other.root.position, Vector3.up);
            float minimum = actor.radius + other.radius + 0.12f;
            if (delta.sqrMagnitude >= minimum * minimum) continue;
            Vector3 away = delta.sqrMagnitude > 0.001f ? delta.normalized : StageForward;
            candidate += away * (minimum - delta.magnitude);
        }

        Vector3 requestedMovement = candidate - actor.root.position;
        Vector3 horizontalMovement = Vector3.ProjectOnPlane(requestedMovement, Vector3.up);
        Vector3 verticalMovement = requestedMovement - horizontalMovement;
        Vector3 resolved = ResolveSolidMovement(actor, actor.root.position, horizontalMovement, true);
        resolved = ResolveSolidMovement(actor, resolved, verticalMovement, false);
        actor.root.position = resolved;
    }

    /// <summary>
    /// Casts the actor's capsule along the move, looking 0.04 further ahead. With no hit, the full
    /// move is made. With a hit, the actor stops 0.025 short of contact. Horizontal moves then
    /// slide the leftover along the hit surface, with one more cast. For example, moving 1.0 toward
    /// a wall hit at 0.6 advances 0.575, and the remaining 0.425 is projected onto the wall plane.
    /// </summary>
    Vector3 ResolveSolidMovement(EventActor actor, Vector3 startPosition,
                                 Vector3 movement, bool allowSlide)
    {
        if (movement.sqrMagnitude < 0.0000001f)
            return startPosition;

        Vector3 direction = movement.normalized;
        float requestedDistance = movement.magnitude;
        if (!TryFindSolidHit(actor, startPosition, direction,
                            requestedDistance + 0.04f,
                            allowSlide, out RaycastHit firstHit))
            return startPosition + movement;

        // Clamping at zero keeps an actor already touching a surface from being moved backward.
        float allowedDistance = Mathf.Max(0f, firstHit.distance - 0.025f);
        Vector3 result = startPosition + direction *
                         Mathf.Min(requestedDistance, allowedDistance);
        if (!allowSlide)
            return result;

        Vector3 remainder = Vector3.ProjectOnPlane(
            movement - direction * Mathf.Min(requestedDistance, allowedDistance),
            firstHit.normal);
        if (remainder.sqrMagnitude < 0.0000001f)
            return result;

        Vector3 slideDirection = remainder.normalized;
        float slideDistance = remainder.magnitude;
        if (TryFindSolidHit(actor, result, slideDirection,
                            slideDistance + 0.04f, true,
                            out RaycastHit slideHit))
        {
            slideDistance = Mathf.Max(0f, Mathf.Min(slideDistance,
                                              slideHit.distance - 0.025f));
        }
        return result + slideDirection * slideDistance;
    }

    /// <summary>
    /// The capsule's sphere centres sit at radius + 0.025 and height - radius - 0.025, with the
    /// radius at least 0.08. For a human that is 0.505 and 1.345. For a chicken the top would be
    /// lower than the bottom, so both sit at 0.365 and the cast is effectively a sphere.
    /// </summary>
    bool TryFindSolidHit(EventActor actor, Vector3 rootPosition,
                         Vector3 direction, float distance,
                         bool ignoreSupportingSurfaces,
                         out RaycastHit closestHit)
    {
        float radius = Mathf.Max(0.08f, actor.radius);
        float bottomHeight = radius + 0.025f;
        float topHeight = Mathf.Max(bottomHeight, actor.height - radius - 0.025f);
        Vector3 lowerSphere = rootPosition + Vector3.up * bottomHeight;
        Vector3 upperSphere = rootPosition + Vector3.up * topHeight;

        closestHit = default;
        bool found = false;
        RaycastHit[] hits = Physics.CapsuleCastAll(lowerSphere, upperSphere,
                                                   radius, direction, distance,
                                                   ~0,
                                                   QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Collider collider = hit.collider;
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            if (collider.transform.IsChildOf(actor.visual))
                continue;

            // For sliding moves and upward moves, colliders whose top is no more than 0.075 above
            // the feet are ignored, so floors and small lips do not block walking. Downward moves
            // still hit them, which is how falls land on surfaces.
            if (ignoreSupportingSurfaces || direction.y > 0.001f)
            {
                float colliderTop = collider.bounds.max.y;
                if (colliderTop <= rootPosition.y + 0.075f)
                    continue;
            }

            if (!found || hit.distance < closestHit.distance)
            {
                closestHit = hit;
                found = true;
            }
        }
        return found;
    }

    /// <summary>
    /// An actor within 0.04 of the floor counts as grounded. Otherwise a sphere resting 0.06 above
    /// the feet is swept down 0.14, and any non-own surface whose normal points at least somewhat
    /// upward (y above 0.25) counts as ground.
    /// </summary>
    bool IsActorGrounded(EventActor actor)
    {
        if (actor?.root == null)
            return false;
        if (actor.root.position.y <= groundY + 0.04f)
            return true;

        float radius = Mathf.Max(0.08f, actor.radius);
        Vector3 center = actor.root.position +
                          Vector3.up * (radius + 0.06f);
        RaycastHit[] hits = Physics.SphereCastAll(center, radius, Vector3.down,
                                                  0.14f, ~0,
                                                  QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
        {
            Collider collider = hit.collider;
            if (collider == null || !collider.enabled || collider.isTrigger) continue;
            if (collider.transform.IsChildOf(actor.visual)) continue;
            if (hit.normal.y > 0.25f)
                return true;
        }
        return false;
    }

    void Face(Transform root, float direction)
    {
        FaceTowards(root, StageRight * direction);
    }

    /// <summary>
    /// Near-zero directions are ignored so the current facing is kept instead of resetting the
    /// rotation.
    /// </summary>
    static void FaceTowards(Transform root, Vector3 direction)
    {
        direction.y = 0f;
        if (direction.sqrMagnitude <= 0.001f)
            return;
        root.rotation = Quaternion.LookRotation(direction.normalized, Vector3.up);
    }

    /// <summary>
    /// Each web gets its own new material and a line that tapers from 0.035 to 0.02 in a
    /// near-white, slightly transparent colour.
    /// </summary>
    LineRenderer MakeWeb(Transform parent, string webName)
    {
        // Webs are children of the spider, so Cleanup removes them; the event destroys their
        // materials. Their endpoints are set in world space.
        GameObject web = new GameObject(webName); web.transform.SetParent(parent, false);
        LineRenderer line = web.AddComponent<LineRenderer>(); line.positionCount = 2; line.startWidth = 0.035f; line.endWidth = 0.02f;
        line.useWorldSpace = true; line.material = new Material(Shader.Find("Sprites/Default")); Color webColor = new Color(0.92f,0.95f,1f,0.95f); line.endColor=webColor; line.startColor=webColor; return line;
    }

    static void SetWeb(LineRenderer line, Vector3 hand, Vector3 roof) { line.SetPosition(0, hand); line.SetPosition(1, roof); }

    /// <summary>
    /// Skips null or already-destroyed actors so events can pass partly spawned groups. A chicken
    /// being dragged is released first so the drag state never refers to a destroyed root. The
    /// lists update at once, and Unity destroys the root, including any webs under it, at the end
    /// of the frame.
    /// </summary>
    void Cleanup(params EventActor[] actors)
    {
        if (actors == null) return;
        foreach (EventActor actor in actors)
        {
            if (actor?.root == null) continue;
            if (actor == mouseDraggedChicken)
                EndMouseBackgroundDrag();
            liveEventRoots.Remove(actor.root.gameObject);
            liveActors.Remove(actor);
            Destroy(actor.root.gameObject);
        }
    }

    /// <summary>
    /// Searches the root itself and all descendants, including inactive ones, and returns the first
    /// exact name match.
    /// </summary>
    static Transform FindDeep(Transform root, string name)
    {
        if (root == null) return null;
        foreach (Transform child in root.GetComponentsInChildren<Transform>(true)) if (child.name == name) return child;
        return null;
    }

    /// <summary>
    /// UI scale is screen height divided by 900, clamped to 0.72–1.35. 720 pixels gives 0.8, and
    /// 2160 pixels is capped at 1.35. The options panel replaces the buttons. Button rectangles
    /// must match PointerOverMenuButton.
    /// </summary>
    void OnGUI()
    {
        EnsureStyles();
        float interfaceScale = Mathf.Clamp(Screen.height / 900f, 0.72f, 1.35f);
        Rect title = new Rect(42f * interfaceScale, 35f * interfaceScale,
                             620f * interfaceScale, 110f * interfaceScale);
        GUI.Label(title, "BLOCKVILLE", titleStyle);
        GUI.Label(new Rect(title.x + 5f, title.yMax - 18f * interfaceScale, 520f * interfaceScale, 44f * interfaceScale), "WELCOME TO THE CHAOS", subtitleStyle);
        if (optionsOpen) { DrawOptionsPanel(); return; }
        float buttonWidth = 270f * interfaceScale, buttonHeight = 70f * interfaceScale;
        float buttonX = 58f * interfaceScale;
        float firstButtonY = Screen.height - 294f * interfaceScale;
        if (GUI.Button(new Rect(buttonX, firstButtonY, buttonWidth, buttonHeight), "PLAY", buttonStyle)) PlayGame();
        if (GUI.Button(new Rect(buttonX, firstButtonY + 84f * interfaceScale, buttonWidth, buttonHeight), "OPTIONS", buttonStyle)) OpenOptionsForTesting();
        if (GUI.Button(new Rect(buttonX, firstButtonY + 168f * interfaceScale, buttonWidth, buttonHeight), "QUIT", quitStyle)) QuitGame();
        GUI.Label(new Rect(Screen.width - 390f * interfaceScale,
                          Screen.height - 52f * interfaceScale,
                          360f * interfaceScale, 30f * interfaceScale),
               "EVERY VISIT IS DIFFERENT", footerStyle);
    }

    /// <summary>
    /// Escape is read from the IMGUI event and consumed with Use(), so it closes only the panel.
    /// Clicking a row highlights it and steps that shared setting forward by one. The last row
    /// closes the panel instead. The panel's size is in raw pixels, capped by the screen minus a
    /// margin, and ignores the UI scale.
    /// </summary>
    void DrawOptionsPanel()
    {
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        {
            optionsOpen = false;
            Event.current.Use();
            return;
        }
        float width = Mathf.Min(610f, Screen.width - 30f), height = Mathf.Min(700f, Screen.height - 24f);
        Rect panel = new Rect((Screen.width-width)*0.5f,(Screen.height-height)*0.5f,width,height);
        GUI.Box(panel, GUIContent.none, optionsPanelStyle);
        GUI.Label(new Rect(panel.x+28,panel.y+18,panel.width-56,58), "OPTIONS", titleStyle);
        GUI.Label(new Rect(panel.x+28,panel.y+70,panel.width-56,28), "SAME SETTINGS AS THE PAUSE MENU", subtitleStyle);
        string[] rows = BlockyPauseMenu.GetSharedOptionLabels(null, true);
        for (int i = 0; i < rows.Length; i++)
            if (GUI.Button(new Rect(panel.x+55, panel.y+112+i*41, panel.width-110,36), rows[i], i == optionSelected ? optionStyle : buttonStyle))
            {
                optionSelected = i;
                if (i == rows.Length - 1)
                    optionsOpen = false;
                else
                    BlockyPauseMenu.AdjustSharedOption(i, 1, null);
            }
        GUI.Label(new Rect(panel.x+35,panel.yMax-48,panel.width-70,24), "CLICK A SETTING TO ADJUST — CHANGES SAVE AUTOMATICALLY", footerStyle);
    }
    /// <summary>
    /// GUI.skin can only be read inside OnGUI, so styles are built lazily on the first call. All
    /// are created together, so one null check covers them.
    /// </summary>
    void EnsureStyles()
    {
        if (titleStyle != null) return;
        buttonTexture = Solid(new Color(0.94f,0.08f,0.11f,0.96f));
        quitTexture = Solid(new Color(0.055f,0.07f,0.095f,0.94f));
        optionsPanelTexture = Solid(new Color(0.94f,0.08f,0.11f,0.97f));
        // Subtitle copies the title style and changes its size and colour, and the footer in turn
        // copies the subtitle.
        titleStyle = new GUIStyle(GUI.skin.label){fontSize=58,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleLeft,normal={textColor=Color.white}};
        subtitleStyle = new GUIStyle(titleStyle){fontSize=20}; subtitleStyle.normal.textColor = new Color(0.98f,0.82f,0.18f);
        buttonStyle = new GUIStyle(GUI.skin.button){fontSize=30,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,normal={background=buttonTexture,textColor=Color.white},hover={background=buttonTexture,textColor=new Color(1f,0.9f,0.25f)},active={background=buttonTexture,textColor=Color.white},border=new RectOffset(0,0,0,0)};
        quitStyle = new GUIStyle(buttonStyle); quitStyle.normal.background=quitTexture; quitStyle.hover.background=quitTexture; quitStyle.active.background=quitTexture;
        footerStyle = new GUIStyle(subtitleStyle){fontSize=15,alignment=TextAnchor.LowerRight};
        optionsPanelStyle = new GUIStyle(GUI.skin.box){normal={background=optionsPanelTexture},border=new RectOffset()};
        optionStyle = new GUIStyle(buttonStyle); optionStyle.normal.textColor = new Color(1f,0.9f,0.25f);
    }
    /// <summary>
    /// Apply uploads the single pixel to the GPU. The 1×1 texture is stretched as a flat button or
    /// panel background, with zero borders.
    /// </summary>
    static Texture2D Solid(Color color) { Texture2D texture = new Texture2D(1,1); texture.SetPixel(0,0,color); texture.Apply(); return texture; }
}
