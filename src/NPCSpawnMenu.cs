/*
 * Shows each player a grid menu of NPC spawn options, drawn with immediate-mode GUI inside that
 * player's camera viewport. Open records the player and input device, disables the owner's
 * movement and, for keyboard use, frees the cursor. Update then reads only that gamepad or the
 * keyboard to move, spawn or cancel, and CloseMenu restores movement and relocks the cursor.
 * Spawning first goes to the LAN multiplayer layer and happens locally only when that returns
 * false. CreateForPlayer copies a template's option list to a new menu, so several players can
 * hold menus open at once.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class NPCSpawnMenu : MonoBehaviour
{
    /// <summary>
    /// The flags are checked in the order coyote, chicken, squish cube, void jelly, bob; an option
    /// with none set spawns its template under its display name.
    /// </summary>
    [Serializable]
    public sealed class SpawnOption
    {
        public string displayName;
        public Transform template;
        public bool chicken;
        public bool squishCube;
        public bool voidJelly;
        public bool bob;
        public bool coyote;
    }

    public NPCSpawner spawner;
    public PlayerMovementTest owner;
    public SpawnOption[] options;
    public int playerNumber = 1;

    /// <summary>
    /// With 2 or 3 columns, a page holds 8 or 12 options.
    /// </summary>
    const int Rows = 4;

    bool open;
    int selectedIndex;
    /// <summary>
    /// Update ignores input until two frames after Open, so the press that opened the menu is not
    /// also read as a move or confirm.
    /// </summary>
    int openedFrame;
    /// <summary>
    /// Holding the stick moves only once: the latch clears only near centre, and the gap between
    /// 0.2 and 0.5 squared magnitude stops it flickering.
    /// </summary>
    bool stickLatched;
    Transform sourcePlayer;
    Gamepad sourcePad;
    /// <summary>
    /// Close re-enables movement only if Open found it enabled.
    /// </summary>
    bool restoreMovement;

    GUIStyle titleStyle;
    GUIStyle subtitleStyle;
    GUIStyle cardStyle;
    GUIStyle selectedCardStyle;
    GUIStyle actionStyle;

    public bool IsOpen => open;

    public void Open(Transform source, Gamepad pad = null)
    {
        PlayerMovementTest movement = source != null ? source.GetComponent<PlayerMovementTest>() : null;
        // A second Open while open is ignored, so the first caller's player and pad stay in place.
        if (open || source == null || options == null || options.Length == 0 || !NPCSpawner.CanPlayerUseSpawnMenu(movement))
        {
            return;
        }

        sourcePlayer = source;
        sourcePad = pad;
        openedFrame = Time.frameCount;
        open = true;

        // If no owner is assigned, the opener becomes the owner and stays so afterwards.
        if (owner == null) owner = movement;
        restoreMovement = owner != null && owner.enabled;
        if (owner != null) owner.enabled = false;

        // Only keyboard use needs a free, visible cursor for clicking cards.
        if (sourcePad == null)
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    public static NPCSpawnMenu CreateForPlayer(NPCSpawnMenu source, NPCSpawner spawner, PlayerMovementTest owner, int playerNumber)
    {
        GameObject menuObject = new GameObject("Player " + playerNumber + " NPC Spawn Menu");
        NPCSpawnMenu menu = menuObject.AddComponent<NPCSpawnMenu>();
        menu.spawner = spawner;
        menu.owner = owner;
        menu.playerNumber = playerNumber;
        // The array is shared by reference with the source menu, not copied.
        menu.options = source.options;
        return menu;
    }

    void Update()
    {
        // Closing when the owner loses access keeps their movement from staying disabled.
        if (open && !NPCSpawner.CanPlayerUseSpawnMenu(owner))
        {
            CloseMenu();
            return;
        }
        if (!open || Time.frameCount <= openedFrame + 1) return;

        // Columns are recomputed each frame because the viewport width can change.
        int columns = ColumnsForViewport();
        int move = 0;
        bool confirm = false;
        bool cancel = false;

        if (sourcePad != null)
        {
            if (sourcePad.dpad.right.wasPressedThisFrame) move = 1;
            else if (sourcePad.dpad.down.wasPressedThisFrame) move = columns;
            else if (sourcePad.dpad.up.wasPressedThisFrame) move = -columns;

            Vector2 stick = sourcePad.leftStick.ReadValue();
            if (!stickLatched && stick.sqrMagnitude > 0.5f)
            {
                // The dominant axis wins, and stick up is positive y; e.g. (0.2, -0.9) with 3
                // columns gives +3, one row down.
                move = Mathf.Abs(stick.x) > Mathf.Abs(stick.y)
                    ? (stick.x > 0f ? 1 : -1)
                    : (stick.y < 0f ? columns : -columns);
                stickLatched = true;
            }
            else if (stick.sqrMagnitude < 0.2f)
            {
                stickLatched = false;
            }

            confirm = sourcePad.buttonSouth.wasPressedThisFrame;
            cancel = sourcePad.buttonEast.wasPressedThisFrame;
        }
        else
        {
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) move = 1;
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) move = -1;
            else if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S)) move = columns;
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W)) move = -columns;

            confirm = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space);
            cancel = Input.GetKeyDown(KeyCode.Escape);
        }

        if (move != 0)
        {
            // Wraps in both directions, e.g. 5 options, index 1, move -3: ((1 - 3) % 5 + 5) % 5 = 3.
            // A move of a whole row can be longer than the list, so the remainder is taken first.
            selectedIndex = ((selectedIndex + move) % options.Length + options.Length) % options.Length;
        }
        // Confirm is checked after the move, so both on one frame spawn the newly selected option.
        if (confirm)
        {
            SpawnSelected();
            return;
        }
        if (cancel)
        {
            CloseMenu();
        }
    }

    void SpawnSelected()
    {
        // Clamping keeps the index within 0 to Length-1 before the array is indexed.
        SpawnOption option = options[Mathf.Clamp(selectedIndex, 0, options.Length - 1)];
        int optionIndex = Mathf.Clamp(selectedIndex, 0, options.Length - 1);

        // When the multiplayer layer accepts the request, it handles the spawn and the menu only
        // closes.
        if (BlockvilleLanMultiplayer.RequestSharedNpcSpawn(spawner, optionIndex, sourcePlayer))
        {
            CloseMenu();
            return;
        }

        if (option.coyote) spawner.SpawnCoyote(sourcePlayer);
        else if (option.chicken) spawner.SpawnChicken(sourcePlayer);
        else if (option.squishCube) spawner.SpawnSquishCube(sourcePlayer);
        else if (option.voidJelly) spawner.SpawnVoidJelly(sourcePlayer);
        else if (option.bob) spawner.SpawnBob(sourcePlayer);
        else spawner.SpawnNPC(sourcePlayer, option.template, option.displayName);

        CloseMenu();
    }

    /// <summary>
    /// Lets the opening shortcut act as a confirm; it does nothing while the menu is closed.
    /// </summary>
    public void SpawnSelectedFromShortcut()
    {
        if (open) SpawnSelected();
    }

    public void CloseMenu()
    {
        open = false;
        if (owner != null && restoreMovement) owner.enabled = true;

        // The pad check must run before sourcePad is cleared below, so that only keyboard sessions
        // relock the cursor.
        if (sourcePad == null)
        {
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        sourcePlayer = null;
        sourcePad = null;
    }

    void OnDisable()
    {
        // This gives back the owner's movement and cursor if the menu is disabled while open.
        if (open) CloseMenu();
    }

    void OnGUI()
    {
        if (!open) return;
        EnsureStyles();

        Rect viewport = PlayerViewport();
        // The panel is at most 780 by 675, keeps 8 pixels from the viewport edges and is centred;
        // a 640×360 viewport gives 624×344 at (8, 8).
        float width = Mathf.Min(780f, viewport.width - 16f);
        float height = Mathf.Min(675f, viewport.height - 16f);
        Rect panel = new Rect(viewport.x + (viewport.width - width) * 0.5f, viewport.y + (viewport.height - height) * 0.5f, width, height);

        Color previousColor = GUI.color;
        // The previous colour is restored afterwards, so the dark tint affects only the backing
        // box.
        GUI.color = new Color(0.035f, 0.055f, 0.08f, 0.97f);
        GUI.Box(panel, GUIContent.none);
        GUI.color = previousColor;

        int columns = ColumnsForViewport();
        int perPage = columns * Rows;
        // The page follows the selection: with 12 per page, index 14 is on page 1, showing options
        // 12 to min(24, Length)-1.
        int page = selectedIndex / perPage;
        int pageCount = Mathf.CeilToInt((float)options.Length / perPage);
        int first = page * perPage;
        int last = Mathf.Min(first + perPage, options.Length);

        GUI.Label(new Rect(panel.x + 18f, panel.y + 12f, panel.width - 36f, 38f), "PLAYER " + playerNumber + " — SPAWN NPC", titleStyle);
        GUI.Label(new Rect(panel.x + 18f, panel.y + 50f, panel.width - 36f, 26f),
            (sourcePad == null ? "Press P again to spawn" : "Press D-pad Left again to spawn") + " — Page " + (page + 1) + " / " + pageCount,
            subtitleStyle);

        float gap = viewport.width < 600f ? 6f : 11f;
        float cardWidth = (panel.width - 36f - gap * (columns - 1)) / columns;
        // A 675-high panel gives (675-215)/4 = 115, clamped to 76.
        float cardHeight = Mathf.Clamp((panel.height - 215f) / Rows, 42f, 76f);

        for (int i = first; i < last; i++)
        {
            int slot = i - first;
            // Slots fill row by row: slot % columns picks the column and slot / columns picks the
            // row.
            Rect card = new Rect(panel.x + 18f + slot % columns * (cardWidth + gap), panel.y + 86f + slot / columns * (cardHeight + gap), cardWidth, cardHeight);
            if (GUI.Button(card, BlockvillePublicNames.Character(options[i].displayName), i == selectedIndex ? selectedCardStyle : cardStyle))
            {
                // Clicking a card only selects it; spawning needs the SPAWN button, a confirm or
                // the shortcut.
                selectedIndex = i;
            }
        }

        if (pageCount > 1)
        {
            if (GUI.Button(new Rect(panel.x + 24f, panel.yMax - 122f, 130f, 42f), "< PREVIOUS", actionStyle))
            {
                // Jumps to the first option of the previous page with wrap-around; e.g. page 0 of
                // 3 at 12 per page gives (0-1+3)%3*12 = 24.
                selectedIndex = (page - 1 + pageCount) % pageCount * perPage;
            }
            if (GUI.Button(new Rect(panel.xMax - 154f, panel.yMax - 122f, 130f, 42f), "NEXT >", actionStyle))
            {
                selectedIndex = (page + 1) % pageCount * perPage;
            }
        }

        GUI.Label(new Rect(panel.x + 170f, panel.yMax - 120f, panel.width - 340f, 38f), "Selected: " + BlockvillePublicNames.Character(options[selectedIndex].displayName), subtitleStyle);

        if (GUI.Button(new Rect(panel.center.x - 105f, panel.yMax - 70f, 210f, 48f), "SPAWN", actionStyle))
        {
            SpawnSelected();
        }
    }

    int ColumnsForViewport()
    {
        return PlayerViewport().width < 620f ? 2 : 3;
    }

    Rect PlayerViewport()
    {
        // Using the owner's child camera keeps each split-screen menu inside its own viewport;
        // without a camera the full screen is used.
        Camera cam = owner != null ? owner.GetComponentInChildren<Camera>() : null;
        if (cam == null) return new Rect(0f, 0f, Screen.width, Screen.height);

        Rect pixels = cam.pixelRect;
        // Camera pixel rects count y from the bottom, and GUI counts it from the top, so the top
        // edge is flipped; a 540-high rect at y 0 on a 1080 screen starts at GUI y 540.
        return new Rect(pixels.x, Screen.height - pixels.yMax, pixels.width, pixels.height);
    }

    void EnsureStyles()
    {
        // The styles are built lazily on the first OnGUI call, because GUI.skin is usable only
        // inside OnGUI.
        if (titleStyle != null) return;

        titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 29, fontStyle = FontStyle.Bold };
        titleStyle.normal.textColor = Color.white;

        subtitleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16 };
        subtitleStyle.normal.textColor = new Color(0.72f, 0.84f, 0.92f);

        cardStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold };
        cardStyle.normal.textColor = Color.white;

        selectedCardStyle = new GUIStyle(cardStyle);
        // A white background with dark text marks the selected card.
        selectedCardStyle.normal.background = Texture2D.whiteTexture;
        selectedCardStyle.normal.textColor = new Color(0.03f, 0.12f, 0.16f);

        actionStyle = new GUIStyle(GUI.skin.button) { fontSize = 17, fontStyle = FontStyle.Bold };
    }
}
