using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The play menu of the main menu, and the facade the game's scripts call for LAN play. With no LAN
/// session every request is answered locally: NPC spawns and remote-player breaks are left to the
/// caller, and shared objects are never granted, so a kinematic body stays a fixed anchor.
/// </summary>
public static class BlockvilleLanMultiplayer
{
    private static PlayMenu playMenu;

    public static bool IsPlayMenuOpen { get { return playMenu != null; } }

    /// <summary>
    /// Shows the play menu over the main menu: SOLO loads the gameplay scene, BACK closes it.
    /// </summary>
    public static void OpenPlayMenu()
    {
        if (playMenu != null) return;
        playMenu = new GameObject("Blockville Play Menu").AddComponent<PlayMenu>();
    }

    /// <summary>
    /// False: with no session the caller spawns the NPC itself.
    /// </summary>
    public static bool RequestSharedNpcSpawn(NPCSpawner spawner, int optionIndex, Transform sourcePlayer)
    {
        return false;
    }

    /// <summary>
    /// False: with no session no body is shared, so none is granted.
    /// </summary>
    public static bool TryBeginSharedObjectInteraction(Rigidbody body)
    {
        return false;
    }

    public static void EndSharedObjectInteraction(Rigidbody body)
    {
    }

    public static void RequestRemotePlayerBreak(ulong playerId, Vector3 impact)
    {
    }

    private sealed class PlayMenu : MonoBehaviour
    {
        private GUIStyle titleStyle, buttonStyle, panelStyle;

        private void OnGUI()
        {
            EnsureStyles();
            // Centred, clear of the title buttons at the bottom left, which keep drawing underneath.
            float width = Mathf.Min(420f, Screen.width - 30f), height = 300f;
            Rect panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
            GUI.Box(panel, GUIContent.none, panelStyle);
            GUI.Label(new Rect(panel.x + 28f, panel.y + 18f, panel.width - 56f, 58f), "PLAY", titleStyle);
            if (GUI.Button(new Rect(panel.x + 55f, panel.y + 100f, panel.width - 110f, 70f), "SOLO", buttonStyle))
            {
                Close();
                SceneManager.LoadScene(MainMenuChaosDirector.GameplaySceneName);
                return;
            }
            if (GUI.Button(new Rect(panel.x + 55f, panel.y + 190f, panel.width - 110f, 70f), "BACK", buttonStyle)) Close();
        }

        private void Close()
        {
            playMenu = null;
            Destroy(gameObject);
        }

        private void EnsureStyles()
        {
            if (titleStyle != null) return;
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 40, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } };
            buttonStyle = new GUIStyle(GUI.skin.button) { fontSize = 30, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { background = Solid(new Color(0.94f, 0.08f, 0.11f, 0.96f)), textColor = Color.white } };
            panelStyle = new GUIStyle(GUI.skin.box) { normal = { background = Solid(new Color(0.055f, 0.07f, 0.095f, 0.94f)) } };
        }

        private static Texture2D Solid(Color color)
        {
            Texture2D texture = new Texture2D(1, 1);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
