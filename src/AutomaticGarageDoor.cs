/*
 * Slides this object up by openingHeight while any DriveableCar is near it and back down
 * otherwise. Each door re-checks the cars at most every 0.1 s. The list of cars is a static cache
 * that all doors share, refreshed by whichever door first finds its 0.1 s timer expired. Every
 * frame, the door moves toward the chosen end position at movementSpeed.
 */
using UnityEngine;

public sealed class AutomaticGarageDoor : MonoBehaviour
{
    public float detectionRadius = 5.75f;
    public float openingHeight = 2.55f;
    public float movementSpeed = 3.8f;

    private Vector3 closedLocalPosition;
    private Vector3 openLocalPosition;
    private float nextScan;
    private bool shouldOpen;
    /// <summary>
    /// Static, so one FindObjectsByType call per 0.1 s serves every door in the scene rather than
    /// one call per door.
    /// </summary>
    private static float nextGlobalCarScan;
    private static DriveableCar[] cachedCars = System.Array.Empty<DriveableCar>();

    private void Awake()
    {
        closedLocalPosition = transform.localPosition;
        // Both end positions are fixed here in local space, so changing openingHeight after Awake
        // has no effect.
        openLocalPosition = closedLocalPosition + Vector3.up * openingHeight;
    }

    private void Update()
    {
        if (Time.time >= nextScan)
        {
            nextScan = Time.time + 0.1f;
            shouldOpen = false;
            if (Time.time >= nextGlobalCarScan)
            {
                nextGlobalCarScan = Time.time + 0.1f;
                cachedCars = FindObjectsByType<DriveableCar>(FindObjectsSortMode.None);
            }
            foreach (DriveableCar car in cachedCars)
            {
                Vector3 delta = car.transform.position - transform.position;
                // Vertical distance counts for only 0.35 of its size, which flattens the detection
                // sphere: with radius 5.75, a car directly above at 10 m counts as 3.5 m away and
                // opens the door.
                delta.y *= 0.35f;
                if (delta.sqrMagnitude <= detectionRadius * detectionRadius)
                {
                    shouldOpen = true;
                    // One car in range is enough, so the rest are not checked.
                    break;
                }
            }
        }

        Vector3 target = shouldOpen ? openLocalPosition : closedLocalPosition;
        // MoveTowards never overshoots the target; at 3.8 units/s a 2.55 opening takes about 0.67
        // s.
        transform.localPosition = Vector3.MoveTowards(
            transform.localPosition,
            target,
            movementSpeed * Time.deltaTime);
    }
}
