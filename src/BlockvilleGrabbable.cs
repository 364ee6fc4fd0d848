/*
 * Turns a hinged prop into a spring-driven door and leaves objects without a HingeJoint unchanged
 * after Awake. Awake derives the closed and opened spring angles from the hinge limits. A drag
 * works in three calls: BeginDoorDrag adds a ConfigurableJoint that pulls the grab point toward a
 * world anchor, DragDoorTo moves that anchor, and EndDoorDrag removes the joint and springs the
 * door to whichever target is nearer. LateUpdate puts a reparented or kinematic door back in its
 * authored pose. While automaticHingedDoor is set, it also opens the door when any
 * PlayerMovementTest is within openDistance, using a player list cached statically across all
 * instances.
 */
using UnityEngine;

// Added to any light prefab. Keeps the authored imported asset intact while
// giving that physical object its own rigidbody and room-safe collider.
[RequireComponent(typeof(Rigidbody))]
public class BlockvilleGrabbable : MonoBehaviour
{
    public string displayName = "Object";
    public float openDistance = 2.35f;
    /// <summary>
    /// Cleared for good by BeginDoorDrag, after which only drags choose the door's target.
    /// </summary>
    public bool automaticHingedDoor;
    [Tooltip("Use explicit hinge targets for imported doors whose authored pose is already open.")]
    public bool useCustomDoorAngles;
    public float customClosedAngle;
    public float customOpenedAngle;
    private Rigidbody body;
    private HingeJoint hinge;
    private Transform authoredParent;
    private Vector3 authoredLocalPosition;
    private Quaternion authoredLocalRotation;
    private Vector3 authoredLocalScale;
    private float closedTarget;
    private float openedTarget;
    private float nextPlayerScan;
    private static float nextGlobalPlayerScan;
    private static PlayerMovementTest[] cachedPlayers = System.Array.Empty<PlayerMovementTest>();
    private ConfigurableJoint dragJoint;

