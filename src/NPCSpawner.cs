/*
 * Spawns NPCs and creatures near a player, either directly from template objects or through a
 * per-player spawn menu opened with the NpcMenu input. Walker NPCs are built at runtime: a root
 * object gets a CharacterController, a copy of a visual template and an NPCWalker tied to a home
 * island. Creature prefabs are placed by FindChickenSpawnPoint, which raycasts down around the
 * player for upward-facing ground on the island that FindIslandBelow reports. SharedSpawnPosition
 * and SpawnSharedOptionAt split choosing a position from instantiating, so a chosen position and
 * serial can be passed in later. The per-kind counters only number object names.
 */
using UnityEngine;

public sealed class NPCSpawner : MonoBehaviour
{
    public Transform playerVisual;
    public Transform player;
    public Transform npcVisualTemplate;
    public GameObject chickenTemplate;
    public GameObject squishCubeTemplate;
    public GameObject voidJellyTemplate;
    public GameObject bobTemplate;
    public GameObject coyoteTemplate;
    public NPCSpawnMenu spawnMenu;
    /// <summary>
    /// Counts walker NPCs; SpawnNPCAt increments it and SpawnNPC also uses it to push each new NPC
    /// further to the side.
    /// </summary>
    int spawned;
    int chickensSpawned;
    int squishCubesSpawned;
    int voidJelliesSpawned;
    int bobsSpawned;
    int coyotesSpawned;

    /// <summary>
    /// Places the coyote 4 units ahead of and 1.5 to the right of the player, with the player's
    /// rotation, without any ground search or home island.
    /// </summary>
    public void SpawnCoyote(Transform sourcePlayer)
    {
        if (coyoteTemplate == null || sourcePlayer == null) return;
        GameObject coyote = Instantiate(coyoteTemplate,
            sourcePlayer.position + sourcePlayer.forward * 4f + sourcePlayer.right * 1.5f,
            sourcePlayer.rotation);
        coyote.name = "Coyote NPC " + (++coyotesSpawned);
        coyote.SetActive(true);
    }

