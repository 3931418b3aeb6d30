using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorsaZo
{
    // "Delete" button for the global preset store. Removes the active preset slot.
    //
    // Deliberately not a single click: presets are a shared, long-lived store, so deleting one by accident has to
    // hurt more than a button press. The first click arms a short confirm window and changes the caption to
    // "Confirm?"; only a second click inside it actually deletes. Deleting is further limited to a loaded preset:
    // with none active there is no "current one" to delete, and the button is greyed out rather than doing something
    // unclear.
    internal sealed class GlobalPresetDeleteButton : MonoBehaviour
    {
        internal const string ObjectName = "GlobalPresetDelete";

        // How long the player has to confirm. Short on purpose -- long enough to read the prompt, short enough that
        // leaving an armed button alone for a while reads as "decided not to" rather than "still waiting".
        private const float ConfirmSeconds = 3f;

        private const string DeleteCaption = "Delete";
        private const string ConfirmCaption = "Confirm?";

        private Button _button;
        private TMP_Text _caption;
        private Color _captionColor;
        private float _confirmUntil = -1f;
        private int _armedSlot;

        /// <summary>
        /// Not armed is marked by -1; Time.unscaledTime is never negative, so any real deadline
        /// counts as armed.
        /// </summary>
        private bool Armed => _confirmUntil >= 0f;

        internal static void Bind(Button button, TMP_Text caption)
        {
            if (button == null)
            {
                return;
            }

            // Reuse an existing component so binding the same button twice never stacks two
            // confirm handlers.
            var marker = button.GetComponent<GlobalPresetDeleteButton>()
                         ?? button.gameObject.AddComponent<GlobalPresetDeleteButton>();
            marker._button = button;
            marker._caption = caption;
            // Remember the caption's own colour so Disarm can restore it after the orange
            // "Confirm?" state.
            marker._captionColor = caption != null ? caption.color : UiTheme.ValueWhite;

            // A fresh event drops every listener the button already had, so a click only runs the
            // two-step flow.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(marker.OnClicked);
            HoverHint.Attach(button.gameObject, marker.Hint);
            marker.Disarm();
            marker.RefreshState();
        }

        private void OnEnable()
        {
            GlobalPresetStore.Changed += RefreshState;
            RefreshState();
        }

        private void OnDisable()
        {
            GlobalPresetStore.Changed -= RefreshState;
            // Never come back from a hidden menu still showing a stale "Confirm?".
            Disarm();
        }

        private void OnDestroy()
        {
            GlobalPresetStore.Changed -= RefreshState;
        }

        private void Update()
        {
            // Let an armed button lapse back to "Delete" once the confirm window has passed.
            if (_confirmUntil >= 0f && Time.unscaledTime > _confirmUntil)
            {
                Disarm();
            }
        }

        // A grey-but-still-clickable button would invite arming something that has nothing to do -- graying it out is
        // what actually prevents a click here.
        private void RefreshState()
        {
            if (_button == null)
            {
                return;
            }
            int slot = GlobalPresetStore.GetActive();
            bool active = slot > 0 && GlobalPresetStore.HasSlot(slot);
            // Disarm when the active slot differs from the armed one. OnClicked deletes whatever
            // is active now, so a confirm must not carry over to a different preset.
            if (!active || slot != _armedSlot)
            {
                Disarm();
            }
            _button.interactable = active;
        }

        private void OnClicked()
        {
            int slot = GlobalPresetStore.GetActive();
            if (slot <= 0 || !GlobalPresetStore.HasSlot(slot))
            {
                // Nothing loaded to delete (cannot normally fire -- the button is greyed out in this state; this
                // covers the active slot going away while the button still had focus).
                Disarm();
                return;
            }

            if (!Armed)
            {
                // Unscaled time keeps the window running while the game is paused or time-scaled.
                _confirmUntil = Time.unscaledTime + ConfirmSeconds;
                _armedSlot = slot;
                SetCaption(ConfirmCaption, UiTheme.AccentOrange);
                return;
            }

            // Disarm runs first, so the caption is back to "Delete" even if Delete throws.
            Disarm();
            GlobalPresetStore.Delete(slot);
        }

        private void Disarm()
        {
            _confirmUntil = -1f;
            SetCaption(DeleteCaption, _captionColor);
        }

        private void SetCaption(string text, Color color)
        {
            if (_caption == null)
            {
                return;
            }
            _caption.text = text;
            _caption.color = color;
        }

        private string Hint()
        {
            int slot = GlobalPresetStore.GetActive();
            bool active = slot > 0 && GlobalPresetStore.HasSlot(slot);
            // Passed as a delegate, so the text is rebuilt on each hover and names the current
            // slot.
            return active
                ? "Delete global preset <b>" + GlobalPresetStore.DisplayName(slot) + "</b>. Your current settings stay as they are. Click twice to confirm."
                : "Load a saved global preset (tabs on the left) first to delete it.";
        }
    }
}
