/*
 * Gives fall-respawn handling to every active object that has a Rigidbody with a Collider on the
 * same GameObject, and to every active CharacterController. It rescans the scene every half
 * second, so objects spawned later are covered too. On each scan the manager copies its own
 * fallLimitY onto every respawn component. Each respawn component records its pose when it wakes.
 * Once the object drops below the limit, it restores that pose, either through the player, NPC or
 * chicken script or by teleporting the body or controller directly.
 */
using UnityEngine;

public sealed class WorldFallManager : MonoBehaviour
{
    public float fallLimitY = -30f;
    private float nextScan;

    private void Start()
    {
        RegisterDynamicObjects();
    }

    private void Update()
    {
        if (Time.time < nextScan)
            return;

        // Time.time is scaled time, so with timeScale at 0 the rescans stop. Objects created
        // between scans can fall for up to 0.5 seconds without a respawn component.
        nextScan = Time.time + 0.5f;
        RegisterDynamicObjects();
    }

    private void RegisterDynamicObjects()
    {
        foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
        {
            if (body.GetComponent<Collider>() != null)
                Register(body.gameObject);
        }

        foreach (var controller in Object.FindObjectsByType<CharacterController>(FindObjectsSortMode.None))
            Register(controller.gameObject);
    }

    private void Register(GameObject target)
    {
        // Reusing an existing component keeps one respawn per object, however many scans find it.
        var respawn = target.GetComponent<WorldFallRespawn>();
        if (respawn == null)
            respawn = target.AddComponent<WorldFallRespawn>();

        // This is overwritten on every scan, so a per-object value set elsewhere lasts only until
        // the next scan.
        respawn.fallLimitY = fallLimitY;
    }
}

public sealed class WorldFallRespawn : MonoBehaviour
{
    public float fallLimitY = -30f;
    /// <summary>
    /// A component added at runtime wakes inside AddComponent, so its spawn pose is wherever the
    /// object stood when a scan first found it.
    /// </summary>
    private Vector3 spawnPosition;
    private Quaternion spawnRotation;

    private void Awake()
    {
        spawnPosition = transform.position;
        spawnRotation = transform.rotation;
    }

    private void Update()
    {
        // The comparison is strict: with a limit of -30, a y of -30 stays put and -30.01 respawns.
        if (transform.position.y >= fallLimitY)
            return;

        RespawnNow();
    }

    public void RespawnNow()
    {
        // && binds tighter than ||, so this skips two cases under a parent: a player inside a
        // DriveableCar, and a rigidbody with a PlayerMovementTest above its parent. The search
        // starts at transform.parent so the object's own player script is not counted.
        if (transform.parent != null &&
            (GetComponent<PlayerMovementTest>() != null && GetComponentInParent<DriveableCar>() != null ||
             GetComponent<Rigidbody>() != null && transform.parent.GetComponentInParent<PlayerMovementTest>() != null))
        {
            return;
        }

        // The checks run in order and the first match returns, so a player that also has a
        // Rigidbody goes through Respawn and never through the rigidbody branch.
        var player = GetComponent<PlayerMovementTest>();
        if (player != null)
        {
            player.Respawn();
            return;
        }

        var npc = GetComponent<NPCWalker>();
        if (npc != null)
        {
            npc.RespawnAt(spawnPosition, spawnRotation);
            return;
        }

        var chicken = GetComponent<ChaosChicken>();
        if (chicken != null)
        {
            chicken.RespawnAt(spawnPosition, spawnRotation);
            return;
        }

        var body = GetComponent<Rigidbody>();
        if (body != null)
        {
            // Velocities are cleared only on a non-kinematic body, so it does not keep its fall
            // speed after the move. It is then made kinematic for the teleport, and its original
            // flag is restored.
            bool wasKinematic = body.isKinematic;
            if (!wasKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            body.isKinematic = true;
            transform.SetPositionAndRotation(spawnPosition, spawnRotation);
            body.isKinematic = wasKinematic;

            var breaker = GetComponent<CarImpactBreaker>();
            if (breaker != null)
                breaker.ResetImpactHistory();

            return;
        }

        // An enabled CharacterController would override a direct transform move, so it is switched
        // off around the teleport.
        var controller = GetComponent<CharacterController>();
        if (controller != null)
            controller.enabled = false;

        transform.SetPositionAndRotation(spawnPosition, spawnRotation);

        if (controller != null)
            controller.enabled = true;
    }
}
