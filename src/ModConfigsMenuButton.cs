/*
 * Adds a "Mod Configs" control to the main menu and the pause menu by cloning each menu's Settings
 * button, relabelling it, pointing its click at ConfigPanelOpener.Open and splicing it into the
 * up/down navigation between Settings and the next button. Harmony postfixes on the menus' start,
 * GUI setup and navigation updates, and on Settings.OnDestroy, all call Refresh. Refresh can run
 * any number of times because EnsureModButton reuses a child already named MenuButtonName. A
 * prefix on Menu.OnSettings sends a Settings call to the config panel when the clone is selected
 * or under the pressed mouse.
 */
using Valheim.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// Clone the game's Settings button for a "Mod Configs" entry.
    ///
    /// Main menu and pause menu are handled independently via two settings:
    /// ShowMainMenuButton (FejdStartup) and ShowPauseMenuButton (Menu).
    /// </summary>
    internal static class PauseMenuButton
    {
        internal static void Refresh()
        {
            try
            {
                // A missing config entry counts as wanted, so the button shows by default.
                bool mainMenuWanted = TorsaZoPlugin.ShowMainMenuButton == null
                    || TorsaZoPlugin.ShowMainMenuButton.Value;
                bool pauseMenuWanted = TorsaZoPlugin.ShowPauseMenuButton == null
                    || TorsaZoPlugin.ShowPauseMenuButton.Value;

                if (FejdStartup.instance != null)
                {
                    var mainMenuEntries = FejdStartup.instance.m_menuList != null
                        ? FejdStartup.instance.m_menuList.transform
                        : null;
                    // m_menuButtons is rebuilt after the clone is inserted. Only active buttons
                    // are collected, so the game's list includes the clone only while it is shown.
                    SetupFromHierarchy(FindMenuEntries(mainMenuEntries), mainMenuWanted);
                    if (mainMenuEntries != null)
                        FejdStartup.instance.m_menuButtons = mainMenuEntries.GetComponentsInChildren<Button>(false);

                    // Hiding every object with the mod name under FejdStartup also catches copies
                    // outside the MenuEntries list that SetupFromHierarchy handled.
                    if (!mainMenuWanted)
                        HideNamedUnder(FejdStartup.instance.transform);
                }

                if (Menu.instance != null)
                {
                    SetupPauseMenu(pauseMenuWanted);
                    if (!pauseMenuWanted)
                        HideNamedUnder(Menu.instance.transform);
                }
            }
            catch (System.Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to refresh menu button: " + e.Message);
            }
        }

        /// <summary>
        /// Returns true when the selected object, or any of its ancestors, carries the mod button
        /// name. It also returns true when, while the left mouse button is held or just released, a
        /// UI raycast at the cursor hits such an object. Without an EventSystem it returns false.
        /// </summary>
        internal static bool IsModConfigsControlActive()
        {
            if (EventSystem.current == null)
                return false;

            if (IsNamedModButton(EventSystem.current.currentSelectedGameObject))
                return true;

            // The raycast runs only during a press or release, so merely hovering over the clone
            // does not count.
            if (Input.GetMouseButton(0) || Input.GetMouseButtonUp(0))
            {
                var data = new PointerEventData(EventSystem.current)
                {
                    position = Input.mousePosition
                };
                var results = new System.Collections.Generic.List<RaycastResult>();
                EventSystem.current.RaycastAll(data, results);
                for (int i = 0; i < results.Count; i++)
                {
                    if (IsNamedModButton(results[i].gameObject))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walking up the parents lets a hit on the label or another child graphic count as the
        /// button itself.
        /// </summary>
        private static bool IsNamedModButton(GameObject go)
        {
            if (go == null)
                return false;

            Transform t = go.transform;
            while (t != null)
            {
                if (t.name == TorsaZoPlugin.MenuButtonName)
                    return true;
                t = t.parent;
            }
            return false;
        }

        private static void SetupPauseMenu(bool show)
        {
            Menu menu = Menu.instance;
            if (menu == null)
                return;

            Button settingsButton = menu.m_settingsButton;
            // The parent is looked up in this order: the Settings button's own parent, then
            // menuEntriesParent, then a "MenuEntries" transform found under m_menuDialog.
            Transform parent = null;

            if (settingsButton != null)
                parent = settingsButton.transform.parent;
            if (parent == null && menu.menuEntriesParent != null)
                parent = menu.menuEntriesParent;
            if (parent == null)
                parent = FindMenuEntries(menu.m_menuDialog);
            if (settingsButton == null && parent != null)
                settingsButton = FindSettingsButtonUnder(parent);

            // If either the Settings button or a parent is still missing, the pause menu is left
            // unchanged.
            if (settingsButton == null || parent == null)
                return;

            Button menuButton = EnsureModButton(parent, settingsButton);
            ApplyLabel(menuButton.gameObject);
            RewireClick(menuButton);
            menuButton.gameObject.SetActive(show);

            // The button below the clone is the logout button if the game has one, otherwise
            // whatever Settings currently points down to.
            Button logoutButton = menu.m_logoutButton != null
                ? menu.m_logoutButton
                : settingsButton.navigation.selectOnDown as Button;
            WireNavigation(settingsButton, menuButton, logoutButton, show);
        }

        private static void SetupFromHierarchy(Transform menuEntries, bool show)
        {
            if (menuEntries == null)
                return;

            Button settingsButton = FindSettingsButtonUnder(menuEntries);

            if (settingsButton == null)
                return;

            Button menuButton = EnsureModButton(menuEntries, settingsButton);
            ApplyLabel(menuButton.gameObject);
            RewireClick(menuButton);
            menuButton.gameObject.SetActive(show);

            Button nextAfterSettings = settingsButton.navigation.selectOnDown as Button;
            // On a repeated refresh, Settings already points down to the clone, so this steps one
            // further to the real next button.
            if (nextAfterSettings != null && nextAfterSettings.name == TorsaZoPlugin.MenuButtonName)
                nextAfterSettings = nextAfterSettings.navigation.selectOnDown as Button;

            WireNavigation(settingsButton, menuButton, nextAfterSettings, show);
        }

        /// <summary>
        /// Returns the existing child named MenuButtonName if there is one. Otherwise it clones
        /// Settings into the parent. For example, if Settings is at sibling index 2, the clone goes
        /// to index 3 and later entries move down by one. It throws if the object has no Button,
        /// and Refresh catches and logs this.
        /// </summary>
        private static Button EnsureModButton(Transform parent, Button settingsButton)
        {
            Transform existing = parent.Find(TorsaZoPlugin.MenuButtonName);
            GameObject clone = existing != null ? existing.gameObject : null;
            if (clone == null)
            {
                clone = Object.Instantiate(settingsButton.gameObject, parent);
                clone.name = TorsaZoPlugin.MenuButtonName;
                clone.transform.SetSiblingIndex(settingsButton.transform.GetSiblingIndex() + 1);
            }

            Button menuButton = clone.GetComponent<Button>();
            if (menuButton == null)
                throw new System.InvalidOperationException("Cloned Mod Configs control is missing a Button.");
            return menuButton;
        }

        private static void RewireClick(Button button)
        {
            if (button == null)
                return;

            // Replacing the event object drops every listener copied from Settings, including
            // serialized ones, so a click only opens the config panel.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(ConfigPanelOpener.Open);

            foreach (var evt in button.GetComponentsInChildren<EventTrigger>(true))
            {
                if (evt == null || evt.triggers == null)
                    continue;
                // PointerClick and Submit entries copied onto EventTriggers, including those on
                // inactive children, are removed so they cannot fire the Settings actions.
                evt.triggers.RemoveAll(entry =>
                    entry != null
                    && (entry.eventID == EventTriggerType.PointerClick
                        || entry.eventID == EventTriggerType.Submit));
            }
        }

        private static void ApplyLabel(GameObject menuButton)
        {
            // Both text systems are set because the cloned button may use either. Only the first
            // component of each kind gets the caption.
            TMPro.TMP_Text tmp = menuButton.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (tmp != null)
                tmp.text = TorsaZoPlugin.MenuButtonCaption;

            UnityEngine.UI.Text legacy = menuButton.GetComponentInChildren<UnityEngine.UI.Text>(true);
            if (legacy != null)
                legacy.text = TorsaZoPlugin.MenuButtonCaption;
        }

        private static Button FindSettingsButtonUnder(Transform menuEntries)
        {
            // An exact "Settings" child is preferred. Otherwise the first child whose name
            // contains "settings" in any case is used, skipping the mod button. The result is null
            // if the match has no Button.
            Transform settings = menuEntries.Find("Settings");
            if (settings == null)
            {
                for (int i = 0; i < menuEntries.childCount; i++)
                {
                    var child = menuEntries.GetChild(i);
                    if (child == null)
                        continue;
                    if (child.name.IndexOf("Settings", System.StringComparison.OrdinalIgnoreCase) >= 0
                        && child.name != TorsaZoPlugin.MenuButtonName)
                    {
                        settings = child;
                        break;
                    }
                }
            }

            return settings != null ? settings.GetComponent<Button>() : null;
        }

        private static Transform FindMenuEntries(Transform root)
        {
            if (root == null)
                return null;

            // A direct child is checked first. Failing that, the first descendant named
            // "MenuEntries" in hierarchy order is used, including inactive ones.
            Transform direct = root.Find("MenuEntries");
            if (direct != null)
                return direct;

            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == "MenuEntries")
                    return all[i];
            }

            return null;
        }

        private static void HideNamedUnder(Transform root)
        {
            if (root == null)
                return;

            // GetComponentsInChildren includes the root and inactive objects, so every matching
            // object at any depth is deactivated.
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].name == TorsaZoPlugin.MenuButtonName)
                    all[i].gameObject.SetActive(false);
            }
        }

        private static void WireNavigation(
            Button settingsButton,
            Button modButton,
            Button nextButton,
            bool show)
        {
            if (settingsButton == null || modButton == null)
                return;

            // A next button that is itself a mod button is skipped, so the clone never points down
            // at itself.
            if (nextButton != null && nextButton.name == TorsaZoPlugin.MenuButtonName)
                nextButton = nextButton.navigation.selectOnDown as Button;

            // Navigation is a struct, so each copy has to be assigned back for its change to take
            // effect.
            Navigation settingsNav = settingsButton.navigation;
            Navigation modNav = modButton.navigation;

            if (show)
            {
                // Shown: the order becomes Settings, then Mod, then Next, with explicit mode on
                // the clone so Unity's automatic navigation does not override these links.
                settingsNav.selectOnDown = modButton;
                modNav.selectOnUp = settingsButton;
                modNav.selectOnDown = nextButton;
                modNav.mode = Navigation.Mode.Explicit;
                modButton.navigation = modNav;

                if (nextButton != null)
                {
                    Navigation nextNav = nextButton.navigation;
                    nextNav.selectOnUp = modButton;
                    nextButton.navigation = nextNav;
                }
            }
            else if (nextButton != null)
            {
                // Hidden: Settings and Next are linked directly, bypassing the inactive clone.
                // With no next button, Settings is written back unchanged.
                settingsNav.selectOnDown = nextButton;
                Navigation nextNav = nextButton.navigation;
                nextNav.selectOnUp = settingsButton;
                nextButton.navigation = nextNav;
            }

            settingsButton.navigation = settingsNav;
        }
    }

    [HarmonyPatch(typeof(Menu), "Start")]
    internal static class Menu_Start_Patch
    {
        private static void Postfix()
        {
            PauseMenuButton.Refresh();
        }
    }

    /// <summary>
    /// Re-running after the game rebuilds its navigation restores the links through the clone.
    /// </summary>
    [HarmonyPatch(typeof(Menu), "UpdateNavigation")]
    internal static class Menu_UpdateNavigation_Patch
    {
        private static void Postfix()
        {
            PauseMenuButton.Refresh();
        }
    }

    [HarmonyPatch(typeof(Menu), "OnSettings")]
    internal static class Menu_OnSettings_Patch
    {
        /// <summary>
        /// Returning false skips the game's OnSettings, so only the config panel opens. Returning
        /// true lets Settings open as usual.
        /// </summary>
        private static bool Prefix()
        {
            if (!PauseMenuButton.IsModConfigsControlActive())
                return true;

            ConfigPanelOpener.Open();
            return false;
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "Start")]
    internal static class FejdStartup_Start_Patch
    {
        private static void Postfix()
        {
            PauseMenuButton.Refresh();
        }
    }

    [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
    internal static class FejdStartup_SetupGui_Patch
    {
        private static void Postfix()
        {
            PauseMenuButton.Refresh();
        }
    }

    [HarmonyPatch(typeof(Settings), "OnDestroy")]
    internal static class Settings_OnDestroy_Patch
    {
        /// <summary>
        /// Cached references to the destroyed Settings instance are dropped before the buttons are
        /// rebuilt.
        /// </summary>
        private static void Postfix(Settings __instance)
        {
            ConfigPanelOpener.ForgetInstance(__instance);
            ModConfigPanel.ForgetInitialized(__instance);
            PauseMenuButton.Refresh();
        }
    }
}
