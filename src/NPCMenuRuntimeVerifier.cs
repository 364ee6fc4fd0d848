/*
 * Runs a one-time scripted check of two per-player NPC menus. It opens, toggles and closes the
 * menus and spawns a chicken, throwing an exception at the first state that differs from what it
 * expects and logging a pass message otherwise. Every assigned field is used without a null check,
 * so all of them must be set in the scene.
 */
using System;
using System.Collections;
using UnityEngine;

public sealed class NPCMenuRuntimeVerifier : MonoBehaviour
{
    public NPCSpawner spawner;
    public NPCSpawnMenu menu;
    public Transform source;
    public Transform astronaut;
    public PlayerMovementTest sourceMovement;
    public PlayerMovementTest otherMovement;
    public NPCSpawnMenu otherMenu;

    IEnumerator Start()
    {
        // Waiting one frame lets the other components run their Start before any check.
        yield return null;
        // The time scale is captured so later checks can confirm the menus leave it alone; the
        // 0.001 margin absorbs float noise.
        float timeScale = Time.timeScale;

        spawner.ToggleOrSpawnMenu(sourceMovement);
        if (!menu.IsOpen)
        {
            throw new Exception("The NPC menu did not open.");
        }
        if (Mathf.Abs(Time.timeScale - timeScale) > 0.001f)
        {
            throw new Exception("Opening one player's NPC menu changed global time.");
        }
        if (sourceMovement.enabled || !otherMovement.enabled)
        {
            throw new Exception("The first menu did not pause only its owning player.");
        }

        // A null pad puts the second menu in keyboard mode, which frees the cursor.
        otherMenu.Open(otherMovement.transform, null);
        if (!menu.IsOpen || !otherMenu.IsOpen || otherMovement.enabled)
        {
            throw new Exception("Two players could not keep independent NPC menus open.");
        }

        // A second toggle on an open menu is expected to spawn the selection and close it; the
        // frame wait lets the spawned object exist before it is searched for.
        spawner.ToggleOrSpawnMenu(sourceMovement);
        yield return null;
        if (menu.IsOpen || !sourceMovement.enabled || otherMovement.enabled || !otherMenu.IsOpen)
        {
            throw new Exception("Pressing the opening shortcut again did not spawn and close only the first player's menu.");
        }

        NPCWalker walker = FindAnyObjectByType<NPCWalker>();
        if (walker == null || walker.visual == null || walker.visual.name != "Astronaut NPC Visual")
        {
            throw new Exception("The repeated opening shortcut did not spawn the highlighted NPC.");
        }

        otherMenu.CloseMenu();
        if (!otherMovement.enabled || Mathf.Abs(Time.timeScale - timeScale) > 0.001f)
        {
            throw new Exception("Closing the second menu did not restore only its owner.");
        }

        // The chicken check calls the spawner directly rather than going through the menu, and it
        // finds the result by object name.
        spawner.SpawnChicken(source);
        yield return null;
        if (GameObject.Find("Chaos Chicken 1") == null)
        {
            throw new Exception("The Chicken option did not use chicken spawning.");
        }

        Debug.Log("NPC MENU RUNTIME TEST PASSED: repeated P/D-pad-left shortcut spawns selection, two independent menus, owner-only movement pause, global time unchanged, chicken spawn.");
    }
}
