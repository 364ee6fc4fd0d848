/*
 * Each physics step, once the car moves at least minimumImpactSpeed, breaks whatever it touches.
 * It grows the collider's bounds to cover the path since the last step and hands them to every
 * active street prop. It then breaks colliders found by an overlap box and by a box cast along
 * that path. Players, NPCs, chickens and hunters are also tested by distance to the collider, and
 * remote players by distance to the swept bounds, with a one-second cooldown. Collision callbacks
 * route through the same BreakContact checks.
 */
using System.Collections.Generic;
using UnityEngine;

// Gives Kart Gang cars Minecraft-style structural force.  A deliberately
// forgiving swept test is used because vehicles are constantly driven by
// animation, which avoids relying on one precise PhysX contact point.
[RequireComponent(typeof(Rigidbody))]
public sealed class CarImpactBreaker : MonoBehaviour
{
    public float minimumImpactSpeed = 1.5f;
    public int ScanCount { get; private set; }
    public int PropCheckCount { get; private set; }
    public float LastScanSpeed { get; private set; }
    public Bounds LastSweptBounds { get; private set; }
    Rigidbody carBody;
    BoxCollider carCollider;
    /// <summary>
    /// Holds, for each remote player id, the unscaled time before another break request may be
    /// sent.
    /// </summary>
    readonly Dictionary<ulong, float> remotePlayerBreakCooldown =
        new Dictionary<ulong, float>();

    void Awake()
    {
        carBody = GetComponent<Rigidbody>();
        carCollider = GetComponent<BoxCollider>();
        carBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        carBody.interpolation = RigidbodyInterpolation.Interpolate;
    }

    /// <summary>
    /// Call after teleporting the car so the jump is not treated as travel through everything in
    /// between.
    /// </summary>
    public void ResetImpactHistory() { hasPreviousCenter = false; }

    Vector3 previousCenter;
    bool hasPreviousCenter;

    void FixedUpdate()
    {
        if (carCollider == null) return;
        // Using 0.52 of the size makes the box 4% larger than the collider; for example, size
        // 2x1x4 gives half extents 1.04x0.52x2.08. Absolute scale keeps mirrored cars from giving
        // negative extents.
        Vector3 halfExtents = Vector3.Scale(carCollider.size * 0.52f,
            Abs(transform.lossyScale));
        Vector3 center = transform.TransformPoint(carCollider.center);
        Vector3 travel = hasPreviousCenter ? center - previousCenter : Vector3.zero;
        Vector3 start = hasPreviousCenter ? previousCenter : center;
        // The center is stored even when the car is too slow, so the next sweep starts from the
        // latest step, not an old position.
        previousCenter = center; hasPreviousCenter = true;
        LastScanSpeed = carBody.linearVelocity.magnitude;
        if (LastScanSpeed < minimumImpactSpeed) return;

        Vector3 impact = carBody.linearVelocity;
        Bounds sweptBounds = carCollider.bounds;
        // Travel under 1 cm leaves the bounds as they are. Otherwise the same bounds, shifted back
        // by the travel, are merged in to cover both positions.
        if (travel.sqrMagnitude > 0.0001f)
        {
            Bounds previous = carCollider.bounds;
            previous.center -= travel;
            sweptBounds.Encapsulate(previous);
        }
        LastSweptBounds = sweptBounds;
        ScanCount++;
        foreach (BreakableStreetProp prop in BreakableStreetProp.ActiveProps)
        {
            if (prop == null) continue;
            PropCheckCount++;
            prop.CheckCarBounds(sweptBounds, impact);
        }

        int mask = ~0;
        // OverlapBox catches gentle contact; BoxCastAll catches a high-speed
        // pass-through. This uses the real moving collider in FixedUpdate.
        foreach (Collider c in Physics.OverlapBox(center, halfExtents,
                 transform.rotation, mask, QueryTriggerInteraction.Ignore))
            BreakContact(c, impact);
        if (travel.sqrMagnitude > 0.0001f)
        {
            RaycastHit[] swept = Physics.BoxCastAll(start, halfExtents, travel.normalized,
                transform.rotation, travel.magnitude, mask,
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in swept) BreakContact(hit.collider, impact);
        }
        foreach (PlayerMovementTest player in FindObjectsByType<PlayerMovementTest>(
                 FindObjectsSortMode.None))
        {
            // Players parented under the car are skipped.
            if (player.transform.IsChildOf(transform)) continue;
            CharacterController body = player.GetComponent<CharacterController>();
            if (body == null || !body.enabled) continue;
            // The point 1.05 above the feet must lie within 0.55 of the car collider. ClosestPoint
            // returns the point itself when it is inside, giving distance 0.
            Vector3 playerCenter = player.transform.position + Vector3.up * 1.05f;
            Vector3 offset = carCollider.ClosestPoint(playerCenter) - playerCenter;
            if (offset.sqrMagnitude <= 0.55f * 0.55f) player.BreakApart(impact);
        }
        foreach (BlockvilleRemotePlayerProxy remote in FindObjectsByType<
                 BlockvilleRemotePlayerProxy>(FindObjectsSortMode.None))
        {
            if (remote == null || remote.IsSeated || remote.transform.IsChildOf(transform)) continue;
            // Only the other clients react immediately. The remote player's own
            // client remains authoritative for its real respawn and tumble.
            Vector3 preview = remote.transform.position + Vector3.up * 1.05f;
            // The axis-aligned swept bounds and the wider 0.65 reach make the remote test more
            // generous than the local ones.
            float remoteClosestSquared = (sweptBounds.ClosestPoint(preview) - preview).sqrMagnitude;
            if (remoteClosestSquared > 0.65f * 0.65f) continue;
            if (remotePlayerBreakCooldown.TryGetValue(remote.PlayerId, out float cooldown) &&
                Time.unscaledTime < cooldown) continue;
            // The cooldown is set before the request, so at most one request per second is sent
            // for each remote player.
            remotePlayerBreakCooldown[remote.PlayerId] = Time.unscaledTime + 1f;
            BlockvilleLanMultiplayer.RequestRemotePlayerBreak(remote.PlayerId, impact);
        }
        foreach (NPCWalker npc in FindObjectsByType<NPCWalker>(FindObjectsSortMode.None))
        {
            CharacterController body = npc.GetComponent<CharacterController>();
            if (body == null || !body.enabled) continue;
            Vector3 npcCenter = npc.transform.position + Vector3.up * 1.05f;
            Vector3 offset = carCollider.ClosestPoint(npcCenter) - npcCenter;
            if (offset.sqrMagnitude <= 0.55f * 0.55f) npc.BreakApart(impact);
        }
        foreach (ChaosChicken chicken in FindObjectsByType<ChaosChicken>(
                 FindObjectsSortMode.None))
        {
            CapsuleCollider body = chicken.GetComponent<CapsuleCollider>();
            if (body == null || !body.enabled) continue;
            Vector3 chickenCenter = chicken.transform.TransformPoint(body.center);
            Vector3 offset = carCollider.ClosestPoint(chickenCenter) - chickenCenter;
            if (offset.sqrMagnitude <= 0.5f * 0.5f) chicken.BreakApart(impact);
        }
        foreach (YetiHunter hunter in FindObjectsByType<YetiHunter>(
                 FindObjectsSortMode.None))
        {
            CharacterController body = hunter.GetComponent<CharacterController>();
            if (body == null || !body.enabled) continue;
            Vector3 hunterCenter = body.bounds.center;
            // Hunters are tested from their controller center with a reach of at least 0.6, or
            // their radius if that is larger.
            float hunterReach = Mathf.Max(0.6f, body.radius);
            Vector3 offset = carCollider.ClosestPoint(hunterCenter) - hunterCenter;
            if (offset.sqrMagnitude <= hunterReach * hunterReach) hunter.BreakApart(impact);
        }
    }

