/*
 * Runs the intro from start to main menu as one coroutine chain. Start calls BuildStage, fades in,
 * runs the drag and drop steps in turn, and fades out. It then hides the stage and lets Unity's
 * splash screen draw until it finishes. `fadeAlpha` is shared between Fade, which writes it, and
 * OnGUI, which draws a black overlay with it. BuildStage records limb rest rotations that
 * AnimateDragging and RestorePose use later, so it must run first. A second class waits for the
 * CynetraBroke and MadeWithUnityShown flags within real-time deadlines and checks that the main
 * menu scene loads.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

/// <summary>
/// First-run cutscene. A dedicated orthographic camera shows Cynetra dragging
/// the MODS half of the logo into place, drops the SOLSARIX half onto Cynetra so he
/// breaks apart, then hands over to Unity's splash screen before loading the
/// main menu scene.
/// </summary>
public sealed class SolsarixModsStartup : MonoBehaviour
{
    /// <summary>
    /// Public so the verifier compares the loaded scene against the same name.
    /// </summary>
    public const string MainMenuScene = "BlockvilleMainMenu";

    static readonly Color Background = new Color32(29, 32, 34, 255);

    public GameObject cynetraPrefab;
    public Texture2D logoTexture;
    public bool CynetraBroke { get; private set; }
    public bool MadeWithUnityShown { get; private set; }

    Camera splashCamera;
    Transform cynetra;
    Transform solsarix;
    Transform mods;
    Transform leftArm, rightArm, leftLeg, rightLeg;
    readonly Dictionary<Transform, Quaternion> restRotations = new Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Starts fully black, so nothing shows before the first fade-in frame.
    /// </summary>
    float fadeAlpha = 1f;

    IEnumerator Start()
    {
        BuildStage();
        yield return Fade(1f, 0f, 0.65f);
        yield return DragModsIntoPlace();
        yield return new WaitForSeconds(0.28f);
        yield return DropSolsarixAndBreakCynetra();
        yield return new WaitForSeconds(1.05f);
        yield return Fade(0f, 1f, 0.55f);
        MadeWithUnityShown = true;
        // A zero culling mask hides every stage object, so only the black background and the
        // splash screen show. The overlay is cleared so it does not cover the splash.
        splashCamera.cullingMask = 0;
        splashCamera.backgroundColor = Color.black;
        fadeAlpha = 0f;
        SplashScreen.Begin();
        // SplashScreen.Draw is called every frame until Unity reports the splash finished; only
        // then is the menu loaded.
        while (!SplashScreen.isFinished)
        {
            SplashScreen.Draw();
            yield return null;
        }
        SceneManager.LoadScene(MainMenuScene);
    }

    void BuildStage()
    {
        // Throwing here ends Start before any fade, so the menu is never loaded.
        if (cynetraPrefab == null || logoTexture == null)
            throw new MissingReferenceException("SOLSARIX MODS startup needs the Cynetra prefab and company logo texture.");

        RenderSettings.ambientLight = new Color(0.62f, 0.64f, 0.68f);
        GameObject camObject = new GameObject("SOLSARIX MODS Splash Camera");
        splashCamera = camObject.AddComponent<Camera>();
        splashCamera.orthographic = true;
        // An orthographic size of 5.15 shows 10.3 units of height, from y -5.15 to 5.15.
        splashCamera.orthographicSize = 5.15f;
        splashCamera.clearFlags = CameraClearFlags.SolidColor;
        splashCamera.backgroundColor = Background;
        camObject.transform.position = new Vector3(0f, 0f, -10f);
        camObject.AddComponent<AudioListener>();
        Light light = new GameObject("Splash Key Light").AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = 1.18f;
        light.shadows = LightShadows.Soft;
        light.transform.rotation = Quaternion.Euler(35f, -30f, 0f);

        // The collider has no renderer. Its top sits at y -3.52, just under Cynetra's feet at -3.5,
        // and it catches the broken pieces.
        GameObject floor = new GameObject("Invisible Cynetra Break Floor");
        floor.transform.position = new Vector3(0f, -3.62f, 0f);
        floor.AddComponent<BoxCollider>().size = new Vector3(30f, 0.2f, 8f);

        // SOLSARIX on top is the top half of the logo texture; MODS below is its
        // bottom half and is the piece dragged into place first.
        solsarix = MakeLogoPiece("SOLSARIX (falling logo piece)", 0.5f, 1f).transform;
        mods = MakeLogoPiece("MODS (dragged logo piece)", 0f, 0.5f).transform;
        // SOLSARIX starts at y 6.3, above the top edge at 5.15, so it falls in from off screen.
        solsarix.position = new Vector3(0f, 6.3f, 1.25f);
        mods.position = new Vector3(-8.2f, -1.18f, 1.25f);

        cynetra = Object.Instantiate(cynetraPrefab).transform;
        cynetra.name = "Cynetra - SOLSARIX MODS Intro";
        cynetra.position = new Vector3(-5.65f, -3.5f, 0f);
        cynetra.rotation = Quaternion.Euler(0f, 90f, 0f);
        // The 0.14 scale is what the collider sizing in BreakCynetra works back from.
        cynetra.localScale = Vector3.one * 0.14f;
        // The prefab's own scripts and physics must not move Cynetra while the tweens drive him.
        // BreakCynetra later adds new colliders and bodies to each limb.
        foreach (Behaviour component in cynetra.GetComponentsInChildren<Behaviour>(true)) component.enabled = false;
        // Destroy is deferred to the end of the frame, but the disabled behaviours already stop
        // the prefab acting right away.
        foreach (Collider collider in cynetra.GetComponentsInChildren<Collider>(true)) Destroy(collider);
        foreach (Rigidbody body in cynetra.GetComponentsInChildren<Rigidbody>(true)) Destroy(body);
        leftArm = FindDeep(cynetra, "L_Arm"); rightArm = FindDeep(cynetra, "R_Arm");
        leftLeg = FindDeep(cynetra, "L_Leg"); rightLeg = FindDeep(cynetra, "R_Leg");
        // Rest rotations must be stored before any animation, because RotateFromRest offsets from
        // them and skips limbs that were not stored.
        Remember(leftArm); Remember(rightArm); Remember(leftLeg); Remember(rightLeg);
    }

    GameObject MakeLogoPiece(string name, float uvBottom, float uvTop)
    {
        // Each piece is 7 units wide, and its height keeps the aspect ratio of its texture slice.
        // Example: a 1024×512 texture cut in half gives 7 × 512 × 0.5 / 1024 = 1.75 units.
        float fullHeight = 7f * logoTexture.height * (uvTop - uvBottom) / logoTexture.width;
        Mesh mesh = new Mesh { name = name + " Mesh" };
        mesh.vertices = new[] {
            new Vector3(-3.5f, -fullHeight * .5f, 0), new Vector3(3.5f, -fullHeight * .5f, 0),
            new Vector3(-3.5f, fullHeight * .5f, 0), new Vector3(3.5f, fullHeight * .5f, 0) };
        mesh.uv = new[] { new Vector2(0, uvBottom), new Vector2(1, uvBottom), new Vector2(0, uvTop), new Vector2(1, uvTop) };
        // Both triangles wind clockwise as seen from the camera at negative z, so the front face
        // shows.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateBounds();
        GameObject quad = new GameObject(name);
        quad.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Falls back to the sprite shader when the unlit texture shader is not found.
        var material = new Material(Shader.Find("Unlit/Texture") ?? Shader.Find("Sprites/Default"))
        { mainTexture = logoTexture };
        quad.AddComponent<MeshRenderer>().sharedMaterial = material;
        return quad;
    }

    IEnumerator DragModsIntoPlace()
    {
        // Cynetra and MODS both travel 8.2 units on the same easing, so the 2.55-unit gap between
        // them holds and he appears to pull it.
        Vector3 cynetraStart = cynetra.position, cynetraEnd = new Vector3(2.55f, cynetraStart.y, cynetraStart.z);
        Vector3 modsStart = mods.position, modsEnd = new Vector3(0f, -1.18f, modsStart.z);
        float elapsed = 0f;
        while (elapsed < 3.2f)
        {
            elapsed += Time.deltaTime;
            // The clamp makes the last frame land exactly on the end positions, even if elapsed
            // passes 3.2.
            float amount = Mathf.Clamp01(elapsed / 3.2f);
            float eased = Mathf.SmoothStep(0f, 1f, amount);
            cynetra.position = Vector3.LerpUnclamped(cynetraStart, cynetraEnd, eased);
            mods.position = Vector3.LerpUnclamped(modsStart, modsEnd, eased);
            // The limb swing runs on raw elapsed time, not the eased value, so the stride stays
            // even while the movement speeds up and slows down.
            AnimateDragging(elapsed);
            yield return null;
        }
        // Limbs go back to rest so Cynetra stands still before the drop.
        RestorePose();
    }

    void AnimateDragging(float time)
    {
        // Legs swing ±30 degrees in opposite phase at 8.5 radians per second. Arms stay raised at
        // 55 degrees with a small swing of ±5.4.
        float wave = Mathf.Sin(time * 8.5f) * 30f;
        RotateFromRest(leftLeg, wave); RotateFromRest(rightLeg, -wave);
        RotateFromRest(leftArm, 55f + wave * .18f); RotateFromRest(rightArm, 55f - wave * .18f);
    }

    IEnumerator DropSolsarixAndBreakCynetra()
    {
        Vector3 start = solsarix.position, finish = new Vector3(0f, 0.47f, start.z);
        float elapsed = 0f;
        while (elapsed < 0.72f)
        {
            elapsed += Time.deltaTime;
            float amount = Mathf.Clamp01(elapsed / 0.72f);
            // Squaring the progress makes the fall start slowly and speed up, like gravity.
            solsarix.position = Vector3.LerpUnclamped(start, finish, amount * amount);
            yield return null;
        }

        BreakCynetra();
        Vector3 impact = solsarix.position;
        elapsed = 0f;
        while (elapsed < 0.18f)
        {
            elapsed += Time.deltaTime;
            // Half a sine wave lifts the logo by up to 0.12 units at 0.09 s and brings it back to
            // zero.
            float bounce = Mathf.Sin(elapsed / 0.18f * Mathf.PI) * 0.12f;
            solsarix.position = impact + Vector3.up * bounce;
            yield return null;
        }
        // This snaps the logo exactly back to the impact point, whatever the last frame's bounce.
        solsarix.position = impact;
    }

    void BreakCynetra()
    {
        // The flag makes a second call do nothing, because the pieces have already been moved out
        // and Cynetra destroyed.
        if (CynetraBroke || cynetra == null) return;
        CynetraBroke = true;
        GameObject fragments = new GameObject("Broken Cynetra Pieces");
        string[] pieces = { "Body", "Head", "L_Arm", "R_Arm", "L_Leg", "R_Leg" };
        for (int i = 0; i < pieces.Length; i++)
        {
            Transform piece = FindDeep(cynetra, pieces[i]);
            // A missing part is skipped, so a prefab without it still breaks.
            if (piece == null) continue;
            // Bounds are taken in world space before reparenting, from all renderers under the
            // part.
            Bounds bounds = RendererBounds(piece.gameObject);
            // Pieces move under a new root so they survive Cynetra being destroyed below.
            piece.SetParent(fragments.transform, true);
            BoxCollider collider = piece.gameObject.AddComponent<BoxCollider>();
            collider.center = piece.InverseTransformPoint(bounds.center);
            Vector3 scale = piece.lossyScale;
            // BoxCollider size is in local units, so world size is divided by lossy scale. At
            // Cynetra's 0.14 scale, a 0.28-unit bound becomes 2. Abs handles mirrored scale, and the
            // 0.001 floor avoids division by zero.
            collider.size = new Vector3(
                bounds.size.x / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                bounds.size.y / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                bounds.size.z / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            Rigidbody body = piece.gameObject.AddComponent<Rigidbody>();
            body.mass = 0.42f;
            body.linearDamping = 0.12f;
            // Even indices fly left and odd indices fly right, with sideways speed growing with
            // the index. Example: i = 3 (R_Arm) gets x = +3.15.
            float direction = i % 2 == 0 ? -1f : 1f;
            // VelocityChange ignores mass, so each part starts with exactly this velocity and
            // spin.
            body.AddForce(new Vector3(direction * (2.4f + i * 0.25f), 2.3f, -0.4f), ForceMode.VelocityChange);
            body.AddTorque(new Vector3(i * 0.8f, direction * 3.5f, direction * 4.2f), ForceMode.VelocityChange);
        }
        Destroy(cynetra.gameObject);
    }

    IEnumerator Fade(float from, float to, float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.deltaTime;
            // A linear fade; the final assignment after the loop lands exactly on `to`.
            fadeAlpha = Mathf.Lerp(from, to, Mathf.Clamp01(elapsed / duration));
            yield return null;
        }
        fadeAlpha = to;
    }

    void OnGUI()
    {
        // Skips drawing once the overlay is effectively clear.
        if (fadeAlpha <= 0.001f) return;
        Color previous = GUI.color;
        GUI.color = new Color(0, 0, 0, fadeAlpha);
        GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), Texture2D.whiteTexture);
        GUI.color = previous;
    }

    void Remember(Transform item)
    {
        if (item != null) restRotations[item] = item.localRotation;
    }

    void RotateFromRest(Transform item, float degrees)
    {
        // Each call sets the angle from the rest pose instead of adding to it, so it does not
        // drift over frames. Limbs not stored are left alone.
        if (item != null && restRotations.TryGetValue(item, out Quaternion rest))
            item.localRotation = rest * Quaternion.Euler(degrees, 0f, 0f);
    }

    void RestorePose()
    {
        foreach (KeyValuePair<Transform, Quaternion> pair in restRotations)
        {
            if (pair.Key != null) pair.Key.localRotation = pair.Value;
        }
    }

    static Transform FindDeep(Transform root, string objectName)
    {
        // The search includes inactive objects and the root itself, and returns the first match in
        // hierarchy order.
        foreach (Transform item in root.GetComponentsInChildren<Transform>(true))
            if (item.name == objectName) return item;
        return null;
    }

    static Bounds RendererBounds(GameObject root)
    {
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        // With no renderers the result is a 1-unit box at the object's position, so the collider
        // still gets a size.
        Bounds bounds = renderers.Length == 0 ? new Bounds(root.transform.position, Vector3.one) : renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }
}

public sealed class SolsarixModsStartupRuntimeVerifier : MonoBehaviour
{
    IEnumerator Start()
    {
        // The verifier is kept across the scene load so it can check the menu scene after loading
        // it.
        DontDestroyOnLoad(gameObject);
        SolsarixModsStartup startup = FindAnyObjectByType<SolsarixModsStartup>();
        if (startup == null) Fail("startup director missing");

        // Deadlines use real time, so they still expire if time scale changes.
        float deadline = Time.realtimeSinceStartup + 7f;
        while (!startup.CynetraBroke && Time.realtimeSinceStartup < deadline) yield return null;
        if (!startup.CynetraBroke) Fail("SOLSARIX did not break Cynetra");

        deadline = Time.realtimeSinceStartup + 4f;
        while (!startup.MadeWithUnityShown && Time.realtimeSinceStartup < deadline) yield return null;
        if (!startup.MadeWithUnityShown) Fail("Made with Unity card did not appear");

        // Four seconds are allowed from the splash starting until the menu becomes the active
        // scene.
        deadline = Time.realtimeSinceStartup + 4f;
        while (SceneManager.GetActiveScene().name != SolsarixModsStartup.MainMenuScene && Time.realtimeSinceStartup < deadline)
            yield return null;
        if (SceneManager.GetActiveScene().name != SolsarixModsStartup.MainMenuScene) Fail("startup did not load the main menu");

        Debug.Log("SOLSARIX_MODS_STARTUP_RUNTIME_VERIFIED dragMods=1 dropSolsarix=1 breakCynetra=1 madeWithUnity=1 mainMenu=1");
    }

    static void Fail(string reason)
    {
        Debug.LogError("SOLSARIX_MODS_STARTUP_RUNTIME_FAILED " + reason);
        throw new System.InvalidOperationException(reason);
    }
}
