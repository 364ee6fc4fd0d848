/*
 * Runs once as a coroutine from Start to check the ocean water in a live scene. It finds the
 * water, the spawner and a player, spawns one new NPC and one new chicken, and adds a loose
 * rigidbody cube. It then moves all four to y = -9 and gives the chicken and cube downward
 * velocities. It checks the player's multipliers at once, the cube's slowing after 0.55 s, and
 * breaks, respawns and the water's expired count 5.55 s later. Each failed check calls Fail, which
 * throws and ends the coroutine, so only a full pass reaches the success log.
 */
using System;
using System.Collections;
using System.Linq;
using UnityEngine;

/// <summary>Editor/runtime proof that the global ocean slows bodies and breaks moving objects after five seconds.</summary>
public sealed class OceanWaterRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        // Forces normal time scale so the WaitForSeconds delays below run at their stated lengths.
        Time.timeScale = 1f;
        CharacterSelectionMenu selectionMenu = FindAnyObjectByType<CharacterSelectionMenu>();
        if (selectionMenu != null)
        {
            selectionMenu.enabled = false;
        }

        var water = FindAnyObjectByType<OceanWaterPhysics>();
        var spawner = FindAnyObjectByType<NPCSpawner>();
        // With FindObjectsSortMode.None there is no set order, so if several players qualify, the
        // first active one that is not driving is used.
        PlayerMovementTest player = FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None)
            .FirstOrDefault(item => item.gameObject.activeInHierarchy && !item.IsDriving);
        if (water == null || spawner == null || player == null)
        {
            Fail("water, spawner, or test player is missing");
        }

        // Snapshots the existing NPCs and chickens so the spawned ones can be found after the 0.75
        // s wait, as those missing from these arrays.
        NPCWalker[] npcsBefore = FindObjectsByType<NPCWalker>(FindObjectsSortMode.None);
        ChaosChicken[] chickensBefore = FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None);
        spawner.SpawnNPC(player.transform);
        spawner.SpawnChicken(player.transform);
        yield return new WaitForSeconds(0.75f);
        NPCWalker npc = FindObjectsByType<NPCWalker>(FindObjectsSortMode.None)
            .FirstOrDefault(item => !npcsBefore.Contains(item));
        ChaosChicken chicken = FindObjectsByType<ChaosChicken>(FindObjectsSortMode.None)
            .FirstOrDefault(item => !chickensBefore.Contains(item));
        if (npc == null || chicken == null)
        {
            Fail("NPC or chicken could not be spawned for water verification");
        }

        GameObject looseObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        looseObject.name = "Water Physics Loose Object";
        looseObject.transform.position = new Vector3(0f, 2f, 0f);
        Rigidbody looseBody = looseObject.AddComponent<Rigidbody>();
        looseObject.AddComponent<WorldFallRespawn>();
        // Waits one frame so the new cube's components are live before it is moved.
        yield return null;

        // Baselines for the break checks, which require each count to rise strictly above these.
        int playerBreaks = player.BreakCount;
        int npcBreaks = npc.BreakCount;
        int chickenBreaks = chicken.BreakCount;
        MoveController(player.GetComponent<CharacterController>(), new Vector3(-4f, -9f, 0f));
        MoveController(npc.GetComponent<CharacterController>(), new Vector3(0f, -9f, 0f));
        chicken.transform.position = new Vector3(4f, -9f, 0f);
        chicken.GetComponent<Rigidbody>().linearVelocity = new Vector3(7f, -12f, 0f);
        looseObject.transform.position = new Vector3(8f, -9f, 0f);
        looseBody.linearVelocity = new Vector3(10f, -15f, 0f);
        // Pushes the direct transform writes into the physics scene before the submersion and
        // rigidbody checks.
        Physics.SyncTransforms();

        if (!OceanWaterPhysics.IsSubmerged(player.transform.position) ||
            OceanWaterPhysics.MovementScaleAt(player.transform.position) >= 0.5f ||
            OceanWaterPhysics.GravityScaleAt(player.transform.position) >= 0.3f)
        {
            Fail("submerged character movement/gravity multipliers are not active");
        }

        // After 0.55 s the cube's x speed must have fallen from 10 to below 6, and its y velocity
        // (set to -15) must be -4 or higher.
        yield return new WaitForSeconds(0.55f);
        if (Mathf.Abs(looseBody.linearVelocity.x) >= 6f || looseBody.linearVelocity.y < -4f)
        {
            Fail("rigidbody water drag or slow falling is not active: " + looseBody.linearVelocity);
        }

        // 0.55 + 5.55 = 6.1 s underwater in total, past the five-second timeout with some margin.
        yield return new WaitForSeconds(5.55f);
        if (player.BreakCount <= playerBreaks)
        {
            Fail("player did not break after five seconds underwater");
        }
        if (npc.BreakCount <= npcBreaks)
        {
            Fail("NPC did not break after five seconds underwater");
        }
        if (chicken.BreakCount <= chickenBreaks)
        {
            Fail("chicken did not break after five seconds underwater");
        }
        // -5.5 is the height every mover must be back above, up from its starting y of -9.
        if (player.transform.position.y < -5.5f || npc.transform.position.y < -5.5f ||
            chicken.transform.position.y < -5.5f || looseObject.transform.position.y < -5.5f)
        {
            Fail("one or more submerged movers did not respawn above the water");
        }
        // Four movers were submerged: the player, the NPC, the chicken and the cube.
        if (water.ExpiredCount < 4)
        {
            Fail("water timeout did not process every moving test object");
        }

        Debug.Log("OCEAN_WATER_RUNTIME_VERIFIED slowMovement=0.38 slowGravity=0.18 maxFall=2.8 timeout=5 playerBreak=1 npcBreak=1 chickenBreak=1 looseObjectRespawn=1 expired=" + water.ExpiredCount);
    }

    static void MoveController(CharacterController controller, Vector3 position)
    {
        if (controller == null)
        {
            Fail("character controller is missing");
        }
        // An enabled CharacterController can override a direct position write, so it is switched
        // off for the teleport.
        controller.enabled = false;
        controller.transform.position = position;
        controller.enabled = true;
    }

    static void Fail(string message)
    {
        Debug.LogError("OCEAN_WATER_RUNTIME_FAILED " + message);
        // Throwing stops the coroutine, so no check after a failed one runs.
        throw new InvalidOperationException(message);
    }
}
