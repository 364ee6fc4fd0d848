using UnityEngine;

/// <summary>
/// The keyboard and mouse bindings of the gameplay actions. Each action is bound to one KeyCode,
/// saved in PlayerPrefs under "Blockville.Binding.&lt;Action&gt;" and read from there on every query,
/// so a rebinding from the pause menu acts at once and is kept across runs. The pause lock does not
/// gate these reads: the pause menu itself reads Pause while the game is locked.
/// </summary>
public static class BlockvilleInputBindings
{
    public enum Action
    {
        MoveForward, MoveBackward, MoveLeft, MoveRight, Jump, Sprint, Interact,
        LeftHand, RightHand, Break, Respawn, Chat, NpcMenu, Pause
    }

    /// <summary>
    /// Every action, in the order the key bindings page draws them (two per row).
    /// </summary>
    public static readonly Action[] RebindableActions =
    {
        Action.MoveForward, Action.MoveBackward, Action.MoveLeft, Action.MoveRight, Action.Jump,
        Action.Sprint, Action.Interact, Action.LeftHand, Action.RightHand, Action.Break,
        Action.Respawn, Action.Chat, Action.NpcMenu, Action.Pause
    };

    /// <summary>
    /// Defaults, indexed by Action, as the help texts and prompts name them (W A S D, SPACE, E,
    /// LMB / RMB, B, R, T, P, ESC).
    /// </summary>
    private static readonly KeyCode[] Defaults =
    {
        KeyCode.W, KeyCode.S, KeyCode.A, KeyCode.D, KeyCode.Space, KeyCode.LeftShift, KeyCode.E,
        KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.B, KeyCode.R, KeyCode.T, KeyCode.P, KeyCode.Escape
    };

    private const string PrefsPrefix = "Blockville.Binding.";

    public static KeyCode Get(Action action)
    {
        return (KeyCode)PlayerPrefs.GetInt(PrefsPrefix + action, (int)Defaults[(int)action]);
    }

    public static void Set(Action action, KeyCode key)
    {
        PlayerPrefs.SetInt(PrefsPrefix + action, (int)key);
        PlayerPrefs.Save();
    }

    public static void ResetAll()
    {
        foreach (Action action in RebindableActions)
            PlayerPrefs.SetInt(PrefsPrefix + action, (int)Defaults[(int)action]);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// True on the frame the bound key went down.
    /// </summary>
    public static bool Pressed(Action action)
    {
        return Input.GetKeyDown(Get(action));
    }

    /// <summary>
    /// True while the bound key is down.
    /// </summary>
    public static bool Held(Action action)
    {
        return Input.GetKey(Get(action));
    }

    /// <summary>
    /// The action's name in capitals with spaces between its words: MoveForward gives "MOVE FORWARD".
    /// </summary>
    public static string Label(Action action)
    {
        return Words(action.ToString());
    }

    /// <summary>
    /// Short names for the keys the help texts shorten ("ESC", "LMB", "RMB", digits); the others
    /// are their KeyCode names in capitals: Space gives "SPACE", LeftShift "LEFT SHIFT".
    /// </summary>
    public static string KeyLabel(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.Escape: return "ESC";
            case KeyCode.Mouse0: return "LMB";
            case KeyCode.Mouse1: return "RMB";
            case KeyCode.Mouse2: return "MMB";
        }
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) return ((int)(key - KeyCode.Alpha0)).ToString();
        return Words(key.ToString());
    }

    private static string Words(string name)
    {
        System.Text.StringBuilder text = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) text.Append(' ');
            text.Append(char.ToUpperInvariant(name[i]));
        }
        return text.ToString();
    }
}
