/*
 * Runs local split-screen with the keyboard player first in the list. Each frame, pressing the
 * south button on a new gamepad clones that player for the pad, strips the clone's camera tag and
 * listener, opens a character menu and re-tiles the cameras. No one else can join until
 * CharacterChoiceFinished clears the selecting flag. A saved preference lets player one also use a
 * free gamepad, and it is re-applied every frame so newly connected pads are picked up.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Lets every player connect a controller by pressing A and divides the screen.</summary>
public sealed class SplitScreenPlayers : MonoBehaviour
{
    /// <summary>
    /// PlayerPrefs key holding 1 when player one uses a gamepad, and 0 or absent otherwise.
    /// </summary>
    private const string PlayerOneGamepadPreference = "Blockville.PlayerOneGamepad";

    public PlayerMovementTest keyboardPlayer;
    public int maximumPlayers = 4;
    public CharacterSelectionMenu characterSelector;
    public NPCSpawner npcSpawner;
    readonly List<PlayerMovementTest> players = new List<PlayerMovementTest>();
    bool selectingCharacter;

    public static bool PlayerOneGamepadEnabled =>
        PlayerPrefs.GetInt(PlayerOneGamepadPreference, 0) != 0;

    public static void SetPlayerOneGamepadEnabled(bool enabled)
    {
        PlayerPrefs.SetInt(PlayerOneGamepadPreference, enabled ? 1 : 0);
        PlayerPrefs.Save();
        // Every live instance re-applies the setting at once rather than on its next Update.
        foreach (SplitScreenPlayers splitScreenPlayers in
                 FindObjectsByType<SplitScreenPlayers>(FindObjectsSortMode.None))
            splitScreenPlayers.RefreshPlayerOneGamepadAssignment();
    }

    void Start()
    {
        if (keyboardPlayer == null) return;
        players.Add(keyboardPlayer);
        RefreshPlayerOneGamepadAssignment();
        if (npcSpawner != null) npcSpawner.EnsureMenuForPlayer(keyboardPlayer, 1);
        // With a selector present, the first player counts as choosing, which blocks joins until
        // CharacterChoiceFinished.
        selectingCharacter = characterSelector != null;
        UpdateViewports();
    }

    void Update()
    {
        if (keyboardPlayer == null) return;
        RefreshPlayerOneGamepadAssignment();
        if (selectingCharacter) return;
        HandleSpawnShortcuts();
        // No join while paused: the new player's choice would start time behind the pause menu.
        if (BlockyPauseMenu.GameplayInputLocked) return;
        foreach (Gamepad pad in Gamepad.all)
        {
            // At most one player joins per frame, because a join returns at the end of the loop.
            if (players.Count >= maximumPlayers) return;
            if (!pad.buttonSouth.wasPressedThisFrame || IsJoined(pad)) continue;
            // Clones line up to the right: with one player already in, the new one appears 3.5
            // units right of the keyboard player.
            Vector3 spawn = keyboardPlayer.transform.position + Vector3.right * (2f + players.Count * 1.5f);
            GameObject clonedObject = Instantiate(keyboardPlayer.gameObject, spawn, Quaternion.identity);
            clonedObject.name = "Controller Player " + (players.Count + 1);
            PlayerMovementTest clone = clonedObject.GetComponent<PlayerMovementTest>();
            clone.AssignGamepad(pad);
            clone.enabled = false;
            Camera cloneCamera = clonedObject.GetComponentInChildren<Camera>();
            if (cloneCamera != null)
            {
                // The clone copied the original camera's tag and audio listener; dropping both
                // leaves one tagged camera and one active listener.
                cloneCamera.tag = "Untagged";
                AudioListener listener = cloneCamera.GetComponent<AudioListener>();
                if (listener != null) listener.enabled = false;
            }
            players.Add(clone);
            // Menu and selection slots count from 1 in join order, so the second player gets 2.
            if (npcSpawner != null) npcSpawner.EnsureMenuForPlayer(clone, players.Count);
            UpdateViewports();
            selectingCharacter = true;
            CharacterSelectionMenu.CreateForPlayer(characterSelector, clone, this, players.Count);
            return;
        }
    }

    void HandleSpawnShortcuts()
    {
        if (npcSpawner == null) return;
        foreach (PlayerMovementTest player in players)
        {
            // Only gamepad users are handled here, and an open private chat takes precedence over
            // the d-pad press.
            if (player == null || player.AssignedGamepad == null) continue;
            PrivatePlayerChat chat = player.GetComponent<PrivatePlayerChat>();
            if (chat != null && chat.IsOpen) continue;
            if (player.AssignedGamepad.dpad.left.wasPressedThisFrame) npcSpawner.ToggleOrSpawnMenu(player);
        }
    }

    public void CharacterChoiceFinished(CharacterSelectionMenu menu)
    {
        selectingCharacter = false;
    }

    bool IsJoined(Gamepad pad)
    {
        foreach (PlayerMovementTest player in players)
        {
            if (player != null && player.AssignedGamepad == pad) return true;
        }
        return false;
    }

    void RefreshPlayerOneGamepadAssignment()
    {
        if (keyboardPlayer == null) return;
        if (!PlayerOneGamepadEnabled)
        {
            if (keyboardPlayer.AssignedGamepad != null) keyboardPlayer.AssignGamepad(null);
            return;
        }
        // An assigned pad is kept. Otherwise player one takes the first connected pad no clone
        // holds, or none if all are taken.
        if (keyboardPlayer.AssignedGamepad != null) return;
        foreach (Gamepad pad in Gamepad.all)
        {
            if (IsJoined(pad)) continue;
            keyboardPlayer.AssignGamepad(pad);
            break;
        }
    }

    void UpdateViewports()
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i] == null) continue;
            Camera camera = players[i].GetComponentInChildren<Camera>();
            if (camera == null) continue;
            // One player fills the screen and two split it left and right. Three or four use
            // quadrants: index 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right.
            if (players.Count == 1) camera.rect = new Rect(0f, 0f, 1f, 1f);
            else if (players.Count == 2) camera.rect = new Rect(i * 0.5f, 0f, 0.5f, 1f);
            else camera.rect = new Rect((i % 2) * 0.5f, i < 2 ? 0.5f : 0f, 0.5f, 0.5f);
        }
    }

    void OnGUI()
    {
        if (players.Count >= maximumPlayers || selectingCharacter) return;
        GUI.Box(new Rect(Screen.width - 265, 12, 250, 38), "Press A on a controller to join");
    }
}
