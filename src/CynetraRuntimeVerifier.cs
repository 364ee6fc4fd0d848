/*
 * Runs a coroutine when the scene starts that drives the scene's player through the private chat
 * code and checks the results. It logs a success marker only if every check passes, and otherwise
 * stops at the first failed check. After disabling the character menu and submitting the code, it
 * waits one frame. It then checks the visual, the movement flags and the renderer count, blinks
 * through a temporary wall and then upward, and sends travel phrases, comparing each position
 * within 0.05 units. The shared message count is sampled before the travel phrases and must be
 * unchanged at the end.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class CynetraRuntimeVerifier : MonoBehaviour
{
    private IEnumerator Start()
    {
        // Forces a normal time scale so the one-frame wait and any time-scaled movement run even
        // if time had been stopped.
        Time.timeScale = 1f;

        var menu = UnityEngine.Object.FindFirstObjectByType<CharacterSelectionMenu>();
        if (menu != null) menu.enabled = false;

        var player = UnityEngine.Object.FindFirstObjectByType<PlayerMovementTest>();
        var chat = player != null ? player.GetComponent<PrivatePlayerChat>() : null;
        // Fail throws, so the lines below only run when both the player and its chat exist.
        if (player == null || chat == null) Fail("player chat is unavailable");
        player.enabled = true;

        chat.SubmitTextForTest(PrivatePlayerChat.CynetraCode);
        // Waits one frame before the visual and ability flags are read.
        yield return null;

        if (player.visual == null || player.visual.name != "Cynetra Visual" || !chat.CynetraActive)
            Fail("the Cynetra chat code did not activate Cynetra");
        if (!player.SyrelorTeleportEnabled || player.IsFlying || player.SprintEnabled)
            Fail("Cynetra received the wrong movement abilities");

        foreach (var partName in new[] { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" })
        {
            if (player.visual.Find(partName) == null) Fail("Cynetra is missing " + partName);
        }
        // Counts every Renderer anywhere under the visual, so the six named parts alone cannot
        // satisfy it.
        if (player.visual.GetComponentsInChildren<Renderer>().Length != 17)
            Fail("Cynetra did not preserve all 17 source model parts");

        var startPosition = player.transform.position;
        var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = startPosition + Vector3.right * 2f;
        wall.transform.localScale = new Vector3(0.5f, 4f, 4f);
        // Pushes the new wall transform into physics so queries made by the blink in this same
        // frame see it.
        Physics.SyncTransforms();
        if (!player.TrySyrelorTeleport(Vector3.right))
            Fail("Cynetra's blink did not pass through the test wall");
        // The wall is 0.5 wide and centred 2 units right, so its far face is at wall x + 0.25; the
        // player must land beyond that face and at least 4.2 units from the start.
        if (Vector3.Distance(startPosition, player.transform.position) < 4.2f ||
            player.transform.position.x <= wall.transform.position.x + 0.25f)
            Fail("Cynetra's blink did not pass through the test wall");
        var afterWallPosition = player.transform.position;
        if (!player.TrySyrelorTeleport(Vector3.up) ||
            player.transform.position.y - afterWallPosition.y < 4.2f)
            Fail("Cynetra could not rapidly blink in the full look direction");

        UnityEngine.Object.Destroy(wall);

        // Captured before the decoy and travel phrases and compared after the last one.
        var sharedCountBeforeTravel = PrivatePlayerChat.SharedMessageCount;
        var positionBeforeDecoy = player.transform.position;
        chat.SubmitTextForTest("SNOW");
        // A bare destination must leave the player within 0.05 units of where it was and produce a
        // local reply mentioning TRAVEL TO.
        if (Vector3.Distance(player.transform.position, positionBeforeDecoy) > 0.05f ||
            !chat.LastLocalMessage.Contains("TRAVEL TO", StringComparison.OrdinalIgnoreCase))
            Fail("Cynetra accepted a destination without the required TRAVEL TO phrase");

        chat.SubmitTextForTest("travel to snow");
        if (Vector3.Distance(player.transform.position, chat.snowTravelPosition) > 0.05f)
            Fail("TRAVEL TO SNOW did not fast travel Cynetra");
        chat.SubmitTextForTest("travel to neighborhood");
        if (Vector3.Distance(player.transform.position, chat.neighborhoodTravelPosition) > 0.05f)
            Fail("TRAVEL TO NEIGHBORHOOD did not fast travel Cynetra");
        chat.SubmitTextForTest("travel to main");
        if (Vector3.Distance(player.transform.position, chat.mainTravelPosition) > 0.05f)
            Fail("TRAVEL TO MAIN did not fast travel Cynetra");
        chat.SubmitTextForTest("travel to farm & forest");
        if (Vector3.Distance(player.transform.position, chat.farmForestTravelPosition) > 0.05f)
            Fail("TRAVEL TO FARM&FOREST did not fast travel Cynetra");
        if (PrivatePlayerChat.SharedMessageCount != sharedCountBeforeTravel)
            Fail("Cynetra's private activation or travel phrases leaked into shared chat");

        // Reached only if no earlier check threw.
        Debug.Log("CYNETRA_RUNTIME_VERIFIED modelParts=17 code=1 blink=rapid,3D,noclip travelPhrase=SNOW,NEIGHBORHOOD,MAIN,FARM&FOREST");
    }

    private static void Fail(string message)
    {
        Debug.LogError("CYNETRA_RUNTIME_FAILED " + message);
        // Throwing inside the coroutine ends it, so no later check or success log runs.
        throw new InvalidOperationException(message);
    }
}
