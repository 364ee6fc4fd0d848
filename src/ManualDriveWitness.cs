/*
 * Watches a car and a breakable prop each frame and logs once when the prop first breaks, with the
 * car's current speed, and once when it is first rebuilt after that break.
 */
using UnityEngine;

/// <summary>
/// Lightweight debug probe for the authored car/WhiteSnowman manual-play scenario.
/// Production DriveableCar and snowman scripts are unaffected.
/// </summary>
public sealed class ManualDriveWitness : MonoBehaviour
{
    public DriveableCar car;
    public BreakableStreetProp snowman;
    /// <summary>
    /// Latches that keep each message to a single log for the component's lifetime.
    /// </summary>
    private bool reportedBreak;
    private bool reportedRebuild;

    private void Update()
    {
        if (car == null || snowman == null) return;
        Rigidbody body = car.GetComponent<Rigidbody>();

        if (!reportedBreak && snowman.BreakCount > 0)
        {
            reportedBreak = true;
            Debug.Log("MANUAL_DRIVE_SNOWMAN_BROKEN speed=" +
                (body != null ? body.linearVelocity.magnitude.ToString("F2") : "unknown"));
        }

        if (reportedBreak && !reportedRebuild && snowman.RebuildCount > 0)
        {
            reportedRebuild = true;
            Debug.Log("MANUAL_DRIVE_SNOWMAN_REBUILT breakCount=" + snowman.BreakCount +
                " rebuildCount=" + snowman.RebuildCount);
        }
    }
}
