/*
 * FindNearest, IsZombie, IsValid and BreakTarget give attackers one shared way to choose and break
 * victims among players, NPC walkers and chickens. FindNearest filters each kind for self, broken
 * and inactive objects, then applies zombie and position filters and keeps the closest within
 * range. BreakTarget repeats the validity check before knocking the victim apart. The verifier
 * waits a frame, resolves the test characters by scene name, throws if any is missing, and
 * disables three NPC walkers.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Shared target acquisition and melee breakage for reanimated Blockville
/// victims. Keeping this separate from individual characters lets a player,
/// NPC or Chaos Chicken become an attacker without duplicating combat rules.
/// </summary>
public static class ZombieCombat
{
    public const float AttackDistance = 1.35f;
    /// <summary>
    /// FindNearest starts with a best distance of 35² = 1225, so only candidates strictly closer
    /// than 35 units can win.
    /// </summary>
    public const float TargetRange = 35f;

    /// <summary>
    /// Players are scanned first, then NPCs, then chickens. Because only strictly nearer candidates
    /// replace the best, a tie keeps the earlier kind. Returns null if nothing qualifies.
    /// </summary>
    public static Transform FindNearest(
        Vector3 origin,
        Component attacker,
        Func<Vector3, bool> positionAllowed = null,
        bool excludeZombies = false)
    {
        Transform best = null;
        float bestSquared = TargetRange * TargetRange;

        var players = UnityEngine.Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None);
        for (int i = 0; i < players.Length; i++)
        {
            PlayerMovementTest candidate = players[i];
            // Skips the attacker itself (compared as a component), broken characters and inactive
            // objects.
            if (candidate == null || candidate == attacker || candidate.IsBroken ||
                !candidate.gameObject.activeInHierarchy) continue;
            Consider(candidate.transform, origin, positionAllowed, excludeZombies, ref best, ref bestSquared);
        }

        var npcs = UnityEngine.Object.FindObjectsByType<NPCWalker>(FindObjectsSortMode.None);
        for (int i = 0; i < npcs.Length; i++)
        {
            NPCWalker candidate = npcs[i];
            if (candidate == null || candidate == attacker || candidate.IsBroken ||
                !candidate.gameObject.activeInHierarchy) continue;
            Consider(candidate.transform, origin, positionAllowed, excludeZombies, ref best, ref bestSquared);
        }

        var chickens = UnityEngine.Object.FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None);
        for (int i = 0; i < chickens.Length; i++)
        {
            ChaosChicken candidate = chickens[i];
            if (candidate == null || candidate == attacker || candidate.IsBroken ||
                !candidate.gameObject.activeInHierarchy) continue;
            Consider(candidate.transform, origin, positionAllowed, excludeZombies, ref best, ref bestSquared);
        }

        return best;
    }

    static void Consider(
        Transform candidate,
        Vector3 origin,
        Func<Vector3, bool> allowed,
        bool excludeZombies,
        ref Transform best,
        ref float bestSquared)
    {
        // The optional predicate receives the candidate's world position, so callers can limit
        // targets to an area.
        if (excludeZombies && IsZombie(candidate)) return;
        if (allowed != null && !allowed(candidate.position)) return;
        float squared = (candidate.position - origin).sqrMagnitude;
        if (squared >= bestSquared) return;
        bestSquared = squared;
        best = candidate;
    }

    /// <summary>
    /// A player component decides on its own, even if an NPC component is also present. Chickens
    /// are never zombies.
    /// </summary>
    public static bool IsZombie(Transform target)
    {
        if (target == null) return false;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        if (player != null) return player.PlayableZombieEnabled;
        NPCWalker npc = target.GetComponent<NPCWalker>();
        return npc != null && npc.ZombieNPCEnabled;
    }

    /// <summary>
    /// The first component found, checked as player, then NPC, then chicken, decides validity; an
    /// object with none of them is invalid.
    /// </summary>
    public static bool IsValid(Transform target)
    {
        if (target == null || !target.gameObject.activeInHierarchy) return false;
        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        if (player != null) return !player.IsBroken;
        NPCWalker npc = target.GetComponent<NPCWalker>();
        if (npc != null) return !npc.IsBroken;
        ChaosChicken chicken = target.GetComponent<ChaosChicken>();
        return chicken != null && !chicken.IsBroken;
    }

    public static bool BreakTarget(
        Transform target,
        Vector3 attackerPosition,
        bool attackerIsZombie = false)
    {
        // A zombie attacker never breaks another zombie.
        if (attackerIsZombie && IsZombie(target)) return false;
        if (!IsValid(target)) return false;
        Vector3 direction = Vector3.ProjectOnPlane(target.position - attackerPosition, Vector3.up).normalized;
        // Normalizing a zero vector gives zero, so when attacker and target overlap horizontally
        // the push falls back to world forward.
        if (direction.sqrMagnitude < 0.01f) direction = Vector3.forward;
        // Every victim gets 4.5 units/s away from the attacker plus 3.2 units/s upward.
        Vector3 impactVelocity = direction * 4.5f + Vector3.up * 3.2f;

        PlayerMovementTest player = target.GetComponent<PlayerMovementTest>();
        if (player != null) { player.BreakApart(impactVelocity); return true; }
        NPCWalker npc = target.GetComponent<NPCWalker>();
        if (npc != null) { npc.BreakApart(impactVelocity); return true; }
        ChaosChicken chicken = target.GetComponent<ChaosChicken>();
        if (chicken != null) { chicken.BreakApart(impactVelocity); return true; }
        return false;
    }
}

/// <summary>
/// Scene setup hook for the zombie combat test scene: finds the test
/// characters and stops the NPCs from moving on their own.
/// </summary>
public sealed class ZombieCombatRuntimeVerifier : MonoBehaviour
{
    public PlayerMovementTest zombiePlayer;
    public NPCWalker targetNpc;
    public NPCWalker zombieNpc;
    public NPCWalker otherZombieNpc;
    public ChaosChicken targetChicken;

    /// <summary>
    /// Waits one frame so scene objects can finish starting before lookup. The (object) casts test
    /// only for a truly unassigned reference; one that points to a destroyed object isn't replaced,
    /// fails the Unity null check below, and throws.
    /// </summary>
    IEnumerator Start()
    {
        yield return null;
        if ((object)zombiePlayer == null)
            zombiePlayer = GameObject.Find("Playable Zombie")?.GetComponent<PlayerMovementTest>();
        if ((object)targetNpc == null)
            targetNpc = GameObject.Find("Ordinary NPC")?.GetComponent<NPCWalker>();
        if ((object)zombieNpc == null)
            zombieNpc = GameObject.Find("Zombie NPC")?.GetComponent<NPCWalker>();
        if ((object)otherZombieNpc == null)
            otherZombieNpc = GameObject.Find("Other Zombie NPC")?.GetComponent<NPCWalker>();
        if ((object)targetChicken == null)
            targetChicken = GameObject.Find("Zombie Test Chicken")?.GetComponent<ChaosChicken>();
        // Throws when any test character can't be found.
        if (zombiePlayer == null || targetNpc == null || zombieNpc == null ||
            otherZombieNpc == null || targetChicken == null)
            throw new Exception("The Zombie combat test scene did not survive play-mode reload.");

        // Keep the test NPCs from moving and attacking one another on their own.
        targetNpc.enabled = false;
        zombieNpc.enabled = false;
        otherZombieNpc.enabled = false;
    }
}
