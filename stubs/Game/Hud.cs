// Stand-in for the game's HUD and text UI (MessageHud, Chat, Console, TextInput, Hud, Localization): plain members for the plug-ins, not the game.
using System.Collections.Generic;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    public readonly List<string> m_center = new List<string>();     // stand-in: centre messages shown
    public readonly List<string> m_topLeft = new List<string>();    // stand-in: top-left messages shown

    private void Awake()
    {
        instance = this;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool fromPlayer = false)
    {
        (type == MessageType.Center ? m_center : m_topLeft).Add(text);
    }
}

public partial class Chat
{
    public static Chat instance = new Chat();
    public bool m_hasFocus;                 // stand-in: what HasFocus answers

    public bool HasFocus() => m_hasFocus;
}

public partial class Console
{
    public static bool s_visible;           // stand-in: what IsVisible answers

    public static bool IsVisible() => s_visible;
}

public partial class TextInput
{
    public static bool s_visible;           // stand-in: what IsVisible answers

    public static bool IsVisible() => s_visible;
}

public partial class Hud
{
    public static bool s_userHidden;        // stand-in: what IsUserHidden answers

    public static bool IsUserHidden() => s_userHidden;
}

// Texts are shown as given.
public partial class Localization
{
    public static Localization instance = new Localization();

    public string Localize(string text) => text;
}
