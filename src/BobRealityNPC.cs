/*
 * Keeps BOB cycling between hidden and visible on random timers. When a timer runs out, Update
 * flips the state, and each timed return to view moves him to a flat surface on a randomly named
 * island and rolls one random emote. A presence value eases toward the target state each frame,
 * scaling the visual and switching renderers and colliders, while AnimateEmote poses the limbs on
 * top of their bind rotations. As a network replica the timer stops and ApplyNetworkState drives
 * the state, while the testing methods jump straight to a state without the fade.
 */
using UnityEngine;

// BOB is intentionally quiet, very rare, and present in every world. When he
// appears, one emote runs for its full short duration, so games cannot be
// polluted by constant animation or by many emotes at once.
public sealed class BobRealityNPC : MonoBehaviour
{
    /// <summary>
    /// Values 1 through 10 are the emotes SetReality can roll. None is used while hidden, or when a
    /// replica is given 0.
    /// </summary>
    public enum BobEmote
    {
        None = 0, Clap = 1, Wave = 2, Think = 3, Cheer = 4, Dance = 5,
        Shrug = 6, Point = 7, Bow = 8, Laugh = 9, Salute = 10
    }

    public bool IsInReality { get; private set; }
    public BobEmote CurrentEmote { get; private set; }
    public int AppearanceCount { get; private set; }
    public int RelocationCount { get; private set; }
    public string CurrentIslandName { get; private set; }

    /// <summary>
    /// Durations in seconds. SetReality draws each hidden or visible period uniformly between the
    /// two values of its pair.
    /// </summary>
    public float minimumHiddenTime = 28f;
    public float maximumHiddenTime = 75f;
    public float minimumVisibleTime = 7f;
    public float maximumVisibleTime = 14f;
    public Transform visual;
    public Transform body;
    public Transform head;
    public Transform leftArm;
    public Transform rightArm;
    public Transform leftLeg;
    public Transform rightLeg;
    /// <summary>
    /// Cached once in Awake, so renderers or colliders added later are not switched by the fade.
    /// Renderers come only from the visual, while colliders come from the whole object.
    /// </summary>
    Renderer[] renderers;
    Collider[] colliders;
    Quaternion bodyBind, headBind, leftArmBind, rightArmBind, leftLegBind, rightLegBind;
    Vector3 visualScale;
    /// <summary>
    /// stateTimer counts down to the next flip. presence runs from 0 when hidden to 1 when fully
    /// shown.
    /// </summary>
    float stateTimer, presence;
    /// <summary>
    /// initialized keeps Start from hiding BOB again after a testing call has already set a state.
    /// </summary>
    bool initialized, networkReplica;

    void Awake()
    {
        renderers = visual != null ? visual.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
        colliders = GetComponentsInChildren<Collider>(true);
        visualScale = visual != null ? visual.localScale : Vector3.one;
        bodyBind = R(body); headBind = R(head);
        leftArmBind = R(leftArm); rightArmBind = R(rightArm);
        leftLegBind = R(leftLeg); rightLegBind = R(rightLeg);
    }

    void Start()
    {
        if (initialized) return;
        initialized = true;
        // Every BOB begins hidden with a fresh hidden timer, so with the default ranges his first
        // appearance comes after 28 to 75 seconds.
        SetReality(false, false, false);
    }

    void Update()
    {
        if (!networkReplica)
        {
            stateTimer -= Time.deltaTime;
            // A flip to visible counts an appearance and relocates. A flip to hidden ignores both
            // flags.
            if (stateTimer <= 0f) { bool next = !IsInReality; SetReality(next, true, next); }
        }
        // At 7.5 per second, a full fade in or out takes about 0.13 seconds.
        presence = Mathf.MoveTowards(presence, IsInReality ? 1f : 0f, Time.deltaTime * 7.5f);
        if (visual != null)
        {
            // SmoothStep eases the scale from 2% at presence 0 to full size at 1. For example,
            // presence 0.5 gives 0.02 + 0.98 × 0.5 = 0.51.
            float scale = Mathf.SmoothStep(0.02f, 1f, presence);
            visual.localScale = visualScale * scale;
        }
        // While fading out, BOB stays drawn and solid until presence falls to 0.015, so the shrink
        // is seen before he vanishes.
        bool shouldShow = presence > 0.015f || IsInReality;
        foreach (Renderer renderer in renderers) renderer.enabled = shouldShow;
        foreach (Collider collider in colliders) collider.enabled = shouldShow;
        AnimateEmote();
    }

    public void SetNetworkReplica(bool value) { networkReplica = value; }

    /// <summary>
    /// Presence is left alone, so Update still fades a replica in or out. A hidden state always
    /// carries None, and visible emotes are clamped to 0 through 10.
    /// </summary>
    public void ApplyNetworkState(bool visible, int emote)
    {
        networkReplica = true;
        IsInReality = visible;
        CurrentEmote = (BobEmote)(visible ? Mathf.Clamp(emote, 0, 10) : 0);
    }

