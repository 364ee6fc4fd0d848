/*
 * Runs a buried worm that hunts and lunges. Awake caches the body segments and sinks the visual,
 * OnEnable starts the Hunt loop, and Update wiggles the segments every frame. Hunt waits, picks
 * the nearest player, walker or chicken near surface height, and turns the root toward it. It then
 * runs BreachAndDive, which arcs the visual out of the sand, strikes anything near the head
 * mid-arc, moves the root forward and sinks again. The attacking flag set by Hunt makes the wiggle
 * faster and deeper, and surfaceY, captured once, is the height reference for targeting and
 * strikes.
 */
using System.Collections;
using UnityEngine;

/// <summary>Desert predator that travels buried and breaches to strike characters near the surface.</summary>
public sealed class SandWorm : MonoBehaviour
{
    public Transform visual;
    public float detectionRange = 55f;
    public float strikeRadius = 2f;
    public float undergroundDepth = 4.5f;
    public float hopDistance = 3f;
    public float hopDuration = 3.2f;
    /// <summary>
    /// Filled in Awake from children named "Seg 1" to "Seg 8"; a missing one stays null and Update
    /// skips it.
    /// </summary>
    readonly Transform[] segments = new Transform[8];
    /// <summary>
    /// The wiggle is layered onto these authored rotations each frame, so bends never build up.
    /// </summary>
    readonly Quaternion[] segmentRestRotations = new Quaternion[8];
    Transform headJoint;
    float animationClock;
    bool attacking;
    /// <summary>
    /// Root height at Awake; each hop ends with the root snapped back to it, and candidates more
    /// than 4 units above or below it are ignored.
    /// </summary>
    float surfaceY;

    void Awake()
    {
        // Without a visual nothing is set up, and OnEnable then starts no hunt either.
        if (visual == null) return;
        surfaceY = transform.position.y;
        headJoint = FindDescendant(visual, "Head Joint");
        for (int i = 0; i < segments.Length; i++)
        {
            segments[i] = visual.Find("Seg " + (i + 1));
            if (segments[i] != null) segmentRestRotations[i] = segments[i].localRotation;
        }
        visual.localPosition = Vector3.down * undergroundDepth;
    }

    void OnEnable()
    {
        if (visual != null) StartCoroutine(Hunt());
    }

    void Update()
    {
        if (visual == null) return;
        // The clock advances 9 per second while attacking and 4 otherwise.
        animationClock += Time.deltaTime * (attacking ? 9f : 4f);
        for (int i = 0; i < segments.Length; i++)
        {
            if (segments[i] == null) continue;
            // Each segment lags the one before by 0.65 radians, so a wave runs along the body; the
            // bend peaks at 4 degrees when attacking or 2 when idle, with a roll of 35 percent of
            // that.
            float bend = Mathf.Sin(animationClock - i * 0.65f) * (attacking ? 4f : 2f);
            segments[i].localRotation = segmentRestRotations[i] * Quaternion.Euler(bend, 0f, bend * 0.35f);
        }
    }

    IEnumerator Hunt()
    {
        while (true)
        {
            attacking = false;
            visual.localPosition = Vector3.down * undergroundDepth;
            visual.localRotation = Quaternion.identity;
            // Random pause of 0.65 to 1.05 seconds; with no target the loop resets the visual and
            // waits again.
            yield return new WaitForSeconds(Random.Range(0.65f, 1.05f));
            Transform target = FindNearestTarget();
            if (target == null) continue;
            // Flattened so the lunge stays horizontal; a target almost straight above or below
            // gives a near-zero vector, and world forward replaces it.
            Vector3 direction = Vector3.ProjectOnPlane(target.position - transform.position, Vector3.up);
            if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
            // Read before normalising. The hop is capped at hopDistance, so a target 10 units away
            // with the default of 3 is closed 3 units per hop.
            float distance = direction.magnitude;
            direction.Normalize();
            // The root faces away from the target, so the visual's local negative z, used by
            // BreachAndDive, points toward it.
            transform.rotation = Quaternion.LookRotation(-direction);
            attacking = true;
            yield return BreachAndDive(direction, Mathf.Min(hopDistance, distance));
        }
    }

