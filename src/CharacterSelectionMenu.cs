/*
 * Pauses the game and lets one player pick a character from `options`, using the assigned gamepad
 * or the on-screen buttons. Every move of the cursor goes through `ApplyCharacter`, which
 * immediately builds that option's visual on the player, so the player model itself serves as the
 * preview. `Start` freezes time, frees the cursor and restores a remembered index from
 * `PlayerPrefs`. `BeginGame` saves the index, resumes time, re-enables the player, tells
 * `splitScreen` that this menu is done and locks the cursor. `CreateForPlayer` builds extra menus
 * for other split-screen players, and those menus destroy themselves when their game starts.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

public sealed class CharacterSelectionMenu : MonoBehaviour
{
    [Serializable]
    public sealed class CharacterOption
    {
        public string displayName;
        public Transform template;
        public bool directHandMapping;
    }

    /// <summary>
    /// `Columns` sets both the grid layout and the vertical navigation step, so "down" adds 3 and
    /// lands in the same column one row lower. `PageSize` 12 gives four rows of three per page.
    /// </summary>
    const int Columns = 3;
    const int PageSize = 12;

    public PlayerMovementTest player;
    public NPCSpawner npcSpawner;
    public SplitScreenPlayers splitScreen;
    public CharacterOption[] options;
    public int playerNumber = 1;
    public bool rememberSelection = true;

    /// <summary>
    /// Changes only when `ApplyCharacter` succeeds, so it always names an option whose template was
    /// instantiated.
    /// </summary>
    int selectedIndex;
    /// <summary>
    /// `Update` ignores input on the frame `Start` ran and on the frame after it. For example, if
    /// `Start` runs at frame 100, input is first read at frame 102.
    /// </summary>
    int openedFrame;
    bool choosing = true;
    /// <summary>
    /// The stick moves one step per push. The latch sets above 0.5 squared magnitude and clears
    /// only below 0.2, and between those values neither happens.
    /// </summary>
    bool stickLatched;
    GUIStyle titleStyle;
    GUIStyle subtitleStyle;
    GUIStyle cardStyle;
    GUIStyle selectedCardStyle;
    GUIStyle playStyle;

    public bool IsChoosing => choosing;

    void Start()
    {
        // Without a player or any options the menu switches itself off before touching time or the
        // cursor.
        if (player == null || options == null || options.Length == 0)
        {
            enabled = false;
            return;
        }

        player.enabled = false;
        openedFrame = Time.frameCount;
        // `BeginGame` is the only place here that sets the time scale back to 1.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        // The key carries the player number, for example `"SelectedCharacter.Player1"`. The clamp
        // handles a stored index from a longer list: a stored 7 with 5 options becomes 4.
        int remembered = rememberSelection
            ? PlayerPrefs.GetInt("SelectedCharacter.Player" + playerNumber, 0)
            : 0;
        Select(Mathf.Clamp(remembered, 0, options.Length - 1));
    }

    /// <summary>
    /// The new menu shares the same `options` array reference and leaves `npcSpawner` null. It
    /// neither reads nor writes `PlayerPrefs`, and `BeginGame` destroys its GameObject.
    /// </summary>
    public static CharacterSelectionMenu CreateForPlayer(
        CharacterSelectionMenu source,
        PlayerMovementTest target,
        SplitScreenPlayers splitScreen,
        int playerNumber)
    {
        GameObject gameObject = new GameObject("Player " + playerNumber + " Character Selection");
        CharacterSelectionMenu menu = gameObject.AddComponent<CharacterSelectionMenu>();
        menu.player = target;
        menu.options = source.options;
        menu.splitScreen = splitScreen;
        menu.playerNumber = playerNumber;
        menu.rememberSelection = false;
        return menu;
    }

    void Update()
    {
        if (!choosing || player == null || Time.frameCount <= openedFrame + 1) return;
        // Only the gamepad assigned to this menu's player drives it. Without one, only the `OnGUI`
        // buttons work.
        Gamepad gamepad = player.AssignedGamepad;
        if (gamepad == null) return;

        int delta = 0;
        // The `else if` chain takes one D-pad direction per frame, with right checked first.
        if (gamepad.dpad.right.wasPressedThisFrame) delta = 1;
        else if (gamepad.dpad.left.wasPressedThisFrame) delta = -1;
        else if (gamepad.dpad.down.wasPressedThisFrame) delta = Columns;
        else if (gamepad.dpad.up.wasPressedThisFrame) delta = -Columns;

        Vector2 stick = gamepad.leftStick.ReadValue();
        if (!stickLatched && stick.sqrMagnitude > 0.5f)
        {
            // The dominant axis decides the direction, and a negative y (down) moves by
            // `+Columns`. When the stick fires, it overrides any D-pad delta from the same frame.
            delta = Mathf.Abs(stick.x) > Mathf.Abs(stick.y)
                ? (stick.x > 0f ? 1 : -1)
                : (stick.y < 0f ? Columns : -Columns);
            stickLatched = true;
        }
        else if (stick.sqrMagnitude < 0.2f)
        {
            stickLatched = false;
        }

        // Adding `options.Length` keeps a single backward step non-negative. With 5 options, index
        // 1 plus "up" gives `(1-3+5)%5 = 3`, and index 4 plus "right" gives 0. With fewer options
        // than `Columns` the result can stay negative, and `Select` then leaves the index
        // unchanged.
        if (delta != 0) Select((selectedIndex + delta + options.Length) % options.Length);
        // Confirmation is checked after the move, so a move and a press in the same frame start
        // the game with the new choice.
        if (gamepad.buttonSouth.wasPressedThisFrame) BeginGame();
    }

    void Select(int index)
    {
        if (ApplyCharacter(player, index)) selectedIndex = index;
    }

    /// <summary>
    /// Returns false and changes nothing for a missing target, an out-of-range index or a null
    /// template. Each successful call instantiates a fresh copy of the template under the target's
    /// transform.
    /// </summary>
    public bool ApplyCharacter(PlayerMovementTest target, int index)
    {
        if (target == null || options == null || index < 0 || index >= options.Length ||
            options[index].template == null) return false;

        Transform visual = Instantiate(options[index].template, target.transform);
        visual.name = options[index].displayName + " Visual";
        // Activates the copy so it shows even when the template object itself is inactive.
        visual.gameObject.SetActive(true);
        // Flying, sprint and Syrelor teleport are switched off on every apply.
        target.SetFlying(false);
        target.SetSprintEnabled(false);
        target.SetSyrelorTeleportEnabled(false);
        // `directHandMapping` is passed for both of the first two flags, and the last flag is
        // always false here.
        target.ReplaceVisual(
            visual,
            options[index].directHandMapping,
            options[index].directHandMapping,
            false);
        // The spawner's `playerVisual` follows only this menu's own player, and never a target
        // passed in from elsewhere.
        if (npcSpawner != null && target == player) npcSpawner.playerVisual = visual;
        return true;
    }

    void BeginGame()
    {
        if (rememberSelection)
        {
            PlayerPrefs.SetInt("SelectedCharacter.Player" + playerNumber, selectedIndex);
            PlayerPrefs.Save();
        }

        choosing = false;
        Time.timeScale = 1f;
        player.enabled = true;
        if (splitScreen != null) splitScreen.CharacterChoiceFinished(this);
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        // Remembering menus stay in the scene but disabled, while per-player menus made by
        // `CreateForPlayer` are destroyed.
        if (rememberSelection) enabled = false;
        else Destroy(gameObject);
    }

    /// <summary>
    /// Card clicks call `Select` just as gamepad moves do, and START GAME calls the same
    /// `BeginGame`.
    /// </summary>
    void OnGUI()
    {
        if (!choosing) return;
        EnsureStyles();

        // The panel is at most 760×700 and shrinks to leave 20 px side margins and 15 px top and
        // bottom margins, then is centred.
        float width = Mathf.Min(760f, Screen.width - 40f);
        float height = Mathf.Min(700f, Screen.height - 30f);
        Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        Color oldColor = GUI.color;
        GUI.color = new Color(0.035f, 0.055f, 0.08f, 0.95f);
        GUI.Box(panel, GUIContent.none);
        GUI.color = oldColor;

        GUI.Label(new Rect(panel.x + 30f, panel.y + 22f, panel.width - 60f, 46f),
            "PLAYER " + playerNumber + " — CHOOSE YOUR CHARACTER", titleStyle);
        GUI.Label(new Rect(panel.x + 30f, panel.y + 68f, panel.width - 60f, 30f),
            "Pick a character, then start the game. You can add more later.",
            subtitleStyle);

        // The page follows the selection: index 13 is on page 1, which shows indices 12 through
        // `min(24, length) - 1`. `pageCount` rounds up, so 13 options give 2 pages.
        int page = selectedIndex / PageSize;
        int pageCount = Mathf.CeilToInt(options.Length / (float)PageSize);
        int first = page * PageSize;
        int last = Mathf.Min(first + PageSize, options.Length);
        float gap = 12f;
        // Subtracts the 30 px side margins and two gaps, then divides by 3. A 760 px panel gives
        // `(760-60-24)/3` ≈ 225.3 px per card.
        float buttonWidth = (panel.width - 60f - gap * (Columns - 1)) / Columns;
        float buttonHeight = 80f;
        for (int i = first; i < last; i++)
        {
            int offset = i - first;
            int row = offset / Columns;
            int column = offset % Columns;
            string characterName = BlockvillePublicNames.Character(options[i].displayName);
            if (GUI.Button(new Rect(panel.x + 30f + column * (buttonWidth + gap), panel.y + 116f + row * (buttonHeight + gap), buttonWidth, buttonHeight),
                characterName, i == selectedIndex ? selectedCardStyle : cardStyle)) Select(i);
        }

        string selectedName = BlockvillePublicNames.Character(options[selectedIndex].displayName);
        if (pageCount > 1)
        {
            if (GUI.Button(new Rect(panel.x + 30f, panel.yMax - 158f, 125f, 42f), "< PREVIOUS", cardStyle))
                Select((page - 1 + pageCount) % pageCount * PageSize);
            if (GUI.Button(new Rect(panel.xMax - 155f, panel.yMax - 158f, 125f, 42f), "NEXT >", cardStyle))
                Select((page + 1) % pageCount * PageSize);
            GUI.Label(new Rect(panel.center.x - 90f, panel.yMax - 157f, 180f, 38f),
                "Page " + (page + 1) + " / " + pageCount, subtitleStyle);
        }

        GUI.Label(new Rect(panel.x + 30f, panel.yMax - 92f, panel.width - 250f, 54f),
            "Selected: " + selectedName, subtitleStyle);
        if (GUI.Button(new Rect(panel.xMax - 210f, panel.yMax - 104f, 180f, 60f), "START GAME", playStyle))
        {
            BeginGame();
        }
    }

    /// <summary>
    /// Built once, on the first `OnGUI` call where `GUI.skin` is usable. The `titleStyle` null
    /// check stands in for all five styles.
    /// </summary>
    void EnsureStyles()
    {
        if (titleStyle != null) return;
        titleStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 30,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.95f, 0.98f, 1f) }
        };
        subtitleStyle = new GUIStyle(GUI.skin.label)
        {
            alignment = TextAnchor.MiddleCenter,
            fontSize = 16,
            normal = { textColor = new Color(0.72f, 0.82f, 0.9f) }
        };
        cardStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 18,
            fontStyle = FontStyle.Bold,
            normal = { textColor = Color.white },
            hover = { textColor = new Color(0.35f, 0.9f, 1f) }
        };
        // The selected card copies the card style, then uses a white background with dark text in
        // both the normal and hover states.
        selectedCardStyle = new GUIStyle(cardStyle);
        selectedCardStyle.normal.background = Texture2D.whiteTexture;
        selectedCardStyle.normal.textColor = new Color(0.03f, 0.12f, 0.16f);
        selectedCardStyle.hover.background = Texture2D.whiteTexture;
        selectedCardStyle.hover.textColor = new Color(0.03f, 0.12f, 0.16f);
        playStyle = new GUIStyle(GUI.skin.button)
        {
            fontSize = 20,
            fontStyle = FontStyle.Bold,
            normal = { textColor = new Color(0.02f, 0.12f, 0.16f) },
            hover = { textColor = Color.black }
        };
        playStyle.normal.background = Texture2D.whiteTexture;
        playStyle.hover.background = Texture2D.whiteTexture;
    }
}