    /// <summary>
    /// Shows BOB in place without relocating and counts an appearance. It skips the fade by forcing
    /// presence and scale to full at once.
    /// </summary>
    public void ShowNow()
    {
        initialized = true;
        SetReality(true, true, false);
        presence = 1f;
        if (visual != null) visual.localScale = visualScale;
        foreach (Renderer renderer in renderers) renderer.enabled = true;
        foreach (Collider collider in colliders) collider.enabled = true;
    }

    public void HideNowForTesting()
    {
        initialized = true;
        SetReality(false, false, false);
        presence = 0f;
        if (visual != null) visual.localScale = visualScale * 0.02f;
        foreach (Renderer renderer in renderers) renderer.enabled = false;
        foreach (Collider collider in colliders) collider.enabled = false;
    }

    /// <summary>
    /// ShowNow rolls a random emote first, and this assignment replaces it, so only the given emote
    /// runs.
    /// </summary>
    public void ForceEmoteForTesting(BobEmote emote)
    {
        ShowNow();
        CurrentEmote = emote;
    }

    public void BlinkIntoNewPlaceForTesting()
    {
        initialized = true;
        SetReality(true, true, true);
        presence = 1f;
        if (visual != null) visual.localScale = visualScale;
        foreach (Renderer renderer in renderers) renderer.enabled = true;
        foreach (Collider collider in colliders) collider.enabled = true;
    }

    /// <summary>
    /// Each call restarts the timer for the new state. A visible call always rolls an emote from 1
    /// to 10, because the integer Random.Range excludes 11.
    /// </summary>
    void SetReality(bool visible, bool countAppearance, bool relocate = false)
    {
        IsInReality = visible;
        if (visible)
        {
            if (relocate) RelocateToRareLocation();
            if (countAppearance) AppearanceCount++;
            stateTimer = Random.Range(minimumVisibleTime, maximumVisibleTime);
            CurrentEmote = (BobEmote)Random.Range(1, 11);
        }
        else
        {
            stateTimer = Random.Range(minimumHiddenTime, maximumHiddenTime);
            CurrentEmote = BobEmote.None;
        }
    }

    /// <summary>
    /// Makes up to 40 random picks. A pick is skipped when the named object is absent or inactive,
    /// has no usable surface, or lies within 8 metres of the current spot. If every attempt fails,
    /// BOB stays put and the island name and relocation count are unchanged.
    /// </summary>
    void RelocateToRareLocation()
    {
        string[] names = { "Green Movement Test Platform", "Neighborhood Island",
            "Snowy Tundra Island", "Desert Island", "Farm and Forest Island",
            "Floating Island", "Blockville City" };
        Vector3 previous = transform.position;
        for (int attempt = 0; attempt < 40; attempt++)
        {
            string name = names[Random.Range(0, names.Length)];
            GameObject island = GameObject.Find(name);
            if (island == null) continue;
            if (!TryFindSurface(island.transform, out Vector3 point)) continue;
            if (Vector3.Distance(previous, point) < 8f) continue;
            transform.position = point;
            transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            CurrentIslandName = name;
            RelocationCount++;
            // Pushes the new transform into physics at once, so colliders and raycasts in this
            // frame see BOB at the new point.
            Physics.SyncTransforms();
            return;
        }
    }