    IEnumerator BreachAndDive(Vector3 direction, float distance)
    {
        for (float elapsed = 0f; elapsed < hopDuration; elapsed += Time.deltaTime)
        {
            float progress = Mathf.Clamp01(elapsed / hopDuration);
            // Emergence is a parabola that is 0 at both ends and 1 at the midpoint. Depth is -4.5
            // at progress 0, 0 + 2.4 = 2.4 above the root at 0.5, and about 0.57 at 0.25.
            float emergence = 4f * progress * (1f - progress);
            float depth = -undergroundDepth * (1f - emergence) + 2.4f * Mathf.Sin(Mathf.PI * progress);
            visual.localPosition = new Vector3(0f, depth, -distance * progress);
            // Pitch goes from 28 degrees at the start through 0 at the top to -28 at the end.
            visual.localRotation = Quaternion.Euler(Mathf.Cos(Mathf.PI * progress) * 28f, 0f, 0f);
            // Strikes are checked on every frame with progress between 0.25 and 0.9, not once per
            // hop.
            if (progress > 0.25f && progress < 0.9f) StrikeReachableCharacters();
            yield return null;
        }
        // The root moves the hop distance along the flat direction at surface height, so the next
        // lunge starts from there underground.
        transform.position = new Vector3(transform.position.x, surfaceY, transform.position.z) + direction * distance;
        visual.localPosition = Vector3.down * undergroundDepth;
        visual.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Depth-first search that returns the first match in child order, or null.
    /// </summary>
    static Transform FindDescendant(Transform root, string childName)
    {
        foreach (Transform child in root)
        {
            if (child.name == childName) return child;
            Transform match = FindDescendant(child, childName);
            if (match != null) return match;
        }
        return null;
    }

    Transform FindNearestTarget()
    {
        Transform nearest = null;
        // Starting at the squared range admits only candidates strictly inside detectionRange. The
        // shrinking bound is shared by all three loops, so the result is the nearest of every
        // kind.
        float nearestSqr = detectionRange * detectionRange;
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (!player.isActiveAndEnabled) continue;
            CharacterController body = player.GetComponent<CharacterController>();
            if (body == null || !body.enabled) continue;
            if (Mathf.Abs(player.transform.position.y - surfaceY) > 4f) continue;
            float distanceSqr = (player.transform.position - transform.position).sqrMagnitude;
            if (distanceSqr >= nearestSqr) continue;
            nearest = player.transform;
            nearestSqr = distanceSqr;
        }
        foreach (NPCWalker walker in FindObjectsByType<NPCWalker>(FindObjectsSortMode.None))
        {
            if (!walker.isActiveAndEnabled) continue;
            CharacterController body = walker.GetComponent<CharacterController>();
            if (body == null || !body.enabled || !IsAtSurface(walker.transform.position)) continue;
            float distanceSqr = (walker.transform.position - transform.position).sqrMagnitude;
            if (distanceSqr >= nearestSqr) continue;
            nearest = walker.transform;
            nearestSqr = distanceSqr;
        }
        foreach (ChaosChicken chicken in FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None))
        {
            if (!chicken.isActiveAndEnabled) continue;
            CapsuleCollider body = chicken.GetComponent<CapsuleCollider>();
            if (body == null || !body.enabled || !IsAtSurface(chicken.transform.position)) continue;
            float distanceSqr = (chicken.transform.position - transform.position).sqrMagnitude;
            if (distanceSqr >= nearestSqr) continue;
            nearest = chicken.transform;
            nearestSqr = distanceSqr;
        }
        return nearest;
    }

    void StrikeReachableCharacters()
    {
        if (headJoint == null) return;
        // The mouth is 5 units along the head joint's local negative z, in its scaled space.
        Vector3 mouth = headJoint.TransformPoint(new Vector3(0f, 0f, -5f));
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (!player.isActiveAndEnabled) continue;
            CharacterController body = player.GetComponent<CharacterController>();
            if (body == null || !body.enabled) continue;
            if (Mathf.Abs(player.transform.position.y - surfaceY) > 4f) continue;
            Vector3 delta = player.transform.position - mouth;
            // Cylinder test: horizontal distance within strikeRadius (2 by default) and vertical
            // distance within 4.
            if (new Vector2(delta.x, delta.z).sqrMagnitude > strikeRadius * strikeRadius ||
                Mathf.Abs(delta.y) > 4f) continue;
            Vector3 impact = delta.normalized * 5f + Vector3.up * 5f;
            player.BreakApart(impact);
        }
        foreach (NPCWalker walker in FindObjectsByType<NPCWalker>(FindObjectsSortMode.None))
        {
            if (!walker.isActiveAndEnabled) continue;
            CharacterController body = walker.GetComponent<CharacterController>();
            if (body == null || !body.enabled || !WithinStrike(mouth, walker.transform.position)) continue;
            walker.BreakApart(StrikeImpact(mouth, walker.transform.position));
        }
        foreach (ChaosChicken chicken in FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None))
        {
            if (!chicken.isActiveAndEnabled) continue;
            CapsuleCollider body = chicken.GetComponent<CapsuleCollider>();
            if (body == null || !body.enabled || !WithinStrike(mouth, chicken.transform.position)) continue;
            chicken.BreakApart(StrikeImpact(mouth, chicken.transform.position));
        }
    }

    bool IsAtSurface(Vector3 position) =>
        Mathf.Abs(position.y - surfaceY) <= 4f;

    bool WithinStrike(Vector3 mouth, Vector3 position)
    {
        Vector3 delta = position - mouth;
        return new Vector2(delta.x, delta.z).sqrMagnitude <= strikeRadius * strikeRadius &&
               Mathf.Abs(delta.y) <= 4f;
    }

    static Vector3 StrikeImpact(Vector3 mouth, Vector3 position)
    {
        Vector3 delta = position - mouth;
        // A target exactly at the mouth would normalise to zero, so forward is used instead.
        if (delta.sqrMagnitude < 0.001f) delta = Vector3.forward;
        return delta.normalized * 5f + Vector3.up * 5f;
    }
}
