/*
 * Runs a self-checking scenario for the yeti guardian as one coroutine. Start finds the yeti,
 * player and spawner, then computes a fixed point outside the cave. It then tests, in order: an
 * outsider is ignored; a car occupant is chased but not broken until they leave the car; an NPC
 * and a chicken are acquired and broken by way of VerifyTarget; and a yeti broken on purpose
 * rebuilds and goes home. Every wait uses real-time deadlines and forces timeScale to 1 each
 * frame. Any failed check logs a tagged error and throws, so the scenario goes no further.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

public sealed class YetiGuardianRuntimeVerifier : MonoBehaviour
{
    private YetiHunter yeti;
    private PlayerMovementTest player;
    private NPCSpawner spawner;
    private Vector3 outside;

    private IEnumerator Start()
    {
        Time.timeScale = 1f;
        yeti = FindFirstObjectByType<YetiHunter>();
        player = FindFirstObjectByType<PlayerMovementTest>();
        spawner = FindFirstObjectByType<NPCSpawner>();
        // Fail throws, so execution never reaches the dereferences below with a missing reference.
        if (yeti == null || player == null || spawner == null)
            Fail("guardian test references are missing");
        // The visual must sit within 0.005 of -0.1: -0.104 passes, -0.11 fails. || short-circuits,
        // so a null visual is never read.
        if (yeti.visual == null || Mathf.Abs(yeti.visual.localPosition.y + 0.1f) > 0.005f)
            Fail("the yeti visual ground offset is not configured");
        Debug.Log("YETI_GUARDIAN_FEET_GROUNDED offset=" + yeti.visual.localPosition.y.ToString("F2"));
        // Example: with home at (0,0,0) and entrance at (0,2,5), outward is (0,0,1) and outside is
        // (0,2,14). If the entrance lies straight above home, outward is zero and outside is the
        // entrance itself.
        var horizontal = Vector3.ProjectOnPlane(yeti.CaveEntrancePosition - yeti.CaveHome, Vector3.up);
        var outward = horizontal.normalized;
        outside = yeti.CaveEntrancePosition + outward * 9f;
        player.SetFlying(true);
        Place(player.transform, outside);
        // Real time is used so the wait lasts 1.25 seconds even if something changes timeScale,
        // and timeScale is reset every frame.
        float outsiderDeadline = Time.realtimeSinceStartup + 1.25f;
        while (Time.realtimeSinceStartup < outsiderDeadline)
        {
            Time.timeScale = 1f;
            yield return null;
        }

        if (yeti.HasTarget)
            Fail("the yeti targeted a player who never entered the cave");
        Debug.Log("YETI_GUARDIAN_OUTSIDER_IGNORED");

        // This is a snapshot, so any break during the car phase shows as a change in the count.
        int protectedPlayerBreaks = player.BreakCount;
        var testSeat = new GameObject("Guardian Car Immunity Seat");
        // The temporary seat sits 8 units along +x from home and is destroyed once the player gets
        // out.
        testSeat.transform.position = yeti.CaveHome + Vector3.right * 8f;
        player.SetDriving(true, testSeat.transform, Vector3.zero);
        yield return Await(() => yeti.CurrentTarget == player.transform, 4f,
            "the yeti did not acquire a car occupant who entered its cave");
        // The chase is proven by the yeti moving more than 2 units from where it acquired the
        // target.
        Vector3 chaseStart = yeti.transform.position;
        Place(player.transform, outside);
        yield return Await(() => Vector3.Distance(yeti.transform.position, chaseStart) > 2f, 6f,
            "the yeti did not chase the occupied car out of the cave");
        // Putting the player 1.2 units in front of the yeti brings it to striking range. The
        // following second checks that it neither breaks the player nor drops the target.
        Place(player.transform, yeti.transform.position + yeti.transform.forward * 1.2f);
        float immunityDeadline = Time.realtimeSinceStartup + 1f;
        while (Time.realtimeSinceStartup < immunityDeadline)
        {
            Time.timeScale = 1f;
            yield return null;
        }

        if (player.BreakCount != protectedPlayerBreaks)
            Fail("the yeti broke a player seated in a car");
        if (yeti.CurrentTarget != player.transform)
            Fail("the yeti stopped chasing when it reached an occupied car");
        player.SetDriving(false, null, player.transform.position);
        Destroy(testSeat);
        yield return Await(() => player.BreakCount > protectedPlayerBreaks, 4f,
            "the yeti did not attack after the chased player exited the car");
        yield return Await(() => !yeti.ReturningHome && yeti.DistanceFromHome < 1.5f, 16f,
            "the yeti did not return home after its chased car occupant exited and was broken");
        Debug.Log("YETI_GUARDIAN_CAR_OCCUPANT_CHASED_NOT_BROKEN");
        Place(player.transform, yeti.CaveHome);

        // The player stands at home while spawning, then is moved 5 units beside the outside point
        // so it is not a cave target during the NPC test.
        spawner.SpawnNPC(player.transform);
        var npc = FindObjectsByType<NPCWalker>(FindObjectsSortMode.None)
            .OrderByDescending(item => item.name).FirstOrDefault();
        Place(player.transform, outside + Vector3.right * 5f);
        if (npc == null)
            Fail("NPC did not spawn");
        yield return null;
        // The NPC is disabled one frame after spawning so its own Update no longer moves it while
        // the test places it.
        npc.enabled = false;
        int npcBreaks = npc.BreakCount;
        yield return VerifyTarget(npc.transform, () => npc.BreakCount > npcBreaks, "NPC");

        Place(npc.transform, outside + Vector3.right * 10f);
        Place(player.transform, yeti.CaveHome);
        // The new chicken is found as the one missing from the pre-spawn list, so a chicken that
        // already existed is never picked.
        var chickensBeforeSpawn = FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None);
        spawner.SpawnChicken(player.transform);
        var chicken = FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None)
            .FirstOrDefault(item => !chickensBeforeSpawn.Contains(item));
        Place(player.transform, outside + Vector3.right * 5f);
        if (chicken == null)
            Fail("chicken did not spawn");

        chicken.gameObject.SetActive(true);
        var chickenBody = chicken.GetComponent<Rigidbody>();
        // With the body kinematic, the chicken stays wherever Place puts it, because Place
        // restores this kinematic flag.
        if (chickenBody != null)
            chickenBody.isKinematic = true;
        int chickenBreaks = chicken.BreakCount;
        yield return VerifyTarget(chicken.transform, () => chicken.BreakCount > chickenBreaks, "CHICKEN");
        // The yeti is broken outside the cave on purpose. It must break within 2 seconds, rebuild
        // into return-home mode within 7, and be back within 1.5 units of home within 16.
        int yetiRebuilds = yeti.RebuildCount;
        Place(yeti.transform, outside);
        yeti.BreakApart(Vector3.up * 4f + Vector3.right * 2f);
        yield return Await(() => yeti.IsBroken, 2f,
            "yeti did not break during return-home verification");
        yield return Await(() => yeti.RebuildCount > yetiRebuilds && yeti.ReturningHome, 7f,
            "yeti did not rebuild into return-home mode");
        yield return Await(() => !yeti.ReturningHome && yeti.DistanceFromHome < 1.5f, 16f,
            "broken yeti did not return to its cave");
        Debug.Log("YETI_GUARDIAN_RETURNED_AFTER_BREAK distance=" + yeti.DistanceFromHome.ToString("F2"));
        Debug.Log("YETI_GUARDIAN_ALL_VERIFIED targetsBroken=" + yeti.TargetsBroken);
    }

    private IEnumerator VerifyTarget(Transform candidate, Func<bool> wasBroken, string label)
    {
        // Home plus 8 units along +x is the in-cave spot used both for the car seat and for each
        // candidate.
        Place(candidate, yeti.CaveHome + Vector3.right * 8f);
        Vector3 setupOffset = candidate.position - yeti.CaveHome;
        Debug.Log("YETI_GUARDIAN_SETUP type=" + label
            + " active=" + candidate.gameObject.activeInHierarchy
            + " enabled=" + (candidate.GetComponent<Behaviour>() == null || candidate.GetComponent<Behaviour>().enabled)
            + " planar=" + Vector3.ProjectOnPlane(setupOffset, Vector3.up).magnitude.ToString("F2")
            + " vertical=" + Mathf.Abs(setupOffset.y).ToString("F2")
            + " chickens=" + FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None).Length);
        float acquireDeadline = Time.realtimeSinceStartup + 8f;
        // This records whether a cooldown was running at the start, so the gate message is logged
        // only when the gate was actually exercised.
        bool checkedCooldownGate = yeti.HuntCooldownRemaining > 0.05f;
        while (Time.realtimeSinceStartup < acquireDeadline && yeti.CurrentTarget != candidate)
        {
            Time.timeScale = 1f;
            // Any target at all acquired while more than 0.02 seconds of cooldown remain fails the
            // run, not just this candidate.
            if (yeti.HuntCooldownRemaining > 0.02f && yeti.CurrentTarget != null)
                Fail(label + " was targeted before the six-second hunt cooldown expired");
            yield return null;
        }

        if (yeti.CurrentTarget != candidate)
            Fail(label + " was not acquired inside the cave; current=" + yeti.CurrentTargetName
                + " chickenScans=" + yeti.ChickenScanCount + " chickenInside=" + yeti.ChickenInsideCaveCount);
        Debug.Log("YETI_GUARDIAN_ACQUIRED type=" + label + " target=" + candidate.name);
        if (checkedCooldownGate)
            Debug.Log("YETI_GUARDIAN_COOLDOWN_GATE_VERIFIED type=" + label);

        // Moving the candidate to the outside point forces the yeti to chase it out of the cave.
        Place(candidate, outside);
        float breakDeadline = Time.realtimeSinceStartup + 12f;
        float nextTrace = Time.realtimeSinceStartup;
        while (Time.realtimeSinceStartup < breakDeadline && !wasBroken())
        {
            Time.timeScale = 1f;
            if (Time.realtimeSinceStartup >= nextTrace)
            {
                // Adding 2 to the previous trace time instead of to now keeps a fixed cadence. The
                // first trace fires at once because nextTrace starts at the current time.
                nextTrace += 2f;
                Debug.Log("YETI_GUARDIAN_TRACE type=" + label
                    + " yeti=" + yeti.transform.position.ToString("F1")
                    + " target=" + candidate.position.ToString("F1")
                    + " homeDistance=" + yeti.DistanceFromHome.ToString("F1")
                    + " targetDistance=" + Vector3.Distance(yeti.transform.position, candidate.position).ToString("F1")
                    + " returning=" + yeti.ReturningHome);
            }
            yield return null;
        }
        if (!wasBroken())
            Fail(label + " was not chased outside and broken; distance="
                + Vector3.Distance(yeti.transform.position, candidate.position).ToString("F2")
                + " current=" + yeti.CurrentTargetName + " returning=" + yeti.ReturningHome);
        if (!yeti.ReturningHome)
            Fail(label + " was broken but the yeti did not start returning home");
        // The cooldown must have restarted almost at once: if 5.7 seconds remain when this is
        // checked, the run fails.
        if (yeti.HuntCooldownRemaining < 5.8f)
            Fail(label + " did not start the full six-second hunt cooldown");
        Debug.Log("YETI_GUARDIAN_BROKE type=" + label + " distanceFromHome="
            + yeti.DistanceFromHome.ToString("F2"));
        yield return Await(() => !yeti.ReturningHome && yeti.DistanceFromHome < 1.5f, 16f,
            "yeti did not return home after breaking " + label);
        Debug.Log("YETI_GUARDIAN_RETURNED type=" + label + " distance=" + yeti.DistanceFromHome.ToString("F2"));
    }

    private static IEnumerator Await(Func<bool> predicate, float seconds, string failure)
    {
        // The predicate is checked once more after the loop, so a condition met on the last frame
        // still passes.
        float deadline = Time.realtimeSinceStartup + seconds;
        while (Time.realtimeSinceStartup < deadline && !predicate())
        {
            Time.timeScale = 1f;
            yield return null;
        }

        if (!predicate()) Fail(failure);
    }

    private static void Place(Transform item, Vector3 position)
    {
        // Physics components are paused during the move and restored to their prior states. A
        // controller that was already disabled stays disabled.
        var controller = item.GetComponent<CharacterController>();
        bool controllerWasEnabled = controller != null && controller.enabled;
        if (controller != null) controller.enabled = false;
        var body = item.GetComponent<Rigidbody>();
        bool kinematic = body != null && body.isKinematic;
        if (body != null) body.isKinematic = true;
        item.position = position;
        if (controller != null) controller.enabled = controllerWasEnabled;
        if (body != null) body.isKinematic = kinematic;
        // SyncTransforms pushes the new position to the physics engine at once, so physics queries
        // in the same frame see it.
        Physics.SyncTransforms();
    }

    private static void Fail(string message)
    {
        // The YETI_GUARDIAN_FAILED prefix matches the other YETI_GUARDIAN_ log tags. Throwing ends
        // the coroutine at this point.
        Debug.LogError("YETI_GUARDIAN_FAILED " + message);
        throw new InvalidOperationException(message);
    }
}
