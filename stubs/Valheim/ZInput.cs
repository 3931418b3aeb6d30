// Stand-in for Valheim (assembly_valheim): ZInput, the game's input layer. It answers from the engine's input of
// this frame; pad buttons are read as Unity's joystick keys. PadKey is the host's part: the host presses it.
using System;
using UnityEngine;

public class ZInput
{
    private static ZInput s_instance;

    private ZInput() { }

    public static ZInput instance => s_instance ?? (s_instance = new ZInput());

    public static bool GetButtonDown(string name)
    {
        var key = PadKey(name);
        return key != KeyCode.None && Input.GetKeyDown(key);
    }

    public static bool GetKeyDown(KeyCode key, bool logWarning) => Input.GetKeyDown(key);

    // True after pad input until the mouse or keyboard is used.
    public static bool IsGamepadActive() => Engine.GamepadActive;

    // A TextMeshPro sprite tag naming the pad button bound to the ZInput button, or "" when there is none.
    public string GetBoundKeyString(string name, bool emptyNoneKey)
    {
        string glyph;
        switch (PadKey(name))
        {
            case KeyCode.JoystickButton0: glyph = "A"; break;
            case KeyCode.JoystickButton1: glyph = "B"; break;
            case KeyCode.JoystickButton2: glyph = "X"; break;
            case KeyCode.JoystickButton3: glyph = "Y"; break;
            case KeyCode.JoystickButton4: glyph = "LB"; break;
            case KeyCode.JoystickButton5: glyph = "RB"; break;
            default: return string.Empty;
        }
        return "<sprite name=\"" + glyph + "\">";
    }

    /// <summary>Host part: the Unity key of a ZInput pad button name (JoyButtonA/B/X/Y, JoyTabLeft/Right), else None.</summary>
    public static KeyCode PadKey(string name)
    {
        switch (name == null ? string.Empty : name.ToLowerInvariant())
        {
            case "joybuttona": return KeyCode.JoystickButton0;
            case "joybuttonb": return KeyCode.JoystickButton1;
            case "joybuttonx": return KeyCode.JoystickButton2;
            case "joybuttony": return KeyCode.JoystickButton3;
            case "joytableft": return KeyCode.JoystickButton4;
            case "joytabright": return KeyCode.JoystickButton5;
            default: return KeyCode.None;
        }
    }
}
