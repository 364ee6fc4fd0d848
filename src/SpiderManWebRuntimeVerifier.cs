/*
 * Holds a player and a rigidbody reference; its start routine waits one frame and ends.
 */
using System.Collections;
using UnityEngine;

public sealed class SpiderManWebRuntimeVerifier : MonoBehaviour
{
    public PlayerMovementTest player;
    public Rigidbody movableTarget;

    private IEnumerator Start()
    {
        yield return null;
    }
}
