/*
 * Forwards right-button clicks on a control, and direct Invoke calls, to one stored callback.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace TorsaZo
{
    /// <summary>
    /// Relays right-clicks on a control to a callback.
    /// </summary>
    internal sealed class RightClickRelay : MonoBehaviour, IPointerClickHandler
    {
        private Action _action;

        internal static void Attach(GameObject target, Action action)
        {
            // A null target is ignored. Attaching again to the same object reuses the component
            // and replaces the callback.
            if (target == null)
            {
                return;
            }
            RightClickRelay relay = target.GetComponent<RightClickRelay>() ?? target.AddComponent<RightClickRelay>();
            relay._action = action;
        }

        /// <summary>Keyboard/gamepad equivalent of right click.</summary>
        internal void Invoke()
        {
            _action?.Invoke();
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Left and middle clicks are ignored. A null callback makes both paths do nothing.
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                _action?.Invoke();
            }
        }
    }
}
