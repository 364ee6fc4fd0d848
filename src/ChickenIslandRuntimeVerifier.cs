/*
 * Walks seven named islands and, for each one, finds walkable ground by raycast, spawns a chicken
 * there through `NPCSpawner`, and identifies the new chicken by comparing against a snapshot taken
 * before the spawn. After one physics step it checks that the chicken's `HomeIsland` is that
 * island and that the ground under it belongs to that island. It then moves the chicken 40 units
 * off its `HomeCenter`, calls the private `ChooseHeading` through reflection, and requires the
 * resulting heading to point back home. Any failure logs and throws, which ends the coroutine, and
 * success logs one summary line.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Runtime regression check: every island must be grounded, own its spawned
/// chickens, and steer them back toward that same island.
/// </summary>
public sealed class ChickenIslandRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        // Restores normal time in case a selection menu has already paused it. Disabling the menu
        // stops its `Update` and `OnGUI`.
        Time.timeScale = 1f;

        CharacterSelectionMenu menu = Object.FindAnyObjectByType<CharacterSelectionMenu>();
        if (menu != null) menu.enabled = false;

        NPCSpawner spawner = Object.FindAnyObjectByType<NPCSpawner>();
        if (spawner == null || spawner.chickenTemplate == null)
        {
            Fail("chicken spawner or template is missing");
        }

        string[] expectedIslands =
        {
            "Green Movement Test Platform", "Neighborhood Island", "Snowy Tundra Island",
            "Desert Island", "Farm and Forest Island", "Floating Island", "Blockville City"
        };
        // Reflection reaches the private `ChooseHeading` method and `heading` field. Both must
        // keep these names and stay instance members.
        var chickenChooseHeading = typeof(ChaosChicken).GetMethod(
            "ChooseHeading", BindingFlags.Instance | BindingFlags.NonPublic);
        var chickenHeading = typeof(ChaosChicken).GetField(
            "heading", BindingFlags.Instance | BindingFlags.NonPublic);
        if (chickenChooseHeading == null || chickenHeading == null)
            Fail("chicken roaming test hooks are unavailable");

        GameObject sourceObject = new GameObject("Chicken Multi-Island Spawn Source");
        int verified = 0;
        foreach (string islandName in expectedIslands)
        {
            GameObject island = GameObject.Find(islandName);
            if (island == null) Fail(islandName + " is missing");
            Vector3 ground = FindGround(island.transform);
            sourceObject.transform.SetPositionAndRotation(
                ground + Vector3.up * 0.15f, Quaternion.identity);

            // The snapshot lets the new chicken be told apart from chickens that already exist.
            ChaosChicken[] before = Object.FindObjectsByType<ChaosChicken>(
                FindObjectsSortMode.None);
            spawner.SpawnChicken(sourceObject.transform);
            ChaosChicken chicken = Object.FindObjectsByType<ChaosChicken>(
                FindObjectsSortMode.None).FirstOrDefault(item => !before.Contains(item));
            if (chicken == null) Fail("chicken did not spawn on " + islandName);
            // The home and grounding checks run only after one fixed update has passed.
            yield return new WaitForFixedUpdate();
            if (chicken.HomeIsland != island.transform)
                Fail("chicken spawned on " + islandName + " but was assigned to " +
                    (chicken.HomeIsland != null ? chicken.HomeIsland.name : "nothing"));
            if (GroundRoot(chicken.transform.position) != island.transform)
                Fail("chicken spawn point is not grounded on " + islandName);

            Vector3 original = chicken.transform.position;
            // Moving 40 units along +x makes `toward` point to −x. The check needs a dot product
            // above 0.1, which for a unit heading means an angle under about 84 degrees.
            chicken.transform.position = chicken.HomeCenter + Vector3.right * 40f;
            chickenChooseHeading.Invoke(chicken, null);
            Vector3 heading = (Vector3)chickenHeading.GetValue(chicken);
            Vector3 toward = Vector3.ProjectOnPlane(
                chicken.HomeCenter - chicken.transform.position, Vector3.up).normalized;
            if (Vector3.Dot(heading, toward) <= 0.1f)
                Fail("chicken on " + islandName +
                    " does not steer back toward its own roaming area");

            // Puts the chicken back where it spawned before the next island is tested.
            chicken.transform.position = original;
            verified++;
        }
        Object.Destroy(sourceObject);
        Debug.Log("CHICKEN_ISLANDS_RUNTIME_VERIFIED islands=" + verified +
            " names=MAIN,NEIGHBORHOOD,SNOW,DESERT,FARM&FOREST,FLOATING,CITY" +
            " groundedSpawns=1 islandHomes=1 edgeSteering=1");
    }

    /// <summary>
    /// Tries the colliders with the largest horizontal area first, including colliders on inactive
    /// children. Each ray starts 15 units above the collider's top and ends 20 units below its
    /// bottom. Hits are sorted nearest first, and the first one on this island's root without a
    /// rigidbody and with `normal.y &gt; 0.55` (a slope under about 57°) is taken.
    /// </summary>
    static Vector3 FindGround(Transform island)
    {
        foreach (Collider item in island.GetComponentsInChildren<Collider>(true)
            .OrderByDescending(item => item.bounds.size.x * item.bounds.size.z))
        {
            Bounds bounds = item.bounds;
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(
                bounds.center.x, bounds.max.y + 15f, bounds.center.z), Vector3.down,
                bounds.size.y + 35f, ~0, QueryTriggerInteraction.Ignore);
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                if (hit.collider.transform.root == island &&
                    hit.collider.attachedRigidbody == null && hit.normal.y > 0.55f)
                    return hit.point;
            }
        }
        Fail("no walkable ground was found on " + island.name);
        // Unreachable, because `Fail` throws, but the compiler still needs a return value.
        return default(Vector3);
    }

    static Transform GroundRoot(Vector3 position)
    {
        // The ray covers from 5 units above to 15 units below the position. The result is compared
        // with the island's own transform, so each island must be a scene root.
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 5f,
            Vector3.down, 20f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            // Dynamic bodies and character controllers are not walkable ground.
            if (hit.collider.attachedRigidbody == null &&
                !(hit.collider is CharacterController))
                return hit.collider.transform.root;
        }
        return null;
    }

    /// <summary>
    /// The log line carries a fixed prefix that can be searched for, and the exception stops
    /// whichever caller is running.
    /// </summary>
    static void Fail(string message)
    {
        Debug.LogError("CHICKEN_ISLANDS_RUNTIME_FAILED " + message);
        throw new System.InvalidOperationException(message);
    }
}
