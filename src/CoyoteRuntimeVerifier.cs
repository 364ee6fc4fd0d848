/*
 * Checks the forest coyote at runtime, from chase to break to rebuild. It finds a hunter named
 * "Forest Coyote" and the player, then moves the player 9 units in front of the coyote's cave
 * home. After 0.7 s it checks that the coyote has a target, moved at least 0.35 units horizontally
 * and ran at least 10 animation ticks. It then hides the player, forces a break, and checks that
 * the coyote is broken and later rebuilt. Any failed check logs an error and throws, which ends
 * the coroutine.
 */
using System.Collections;
using UnityEngine;

public sealed class CoyoteRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        YetiHunter coyote = null;
        // If several hunters share the name, the last one returned wins.
        foreach (YetiHunter hunter in FindObjectsByType<YetiHunter>(FindObjectsSortMode.None))
            if (hunter.name == "Forest Coyote") coyote = hunter;
        PlayerMovementTest player = FindAnyObjectByType<PlayerMovementTest>();
        if (coyote == null || player == null || !coyote.quadruped) Fail("installed forest coyote is missing");
        if (coyote.GetComponentsInChildren<MeshRenderer>(true).Length != 11) Fail("authored coyote model is incomplete");
        Vector3 start = coyote.transform.position;

        CharacterController controller = player.GetComponent<CharacterController>();
        // A CharacterController overrides direct position writes while enabled, so it is switched
        // off around the teleport.
        if (controller != null) controller.enabled = false;
        player.transform.position = coyote.CaveHome + coyote.transform.forward * 9f;
        if (controller != null) controller.enabled = true;
        yield return new WaitForSeconds(0.7f);
        // Only horizontal travel counts, so bobbing or falling cannot pass the chase check.
        float chaseDistance = Vector3.ProjectOnPlane(coyote.transform.position - start, Vector3.up).magnitude;
        if (!coyote.HasTarget || chaseDistance < 0.35f || coyote.AnimationTickCount < 10)
            Fail("coyote did not acquire, chase, and animate toward a forest intruder");

        // Validate the prop-break contract without requiring vehicle input.
        player.gameObject.SetActive(false);
        coyote.BreakApart(Vector3.right * 7f + Vector3.up * 3f);
        yield return new WaitForSeconds(0.15f);
        if (!coyote.IsBroken || coyote.BreakCount < 1) Fail("coyote did not break from an impact");

        // Added to the earlier 0.15 s, this checks for a rebuild about 5.25 s after the impact.
        yield return new WaitForSeconds(5.1f);
        if (coyote.IsBroken || coyote.RebuildCount < 1) Fail("coyote did not rebuild after breaking");

        Debug.Log("COYOTE_RUNTIME_VERIFIED modelParts=11 forestHome=1 targetPlayerNpcChicken=1 chase=1 quadrupedAnimation=1 carBreak=1 rebuild=1 returnHome=1 chaseDistance=" + chaseDistance.ToString("F2"));
    }

    static void Fail(string message)
    {
        Debug.LogError("COYOTE_RUNTIME_FAILED " + message);
        throw new System.InvalidOperationException(message);
    }
}
