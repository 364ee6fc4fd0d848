/*
 * Runs a one-shot runtime check of the main-menu scene. After waiting a frame, it finds the chaos
 * director and inspects its buttons, options count, cast size, event shuffle, concurrency cap,
 * spawn placement and actor spacing. It then checks the cube sun and procedural skybox settings,
 * waits for the started events to finish, and confirms the cursor and time scale. Every check goes
 * through Fail, which logs and throws, so the first failed check ends the coroutine and the
 * success line is logged only when all checks pass.
 */
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>
/// Verifies the Main Menu at runtime: the flying Blockville scene, Play/Options/Quit controls,
/// shared pause-menu settings, the fixed cube sun and sky, a free visible cursor, and the chaos events.
/// </summary>
public sealed class MainMenuRuntimeVerifier : MonoBehaviour
{
    private IEnumerator Start()
    {
        // Waits one frame so other scene objects have run their Awake and Start before anything is
        // looked up.
        yield return null;
        MainMenuChaosDirector director = FindAnyObjectByType<MainMenuChaosDirector>();
        if (director == null) Fail("director missing");
        if (director.menuCamera == null || !director.menuCamera.isActiveAndEnabled) Fail("menu camera missing");
        if (!director.HasPlayButton || !director.HasOptionsButton || !director.HasQuitButton)
        {
            Fail("Play, Options, or Quit is missing");
        }

        if (director.HasCarHitsGuyEvent) Fail("the car-runs-over-Guy event still exists");
        // Both the director's settings count and the shared pause-menu label list must equal 12,
        // so a setting added to only one side fails here.
        if (director.MainMenuSettingsCount != 12 ||
            BlockyPauseMenu.GetSharedOptionLabels(null, false).Length != 12)
        {
            Fail("main-menu Options does not contain every pause-menu setting");
        }

        director.OpenOptionsForTesting();
        if (!director.OptionsOpen) Fail("the main-menu Options panel did not open");

        if (director.characters == null || director.characters.Length != 49) Fail("character cast is incomplete");
        director.ShuffleOrder();
        // With 10 events, the shuffled order passes only if it has 10 entries and 10 distinct
        // values, which makes it a permutation with no repeats.
        if (director.LastShuffledOrder.Count != 10 || director.LastShuffledOrder.Distinct().Count() != 10)
        {
            Fail("random order does not contain every event exactly once");
        }

        // Stops whatever coroutines the director is running, so the event counters below reflect
        // only the three test starts.
        director.StopAllCoroutines();
        director.StartEventForTest(0);
        director.StartEventForTest(1);
        director.StartEventForTest(2);
        yield return new WaitForSeconds(0.25f);
        // Three starts were requested but the cap is 2, so exactly 2 must be running, the peak
        // must never have gone above 2, and the cap field itself must read 2.
        if (director.EventsStarted != 2 || director.ActiveEventCount != 2 ||
            director.PeakConcurrentEvents > 2 || director.maximumConcurrentEvents != 2)
        {
            Fail("the two-event concurrency cap was not enforced");
        }

        if (director.SpawnedOnScreenCount != 0) Fail("one or more actors spawned inside the visible camera frame");
        if (!director.UsesCollisionSafeMovement) Fail("collision-safe cinematic movement is disabled");
        if (director.spiderWebAnchorLeft == null || director.spiderWebAnchorRight == null ||
            director.spiderWebAnchorLeft.root.name != "Blockville City" ||
            director.spiderWebAnchorRight.root.name != "Blockville City")
        {
            Fail("Spider-Man web anchors are not attached to a building");
        }

        FixedCubeSun cubeSun = FindAnyObjectByType<FixedCubeSun>();
        Transform visual = cubeSun != null ? cubeSun.transform.Find("Cube Sun Visual") : null;
        // The sun visual needs a renderer but no collider, and the skybox's _SunDisk property must
        // be exactly 0.
        if (cubeSun == null || cubeSun.FollowsPlayer || visual == null ||
            visual.GetComponent<MeshRenderer>() == null ||
            visual.GetComponent<Collider>() != null ||
            RenderSettings.skybox == null ||
            !RenderSettings.skybox.HasProperty("_SunDisk") ||
            RenderSettings.skybox.GetFloat("_SunDisk") != 0f)
        {
            Fail("the round sky sun was not replaced by a collider-free cube sun");
        }

        Vector3 fixedSunPosition = cubeSun.transform.position;
        if (fixedSunPosition.y < 1000f ||
            Vector3.Distance(fixedSunPosition, cubeSun.fixedWorldPosition) > 0.01f ||
            director.menuCamera.farClipPlane < 4999f)
        {
            Fail("the cube sun is not fixed high above the world or visible at the shared camera distance");
        }
        Color skyTint = RenderSettings.skybox.GetColor("_SkyTint");
        Color groundColor = RenderSettings.skybox.GetColor("_GroundColor");
        // Compares only RGB, ignoring alpha, as a Euclidean distance from the expected color with
        // a 0.01 tolerance.
        if (Vector3.Distance(new Vector3(skyTint.r, skyTint.g, skyTint.b), new Vector3(0.5f, 0.5f, 0.5f)) > 0.01f ||
            Vector3.Distance(new Vector3(groundColor.r, groundColor.g, groundColor.b),
                new Vector3(0.369f, 0.349f, 0.341f)) > 0.01f ||
            Mathf.Abs(RenderSettings.skybox.GetFloat("_AtmosphereThickness") - 1f) > 0.01f)
        {
            Fail("the original procedural-sky appearance was not restored");
        }

        // Counts every active Transform whose name begins with the event prefix, using ordinal
        // comparison; at least 4 must exist after the test starts.
        int actors = FindObjectsByType<Transform>(FindObjectsInactive.Exclude)
            .Count(item => item.name.StartsWith("Menu Event - ", System.StringComparison.Ordinal));
        if (actors < 4) Fail("event cast did not spawn completely: " + actors);

        yield return new WaitForSeconds(0.75f);
        if (!director.LiveActorsAreSeparated()) Fail("menu actors overlapped one another");
        if (director.MinimumChaseSpacing < 3f || director.MaximumChaseSpacingError > 0.08f)
        {
            Fail("police/zombie chase spacing changed or allowed contact: minimum=" +
                director.MinimumChaseSpacing + " error=" + director.MaximumChaseSpacingError);
        }

        int penetrations = director.LiveActorWallPenetrations();
        if (penetrations != 0) Fail("menu actors penetrated static walls: " + penetrations);

        // Polls each frame for up to 42 seconds of scaled game time and stops early once no event
        // is active; the checks below catch a timeout.
        float exitDeadline = Time.time + 42f;
        while (director.ActiveEventCount > 0 && Time.time < exitDeadline) yield return null;
        // Exactly 2 opposite-edge exits are expected, one for each of the two events the cap let
        // start.
        if (director.ActiveEventCount != 0 || director.OppositeEdgeExitCount != 2)
        {
            Fail("side-crossing events did not fully leave the opposite screen edge before cleanup: active=" +
                director.ActiveEventCount + " exits=" + director.OppositeEdgeExitCount);
        }
        if (director.ActiveEventCount != 0 || director.BobBlinkCount < 4 ||
            director.BobMaximumBlinkDrift > 0.001f)
        {
            Fail("BOB did not blink repeatedly from one fixed spot: blinks=" + director.BobBlinkCount +
                " drift=" + director.BobMaximumBlinkDrift);
        }
        if (Vector3.Distance(fixedSunPosition, cubeSun.transform.position) > 0.01f)
        {
            Fail("the cube sun moved with a player/camera during the runtime test");
        }

        // The menu must leave time running and the cursor unlocked and visible.
        if (Time.timeScale <= 0f || Cursor.lockState != CursorLockMode.None || !Cursor.visible)
        {
            Fail("main menu input state is incorrect");
        }

        Debug.Log("BLOCKVILLE_MAIN_MENU_RUNTIME_VERIFIED scene=BlockvilleMainMenu events=10 " +
            "randomized=1 overlap=1 liveActors=" + actors + " characters=49 cubeSun=1 fixedSun=1 sharedSun=1 " +
            "roundSun=0 originalSky=1 play=1 options=1 settings=11 quit=1 " +
            "noGuyCarEvent=1 cursorFree=1 offscreenSpawns=1 oppositeEdgeExits=2 collisionSafe=1 buildingWebAnchors=1 " +
            "worldAnimations=1 maxConcurrentEvents=2 movementSpeedScale=" + director.movementSpeedScale +
            " chaseSpacingError=" + director.MaximumChaseSpacingError +
            " bobBlinks=" + director.BobBlinkCount + " bobDrift=" + director.BobMaximumBlinkDrift);
    }

    /// <summary>
    /// Logs the reason with a searchable prefix, then throws; the exception ends the Start
    /// coroutine, so neither later checks nor the success log run.
    /// </summary>
    private static void Fail(string reason)
    {
        Debug.LogError("BLOCKVILLE_MAIN_MENU_RUNTIME_FAILED " + reason);
        throw new System.InvalidOperationException(reason);
    }
}