    void BreakContact(Collider contact, Vector3 impact)
    {
        // The first matching component up the parent chain wins, in the order player, NPC,
        // chicken, hunter, prop. The car's own colliders are ignored.
        if (contact == null || contact.transform.IsChildOf(transform)) return;
        PlayerMovementTest player =
            contact.GetComponentInParent<PlayerMovementTest>();
        if (player != null) { player.BreakApart(impact); return; }
        NPCWalker npc = contact.GetComponentInParent<NPCWalker>();
        if (npc != null) { npc.BreakApart(impact); return; }
        ChaosChicken chicken = contact.GetComponentInParent<ChaosChicken>();
        if (chicken != null) { chicken.BreakApart(impact); return; }
        YetiHunter hunter = contact.GetComponentInParent<YetiHunter>();
        if (hunter != null) { hunter.BreakApart(impact); return; }
        BreakableStreetProp prop =
            contact.GetComponentInParent<BreakableStreetProp>();
        if (prop != null) prop.BreakApart(impact);
    }

    static Vector3 Abs(Vector3 value)
    {
        return new Vector3(Mathf.Abs(value.x), Mathf.Abs(value.y), Mathf.Abs(value.z));
    }

    void OnCollisionEnter(Collision collision) { ApplyImpact(collision); }
    void OnCollisionStay(Collision collision) { ApplyImpact(collision); }

    void ApplyImpact(Collision collision)
    {
        Vector3 impact = carBody.linearVelocity;
        // Returns only when both the car's speed and the contact's relative speed are under the
        // minimum. Below a car speed of 1 (for example, a stopped car struck by another body), the
        // negated relative velocity then becomes the impact.
        if (impact.magnitude < minimumImpactSpeed &&
            collision.relativeVelocity.magnitude < minimumImpactSpeed) return;
        // Ground and solid city props produce the same structural test. The
        // car must still be moving fast enough so normal traffic settling never
        // destroys anything.
        if (impact.sqrMagnitude <= 1f) impact = -collision.relativeVelocity;
        BreakContact(collision.collider, impact);
    }
}