    public bool IsHingedDoor => hinge != null;
    public bool IsBeingDragged => dragJoint != null;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        hinge = GetComponent<HingeJoint>();
        authoredParent = transform.parent;
        authoredLocalPosition = transform.localPosition;
        authoredLocalRotation = transform.localRotation;
        authoredLocalScale = transform.localScale;
        if (hinge == null)
        {
            return;
        }
        // Every pivot is a world-space joint. If an authored hinge was
        // accidentally left without its connected frame, preserve the mechanism
        // by anchoring it to its current world position.
        if (hinge.connectedBody == null)
        {
            // With connectedBody null, connectedAnchor is a world-space point, so the hinge pivots
            // about its current world position.
            hinge.autoConfigureConnectedAnchor = false;
            hinge.connectedAnchor = transform.TransformPoint(hinge.anchor);
        }
        // Infinite limits mean the hinge never breaks, however hard a drag or collision pulls on
        // it.
        hinge.breakForce = float.PositiveInfinity;
        hinge.breakTorque = float.PositiveInfinity;
        JointLimits limits = hinge.limits;
        if (useCustomDoorAngles)
        {
            // Clamping keeps both targets inside the hinge limits, which SetDoorTarget switches
            // on.
            closedTarget = Mathf.Clamp(customClosedAngle, limits.min, limits.max);
            openedTarget = Mathf.Clamp(customOpenedAngle, limits.min, limits.max);
        }
        else
        {
            closedTarget = Mathf.Clamp(0f, limits.min, limits.max);
            // Opens toward the wider side of the limits, to 86% of it: with limits -10..100 the
            // targets are 0 and 86, and with -90..20 they are 0 and -77.4. With limits 10..90,
            // closed clamps to 10.
            openedTarget = Mathf.Abs(limits.max) >= Mathf.Abs(limits.min)
                ? limits.max * 0.86f
                : limits.min * 0.86f;
        }
        SetDoorTarget(closedTarget);
    }

    public void BeginDoorDrag(Vector3 worldGrabPoint)
    {
        if (hinge == null || dragJoint != null)
        {
            return;
        }
        // Manual interaction overrides the simple approach heuristic. A closed or
        // open clean door no longer fights the joint the player is pulling.
        automaticHingedDoor = false;
        // With the spring off, only the drag joint and the hinge limits act while the player
        // pulls.
        hinge.useSpring = false;
        dragJoint = gameObject.AddComponent<ConfigurableJoint>();
        dragJoint.connectedBody = null;
        dragJoint.autoConfigureConnectedAnchor = false;
        dragJoint.anchor = transform.InverseTransformPoint(worldGrabPoint);
        // connectedBody is null, so this anchor is in world space; the drives pull the local grab
        // point toward it.
        dragJoint.connectedAnchor = worldGrabPoint;
        dragJoint.xMotion = ConfigurableJointMotion.Free;
        dragJoint.yMotion = ConfigurableJointMotion.Free;
        dragJoint.zMotion = ConfigurableJointMotion.Free;
        dragJoint.angularXMotion = ConfigurableJointMotion.Free;
        dragJoint.angularYMotion = ConfigurableJointMotion.Free;
        dragJoint.angularZMotion = ConfigurableJointMotion.Free;
        // Drives the grab point toward the anchor with spring 950 and damper 65, capped at 700
        // force, so a door blocked by something cannot be forced hard.
        JointDrive drive = new JointDrive
        {
            positionSpring = 950f,
            positionDamper = 65f,
            maximumForce = 700f
        };
        dragJoint.xDrive = drive;
        dragJoint.yDrive = drive;
        dragJoint.zDrive = drive;
        dragJoint.enableCollision = false;
        // Wakes the body so a door at rest reacts to the new joint at once.
        body.WakeUp();
    }

    public void DragDoorTo(Vector3 worldPoint)
    {
        if (dragJoint != null)
        {
            dragJoint.connectedAnchor = worldPoint;
        }
    }

    public void EndDoorDrag()
    {
        if (dragJoint == null)
        {
            return;
        }
        Destroy(dragJoint);
        // Destroy takes effect later; clearing the field makes IsBeingDragged false right away.
        dragJoint = null;
        // Picks the nearer target, and ties go to closed: with targets 0 and 86, a release at 50
        // opens (36 < 50), while one at 43 closes.
        float target = Mathf.Abs(hinge.angle - openedTarget) < Mathf.Abs(hinge.angle - closedTarget)
            ? openedTarget
            : closedTarget;
        SetDoorTarget(target);
    }

    private void LateUpdate()
    {
        if (hinge == null)
        {
            return;
        }
        // Some imported open-door props contain nested pivot objects and scale
        // metadata. If the prop was reparented or made kinematic, restore its
        // transform to the scene-authored pose without changing its hinge limits.
        if (transform.parent != authoredParent || body.isKinematic)
        {
            transform.SetParent(authoredParent, false);
            transform.localPosition = authoredLocalPosition;
            transform.localRotation = authoredLocalRotation;
            transform.localScale = authoredLocalScale;
            body.isKinematic = false;
            body.linearVelocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
        }
        if (!automaticHingedDoor || Time.time < nextPlayerScan)
        {
            return;
        }
        // Per-instance throttle: each door re-evaluates at most every 0.15 s.
        nextPlayerScan = Time.time + 0.15f;
        if (Time.time >= nextGlobalPlayerScan)
        {
            nextGlobalPlayerScan = Time.time + 0.15f;
            cachedPlayers = FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None);
        }
        bool approached = false;
        foreach (PlayerMovementTest player in cachedPlayers)
        {
            // Uses the full 3D distance, unlike the flattened check the garage door uses.
            if ((player.transform.position - transform.position).sqrMagnitude <= openDistance * openDistance)
            {
                approached = true;
                break;
            }
        }
        // Reapplied on every scan, even when the target is unchanged.
        SetDoorTarget(approached ? openedTarget : closedTarget);
    }

    private void SetDoorTarget(float target)
    {
        // JointSpring is a struct, so the copy has to be assigned back to hinge.spring to take
        // effect.
        JointSpring spring = hinge.spring;
        // Fixed stiffness 34 and damping 7 replace any values set on the hinge in the scene.
        spring.spring = 34f;
        spring.damper = 7f;
        spring.targetPosition = target;
        hinge.spring = spring;
        hinge.useSpring = true;
        hinge.useLimits = true;
    }

    private void OnDisable()
    {
        // Ends a drag in progress without choosing a new spring target, unlike EndDoorDrag.
        if (dragJoint != null)
        {
            Destroy(dragJoint);
        }
        dragJoint = null;
    }
}
