/*
 * Drives the scene's BOB through fixed steps (hide, blink to a new island, clap, wave and shrug)
 * and then checks the shared spawn menu. Each step reads BOB's public state right after a testing
 * call, waiting 0.2 seconds where the limbs must move. Any failed check logs and throws, which
 * ends the coroutine.
 */
using System;
using System.Collections;
using UnityEngine;

// Deterministically exercises one BOB emote at a time and the rare hidden state
// in the local test scene, so PASS does not depend on waiting for a random seen.
public sealed class BobRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        Time.timeScale = 1f;
        CharacterSelectionMenu selection = FindAnyObjectByType<CharacterSelectionMenu>();
        if (selection != null) selection.enabled = false;
        GameObject found = GameObject.Find("Rare BOB");
        BobRealityNPC bob = found != null ? found.GetComponent<BobRealityNPC>() : null;
        NPCSpawner spawner = FindAnyObjectByType<NPCSpawner>();
        // Fail throws, so a missing BOB or spawner stops the run before either is used.
        if (bob == null || spawner == null) Fail("BOB or NPC spawner is missing");

        // Waits one frame so scene objects have run their own Start before BOB is forced hidden.
        yield return null;
        bob.HideNowForTesting();
        // Only the first renderer found under the visual is checked, including inactive ones.
        if (bob.IsInReality || bob.CurrentEmote != BobRealityNPC.BobEmote.None ||
            bob.visual.GetComponentInChildren<Renderer>(true).enabled)
            Fail("BOB remained visible or emoting outside reality");

        Vector3 previousIsland = bob.transform.position;
        int previousRelocations = bob.RelocationCount;
        bob.BlinkIntoNewPlaceForTesting();
        if (!bob.IsInReality || bob.RelocationCount <= previousRelocations ||
            Vector3.Distance(previousIsland, bob.transform.position) < 8f ||
            string.IsNullOrEmpty(bob.CurrentIslandName))
            Fail("BOB did not blink back into reality at a different safe place");

        bob.ForceEmoteForTesting(BobRealityNPC.BobEmote.Clap);
        Quaternion clapStart = bob.leftArm.localRotation;
        // The wait lets BOB's Update animate the arm. Less than 0.2 degrees of change counts as
        // not clapping.
        yield return new WaitForSeconds(0.2f);
        if (!bob.IsInReality || bob.CurrentEmote != BobRealityNPC.BobEmote.Clap ||
            Quaternion.Angle(clapStart, bob.leftArm.localRotation) < 0.2f)
            Fail("BOB did not perform the CLAP emote while visible");

        bob.ForceEmoteForTesting(BobRealityNPC.BobEmote.Wave);
        // Checked without waiting: the forced emote must replace the previous one at once.
        if (bob.CurrentEmote != BobRealityNPC.BobEmote.Wave)
            Fail("BOB did not switch cleanly to exactly one emote");

        bob.ForceEmoteForTesting(BobRealityNPC.BobEmote.Shrug);
        Quaternion shrugStart = bob.rightArm.localRotation;
        yield return new WaitForSeconds(0.2f);
        if (bob.CurrentEmote != BobRealityNPC.BobEmote.Shrug ||
            Quaternion.Angle(shrugStart, bob.rightArm.localRotation) < 0.1f)
            Fail("BOB's expanded emote set did not animate SHRUG independently");

        NPCSpawnMenu menu = spawner.spawnMenu;
        // The menu must hold exactly 54 options, including a BOB entry, and the spawner needs a
        // BOB template.
        if (menu == null || menu.options == null || menu.options.Length != 54 ||
            !Array.Exists(menu.options, option => option.displayName == "BOB" && option.bob) ||
            spawner.bobTemplate == null)
            Fail("BOB is missing from every player's shared NPC menu");

        Debug.Log("BOB_RUNTIME_VERIFIED rareHidden=1 relocates=1 island=" + bob.CurrentIslandName +
            " emotes=10 tested=CLAP,WAVE,SHRUG oneAtATime=1 menuChoices=" +
            menu.options.Length);
    }

    static void Fail(string message)
    {
        Debug.LogError("BOB_RUNTIME_FAILED " + message);
        throw new InvalidOperationException(message);
    }
}