    void Update()
    {
        // While gameplay input is locked the menu key is ignored entirely.
        if (BlockyPauseMenu.GameplayInputLocked)
            return;
        if (BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.NpcMenu) && spawnMenu != null)
        {
            // A player transform without PlayerMovementTest yields null, which
            // CanPlayerUseSpawnMenu rejects, so nothing opens.
            PlayerMovementTest source = player != null ? player.GetComponent<PlayerMovementTest>() : null;
            if (CanPlayerUseSpawnMenu(source))
                ToggleOrSpawnMenu(source);
        }
    }

    public static bool CanPlayerUseSpawnMenu(PlayerMovementTest source)
    {
        return source != null && source.CanUseNpcSpawnMenu;
    }

    public void SpawnNPC() { SpawnNPC(player); }

    public void SpawnNPC(Transform sourcePlayer)
    {
        SpawnNPC(sourcePlayer, npcVisualTemplate, "Crash Test Dummy");
    }

    public void SpawnNPC(Transform sourcePlayer, Transform visualTemplate, string displayName)
    {
        if (visualTemplate == null || sourcePlayer == null) return;
        // The sideways offset grows with the walker count: with spawned at 0 the NPC goes 3.15 to
        // the right, then 3.8, then 4.45, so repeated spawns line up instead of overlapping. The
        // home island is looked up under the player, not under the spawn point.
        Vector3 position = sourcePlayer.position + sourcePlayer.right * (2.5f + (spawned + 1) * 0.65f) + sourcePlayer.forward * 2f;
        SpawnNPCAt(visualTemplate, displayName, position, sourcePlayer.rotation, FindIslandBelow(sourcePlayer.position));
    }

    public NPCWalker SpawnNPCAt(Transform visualTemplate, string displayName, Vector3 position, Quaternion rotation,
        Transform homeIsland)
    {
        if (visualTemplate == null) return null;
        // The counter is incremented before use, so the first root is numbered 1.
        GameObject root = new GameObject("Natural NPC - " + displayName + " " + (++spawned));
        root.transform.SetPositionAndRotation(position, rotation);
        CharacterController controller = root.AddComponent<CharacterController>();
        controller.height = 2.1f;
        controller.radius = 0.48f;
        // A centre of 1.05 is half the 2.1 height, so the capsule's bottom sits at the root's
        // origin.
        controller.center = new Vector3(0f, 1.05f, 0f);
        controller.stepOffset = 0.35f;
        GameObject visual = Instantiate(visualTemplate.gameObject, root.transform);
        visual.name = displayName + " NPC Visual";
        visual.SetActive(true);
        // The copy is parented to the root and then moved to its origin, so the visual follows the
        // controller.
        visual.transform.localPosition = Vector3.zero;
        // Only the "Batman" display name gets its visual turned 180 degrees around Y.
        if (displayName == "Batman") visual.transform.localRotation *= Quaternion.Euler(0f,180f,0f);
        NPCWalker walker = root.AddComponent<NPCWalker>();
        walker.visual = visual.transform;
        // Without a given island, the island under the spawn position itself is used.
        walker.SetHomeIsland(homeIsland != null ? homeIsland : FindIslandBelow(position));
        return walker;
    }

    public void OpenMenu(PlayerMovementTest source)
    {
        if (!CanPlayerUseSpawnMenu(source)) return;
        NPCSpawnMenu menu = EnsureMenuForPlayer(source, source == null ? 1 : PlayerNumber(source));
        // An already open menu is left untouched, unlike ToggleOrSpawnMenu, which spawns from it.
        if (menu == null || menu.IsOpen) return;
        menu.Open(source.transform, source.AssignedGamepad);
    }

    public void ToggleOrSpawnMenu(PlayerMovementTest source)
    {
        if (!CanPlayerUseSpawnMenu(source)) return;
        NPCSpawnMenu menu = EnsureMenuForPlayer(source, source == null ? 1 : PlayerNumber(source));
        if (menu == null) return;
        // Pressing again while the menu is open spawns the current selection instead of closing
        // it.
        if (menu.IsOpen) menu.SpawnSelectedFromShortcut();
        else menu.Open(source.transform, source.AssignedGamepad);
    }

    public NPCSpawnMenu EnsureMenuForPlayer(PlayerMovementTest source, int playerNumber)
    {
        if (spawnMenu == null || !CanPlayerUseSpawnMenu(source)) return null;
        // Searches the whole scene each call and reuses the menu owned by this player, so each
        // player keeps one menu; otherwise a new one is created from spawnMenu as its template.
        NPCSpawnMenu[] menus = FindObjectsByType<NPCSpawnMenu>(FindObjectsSortMode.None);
        for (int i = 0; i < menus.Length; i++)
            if (menus[i].owner == source) return menus[i];
        return NPCSpawnMenu.CreateForPlayer(spawnMenu, this, source, playerNumber);
    }

    static int PlayerNumber(PlayerMovementTest source)
    {
        string name = source.gameObject.name;
        const string prefix = "Controller Player ";
        // "Controller Player 3" gives 3; any other name, or a suffix that does not parse as an
        // integer, gives 1.
        return name.StartsWith(prefix) && int.TryParse(name.Substring(prefix.Length), out int parsed) ? parsed : 1;
    }

    public void SpawnChicken() { SpawnChicken(player); }

    public void SpawnChicken(Transform sourcePlayer)
    {
        if (chickenTemplate == null || sourcePlayer == null) return;
        // Passing the island under the player restricts the ground search to that same island.
        Transform home = FindIslandBelow(sourcePlayer.position);
        Vector3 position = FindChickenSpawnPoint(sourcePlayer, home);
        GameObject chicken = Instantiate(chickenTemplate, position, Quaternion.identity);
        chicken.name = "Chaos Chicken " + (++chickensSpawned);
        chicken.SetActive(true);
        ChaosChicken spawned = chicken.GetComponent<ChaosChicken>();
        if (spawned != null) spawned.SetHomeIsland(home);
    }

    public void SpawnSquishCube(Transform sourcePlayer)
    {
        if (squishCubeTemplate == null || sourcePlayer == null) return;
        Transform home = FindIslandBelow(sourcePlayer.position);
        Vector3 position = FindChickenSpawnPoint(sourcePlayer, home);
        GameObject cube = Instantiate(squishCubeTemplate, position, Quaternion.identity);
        cube.name = "Squish Cube " + (++squishCubesSpawned);
        cube.SetActive(true);
        SquishCubeNPC spawned = cube.GetComponent<SquishCubeNPC>();
        if (spawned != null) spawned.SetHomeIsland(home);
    }

    public void SpawnVoidJelly(Transform sourcePlayer)
    {
        if (voidJellyTemplate == null || sourcePlayer == null) return;
        Transform home = FindIslandBelow(sourcePlayer.position);
        Vector3 position = FindChickenSpawnPoint(sourcePlayer, home);
        // The jelly appears 5 units above the found ground point.
        GameObject jelly = Instantiate(voidJellyTemplate, position + Vector3.up * 5f, Quaternion.identity);
        jelly.name = "Void Jelly " + (++voidJelliesSpawned);
        jelly.SetActive(true);
        VoidJellyNPC spawned = jelly.GetComponent<VoidJellyNPC>();
        if (spawned != null) spawned.SetHomeIsland(home);
    }

    public void SpawnBob(Transform sourcePlayer)
    {
        if (bobTemplate == null || sourcePlayer == null) return;
        Transform home = FindIslandBelow(sourcePlayer.position);
        // Lowering by 0.65 cancels the lift FindChickenSpawnPoint adds, so BOB starts at the
        // ground hit point; BOB gets no home island, only ShowNow.
        Vector3 position = FindChickenSpawnPoint(sourcePlayer, home) - Vector3.up * 0.65f;
        GameObject bob = Instantiate(bobTemplate, position, Quaternion.identity);
        bob.name = "BOB " + (++bobsSpawned);
        bob.SetActive(true);
        BobRealityNPC spawned = bob.GetComponent<BobRealityNPC>();
        if (spawned != null) spawned.ShowNow();
    }

    public Vector3 SharedSpawnPosition(int optionIndex, Transform sourcePlayer)
    {
        // With no menu, a bad index or no player, the player's position is returned, or the world
        // origin without a player.
        if (spawnMenu == null || spawnMenu.options == null || optionIndex < 0 || optionIndex >= spawnMenu.options.Length || sourcePlayer == null)
            return sourcePlayer != null ? sourcePlayer.position : Vector3.zero;
        NPCSpawnMenu.SpawnOption option = spawnMenu.options[optionIndex];
        Transform home = FindIslandBelow(sourcePlayer.position);
        Vector3 position = FindChickenSpawnPoint(sourcePlayer, home);
        // Same height offsets as SpawnVoidJelly and SpawnBob, so shared spawns land where local
        // ones would.
        if (option.voidJelly) position += Vector3.up * 5f;
        else if (option.bob) position -= Vector3.up * 0.65f;
        return position;
    }

    public GameObject SpawnSharedOptionAt(int optionIndex, int serial, Vector3 position, Quaternion rotation)
    {
        if (spawnMenu == null || spawnMenu.options == null || optionIndex < 0 || optionIndex >= spawnMenu.options.Length)
            return null;
        NPCSpawnMenu.SpawnOption option = spawnMenu.options[optionIndex];
        // Here the home island is taken under the given position, not under a player.
        Transform home = FindIslandBelow(position);
        GameObject spawned = null;
        // Flags are checked in this order and the first with a present template wins; a set flag
        // whose template is null falls through to the next branch.
        if (option.coyote && coyoteTemplate != null)
            spawned = Instantiate(coyoteTemplate, position, rotation);
        else if (option.chicken && chickenTemplate != null)
        {
            spawned = Instantiate(chickenTemplate, position, rotation);
            spawned.GetComponent<ChaosChicken>()?.SetHomeIsland(home);
        }
        else if (option.squishCube && squishCubeTemplate != null)
        {
            spawned = Instantiate(squishCubeTemplate, position, rotation);
            spawned.GetComponent<SquishCubeNPC>()?.SetHomeIsland(home);
        }
        else if (option.voidJelly && voidJellyTemplate != null)
        {
            spawned = Instantiate(voidJellyTemplate, position, rotation);
            spawned.GetComponent<VoidJellyNPC>()?.SetHomeIsland(home);
        }
        else if (option.bob && bobTemplate != null)
        {
            spawned = Instantiate(bobTemplate, position, rotation);
            spawned.GetComponent<BobRealityNPC>()?.ShowNow();
        }
        else if (option.template != null)
        {
            // SpawnNPCAt names the root and increments spawned, but that name is replaced below.
            NPCWalker walker = SpawnNPCAt(option.template, option.displayName, position, rotation, home);
            spawned = walker != null ? walker.gameObject : null;
        }
        if (spawned == null) return null;
        // D6 pads to six digits, so serial 42 becomes "Shared NPC 000042"; the per-kind counters
        // are not touched on this path.
        spawned.name = "Shared NPC " + serial.ToString("D6");
        spawned.SetActive(true);
        return spawned;
    }

    static Vector3 FindChickenSpawnPoint(Transform sourcePlayer, Transform homeIsland)
    {
        const float seamInset = 0.65f;
        // Flattening keeps offsets horizontal when the player looks up or down; a nearly vertical
        // result falls back to world axes below.
        Vector3 forward = Vector3.ProjectOnPlane(sourcePlayer.forward, Vector3.up).normalized;
        Vector3 right = Vector3.ProjectOnPlane(sourcePlayer.right, Vector3.up).normalized;
        if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
        if (right.sqrMagnitude < 0.01f) right = Vector3.right;

        // Tried in order: 3 ahead with random sideways jitter of up to 1.5, then 2 ahead, 2 right,
        // 2 left, 2 behind, and finally straight under the player.
        Vector3[] candidates =
        {
            forward * 3f + right * Random.Range(-1.5f, 1.5f),
            forward * 2f,
            right * 2f,
            -right * 2f,
            -forward * 2f,
            Vector3.zero
        };

        foreach (Vector3 candidate in candidates)
        {
            // Starting 8 above and casting 40 down covers from 8 above to 32 below the candidate
            // point.
            Vector3 origin = sourcePlayer.position + candidate + Vector3.up * 8f;
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, 40f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll results are unordered; sorting nearest first makes the first accepted hit
            // the highest surface.
            System.Array.Sort(hits, (left, rightHit) => left.distance.CompareTo(rightHit.distance));

            foreach (RaycastHit hit in hits)
            {
                // Colliders with a rigidbody and character controllers, such as players and walker
                // NPCs, are not treated as ground.
                if (hit.collider.attachedRigidbody != null || hit.collider is CharacterController) continue;
                Transform hitRoot = hit.collider.transform.root;
                if (homeIsland != null && hitRoot != homeIsland) continue;
                // A normal with y below 0.55 is steeper than about 56 degrees and is rejected.
                if (hit.normal.y < 0.55f) continue;
                // The 0.65 lift keeps the spawned object above the surface it hit.
                return hit.point + Vector3.up * seamInset;
            }
        }

        // When no candidate finds valid ground, the spawn falls back to just above the player.
        return sourcePlayer.position + Vector3.up * seamInset;
    }

    static Transform FindIslandBelow(Vector3 position)
    {
        // Casts from 6 above to 24 below and returns the root transform of the nearest collider
        // that is neither a rigidbody nor a character controller; null means none was found, and
        // FindChickenSpawnPoint then accepts ground of any root.
        RaycastHit[] hits = Physics.RaycastAll(position + Vector3.up * 6f, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore);
        System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
        foreach (RaycastHit hit in hits)
        {
            if (hit.collider.attachedRigidbody != null || hit.collider is CharacterController)
                continue;
            return hit.collider.transform.root;
        }
        return null;
    }
}
