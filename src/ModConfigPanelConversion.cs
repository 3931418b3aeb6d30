/*
 * Turns a game Settings panel into a single-page configuration body. The vanilla tab strip, tab
 * pages, tab-key hints and tab input are hidden or switched off. A new page is created beside a
 * vanilla tab page with copies of its decorative chrome, and a ModConfigTab built on that page
 * becomes the panel's only settings tab. Lookups for each panel (vanilla tab components, texts,
 * gamepad prompts, title, page) are cached in static dictionaries keyed by the Settings instance
 * ID and rebuilt once the owning component is gone. ConvertSettingsInstance does the first build
 * or a refresh, PreparePooledReopen and WirePooledNavigation serve a reused panel, and
 * EnforceConvertedLayout reapplies the hiding and the one-time compact resize.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Valheim.SettingsGui;

namespace TorsaZo
{
    /// <summary>
    /// Converts each main settings panel into a Mod Configs body.
    /// Vanilla tab strip, tab pages and tab-key hints are hidden or disabled.
    /// </summary>
    internal static class ModConfigPanel
    {
        /// <summary>
        /// Name given to the created body page. FindConvertedPage finds the page again by this
        /// name, and IsUnderModConfigPage uses it to keep the body's own texts and pads out of the
        /// vanilla lookups. Any other object under the panel with this name would be treated as the
        /// page.
        /// </summary>
        private const string PageName = "TorsaZoPage";

        // Caption pinned on the footer Back button.
        private const string CancelCaption = "Cancel";

        // The body page is stretched by these amounts into the panel frame.
        private const float CompactTopGain = 40f;
        /// <summary>
        /// offsetMax.y grows by 40 and offsetMin.y drops by 22, so a vertically stretched page
        /// gains 62 units of height. The stretch is applied once per page, guarded by
        /// CompactFrameMarker.
        /// </summary>
        private const float CompactBottomGain = 22f;

        // Footer buttons are made slightly shorter and moved down.
        private const float FooterButtonShrink = 10f;
        /// <summary>
        /// A button with an authored height of 40 becomes 30 high and its anchoredPosition.y drops
        /// by 8. ShrinkFooterButton never lets the height fall below 28.
        /// </summary>
        private const float FooterButtonDrop = 8f;

        // The title is lifted a little onto the panel plate.
        private const float TitleRaise = 4f;

        /// <summary>
        /// Multiplies fontSizeMax when the title auto-sizes and fontSize otherwise, so 32 becomes
        /// 28.16. The marker on the Settings object limits this to once per panel, so the scale
        /// does not compound on repeated layout passes.
        /// </summary>
        private const float TitleFontScale = 0.88f;

        // Gap between the two footer buttons once they are centered as a pair.
        private const float FooterPairGap = 16f;

        // Per-Settings-instance records keyed by the Settings component's GetInstanceID.
        // The Owner back-reference tells a live record from one whose component is gone.
        private static readonly HashSet<int> BodyReadyIds = new HashSet<int>();
        /// <summary>
        /// Records are created lazily by PartsFor. PruneDeadParts drops records whose owner is
        /// gone, and ForgetInitialized removes both the record and the ready flag. BodyReadyIds
        /// gets an ID only after a full successful build.
        /// </summary>
        private static readonly Dictionary<int, VanillaParts> PartsById = new Dictionary<int, VanillaParts>();

        /// <summary>
        /// The lists are snapshots taken when the record is created. Objects added to the panel
        /// afterwards are not in them until the record is rebuilt.
        /// </summary>
        private sealed class VanillaParts
        {
            /// <summary>
            /// Unity's overloaded == makes a destroyed component compare equal to null. That is how
            /// PartsFor recognises a stale record under an unchanged key.
            /// </summary>
            public Settings Owner;
            /// <summary>
            /// Set after CreateBodyPage succeeds, or by FindConvertedPage when it finds the page by
            /// name.
            /// </summary>
            public Transform Page;
            public TMP_Text Title;
            /// <summary>
            /// Every ISettingsTab behaviour under the panel, inactive ones included, except the
            /// body's own ModConfigTab. HideVanillaSettingsPages disables and hides these.
            /// </summary>
            public readonly List<MonoBehaviour> SettingsTabs = new List<MonoBehaviour>();
            /// <summary>
            /// Texts outside the body page. StripSettingsChrome scans them for one-letter Q/E key
            /// labels.
            /// </summary>
            public readonly List<TMP_Text> Texts = new List<TMP_Text>();
            /// <summary>
            /// Gamepad prompt components outside the body page. StripSettingsChrome silences the
            /// ones that belong to tab switching.
            /// </summary>
            public readonly List<UIGamePad> Pads = new List<UIGamePad>();
        }

        /// <summary>
        /// Marker whose presence says the compact conversion has already been applied:
        /// on the page it guards the page stretch, on the Settings object it guards the
        /// title and footer button changes.
        /// </summary>
        private sealed class CompactFrameMarker : MonoBehaviour { }

        /// <summary>
        /// Returns the cached record when one exists and its Owner is still alive. Otherwise it
        /// prunes dead records and scans the whole hierarchy, inactive objects included, with three
        /// GetComponentsInChildren passes. That rescan is the cost paid after ForgetInitialized or
        /// after the panel is recreated.
        /// </summary>
        private static VanillaParts PartsFor(Settings settings)
        {
            int key = settings.GetInstanceID();
            VanillaParts parts;
            if (PartsById.TryGetValue(key, out parts) && parts.Owner != null)
            {
                return parts;
            }
            // Pruning before inserting keeps records of destroyed panels from piling up as panels
            // are destroyed and recreated across scenes.
            PruneDeadParts();

            parts = new VanillaParts { Owner = settings };
            var behaviours = settings.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                // Excluding ModConfigTab keeps HideVanillaSettingsPages from disabling or hiding
                // the body's own tab when the record is rebuilt after the body exists.
                if (behaviours[i] is ISettingsTab && !(behaviours[i] is ModConfigTab))
                {
                    parts.SettingsTabs.Add(behaviours[i]);
                }
            }
            var texts = settings.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                // When the record is rebuilt after the body exists, body texts are left out, so a
                // one-letter "Q" or "E" inside the body is not hidden as a tab key label.
                if (texts[i] != null && !IsUnderModConfigPage(texts[i].transform))
                {
                    parts.Texts.Add(texts[i]);
                }
            }
            var pads = settings.GetComponentsInChildren<UIGamePad>(true);
            for (int i = 0; i < pads.Length; i++)
            {
                if (pads[i] != null && !IsUnderModConfigPage(pads[i].transform))
                {
                    parts.Pads.Add(pads[i]);
                }
            }
            // Overwrites any stale record stored under the same key.
            PartsById[key] = parts;
            return parts;
        }

        /// <summary>
        /// Removes every record whose Owner compares equal to null.
        /// </summary>
        private static void PruneDeadParts()
        {
            // The list is allocated only when a dead record is found, so a pass where every owner
            // is alive allocates nothing.
            List<int> dead = null;
            foreach (var kv in PartsById)
            {
                if (kv.Value.Owner == null)
                {
                    if (dead == null)
                    {
                        dead = new List<int>();
                    }
                    dead.Add(kv.Key);
                }
            }
            if (dead == null)
            {
                return;
            }
            // Collected then removed: the dictionary cannot change while it is enumerated.
            for (int i = 0; i < dead.Count; i++)
            {
                PartsById.Remove(dead[i]);
            }
        }

        /// <summary>
        /// Adds the Mod Configs body inside this specific Settings panel.
        /// When the body already exists, the conversion is refreshed instead of rebuilt.
        /// </summary>
        internal static void ConvertSettingsInstance(Settings settings)
        {
            // The whole conversion is wrapped in a try block. A failure is logged and the saved
            // GUI scale is reapplied instead of the exception reaching the caller.
            try
            {
                if (settings == null)
                {
                    return;
                }

                // A page found here means the body was built earlier. The refresh branch reapplies
                // the hiding and tab wiring without calling TryBuild again.
                var existing = FindConvertedPage(settings);
                if (existing != null)
                {
                    RenameTitle(settings);
                    StripSettingsChrome(settings);
                    DisableTabHandler(settings);
                    HideTabStrip(settings);
                    NeutralizeAccessibilityGuiScale(settings);
                    // The existing page is passed as the page to keep, so it and its ancestors
                    // stay active while every other vanilla tab object is hidden.
                    HideVanillaSettingsPages(settings, existing.gameObject);
                    // GetComponent may return null when the named page has no ModConfigTab.
                    // EnsureSettingsTabs then leaves the tab list unchanged.
                    EnsureSettingsTabs(settings, existing.GetComponent<ModConfigTab>());
                    AttachLayoutLock(settings);
                    EnforceConvertedLayout(settings);

                    // NeutralizeAccessibilityGuiScale ran above, so the player's saved scale is
                    // applied again before returning.
                    RestoreGuiScale();
                    return;
                }

                // On a first build the hiding runs before the page exists, so the page to keep is
                // null. A vanilla tab object that sits above the page's future parent can
                // therefore be deactivated. ActivatePageAndAncestors after the build turns such
                // ancestors back on.
                RenameTitle(settings);
                StripSettingsChrome(settings);
                DisableTabHandler(settings);
                HideTabStrip(settings);
                NeutralizeAccessibilityGuiScale(settings);
                HideVanillaSettingsPages(settings, null);

                // CreateBodyPage returns null when no vanilla tab page exists to copy or that page
                // has no parent.
                var page = CreateBodyPage(settings);
                if (page == null)
                {
                    TorsaZoPlugin.Log.LogWarning("Could not find a parent for the Mod Configs body page.");
                    RestoreGuiScale();
                    return;
                }
                // Caches the page so later FindConvertedPage calls skip the name search.
                PartsFor(settings).Page = page;

                var modTab = page.gameObject.AddComponent<ModConfigTab>();
                // If TryBuild fails, the page is destroyed so a later call does not take the
                // refresh branch for an empty body. Once destruction completes, the cached Page
                // compares equal to null and the name search no longer finds it.
                if (!modTab.TryBuild(settings, page))
                {
                    UnityEngine.Object.Destroy(page.gameObject);
                    TorsaZoPlugin.Log.LogWarning("Failed to build BrareLia's Configs body UI.");
                    RestoreGuiScale();
                    return;
                }

                // Makes the body the panel's only settings tab.
                EnsureSettingsTabs(settings, modTab);
                // Reactivates the page and each ancestor up to the Settings root, undoing any
                // deactivation done by the hiding steps above.
                ActivatePageAndAncestors(page, settings.transform);
                // Hands the footer Back and OK buttons to the body tab. Any exception from that
                // call is logged, and the build carries on.
                WireBodyNavigation(settings, modTab);
                AttachLayoutLock(settings);
                EnforceConvertedLayout(settings);

                RestoreGuiScale();
                // Only a complete build reaches this point; the refresh branch and the failure
                // exits do not add the ID.
                BodyReadyIds.Add(settings.GetInstanceID());
                TorsaZoPlugin.Log.LogInfo("BrareLia's Configs body ready.");
            }
            catch (Exception ex)
            {
                RestoreGuiScale();
                TorsaZoPlugin.Log.LogWarning($"Failed to convert Settings panel: {ex}");
            }
        }

        /// <summary>
        /// Pool-reopen refresh without rebuilding intact body UI.
        /// </summary>
        internal static void PreparePooledReopen(Settings settings)
        {
            // Refreshes a panel that is reused rather than rebuilt. It falls back to a full
            // conversion when the panel has no body page.
            if (settings == null)
            {
                return;
            }

            try
            {
                var existing = FindConvertedPage(settings);
                if (existing == null)
                {
                    // Pooled settings can be destroyed and recreated per scene.
                    // Do not leave a repaired instance without a body page.
                    ConvertSettingsInstance(settings);
                    return;
                }

                // A page found by name may lack a ModConfigTab. In that case only page activation
                // and the GUI scale restore happen.
                var modTab = existing.GetComponent<ModConfigTab>();
                if (modTab != null)
                {
                    // The soft reopen runs on the existing body before the tab list is checked, so
                    // the intact UI is reused rather than rebuilt.
                    modTab.PrepareSoftReopen();
                    EnsureSettingsTabs(settings, modTab);
                }

                ActivatePageAndAncestors(existing, settings.transform);
                // Reapplies the saved GUI scale even though this path does not touch the
                // accessibility sections.
                RestoreGuiScale();
            }
            catch (Exception ex)
            {
                RestoreGuiScale();
                TorsaZoPlugin.Log.LogWarning(
                    "Failed to prepare pooled Mod Configs: " + ex.Message);
            }
        }

        /// <summary>
        /// Rewires navigation on the surviving body without any layout work.
        /// </summary>
        internal static void WirePooledNavigation(Settings settings)
        {
            if (settings == null)
            {
                return;
            }
            // With no page, modTab is null and WireBodyNavigation returns without doing anything.
            var page = FindConvertedPage(settings);
            var modTab = page != null ? page.GetComponent<ModConfigTab>() : null;
            WireBodyNavigation(settings, modTab);
        }

        /// <summary>
        /// Disables the accessibility sections inside the panel and drops the listeners
        /// of their GUI scale sliders.
        /// </summary>
        private static void NeutralizeAccessibilityGuiScale(Settings settings)
        {
            if (settings == null)
            {
                return;
            }

            // Inactive sections are included, so an accessibility section on a hidden tab is
            // disabled too.
            var sections = settings.GetComponentsInChildren<AccessibilitySettings>(true);
            for (int i = 0; i < sections.Length; i++)
            {
                var accessibility = sections[i];
                if (accessibility == null)
                {
                    continue;
                }
                // Disabling the component stops its Unity update callbacks.
                accessibility.enabled = false;
                if (accessibility.m_guiScaleSlider != null)
                {
                    // Assigning a new SliderEvent drops every listener, including persistent ones
                    // set in the inspector, which RemoveAllListeners would keep. Moving the slider
                    // then changes nothing.
                    accessibility.m_guiScaleSlider.onValueChanged =
                        new UnityEngine.UI.Slider.SliderEvent();
                }
            }
        }

        /// <summary>
        /// Reapplies the player's saved GUI scale.
        /// </summary>
        private static void RestoreGuiScale()
        {
            try
            {
                // Reads the saved GuiScale preference, with 1 when none is stored. A failure is
                // only logged, because this also runs from exception handlers.
                GuiScaler.SetScale(PlatformPrefs.GetFloat("GuiScale", 1f));
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning(
                    "Failed to restore GUI scale: " + ex.Message);
            }
        }

        /// <summary>
        /// Allow once-per-instance convert on that object again (e.g. rare re-init paths).
        /// </summary>
        internal static void ForgetInitialized(Settings settings)
        {
            // Removing the cached record as well means the next PartsFor call rescans the
            // hierarchy. The page object itself stays, so FindConvertedPage can still find it by
            // name and route the next conversion to the refresh branch.
            if (settings == null)
            {
                return;
            }

            BodyReadyIds.Remove(settings.GetInstanceID());
            PartsById.Remove(settings.GetInstanceID());
        }

        /// <summary>
        /// Re-applies the converted layout of this panel: title, hidden vanilla parts,
        /// the compact frame and the footer labels.
        /// </summary>
        internal static void EnforceConvertedLayout(Settings settings)
        {
            // Does nothing until a body page exists, so it cannot hide the vanilla tabs of a panel
            // whose build failed. Unlike ConvertSettingsInstance, it does not touch the
            // accessibility sections or the GUI scale.
            if (settings == null)
            {
                return;
            }

            var page = FindConvertedPage(settings);
            if (page == null)
            {
                return;
            }

            try
            {
                RenameTitle(settings);
                StripSettingsChrome(settings);
                DisableTabHandler(settings);
                HideTabStrip(settings);
                HideVanillaSettingsPages(settings, page.gameObject);
                ActivatePageAndAncestors(page, settings.transform);
                // If the page found by name is a plain Transform, the cast gives null and
                // CompactFrame returns before the title and footer changes.
                CompactFrame(settings, page as RectTransform);
                LabelFooterButtons(settings);
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning(
                    "Failed to enforce Mod Configs layout: " + ex.Message);
            }
        }

        /// <summary>
        /// The footer Back button carries a live Localize component that writes its
        /// caption back; it is disabled and the caption is pinned to "Cancel".
        /// Both footer buttons get a hover hint.
        /// </summary>
        private static void LabelFooterButtons(Settings settings)
        {
            // Safe to run repeatedly: it writes the caption only when it differs and attaches each
            // hover hint only once.
            var backButton = settings.m_backButton;
            if (backButton != null)
            {
                foreach (var each in backButton.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // Matching on the type name catches any component class named Localize,
                    // whatever its namespace, without a compile-time reference to that type.
                    if (each != null && each.enabled
                        && each.GetType().Name == "Localize")
                    {
                        each.enabled = false;
                    }
                }
                var caption = FindButtonCaption(backButton);
                // Writing only when the text differs avoids marking the text dirty on every
                // enforce pass.
                if (caption != null && caption.text != CancelCaption)
                {
                    caption.text = CancelCaption;
                }

                // The HoverHint check keeps repeated passes from stacking hints on the same
                // button.
                if (backButton.GetComponent<HoverHint>() == null)
                {
                    HoverHint.Attach(backButton.gameObject,
                        () => "Close and undo every setting change made since opening Mod Configs. Saved presets are kept.",
                        false);
                }
            }

            var okButton = settings.m_okButton;
            if (okButton != null && okButton.GetComponent<HoverHint>() == null)
            {
                HoverHint.Attach(okButton.gameObject,
                    () => "Close and keep your changes.",
                    false);
            }
        }

        /// <summary>
        /// Picks the largest-area text under the button that is not part of a gamepad prompt. A
        /// 160x30 caption (area 4800) beats a 24x24 key glyph (area 576). Returns null when every
        /// text is skipped.
        /// </summary>
        private static TMP_Text FindButtonCaption(Button button)
        {
            TMP_Text best = null;
            // Starting below zero lets even a zero-sized text be chosen when it is the only
            // candidate.
            float bestArea = -1f;
            var texts = button.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                var t = texts[i];
                if (t == null || IsGamepadHint(t.transform, button.transform))
                {
                    continue;
                }
                var rect = t.rectTransform.rect;
                float area = Mathf.Abs(rect.width * rect.height);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>
        /// True when t is a prompt's hint object or lies under one. Every UIGamePad under the
        /// button is checked for each text tested.
        /// </summary>
        private static bool IsGamepadHint(Transform t, Transform buttonRoot)
        {
            foreach (var pad in buttonRoot.GetComponentsInChildren<UIGamePad>(true))
            {
                var hint = pad != null ? pad.m_hint : null;
                if (hint != null && (t == hint.transform || t.IsChildOf(hint.transform)))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies the compact resize once: the body page is stretched into the frame,
        /// the title is scaled down and lifted, and the footer buttons are shrunk,
        /// dropped and centered as a pair.
        /// </summary>
        private static void CompactFrame(Settings settings, RectTransform page)
        {
            // Called on every enforce pass. The two markers keep the stretch and the title and
            // footer changes from stacking.
            if (page == null)
            {
                return;
            }

            // The marker on the page guards the stretch. A recreated page has no marker and is
            // stretched once again.
            if (page.GetComponent<CompactFrameMarker>() == null)
            {
                page.gameObject.AddComponent<CompactFrameMarker>();
                LogRect("before", page);
                page.offsetMax += new Vector2(0f, CompactTopGain);
                page.offsetMin -= new Vector2(0f, CompactBottomGain);
                LogRect("after", page);
            }

            // The marker on the Settings object makes the title and footer changes once per panel,
            // even if the body page is recreated later.
            if (settings.GetComponent<CompactFrameMarker>() != null)
            {
                return;
            }
            settings.gameObject.AddComponent<CompactFrameMarker>();

            // RenameTitle returns the cached title once it has been found, so this does not search
            // again.
            var title = RenameTitle(settings);
            if (title != null)
            {
                LogRect("before", title.rectTransform);
                if (title.enableAutoSizing)
                {
                    title.fontSizeMax *= TitleFontScale;
                }
                else
                {
                    title.fontSize *= TitleFontScale;
                }
                title.rectTransform.anchoredPosition += new Vector2(0f, TitleRaise);
                LogRect("after", title.rectTransform);
            }

            ShrinkFooterButton(settings.m_backButton);
            ShrinkFooterButton(settings.m_okButton);
            CenterFooterPair(settings);
        }

        // Centers Back and OK as a pair. A shared layout group is configured instead
        // when both buttons live under one.
        private static void CenterFooterPair(Settings settings)
        {
            // Does nothing unless both footer buttons exist.
            var backButton = settings.m_backButton;
            var okButton = settings.m_okButton;
            if (backButton == null || okButton == null)
            {
                return;
            }

            var backRect = (RectTransform)backButton.transform;
            var okRect = (RectTransform)okButton.transform;
            // A layout group on a shared parent would overwrite manual positions, so its alignment
            // and spacing are set instead.
            if (backRect.parent == okRect.parent && backRect.parent != null)
            {
                var group = backRect.parent.GetComponent<HorizontalOrVerticalLayoutGroup>();
                if (group != null)
                {
                    group.childAlignment = TextAnchor.MiddleCenter;
                    group.spacing = FooterPairGap;
                    return;
                }
            }

            // Positions are in world space, so widths are scaled by lossyScale.x to match. The
            // halves include half the gap, so exactly FooterPairGap is left between the buttons.
            float backScale = backRect.lossyScale.x;
            float okScale = okRect.lossyScale.x;
            float halfGap = FooterPairGap * 0.5f;
            float backHalfWidth = (backRect.rect.width * 0.5f + halfGap) * backScale;
            float okHalfWidth = (okRect.rect.width * 0.5f + halfGap) * okScale;
            // Offset from the pivot to the rect centre in world units. A left pivot (0) on a
            // 100-wide rect at scale 1 gives +50.
            float backPivotShift = (0.5f - backRect.pivot.x) * backRect.rect.width * backScale;
            float okPivotShift = (0.5f - okRect.pivot.x) * okRect.rect.width * okScale;
            // Midpoint of the two button centres. Back 100 wide centred at x 200 and OK 120 wide
            // centred at x 500 give a middle of 350. halfGap is 8, so Back moves to 350-58=292 and
            // OK to 350+68=418, leaving edges at 342 and 358, a gap of 16.
            float middle = (backRect.position.x + backPivotShift + okRect.position.x + okPivotShift) * 0.5f;

            backRect.position = new Vector3(middle - backHalfWidth - backPivotShift, backRect.position.y, backRect.position.z);
            okRect.position = new Vector3(middle + okHalfWidth - okPivotShift, okRect.position.y, okRect.position.z);
            LogRect("centered", backRect);
            LogRect("centered", okRect);
        }

        private static void ShrinkFooterButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            // Logs the rect before and after the resize so the compact change can be checked in
            // the log.
            var rt = (RectTransform)button.transform;
            LogRect("before", rt);

            float authored = rt.rect.height;
            // An authored height of 34 gives 28 rather than 24. A button already at or below 28
            // keeps a height of 28.
            float clamped = Mathf.Max(28f, authored - FooterButtonShrink);
            // Resizes along the vertical axis around the pivot while keeping the current anchors.
            rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, clamped);
            rt.anchoredPosition -= new Vector2(0f, FooterButtonDrop);
            LogRect("after", rt);
        }

        /// <summary>
        /// Writes the rect's name, parent, anchors, offsets and size to the log under the given
        /// stage label. A null rect is ignored.
        /// </summary>
        private static void LogRect(string stage, RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }
            TorsaZoPlugin.Log.LogInfo(
                $"Compact frame {stage}: '{rt.name}' (parent '{(rt.parent != null ? rt.parent.name : "-")}') " +
                $"anchors {rt.anchorMin}-{rt.anchorMax} offsets {rt.offsetMin}/{rt.offsetMax} " +
                $"size {rt.rect.size}");
        }

        /// <summary>
        /// Replaces the panel's tab list only when it is not already exactly the body tab, so
        /// refresh passes do not allocate a new list each time.
        /// </summary>
        private static void EnsureSettingsTabs(Settings settings, ModConfigTab modTab)
        {
            if (settings == null || modTab == null)
            {
                return;
            }

            // The cast makes this a reference comparison against the body tab.
            if (settings.SettingsTabs != null && settings.SettingsTabs.Count == 1 && settings.SettingsTabs[0] == (ISettingsTab)modTab)
            {
                return;
            }

            settings.SettingsTabs = new List<ISettingsTab> { modTab };
        }

        private static void AttachLayoutLock(Settings settings)
        {
            if (settings.GetComponent<ModConfigLayoutLock>() == null)
            {
                settings.gameObject.AddComponent<ModConfigLayoutLock>();
            }
        }

        /// <summary>
        /// Stores the found handler back into m_tabHandler, so later lookups use the field instead
        /// of searching the children.
        /// </summary>
        private static void DisableTabHandler(Settings settings)
        {
            var handler = settings.m_tabHandler != null ? settings.m_tabHandler : settings.GetComponentInChildren<TabHandler>(true);
            if (handler == null)
            {
                return;
            }

            settings.m_tabHandler = handler;
            handler.enabled = false;
            handler.m_tabKeyInput = false;
            handler.m_keybaordInput = false;
            handler.m_gamepadInput = false;
        }

        /// <summary>
        /// For each vanilla tab, hides the top-level child of the tab handler that holds its
        /// button. The body page, the settings panel and the footer buttons are spared when they
        /// are that child.
        /// </summary>
        private static void HideTabStrip(Settings settings)
        {
            var handler = settings.m_tabHandler != null ? settings.m_tabHandler : settings.GetComponentInChildren<TabHandler>(true);
            if (handler == null)
            {
                return;
            }

            var tabHandlerTransform = handler.transform;
            var tabs = handler.m_tabs;
            if (tabs == null)
            {
                return;
            }

            for (int i = 0; i < tabs.Count; i++)
            {
                var tab = tabs[i];
                if (tab == null || tab.m_button == null)
                {
                    continue;
                }

                var tabRoot = FindTabRoot(tab.m_button.transform, tabHandlerTransform);
                if (tabRoot == null)
                {
                    tab.m_button.gameObject.SetActive(false);
                    continue;
                }

                if (tabRoot.name == PageName || IsUnderModConfigPage(tabRoot))
                {
                    continue;
                }

                // Stops a shared container that holds the tab buttons from taking the whole
                // settings panel or a footer button down with it.
                if (settings.m_settingsPanel != null && tabRoot.gameObject == settings.m_settingsPanel)
                {
                    continue;
                }
                if (settings.m_backButton != null && tabRoot.gameObject == settings.m_backButton.gameObject)
                {
                    continue;
                }
                if (settings.m_okButton != null && tabRoot.gameObject == settings.m_okButton.gameObject)
                {
                    continue;
                }

                tabRoot.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Climbs from the tab button to the ancestor whose parent is the tab handler. For a button
        /// two levels below the handler, it returns the button's parent. If the handler is not an
        /// ancestor, the climb ends at the hierarchy root and that root is returned.
        /// </summary>
        private static Transform FindTabRoot(Transform buttonTransform, Transform tabHandlerTransform)
        {
            var current = buttonTransform;
            var best = buttonTransform;
            while (current != null && current != tabHandlerTransform)
            {
                best = current;
                if (current.parent == tabHandlerTransform)
                {
                    return current;
                }
                current = current.parent;
            }
            return best;
        }

        /// <summary>
        /// Disables every cached vanilla tab component, including those whose objects are kept. It
        /// then deactivates their objects, except for the kept page, the settings panel, the footer
        /// buttons and any ancestor of the kept page.
        /// </summary>
        private static void HideVanillaSettingsPages(Settings settings, GameObject keepPage)
        {
            var tabs = PartsFor(settings).SettingsTabs;
            for (int i = 0; i < tabs.Count; i++)
            {
                var tab = tabs[i];
                if (tab == null)
                {
                    continue;
                }

                tab.enabled = false;

                if (keepPage != null && tab.gameObject == keepPage)
                {
                    continue;
                }
                if (settings.m_settingsPanel != null && tab.gameObject == settings.m_settingsPanel)
                {
                    continue;
                }
                if (settings.m_backButton != null && tab.gameObject == settings.m_backButton.gameObject)
                {
                    continue;
                }
                if (settings.m_okButton != null && tab.gameObject == settings.m_okButton.gameObject)
                {
                    continue;
                }

                // Our page lives under the container that native tabs already populate. Keep
                // ancestors of the page active.
                if (keepPage != null && IsAncestorOf(tab.transform, keepPage.transform))
                {
                    continue;
                }

                tab.gameObject.SetActive(false);
            }
        }

        // Transform identity, not name equality: a same-named GameObject elsewhere
        // does not count as an ancestor.
        private static bool IsAncestorOf(Transform candidate, Transform descendant)
        {
            if (candidate == null || descendant == null)
            {
                return false;
            }

            var current = descendant;
            while (current != null)
            {
                if (current == candidate)
                {
                    return true;
                }
                current = current.parent;
            }
            return false;
        }

        /// <summary>
        /// Creates an empty page beside a vanilla tab page, with the same rect and a copy
        /// of its decorative chrome.
        /// </summary>
        private static RectTransform CreateBodyPage(Settings settings)
        {
            // Uses the first vanilla tab page as a template, so the body sits as that page's
            // sibling.
            var template = FindTemplateTabPage(settings);
            if (template == null || template.parent == null)
            {
                TorsaZoPlugin.Log.LogWarning("No vanilla settings tab page template; cannot size Mod Configs body.");
                return null;
            }

            var pageObject = new GameObject(PageName, typeof(RectTransform));
            // Parenting without keeping the world position means the local values copied below are
            // read in the template's own parent space.
            pageObject.transform.SetParent(template.parent, false);
            var page = pageObject.GetComponent<RectTransform>();
            // Anchors and pivot are set first. offsetMin and offsetMax are applied last and
            // overwrite the same values as anchoredPosition and sizeDelta, so the final rect
            // matches the template.
            page.anchorMin = template.anchorMin;
            page.anchorMax = template.anchorMax;
            page.pivot = template.pivot;
            page.anchoredPosition = template.anchoredPosition;
            page.sizeDelta = template.sizeDelta;
            page.offsetMin = template.offsetMin;
            page.offsetMax = template.offsetMax;
            page.localScale = template.localScale;

            int copied = CopyNativePageChrome(template, page);
            TorsaZoPlugin.Log.LogInfo(
                $"Mod Configs inner frame: copied {copied} chrome piece(s) from '{template.name}'.");
            // A page inside an inactive parent is still not visible after this; the caller's
            // ActivatePageAndAncestors handles that.
            pageObject.SetActive(true);
            return page;
        }

        /// <summary>
        /// Returns how many chrome pieces were added: a root Image with a sprite, the Outline and
        /// Shadow effects, each cloned chrome child, and a fallback stretched image only when
        /// nothing else gave the page a look.
        /// </summary>
        private static int CopyNativePageChrome(RectTransform template, RectTransform dest)
        {
            if (template == null || dest == null)
            {
                return 0;
            }

            int copied = 0;
            var templateImage = template.GetComponent<Image>();
            if (templateImage != null && templateImage.sprite != null)
            {
                CopyImageComponent(templateImage, dest.gameObject);
                copied++;
            }
            copied += CopyGraphicEffect<Outline>(template.gameObject, dest.gameObject);
            copied += CopyGraphicEffect<Shadow>(template.gameObject, dest.gameObject);

            int copiedChildren = 0;
            for (int i = 0; i < template.childCount; i++)
            {
                var child = template.GetChild(i);
                // Children containing any Selectable or text are not cloned, so the body never
                // gets duplicate controls or labels.
                if (!LooksLikeChrome(child))
                {
                    continue;
                }
                // Cloned with worldPositionStays false so each copy keeps its local layout under
                // the new page.
                var clone = UnityEngine.Object.Instantiate(child.gameObject, dest, false);
                clone.name = child.name;
                StripInteractiveChrome(clone);
                clone.SetActive(true);
                // Keeps the clones at the front in template order, so they draw beneath any
                // content added to the page later.
                clone.transform.SetSiblingIndex(copiedChildren);
                copied++;
                copiedChildren++;
            }

            var destImage = dest.GetComponent<Image>();
            // Copied Outline or Shadow effects alone do not count as chrome here, since they draw
            // nothing without a graphic.
            bool hasChrome = (destImage != null && destImage.sprite != null) || copiedChildren > 0;
            if (!hasChrome)
            {
                var largest = FindLargestDecorativeImage(template);
                if (largest != null)
                {
                    AddStretchedChromeImage(dest, largest, "PageChrome");
                    copied++;
                }
            }
            return copied;
        }

        /// <summary>
        /// Rejects any subtree holding a Selectable or text. It then accepts frame-like names, and
        /// otherwise any object with an Image or RawImage of its own or an Image anywhere below it.
        /// </summary>
        private static bool LooksLikeChrome(Transform t)
        {
            if (t == null)
            {
                return false;
            }
            if (t.GetComponentInChildren<Selectable>(true) != null)
            {
                return false;
            }
            if (t.GetComponentInChildren<TMP_Text>(true) != null)
            {
                return false;
            }
            if (NameLooksLikeFrame(t.name ?? string.Empty))
            {
                return true;
            }
            return t.GetComponent<Image>() != null
                || t.GetComponent<RawImage>() != null
                || t.GetComponentsInChildren<Image>(true).Length != 0;
        }

        /// <summary>
        /// Case-insensitive substring matches, so a name such as "SettingsPanel" passes on "panel".
        /// </summary>
        private static bool NameLooksLikeFrame(string name)
        {
            return name.IndexOf("border", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("frame", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("bkg", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("deco", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("ornament", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("edge", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("well", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("chrome", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("panel", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Largest non-interactive sprite image under root; sliced and tiled images are preferred.
        private static Image FindLargestDecorativeImage(Transform root)
        {
            // Scores every sprite Image under root, root included, by rect area, skipping images
            // that belong to a Selectable other than root. Returns null when none scores above
            // zero.
            var images = root.GetComponentsInChildren<Image>(true);
            Image best = null;
            float bestScore = 0f;
            for (int i = 0; i < images.Length; i++)
            {
                var image = images[i];
                if (image == null || image.sprite == null || image.GetComponent<Selectable>() != null)
                {
                    continue;
                }
                var selectable = image.GetComponentInParent<Selectable>();
                if (selectable != null && selectable.transform != root)
                {
                    continue;
                }
                var rect = image.rectTransform.rect;
                float area = Mathf.Abs(rect.width * rect.height);
                // Tiny images such as an 8x8 dot (area 64 or less... area under 64) are ignored.
                if (area < 64f)
                {
                    continue;
                }
                float score = area;
                if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled)
                {
                    // Sliced and tiled images count triple, so a 200x100 sliced frame (60000)
                    // beats a 300x150 simple image (45000).
                    score *= 3f;
                }
                if (score > bestScore)
                {
                    bestScore = score;
                    best = image;
                }
            }
            return best;
        }

        private static void AddStretchedChromeImage(RectTransform dest, Image source, string name)
        {
            // The fallback image is the first child, stretched across the page with zero offsets,
            // so it sits behind everything else on the page.
            var chrome = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            chrome.transform.SetParent(dest, false);
            chrome.transform.SetAsFirstSibling();
            var rt = chrome.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            CopyImageComponent(source, chrome);
        }

        /// <summary>
        /// Copies the look of the source image but turns off raycast targeting, so the copied
        /// chrome does not catch clicks meant for the body.
        /// </summary>
        private static void CopyImageComponent(Image source, GameObject dest)
        {
            if (source == null || dest == null)
            {
                return;
            }

            var image = dest.GetComponent<Image>() ?? dest.AddComponent<Image>();
            image.sprite = source.sprite;
            image.overrideSprite = source.overrideSprite;
            image.type = source.type;
            image.color = source.color;
            image.fillCenter = source.fillCenter;
            image.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            image.material = source.material;
            image.raycastTarget = false;
            image.maskable = source.maskable;
            image.preserveAspect = source.preserveAspect;
            image.fillMethod = source.fillMethod;
            image.fillAmount = source.fillAmount;
        }

        /// <summary>
        /// Copies colour, distance and alpha use from the source's effect of type T onto dest.
        /// Returns 1 when copied and 0 when the source has none, which feeds the chrome count.
        /// </summary>
        private static int CopyGraphicEffect<T>(GameObject source, GameObject dest) where T : Shadow
        {
            var original = source.GetComponent<T>();
            if (original == null)
            {
                return 0;
            }

            var copy = dest.GetComponent<T>() ?? dest.AddComponent<T>();
            copy.effectColor = original.effectColor;
            copy.effectDistance = original.effectDistance;
            copy.useGraphicAlpha = original.useGraphicAlpha;
            return 1;
        }

        // Copied chrome must not react to input or show text.
        private static void StripInteractiveChrome(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            var selectables = go.GetComponentsInChildren<Selectable>(true);
            for (int i = 0; i < selectables.Length; i++)
            {
                if (selectables[i] != null)
                {
                    selectables[i].enabled = false;
                }
            }
            var scrollRects = go.GetComponentsInChildren<ScrollRect>(true);
            for (int i = 0; i < scrollRects.Length; i++)
            {
                if (scrollRects[i] != null)
                {
                    scrollRects[i].enabled = false;
                }
            }
            var texts = go.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                if (texts[i] != null)
                {
                    texts[i].gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Returns the page of the first tab that has one, or null when there is no tab handler or
        /// no tab page.
        /// </summary>
        private static RectTransform FindTemplateTabPage(Settings settings)
        {
            var handler = settings.m_tabHandler != null ? settings.m_tabHandler : settings.GetComponentInChildren<TabHandler>(true);
            if (handler == null || handler.m_tabs == null)
            {
                return null;
            }

            for (int i = 0; i < handler.m_tabs.Count; i++)
            {
                var tab = handler.m_tabs[i];
                if (tab != null && tab.m_page != null)
                {
                    return tab.m_page;
                }
            }

            return null;
        }

        /// <summary>
        /// Activates each inactive object from page upward, stopAt included. If stopAt is not an
        /// ancestor, the walk goes on up to the hierarchy root.
        /// </summary>
        private static void ActivatePageAndAncestors(Transform page, Transform stopAt)
        {
            if (page == null)
            {
                return;
            }

            var current = page;
            while (current != null)
            {
                if (!current.gameObject.activeSelf)
                {
                    current.gameObject.SetActive(true);
                }
                if (stopAt != null && current == stopAt)
                {
                    break;
                }
                current = current.parent;
            }
        }

        /// <summary>
        /// Failures are logged and swallowed, so a navigation error does not abort the conversion
        /// or the pooled refresh.
        /// </summary>
        private static void WireBodyNavigation(Settings settings, ModConfigTab modTab)
        {
            if (settings == null || modTab == null)
            {
                return;
            }

            try
            {
                modTab.OnTabOpen(settings.m_backButton, settings.m_okButton);
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning(
                    "Failed to wire Mod Configs navigation: " + ex.Message);
            }
        }

        /// <summary>
        /// Uses the cached page while it is alive. Otherwise it takes the first transform under the
        /// panel, inactive ones included, whose name equals PageName and caches it.
        /// </summary>
        private static Transform FindConvertedPage(Settings settings)
        {
            var parts = PartsFor(settings);
            if (parts.Page != null)
            {
                return parts.Page;
            }

            var transforms = settings.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                var each = transforms[i];
                if (each != null && each.name == PageName)
                {
                    parts.Page = each;
                    return each;
                }
            }

            return null;
        }

        /// <summary>
        /// Unlike DisableTabHandler, this leaves the tab handler component enabled and does not
        /// store it back into m_tabHandler; only its key, keyboard and gamepad input flags are
        /// cleared.
        /// </summary>
        internal static void StripSettingsChrome(Settings settings)
        {
            if (settings == null)
            {
                return;
            }

            // Hide the tab key hints under the Settings root.
            if (settings.m_tabKeyHints != null)
            {
                for (int i = 0; i < settings.m_tabKeyHints.Length; i++)
                {
                    if (settings.m_tabKeyHints[i] != null)
                    {
                        settings.m_tabKeyHints[i].SetActive(false);
                    }
                }
            }

            var handler = settings.m_tabHandler != null ? settings.m_tabHandler : settings.GetComponentInChildren<TabHandler>(true);
            if (handler != null)
            {
                handler.m_tabKeyInput = false;
                handler.m_keybaordInput = false;
                handler.m_gamepadInput = false;
            }

            // Single-letter Q/E labels belong to the tab switching hints.
            var parts = PartsFor(settings);
            var texts = parts.Texts;
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                if (t == null)
                {
                    continue;
                }
                // Trimming and upper-casing mean " q " also counts as a tab key label.
                var raw = t.text != null ? t.text.Trim() : string.Empty;
                if (raw.Length != 1)
                {
                    continue;
                }
                char c = char.ToUpperInvariant(raw[0]);
                if (c == 'Q' || c == 'E')
                {
                    t.gameObject.SetActive(false);
                }
            }

            // Pads on the footer buttons are kept; tab pads are silenced.
            var pads = parts.Pads;
            for (int i = 0; i < pads.Count; i++)
            {
                var pad = pads[i];
                if (pad == null)
                {
                    continue;
                }
                var transform = pad.transform;
                // Prompts on the footer buttons are kept even when they are bound to a tab key.
                if (IsUnderFooterButton(transform, settings))
                {
                    continue;
                }
                // A prompt is silenced when it is bound to a tab input name, uses the Q or E key,
                // or sits under the tab handler or a tab key hint. Its hint object is hidden as
                // well.
                if (IsTabKey(pad.m_zinputKey) || pad.m_keyCode == KeyCode.Q || pad.m_keyCode == KeyCode.E
                    || IsUnderTabChrome(transform, settings, handler))
                {
                    if (pad.m_hint != null)
                    {
                        pad.m_hint.SetActive(false);
                    }
                    pad.enabled = false;
                }
            }
        }

        /// <summary>
        /// Matches by name, and t itself counts, so the page object is "under" itself.
        /// </summary>
        private static bool IsUnderModConfigPage(Transform t)
        {
            while (t != null)
            {
                if (t.name == PageName)
                {
                    return true;
                }
                t = t.parent;
            }
            return false;
        }

        /// <summary>
        /// Exact, case-sensitive comparison against the four tab input names.
        /// </summary>
        private static bool IsTabKey(string key)
        {
            return key == "TabLeft" || key == "TabRight" || key == "JoyTabLeft" || key == "JoyTabRight";
        }

        /// <summary>
        /// IsChildOf is also true for the button's own transform.
        /// </summary>
        private static bool IsUnderFooterButton(Transform t, Settings settings)
        {
            return (settings.m_backButton != null && t.IsChildOf(settings.m_backButton.transform))
                || (settings.m_okButton != null && t.IsChildOf(settings.m_okButton.transform));
        }

        /// <summary>
        /// True when t sits under the tab handler or under any tab key hint object.
        /// </summary>
        private static bool IsUnderTabChrome(Transform t, Settings settings, TabHandler tabHandler)
        {
            if (tabHandler != null && t.IsChildOf(tabHandler.transform))
            {
                return true;
            }

            if (settings.m_tabKeyHints != null)
            {
                for (int i = 0; i < settings.m_tabKeyHints.Length; i++)
                {
                    var hint = settings.m_tabKeyHints[i];
                    if (hint != null && t.IsChildOf(hint.transform))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A cached title is rewritten only when its text has changed. A null search result is
        /// cached as null, so the search runs again on the next call.
        /// </summary>
        private static TMP_Text RenameTitle(Settings settings)
        {
            var parts = PartsFor(settings);
            if (parts.Title != null)
            {
                if (parts.Title.text != TorsaZoPlugin.PanelTitle)
                {
                    parts.Title.text = TorsaZoPlugin.PanelTitle;
                }
                return parts.Title;
            }
            parts.Title = FindAndRenameTitle(settings);
            return parts.Title;
        }

        /// <summary>
        /// Tries the fixed title and header paths first. It then looks for a short text mentioning
        /// "settings" that is large or placed like a title. As a last resort it takes the largest
        /// text of at least size 22.
        /// </summary>
        private static TMP_Text FindAndRenameTitle(Settings settings)
        {
            foreach (var candidate in new[] { settings.transform.Find("panel/Title"), settings.transform.Find("Panel/Title"),
                                      settings.transform.Find("Title"), settings.transform.Find("panel/Header"),
                                      settings.transform.Find("Panel/Header") })
            {
                if (candidate == null)
                {
                    continue;
                }
                var text = candidate.GetComponentInChildren<TMP_Text>(true);
                if (text != null)
                {
                    text.text = TorsaZoPlugin.PanelTitle;
                    return text;
                }
            }

            var texts = settings.GetComponentsInChildren<TMP_Text>(true);
            for (int i = 0; i < texts.Length; i++)
            {
                var t = texts[i].text;
                if (string.IsNullOrEmpty(t) || IsUnderModConfigPage(texts[i].transform))
                {
                    continue;
                }

                // A text already showing the panel title is returned without another write.
                if (t == TorsaZoPlugin.PanelTitle)
                {
                    return texts[i];
                }

                // && binds tighter than ||, so this reads: exactly "Settings", or any text under
                // 24 characters containing "settings", such as "Game settings" at 13 characters.
                if (t.Equals("Settings", StringComparison.OrdinalIgnoreCase)
                    || t.IndexOf("settings", StringComparison.OrdinalIgnoreCase) >= 0 && t.Length < 24)
                {
                    if (texts[i].fontSize >= 24f
                        || texts[i].transform.parent == settings.transform
                        || (texts[i].transform.parent != null && texts[i].transform.parent.name.IndexOf("title", StringComparison.OrdinalIgnoreCase) >= 0)
                        || (texts[i].transform.parent != null && texts[i].transform.parent.name.IndexOf("header", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        texts[i].text = TorsaZoPlugin.PanelTitle;
                        return texts[i];
                    }
                }
            }

            TMP_Text largest = null;
            float largestSize = 0f;
            for (int i = 0; i < texts.Length; i++)
            {
                if (IsUnderModConfigPage(texts[i].transform))
                {
                    continue;
                }
                if (texts[i].fontSize > largestSize)
                {
                    largestSize = texts[i].fontSize;
                    largest = texts[i];
                }
            }
            // The floor of 22 avoids renaming body-sized text. If the largest font is 18, the
            // method returns null and nothing is renamed.
            if (largest != null && largestSize >= 22f)
            {
                largest.text = TorsaZoPlugin.PanelTitle;
                return largest;
            }

            return null;
        }
    }
}
