using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Street furniture, such as the snowman, that a car or the ocean knocks apart. Its direct children
/// fly off as loose pieces and, after a few seconds, glide back and snap into their authored
/// places, as a broken chicken does. Enabled props are listed in ActiveProps for the cars' sweeps.
/// </summary>
public sealed class BreakableStreetProp : MonoBehaviour
{
    private sealed class PieceState
    {
        public Transform part;
        public Vector3 localPosition;
        public Quaternion localRotation;
        public Vector3 localScale;
        public Rigidbody body;
        public BoxCollider collider;
    }

    private static readonly List<BreakableStreetProp> activeProps = new List<BreakableStreetProp>();

    /// <summary>
    /// A copy of the list, so a prop may break, or be disabled, while callers walk it.
    /// </summary>
    public static IEnumerable<BreakableStreetProp> ActiveProps { get { return activeProps.ToArray(); } }

    public float rebuildDelay = 4f;
    public float pieceMass = 0.5f;

    public bool IsBroken { get; private set; }
    public int BreakCount { get; private set; }
    public int RebuildCount { get; private set; }

    private void OnEnable() { activeProps.Add(this); }
    private void OnDisable() { activeProps.Remove(this); }

    /// <summary>
    /// Breaks the prop when the car's swept bounds for this physics step meet the prop's bounds.
    /// </summary>
    public void CheckCarBounds(Bounds sweptBounds, Vector3 impact)
    {
        if (IsBroken) return;
        if (sweptBounds.Intersects(PropBounds())) BreakApart(impact);
    }

    public void BreakApart(Vector3 impact)
    {
        if (IsBroken) return;
        IsBroken = true;
        BreakCount++;
        StartCoroutine(BreakAndRebuild(impact));
    }

    private Bounds PropBounds()
    {
        Renderer[] renderers = GetComponentsInChildren<Renderer>();
        if (renderers.Length == 0) return new Bounds(transform.position, Vector3.one);
        Bounds bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }

    private IEnumerator BreakAndRebuild(Vector3 impact)
    {
        // The prop's own collider stands aside so the pieces and the car pass through its place.
        Collider ownCollider = GetComponent<Collider>();
        if (ownCollider != null) ownCollider.enabled = false;

        List<PieceState> pieces = new List<PieceState>();
        List<Transform> children = new List<Transform>();
        // Copied first: unparenting a part changes the child list being walked.
        foreach (Transform child in transform) children.Add(child);
        foreach (Transform part in children)
        {
            PieceState state = new PieceState
            {
                part = part,
                localPosition = part.localPosition,
                localRotation = part.localRotation,
                localScale = part.localScale
            };
            part.SetParent(null, true);
            state.collider = part.gameObject.AddComponent<BoxCollider>();
            MeshFilter mesh = part.GetComponent<MeshFilter>();
            if (mesh != null && mesh.sharedMesh != null)
            {
                state.collider.center = mesh.sharedMesh.bounds.center;
                state.collider.size = mesh.sharedMesh.bounds.size;
            }
            state.body = part.gameObject.AddComponent<Rigidbody>();
            state.body.mass = pieceMass;
            BlockvilleBrokenPiece.Prepare(part.gameObject, state.body);
            Vector3 launch = (part.position - transform.position).normalized + Random.insideUnitSphere;
            // Every piece leaves upward at 2 m/s or more, pushed on by part of the impact.
            launch.y = Mathf.Abs(launch.y) + 2f;
            state.body.linearVelocity = impact * 0.45f + launch;
            state.body.angularVelocity = Random.insideUnitSphere * 6f;
            pieces.Add(state);
        }

        yield return new WaitForSeconds(rebuildDelay);

        List<Vector3> startPositions = new List<Vector3>();
        List<Quaternion> startRotations = new List<Quaternion>();
        foreach (PieceState state in pieces)
        {
            // Frozen, non-colliding pieces let the glide below move them without physics fighting it.
            state.body.linearVelocity = Vector3.zero;
            state.body.angularVelocity = Vector3.zero;
            state.body.isKinematic = true;
            state.body.detectCollisions = false;
            state.collider.enabled = false;
            startPositions.Add(state.part.position);
            startRotations.Add(state.part.rotation);
        }

        const float rebuild = 0.9f;
        for (float elapsed = 0f; elapsed < rebuild; elapsed += Time.deltaTime)
        {
            float t = Mathf.SmoothStep(0f, 1f, elapsed / rebuild);
            for (int i = 0; i < pieces.Count; i++)
            {
                PieceState state = pieces[i];
                state.part.position = Vector3.Lerp(startPositions[i], transform.TransformPoint(state.localPosition), t);
                state.part.rotation = Quaternion.Slerp(startRotations[i], transform.rotation * state.localRotation, t);
            }
            yield return null;
        }

        foreach (PieceState state in pieces)
        {
            BlockvilleBrokenPiece physicsPiece = state.part.GetComponent<BlockvilleBrokenPiece>();
            if (physicsPiece != null) physicsPiece.RestoreLayers();
            Destroy(state.body);
            Destroy(state.collider);
            state.part.SetParent(transform, false);
            state.part.localPosition = state.localPosition;
            state.part.localRotation = state.localRotation;
            state.part.localScale = state.localScale;
        }
        if (ownCollider != null) ownCollider.enabled = true;
        IsBroken = false;
        RebuildCount++;
    }
}
