// Stand-in for Valheim (assembly_valheim): the small game classes the mod touches — GUI scale, platform prefs,
// navigation helpers, and the in-game objects whose input fields the mod may borrow as templates. Their static
// instances come from Awake; most are never created by the host.
using System.Collections.Generic;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

public static class GuiScaler
{
    internal static float Scale = 1f;

    public static void SetScale(float scale) => Scale = scale;
}

public static class PlatformPrefs
{
    private static readonly Dictionary<string, float> Floats = new Dictionary<string, float>();

    public static float GetFloat(string key, float defaultValue) => Floats.TryGetValue(key, out var value) ? value : defaultValue;

    internal static void SetFloat(string key, float value) => Floats[key] = value;
}

public static class GuiUtils
{
    public static void SetNavigationDown(Selectable selectable, Selectable target)
    {
        var nav = selectable.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnDown = target;
        selectable.navigation = nav;
    }

    public static void SetNavigationUp(Selectable selectable, Selectable target)
    {
        var nav = selectable.navigation;
        nav.mode = Navigation.Mode.Explicit;
        nav.selectOnUp = target;
        selectable.navigation = nav;
    }
}

public class Feedback : MonoBehaviour
{
    public GuiInputField m_subject;
    public GuiInputField m_text;
}

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;

    public GuiInputField m_inputField;

    public static TextInput instance => s_instance;

    private void Awake() { s_instance = this; }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public class Minimap : MonoBehaviour
{
    private static Minimap s_instance;

    public GuiInputField m_nameInput;

    public static Minimap instance => s_instance;

    private void Awake() { s_instance = this; }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

// The game's console; in code built against this assembly it hides System.Console.
public class Console : MonoBehaviour
{
    private static Console s_instance;

    public GuiInputField m_input;

    public static Console instance => s_instance;

    private void Awake() { s_instance = this; }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public class Chat : MonoBehaviour
{
    private static Chat s_instance;

    public GuiInputField m_input;

    public static Chat instance => s_instance;

    private void Awake() { s_instance = this; }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

public class UnifiedPopup : MonoBehaviour { }
