using System.Collections;
using UnityEngine;

/// <summary>Play-mode verification that the authored police and robber actors survive a play-mode reload.</summary>
public sealed class PoliceRobberRuntimeVerifier : MonoBehaviour
{
    public NPCWalker police;
    public NPCWalker robberNpc;
    public PlayerMovementTest robberPlayer;

    private IEnumerator Start()
    {
        // Waiting one frame lets the reloaded scene finish starting before the actors are looked
        // up.
        yield return null;
        // Inspector references take priority. Only missing ones fall back to these exact object
        // names.
        if (police == null) police = GameObject.Find("Police NPC")?.GetComponent<NPCWalker>();
        if (robberNpc == null) robberNpc = GameObject.Find("Robber NPC")?.GetComponent<NPCWalker>();
        if (robberPlayer == null) robberPlayer = GameObject.Find("Robber Player")?.GetComponent<PlayerMovementTest>();
        if (police == null || robberNpc == null || robberPlayer == null)
            throw new System.Exception("Police/Robber runtime actors were lost during the play-mode reload.");
        // Disabling the component prevents post-reload input/pathfinding evolution.
        police.enabled = false; robberNpc.enabled = false; robberPlayer.enabled = false;
    }
}
