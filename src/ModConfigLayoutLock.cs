using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using GUIUtils;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorsaZo
{
    internal sealed class ModConfigLayoutLock : MonoBehaviour
    {
        private Settings _settings;
        /// <summary>
        /// Counts the LateUpdate calls that find Settings; after 12 of them the component disables
        /// itself.
        /// </summary>
        private int _framesRemaining = 12;

        private void Awake()
        {
            _settings = GetComponent<Settings>();
        }

        private void LateUpdate()
        {
            // Retried in case Settings was absent when Awake ran.
            if (_settings == null)
                _settings = GetComponent<Settings>();

            if (_settings == null)
            {
                // Without Settings there is nothing to enforce, so it stops running.
                enabled = false;
                return;
            }

            ModConfigPanel.EnforceConvertedLayout(_settings);

            // Pre-decrement, so the twelfth call reaches zero.
            if (--_framesRemaining <= 0)
                enabled = false;
        }
    }
}
