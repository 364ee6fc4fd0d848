/*
 * Runs an in-game chat box for one player that also works as a command line for form changes and
 * island travel, and holds a play-mode check of those commands. Update opens the box from the
 * keyboard chat binding or the controller d-pad right button, disables the player component while
 * typing, and collects typed characters into a draft. Submit sends the trimmed draft to a form
 * switch, a travel command or the shared message list, then always closes. Shared messages live in
 * a static list read by every chat instance, while status replies stay on the local player, and
 * OnGUI draws both inside the owning player's camera viewport. SyrelorRuntimeVerifier drives the
 * Syrelor form and the travel commands through SubmitTextForTest and throws on the first wrong
 * result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class PrivatePlayerChat : MonoBehaviour
{
    /// <summary>
    /// Form codes are matched exactly (ordinal and case-sensitive) after trimming, so a lowercase
    /// code is not a command and is posted to shared chat as ordinary text.
    /// </summary>
    public const string GhostCode = "BLOCKVILLE.DEV.GHOST";
    public const string DummyCode = "BLOCKVILLE.DEV.DUMMY";
    public const string SyrelorCode = "BLOCKVILLE.DEV.SYRELOR";
    public const string CynetraCode = "BLOCKVILLE.DEV.CYNETRA";
    /// <summary>
    /// Travel names are compared against the upper-cased, prefix-stripped output of
    /// NormalizeTravelCommand, so they must stay upper case.
    /// </summary>
    public const string SnowTravelCommand = "SNOW";
    public const string NeighborhoodTravelCommand = "NEIGHBORHOOD";
    public const string MainTravelCommand = "MAIN";
    public const string CityTravelCommand = "CITY";
    public const string FarmForestTravelCommand = "FARM&FOREST";
    /// <summary>
    /// Enforced in Update as characters arrive. Text passed to SubmitTextForTest is not cut to this
    /// length.
    /// </summary>
    public int maximumLength = 64;
    /// <summary>
    /// Submit treats values below 1 as 1 when it trims the shared history.
    /// </summary>
    public int maximumHistory = 100;
    public int openHistoryLines = 12;
    public int closedHistoryLines = 6;
    /// <summary>
    /// Seconds a message stays visible while chat is closed. OnGUI fades each message out over the
    /// last 2.25 seconds of this window.
    /// </summary>
    public float closedMessageLifetime = 10f;
    public PlayerMovementTest player;
    public Transform ghostTemplate;
    public Transform dummyTemplate;
    public Transform syrelorTemplate;
    public Transform cynetraTemplate;
    /// <summary>
    /// Destinations for the travel commands. CITY has no position because HandleTravelCommand
    /// answers it without moving the player.
    /// </summary>
    public Vector3 mainTravelPosition = new Vector3(0f, 3f, -8f);
    public Vector3 neighborhoodTravelPosition = new Vector3(45f, 3f, 0f);
    public Vector3 snowTravelPosition = new Vector3(-75f, 3f, 0f);
    public Vector3 farmForestTravelPosition = new Vector3(0f, 4.6f, -102f);

    private string draft = string.Empty;
    private bool open;
    private string localMessage = string.Empty;
    /// <summary>
    /// Unscaled time until which the local status line is drawn. Submit sets it four seconds ahead.
    /// </summary>
    private float localMessageUntil;
    private GUIStyle promptStyle, messageStyle, shadowStyle;

    /// <summary>
    /// Static, so every chat instance in the scene appends to and reads one history. This class
    /// removes entries only by dropping the oldest.
    /// </summary>
    private static readonly List<ChatMessage> SharedMessages = new List<ChatMessage>();
    /// <summary>
    /// Set only by the Cynetra branch and cleared by the other form branches. While true,
    /// HandleTravelCommand requires the full TRAVEL TO phrase.
    /// </summary>
    private bool cynetraActive;

    private sealed class ChatMessage
    {
        public string text;
        public float createdAt;
    }

    public bool IsOpen => open;
    public string LastLocalMessage => localMessage;
    /// <summary>
    /// Lets the verifier confirm that travel commands added nothing to shared chat.
    /// </summary>
    public static int SharedMessageCount => SharedMessages.Count;
    public bool CynetraActive => cynetraActive;

    /// <summary>
    /// Follows the same path as pressing Enter, including Close, which re-enables the player
    /// component.
    /// </summary>
    public void SubmitTextForTest(string text)
    {
        draft = text ?? string.Empty;
        Submit();
    }

    public static bool IsGhostCode(string text) => string.Equals(text?.Trim(), GhostCode, System.StringComparison.Ordinal);
    public static bool IsDummyCode(string text) => string.Equals(text?.Trim(), DummyCode, System.StringComparison.Ordinal);
    public static bool IsSyrelorCode(string text) => string.Equals(text?.Trim(), SyrelorCode, System.StringComparison.Ordinal);
    public static bool IsCynetraCode(string text) => string.Equals(text?.Trim(), CynetraCode, System.StringComparison.Ordinal);
    /// <summary>
    /// Needs the case-insensitive "TRAVEL TO " prefix and a known destination after it. For
    /// example, "travel to snow" passes and a bare "snow" fails.
    /// </summary>
    public static bool IsTravelPhrase(string text)
        => (text ?? string.Empty).Trim().StartsWith("TRAVEL TO ", System.StringComparison.OrdinalIgnoreCase) && IsTravelCommand(text);
    public static bool IsTravelCommand(string text)
    {
        string normalized = NormalizeTravelCommand(text);
        return normalized == SnowTravelCommand || normalized == NeighborhoodTravelCommand || normalized == MainTravelCommand
            || normalized == CityTravelCommand || normalized == FarmForestTravelCommand;
    }

    /// <summary>
    /// When no dummy template is assigned, falls back to the NPC spawner's visual template, if a
    /// spawner exists.
    /// </summary>
    private void Awake()
    {
        if (player == null) player = GetComponent<PlayerMovementTest>();
        if (dummyTemplate == null)
        {
            NPCSpawner spawner = FindAnyObjectByType<NPCSpawner>();
            if (spawner != null) dummyTemplate = spawner.npcVisualTemplate;
        }
    }

    private void Update()
    {
        if (player == null) return;
        if (BlockyPauseMenu.GameplayInputLocked) return; // Pause owns the gamepad Start button while active.
        // A player with an assigned gamepad opens and closes chat with controller buttons and
        // never has its cursor changed. A player without one uses the keyboard binding.
        Gamepad gamepad = player.AssignedGamepad;
        if (!open)
        {
            // A character choice or NPC menu disables the player while open; chat waits for it.
            if (!player.enabled) return;
            bool keyboardOpen = gamepad == null && BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Chat);
            bool controllerOpen = gamepad != null && gamepad.dpad.right.wasPressedThisFrame;
            if (keyboardOpen || controllerOpen) Open();
            return;
        }
        // Cancelling throws the draft away without sending it.
        if (Input.GetKeyDown(KeyCode.Escape) || (gamepad != null && gamepad.buttonEast.wasPressedThisFrame)) { Close(); return; }
        // inputString can hold several characters typed in one frame, so each one is applied in
        // order.
        string input = Input.inputString;
        for (int index = 0; index < input.Length; index++)
        {
            char c = input[index];
            // Backspace removes one character and does nothing when the draft is empty.
            if (c == '\b') { if (draft.Length > 0) draft = draft.Substring(0, draft.Length - 1); continue; }
            if (c == '\n' || c == '\r') { Submit(); continue; }
            // Other control characters are dropped, and printable ones are ignored once the draft
            // reaches maximumLength.
            if (!char.IsControl(c) && draft.Length < maximumLength) draft += c;
        }
    }

    private void Open()
    {
        open = true; draft = string.Empty;
        // Disabling the player stops movement while typing. The player.enabled check in Update is
        // made only while chat is closed, so typing keeps working.
        player.enabled = false;
        // Keyboard players get a free, visible cursor while typing, and Close locks and hides it
        // again.
        if (player.AssignedGamepad == null) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    private void Close()
    {
        open = false; draft = string.Empty;
        player.enabled = true;
        if (player.AssignedGamepad == null) { Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; }
    }

    /// <summary>
    /// Checks run in order: the four form codes, then travel commands, then any non-empty text
    /// becomes a shared message. An empty draft only closes. Every path restarts the four-second
    /// local message window and then closes.
    /// </summary>
    private void Submit()
    {
        string text = draft.Trim();
        if (IsGhostCode(text))
        {
            // Any other form that activates clears Cynetra, so the phrase rule in
            // HandleTravelCommand applies only while Cynetra is active.
            if (ghostTemplate != null)
            {
                cynetraActive = false;
                // Each form creates its template under the player, names it and activates it
                // before passing it to ReplaceVisual. Only Syrelor passes true to any of the three
                // flags.
                Transform visual = Instantiate(ghostTemplate, player.transform);
                visual.name = "Ghost Visual"; visual.gameObject.SetActive(true);
                player.ReplaceVisual(visual, false, false, false);
                player.SetSprintEnabled(false); player.SetSyrelorTeleportEnabled(false);
                // Ghost is the only form that turns flying on. The other forms switch flying off
                // before replacing the visual.
                player.SetFlying(true);
                localMessage = "Ghost form activated.";
            }
            else localMessage = "Ghost form is unavailable.";
        }
        else if (IsDummyCode(text))
        {
            if (dummyTemplate != null)
            {
                cynetraActive = false;
                Transform visual = Instantiate(dummyTemplate, player.transform);
                visual.name = "Crash Test Dummy Visual"; visual.gameObject.SetActive(true);
                player.SetFlying(false);
                player.ReplaceVisual(visual, false, false, false);
                // Dummy is the only form that enables sprint. It also turns teleport off.
                player.SetSprintEnabled(true); player.SetSyrelorTeleportEnabled(false);
                localMessage = "Crash Test Dummy form activated. Hold Shift / B to run.";
            }
            else localMessage = "Crash Test Dummy form is unavailable.";
        }
        else if (IsSyrelorCode(text))
        {
            if (syrelorTemplate != null)
            {
                cynetraActive = false;
                Transform visual = Instantiate(syrelorTemplate, player.transform);
                visual.name = "Syrelor Visual"; visual.gameObject.SetActive(true);
                player.SetFlying(false);
                // Syrelor is the only form that passes true to ReplaceVisual, for the first and
                // third flags.
                player.ReplaceVisual(visual, true, false, true);
                player.SetSprintEnabled(false); player.SetSyrelorTeleportEnabled(true);
                localMessage = "Syrelor form activated. Tap Shift / controller B to blink wherever you look.";
            }
            else localMessage = "Syrelor form is unavailable.";
        }
        else if (IsCynetraCode(text))
        {
            if (cynetraTemplate != null)
            {
                Transform visual = Instantiate(cynetraTemplate, player.transform);
                visual.name = "Cynetra Visual"; visual.gameObject.SetActive(true);
                player.SetFlying(false);
                player.ReplaceVisual(visual, false, false, false);
                // Cynetra shares Syrelor's teleport flag, which is what lets HandleTravelCommand
                // accept travel from either form.
                player.SetSprintEnabled(false); player.SetSyrelorTeleportEnabled(true);
                cynetraActive = true;
                localMessage = "Cynetra form activated. Tap Shift / controller B to blink, or say TRAVEL TO followed by a destination.";
            }
            else localMessage = "Cynetra form is unavailable.";
        }
        else if (IsTravelCommand(text))
        {
            // Reached for any known destination, with or without the TRAVEL TO prefix. The handler
            // then decides whether the current form may travel.
            HandleTravelCommand(text);
        }
        else if (text.Length > 0)
        {
            // Clearing the local message means only the shared line shows after sending.
            localMessage = string.Empty;
            // Messages are stamped with unscaled time so the closed-chat fade keeps running while
            // the time scale is changed or zero.
            SharedMessages.Add(new ChatMessage { text = PlayerLabel() + ": " + text, createdAt = Time.unscaledTime });
            while (SharedMessages.Count > Mathf.Max(1, maximumHistory)) SharedMessages.RemoveAt(0);
        }
        // Also set for shared messages, where localMessage is empty, so OnGUI draws no status box
        // for them.
        localMessageUntil = Time.unscaledTime + 4f;
        Close();
    }

    private void HandleTravelCommand(string submitted)
    {
        string command = NormalizeTravelCommand(submitted);
        // Travel is gated on the teleport flag, which only the Syrelor and Cynetra branches switch
        // on.
        if (player == null || !player.SyrelorTeleportEnabled)
        {
            localMessage = "Travel commands require Syrelor or Cynetra.";
            return;
        }
        // Syrelor may use a bare destination, but Cynetra must use the full phrase.
        if (cynetraActive && !IsTravelPhrase(submitted))
        {
            localMessage = "Cynetra must say TRAVEL TO followed by a destination.";
            return;
        }
        // CITY counts as a command so it never reaches shared chat, but it only reports a message
        // and leaves the player where it is.
        if (command == CityTravelCommand)
        {
            localMessage = command + " is coming soon.";
            return;
        }

        // Snow, neighborhood and farm-forest have already been tested, so any command left over
        // here can only be MAIN.
        Vector3 destination = command == SnowTravelCommand ? snowTravelPosition
            : command == NeighborhoodTravelCommand ? neighborhoodTravelPosition
            : command == FarmForestTravelCommand ? farmForestTravelPosition
            : mainTravelPosition;
        // The result of TrySyrelorTravel picks the reply. When it returns false, the player is
        // told it is broken or riding in a car.
        localMessage = player.TrySyrelorTravel(destination)
            ? "Travelled to " + command + "."
            : "Cannot travel while broken or riding in a car.";
    }

    /// <summary>
    /// Example: " travel to farm &amp; forest " is trimmed and upper-cased to "TRAVEL TO FARM &amp;
    /// FOREST". The prefix is then cut, leaving "FARM &amp; FOREST". With the spaces removed this
    /// equals FARM&amp;FOREST, so that constant is returned.
    /// </summary>
    private static string NormalizeTravelCommand(string text)
    {
        string normalized = (text ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized.StartsWith("TRAVEL TO ", System.StringComparison.Ordinal))
            normalized = normalized.Substring("TRAVEL TO ".Length).Trim();
        // Spaces are removed only for this comparison, so every other command keeps any inner
        // spaces.
        if (normalized.Replace(" ", string.Empty) == FarmForestTravelCommand) return FarmForestTravelCommand;
        return normalized;
    }

    private void OnGUI()
    {
        // Chat is drawn only for a player with a child camera. Layout is measured from that
        // camera's pixel rect, so each split-screen view gets its own box.
        Camera rendering = player != null ? player.GetComponentInChildren<Camera>() : null;
        if (rendering == null) return;
        EnsureStyles();
        Rect view = rendering.pixelRect;
        // Width is capped at 520 and keeps a 16-pixel margin on each side of narrow views.
        float width = Mathf.Min(520f, view.width - 32f), left = view.x + 16f;
        // Camera pixel rects count y from the bottom and IMGUI counts from the top. This is the
        // viewport's top edge in GUI space, so viewTop + view.height is its lower edge.
        float viewTop = Screen.height - view.yMax;
        // Total retained history capacity is intentionally larger than either visible capacity.
        int visibleLines = open ? openHistoryLines : closedHistoryLines;
        List<ChatMessage> visible = new List<ChatMessage>();
        // Walks from newest to oldest so the newest visibleLines messages are kept, skipping
        // expired ones while closed. The Reverse below puts the oldest back at the top.
        for (int i = SharedMessages.Count - 1; i >= 0 && visible.Count < visibleLines; i--)
        {
            ChatMessage message = SharedMessages[i];
            if (open || (Time.unscaledTime - message.createdAt) <= closedMessageLifetime)
                visible.Add(message);
        }
        visible.Reverse();
        float promptHeight = open ? 62f : 0f, localHeight = (!open && Time.unscaledTime < localMessageUntil && localMessage.Length > 0) ? 34f : 0f;
        // Lines stack upward from the bottom edge. For example, with a view height of 600, chat
        // closed, a status showing and 3 lines, top = viewTop + 600 - 16 - 0 - 34 - 72 = viewTop +
        // 478.
        float lineHeight = 24f, top = viewTop + view.height - 16f - promptHeight - localHeight - visible.Count * lineHeight;
        for (int i = 0; i < visible.Count; i++)
        {
            ChatMessage message = visible[i];
            float age = Time.unscaledTime - message.createdAt;
            // A closed message stays fully opaque until 2.25 seconds remain. With a lifetime of
            // 10, an age of 9 gives (10 - 9) / 2.25 ≈ 0.44.
            float alpha = open ? 1f : Mathf.Clamp01((closedMessageLifetime - age) / 2.25f);
            Rect line = new Rect(left, top + i * lineHeight, width, lineHeight - 2f);
            DrawChatLine(line, message.text, alpha);
        }
        if (open)
        {
            // The 58-pixel prompt box ends 16 pixels above the bottom edge, inside the 62 pixels
            // that promptHeight reserves under the message lines.
            top = viewTop + view.height - 74f;
            DrawBackground(new Rect(left, top, width, 58f), 0.72f);
            GUI.Label(new Rect(left + 10f, top + 4f, width - 20f, 20f), "CHAT — ENTER to send, ESC / B to cancel", promptStyle);
            GUI.Label(new Rect(left + 10f, top + 27f, width - 20f, 26f), "> " + draft, messageStyle);
        }
        else if (Time.unscaledTime < localMessageUntil && localMessage.Length > 0)
        {
            // The 34-pixel status box also ends 16 pixels above the bottom, matching the 34 pixels
            // reserved by localHeight.
            top = viewTop + view.height - 50f;
            DrawBackground(new Rect(left, top, width, 34f), 0.65f);
            GUI.Label(new Rect(left + 8f, top + 4f, width - 16f, 26f), localMessage, messageStyle);
        }
    }

    private string PlayerLabel()
    {
        if (player == null) return "Player";
        string name = player.gameObject.name;
        // Object names that start with "Controller Player" are shown as they are. Any other name
        // is shown as "Player 1".
        return name.StartsWith("Controller Player", System.StringComparison.Ordinal) ? name : "Player 1";
    }

    private void EnsureStyles()
    {
        // Styles are built once, on the first OnGUI call, because GUI.skin can only be read during
        // OnGUI.
        if (promptStyle != null) return;
        promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = new Color(.55f, .95f, 1f) } };
        messageStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, normal = { textColor = Color.white } };
        shadowStyle = new GUIStyle(messageStyle) { normal = { textColor = new Color(0f, 0f, 0f, .9f) } };
    }

    private void DrawChatLine(Rect rect, string text, float alpha)
    {
        DrawBackground(rect, 0.48f * alpha);
        Color old = GUI.color;
        GUI.color = new Color(1f, 1f, 1f, alpha);
        // A dark copy is drawn one pixel right and down before the white text to act as a shadow.
        GUI.Label(new Rect(rect.x + 7f, rect.y + 2f, rect.width - 12f, rect.height), text, shadowStyle);
        GUI.Label(new Rect(rect.x + 6f, rect.y + 1f, rect.width - 12f, rect.height), text, messageStyle);
        // Restoring GUI.color keeps this fade from tinting later GUI calls.
        GUI.color = old;
    }

    private static void DrawBackground(Rect rect, float alpha)
    {
        Color old = GUI.color;
        GUI.color = new Color(0f, 0f, 0f, alpha);
        GUI.DrawTexture(rect, Texture2D.whiteTexture);
        GUI.color = old;
    }
}

/// <summary>
/// Play-mode check of the Syrelor form and the travel commands. It logs one success line or throws
/// on the first failed check.
/// </summary>
public sealed class SyrelorRuntimeVerifier : MonoBehaviour
{
    private System.Collections.IEnumerator Start()
    {
        // Sets normal time and disables the character menu so that only the chat command chooses
        // the form.
        Time.timeScale = 1f;
        CharacterSelectionMenu menu = FindFirstObjectByType<CharacterSelectionMenu>();
        if (menu != null) menu.enabled = false;
        PlayerMovementTest player = FindFirstObjectByType<PlayerMovementTest>();
        PrivatePlayerChat chat = player != null ? player.GetComponent<PrivatePlayerChat>() : null;
        if (player == null || chat == null) Fail("player chat is unavailable");
        player.enabled = true;
        chat.SubmitTextForTest(PrivatePlayerChat.SyrelorCode);
        // Waits one frame before inspecting the new visual.
        yield return null;
        if (player.visual == null || player.visual.name != "Syrelor Visual") Fail("the Syrelor chat command did not replace the player model");
        if (!player.SyrelorTeleportEnabled || player.IsFlying || player.SprintEnabled) Fail("the Syrelor chat command configured the wrong movement ability");
        if (!player.DirectHandMapping || player.ReverseGrabPitch) Fail("Syrelor's left/right grab mapping or arm raise direction is wrong");
        foreach (string arm in new[] { "L_Arm", "R_Arm" })
        {
            Transform rig = player.visual.Find(arm), grip = rig != null ? rig.Find(arm + " Grip") : null;
            Renderer rendered = rig != null ? rig.GetComponentInChildren<Renderer>() : null;
            if (rig == null || grip == null || rendered == null) Fail("Syrelor is missing a rendered " + arm + " grip");
            // Distance from each grip to the nearest point of its arm's rendered bounds. More than
            // 0.02 units counts as detached.
            float gap = Vector3.Distance(grip.position, rendered.bounds.ClosestPoint(grip.position));
            if (gap > 0.02f) Fail(arm + " grab point is detached from the visible arm by " + gap.ToString("F3") + " meters");
        }
        Vector3 start = player.transform.position;
        // Prove the teleport path itself deliberately crosses a vertical solid wall.
        // Prove Syrelor can chain two naturally long blinks rapidly without a cooldown.
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "Syrelor Noclip Test Wall";
        wall.transform.position = start + Vector3.right * 2f;
        wall.transform.localScale = new Vector3(.5f, 4f, 4f);
        // Syncs transforms so the new wall's collider is in place before the teleport runs.
        Physics.SyncTransforms();
        if (!player.TrySyrelorTeleport(Vector3.right)) Fail("Syrelor could not teleport");
        float distance = Vector3.Distance(player.transform.position, start);
        // A blink must cover at least 4.2 units and end past the wall's far face, which is the
        // centre x plus 0.25, half of its 0.5 width.
        if (distance < 4.2f || player.transform.position.x <= wall.transform.position.x + .25f)
            Fail("Syrelor's teleport did not pass through a solid obstacle");
        Vector3 beforeChain = player.transform.position;
        if (!player.TrySyrelorTeleport(Vector3.right) || Vector3.Distance(player.transform.position, beforeChain) < 4.2f)
            Fail("Syrelor could not rapidly chain teleport presses");
        Destroy(wall);
        // Disable and restore Syrelor's chat-assigned blink state.
        player.SetSyrelorTeleportEnabled(false);
        player.SetSyrelorTeleportEnabled(true);
        start = player.transform.position;

        // A sufficiently high gameplay look direction must move vertically through an
        // unsupported spot instead of being forced back onto valid ground.
        Vector3 elevatedLook = new Vector3(0f, 1f, 1f).normalized;
        if (!player.TrySyrelorTeleport(elevatedLook))
            Fail("Syrelor could not teleport toward an elevated look direction");
        Vector3 elevatedTravel = player.transform.position - start;
        // The climb must be at least 2.5 units, and the path must lie within 0.1 degrees of the
        // look direction.
        if (elevatedTravel.y < 2.5f ||
            Vector3.Angle(elevatedTravel, elevatedLook) > .1f)
            Fail("Syrelor's teleport did not follow the full camera look direction");
        // Travel replies must stay local, so the shared message count must not change across the
        // commands below.
        int messagesBeforeTravel = PrivatePlayerChat.SharedMessageCount;
        // A bare destination works here because Syrelor is active and cynetraActive is false. The
        // padded and lowercase inputs that follow check trimming and upper-casing.
        chat.SubmitTextForTest("SNOW");
        if (Vector3.Distance(player.transform.position, chat.snowTravelPosition) > .05f)
            Fail("the SNOW chat command did not travel to the snowy island");
        if (!HasGroundBelow(player)) Fail("the SNOW destination has no solid ground below it");
        chat.SubmitTextForTest(" neighborhood ");
        if (Vector3.Distance(player.transform.position, chat.neighborhoodTravelPosition) > .05f)
            Fail("the NEIGHBORHOOD chat command did not travel to the neighborhood island");
        if (!HasGroundBelow(player)) Fail("the NEIGHBORHOOD destination has no solid ground below it");
        chat.SubmitTextForTest("main");
        if (Vector3.Distance(player.transform.position, chat.mainTravelPosition) > .05f)
            Fail("the MAIN chat command did not travel to the main island");
        if (!HasGroundBelow(player)) Fail("the MAIN destination has no solid ground below it");
        Vector3 beforeCityPlaceholder = player.transform.position;
        chat.SubmitTextForTest("CITY");
        if (Vector3.Distance(player.transform.position, beforeCityPlaceholder) > .05f ||
            !chat.LastLocalMessage.Contains("coming soon", System.StringComparison.OrdinalIgnoreCase))
            Fail("the CITY placeholder should report coming soon without moving Syrelor");
        // The padded, spaced spelling checks that NormalizeTravelCommand strips the spaces.
        chat.SubmitTextForTest(" farm & forest ");
        if (Vector3.Distance(player.transform.position, chat.farmForestTravelPosition) > .05f)
            Fail("the FARM&FOREST chat command did not travel to the farm and forest island");
        if (!HasGroundBelow(player)) Fail("the FARM&FOREST destination has no solid ground below it");
        if (PrivatePlayerChat.SharedMessageCount != messagesBeforeTravel)
            Fail("Syrelor travel commands leaked into shared chat");
        Debug.Log("SYRELOR_RUNTIME_VERIFIED command=1 model=1 handMapping=direct grips=armEndpoints noclipWall=1 lookDirection=3D teleportDistance=" + distance.ToString("F2") + " rapidTap=1 travel=SNOW,NEIGHBORHOOD,MAIN,FARM&FOREST placeholder=CITY");
    }

    private static bool HasGroundBelow(PlayerMovementTest player)
    {
        // Casts 12 units down from one unit above the player, ignoring triggers. Hits on the
        // player's own colliders are skipped below.
        RaycastHit[] hits = Physics.RaycastAll(player.transform.position + Vector3.up, Vector3.down, 12f, ~0, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit hit in hits)
            if (!hit.collider.transform.IsChildOf(player.transform)) return true;
        return false;
    }

    private static void Fail(string message)
    {
        Debug.LogError("SYRELOR_RUNTIME_FAILED " + message);
        // Throwing ends the coroutine, so no later checks run after the first failure.
        throw new System.InvalidOperationException(message);
    }
}
