/*
 * Flies a jelly freely without physics. Each frame it heads for the nearest enabled player inside
 * awarenessRadius, or else a random patrol point around its start. It bobs on a sine and breaks
 * apart a player it reaches, then waits 4.5 seconds before it can strike again. Start records
 * home, finds the island below and collects tentacle joints by name, and AnimateTentacles layers a
 * travelling wave on each joint's bind rotation. In network-animation-only mode only the tentacles
 * move.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Floating jelly that patrols around its island and attacks nearby players.</summary>
public sealed class VoidJellyNPC : MonoBehaviour
{
    public Transform visual;
    public float awarenessRadius = 13f;
    public float attackDistance = 1.8f;
    public float patrolSpeed = 2.1f;
    public float attackSpeed = 5.4f;
    Transform homeIsland;
    Vector3 homeCenter;
    Vector3 patrolTarget;
    float nextAttackTime;
    float phase;
    JointState[] tentacleJoints;
    bool networkAnimationOnly;
    public bool IsAttacking { get; private set; }
    public Transform CurrentTarget { get; private set; }
    public int AnimatedTentacleJointCount => tentacleJoints == null ? 0 : tentacleJoints.Length;

    void Start()
    {
        homeCenter = transform.position;
        // A random phase of 0 to 20 radians puts the bob and tentacle waves of different jellies
        // out of step.
        phase = Random.Range(0f, 20f);
        if (homeIsland == null) homeIsland = FindIslandBelow(transform.position);
        PickPatrolTarget();
        if (visual != null)
        {
            List<JointState> joints = new List<JointState>();
            foreach (Transform child in visual.GetComponentsInChildren<Transform>(true))
            {
                // The tentacle index is the two characters right after the prefix and the segment
                // is the number after the last space. For example, "Joint__T03 5" gives tentacle
                // 3, segment 5, and any part that fails to parse stays 0.
                if (!child.name.StartsWith("Joint__T") || child.name.Length < 12) continue;
                int tentacle = 0; int segment = 0;
                int.TryParse(child.name.Substring(8, 2), out tentacle);
                int separator = child.name.LastIndexOf(' ');
                if (separator >= 0) int.TryParse(child.name.Substring(separator + 1), out segment);
                joints.Add(new JointState { transform = child, bindRotation = child.localRotation,
                    tentacle = tentacle, segment = segment });
            }
            tentacleJoints = joints.ToArray();
        }
    }

    public void SetHomeIsland(Transform island)
    {
        homeIsland = island;
        homeCenter = transform.position;
        PickPatrolTarget();
    }

    public void SetNetworkAnimationOnly(bool value) { networkAnimationOnly = value; }

    void Update()
    {
        if (networkAnimationOnly) { AnimateTentacles(); return; }
        CurrentTarget = FindNearestPlayer();
        IsAttacking = CurrentTarget != null;
        Vector3 goal = IsAttacking ? CurrentTarget.position + Vector3.up * 1.1f : patrolTarget;
        if (!IsAttacking && Vector3.Distance(transform.position, patrolTarget) < 1.2f) PickPatrolTarget();
        Vector3 offset = goal - transform.position;
        float speed = IsAttacking ? attackSpeed : patrolSpeed;
        if (offset.sqrMagnitude > 0.1f)
        {
            // Each step covers at most speed times frame time and never passes the goal; only the
            // yaw turns toward it.
            transform.position += offset.normalized * Mathf.Min(speed * Time.deltaTime, offset.magnitude);
            Vector3 facing = Vector3.ProjectOnPlane(offset, Vector3.up);
            if (facing.sqrMagnitude > 0.01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(facing), 4f * Time.deltaTime);
        }
        // Adds a vertical velocity of up to 0.35 per second, which integrates to a drift of about
        // 0.16 units either way.
        transform.position += Vector3.up * (Mathf.Sin(Time.time * 2.2f + phase) * 0.35f * Time.deltaTime);
        // Reach is measured to one unit above the target's origin, close to the 1.1 goal offset,
        // against an attackDistance of 1.8 by default.
        if (IsAttacking && Vector3.Distance(transform.position, CurrentTarget.position + Vector3.up) <= attackDistance && Time.time >= nextAttackTime)
        {
            PlayerMovementTest target = CurrentTarget.GetComponent<PlayerMovementTest>();
            if (target != null)
                target.BreakApart((CurrentTarget.position - transform.position).normalized * 8f + Vector3.up * 4f);
            // The cooldown starts after every strike attempt.
            nextAttackTime = Time.time + 4.5f;
        }
        AnimateTentacles();
    }

    void AnimateTentacles()
    {
        if (tentacleJoints != null)
            for (int index = 0; index < tentacleJoints.Length; index++)
            {
                JointState joint = tentacleJoints[index];
                // Each tentacle is offset 0.83 radians and each segment lags 0.52, so waves travel
                // down the tentacles; pitch sways 6.5 degrees either way and roll 4.25.
                float sway = Mathf.Sin(Time.time * 2.35f + phase + joint.tentacle * 0.83f - joint.segment * 0.52f) * 6.5f;
                float rotationalWave = Mathf.Cos(Time.time * 1.85f + phase * 0.7f +
                    joint.tentacle * 0.83f - joint.segment * 0.52f) * 4.25f;
                // While attacking, pitch gains 1.1 degrees per segment up to 6, so segment 3 gets
                // 3.3 and segment 6 or beyond gets 6.
                float reachingBonus = IsAttacking ? Mathf.Min(joint.segment * 1.1f, 6f) : 0f;
                // Rebuilt from the bind rotation each frame, so nothing accumulates.
                joint.transform.localRotation = joint.bindRotation *
                    Quaternion.Euler(sway + reachingBonus, 0f, rotationalWave);
            }
    }

    Transform FindNearestPlayer()
    {
        Transform nearest = null;
        float nearestSqr = awarenessRadius * awarenessRadius;
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            if (!player.isActiveAndEnabled) continue;
            float sqr = (player.transform.position - transform.position).sqrMagnitude;
            if (sqr >= nearestSqr) continue;
            nearestSqr = sqr;
            nearest = player.transform;
        }
        return nearest;
    }

    void PickPatrolTarget()
    {
        // Patrol points lie within 18 units of home horizontally and from 2.5 below to 3.5 above
        // it.
        Vector2 random = Random.insideUnitCircle * 18f;
        patrolTarget = homeCenter + new Vector3(random.x, Random.Range(-2.5f, 3.5f), random.y);
    }

    static Transform FindIslandBelow(Vector3 point)
    {
        // The ray covers 85 units below the jelly, skips character controllers and rigidbody
        // colliders, and returns the root of the nearest remaining hit.
        RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 5f, Vector3.down, 80f,
                                               ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider is CharacterController || hit.collider.attachedRigidbody != null) continue;
            return hit.collider.transform.root;
        }
        return null;
    }

    /// <summary>One tentacle joint and its authored local rotation.</summary>
    sealed class JointState
    {
        public Transform transform;
        public Quaternion bindRotation;
        public int tentacle;
        public int segment;
    }
}