    /// <summary>
    /// Only enabled, non-trigger colliders without a Rigidbody whose bounds exceed 2 on both X and
    /// Z count. With none, the loop never runs and false is returned.
    /// </summary>
    static bool TryFindSurface(Transform island, out Vector3 point)
    {
        Collider[] colliders = island.GetComponentsInChildren<Collider>(true);
        System.Collections.Generic.List<Collider> large =
            new System.Collections.Generic.List<Collider>();
        foreach (Collider collider in colliders)
        {
            if (!collider.enabled || collider.isTrigger || collider.attachedRigidbody != null) continue;
            if (collider.bounds.size.x <= 2f || collider.bounds.size.z <= 2f) continue;
            large.Add(collider);
        }
        for (int attempt = 0; attempt < 20 && large.Count > 0; attempt++)
        {
            Bounds bounds = large[Random.Range(0, large.Count)].bounds;
            // The ray starts 18 above the chosen bounds, inside the middle 80% of its width and
            // depth. It reaches 45 past the bounds' height, ending 27 below their bottom.
            Vector3 origin = new Vector3(
                Random.Range(bounds.min.x + bounds.size.x * .1f, bounds.max.x - bounds.size.x * .1f),
                bounds.max.y + 18f,
                Random.Range(bounds.min.z + bounds.size.z * .1f, bounds.max.z - bounds.size.z * .1f));
            RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down,
                bounds.size.y + 45f, ~0, QueryTriggerInteraction.Ignore);
            // RaycastAll returns hits in no set order, so they are sorted nearest first to reach
            // the top surface.
            System.Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));
            foreach (RaycastHit hit in hits)
            {
                // This matches only when the island object is itself a root of the hierarchy.
                if (hit.collider.transform.root != island) continue;
                // A normal y of at least 0.65 allows slopes up to about 49 degrees. Steeper faces
                // and moving bodies are passed over in favour of a deeper hit.
                if (hit.normal.y < .65f || hit.collider.attachedRigidbody != null) continue;
                point = hit.point; return true;
            }
        }
        point = default(Vector3); return false;
    }

    void AnimateEmote()
    {
        // Every frame starts from the bind pose, so a switched or ended emote leaves no leftover
        // rotation.
        SetR(body, bodyBind); SetR(head, headBind);
        SetR(leftArm, leftArmBind); SetR(rightArm, rightArmBind);
        SetR(leftLeg, leftLegBind); SetR(rightLeg, rightLegBind);
        if (!IsInReality || CurrentEmote == BobEmote.None) return;
        float t = Time.time;
        switch (CurrentEmote)
        {
            case BobEmote.Clap:
                // The absolute sine runs from 0 to 1 twice per sine cycle, giving one clap about
                // every 0.48 seconds.
                float clap = Mathf.Abs(Mathf.Sin(t * 6.5f));
                SetR(leftArm, leftArmBind * Quaternion.Euler(72f * clap, 0f, -48f - 28f * clap));
                SetR(rightArm, rightArmBind * Quaternion.Euler(72f * clap, 0f, 48f + 28f * clap));
                break;
            case BobEmote.Wave:
                SetR(rightArm, rightArmBind * Quaternion.Euler(0f, Mathf.Sin(t * 8f) * 24f, 145f));
                SetR(head, headBind * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 3f) * 5f));
                break;
            case BobEmote.Think:
                SetR(rightArm, rightArmBind * Quaternion.Euler(-42f, 0f, 132f));
                SetR(head, headBind * Quaternion.Euler(0f, 0f, -12f + Mathf.Sin(t * 2f) * 3f));
                break;
            case BobEmote.Cheer:
                SetR(leftArm, leftArmBind * Quaternion.Euler(0f, 0f, -155f + Mathf.Sin(t * 5f) * 8f));
                SetR(rightArm, rightArmBind * Quaternion.Euler(0f, 0f, 155f - Mathf.Sin(t * 5f) * 8f));
                break;
            case BobEmote.Dance:
                SetR(body, bodyBind * Quaternion.Euler(0f, Mathf.Sin(t * 4f) * 18f, Mathf.Sin(t * 8f) * 7f));
                SetR(leftArm, leftArmBind * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 5f) * 65f));
                SetR(rightArm, rightArmBind * Quaternion.Euler(0f, 0f, -Mathf.Sin(t * 5f) * 65f));
                SetR(leftLeg, leftLegBind * Quaternion.Euler(Mathf.Sin(t * 5f) * 20f, 0f, 0f));
                SetR(rightLeg, rightLegBind * Quaternion.Euler(-Mathf.Sin(t * 5f) * 20f, 0f, 0f));
                break;
            case BobEmote.Shrug:
                SetR(leftArm, leftArmBind * Quaternion.Euler(-18f, 0f, -72f + Mathf.Sin(t * 4f) * 6f));
                SetR(rightArm, rightArmBind * Quaternion.Euler(-18f, 0f, 72f - Mathf.Sin(t * 4f) * 6f));
                SetR(head, headBind * Quaternion.Euler(0f, 0f, Mathf.Sin(t * 2.5f) * 8f));
                break;
            case BobEmote.Point:
                SetR(rightArm, rightArmBind * Quaternion.Euler(88f, 0f, 12f));
                SetR(head, headBind * Quaternion.Euler(0f, 18f, 0f));
                break;
            case BobEmote.Bow:
                // The shifted sine maps to 0..1, so the body bows between 0 and 38 degrees and
                // never leans back.
                float bow = (Mathf.Sin(t * 2.2f) + 1f) * 0.5f;
                SetR(body, bodyBind * Quaternion.Euler(38f * bow, 0f, 0f));
                SetR(head, headBind * Quaternion.Euler(18f * bow, 0f, 0f));
                SetR(leftArm, leftArmBind * Quaternion.Euler(-20f * bow, 0f, 0f));
                SetR(rightArm, rightArmBind * Quaternion.Euler(-20f * bow, 0f, 0f));
                break;
            case BobEmote.Laugh:
                float laugh = Mathf.Abs(Mathf.Sin(t * 7f));
                SetR(body, bodyBind * Quaternion.Euler(-8f * laugh, 0f, Mathf.Sin(t * 7f) * 4f));
                SetR(leftArm, leftArmBind * Quaternion.Euler(55f, 0f, -38f - laugh * 16f));
                SetR(rightArm, rightArmBind * Quaternion.Euler(55f, 0f, 38f + laugh * 16f));
                SetR(head, headBind * Quaternion.Euler(-10f * laugh, 0f, 0f));
                break;
            case BobEmote.Salute:
                SetR(rightArm, rightArmBind * Quaternion.Euler(-26f, 0f, 142f + Mathf.Sin(t * 4f) * 4f));
                SetR(head, headBind * Quaternion.Euler(0f, 0f, -5f));
                break;
        }
    }

    /// <summary>
    /// Missing limbs read as identity and are never written, so a partial rig still animates.
    /// </summary>
    static Quaternion R(Transform value) { return value != null ? value.localRotation : Quaternion.identity; }
    static void SetR(Transform value, Quaternion rotation) { if (value != null) value.localRotation = rotation; }
}
