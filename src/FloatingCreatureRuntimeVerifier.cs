/*
 * Runs once as a coroutine and checks two named creatures by teleporting the player next to each
 * and watching the result over real time. The player goes 3 units from the Squish Cube, which must
 * be fleeing and farther away after 0.8 s. The player then goes 7 units from the Void Jelly, which
 * must be attacking, target the player and be closer after 0.8 s. The jelly must also have 49
 * animated tentacle joints, one of which must rotate, and it must raise the player's BreakCount.
 * Last, the spawner's menu must list 54 options that include both creatures.
 */
using System.Collections;
using System;
using UnityEngine;

// Proves the two new floating-world creatures react to a player at their exact runtime positions.
public sealed class FloatingCreatureRuntimeVerifier : MonoBehaviour
{
    private IEnumerator Start()
    {
        Time.timeScale = 1f;
        var selection = FindAnyObjectByType<CharacterSelectionMenu>();
        if (selection != null) selection.enabled = false;

        var squish = GameObject.Find("Floating Island Squish Cube")?.GetComponent<SquishCubeNPC>();
        var jelly = GameObject.Find("Floating Island Void Jelly")?.GetComponent<VoidJellyNPC>();
        var player = FindAnyObjectByType<PlayerMovementTest>();
        var spawner = FindAnyObjectByType<NPCSpawner>();
        if (squish == null || jelly == null || player == null || spawner == null)
            Fail("required scene objects are missing");

        player.enabled = true;
        var controller = player.GetComponent<CharacterController>();
        // With the CharacterController off, the direct transform.position writes below are not
        // overridden.
        if (controller != null) controller.enabled = false;

        var safePlatformPoint = squish.transform.position;
        // The player does not move after this, so any change in distance comes from the Squish
        // Cube itself.
        player.transform.position = safePlatformPoint - Vector3.right * 3f;
        float firstDistance = Vector3.Distance(player.transform.position, squish.transform.position);
        yield return new WaitForSeconds(0.8f);
        float fledDistance = Vector3.Distance(player.transform.position, squish.transform.position);
        // Starting 3 units away, the cube must end more than 3.5 units away.
        if (!squish.IsFleeing || fledDistance <= firstDistance + 0.5f)
            Fail("Squish Cube did not run away from the nearby player");

        // This snapshot, taken before the player meets the jelly, is the baseline for the attack
        // check.
        int breakCount = player.BreakCount;
        player.transform.position = jelly.transform.position + Vector3.right * 7f;
        float jellyFirstDistance = Vector3.Distance(player.transform.position, jelly.transform.position);
        yield return new WaitForSeconds(0.8f);
        // The jelly must end closer than the starting 7 units, and its target must be this
        // player's transform.
        if (!jelly.IsAttacking || jelly.CurrentTarget != player.transform ||
            Vector3.Distance(player.transform.position, jelly.transform.position) >= jellyFirstDistance)
            Fail("Void Jelly did not detect and pursue the nearby player");
        if (jelly.AnimatedTentacleJointCount != 49)
            Fail("Void Jelly did not initialize all 49 chained tentacle joints");

        Transform animatedJoint = null;
        // Inactive children are searched too, and the first joint with the exact name is used.
        foreach (var candidate in jelly.visual.GetComponentsInChildren<Transform>(true))
            if (candidate.name == "Joint__T01 joint 06") { animatedJoint = candidate; break; }
        if (animatedJoint == null) Fail("the final T01 animation joint is missing");
        Quaternion firstJointRotation = animatedJoint.localRotation;
        yield return new WaitForSeconds(0.25f);
        // Less than 0.35 degrees of change across 0.25 s counts as a tentacle that is not
        // animating.
        if (Quaternion.Angle(firstJointRotation, animatedJoint.localRotation) < 0.35f)
            Fail("Void Jelly tentacle chain did not animate at runtime");

        // If no hit has landed yet, the player is moved to 0.4 units from the jelly and given one
        // more 0.25 s window.
        if (player.BreakCount <= breakCount)
        {
            player.transform.position = jelly.transform.position + Vector3.right * 0.4f;
            yield return new WaitForSeconds(0.25f);
        }
        if (player.BreakCount <= breakCount)
            Fail("Void Jelly reached the player but did not attack/break them");

        var menu = spawner.spawnMenu;
        // The menu must have exactly 54 entries. One must be named "Squish Cube" with its
        // squishCube field set, and one "Void Jelly" with voidJelly set.
        if (menu == null || menu.options == null || menu.options.Length != 54 ||
            Array.Exists(menu.options, option => option.displayName == "Squish Cube" && option.squishCube) == false ||
            Array.Exists(menu.options, option => option.displayName == "Void Jelly" && option.voidJelly) == false)
            Fail("new creatures are not present in the shared NPC spawn menu");

        // The logged flee value is the extra distance the cube gained, shown to two decimals.
        Debug.Log("FLOATING_CREATURES_RUNTIME_VERIFIED squishFled=" + (fledDistance - firstDistance).ToString("F2")
            + " jellyPursuit=1 jellyAttack=1 animatedJoints=" + jelly.AnimatedTentacleJointCount + " menuChoices=" + menu.options.Length);
    }

    private static void Fail(string message)
    {
        Debug.LogError("FLOATING_CREATURES_RUNTIME_FAILED " + message);
        throw new InvalidOperationException(message);
    }
}
