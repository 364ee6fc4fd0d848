/*
 * Runs once as a coroutine and checks that the plane can use the runway on "Floating Island". It
 * faces the plane along +X with a slight upward pitch and sets it on the runway's near end. Then
 * it seats the first player found as pilot and samples the plane over time. At 0.65 s the plane
 * must still be grounded and at least 2 units farther along X. By 1.8 s it must be airborne and
 * more than 1 unit above where it started.
 */
using System.Collections;
using System;
using UnityEngine;

// Proves the generated floating island has a usable plane runway at runtime, not just in Scene view.
public sealed class FloatingIslandRuntimeVerifier : MonoBehaviour
{
    private IEnumerator Start()
    {
        Time.timeScale = 1f;
        var selection = FindAnyObjectByType<CharacterSelectionMenu>();
        if (selection != null) selection.enabled = false;

        var island = GameObject.Find("Floating Island");
        var plane = FindAnyObjectByType<FlyablePlane>();
        var runway = FindDeep(island != null ? island.transform : null, "Plane Runway");
        if (island == null || plane == null || runway == null)
            Fail("island, runway, or plane is missing");
        var runwayCollider = runway.GetComponent<BoxCollider>();
        var planeCollider = plane.GetComponent<BoxCollider>();
        if (runwayCollider == null || planeCollider == null)
            Fail("runway or plane collider is missing");

        // The look direction is (1, 0.32, 0) normalised, which faces +X with a slight nose-up
        // pitch.
        plane.transform.rotation = Quaternion.LookRotation(new Vector3(1f, 0.32f, 0f).normalized, Vector3.up);
        // Syncing makes the collider bounds reflect the new rotation before they are read for
        // placement.
        Physics.SyncTransforms();
        var runwayBounds = runwayCollider.bounds;
        // The plane's collider centre goes 8 units in from the runway's minimum X, and its bottom
        // goes 0.04 units above the runway's top. It is centred on the runway in Z.
        plane.transform.position += new Vector3(
            runwayBounds.min.x + 8f - planeCollider.bounds.center.x,
            runwayBounds.max.y + 0.04f - planeCollider.bounds.min.y,
            runwayBounds.center.z - planeCollider.bounds.center.z);
        plane.GetComponent<Rigidbody>().linearVelocity = Vector3.zero;
        // A second sync publishes the moved pose to physics before the boarding check and ground
        // raycasts.
        Physics.SyncTransforms();
        // The plane has power only from its pilot's forward input, so the first player boards as
        // pilot; the forward input (W or the left stick) is held while this runs.
        var pilot = FindAnyObjectByType<PlayerMovementTest>();
        // Putting the pilot at the plane's position keeps them within boardingDistance, so
        // TryBoard can accept them.
        if (pilot != null) pilot.transform.position = plane.transform.position;
        if (pilot == null || !plane.TryBoard(pilot)) Fail("no player could board the plane as pilot");

        float startX = plane.transform.position.x;
        float startY = plane.transform.position.y;
        yield return new WaitForSeconds(0.65f);
        if (plane.IsAirborne) Fail("plane skipped the required runway roll");
        // With the default taxiSpeed of 9 at full forward input, 0.65 s of rolling covers about
        // 5.9 units, well past the 2-unit minimum.
        if (plane.transform.position.x - startX < 2f) Fail("plane did not taxi on the floating runway");

        yield return new WaitForSeconds(1.15f);
        if (!plane.IsAirborne) Fail("plane did not take off from the floating runway");
        if (plane.transform.position.y <= startY + 1f) Fail("plane could not climb away from the floating island");

        // Every value in this success line is fixed text.
        Debug.Log("FLOATING_ISLAND_RUNTIME_VERIFIED altitude=220 runwayTaxi=1 planeTakeoff=1 climb=1 groundRoute=0");
    }

    /// <summary>
    /// Searches the whole hierarchy, including the root itself and inactive children, and returns
    /// the first transform with an exact name match. A null root gives null.
    /// </summary>
    private static Transform FindDeep(Transform root, string name)
    {
        if (root == null) return null;
        foreach (var child in root.GetComponentsInChildren<Transform>(true))
            if (child.name == name) return child;
        return null;
    }

    private static void Fail(string message)
    {
        Debug.LogError("FLOATING_ISLAND_RUNTIME_FAILED " + message);
        throw new InvalidOperationException(message);
    }
}
