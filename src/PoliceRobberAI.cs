/*
 * Finds and classifies robber and police actors among both player-controlled and NPC characters.
 * Each search scans every PlayerMovementTest and then every NPCWalker in the scene. It skips the
 * seeker itself and any broken or role-disabled actor, and passes the rest to Consider, which
 * keeps the closest one inside a fixed range and can also apply a caller-supplied position test.
 * IsRobber and IsPolice apply the same role checks to a single transform, so a caller can re-check
 * a target it found earlier.
 */
using UnityEngine;

public static class PoliceRobberAI
{
    /// <summary>
    /// Both ranges are in world units and are compared squared, so a range of 45 becomes a starting
    /// cutoff of 2025.
    /// </summary>
    public const float PoliceChaseRange = 45f;
    public const float RobberFleeRange = 24f;

    public static Transform FindNearestRobber(Vector3 origin, Component seeker, System.Func<Vector3, bool> positionAllowed = null)
    {
        // Starting bestSquared at the range squared means Consider rejects anything at or beyond
        // the range. When nothing qualifies, the method returns null.
        Transform best = null; float bestSquared = PoliceChaseRange * PoliceChaseRange;
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            if (player != null && player != seeker && !player.IsBroken && player.PlayableRobberEnabled) Consider(player.transform, origin, positionAllowed, ref best, ref bestSquared);
        foreach (NPCWalker npc in Object.FindObjectsByType<NPCWalker>(FindObjectsSortMode.None))
            if (npc != null && npc != seeker && !npc.IsBroken && npc.RobberNPCEnabled) Consider(npc.transform, origin, positionAllowed, ref best, ref bestSquared);
        return best;
    }

    public static Transform FindNearestPolice(Vector3 origin, Component seeker, System.Func<Vector3, bool> positionAllowed = null)
    {
        // Same search as FindNearestRobber, but it uses the shorter flee range and the police role
        // flags.
        Transform best = null; float bestSquared = RobberFleeRange * RobberFleeRange;
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            if (player != null && player != seeker && !player.IsBroken && player.PlayablePoliceEnabled) Consider(player.transform, origin, positionAllowed, ref best, ref bestSquared);
        foreach (NPCWalker npc in Object.FindObjectsByType<NPCWalker>(FindObjectsSortMode.None))
            if (npc != null && npc != seeker && !npc.IsBroken && npc.PoliceNPCEnabled) Consider(npc.transform, origin, positionAllowed, ref best, ref bestSquared);
        return best;
    }

    /// <summary>
    /// A candidate is taken only when it passes the optional filter and is strictly closer than the
    /// current best. Because ties are rejected, the first one found wins, and players are scanned
    /// before NPCs.
    /// </summary>
    private static void Consider(Transform candidate, Vector3 origin, System.Func<Vector3, bool> allowed, ref Transform best, ref float bestSquared)
    {
        if (allowed != null && !allowed(candidate.position)) return;
        float squared = (candidate.position - origin).sqrMagnitude;
        if (squared >= bestSquared) return;
        bestSquared = squared; best = candidate;
    }

    public static bool IsRobber(Transform target)
    {
        if (target == null || !target.gameObject.activeInHierarchy) return false;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        // A transform that carries a PlayerMovementTest is judged by that component alone. The
        // NPCWalker check is reached only when no player component is present.
        if (player != null) return !player.IsBroken && player.PlayableRobberEnabled;
        NPCWalker npc = target.GetComponent<NPCWalker>();
        return npc != null && !npc.IsBroken && npc.RobberNPCEnabled;
    }

    public static bool IsPolice(Transform target)
    {
        if (target == null || !target.gameObject.activeInHierarchy) return false;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        if (player != null) return !player.IsBroken && player.PlayablePoliceEnabled;
        NPCWalker npc = target.GetComponent<NPCWalker>();
        return npc != null && !npc.IsBroken && npc.PoliceNPCEnabled;
    }
}
