using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    // In-place rebinder for a KeyboardShortcut / KeyCode config entry. Clicking the bound button starts listen mode,
    // which captures the next key, mouse side button or gamepad button pressed; Esc or the pad's B cancels. While
    // listening, the event system's navigation is switched off so the pressed key is captured instead of moving the
    // selection; it is restored afterwards.
    internal sealed class KeybindCapture : MonoBehaviour
    {
        private ConfigEntryBase _entry;
        private TMP_Text _valueText;
        private Button _button;
        private bool _listening;
        /// <summary>
        /// Frame in which listen mode began; CanCapture ignores input until a later frame.
        /// </summary>
        private int _armFrame = -1;
        /// <summary>
        /// Frame in which this widget last committed a bind; BeginListen refuses to re-arm during
        /// that frame.
        /// </summary>
        private int _commitFrame = -1;
        private Coroutine _savedFlash;
        private EventSystem _suppressedEventSystem;
        private bool _navWasEnabled;

        // The widget currently in listen mode, if any.
        private static KeybindCapture _active;
        /// <summary>
        /// _active is cleared on commit, cancel and disable, so this is true only while a capture
        /// is actually pending.
        /// </summary>
        internal static bool IsListening => _active != null && _active._listening;

        // The frame a bind was last committed, so other input handlers can ignore that key press.
        private static int _lastCommitFrame = -1;
        // The frame a listen was last cancelled by Esc / B, so other back handlers can ignore that press.
        private static int _backHandledFrame = -1;
        internal static bool HandledBackThisFrame => _backHandledFrame == Time.frameCount;
        internal static bool CommittedThisFrame => _lastCommitFrame == Time.frameCount;

        // Cancels the active listen, if any. Returns false when nothing was listening.
        internal static bool TryCancelListen()
        {
            if (_active == null || !_active._listening)
            {
                return false;
            }
            _active.CancelListen();
            return true;
        }

        // Binds the entry to a button whose click starts listen mode and a text that shows the current bind.
        internal void Bind(ConfigEntryBase entry, Button button, TMP_Text valueText)
        {
            _entry = entry;
            _button = button;
            _valueText = valueText;
            RefreshLabel();
            WireButton(_button);
        }

        private void WireButton(Button button)
        {
            if (button == null)
            {
                return;
            }
            // Clearing first means repeated Bind calls on the same button leave exactly one
            // BeginListen handler. It also drops any other listeners on the button.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(BeginListen);
        }

        private void OnDisable()
        {
            if (_savedFlash != null)
            {
                StopCoroutine(_savedFlash);
                _savedFlash = null;
            }
            if (_active == this)
            {
                // Disabled mid-listen: drop listen mode.
                _listening = false;
                _active = null;
            }
            // Runs even when this widget was not listening. The call does nothing unless this
            // widget saved an event system's state.
            SetNavigationSuppressed(false);
            RefreshLabel();
        }

        private void BeginListen()
        {
            if (_entry == null)
            {
                return;
            }
            // A second click while already listening is ignored rather than restarting listen
            // mode.
            if (_listening && _active == this)
            {
                return;
            }
            if (_commitFrame == Time.frameCount)
            {
                // Same frame as a just-committed bind: the key that committed may also be what clicked us here.
                return;
            }
            // Only one widget listens at a time.
            if (_active != null && _active != this && _active._listening)
            {
                _active.CancelListen();
            }
            if (_savedFlash != null)
            {
                StopCoroutine(_savedFlash);
                _savedFlash = null;
            }
            _listening = true;
            // Recording the frame keeps the click or submit press that opened listen mode from
            // being captured as the new bind.
            _armFrame = Time.frameCount;
            _active = this;
            SetNavigationSuppressed(true);
            if (_valueText != null)
            {
                _valueText.text = "Press key or button… (Esc / B cancel)";
            }
        }

        private void CancelListen()
        {
            _listening = false;
            if (_active == this)
            {
                _active = null;
            }
            SetNavigationSuppressed(false);
            RefreshLabel();
        }

        // Switches the current event system's navigation off while listening, so arrow keys and the pad are captured
        // rather than moving the selection, and restores its previous state afterwards.
        private void SetNavigationSuppressed(bool suppress)
        {
            if (suppress)
            {
                var es = EventSystem.current;
                // Only the first call saves state. A second call would record the already-disabled
                // flag as the "previous" value, and navigation would then never come back on.
                if (es == null || _suppressedEventSystem != null)
                {
                    return;
                }
                _suppressedEventSystem = es;
                _navWasEnabled = es.sendNavigationEvents;
                es.sendNavigationEvents = false;
            }
            else if (_suppressedEventSystem != null)
            {
                // Restores the saved value rather than forcing true, so an event system that had
                // navigation off stays off.
                _suppressedEventSystem.sendNavigationEvents = _navWasEnabled;
                _suppressedEventSystem = null;
            }
        }

        // Poll path: catches gamepad buttons (which never reach OnGUI), mouse side buttons and keyboard keys.
        private void Update()
        {
            if (!CanCapture())
            {
                return;
            }

            // Esc, or B on a controller, cancels.
            if (Input.GetKeyDown(KeyCode.Escape) || GamepadSupport.GetButtonDown("JoyButtonB")
                || PadKeyDown(KeyCode.JoystickButton1))
            {
                _backHandledFrame = Time.frameCount;
                CancelListen();
                return;
            }

            // Gamepad buttons, B excluded.
            for (var k = KeyCode.JoystickButton0; k <= KeyCode.JoystickButton19; k++)
            {
                // KeyCode.JoystickButton0..19 are the any-joystick codes. Per-joystick codes such
                // as Joystick1Button0 are never committed by this loop.
                if (k != KeyCode.JoystickButton1 && PadKeyDown(k))
                {
                    CommitKey(k);
                    return;
                }
            }

            // Mouse2..Mouse6.
            for (var i = 2; i <= 6; i++)
            {
                if (Input.GetMouseButtonDown(i))
                {
                    // Relies on Mouse0..Mouse6 being consecutive enum values, e.g. i = 3 gives
                    // Mouse3.
                    CommitKey(KeyCode.Mouse0 + i);
                    return;
                }
            }

            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                // A modifier pressed alone never commits. ApplyKey reads it as held when the main
                // key arrives.
                if (k == KeyCode.None || k == KeyCode.Escape || IsModifier(k))
                {
                    continue;
                }
                // Mouse buttons are handled above.
                if (k is >= KeyCode.Mouse0 and <= KeyCode.Mouse6)
                {
                    continue;
                }
                // Per-joystick codes sit after JoystickButton0 in the enum, so this bound leaves
                // only keyboard codes for this pass.
                if (k < KeyCode.JoystickButton0 && Input.GetKeyDown(k))
                {
                    CommitKey(k);
                    return;
                }
            }
        }

        // IMGUI path for keyboard and mouse: marks the captured events used so they don't reach the rest of the UI.
        private void OnGUI()
        {
            if (!CanCapture())
            {
                return;
            }
            var e = Event.current;
            if (e == null)
            {
                return;
            }

            // Update and OnGUI can both see the same key. Whichever commits first clears
            // _listening, so the other path then fails CanCapture.
            if (e.type == EventType.KeyDown && e.keyCode != KeyCode.None)
            {
                if (e.keyCode == KeyCode.Escape)
                {
                    _backHandledFrame = Time.frameCount;
                    CancelListen();
                    e.Use();
                    return;
                }
                // Returning without Use() lets the modifier event reach the rest of the UI.
                if (IsModifier(e.keyCode) || e.keyCode is >= KeyCode.Mouse0 and <= KeyCode.Mouse6)
                {
                    return;
                }
                CommitKey(e.keyCode);
                e.Use();
                return;
            }

            // Mouse2..Mouse6 arrive as MouseDown events.
            if (e.type == EventType.MouseDown && e.button is >= 2 and <= 6)
            {
                // The button index maps straight to the key code, e.g. button 4 gives Mouse4.
                CommitKey(KeyCode.Mouse0 + e.button);
                e.Use();
            }
        }

        // The frame guard keeps the click that started listening from being captured as the new bind.
        private bool CanCapture()
        {
            return _listening && _entry != null && Time.frameCount > _armFrame;
        }

        // Legacy input first, then ZInput.
        private static bool PadKeyDown(KeyCode key)
        {
            // Unity throws InvalidOperationException from Input when only the new Input System is
            // enabled.
            try
            {
                if (Input.GetKeyDown(key))
                {
                    return true;
                }
            }
            catch (InvalidOperationException)
            {
                // Legacy input disabled; fall back to ZInput below.
            }

            // Any failure here reads as "not pressed", so the Update scan keeps running.
            try
            {
                return ZInput.GetKeyDown(key, false);
            }
            catch
            {
                return false;
            }
        }

        private void CommitKey(KeyCode main)
        {
            if (!_listening)
            {
                return;
            }
            // Listen mode ends before the value is applied, so a failing ApplyKey still leaves
            // listen mode.
            _listening = false;
            // The per-widget frame blocks re-arming this frame. The static frame backs
            // CommittedThisFrame for other handlers.
            _commitFrame = Time.frameCount;
            _lastCommitFrame = _commitFrame;
            if (_active == this)
            {
                _active = null;
            }
            SetNavigationSuppressed(false);
            ApplyKey(main);
        }

        private void ApplyKey(KeyCode main)
        {
            var t = _entry.SettingType;
            try
            {
                if (t == typeof(KeyboardShortcut))
                {
                    // Snapshot whichever modifiers are currently held, so e.g. Ctrl+K records as Ctrl+K rather than
                    // as a plain K bind.
                    var mods = new List<KeyCode>();
                    // Modifiers are recorded in ModifierKeys order. Holding RightShift and
                    // LeftControl while pressing K stores K with LeftControl, RightShift.
                    for (var mi = 0; mi < ModifierKeys.Length; mi++)
                    {
                        if (Input.GetKey(ModifierKeys[mi]))
                        {
                            mods.Add(ModifierKeys[mi]);
                        }
                    }
                    _entry.BoxedValue = new KeyboardShortcut(main, mods.ToArray());
                }
                else if (t == typeof(KeyCode))
                {
                    _entry.BoxedValue = main;
                }
                else
                {
                    // Unknown KeyCode-ish subtype -- fall back to the string form's own key name.
                    _entry.SetSerializedValue(main.ToString());
                }

                ConfigApply.PersistAfterLocalChange(_entry);
                ShowSavedFlash(FormatCurrentBind());
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to set keybind: " + e.Message);
                // The label is redrawn from whatever value the entry holds after the failure.
                RefreshLabel();
            }
        }

        // Confirms a completed bind on the cell itself for a second before showing the plain bind again.
        private void ShowSavedFlash(string bindLabel)
        {
            if (_valueText == null)
            {
                RefreshLabel();
                return;
            }
            // Stopping the older flash keeps its final RefreshLabel from cutting the new flash
            // short.
            if (_savedFlash != null)
            {
                StopCoroutine(_savedFlash);
            }
            _savedFlash = StartCoroutine(SavedFlashRoutine(bindLabel));
        }

        private IEnumerator SavedFlashRoutine(string bindLabel)
        {
            if (_valueText != null)
            {
                _valueText.text = "Saved: " + bindLabel;
            }
            // Realtime wait, so the flash still lasts one second while Time.timeScale is 0.
            yield return new WaitForSecondsRealtime(1f);
            _savedFlash = null;
            RefreshLabel();
        }

        private void RefreshLabel()
        {
            if (_valueText == null || _entry == null)
            {
                return;
            }
            _valueText.text = FormatCurrentBind();
        }

        // Readable text for the entry's current bind.
        private string FormatCurrentBind()
        {
            if (_entry == null)
            {
                return "None";
            }
            object box = _entry.BoxedValue;
            if (box is KeyboardShortcut sc)
            {
                return FormatShortcut(sc);
            }
            if (box is KeyCode kc)
            {
                return kc == KeyCode.None ? "None" : KeyName(kc);
            }

            // Fallback: whatever the serialized form says.
            var serialized = _entry.GetSerializedValue();
            // An empty serialized form falls back to the boxed value's text, then to "None" when
            // the value is null.
            if (string.IsNullOrEmpty(serialized))
            {
                serialized = box?.ToString() ?? "None";
            }
            return serialized;
        }

        /// <summary>
        /// Modifiers print as raw enum names and the main key via KeyName, e.g.
        /// "LeftControl+LeftShift+K". A main key of JoystickButton0 prints "Pad A".
        /// </summary>
        private static string FormatShortcut(KeyboardShortcut shortcut)
        {
            if (shortcut.MainKey == KeyCode.None)
            {
                return "None";
            }
            var sb = new StringBuilder();
            if (shortcut.Modifiers is { } mods)
            {
                foreach (var m in mods)
                {
                    if (sb.Length > 0)
                    {
                        sb.Append('+');
                    }
                    sb.Append(m);
                }
            }
            // The separator before the main key is added only when at least one modifier was
            // written.
            if (sb.Length > 0)
            {
                sb.Append('+');
            }
            sb.Append(KeyName(shortcut.MainKey));
            return sb.ToString();
        }

        // Controller names for the first ten joystick buttons; everything else uses the plain key name.
        private static readonly string[] PadButtonNames =
            { "A", "B", "X", "Y", "LB", "RB", "View", "Menu", "LS", "RS" };

        private static string KeyName(KeyCode key)
        {
            // The index is relative to JoystickButton0, e.g. JoystickButton3 gives "Pad Y".
            // JoystickButton12 gives index 12, which is past the table, so it prints
            // "JoystickButton12". Keyboard keys give a negative index.
            var i = (int)key - (int)KeyCode.JoystickButton0;
            if (i >= 0 && i < PadButtonNames.Length)
            {
                return "Pad " + PadButtonNames[i];
            }
            return key.ToString();
        }

        private static bool IsModifier(KeyCode key)
        {
            for (var i = 0; i < ModifierKeys.Length; i++)
            {
                if (ModifierKeys[i] == key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The array order sets the order in which held modifiers are recorded and printed.
        /// </summary>
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftShift, KeyCode.RightShift,
            KeyCode.LeftCommand, KeyCode.RightCommand,
        };
    }
}
