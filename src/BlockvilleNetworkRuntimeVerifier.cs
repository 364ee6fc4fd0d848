/*
 * Holds a Start coroutine that waits one frame and then ends.
 */
using System.Collections;
using UnityEngine;

public sealed class BlockvilleNetworkRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        yield return null;
    }
}
