/*
 * Keeps one active instance reachable through static queries that walkers use to scale speed,
 * gravity and fall speed. A point is submerged when its height lies strictly between bottomY and
 * surfaceY and its x and z lie inside the trigger box; the box's own height is ignored. Every 0.1
 * s, Update times how long each WorldFallRespawn outside this object's hierarchy has stayed
 * submerged, and starts BreakAndRespawn once survivalSeconds pass. The enteredAt timers and the
 * expiring set are shared with that coroutine so a target has only one respawn pending.
 * FixedUpdate separately damps submerged, non-kinematic rigidbodies on every physics step.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Applies slow, heavy water dynamics to everything that falls into the ocean
/// volume between its surface and bottom. Submerged characters and bodies are
/// slowed and sink gently; anything that stays under water for the survival
/// time is broken apart and respawned through its WorldFallRespawn.
/// Driveable boats are exempt.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
public sealed class OceanWaterPhysics : MonoBehaviour
{
    /// <summary>
    /// The most recently enabled instance wins; OnDisable clears it only while it still points at
    /// this one.
    /// </summary>
    private static OceanWaterPhysics active;

    public float surfaceY = -5.5f;
    public float bottomY = -30f;
    public float survivalSeconds = 5f;
    public float movementMultiplier = 0.38f;
    public float gravityMultiplier = 0.18f;
    public float maximumFallSpeed = 2.8f;

    private BoxCollider volume;
    private readonly Dictionary<WorldFallRespawn, float> enteredAt =
        new Dictionary<WorldFallRespawn, float>();
    private readonly HashSet<WorldFallRespawn> expiring =
        new HashSet<WorldFallRespawn>();
    private float nextScan;

    public int ExpiredCount { get; private set; }

    private void Awake()
    {
        volume = GetComponent<BoxCollider>();
        // A trigger does not block anything; its bounds serve only the x/z test.
        volume.isTrigger = true;
        active = this;
    }

    private void OnEnable() { active = this; }
    private void OnDisable()
    {
        if (active == this)
            active = null;
    }

    public static bool IsSubmerged(Vector3 position)
    {
        if (active == null || active.volume == null)
            return false;
        // Both limits are exclusive: with the defaults, y -10 is submerged but y -5.5 and y -30
        // are not.
        if (position.y >= active.surfaceY || position.y <= active.bottomY)
            return false;
        Bounds bounds = active.volume.bounds;
        return position.x >= bounds.min.x && position.x <= bounds.max.x &&
            position.z >= bounds.min.z && position.z <= bounds.max.z;
    }

    public static float MovementScaleAt(Vector3 position)
    {
        // Example: a walker at 2.4 m/s moves at 0.912 m/s with the default multiplier.
        return IsSubmerged(position) ? active.movementMultiplier : 1f;
    }

    public static float GravityScaleAt(Vector3 position)
    {
        return IsSubmerged(position) ? active.gravityMultiplier : 1f;
    }

    public static float ClampFallSpeed(Vector3 position, float verticalSpeed)
    {
        if (!IsSubmerged(position))
            return verticalSpeed;
        // Falling speeds are negative, so Max caps them: -4 becomes -2.8, while -1 is unchanged.
        return Mathf.Max(verticalSpeed, -active.maximumFallSpeed);
    }

    public static bool IsProtectedWatercraft(WorldFallRespawn target)
    {
        return target != null && target.GetComponent<DriveableBoat>() != null;
    }

    private void Update()
    {
        // Throttled to ten scans a second, so a target breaks between about 5 and 5.1 s after it
        // is first seen submerged.
        if (Time.time < nextScan)
            return;
        nextScan = Time.time + 0.1f;

        WorldFallRespawn[] targets = FindObjectsByType<WorldFallRespawn>(
            FindObjectsSortMode.None);
        HashSet<WorldFallRespawn> present = new HashSet<WorldFallRespawn>();
        foreach (WorldFallRespawn target in targets)
        {
            // Anything sharing this object's root is ignored.
            if (target == null || target.transform.IsChildOf(transform.root))
                continue;
            if (IsProtectedWatercraft(target))
            {
                // Boats lose any running timer so they never expire.
                enteredAt.Remove(target);
                expiring.Remove(target);
                continue;
            }
            present.Add(target);
            if (!IsSubmerged(target.transform.position))
            {
                enteredAt.Remove(target);
                continue;
            }

            // The first submerged scan only records the time; a break can start on a later scan.
            if (!enteredAt.TryGetValue(target, out float entered))
            {
                enteredAt[target] = Time.time;
            }
            else if (!expiring.Contains(target) &&
                Time.time - entered >= survivalSeconds)
            {
                // Targets already in expiring are skipped, so a pending break cannot start a
                // second coroutine.
                StartCoroutine(BreakAndRespawn(target));
            }
        }

        // Forget timers for anything that was broken or respawned outside the
        // water rather than letting submerged-time accumulate indefinitely.
        List<WorldFallRespawn> missing = new List<WorldFallRespawn>();
        // Stale keys are collected first because a dictionary cannot be changed while its keys are
        // being enumerated.
        foreach (WorldFallRespawn known in enteredAt.Keys)
        {
            if (known == null || !present.Contains(known))
                missing.Add(known);
        }
        foreach (WorldFallRespawn known in missing)
            enteredAt.Remove(known);
    }

    private void FixedUpdate()
    {
        WorldFallRespawn[] targets = FindObjectsByType<WorldFallRespawn>(
            FindObjectsSortMode.None);
        foreach (WorldFallRespawn target in targets)
        {
            if (target == null || !IsSubmerged(target.transform.position) ||
                IsProtectedWatercraft(target))
                continue;
            Rigidbody body = target.GetComponent<Rigidbody>();
            if (body == null || body.isKinematic)
                continue;

            Vector3 velocity = body.linearVelocity;
            // With a 0.02 s step, damping is about 0.953 per step, so horizontal speed halves in
            // about 0.29 s. Angular speed below halves in about 0.39 s. The gravity counter-force
            // leaves 18 percent of gravity, about 1.77 m/s² under Unity's default gravity.
            float damping = Mathf.Exp(-2.4f * Time.fixedDeltaTime);
            velocity.x *= damping;
            velocity.z *= damping;
            // A fast sink moves 65 percent of the way to the cap each step: -10 becomes about
            // -5.32 with a 2.8 cap.
            if (velocity.y < -maximumFallSpeed)
                velocity.y = Mathf.Lerp(velocity.y, -maximumFallSpeed, 0.65f);
            body.linearVelocity = velocity;
            body.angularVelocity *= Mathf.Exp(-1.8f * Time.fixedDeltaTime);

            // Cancel most of gravity so submerged bodies sink slowly.
            if (body.useGravity)
                body.AddForce(-Physics.gravity * (1f - gravityMultiplier),
                    ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Marks the target as expiring, clears its timer and counts it. It then breaks the first
    /// matching component that is not already broken; with none, it pushes a plain non-kinematic
    /// rigidbody. After 0.7 s it calls RespawnNow.
    /// </summary>
    private IEnumerator BreakAndRespawn(WorldFallRespawn respawn)
    {
        expiring.Add(respawn);
        enteredAt.Remove(respawn);
        ++ExpiredCount;

        GameObject target = respawn.gameObject;
        Vector3 burst = Vector3.up * 4f + Vector3.right * 1.5f;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        NPCWalker npc = target.GetComponent<NPCWalker>();
        ChaosChicken chicken = target.GetComponent<ChaosChicken>();
        YetiHunter yeti = target.GetComponent<YetiHunter>();
        BreakableStreetProp prop =
            target.GetComponent<BreakableStreetProp>();
        // A component that is already broken is passed over, so the checks fall through to the
        // next type and finally to the rigidbody push.
        if (player != null && !player.IsBroken)
            player.BreakApart(burst);
        else if (npc != null && !npc.IsBroken)
            npc.BreakApart(burst);
        else if (chicken != null && !chicken.IsBroken)
            chicken.BreakApart(burst);
        else if (yeti != null && !yeti.IsBroken)
            yeti.BreakApart(burst);
        else if (prop != null && !prop.IsBroken)
            prop.BreakApart(burst);
        else
        {
            Rigidbody body = target.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                body.linearVelocity = burst;
                body.angularVelocity = new Vector3(5f, 8f, 4f);
            }
        }

        yield return new WaitForSeconds(0.7f);
        // The null checks cover a target destroyed during the wait; removing it from expiring
        // afterwards lets it expire again later.
        if (respawn != null)
            respawn.RespawnNow();
        if (respawn != null)
            expiring.Remove(respawn);
    }
}
