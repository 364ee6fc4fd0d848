using System;
using System.Collections;
using UnityEngine;

// Runs when enabled on start, or deliberately requested with -blockvilleBoatVerify.
public sealed class BoatRuntimeVerifier : MonoBehaviour
{
    public bool runOnStart;

    IEnumerator Start()
    {
        bool fromSession = false;
        bool fromCommand = Array.IndexOf(Environment.GetCommandLineArgs(),
            "-blockvilleBoatVerify") >= 0;
        if (!runOnStart && !fromSession && !fromCommand) yield break;
        // Forces normal time so the check runs even if the game was left paused or slowed.
        Time.timeScale = 1f;
        Debug.Log("BOAT_RUNTIME_STARTED source=" +
            (fromCommand ? "command" : fromSession ? "session" : "scene"));
        DriveableBoat boat = GetComponent<DriveableBoat>();
        OceanWaterPhysics ocean = FindAnyObjectByType<OceanWaterPhysics>();
        if (boat == null || ocean == null)
        {
            Debug.LogError("BOAT_RUNTIME_FAILED missing boat or ocean water physics");
            Finish(false);
            yield break;
        }
        // Both the start position and the boat's own water level are saved, and the level is put
        // back before any result is logged, including on failure.
        Vector3 startPosition = transform.position;
        float normalWaterSurface = boat.waterSurfaceY;
        // Sink the hull hard enough to exercise the real collider slots.
        // These values are temporary and restored below.
        boat.waterSurfaceY = ocean.surfaceY - 1.25f;
        // Travel and the propeller come only from a driver's throttle, so nothing is read until a
        // driver has boarded and driven for two seconds.
        while (!boat.HasDriver) yield return null;
        yield return new WaitForSeconds(2f);
        // Y is zeroed so only horizontal travel counts and bobbing up and down cannot pass the
        // check.
        float moved = Vector3.Distance(new Vector3(startPosition.x, 0f, startPosition.z),
            new Vector3(transform.position.x, 0f, transform.position.z));
        bool submerged = OceanWaterPhysics.IsSubmerged(transform.position);
        bool survived = OceanWaterPhysics.IsProtectedWatercraft(GetComponent<WorldFallRespawn>());
        // Passing needs more than 4 units of travel and more than half a propeller turn.
        bool propellerTurned = moved > 4f && boat.PropellerDegreesRotated > 180f;
        boat.waterSurfaceY = normalWaterSurface;
        bool success = submerged && survived && propellerTurned;
        if (success) Debug.Log("BOAT_RUNTIME_VERIFIED moved=" + moved.ToString("F1") +
            " submerged=1 waterImmune=1 propeller=1");
        else Debug.LogError("BOAT_RUNTIME_FAILED moved=" + moved.ToString("F1") +
            " submerged=" + submerged + " survived=" + survived +
            " propellerDegrees=" + boat.PropellerDegreesRotated.ToString("F0"));
        Finish(success);
    }

    private static void Finish(bool success)
    {
    }

}
