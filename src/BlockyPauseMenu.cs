/*
 * Pause menu drawn with Unity's immediate-mode GUI. While unpaused, Update watches for the
 * keyboard Pause binding or any gamepad's Start button, hands the menu to the player using that
 * device, stops time and raises a static gameplay input lock. While paused, Update reads only the
 * owner's device, either their gamepad or the keyboard, and turns it into a vertical, horizontal
 * and accept step for Navigate. OnGUI draws the same page, and clicking a button runs the same
 * action. Shared settings live in PlayerPrefs under "Blockville." keys: AdjustSharedOption changes
 * them, and ApplySavedSharedSettings applies them at Start; both are static and can run without a
 * paused menu.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

public sealed class BlockyPauseMenu : MonoBehaviour
{
    /// <summary>
    /// The current page selects both the input handling in Navigate and the drawing in OnGUI, and
    /// its name becomes the title on every page except Main.
    /// </summary>
    private enum Page { Main, Options, KeyBindings, Characters }

    /// <summary>
    /// Values cycled for Application.targetFrameRate, where -1 means no cap and is shown as
    /// UNLIMITED. When cycling, a current rate that is not in this list is treated as index 0.
    /// </summary>
    private static readonly int[] FpsLimits = { -1, 30, 60, 120, 144 };
    /// <summary>
    /// MSAA sample counts the menu allows; when a saved value is not in this list,
    /// ApplyGraphicsOverrides uses 0 instead.
    /// </summary>
    private static readonly int[] AntiAliasingLevels = { 0, 2, 4, 8 };
    /// <summary>
    /// ActivateMain switches on these indices, and leaving Options or KeyBindings reselects index 1
    /// or 4, so the order must stay in step with both.
    /// </summary>
    private static readonly string[] MainItems = {
        "RESUME", "OPTIONS", "EXIT TO MAIN MENU", "CHANGE CHARACTER", "KEY BINDINGS"
    };
    private static readonly string[] PcBindings = {
        "MOVE     W A S D", "JUMP     SPACE", "LOOK     MOUSE",
        "HANDS    LMB / RMB", "BREAK    B", "RESPAWN  R", "CHAT     T", "NPC MENU P (CYNETRA / SYRELOR)", "PAUSE    ESC"
    };
    private static readonly string[] PadBindings = {
        "MOVE     LEFT STICK", "JUMP     A / L-STICK CLICK", "LOOK     RIGHT STICK",
        "HANDS    LT / RT", "BREAK    X", "SPRINT   B (SUPPORTED CHARACTERS)", "NPC MENU D-PAD LEFT (CYNETRA / SYRELOR)", "CHAT     D-PAD RIGHT", "PAUSE    MENU / START"
    };
    /// <summary>
    /// AdjustSharedOption handles indices 0 to 11 and GetSharedOptionLabels builds 12 labels in the
    /// same order, so all three must change together. DrawCharacters also uses this value as its
    /// number of characters per page.
    /// </summary>
    public const int SharedOptionCount = 12;
    /// <summary>
    /// The Options page has one row more than the settings; its last row, index 12, is Back.
    /// </summary>
    private const int OptionCount = SharedOptionCount + 1; // shared settings + back
    public CharacterSelectionMenu characterSelector;
    public SplitScreenPlayers splitScreen;
    public NPCSpawner npcSpawner;
    public const string MainMenuSceneName = "BlockvilleMainMenu";

    /// <summary>
    /// Static, so any script can read it without a reference to the menu. Open sets it; Resume, the
    /// exit item and OnDestroy clear it.
    /// </summary>
    public static bool GameplayInputLocked { get; private set; }
    public bool IsPaused { get; private set; }
    public string CurrentPageName => page.ToString();
    public int MainItemCount => MainItems.Length;
    public int SettingsCount => SharedOptionCount;
    public bool UsesTransparentBackdrop => true;
    /// <summary>
    /// Matches the 16 rectangles listed in DrawFloatingBlocks.
    /// </summary>
    public int FloatingBlockCount => 16;

    private Page page;
    /// <summary>
    /// Highlighted row on the Main, Options and KeyBindings pages; the Characters page uses
    /// characterIndex instead.
    /// </summary>
    private int selected;
    private int characterIndex;
    /// <summary>
    /// -1 means no key capture is running. Otherwise it indexes RebindableActions, and Update
    /// passes input to CaptureBinding until a key arrives.
    /// </summary>
    private int bindingIndex = -1;
    /// <summary>
    /// Frame on which capture began, so that the same Return, Space or click that started it cannot
    /// also be taken as the new key.
    /// </summary>
    private int bindingStartedFrame;
    private int openedFrame;
    /// <summary>
    /// Set once the left stick passes the push threshold and cleared only when it drops below a
    /// lower one. A held stick therefore moves the selection one step instead of one step per
    /// frame.
    /// </summary>
    private bool stickLatched;
    /// <summary>
    /// Time scale from before pausing, restored by Resume and by OnDestroy.
    /// </summary>
    private float previousTimeScale = 1f;
    private string notice = string.Empty;
    private PlayerMovementTest owner;
    /// <summary>
    /// Null when the keyboard owns the menu; Update picks the whole input path from this.
    /// </summary>
    private Gamepad ownerPad;
    /// <summary>
    /// Compared against Time.unscaledTime, because Time.time stops while timeScale is 0.
    /// </summary>
    private float noticeUntil;
    private GUIStyle titleStyle, subtitleStyle, buttonStyle, selectedStyle, smallStyle, bindingStyle;
    private Texture2D panelTexture, redTexture, darkRedTexture, darkButtonTexture, selectedTexture;

    /// <summary>
    /// Applies the saved volume, sensitivities and graphics settings once, when the menu starts.
    /// </summary>
    private void Start()
    {
        ApplySavedSharedSettings();
    }

    /// <summary>
    /// Missing keys fall back to volume 1, mouse 3 and controller 170. The same defaults appear in
    /// AdjustSharedOption and GetSharedOptionLabels.
    /// </summary>
    public static void ApplySavedSharedSettings()
    {
        AudioListener.volume = PlayerPrefs.GetFloat("Blockville.MasterVolume", 1f);
        // Reaches only players that exist at this moment, because ApplySensitivities searches the
        // scene when called.
        ApplySensitivities(PlayerPrefs.GetFloat("Blockville.MouseSensitivity", 3f), PlayerPrefs.GetFloat("Blockville.ControllerSensitivity", 170f));
        ApplySavedGraphicsSettings();
    }

    private void Update()
    {
        if (!IsPaused)
        {
            // No pause can open over another menu or chat, or while time is already stopped.
            if (!CanOpen())
                return;

            if (BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Pause))
            {
                // The keyboard Pause gives the menu to the first player without a gamepad; when
                // there is none, Open returns and the game stays unpaused.
                Open(FindKeyboardPlayer(), null);
                return;
            }

            // The first pad in Gamepad.all whose Start was pressed this frame opens the menu for
            // the player assigned to that pad.
            foreach (Gamepad pad in Gamepad.all)
            {
                if (pad.startButton.wasPressedThisFrame)
                {
                    Open(FindPlayer(pad), pad);
                    return;
                }
            }
            return;
        }

        // Prevent the input that opened the pause menu from also acting as a menu selection.
        if (Time.frameCount <= openedFrame + 1)
            return;

        // During key capture, pause, back and navigation are all ignored, so Escape or Return can
        // themselves be bound.
        if (bindingIndex >= 0)
        {
            CaptureBinding();
            return;
        }

        // The keyboard owner closes the menu with the rebindable Pause action and a pad owner with
        // the fixed Start button. Only a pad has a separate back button, East.
        bool pausePressed = ownerPad == null ? BlockvilleInputBindings.Pressed(BlockvilleInputBindings.Action.Pause) : ownerPad.startButton.wasPressedThisFrame;
        bool backPressed = ownerPad != null && ownerPad.buttonEast.wasPressedThisFrame;
        if (pausePressed || backPressed)
        {
            // On Main this resumes; on any other page it returns to Main with row 0 selected.
            if (page == Page.Main) Resume();
            else { page = Page.Main; selected = 0; }
            return;
        }

        int vertical = 0, horizontal = 0;
        bool accept;
        if (ownerPad != null)
        {
            if (ownerPad.dpad.down.wasPressedThisFrame) vertical = 1; else if (ownerPad.dpad.up.wasPressedThisFrame) vertical = -1;
            if (ownerPad.dpad.right.wasPressedThisFrame) horizontal = 1; else if (ownerPad.dpad.left.wasPressedThisFrame) horizontal = -1;
            Vector2 stick = ownerPad.leftStick.ReadValue();
            // A squared magnitude above 0.55 is a stick length of about 0.74, and the latch
            // releases below 0.2, about 0.45. The larger axis decides the direction. Stick y is
            // positive upward, so pushing down gives vertical +1, which moves down the list.
            // Example: (0.3, -0.8) has squared length 0.73, |y| wins and y < 0, so vertical = 1.
            if (!stickLatched && stick.sqrMagnitude > 0.55f)
            {
                if (Mathf.Abs(stick.x) > Mathf.Abs(stick.y)) horizontal = stick.x > 0f ? 1 : -1;
                else vertical = stick.y < 0f ? 1 : -1;
                stickLatched = true;
            }
            else if (stick.sqrMagnitude < 0.2f) stickLatched = false;
            accept = ownerPad.buttonSouth.wasPressedThisFrame;
        }
        else
        {
            // Keyboard navigation uses fixed keys: arrows or WASD move, and Return or Space
            // accepts, whatever the rebindable bindings are.
            if (Input.GetKeyDown(KeyCode.DownArrow) || Input.GetKeyDown(KeyCode.S)) vertical = 1;
            else if (Input.GetKeyDown(KeyCode.UpArrow) || Input.GetKeyDown(KeyCode.W)) vertical = -1;
            if (Input.GetKeyDown(KeyCode.RightArrow) || Input.GetKeyDown(KeyCode.D)) horizontal = 1;
            else if (Input.GetKeyDown(KeyCode.LeftArrow) || Input.GetKeyDown(KeyCode.A)) horizontal = -1;
            accept = Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Space);
        }

        Navigate(vertical, horizontal, accept);
    }

    /// <summary>
    /// Applies one step of input to the current page. Main and Options wrap around at their ends,
    /// KeyBindings clamps, and Characters wraps through the options of the selector.
    /// </summary>
    private void Navigate(int vertical, int horizontal, bool accept)
    {
        if (page == Page.Main)
        {
            // Wraps around: moving up from row 0 gives (0 - 1 + 5) % 5 = 4, the last item.
            if (vertical != 0) selected = (selected + vertical + MainItems.Length) % MainItems.Length;
            if (accept) ActivateMain(selected);
        }
        else if (page == Page.Options)
        {
            if (vertical != 0) selected = (selected + vertical + OptionCount) % OptionCount;
            // Left and right change only setting rows, never the Back row. Accept steps a setting
            // by +1, which flips the on/off settings.
            if (horizontal != 0 && selected < SharedOptionCount) AdjustOption(selected, horizontal);
            if (accept)
            {
                // Back returns to Main with OPTIONS, index 1, highlighted.
                if (selected == SharedOptionCount) { page = Page.Main; selected = 1; }
                else AdjustOption(selected, 1);
            }
        }
        else if (page == Page.KeyBindings)
        {
            // The actions are laid out in two columns, so left and right move by one index and up
            // and down by two, clamped at the ends instead of wrapping. With 8 actions, Reset is
            // index 8 and Back index 9, and moving down from index 7 clamps to 9, which is Back.
            int count = BlockvilleInputBindings.RebindableActions.Length;
            int totalItems = count + 2; // reset + back
            if (horizontal != 0) selected = Mathf.Clamp(selected + horizontal, 0, totalItems - 1);
            if (vertical != 0) selected = Mathf.Clamp(selected + vertical * 2, 0, totalItems - 1);
            if (accept)
            {
                if (selected < count) BeginBinding(selected);
                else if (selected == count) { BlockvilleInputBindings.ResetAll(); notice = "KEY BINDINGS RESET"; noticeUntil = Time.unscaledTime + 2f; }
                else { page = Page.Main; selected = 4; }
            }
        }
        else
        {
            // With no selector or no options there is nothing to pick, and the return also stops
            // the modulo below from dividing by zero.
            int count = characterSelector != null && characterSelector.options != null ? characterSelector.options.Length : 0;
            if (count == 0) return;
            if (horizontal != 0) characterIndex = (characterIndex + horizontal + count) % count;
            // The grid has three columns, so up and down move by 3 and wrap. With 10 options,
            // moving up from index 1 gives (1 - 3 + 10) % 10 = 8.
            if (vertical != 0) characterIndex = (characterIndex + vertical * 3 + count) % count;
            if (accept) ApplyCharacter(characterIndex);
        }
    }

    /// <summary>
    /// Blocks opening while a character selection, a private chat or an NPC spawn menu is open, or
    /// while timeScale is 0. That last check also stops previousTimeScale from storing 0.
    /// </summary>
    private bool CanOpen()
    {
        foreach (CharacterSelectionMenu menu in Object.FindObjectsByType<CharacterSelectionMenu>(FindObjectsSortMode.None))
            if (menu.enabled && menu.IsChoosing) return false;
        foreach (PrivatePlayerChat chat in Object.FindObjectsByType<PrivatePlayerChat>(FindObjectsSortMode.None))
            if (chat.IsOpen) return false;
        foreach (NPCSpawnMenu npcMenu in Object.FindObjectsByType<NPCSpawnMenu>(FindObjectsSortMode.None))
            if (npcMenu.IsOpen) return false;
        return Time.timeScale > 0f;
    }

    /// <summary>
    /// Runs only when a player was found for the device. It resets the menu to Main, unlocks the
    /// cursor for clicking and records the frame so that the opening press is skipped.
    /// </summary>
    private void Open(PlayerMovementTest source, Gamepad pad)
    {
        if (source == null) return;
        owner = source;
        ownerPad = pad;
        page = Page.Main;
        selected = 0;
        bindingIndex = -1;
        notice = string.Empty;
        // Falls back to 1 if the scale is already 0, so Resume never restores a frozen game.
        previousTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
        GameplayInputLocked = true;
        Time.timeScale = 0f;
        IsPaused = true;
        openedFrame = Time.frameCount;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Undoes Open: restores the saved time scale, lifts the input lock and locks and hides the
    /// cursor again.
    /// </summary>
    private void Resume()
    {
        IsPaused = false;
        GameplayInputLocked = false;
        Time.timeScale = previousTimeScale;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        owner = null;
        ownerPad = null;
        page = Page.Main;
        bindingIndex = -1;
    }

    /// <summary>
    /// GameplayInputLocked is static and timeScale is global, so both would stay locked after this
    /// object is destroyed mid-pause unless restored here. The style textures are made with
    /// HideAndDontSave, so they are destroyed here too, or each new menu would leave five behind.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Texture2D texture in new[] { panelTexture, redTexture, darkRedTexture, darkButtonTexture, selectedTexture })
            if (texture != null) Destroy(texture);
        // Only a paused menu changed timeScale and the lock, so an unpaused one leaves them as
        // they are.
        if (!IsPaused) return;
        GameplayInputLocked = false;
        Time.timeScale = previousTimeScale;
    }

    /// <summary>
    /// Shared by the accept step in Navigate and by mouse clicks in DrawMain.
    /// </summary>
    private void ActivateMain(int index)
    {
        switch (index)
        {
            case 0: Resume(); break;
            case 1: page = Page.Options; selected = 0; break;
            // Clears the pause state and sets timeScale to 1 before loading, because both the
            // timeScale and the static lock would otherwise carry into the loaded scene.
            case 2:
                IsPaused = false;
                GameplayInputLocked = false;
                Time.timeScale = 1f;
                SceneManager.LoadScene(MainMenuSceneName);
                break;
            case 3: page = Page.Characters; selected = 0; break;
            case 4: page = Page.KeyBindings; selected = 0; break;
        }
    }

    /// <summary>
    /// Uses the owning player, or else the keyboard player, as the source of the current
    /// sensitivities.
    /// </summary>
    private void AdjustOption(int index, int direction)
    {
        AdjustSharedOption(index, direction, owner != null ? owner : FindKeyboardPlayer());
    }

    /// <summary>
    /// Changes setting index by one step in direction (+1 or -1 from the callers here), applies it
    /// at once and saves all prefs at the end. Index 0 is volume, 1 and 2 are sensitivities, 3 to 9
    /// are graphics and display settings, 10 is FOV and 11 is the player 1 gamepad.
    /// </summary>
    public static void AdjustSharedOption(int index, int direction, PlayerMovementTest reference = null)
    {
        if (index == 0)
        {
            // Steps of 0.1 clamped to 0..1; for example, 0.95 + 0.1 becomes 1.
            AudioListener.volume = Mathf.Clamp01(AudioListener.volume + direction * 0.1f);
            PlayerPrefs.SetFloat("Blockville.MasterVolume", AudioListener.volume);
        }
        else if (index <= 2)
        {
            // Reads both sensitivities from the reference player, or with none from the saved
            // settings (defaults 3 and 170, as in ApplySavedSharedSettings). It then writes and
            // saves both for every player, even when only one changed.
            float mouse = reference != null ? reference.mouseLookSensitivity : PlayerPrefs.GetFloat("Blockville.MouseSensitivity", 3f);
            float controller = reference != null ? reference.controllerLookSensitivity : PlayerPrefs.GetFloat("Blockville.ControllerSensitivity", 170f);
            // Mouse moves in steps of 0.25 within 0.5..8, and the controller in steps of 10 within
            // 60..300.
            if (index == 1) mouse = Mathf.Clamp(mouse + direction * 0.25f, 0.5f, 8f);
            else controller = Mathf.Clamp(controller + direction * 10f, 60f, 300f);
            ApplySensitivities(mouse, controller);
            PlayerPrefs.SetFloat("Blockville.MouseSensitivity", mouse);
            PlayerPrefs.SetFloat("Blockville.ControllerSensitivity", controller);
        }
        else if (index == 3)
        {
            // Cycles with wraparound through the quality levels. Max(1) keeps the modulo valid
            // when none are defined.
            int count = Mathf.Max(1, QualitySettings.names.Length);
            int quality = (QualitySettings.GetQualityLevel() + direction + count) % count;
            QualitySettings.SetQualityLevel(quality, true);
            PlayerPrefs.SetInt("Blockville.QualityLevel", quality);
            // A quality level carries its own shadows, anti-aliasing and VSync values, so the
            // saved overrides are applied again after the switch.
            ApplyGraphicsOverrides();
        }
        else if (index == 4)
        {
            // Steps from the saved value, not from the live buffers. It rounds to one decimal so
            // repeated 0.1 steps do not drift, then clamps to 0.5..1.5. Example: 1.0 + 0.1 → 11 /
            // 10 = 1.1.
            float scale = Mathf.Clamp(Mathf.Round((PlayerPrefs.GetFloat("Blockville.RenderScale", 1f) + direction * .1f) * 10f) / 10f, .5f, 1.5f);
            PlayerPrefs.SetFloat("Blockville.RenderScale", scale);
            ScalableBufferManager.ResizeBuffers(scale, scale);
        }
        else if (index == 5)
        {
            // Cycles the three ShadowQuality values 0, 1 and 2 with wraparound.
            int quality = ((int)QualitySettings.shadows + direction + 3) % 3;
            QualitySettings.shadows = (ShadowQuality)quality; PlayerPrefs.SetInt("Blockville.Shadows", quality);
        }
        else if (index == 6)
        {
            // Finds the current MSAA level in the allowed list and steps to the next with
            // wraparound. An unknown current value counts as index 0, so +1 gives 2x.
            int current = System.Array.IndexOf(AntiAliasingLevels, QualitySettings.antiAliasing);
            if (current < 0) current = 0;
            int next = (current + direction + AntiAliasingLevels.Length) % AntiAliasingLevels.Length;
            QualitySettings.antiAliasing = AntiAliasingLevels[next]; PlayerPrefs.SetInt("Blockville.AntiAliasing", AntiAliasingLevels[next]);
        }
        else if (index == 7)
        {
            // Toggles whatever the direction, so any count above 1 becomes 0.
            QualitySettings.vSyncCount = QualitySettings.vSyncCount <= 0 ? 1 : 0; PlayerPrefs.SetInt("Blockville.VSync", QualitySettings.vSyncCount);
        }
        else if (index == 8)
        {
            // Toggles whatever the direction.
            bool full = !Screen.fullScreen; Screen.fullScreen = full; PlayerPrefs.SetInt("Blockville.Fullscreen", full ? 1 : 0);
        }
        else if (index == 9)
        {
            // Example: a rate of 60 is index 2, and direction -1 gives 30. A rate of 90 is not in
            // the list, counts as index 0, and +1 gives 30.
            int current = System.Array.IndexOf(FpsLimits, Application.targetFrameRate);
            if (current < 0) current = 0;
            int next = (current + direction + FpsLimits.Length) % FpsLimits.Length;
            Application.targetFrameRate = FpsLimits[next]; PlayerPrefs.SetInt("Blockville.FpsLimit", Application.targetFrameRate);
        }
        else if (index == 10)
        {
            // Steps of 5 within 50..110, saved first and then pushed to every player camera.
            float fov = Mathf.Clamp(PlayerPrefs.GetFloat("Blockville.FieldOfView", 70f) + direction * 5f, 50f, 110f);
            PlayerPrefs.SetFloat("Blockville.FieldOfView", fov); ApplyFieldOfView(fov);
        }
        else if (index == 11)
        {
            // Flips the setting whatever the direction.
            SplitScreenPlayers.SetPlayerOneGamepadEnabled(!SplitScreenPlayers.PlayerOneGamepadEnabled);
        }
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Restores graphics and display settings at start. Quality comes first, so the overrides
    /// applied after it win. Each missing key falls back to the live value, or to 1 for render
    /// scale, -1 for the FPS limit and 70 for FOV.
    /// </summary>
    private static void ApplySavedGraphicsSettings()
    {
        int count = Mathf.Max(0, QualitySettings.names.Length - 1);
        // The clamp keeps a saved level valid if fewer quality levels now exist.
        QualitySettings.SetQualityLevel(Mathf.Clamp(PlayerPrefs.GetInt("Blockville.QualityLevel", QualitySettings.GetQualityLevel()), 0, count), true);
        ApplyGraphicsOverrides();
        float renderScale = Mathf.Clamp(PlayerPrefs.GetFloat("Blockville.RenderScale", 1f), .5f, 1.5f);
        ScalableBufferManager.ResizeBuffers(renderScale, renderScale);
        Application.targetFrameRate = PlayerPrefs.GetInt("Blockville.FpsLimit", -1);
        Screen.fullScreen = PlayerPrefs.GetInt("Blockville.Fullscreen", Screen.fullScreen ? 1 : 0) != 0;
        ApplyFieldOfView(Mathf.Clamp(PlayerPrefs.GetFloat("Blockville.FieldOfView", 70f), 50f, 110f));
    }

    /// <summary>
    /// Reads back saved shadows, anti-aliasing and VSync. Each clamp or list check keeps a bad
    /// stored value within what AdjustSharedOption itself can produce.
    /// </summary>
    private static void ApplyGraphicsOverrides()
    {
        QualitySettings.shadows = (ShadowQuality)Mathf.Clamp(PlayerPrefs.GetInt("Blockville.Shadows", (int)QualitySettings.shadows), 0, 2);
        int antiAliasing = PlayerPrefs.GetInt("Blockville.AntiAliasing", QualitySettings.antiAliasing);
        QualitySettings.antiAliasing = System.Array.IndexOf(AntiAliasingLevels, antiAliasing) >= 0 ? antiAliasing : 0;
        QualitySettings.vSyncCount = Mathf.Clamp(PlayerPrefs.GetInt("Blockville.VSync", QualitySettings.vSyncCount), 0, 1);
    }

    /// <summary>
    /// Searches the scene on each call, so only players that exist at the time are changed. The
    /// true argument includes inactive cameras.
    /// </summary>
    private static void ApplyFieldOfView(float fov)
    {
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            foreach (Camera cam in player.GetComponentsInChildren<Camera>(true)) cam.fieldOfView = fov;
    }

    private static void ApplySensitivities(float mouse, float controller)
    {
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
        {
            player.mouseLookSensitivity = mouse;
            player.controllerLookSensitivity = controller;
        }
    }

    /// <summary>
    /// Returns false and leaves characterIndex and the notice unchanged when there is no selector
    /// or owner, or when the selector refuses the change. On success it shows the public character
    /// name for two seconds.
    /// </summary>
    private bool ApplyCharacter(int index)
    {
        if (characterSelector == null || owner == null || !characterSelector.ApplyCharacter(owner, index)) return false;
        characterIndex = index;
        notice = "CHANGED TO " + BlockvillePublicNames.Character(characterSelector.options[index].displayName).ToUpperInvariant();
        noticeUntil = Time.unscaledTime + 2f;
        return true;
    }

    /// <summary>
    /// Returns the first player with no assigned gamepad, or null. With FindObjectsSortMode.None,
    /// which one comes first is not ordered when there are several.
    /// </summary>
    private static PlayerMovementTest FindKeyboardPlayer()
    {
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            if (player.AssignedGamepad == null) return player;
        return null;
    }

    /// <summary>
    /// Matches the player whose assigned gamepad is this pad; returns null when no player uses it.
    /// </summary>
    private static PlayerMovementTest FindPlayer(Gamepad pad)
    {
        foreach (PlayerMovementTest player in Object.FindObjectsByType<PlayerMovementTest>(FindObjectsSortMode.None))
            if (player.AssignedGamepad == pad) return player;
        return null;
    }

    /// <summary>
    /// Runs for each GUI event while paused. It creates the styles on first use, sizes the panel to
    /// the screen, then draws the decoration, title, owner line, current page and any live notice.
    /// </summary>
    private void OnGUI()
    {
        if (!IsPaused) return;
        EnsureStyles();
        // Grid pages get a wider panel. Both sizes keep a margin inside the screen; on an 800x600
        // screen, width = min(610, 770) = 610 and height = min(700, 576) = 576.
        float width = page == Page.Characters || page == Page.KeyBindings ? Mathf.Min(900f, Screen.width - 30f) : Mathf.Min(610f, Screen.width - 30f);
        float height = Mathf.Min(700f, Screen.height - 24f);
        Rect panel = new Rect((Screen.width - width) * .5f, (Screen.height - height) * .5f, width, height);
        DrawFloatingBlocks(panel);
        DrawBlockPanel(panel);
        GUI.Label(new Rect(panel.x + 28f, panel.y + 18f, panel.width - 56f, 58f), page == Page.Main ? "BLOCKVILLE // PAUSED" : page.ToString().ToUpperInvariant(), titleStyle);
        GUI.Label(new Rect(panel.x + 28f, panel.y + 72f, panel.width - 56f, 28f), OwnerLabel(), subtitleStyle);
        if (page == Page.Main) DrawMain(panel);
        else if (page == Page.Options) DrawOptions(panel);
        else if (page == Page.KeyBindings) DrawBindings(panel);
        else DrawCharacters(panel);
        if (!string.IsNullOrEmpty(notice) && Time.unscaledTime < noticeUntil)
            GUI.Label(new Rect(panel.x + 25f, panel.yMax - 58f, panel.width - 50f, 38f), notice, subtitleStyle);
    }

    /// <summary>
    /// Rows are 82 pixels apart. A click selects the row and activates it just as accept does.
    /// </summary>
    private void DrawMain(Rect panel)
    {
        for (int i = 0; i < MainItems.Length; i++)
        {
            Rect row = new Rect(panel.x + 75f, panel.y + 125f + i * 82, panel.width - 150f, 62f);
            if (GUI.Button(row, MainItems[i], i == selected ? selectedStyle : buttonStyle)) { selected = i; ActivateMain(i); }
        }
        GUI.Label(new Rect(panel.x + 30f, panel.yMax - 92f, panel.width - 60f, 26f), "ESC / MENU BUTTON TO RESUME", smallStyle);
    }

    /// <summary>
    /// The labels include Back, so the last index returns to Main with OPTIONS selected, and any
    /// other click steps that setting by +1.
    /// </summary>
    private void DrawOptions(Rect panel)
    {
        string[] labels = GetSharedOptionLabels(owner != null ? owner : FindKeyboardPlayer(), true);
        for (int i = 0; i < labels.Length; i++)
        {
            if (GUI.Button(new Rect(panel.x + 55f, panel.y + 112f + i * 41, panel.width - 110f, 36f), labels[i], i == selected ? selectedStyle : buttonStyle))
            {
                selected = i;
                if (i == labels.Length - 1) { page = Page.Main; selected = 1; }
                else AdjustOption(i, 1);
            }
        }
        GUI.Label(new Rect(panel.x + 35f, panel.yMax - 48f, panel.width - 70f, 24f), "LEFT / RIGHT TO ADJUST — CHANGES SAVE AUTOMATICALLY", smallStyle);
    }

    /// <summary>
    /// Builds the setting rows in the same index order that AdjustSharedOption uses, reading live
    /// values where they exist and PlayerPrefs otherwise. When the menu owner is null, the
    /// sensitivities come from the saved prefs. Set includeBack to append the Back row used by the
    /// Options page.
    /// </summary>
    public static string[] GetSharedOptionLabels(PlayerMovementTest reference = null, bool includeBack = false)
    {
        float mouse = reference != null ? reference.mouseLookSensitivity : PlayerPrefs.GetFloat("Blockville.MouseSensitivity", 3f);
        float controller = reference != null ? reference.controllerLookSensitivity : PlayerPrefs.GetFloat("Blockville.ControllerSensitivity", 170f);
        float renderScale = PlayerPrefs.GetFloat("Blockville.RenderScale", 1f);
        float fov = PlayerPrefs.GetFloat("Blockville.FieldOfView", 70f);
        // The level index is clamped before lookup, and "DEFAULT" is shown when no quality levels
        // exist.
        string quality = QualitySettings.names.Length > 0 ? QualitySettings.names[Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, QualitySettings.names.Length - 1)] : "DEFAULT";
        string fps = Application.targetFrameRate <= 0 ? "UNLIMITED" : Application.targetFrameRate.ToString();
        string[] labels = { "MASTER VOLUME     " + Mathf.RoundToInt(AudioListener.volume * 100f) + "%", "MOUSE LOOK        " + mouse.ToString("F2"), "CONTROLLER LOOK   " + Mathf.RoundToInt(controller), "GRAPHICS QUALITY  " + quality.ToUpperInvariant(), "RENDER SCALE      " + Mathf.RoundToInt(renderScale * 100f) + "%", "SHADOWS           " + QualitySettings.shadows.ToString().ToUpperInvariant(), "ANTI-ALIASING     " + (QualitySettings.antiAliasing == 0 ? "OFF" : QualitySettings.antiAliasing + "X"), "VSYNC             " + (QualitySettings.vSyncCount > 0 ? "ON" : "OFF"), "FULLSCREEN        " + (Screen.fullScreen ? "ON" : "OFF"), "FPS LIMIT         " + fps, "CAMERA FOV        " + Mathf.RoundToInt(fov), "PLAYER 1 GAMEPAD  " + (SplitScreenPlayers.PlayerOneGamepadEnabled ? "ON" : "OFF") };
        if (!includeBack) return labels;
        System.Array.Resize(ref labels, labels.Length + 1); labels[labels.Length - 1] = "< BACK";
        return labels;
    }

    /// <summary>
    /// Draws the actions as a two-column grid, with action i at row i / 2 and column i % 2,
    /// matching the two-index vertical step in Navigate. Example: i = 5 is row 2, column 1. Reset
    /// and Back are the two indices after the last action.
    /// </summary>
    private void DrawBindings(Rect panel)
    {
        BlockvilleInputBindings.Action[] actions = BlockvilleInputBindings.RebindableActions;
        GUI.Label(new Rect(panel.x + 30f, panel.y + 108f, panel.width - 60f, 32f), bindingIndex >= 0 ? "PRESS A NEW KEY OR MOUSE BUTTON" : "SELECT AN ACTION TO CHANGE ITS KEY", subtitleStyle);
        // Each column takes half of the panel's inner width minus one gap.
        float gap = 12f, buttonWidth = (panel.width - 82f - gap) * 0.5f;
        float y = panel.y + 150f;
        for (int i = 0; i < actions.Length; i++)
        {
            int row = i / 2, column = i % 2;
            Rect cell = new Rect(panel.x + 35f + column * (buttonWidth + gap), y + row * 57f, buttonWidth, 46f);
            string current = BlockvilleInputBindings.KeyLabel(BlockvilleInputBindings.Get(actions[i]));
            string label = bindingIndex == i ? "[ PRESS KEY ]" : BlockvilleInputBindings.Label(actions[i]) + "  :  " + current;
            if (GUI.Button(cell, label, i == selected || i == bindingIndex ? selectedStyle : buttonStyle)) { selected = i; BeginBinding(i); }
        }
        int resetIndex = actions.Length, backIndex = resetIndex + 1;
        Rect reset = new Rect(panel.x + 35f, panel.yMax - 105f, buttonWidth, 48f);
        Rect back = new Rect(panel.x + 35f + buttonWidth + gap, panel.yMax - 105f, buttonWidth, 48f);
        if (GUI.Button(reset, "RESET DEFAULTS", selected == resetIndex ? selectedStyle : buttonStyle)) { selected = resetIndex; BlockvilleInputBindings.ResetAll(); notice = "KEY BINDINGS RESET"; noticeUntil = Time.unscaledTime + 2f; }
        // Back also cancels any running key capture.
        if (GUI.Button(back, "< BACK", selected == backIndex ? selectedStyle : buttonStyle)) { page = Page.Main; selected = 4; bindingIndex = -1; }
        GUI.Label(new Rect(panel.x + 35f, panel.yMax - 51f, panel.width - 70f, 24f), "CONTROLLER: LEFT STICK / A / LT / RT / X / START (FIXED)", smallStyle);
    }

    /// <summary>
    /// Clamps the index to a valid action and records the frame, so CaptureBinding skips the
    /// current press.
    /// </summary>
    private void BeginBinding(int index)
    {
        bindingIndex = Mathf.Clamp(index, 0, BlockvilleInputBindings.RebindableActions.Length - 1);
        bindingStartedFrame = Time.frameCount;
    }

    /// <summary>
    /// Waits until a later frame with a key down, then binds the first non-joystick KeyCode
    /// pressed, keyboard or mouse, to the action being captured. Skipping names that start with
    /// "Joystick" keeps gamepad buttons out of the bindings. Capture ends after one key is bound
    /// and shows it as a notice.
    /// </summary>
    private void CaptureBinding()
    {
        if (Time.frameCount <= bindingStartedFrame || !Input.anyKeyDown)
            return;

        foreach (KeyCode key in System.Enum.GetValues(typeof(KeyCode)))
        {
            if (key == KeyCode.None || key.ToString().StartsWith("Joystick", System.StringComparison.Ordinal))
                continue;
            if (!Input.GetKeyDown(key))
                continue;
            BlockvilleInputBindings.Action action = BlockvilleInputBindings.RebindableActions[bindingIndex];
            BlockvilleInputBindings.Set(action, key);
            notice = BlockvilleInputBindings.Label(action) + " = " + BlockvilleInputBindings.KeyLabel(key);
            noticeUntil = Time.unscaledTime + 2f;
            bindingIndex = -1;
            return;
        }
    }

    /// <summary>
    /// Shows characters in pages of 12, taking the page from characterIndex. The local page shadows
    /// the field of the same name inside this method. Example: with 20 options and index 14, page =
    /// 1, pageCount = 2 and the page shows options 12 to 19.
    /// </summary>
    private void DrawCharacters(Rect panel)
    {
        if (characterSelector == null || characterSelector.options == null) return;
        int page = characterIndex / SharedOptionCount;
        int pageCount = Mathf.CeilToInt(characterSelector.options.Length / (float)SharedOptionCount);
        int start = page * SharedOptionCount;
        int end = Mathf.Min(start + SharedOptionCount, characterSelector.options.Length);
        float gap = 10f, optionWidth = (panel.width - 70f - gap * 2f) / 3f;
        for (int option = start; option < end; option++)
        {
            int visible = option - start;
            // Three columns, with rows 88 pixels apart, matching the steps of 1 and 3 in Navigate.
            Rect row = new Rect(panel.x + 35f + (visible % 3) * (optionWidth + gap), panel.y + 130f + (visible / 3) * 88f, optionWidth, 68f);
            if (GUI.Button(row, BlockvillePublicNames.Character(characterSelector.options[option].displayName), option == characterIndex ? selectedStyle : buttonStyle)) { characterIndex = option; ApplyCharacter(option); }
        }
        // Previous and Next jump characterIndex to the first character of the adjacent page and
        // wrap around. They only move the highlight and apply no character.
        if (GUI.Button(new Rect(panel.x + 35f, panel.yMax - 105f, 150f, 48f), "< PREVIOUS", buttonStyle)) characterIndex = ((page - 1 + pageCount) % pageCount) * SharedOptionCount;
        if (GUI.Button(new Rect(panel.xMax - 185f, panel.yMax - 105f, 150f, 48f), "NEXT >", buttonStyle)) characterIndex = ((page + 1) % pageCount) * SharedOptionCount;
        GUI.Label(new Rect(panel.center.x - 90f, panel.yMax - 104f, 180f, 40f), "PAGE " + (page + 1) + " / " + pageCount, smallStyle);
    }

    /// <summary>
    /// Empty when no one owns the menu. The keyboard owner is labelled as such, and a pad owner by
    /// its GameObject name.
    /// </summary>
    private string OwnerLabel() => owner == null ? "" : owner.AssignedGamepad == null ? "KEYBOARD PLAYER" : owner.gameObject.name.ToUpperInvariant();

    /// <summary>
    /// Draws a drop shadow offset by 13 pixels, the red body, a top stripe, a dark bottom stripe
    /// and two small tabs in the top corners.
    /// </summary>
    private void DrawBlockPanel(Rect panel)
    {
        GUI.DrawTexture(new Rect(panel.x + 13f, panel.y + 13f, panel.width, panel.height), darkRedTexture);
        GUI.DrawTexture(panel, redTexture);
        GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 9f), selectedTexture);
        GUI.DrawTexture(new Rect(panel.x, panel.yMax - 9f, panel.width, 9f), darkRedTexture);
        GUI.DrawTexture(new Rect(panel.x + 18f, panel.y + 18f, 48f, 10f), selectedTexture);
        GUI.DrawTexture(new Rect(panel.xMax - 66f, panel.y + 18f, 48f, 10f), selectedTexture);
    }

    /// <summary>
    /// Places the 16 decorative blocks at fixed offsets beside the panel's left and right edges and
    /// clamps each onto the screen. Any block that would then overlap the panel is skipped, so
    /// narrow screens show fewer.
    /// </summary>
    private void DrawFloatingBlocks(Rect panel)
    {
        float left = Mathf.Max(10f, panel.x - 155f), right = Mathf.Min(Screen.width - 75f, panel.xMax + 35f);
        Rect[] blocks = { new Rect(left + 18f, panel.y + 34f, 42, 34), new Rect(left + 92f, panel.y + 132f, 35, 58), new Rect(left + 3f, panel.y + 248f, 22, 24), new Rect(left + 70f, panel.y + 360f, 66, 58), new Rect(left + 28f, panel.y + 516f, 43, 38), new Rect(left + 98f, panel.y + 624f, 61, 28), new Rect(left - 35f, panel.y + 348f, 64, 61), new Rect(left + 76f, panel.y + 474f, 37, 31), new Rect(right, panel.y + 24f, 29, 20), new Rect(right + 75f, panel.y + 112f, 34, 20), new Rect(right - 18f, panel.y + 145f, 49, 51), new Rect(right + 47f, panel.y + 252f, 40, 64), new Rect(right + 4f, panel.y + 424f, 51, 40), new Rect(right + 72f, panel.y + 558f, 32, 12), new Rect(right + 12f, panel.y + 650f, 13, 40), new Rect(right + 84f, panel.y + 360f, 50, 40) };
        foreach (Rect raw in blocks)
        {
            Rect block = new Rect(Mathf.Clamp(raw.x, 3f, Screen.width - raw.width - 3f), Mathf.Clamp(raw.y, 3f, Screen.height - raw.height - 3f), raw.width, raw.height);
            if (!block.Overlaps(panel)) GUI.DrawTexture(block, redTexture);
        }
    }

    /// <summary>
    /// Runs once, with titleStyle as the guard. It is called from OnGUI because GUI.skin can only
    /// be read there. The textures made here are destroyed in OnDestroy.
    /// </summary>
    private void EnsureStyles()
    {
        if (titleStyle != null) return;
        panelTexture = Solid(new Color(0f, 0f, 0f, 0f));
        redTexture = Solid(new Color(0.94f, 0.035f, 0.07f, 0.96f));
        darkRedTexture = Solid(new Color(0.36f, 0.012f, 0.035f, 0.98f));
        darkButtonTexture = Solid(new Color(0.19f, 0.018f, 0.035f, 0.98f));
        selectedTexture = Solid(new Color(1f, 0.63f, 0.08f, 1f));
        titleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 31, fontStyle = FontStyle.Bold };
        titleStyle.normal.textColor = Color.white;
        subtitleStyle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 17, fontStyle = FontStyle.Bold };
        subtitleStyle.normal.textColor = new Color(1f, .91f, .72f);
        smallStyle = new GUIStyle(subtitleStyle) { fontSize = 14 };
        buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 19, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        // Hovering an unselected button shows the selected colour, so the mouse gives the same
        // highlight as the keyboard or pad.
        buttonStyle.normal.background = darkButtonTexture; buttonStyle.normal.textColor = Color.white; buttonStyle.hover.background = selectedTexture; buttonStyle.hover.textColor = new Color(.18f, .02f, .02f);
        selectedStyle = new GUIStyle(buttonStyle);
        selectedStyle.normal.background = selectedTexture; selectedStyle.normal.textColor = new Color(.01f,.06f,.09f); selectedStyle.hover.background = selectedTexture; selectedStyle.hover.textColor = new Color(.18f,.02f,.02f);
        bindingStyle = new GUIStyle(GUI.skin.label) { fontSize = 15, fontStyle = FontStyle.Bold };
        bindingStyle.normal.textColor = new Color(1f, .96f, .88f);
    }

    /// <summary>
    /// Builds a 1x1 texture of one colour that stretches over any rectangle. Point filtering keeps
    /// the colour flat, and HideAndDontSave keeps the texture out of the hierarchy and out of
    /// saving.
    /// </summary>
    private static Texture2D Solid(Color color)
    {
        Texture2D texture = new Texture2D(1, 1); texture.hideFlags = HideFlags.HideAndDontSave; texture.filterMode = FilterMode.Point; texture.SetPixel(0, 0, color); texture.Apply(); return texture;
    }
}
