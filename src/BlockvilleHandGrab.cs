using UnityEngine;

/// <summary>
/// Each hand pins a held body with a joint to a kinematic anchor, and the anchor trails a point in
/// front of that hand's shoulder.
/// </summary>
public class BlockvilleHandGrab : MonoBehaviour
{
    public BlockvilleWalkthrough walker;
    public float reach = 1.25f;
    public float maxMass = 80f;
    readonly Hand left = new Hand { isLeft = true }, right = new Hand();
    Collider playerCollider;
    public Rigidbody LeftBody => left.body;
    public Rigidbody RightBody => right.body;
    public bool LeftReaching => left.pressed;
    public bool RightReaching => right.pressed;
    public Vector3 LeftPoint => GrabPoint(left);
    public Vector3 RightPoint => GrabPoint(right);
    void Awake()
    {
        if (walker == null) walker = GetComponent<BlockvilleWalkthrough>();
        playerCollider = GetComponent<Collider>();
        CreateAnchor(left); CreateAnchor(right);
    }
    void CreateAnchor(Hand hand)
    {
        GameObject anchor = new GameObject(hand.isLeft ? "Left hand physics anchor" : "Right hand physics anchor");
        // Every query in these scripts masks out layer 2, so the anchors never show up in grab,
        // line-of-sight or camera casts.
        anchor.layer = 2; // Ignore Raycast layer
        hand.anchor = anchor.AddComponent<Rigidbody>();
        hand.anchor.isKinematic = true; hand.anchor.useGravity = false;
        hand.anchor.position = DesiredPoint(hand);
    }
    /// <summary>
    /// The shoulder turns with yaw only: 1.2 m up and 0.34 m to the side, whatever the pitch.
    /// </summary>
    public Vector3 Shoulder(bool isLeft) => transform.position + Vector3.up * 1.2f + Quaternion.Euler(0f, walker.ViewYaw, 0f) * new Vector3(isLeft ? -0.34f : 0.34f, 0f, 0f);
    /// <summary>
    /// The hand rests 0.83 m along the camera's forward, which includes pitch.
    /// </summary>
    Vector3 DesiredPoint(Hand hand) => Shoulder(hand.isLeft) + walker.viewCamera.transform.forward * 0.83f;
    Vector3 GrabPoint(Hand hand) => hand.body == null ? DesiredPoint(hand) : hand.body.transform.TransformPoint(hand.localPoint);
    public void SetButtons(bool leftHeld, bool rightHeld) { Set(left, leftHeld); Set(right, rightHeld); }
    void Set(Hand hand, bool held)
    {
        hand.pressed = held;
        if (!held) Release(hand);
        else
        {
            // A held object may have been removed by another object's joint break,
            // the room loader, or a Rigidbody's repeated collision forces. Retire
            // only the missing joint—not the whole mouse gesture—so the button can
            // immediately find a nearby grabbable again.
            if (hand.body != null && hand.joint == null) Release(hand);
            // While the button is held with nothing in the hand, a new search runs at most every
            // 0.07 s.
            if (hand.body == null && Time.time >= hand.nextTry) { hand.nextTry = Time.time + 0.07f; FindTarget(hand); }
        }
    }
    void FindTarget(Hand hand)
    {
        Vector3 shoulder = Shoulder(hand.isLeft), aim = walker.viewCamera.transform.forward;
        // The capsule runs from 0.15 m to reach along the aim, with a 0.3 m radius.
        Collider[] hits = Physics.OverlapCapsule(shoulder + aim * 0.15f, shoulder + aim * reach, 0.3f, ~(1 << 2), QueryTriggerInteraction.Ignore);
        Rigidbody best = null; Vector3 point = default; float bestDistance = float.MaxValue;
        foreach (Collider c in hits)
        {
            Rigidbody body = c.attachedRigidbody;
            // Kinematic bodies, bodies heavier than maxMass and the player's own bodies are
            // skipped.
            if (body == null || body.isKinematic || body.mass > maxMass || body.transform.IsChildOf(transform)) continue;
            Vector3 closest = c.ClosestPoint(shoulder + aim * 0.8f);
            if (Vector3.Distance(shoulder, closest) > reach + 0.1f) continue;
            // Do not grab through a wall or another solid obstacle.
            Vector3 toPoint = closest - shoulder;
            // The first thing hit must be the candidate itself. A ray that hits nothing still
            // allows the grab.
            if (Physics.Raycast(shoulder, toPoint.normalized, out RaycastHit direct, toPoint.magnitude + 0.02f, ~(1 << 2), QueryTriggerInteraction.Ignore) && direct.rigidbody != body) continue;
            // Candidates are ranked by distance to the hand's 0.83 m rest point, not to the
            // shoulder.
            float d = (closest - (shoulder + aim * 0.83f)).sqrMagnitude;
            if (d < bestDistance) { best = body; point = closest; bestDistance = d; }
        }
        if (best != null) Attach(hand, best, point);
    }
    void Attach(Hand hand, Rigidbody body, Vector3 point)
    {
        hand.body = body; hand.localPoint = body.transform.InverseTransformPoint(point);
        // The anchor is placed on the grab point, so the joint starts with no offset and the prop
        // does not jump.
        hand.anchor.position = point; hand.anchor.rotation = Quaternion.identity;
        ConfigurableJoint joint = body.gameObject.AddComponent<ConfigurableJoint>();
        hand.joint = joint;
        joint.connectedBody = hand.anchor; joint.autoConfigureConnectedAnchor = false;
        joint.anchor = hand.localPoint; joint.connectedAnchor = Vector3.zero;
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Free;
        joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Free;
        JointDrive drive = new JointDrive { positionSpring = 1700f, positionDamper = 80f, maximumForce = 650f };
        joint.xDrive = joint.yDrive = joint.zDrive = drive; joint.targetPosition = Vector3.zero;
        // A broken joint is destroyed. Set and Move then see a null joint and release the hand.
        joint.breakForce = 1800f; joint.breakTorque = 1800f;
        // Held props must not eject a player who steps back.
        joint.enableCollision = false;
        foreach (Collider c in body.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(playerCollider, c, true);
        body.WakeUp();
    }
    void FixedUpdate() { Move(left); Move(right); }
    void Move(Hand hand)
    {
        if (hand.anchor == null) return;
        Vector3 desired = DesiredPoint(hand);
        // The anchor moves toward the desired point at no more than 6 m/s.
        hand.anchor.MovePosition(Vector3.MoveTowards(hand.anchor.position, desired, 6f * Time.fixedDeltaTime));
        if (hand.body != null)
        {
            // The joint handles interpolation with the rest of the simulation.
            // Releasing only when an object has truly left the player's reach
            // avoids high-speed geometry contacts knocking it out of the hand.
            if (hand.joint == null || Vector3.Distance(GrabPoint(hand), Shoulder(hand.isLeft)) > 2.2f) Release(hand);
        }
    }
    void Release(Hand hand)
    {
        // On an empty hand this only clears the fields.
        if (hand.joint != null) Destroy(hand.joint);
        Rigidbody body = hand.body;
        hand.joint = null; hand.body = null;
        // Do not turn the other hand's holding collision volumes back on. With
        // simultaneous grabs, the last stale callback could knock the still-held
        // object out of that hand and drop it to the floor.
        Hand other = hand.isLeft ? right : left;
        if (body != null && other.body != body && playerCollider != null)
            foreach (Collider c in body.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(playerCollider, c, false);
    }
    public void ReleaseAll() { left.pressed = right.pressed = false; Release(left); Release(right); }
    public string Status(bool isLeft)
    {
        Hand hand = isLeft ? left : right;
        if (hand.body == null) return hand.pressed ? "reaching" : "released";
        BlockvilleGrabbable grabbable = hand.body.GetComponent<BlockvilleGrabbable>();
        return grabbable == null ? hand.body.name : grabbable.displayName;
    }
    void OnDisable() { ReleaseAll(); }
    /// <summary>
    /// The anchors are separate root objects and would outlive the player unless destroyed here.
    /// </summary>
    void OnDestroy() { if (left.anchor != null) Destroy(left.anchor.gameObject); if (right.anchor != null) Destroy(right.anchor.gameObject); }
    class Hand
    {
        public bool isLeft, pressed;
        public Rigidbody anchor, body;
        public ConfigurableJoint joint;
        public Vector3 localPoint;
        public float nextTry;
    }
}
