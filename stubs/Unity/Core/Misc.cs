// Stand-in for the Unity engine (UnityEngine.CoreModule, InputLegacyModule, IMGUIModule, UIModule): KeyCode with
// Unity's numeric values, Input and Time fed by Engine, and the plain-data engine objects the mod touches.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        LeftCommand = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333,
        JoystickButton4 = 334,
        JoystickButton5 = 335,
        JoystickButton6 = 336,
        JoystickButton7 = 337,
        JoystickButton8 = 338,
        JoystickButton9 = 339,
        JoystickButton10 = 340,
        JoystickButton11 = 341,
        JoystickButton12 = 342,
        JoystickButton13 = 343,
        JoystickButton14 = 344,
        JoystickButton15 = 345,
        JoystickButton16 = 346,
        JoystickButton17 = 347,
        JoystickButton18 = 348,
        JoystickButton19 = 349
    }

    public static class Input
    {
        // This frame's state, set by Engine: keys pressed this frame count as down, held and released.
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        internal static Vector3 pointer;
        internal static Vector2 scroll;

        public static Vector3 mousePosition => pointer;
        public static Vector2 mouseScrollDelta => scroll;
        public static bool GetKey(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// Unlike Unity, where GetKeyDown is true only on the frame the key goes down, this stub
        /// answers exactly like GetKey, so a key held over several frames reports a fresh press on
        /// every one of them.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButton(int button) => Down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => Down.Contains(KeyCode.Mouse0 + button);
        /// <summary>
        /// Unity reports a button as up only on the frame it is released, never while it is held;
        /// here the test is the same as for a held button, so up is true exactly when the button is
        /// in Down.
        /// </summary>
        public static bool GetMouseButtonUp(int button) => Down.Contains(KeyCode.Mouse0 + button);
    }

    public static class Time
    {
        internal const float Step = 1f / 60f;
        internal static int frame;

        public static int frameCount => frame;
        /// <summary>
        /// Unity's unscaledTime is real time since startup; this stub derives it from the frame
        /// counter at a fixed 1/60 s per frame, so frame 120 gives 2 seconds whatever the wall
        /// clock did.
        /// </summary>
        public static float unscaledTime => frame * Step;
    }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5 }

    // IMGUI is not run by the stand-in: Event.current stays null, so OnGUI paths see no events.
    public sealed class Event
    {
        private Event() { }

        public static Event current => null;
        public int button => 0;
        public KeyCode keyCode => KeyCode.None;
        public EventType type => EventType.MouseMove;
        public void Use() { }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in Object.Live)
            {
                if (o is T match && !o.destroyed) found.Add(match);
            }
            return found.ToArray();
        }
    }

    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor
    {
        UpperLeft = 0, UpperCenter = 1, UpperRight = 2,
        MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5,
        LowerLeft = 6, LowerCenter = 7, LowerRight = 8
    }

    public sealed class Camera : Behaviour { }

    public sealed class Canvas : Behaviour
    {
        [SerializeField] private RenderMode m_RenderMode;
        [SerializeField] private Camera m_Camera;
        [SerializeField] private bool m_OverrideSorting;
        [SerializeField] private int m_SortingOrder;

        public RenderMode renderMode { get => m_RenderMode; set => m_RenderMode = value; }
        public Camera worldCamera { get => m_Camera; set => m_Camera = value; }
        public bool overrideSorting { get => m_OverrideSorting; set => m_OverrideSorting = value; }
        public int sortingOrder { get => m_SortingOrder; set => m_SortingOrder = value; }

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }

        // The sorting order that draws this canvas: its own when it overrides (or is a root), else its parent's.
        internal int EffectiveOrder => m_OverrideSorting || rootCanvas == this ? m_SortingOrder : ParentCanvasOrder;

        private int ParentCanvasOrder
        {
            get
            {
                var parentCanvas = transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
                return parentCanvas != null ? parentCanvas.EffectiveOrder : 0;
            }
        }

        public static void ForceUpdateCanvases() => UI.LayoutEngine.Run();
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class Material : Object { }

    public sealed class Sprite : Object
    {
        [SerializeField] private Vector4 m_Border;

        public Vector4 border => m_Border;
    }
}
