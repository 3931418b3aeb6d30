/*
 * Hooks the game's Settings screen through Harmony so that a Settings instance created while
 * ConfigPanelOpener is opening gets marked and rebuilt into the mod config panel instead of the
 * normal settings tabs. Awake and InitializeTabs hand such instances to ModConfigPanel for
 * conversion and layout. The OK and Back handlers are intercepted so nested UI gets the input
 * first, and only then are changes committed or reverted and the panel soft-closed or destroyed.
 * Unmarked instances fall through to the game's own code.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Valheim.SettingsGui;
using Valheim.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TorsaZo
{
    internal static class SettingsConversionPatches
    {
        /// <summary>
        /// True while an open is in progress or once the instance is marked, so conversion also
        /// covers instances that have not been marked yet.
        /// </summary>
        private static bool ShouldConvert(Settings settings)
        {
            return ConfigPanelOpener.IsOpening || ConfigPanelOpener.IsOurInstance(settings);
        }

        /// <summary>
        /// Returns the Harmony prefix result: true lets the game's handler run. It returns false
        /// only for one of our instances left with null or zero tabs, which it destroys itself
        /// instead of letting the stock close path run on it.
        /// </summary>
        private static bool HandleCloseIfBroken(Settings settings)
        {
            if (!ConfigPanelOpener.IsOurInstance(settings))
                return true;

            var tabs = settings.SettingsTabs;
            if (tabs != null && tabs.Count > 0)
                return true;

            ForceClose(settings);
            return false;
        }

        private static void ForceClose(Settings settings)
        {
            if (settings == null)
                return;

            try
            {
                // Clearing the menu's reference and setting CanBeClosed keeps Menu from holding
                // the destroyed object or staying unclosable. This is done only when this object
                // is the one the menu tracks.
                if (Menu.instance != null
                    && Menu.instance.m_settingsInstance == settings.gameObject)
                {
                    Menu.instance.m_settingsInstance = null;
                    Menu.instance.m_closeMenuState = Menu.CloseMenuState.CanBeClosed;
                }

                UnityEngine.Object.Destroy(settings.gameObject);
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning(
                    "Failed to force-close Mod Configs: " + e.Message);
            }
        }

        [HarmonyPatch(typeof(Settings), "Awake")]
        internal static class SettingsAwakePatch
        {
            /// <summary>
            /// Marking before the original Awake runs makes IsOurInstance true for it and for every
            /// later patch on this instance.
            /// </summary>
            private static void Prefix(Settings __instance)
            {
                if (ConfigPanelOpener.IsOpening)
                    ConfigPanelOpener.MarkInstance(__instance);
            }

            private static void Postfix(Settings __instance)
            {
                if (!ShouldConvert(__instance))
                    return;

                ModConfigPanel.ConvertSettingsInstance(__instance);
                ModConfigPanel.EnforceConvertedLayout(__instance);
            }
        }

        [HarmonyPatch(typeof(Settings), "OnInputLayoutChanged")]
        internal static class SettingsInputLayoutPatch
        {
            /// <summary>
            /// The converted panel hides every tab key hint the game re-enables on a layout change;
            /// null entries are skipped.
            /// </summary>
            private static void Postfix(Settings __instance)
            {
                if (!ShouldConvert(__instance) || __instance.m_tabKeyHints == null)
                    return;

                for (int i = 0; i < __instance.m_tabKeyHints.Length; i++)
                {
                    if (__instance.m_tabKeyHints[i] != null)
                        __instance.m_tabKeyHints[i].SetActive(false);
                }
            }
        }

        [HarmonyPatch(typeof(Settings), "InitializeTabs")]
        internal static class SettingsInitializeTabsPatch
        {
            /// <summary>
            /// Returning false skips the game's tab setup entirely. Marking again covers an
            /// instance whose Awake prefix did not see IsOpening.
            /// </summary>
            private static bool Prefix(Settings __instance)
            {
                if (!ShouldConvert(__instance))
                    return true;

                ConfigPanelOpener.MarkInstance(__instance);
                ModConfigPanel.ConvertSettingsInstance(__instance);
                ModConfigPanel.EnforceConvertedLayout(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Settings), "OnBack")]
        internal static class SettingsOnBackPatch
        {
            private static bool Prefix(Settings __instance)
            {
                if (ConfigPanelOpener.IsOurInstance(__instance))
                {
                    // Back is consumed innermost first: a key capture being cancelled or finished
                    // this frame, tab back handling, an open mod picker list, the preset dialog,
                    // then tab-level back. Each returns false, so the panel stays open and the
                    // game's OnBack is skipped.
                    if (KeybindCapture.TryCancelListen()
                        || KeybindCapture.HandledBackThisFrame
                        || KeybindCapture.CommittedThisFrame)
                    {
                        return false;
                    }

                    if (ModConfigTab.BackHandledThisFrame)
                        return false;
                }

                if (ConfigPanelOpener.IsOurInstance(__instance) && ModPicker.TryCloseOpenList())
                    return false;

                if (ConfigPanelOpener.IsOurInstance(__instance) && PresetEditDialog.IsOpen)
                {
                    PresetEditDialog.Close();
                    return false;
                }

                if (ConfigPanelOpener.IsOurInstance(__instance)
                    && ModConfigTab.TryConsumeBack())
                {
                    return false;
                }

                // Reaching here means Back closes the panel as a cancel, so session changes are
                // rolled back. A positive revert count marks the open tab stale; a failure is
                // logged and closing continues.
                if (ConfigPanelOpener.IsOurInstance(__instance))
                {
                    try
                    {
                        if (SessionSnapshot.Revert() > 0)
                            ModConfigTab.MarkOpenInstanceStale();
                    }
                    catch (Exception e)
                    {
                        TorsaZoPlugin.Log.LogWarning(
                            "Cancel failed to restore settings: " + e.Message);
                    }
                }

                // True from SoftClose means the opener handled the close; otherwise
                // HandleCloseIfBroken decides whether the game's close runs.
                if (ConfigPanelOpener.SoftClose(__instance))
                    return false;
                return HandleCloseIfBroken(__instance);
            }
        }

        [HarmonyPatch(typeof(Settings), "OnOk")]
        internal static class SettingsOnOkPatch
        {
            private static bool Prefix(Settings __instance)
            {
                if (ConfigPanelOpener.IsOurInstance(__instance))
                {
                    // OK is swallowed while a key capture, preset dialog or picker list is active,
                    // or a key was committed this frame, so that keypress cannot also confirm and
                    // close the panel. Otherwise the session changes are committed before closing.
                    if (KeybindCapture.IsListening || KeybindCapture.CommittedThisFrame
                        || PresetEditDialog.IsOpen || ModPicker.IsAnyOpen)
                    {
                        return false;
                    }

                    SessionSnapshot.Commit();
                }

                if (ConfigPanelOpener.SoftClose(__instance))
                    return false;
                return HandleCloseIfBroken(__instance);
            }
        }
    }
}
