/*
 * Character controller with a third- or first-person camera, driven by the Input System keyboard
 * and mouse while the cursor is locked. Each Update moves the CharacterController with its own
 * gravity and swings the legs. It then places the camera, and only after that passes the mouse
 * buttons to BlockvilleHandGrab, so grab aiming uses this frame's camera forward. Finally it
 * points the arms at that component's grab points. Releasing the cursor drops anything held in
 * either hand. OnGUI draws a help and status box scaled to the screen width.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(CharacterController))]
public class BlockvilleWalkthrough : MonoBehaviour
{
    public Camera viewCamera;
    public Transform characterVisual;
    public Transform leftArm, rightArm, leftLeg, rightLeg;
    public float speed = 4.2f;
    CharacterController motor;
    /// <summary>
    /// yaw and pitch are view angles in degrees, vertical is the vertical speed, and stride is the
    /// leg-swing phase.
    /// </summary>
    float yaw, pitch = 16f, vertical, stride;
    bool firstPerson;
    Vector3 spawn;
    Renderer[] bodyRenderers;
    BlockvilleHandGrab hands;

    public float ViewYaw => yaw; public float ViewPitch => pitch;
    bool captured;
    public bool InputCaptured => captured;
    void Awake()
    {
        motor = GetComponent<CharacterController>();
        spawn = transform.position;
        bodyRenderers = characterVisual.GetComponentsInChildren<Renderer>();
        hands = GetComponent<BlockvilleHandGrab>();
    }
    void Start()
    {
        CaptureMouse(true);
    }
    public void CaptureMouse(bool value)
    {
        captured = value;
        Cursor.lockState = value ? CursorLockMode.Locked : CursorLockMode.None;
        Cursor.visible = !value;
        // Freeing the cursor drops anything the hands hold, so nothing stays grabbed while input
        // is away.
        if (!value && hands != null) hands.ReleaseAll();
    }
    void OnDisable() { CaptureMouse(false); }
    void OnApplicationFocus(bool focus) { if (!focus) CaptureMouse(false); }
    void Update()
    {
        Keyboard keys = Keyboard.current; Mouse mouse = Mouse.current;
        // With no keyboard or mouse, nothing runs at all, not even the camera update.
        if (keys == null || mouse == null) return;
        if (keys.escapeKey.wasPressedThisFrame) { CaptureMouse(false); return; }
        if (!captured)
        {
            // The click that recaptures the cursor ends this frame, so that click cannot also grab
            // something.
            if (mouse.leftButton.wasPressedThisFrame) CaptureMouse(true);
            return;
        }
        if (keys.vKey.wasPressedThisFrame) firstPerson = !firstPerson;
        if (keys.rKey.wasPressedThisFrame)
        {
            if (hands != null) hands.ReleaseAll();
            // The CharacterController is disabled while teleporting, because an enabled controller
            // can overwrite a direct position change.
            motor.enabled = false; transform.position = spawn; motor.enabled = true; vertical = 0f;
        }

        Vector2 look = mouse.delta.ReadValue();
        // 0.14 degrees per pixel of mouse motion, with pitch kept between 55° up and 70° down.
        yaw += look.x * .14f; pitch = Mathf.Clamp(pitch - look.y * .14f, -55f, 70f);

        Vector2 raw = Vector2.zero;
        if (keys.wKey.isPressed || keys.upArrowKey.isPressed) raw.y++;
        if (keys.sKey.isPressed || keys.downArrowKey.isPressed) raw.y--;
        if (keys.dKey.isPressed || keys.rightArrowKey.isPressed) raw.x++;
        if (keys.aKey.isPressed || keys.leftArrowKey.isPressed) raw.x--;
        // Keeps diagonal input at length 1: (1,1) becomes about (0.71,0.71), so moving diagonally
        // is not faster.
        raw = Vector2.ClampMagnitude(raw, 1f);
        Vector3 move = Quaternion.Euler(0, yaw, 0) * new Vector3(raw.x, 0, raw.y);
        bool moving = move.sqrMagnitude > .01f;
        if (moving || mouse.leftButton.isPressed || mouse.rightButton.isPressed || firstPerson)
            characterVisual.rotation = Quaternion.Slerp(characterVisual.rotation, Quaternion.Euler(0, yaw, 0), Time.deltaTime * 12f);
        // While grounded, a small downward speed keeps the controller pressed to the floor, so
        // isGrounded stays true.
        if (motor.isGrounded && vertical < 0) vertical = -2f;
        // Jump speed 5 against gravity 15 gives a peak of about 0.83 m after 1/3 s.
        if (motor.isGrounded && keys.spaceKey.wasPressedThisFrame) vertical = 5f;
        vertical -= 15f * Time.deltaTime;
        // Holding Shift runs at 1.6× speed: 4.2 becomes 6.72 units/s.
        motor.Move((move * speed * (keys.leftShiftKey.isPressed ? 1.6f : 1f) + Vector3.up * vertical) * Time.deltaTime);
        if (transform.position.y < -10f) { motor.enabled = false; transform.position = spawn; motor.enabled = true; }

        // The phase advances 10 rad/s only while moving, giving a ±25° leg swing every 0.63 s;
        // standing still zeroes the swing.
        stride += Time.deltaTime * (moving ? 10 : 0);
        float swing = moving ? Mathf.Sin(stride) * 25f : 0f;
        if (leftLeg) leftLeg.localRotation = Quaternion.Euler(-swing, 0, 0);
        if (rightLeg) rightLeg.localRotation = Quaternion.Euler(swing, 0, 0);
        UpdateCamera();
        if (hands != null) hands.SetButtons(mouse.leftButton.isPressed, mouse.rightButton.isPressed);
        AnimateArm(leftArm, hands != null && hands.LeftReaching, hands != null ? hands.LeftPoint : Vector3.zero, swing);
        // The right arm uses the negated swing so the arms alternate.
        AnimateArm(rightArm, hands != null && hands.RightReaching, hands != null ? hands.RightPoint : Vector3.zero, -swing);
    }

    void AnimateArm(Transform arm, bool reaching, Vector3 target, float swing)
    {
        if (arm == null) return;
        if (!reaching) { arm.localRotation = Quaternion.Euler(swing, 0, 0); arm.localScale = Vector3.one; return; }
        // Point the arm at the grab point and stretch it to reach.
        Vector3 delta = target - arm.position;
        // Aims the arm's local down axis along the line to the grab point.
        arm.rotation = Quaternion.FromToRotation(Vector3.down, delta.normalized);
        // Stretches the arm's length to the distance over 0.5 m, within 0.9–2.2: a point 0.83 m
        // away gives 1.66.
        arm.localScale = new Vector3(1f, Mathf.Clamp(delta.magnitude / .5f, .9f, 2.2f), 1f);
    }
    void UpdateCamera()
    {
        Vector3 focus = transform.position + Vector3.up * 1.48f;
        Quaternion look = Quaternion.Euler(pitch, yaw, 0);
        // Third-person camera sits 4 m behind and 0.35 m above the head focus, rotated with the
        // view.
        Vector3 desired = firstPerson ? focus : focus + look * new Vector3(0, .35f, -4f);
        // Third-person camera is kept outside walls and furniture. SphereCast uses
        // the building's real static collision geometry rather than an ad-hoc line.
        if (!firstPerson)
        {
            Vector3 toCamera = desired - focus;
            // Ignores layer 2 (Ignore Raycast), which holds the hand anchors. On a hit, the camera
            // moves in to 0.12 m short of the obstacle, but never closer than 0.2 m.
            if (Physics.SphereCast(focus, .16f, toCamera.normalized, out RaycastHit hit, toCamera.magnitude, ~(1 << 2), QueryTriggerInteraction.Ignore))
                desired = focus + toCamera.normalized * Mathf.Max(.2f, hit.distance - .12f);
        }
        viewCamera.transform.position = desired; viewCamera.transform.rotation = look;
        // The body is hidden in first person or when the camera is pulled within 1 m; an arm that
        // is reaching stays visible.
        bool visible = !firstPerson && Vector3.Distance(desired, focus) > 1f;
        foreach (Renderer r in bodyRenderers)
            r.enabled = visible || (hands != null && ((r.transform == leftArm && hands.LeftReaching) || (r.transform == rightArm && hands.RightReaching)));
    }
    void OnGUI()
    {
        Matrix4x4 previous = GUI.matrix;
        // Lays the HUD out on a virtual 1000-unit-wide screen, so it scales with the window width.
        float scale = Screen.width / 1000f;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
        GUIStyle style = new GUIStyle(GUI.skin.box) { fontSize = 15, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 6, 6) };
        string status = hands == null ? "" : "Left hand: " + hands.Status(true) + "     Right hand: " + hands.Status(false);
        GUI.Box(new Rect(12, 12, 950, 76), "BLOCKVILLE  |  48 different, empty homes\nMouse: look   Hold LMB / RMB: grab with left / right hand   WASD: walk   V: view   Esc: cursor\n" + (captured ? status : "Click the game to look around and grab."), style);
        // Dividing by scale turns screen height into virtual units, so the crosshair sits at the
        // vertical centre.
        if (captured) GUI.Label(new Rect(490, Screen.height / scale / 2f - 12f, 20, 24), "+", new GUIStyle(GUI.skin.label) { fontSize = 22, alignment = TextAnchor.MiddleCenter });
        GUI.matrix = previous;
    }
}
