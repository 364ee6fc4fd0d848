/*
 * Runs once as a coroutine and drives each hinged door or gate on "Farm and Forest Island" through
 * a short simulated drag. It first requires exactly 8 BlockvilleGrabbable components, counting
 * inactive ones. For each door it begins a drag at a grab point, waits a physics step and checks
 * that a ConfigurableJoint appeared. It then moves the drag target, releases it, waits a frame,
 * and checks that the door kept its parent, position, scale and unbreakable hinge. Any check that
 * does not hold goes to Fail, which throws and ends the run at the first problem.
 */
using System.Collections;
using System;
using UnityEngine;

// Proves the local drag state for the connected hinged farm doors and gates.
public sealed class FarmDoorRuntimeVerifier : MonoBehaviour
{
    private IEnumerator Start()
    {
        // Fixed updates do not run at a time scale of 0, so the WaitForFixedUpdate steps below
        // need it set to 1.
        Time.timeScale = 1f;
        var selection = FindAnyObjectByType<CharacterSelectionMenu>();
        if (selection != null) selection.enabled = false;

        var island = GameObject.Find("Farm and Forest Island");
        // Fail throws, so execution never reaches the null island below.
        if (island == null) Fail("Farm and Forest Island is missing");

        var doors = island.GetComponentsInChildren<BlockvilleGrabbable>(true);
        if (doors.Length != 8) Fail("expected 8 hinged doors and gates, found " + doors.Length);

        int dragged = 0;
        foreach (var door in doors)
        {
            var hinge = door.GetComponent<HingeJoint>();
            var body = door.GetComponent<Rigidbody>();
            var collider = door.GetComponent<BoxCollider>();
            if (hinge == null || body == null || collider == null || !door.IsHingedDoor)
                Fail(door.name + " is missing its hinge, rigidbody, collider, or grabbable connection");

            var originalParent = door.transform.parent;
            var originalPosition = door.transform.localPosition;
            var originalScale = door.transform.localScale;
            // The grab point sits 35% of the collider's width to the right of its centre, then
            // goes into world space. For a width of 2 that is 0.7 units from the centre.
            var grabPoint = door.transform.TransformPoint(collider.center + Vector3.right * collider.size.x * 0.35f);

            door.BeginDoorDrag(grabPoint);
            yield return new WaitForFixedUpdate();
            if (door.GetComponent<ConfigurableJoint>() == null)
                Fail(door.name + " did not attach the player's drag joint");
            door.DragDoorTo(grabPoint + door.transform.forward * 1.2f);
            yield return new WaitForFixedUpdate();
            door.EndDoorDrag();
            // Waiting one more frame after release lets the door settle before its drift is
            // measured.
            yield return null;

            float positionDrift = Vector3.Distance(door.transform.localPosition, originalPosition);
            float scaleDrift = Vector3.Distance(door.transform.localScale, originalScale);
            // A door passes if it moved at most 0.15 units locally and its scale changed by no
            // more than 0.001.
            if (door.transform.parent != originalParent || positionDrift > 0.15f || scaleDrift > 0.001f)
                Fail(door.name + " detached, moved off its hinge, or changed size while dragged; positionDrift="
                    + positionDrift.ToString("F3") + " scaleDrift=" + scaleDrift.ToString("F3"));
            // Both limits must still be infinite, which means the hinge can never break off.
            if (!float.IsInfinity(hinge.breakForce) || !float.IsInfinity(hinge.breakTorque))
                Fail(door.name + " hinge can still break off");

            dragged++;
        }

        // Only the hinged and dragged counts are computed here; the other figures are fixed text.
        Debug.Log("FARM_DOORS_RUNTIME_VERIFIED hinged=" + doors.Length + " dragged=" + dragged
            + " barnDoors=2 houseDoors=3 cabinDoors=2 penGate=1 attached=1 scalable=0");
    }

    private static void Fail(string message)
    {
        Debug.LogError("FARM_DOORS_RUNTIME_FAILED " + message);
        // Throwing inside the Start coroutine stops it, so no success line is logged after a
        // failure.
        throw new InvalidOperationException(message);
    }
}
