/*
 * Turns each Resident record's island-local position and yaw into a world pose, then asks the
 * NPCSpawner to create that walker with its home island, renaming and keeping each one it returns.
 */
using UnityEngine;
using System.Collections.Generic;

/// <summary>
/// Places builder-generated pedestrian templates into their assigned locations.
/// </summary>
public sealed class NaturalNPCPopulation : MonoBehaviour
{
    /// <summary>
    /// Serialized so the records can be filled in the Inspector; localPosition and localYaw are
    /// relative to homeIsland.
    /// </summary>
    [System.Serializable]
    public sealed class Resident
    {
        public string characterName;
        public string locationName;
        public Transform template;
        public Transform homeIsland;
        public Vector3 localPosition;
        public float localYaw;
    }

    public NPCSpawner spawner;
    public Resident[] residents;
    public bool spawnOnStart = true;
    public int SpawnedCount { get; private set; }

    private readonly List<NPCWalker> spawnedResidents =
        new List<NPCWalker>();

    private void Start()
    {
        if (spawnOnStart)
            SpawnPopulation();
    }

    public void SpawnPopulation()
    {
        // Spawning happens at most once after any resident exists. If every spawn failed, a later
        // call tries again.
        if (spawner == null || residents == null || spawnedResidents.Count > 0)
            return;

        foreach (Resident resident in residents)
        {
            if (resident == null || resident.template == null ||
                resident.homeIsland == null)
                continue;
            Vector3 point = resident.homeIsland.TransformPoint(
                resident.localPosition);
            // The yaw is applied after the island's rotation, so an island turned 90 degrees about
            // Y with localYaw 30 faces 120 degrees.
            Quaternion rotation = resident.homeIsland.rotation *
                Quaternion.Euler(0f, resident.localYaw, 0f);
            NPCWalker spawned = spawner.SpawnNPCAt(
                resident.template,
                resident.characterName,
                point,
                rotation,
                resident.homeIsland);
            // Entries the spawner does not create are skipped and not counted.
            if (spawned == null)
                continue;
            spawned.gameObject.name = "Natural " + resident.characterName +
                " - " + resident.locationName;
            spawnedResidents.Add(spawned);
            SpawnedCount++;
        }
        Debug.Log("NATURAL NPC POPULATION SPAWNED count=" + SpawnedCount);
    }
}
