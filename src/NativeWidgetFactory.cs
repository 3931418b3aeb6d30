/*
 * Builds the settings-page UI for config entries by cloning the game's own settings widgets rather
 * than drawing new ones. The Find*Template methods search the settings menu and other loaded
 * screens for an input field, dropdown, slider, toggle, button and label, and cache each in a
 * static field until Unity destroys it. The Create* methods then instantiate those templates into
 * rows made by CreateRow inside the content of CreateScrollableContent, clear copied listeners and
 * gamepad hints, restyle the copies with UiTheme colours and wire the caller's callbacks. Further
 * helpers fix open dropdown lists, copy panel sprites onto images and draw frames, for widgets
 * made here or elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace TorsaZo
{
    internal static class NativeWidgetFactory
    {
        /// <summary>
        /// Template caches shared by every page built in the process. Each Find method returns its
        /// cached copy while IsAlive holds; a null or destroyed entry makes the next call search
        /// again.
        /// </summary>
        private static GuiInputField _cachedInputField;
        private static GuiDropdown _cachedDropdown;
        private static Slider _cachedSlider;
        private static Toggle _cachedToggle;
        private static Button _cachedButton;
        private static TMP_Text _cachedLabel;

        /// <summary>
        /// Compared against sprite names when no popup background image can be found;
        /// EnsureWoodPanel caches the sprite, its material and its pixels-per-unit multiplier
        /// together.
        /// </summary>
        private const string WoodPanelSpriteName = "woodpanel_512x512";
        private static Sprite _woodPanelSprite;
        private static Material _woodPanelMaterial;
        /// <summary>
        /// Stays 1 when the sprite is found by name alone, since there is then no source Image to
        /// copy a multiplier from.
        /// </summary>
        private static float _woodPanelPixelsPerUnit = 1f;

        /// <summary>
        /// Uses UnityEngine.Object's overloaded inequality, so a template whose GameObject was
        /// destroyed counts as dead even though the managed reference is still set, and the caller
        /// searches again.
        /// </summary>
        private static bool IsAlive(Object obj)
        {
            return obj != null;
        }

        /// <summary>
        /// Tries fields on FejdStartup, Feedback, TextInput and Minimap in a fixed order, then any
        /// input field under settings, then any input field in a loaded scene. The first hit is
        /// cached and logged with its source. When none exists it logs an error and returns null,
        /// and string fields then cannot be drawn.
        /// </summary>
        internal static GuiInputField FindInputFieldTemplate(global::Settings settings)
        {
            if (IsAlive(_cachedInputField))
            {
                return _cachedInputField;
            }

            // FejdStartup.instance may be null; the null-conditional access lets the later sources
            // still be tried.
            var fejd = FejdStartup.instance;
            if (fejd?.m_csNewCharacterName != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: FejdStartup.m_csNewCharacterName");
                return _cachedInputField = fejd.m_csNewCharacterName;
            }

            // Found through FindFirstSceneObject, so an inactive Feedback in a loaded scene also
            // counts.
            var feedback = FindFirstSceneObject<Feedback>();
            if (feedback?.m_subject != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: Feedback.m_subject");
                return _cachedInputField = feedback.m_subject;
            }

            if (TextInput.instance?.m_inputField != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: TextInput.m_inputField");
                return _cachedInputField = TextInput.instance.m_inputField;
            }

            if (Minimap.instance?.m_nameInput != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: Minimap.m_nameInput");
                return _cachedInputField = Minimap.instance.m_nameInput;
            }

            if (fejd?.m_newWorldName != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: FejdStartup.m_newWorldName");
                return _cachedInputField = fejd.m_newWorldName;
            }

            if (fejd?.m_serverPassword != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: FejdStartup.m_serverPassword");
                return _cachedInputField = fejd.m_serverPassword;
            }

            if (feedback?.m_text != null)
            {
                TorsaZoPlugin.Log.LogInfo("Input field template: Feedback.m_text");
                return _cachedInputField = feedback.m_text;
            }

            // GetComponentInChildren with true includes inactive children, so a field on a
            // settings tab that is not showing can still serve as the template.
            if (settings != null)
            {
                var anyField = settings.GetComponentInChildren<GuiInputField>(true);
                if (anyField != null)
                {
                    TorsaZoPlugin.Log.LogInfo($"Input field template: Settings/{anyField.gameObject.name}");
                    return _cachedInputField = anyField;
                }
            }

            // Only this last scene-wide fallback screens out the Console and Chat inputs; the
            // named sources above are taken as they are.
            var sceneAny = FindFirstSceneObject<GuiInputField>();
            if (sceneAny != null && !IsConsoleOrChatInput(sceneAny))
            {
                TorsaZoPlugin.Log.LogInfo($"Input field template: scene fallback/{sceneAny.gameObject.name}");
                return _cachedInputField = sceneAny;
            }

            TorsaZoPlugin.Log.LogError("No native GuiInputField template found (Settings, Feedback, TextInput, Minimap, FejdStartup). String/hex config fields cannot be rendered. Console/Chat templates are excluded (ghost text).");
            return null;
        }

        /// <summary>
        /// Compares references through object casts, so only the exact instances held in
        /// Console.instance.m_input and Chat.instance.m_input match; a null input returns false.
        /// </summary>
        private static bool IsConsoleOrChatInput(GuiInputField input)
        {
            if (input == null)
            {
                return false;
            }

            if (global::Console.instance != null && (object)input == global::Console.instance.m_input)
            {
                return true;
            }

            return Chat.instance != null && (object)input == Chat.instance.m_input;
        }

        /// <summary>
        /// Prefers m_upscalingAlgorithmDropdown, m_renderScaleDropdown and m_resolutionDropdown,
        /// then any dropdown under settings, then any scene dropdown. The last result is stored
        /// even when null, and a null cache fails IsAlive, so the search repeats on the next call.
        /// </summary>
        internal static GuiDropdown FindDropdownTemplate(global::Settings settings)
        {
            if (IsAlive(_cachedDropdown))
            {
                return _cachedDropdown;
            }

            var graphics = settings != null ? settings.GetComponentInChildren<GraphicsSettings>(true) : null;
            if (graphics != null)
            {
                if (graphics.m_upscalingAlgorithmDropdown != null)
                {
                    return _cachedDropdown = graphics.m_upscalingAlgorithmDropdown;
                }

                if (graphics.m_renderScaleDropdown != null)
                {
                    return _cachedDropdown = graphics.m_renderScaleDropdown;
                }

                if (graphics.m_resolutionDropdown != null)
                {
                    return _cachedDropdown = graphics.m_resolutionDropdown;
                }
            }

            if (settings != null)
            {
                var anyDropdown = settings.GetComponentInChildren<GuiDropdown>(true);
                if (anyDropdown != null)
                {
                    return _cachedDropdown = anyDropdown;
                }
            }

            return _cachedDropdown = FindFirstSceneObject<GuiDropdown>();
        }

        /// <summary>
        /// Takes m_volumeSlider, then m_fpsLimitSlider, then the first other slider under settings,
        /// then the first scene slider, passing over m_guiScaleSlider at each fallback step.
        /// </summary>
        internal static Slider FindSliderTemplate(global::Settings settings)
        {
            if (IsAlive(_cachedSlider))
            {
                return _cachedSlider;
            }

            var audio = settings != null ? settings.GetComponentInChildren<Valheim.SettingsGui.AudioSettings>(true) : null;
            if (audio != null && audio.m_volumeSlider != null)
            {
                return _cachedSlider = audio.m_volumeSlider;
            }

            var graphics = settings != null ? settings.GetComponentInChildren<GraphicsSettings>(true) : null;
            if (graphics != null && graphics.m_fpsLimitSlider != null)
            {
                return _cachedSlider = graphics.m_fpsLimitSlider;
            }

            // The accessibility GUI scale slider is never used as a generic template.
            var accessibility = settings != null ? settings.GetComponentInChildren<AccessibilitySettings>(true) : null;
            // Null when there is no AccessibilitySettings under settings, in which case no slider
            // is excluded.
            var excludedForFallback = accessibility != null ? accessibility.m_guiScaleSlider : null;

            if (settings != null)
            {
                foreach (var slider in settings.GetComponentsInChildren<Slider>(true))
                {
                    if (slider == null || slider.gameObject == null)
                    {
                        continue;
                    }

                    if (excludedForFallback != null && slider == excludedForFallback)
                    {
                        continue;
                    }

                    return _cachedSlider = slider;
                }
            }

            // When the scene fallback lands on the excluded slider the method returns null without
            // caching, so a later call searches again instead of keeping that slider.
            var scene = FindFirstSceneObject<Slider>();
            if (scene != null && excludedForFallback != null && scene == excludedForFallback)
            {
                return null;
            }

            return _cachedSlider = scene;
        }

        /// <summary>
        /// Order: m_toggleRun, m_motionblurToggle, m_showKeyHints, the first settings toggle
        /// without "tab" in its object name, then any scene toggle.
        /// </summary>
        internal static Toggle FindToggleTemplate(global::Settings settings)
        {
            if (IsAlive(_cachedToggle))
            {
                return _cachedToggle;
            }

            var accessibility = settings != null ? settings.GetComponentInChildren<AccessibilitySettings>(true) : null;
            if (accessibility != null && accessibility.m_toggleRun != null)
            {
                return _cachedToggle = accessibility.m_toggleRun;
            }

            if (accessibility != null && accessibility.m_motionblurToggle != null)
            {
                return _cachedToggle = accessibility.m_motionblurToggle;
            }

            var gameplay = settings != null ? settings.GetComponentInChildren<GameplaySettings>(true) : null;
            if (gameplay != null && gameplay.m_showKeyHints != null)
            {
                return _cachedToggle = gameplay.m_showKeyHints;
            }

            if (settings != null)
            {
                foreach (var toggle in settings.GetComponentsInChildren<Toggle>(true))
                {
                    if (toggle == null)
                    {
                        continue;
                    }

                    // A toggle named for example "TabAudio" is skipped; the match ignores case and
                    // may occur anywhere in the name.
                    if (toggle.gameObject.name.IndexOf("tab", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        continue;
                    }

                    return _cachedToggle = toggle;
                }
            }

            return _cachedToggle = FindFirstSceneObject<Toggle>();
        }

        /// <summary>
        /// Uses m_resetTutorial, then m_okButton, then m_backButton; there is no scene-wide search,
        /// so a null settings argument yields null.
        /// </summary>
        internal static Button FindButtonTemplate(global::Settings settings)
        {
            if (IsAlive(_cachedButton))
            {
                return _cachedButton;
            }

            var gameplay = settings != null ? settings.GetComponentInChildren<GameplaySettings>(true) : null;
            if (gameplay != null && gameplay.m_resetTutorial != null)
            {
                return _cachedButton = gameplay.m_resetTutorial;
            }

            if (settings != null && settings.m_okButton != null)
            {
                return _cachedButton = settings.m_okButton;
            }

            return _cachedButton = settings != null ? settings.m_backButton : null;
        }

        /// <summary>
        /// Looks first for text inside the chosen toggle template, then m_guiScaleText, then text
        /// inside the slider template, then any text under settings. Passing the templates from
        /// FindToggleTemplate and FindSliderTemplate lets labels share their font; null is returned
        /// uncached when nothing is found.
        /// </summary>
        internal static TMP_Text FindLabelTemplate(global::Settings settings, Toggle toggleTemplate, Slider sliderTemplate)
        {
            if (IsAlive(_cachedLabel))
            {
                return _cachedLabel;
            }

            if (toggleTemplate != null)
            {
                var inToggle = toggleTemplate.GetComponentInChildren<TMP_Text>(true);
                if (inToggle != null)
                {
                    return _cachedLabel = inToggle;
                }
            }

            var accessibility = settings != null ? settings.GetComponentInChildren<AccessibilitySettings>(true) : null;
            if (accessibility != null && accessibility.m_guiScaleText != null)
            {
                return _cachedLabel = accessibility.m_guiScaleText;
            }

            if (sliderTemplate != null)
            {
                var inSlider = sliderTemplate.GetComponentInChildren<TMP_Text>(true);
                if (inSlider != null)
                {
                    return _cachedLabel = inSlider;
                }
            }

            var anyText = settings != null ? settings.GetComponentInChildren<TMP_Text>(true) : null;
            if (anyText != null)
            {
                return _cachedLabel = anyText;
            }

            return null;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns inactive objects and prefab assets;
        /// requiring a valid scene on the GameObject keeps only instances in a loaded scene. The
        /// first match in the returned order wins.
        /// </summary>
        private static T FindFirstSceneObject<T>() where T : Component
        {
            foreach (var candidate in Resources.FindObjectsOfTypeAll<T>())
            {
                if (candidate != null && candidate.gameObject.scene.IsValid())
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Pins a strip to the top of page, outside any scroll view, so rows placed in it stay
        /// visible while content below scrolls; the vertical layout stacks its children with 4
        /// units between them.
        /// </summary>
        internal static Transform CreatePinnedHeader(RectTransform page, float height = 56f)
        {
            var header = new GameObject("PinnedHeader", typeof(RectTransform), typeof(VerticalLayoutGroup));
            header.transform.SetParent(page, false);

            var rect = header.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, 0f);
            // With horizontally stretched anchors and a centred pivot, -20 makes the header 20
            // units narrower than the page, 10 on each side, matching the 10-unit insets of
            // CreateScrollableContent. The default height of 56 fits inside that method's default
            // 72 top reserve, leaving 16 units of gap.
            rect.sizeDelta = new Vector2(-20f, height);

            var layout = header.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(8, 0, 0, 4);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            return header.transform;
        }

        /// <summary>
        /// Builds ScrollView, Viewport and Content, where Content grows with its rows and the
        /// viewport clips them. The return value is the scroll view; rows belong in the out
        /// content. topReserved and bottomReserved shrink the view from the page's top and bottom,
        /// and negative values count as zero.
        /// </summary>
        internal static Transform CreateScrollableContent(RectTransform page, out Transform content, float topReserved = 72f, float bottomReserved = 12f)
        {
            var scrollObject = new GameObject("ScrollView", typeof(RectTransform), typeof(ScrollRect), typeof(Image));
            scrollObject.transform.SetParent(page, false);

            var scrollRectTransform = scrollObject.GetComponent<RectTransform>();
            scrollRectTransform.anchorMin = new Vector2(0f, 0f);
            scrollRectTransform.anchorMax = new Vector2(1f, 1f);
            scrollRectTransform.offsetMin = new Vector2(10f, Mathf.Max(0f, bottomReserved));
            scrollRectTransform.offsetMax = new Vector2(-10f, -Mathf.Max(0f, topReserved));

            var background = scrollObject.GetComponent<Image>();
            // Nearly invisible but a raycast target, so drags and wheel input over gaps between
            // rows still reach the scroll view.
            background.color = new Color(0f, 0f, 0f, 0.01f);
            background.raycastTarget = true;

            // RectMask2D clips content to the viewport rectangle; the Image gives the viewport a
            // hit area like the background's.
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            viewport.transform.SetParent(scrollObject.transform, false);
            var viewportRect = viewport.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.offsetMin = Vector2.zero;
            // Leaves 22 units on the right for the 18-wide scrollbar plus a 4-unit gap, so rows
            // never sit under the bar.
            viewportRect.offsetMax = new Vector2(-22f, 0f);
            viewport.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f);

            var contentObject = new GameObject("Content", typeof(RectTransform));
            contentObject.transform.SetParent(viewport.transform, false);
            var contentRect = contentObject.GetComponent<RectTransform>();
            // Top anchors with a top pivot make extra height from the fitter extend downward, so a
            // vertical position of 1 shows the first row.
            contentRect.anchorMin = new Vector2(0f, 1f);
            contentRect.anchorMax = new Vector2(1f, 1f);
            contentRect.pivot = new Vector2(0.5f, 1f);
            contentRect.anchoredPosition = Vector2.zero;
            contentRect.sizeDelta = new Vector2(0f, 0f);

            var layout = contentObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.padding = new RectOffset(8, 8, 10, 20);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            // PreferredSize makes Content exactly as tall as its layout needs; the scroll range is
            // that height minus the viewport height, and nothing scrolls while all rows fit.
            var fitter = contentObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var scrollbar = CreateVerticalScrollbar(scrollObject.transform, 18f);

            var scrollRect = scrollObject.GetComponent<ScrollRect>();
            scrollRect.viewport = viewportRect;
            scrollRect.content = contentRect;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.inertia = true;
            scrollRect.verticalScrollbar = scrollbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // Both helpers are attached only after viewport, content and scrollbar have been
            // assigned to the ScrollRect.
            MouseWheelScroll.Attach(scrollRect, 160f);
            ScrollToSelection.Attach(scrollRect);

            content = contentObject.transform;
            return scrollObject.transform;
        }

        /// <summary>
        /// Creates a bar pinned to the right edge of parent, spanning its height less 8 units, with
        /// a handle drawn in UiTheme.AccentOrange.
        /// </summary>
        internal static Scrollbar CreateVerticalScrollbar(Transform parent, float width)
        {
            var scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.transform.SetParent(parent, false);

            var rect = scrollbarObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            // With the pivot at the top, the -8 height becomes a gap at the bottom only:
            // offsetMin.y = 0 - (-8 x 1) = 8 and offsetMax.y = 0, so the top stays flush.
            rect.sizeDelta = new Vector2(width, -8f);
            rect.anchoredPosition = Vector2.zero;

            var track = scrollbarObject.GetComponent<Image>();
            track.color = new Color(0.05f, 0.04f, 0.03f, 0.9f);
            track.raycastTarget = true;

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(scrollbarObject.transform, false);
            var handleRect = handle.GetComponent<RectTransform>();
            // The handle starts covering the whole track; once assigned as handleRect, the
            // Scrollbar rewrites its anchors from its value and size.
            handleRect.anchorMin = Vector2.zero;
            handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            var handleImage = handle.GetComponent<Image>();
            handleImage.color = UiTheme.AccentOrange;
            handleImage.raycastTarget = true;

            var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            // BottomToTop matches ScrollRect's vertical normalized position, where 1 is the top of
            // the content.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // With no transition the handle keeps its colour when hovered or pressed instead of
            // being tinted.
            scrollbar.transition = Selectable.Transition.None;
            return scrollbar;
        }

        /// <summary>
        /// Stacks one setting's rows and description vertically; the 10-unit bottom padding
        /// separates it from the next block. name must not be null, since Sanitize calls Replace on
        /// it.
        /// </summary>
        internal static Transform CreateSettingBlock(Transform parent, string name)
        {
            var block = new GameObject(Sanitize(name) + "_Setting", typeof(RectTransform), typeof(VerticalLayoutGroup));
            block.transform.SetParent(parent, false);

            var layout = block.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 2f;
            layout.padding = new RectOffset(0, 0, 2, 10);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            var element = block.AddComponent<LayoutElement>();
            element.flexibleWidth = 1f;
            element.minHeight = 42f;
            return block.transform;
        }

        /// <summary>
        /// Lays out a label, widget and value left to right; childForceExpandWidth spreads leftover
        /// width, and the LayoutElement heights tell the parent stack how tall the row wants to be.
        /// A name of "Run Speed/Max" gives an object named "Run_Speed_Max_Row".
        /// </summary>
        internal static Transform CreateRow(Transform parent, string name)
        {
            var row = new GameObject(Sanitize(name) + "_Row", typeof(RectTransform));
            row.transform.SetParent(parent, false);

            var layout = row.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 12f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            layout.padding = new RectOffset(0, 0, 2, 2);

            var element = row.AddComponent<LayoutElement>();
            element.minHeight = 42f;
            element.preferredHeight = 46f;
            element.flexibleWidth = 1f;
            return row.transform;
        }

        /// <summary>
        /// Splits a new row into two columns with equal 180-unit preferred and flexible widths, so
        /// extra width is shared evenly; callers place items into the out transforms.
        /// </summary>
        internal static Transform CreateHeaderColumns(Transform parent, string name, out Transform left, out Transform right)
        {
            var row = CreateRow(parent, name);
            left = CreateHeaderColumn(row, "Left");
            right = CreateHeaderColumn(row, "Right");
            return row;
        }

        private static Transform CreateHeaderColumn(Transform row, string name)
        {
            var column = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            column.transform.SetParent(row, false);

            var layout = column.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            // Children keep their preferred widths instead of stretching, so small items such as
            // buttons stay compact inside a column.
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var element = column.GetComponent<LayoutElement>();
            element.minWidth = 180f;
            element.preferredWidth = 180f;
            element.flexibleWidth = 1f;
            return column.transform;
        }

        /// <summary>
        /// Returns null for a null parent or template, a blank description, or one shorter than two
        /// characters after sync wording is stripped; "[Synced with Server]" alone becomes empty
        /// and gets no line. Otherwise the label template is cloned into wrapped, non-clickable
        /// text in UiTheme.LabelYellow, with a height from EstimateDescriptionHeight.
        /// </summary>
        internal static TMP_Text CreateDescription(Transform parent, TMP_Text template, string description)
        {
            if (parent == null || template == null || string.IsNullOrWhiteSpace(description))
            {
                return null;
            }

            string cleaned = StripServerSyncWording(description.Trim());
            if (cleaned.Length < 2)
            {
                return null;
            }

            var clone = Object.Instantiate(template.gameObject, parent);
            PrepareClonedUi(clone);
            clone.name = "Description";

            var text = clone.GetComponent<TMP_Text>();
            if (text != null)
            {
                text.text = cleaned;
                text.color = UiTheme.LabelYellow;
                text.alignment = TextAlignmentOptions.TopLeft;
                text.textWrappingMode = TextWrappingModes.Normal;
                text.overflowMode = TextOverflowModes.Overflow;
                // Two points smaller than the template, held between 14 and 18: a 24-point
                // template gives 18, a 15-point template gives 14.
                text.fontSize = Mathf.Clamp(text.fontSize - 2f, 14f, 18f);
                text.raycastTarget = false;

                // The template may contain nested texts; every one but the main text is blanked
                // and hidden so only the description shows.
                foreach (var other in clone.GetComponentsInChildren<TMP_Text>(true))
                {
                    if (other != null && other != text)
                    {
                        other.text = string.Empty;
                        other.gameObject.SetActive(false);
                    }
                }
            }

            // Removes selectable and gamepad behaviours copied from the template so the
            // description is not a navigation stop; Object.Destroy takes effect at the end of the
            // frame.
            DestroyUiBehaviour<Selectable>(clone);
            DestroyUiBehaviour<UIGamePad>(clone);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.flexibleWidth = 1f;
            element.flexibleHeight = 0f;
            float height = EstimateDescriptionHeight(cleaned, text);
            element.minHeight = height;
            element.preferredHeight = height;
            return text;
        }

        /// <summary>
        /// Uses TextMeshPro's measured height when above 8, padded by 6 and clamped to 20 to 120: a
        /// measured 30 gives 36, a measured 200 gives 120. Otherwise it falls back on length: over
        /// 120 characters gives 56, over 60 gives 40, anything shorter 22.
        /// </summary>
        private static float EstimateDescriptionHeight(string cleaned, TMP_Text tmp)
        {
            if (tmp != null)
            {
                // Rebuilds the mesh so preferredHeight reflects the text just assigned rather than
                // the template's earlier text.
                tmp.ForceMeshUpdate(true, false);
                float preferred = tmp.preferredHeight;
                if (preferred > 8f)
                {
                    return Mathf.Clamp(preferred + 6f, 20f, 120f);
                }
            }

            if (cleaned.Length > 120)
            {
                return 56f;
            }

            if (cleaned.Length > 60)
            {
                return 40f;
            }

            return 22f;
        }

        /// <summary>
        /// Clones the label template as left-aligned, non-clickable text in UiTheme.ValueWhite that
        /// takes the flexible share of the row; returns null with no template. Copied selectables
        /// and gamepad helpers are destroyed so the label is not a navigation stop.
        /// </summary>
        internal static TMP_Text CreateLabel(Transform row, TMP_Text template, string text)
        {
            if (template == null)
            {
                return null;
            }

            var clone = Object.Instantiate(template.gameObject, row);
            PrepareClonedUi(clone);
            clone.name = "Label";

            var label = clone.GetComponent<TMP_Text>();
            if (label != null)
            {
                label.text = text;
                label.color = UiTheme.ValueWhite;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.raycastTarget = false;
            }

            DestroyUiBehaviour<Selectable>(clone);
            DestroyUiBehaviour<UIGamePad>(clone);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = 200f;
            element.preferredWidth = 280f;
            element.flexibleWidth = 1f;
            element.minHeight = 34f;
            element.preferredHeight = 38f;
            return label;
        }

        /// <summary>
        /// Makes a right-aligned readout 64 to 96 units wide that does not grow with the row, so
        /// sliders and steppers keep their width as the number changes; returns null with no
        /// template.
        /// </summary>
        internal static TMP_Text CreateValueText(Transform row, TMP_Text template, string initial)
        {
            if (template == null)
            {
                return null;
            }

            var clone = Object.Instantiate(template.gameObject, row);
            PrepareClonedUi(clone);
            clone.name = "Value";

            var value = clone.GetComponent<TMP_Text>();
            if (value != null)
            {
                value.text = initial;
                value.color = UiTheme.ValueWhite;
                value.raycastTarget = false;
                value.alignment = TextAlignmentOptions.MidlineRight;
            }

            DestroyUiBehaviour<Selectable>(clone);
            DestroyUiBehaviour<UIGamePad>(clone);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = 64f;
            element.preferredWidth = 96f;
            element.flexibleWidth = 0f;
            element.minHeight = 34f;
            return value;
        }

        /// <summary>
        /// Clones the input template into row, clears copied runtime listeners, resets it to a
        /// single-line plain-text editor, blanks ghost strings, writes initial and only then adds
        /// onEndEdit. preferredWidth is clamped to 80 to 360 and minWidth is the smaller of 280 and
        /// that: 100 gives min 100, 320 gives min 280, 500 becomes 360 with min 280. Returns null,
        /// with a log, when the template is missing.
        /// </summary>
        internal static GuiInputField CreateTextField(Transform row, GuiInputField template, string initial, UnityAction<string> onEndEdit, float preferredWidth = 320f)
        {
            if (row == null)
            {
                return null;
            }

            if (template == null)
            {
                TorsaZoPlugin.Log.LogError("CreateTextField skipped: no native GuiInputField template.");
                return null;
            }

            preferredWidth = Mathf.Clamp(preferredWidth, 80f, 360f);

            var clone = Object.Instantiate(template.gameObject, row);
            clone.name = "TextField";
            clone.SetActive(true);
            clone.transform.localScale = Vector3.one;
            clone.transform.localRotation = Quaternion.identity;
            // Only gamepad hints are turned off; the field's texts stay, unlike StripCloneChrome,
            // which hides them.
            DisableGamepadHintsOnly(clone.transform);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = Mathf.Min(280f, preferredWidth);
            element.preferredWidth = preferredWidth;
            element.flexibleWidth = 0f;
            element.minHeight = 36f;
            element.preferredHeight = 40f;

            var input = clone.GetComponent<GuiInputField>();
            // RemoveAllListeners drops listeners added at runtime to the template, so the clone
            // does not run the source screen's handlers.
            input.onEndEdit.RemoveAllListeners();
            input.onSubmit.RemoveAllListeners();
            input.onValueChanged.RemoveAllListeners();
            input.onSelect.RemoveAllListeners();
            input.onDeselect.RemoveAllListeners();
            if (input.OnInputSubmit != null)
            {
                input.OnInputSubmit.RemoveAllListeners();
            }

            input.interactable = true;
            input.enabled = true;
            input.readOnly = false;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.richText = false;
            input.onFocusSelectAll = false;
            input.shouldActivateOnSelect = false;

            // Order matters: ghost strings are cleared and the style normalised before the value
            // is written, and the value is written before onEndEdit is registered, so setting the
            // initial text never reaches the caller's callback.
            ClearInputGhostStrings(input);
            NormalizeConfigInputTextStyle(input);
            ApplyInputFieldValue(input, initial ?? string.Empty);

            if (onEndEdit != null)
            {
                input.onEndEdit.AddListener(onEndEdit);
            }

            // First makes the target graphic clickable, then routes clicks over text and
            // placeholder through to the field.
            EnsureGraphicRaycast(input);
            ConfigureInputFieldPointerTargets(input);

            bool targetRaycast = input.targetGraphic != null && input.targetGraphic.raycastTarget;
            // Debug line recording the final state; the raycast flag shows whether the field can
            // receive clicks.
            TorsaZoPlugin.Log.LogDebug($"CreateTextField: value='{initial ?? string.Empty}' textComp={input.textComponent != null} text='{input.text ?? string.Empty}' interactable={input.interactable} targetRaycast={targetRaycast}");
            return input;
        }

        /// <summary>
        /// Builds a text field with no end-edit callback, then lets it stretch across the row,
        /// strips decorative icons, restores a placeholder and attaches a clear button. The clear
        /// button's Refresh listener is added before onValueChanged, so it updates first on each
        /// keystroke.
        /// </summary>
        internal static GuiInputField CreateSearchField(Transform row, GuiInputField template, string placeholder, UnityAction<string> onValueChanged)
        {
            var input = CreateTextField(row, template, string.Empty, null, 360f);
            if (input == null)
            {
                return null;
            }

            var element = input.GetComponent<LayoutElement>();
            if (element != null)
            {
                element.minWidth = 80f;
                // -1 leaves preferred width unset, so flexibleWidth alone decides how far the
                // field stretches.
                element.preferredWidth = -1f;
                element.flexibleWidth = 1f;
                element.minHeight = 32f;
                element.preferredHeight = 36f;
            }

            StripEmptySearchChrome(input);
            ApplySearchPlaceholder(input, placeholder);
            EnsureSearchTextVisible(input);

            var clear = SearchClearButton.Attach(input);
            if (clear != null)
            {
                input.onValueChanged.AddListener(_ => clear.Refresh());
            }

            if (onValueChanged != null)
            {
                input.onValueChanged.AddListener(onValueChanged);
            }

            return input;
        }

        /// <summary>
        /// Turns off gamepad hints, and images whose names contain Icon, Gamepad, Hint or
        /// Decoration in any case. Images on the field itself, its target graphic, any image that
        /// is or holds the text or placeholder, and anything inside the text viewport are kept, so
        /// the field's frame and typed text remain.
        /// </summary>
        internal static void StripEmptySearchChrome(GuiInputField input)
        {
            if (input == null)
            {
                return;
            }

            var textComponent = input.textComponent;
            var textTransform = textComponent != null ? textComponent.transform : null;
            var placeholderTransform = input.placeholder != null ? input.placeholder.transform : null;
            var viewport = input.textViewport;

            foreach (var gamePad in input.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamePad?.m_hint != null)
                {
                    gamePad.m_hint.SetActive(false);
                }

                if (gamePad != null)
                {
                    gamePad.enabled = false;
                }
            }

            foreach (var image in input.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.gameObject == input.gameObject)
                {
                    continue;
                }

                if (input.targetGraphic != null && image == input.targetGraphic)
                {
                    continue;
                }

                var imageTransform = image.transform;
                // An image on the text or placeholder, or on any parent of them, is kept.
                if (IsSameOrAncestorOf(imageTransform, textTransform) || IsSameOrAncestorOf(imageTransform, placeholderTransform))
                {
                    continue;
                }

                if (viewport != null && (imageTransform == viewport || imageTransform.IsChildOf(viewport)))
                {
                    continue;
                }

                string name = image.gameObject.name ?? string.Empty;
                if (name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Gamepad", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Hint", StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("Decoration", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    image.enabled = false;
                    image.raycastTarget = false;
                }
            }

            // Ends with visibility restored so callers that use this method on its own also get
            // shown, styled text; CreateSearchField still runs it again after setting the
            // placeholder.
            EnsureSearchTextVisible(input);
        }

        /// <summary>
        /// Walks upward from descendant; true when candidate is descendant itself or any parent of
        /// it, false when either argument is null.
        /// </summary>
        private static bool IsSameOrAncestorOf(Transform candidate, Transform descendant)
        {
            if (candidate == null || descendant == null)
            {
                return false;
            }

            for (var current = descendant; current != null; current = current.parent)
            {
                if (current == candidate)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reactivates the field, viewport, text and placeholder, sets their colours at full alpha,
        /// makes them non-clickable and turns auto-sizing off. A font size outside 14 to 28 is
        /// reset to 18: a copied 36 becomes 18, a 20 is kept.
        /// </summary>
        internal static void EnsureSearchTextVisible(GuiInputField input)
        {
            if (input == null)
            {
                return;
            }

            input.gameObject.SetActive(true);
            input.enabled = true;
            input.interactable = true;

            if (input.textViewport != null)
            {
                input.textViewport.gameObject.SetActive(true);
            }

            var textComponent = input.textComponent;
            if (textComponent != null)
            {
                textComponent.gameObject.SetActive(true);
                textComponent.enabled = true;
                textComponent.color = UiTheme.ValueWhite;
                textComponent.alpha = 1f;
                textComponent.raycastTarget = false;
                if (textComponent.fontSize < 14f || textComponent.fontSize > 28f)
                {
                    textComponent.fontSize = 18f;
                }

                textComponent.enableAutoSizing = false;
                textComponent.ForceMeshUpdate(true, false);
            }

            // The cast to object tests the managed reference only; a placeholder that is not a
            // TMP_Text gives null here and is left alone.
            var placeholderText = input.placeholder as TMP_Text;
            if ((object)placeholderText != null)
            {
                placeholderText.gameObject.SetActive(true);
                placeholderText.enabled = true;
                placeholderText.color = UiTheme.PlaceholderMuted;
                placeholderText.alpha = 1f;
                placeholderText.raycastTarget = false;
                if (placeholderText.fontSize < 14f || placeholderText.fontSize > 28f)
                {
                    placeholderText.fontSize = 18f;
                }

                placeholderText.enableAutoSizing = false;
            }

            // customCaretColor must be true for caretColor to be used.
            input.caretColor = UiTheme.AccentOrange;
            input.customCaretColor = true;
            input.ForceLabelUpdate();
        }

        /// <summary>
        /// Reuses a TextMeshPro placeholder if the field has one; otherwise it creates one filling
        /// the text viewport, or the text component's parent when there is no viewport, and assigns
        /// it as the placeholder. A null or empty placeholder string leaves the field as it is.
        /// </summary>
        private static void ApplySearchPlaceholder(GuiInputField input, string placeholder)
        {
            if (input == null || string.IsNullOrEmpty(placeholder))
            {
                return;
            }

            var existing = input.placeholder as TMP_Text;
            if ((object)existing != null)
            {
                existing.gameObject.SetActive(true);
                existing.text = placeholder;
                existing.color = UiTheme.PlaceholderMuted;
                existing.fontSize = 18f;
                existing.enableAutoSizing = false;
                existing.raycastTarget = false;
                return;
            }

            if (input.textViewport == null && input.textComponent == null)
            {
                return;
            }

            var host = input.textViewport != null ? input.textViewport : input.textComponent.transform.parent;
            if (host == null)
            {
                return;
            }

            var placeholderObject = new GameObject("SearchPlaceholder", typeof(RectTransform), typeof(TextMeshProUGUI));
            placeholderObject.transform.SetParent(host, false);
            // As first sibling it is drawn before the typed text, so it sits behind it.
            placeholderObject.transform.SetAsFirstSibling();

            var rect = placeholderObject.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            var text = placeholderObject.GetComponent<TMP_Text>();
            text.text = placeholder;
            text.color = UiTheme.PlaceholderMuted;
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.raycastTarget = false;
            // Copies the field's font so the hint matches the typed text; otherwise the new
            // component keeps the font it was created with.
            if (input.textComponent != null && input.textComponent.font != null)
            {
                text.font = input.textComponent.font;
            }

            // Assigning placeholder lets the input field show it while the text is empty and hide
            // it once text is typed.
            input.placeholder = text;
        }

        /// <summary>
        /// Forces 18-point text and caps outline width at 0.12 so fields cloned from different
        /// templates match: an outline of 0.3 becomes 0.12, one of 0.05 is kept.
        /// </summary>
        private static void NormalizeConfigInputTextStyle(GuiInputField input)
        {
            if (input == null)
            {
                return;
            }

            // Setting pointSize on the input field resizes its text component and placeholder
            // together.
            input.pointSize = 18f;
            var textComponent = input.textComponent;
            if (textComponent != null)
            {
                textComponent.fontSize = 18f;
                textComponent.enableAutoSizing = false;
                if (textComponent.outlineWidth > 0.12f)
                {
                    textComponent.outlineWidth = 0.12f;
                }
            }
        }

        /// <summary>
        /// Blanks and hides the placeholder unless it shares an object with the text component,
        /// where hiding would also hide the value. Then every other text under the field that is
        /// the placeholder or has Prompt, Placeholder or Ghost in its name is blanked, so no copied
        /// string shows through.
        /// </summary>
        private static void ClearInputGhostStrings(GuiInputField input)
        {
            if (input == null)
            {
                return;
            }

            var textComponent = input.textComponent;
            if (input.placeholder != null)
            {
                if (textComponent == null || input.placeholder.gameObject != textComponent.gameObject)
                {
                    var placeholderText = input.placeholder as TMP_Text;
                    if ((object)placeholderText != null)
                    {
                        placeholderText.text = string.Empty;
                    }

                    input.placeholder.gameObject.SetActive(false);
                }
            }

            foreach (var text in input.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null || text == textComponent)
                {
                    continue;
                }

                if (input.placeholder != null && text.gameObject == input.placeholder.gameObject)
                {
                    text.text = string.Empty;
                }
                else if (IsGhostInputTextName(text.gameObject.name))
                {
                    text.text = string.Empty;
                }
            }
        }

        /// <summary>
        /// Case-insensitive substring match, so "InputPrompt" and "placeholder_text" both count;
        /// null or empty names return false.
        /// </summary>
        private static bool IsGhostInputTextName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            return name.IndexOf("Prompt", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Placeholder", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("Ghost", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Activates and colours the text component and viewport, assigns the value through the
        /// input field, then writes it straight to the text component if the two still differ, so
        /// the value is on screen at once. A null value becomes an empty string.
        /// </summary>
        private static void ApplyInputFieldValue(GuiInputField input, string value)
        {
            if (input == null)
            {
                return;
            }

            if (value == null)
            {
                value = string.Empty;
            }

            if (input.textComponent != null)
            {
                input.textComponent.gameObject.SetActive(true);
                input.textComponent.enabled = true;
                input.textComponent.color = UiTheme.ValueWhite;
                input.textComponent.raycastTarget = false;
            }

            if (input.textViewport != null)
            {
                input.textViewport.gameObject.SetActive(true);
            }

            // Setting text raises onValueChanged; CreateTextField has cleared listeners before
            // this call, so the initial value reaches none of the caller's handlers.
            input.text = value;
            if (input.textComponent != null && input.textComponent.text != value)
            {
                input.textComponent.text = value;
                input.textComponent.ForceMeshUpdate(true, false);
            }

            input.ForceLabelUpdate();
        }

        /// <summary>
        /// Text and placeholder stop taking clicks, and the viewport gets a raycastable graphic, a
        /// fully transparent Image added when it has none, so a click anywhere in the text area
        /// lands in the field's hierarchy and bubbles up to the input field.
        /// </summary>
        private static void ConfigureInputFieldPointerTargets(GuiInputField input)
        {
            if (input == null)
            {
                return;
            }

            if (input.textComponent != null)
            {
                input.textComponent.raycastTarget = false;
            }

            var placeholder = input.placeholder;
            if ((object)placeholder != null)
            {
                placeholder.raycastTarget = false;
            }

            Graphic viewportGraphic = null;
            if (input.textViewport != null)
            {
                viewportGraphic = input.textViewport.GetComponent<Graphic>();
                if (viewportGraphic == null)
                {
                    var hitArea = input.textViewport.gameObject.AddComponent<Image>();
                    hitArea.color = new Color(1f, 1f, 1f, 0f);
                    hitArea.raycastTarget = true;
                    viewportGraphic = hitArea;
                }
                else
                {
                    viewportGraphic.raycastTarget = true;
                }

                // Texts under the viewport are made non-raycastable so they do not catch clicks
                // meant for the viewport hit area; other graphics there are left alone.
                foreach (var graphic in input.textViewport.GetComponentsInChildren<Graphic>(true))
                {
                    if (graphic == null || graphic == viewportGraphic)
                    {
                        continue;
                    }

                    if (graphic is TMP_Text || graphic is Text)
                    {
                        graphic.raycastTarget = false;
                    }
                }
            }

            if (input.targetGraphic != null)
            {
                input.targetGraphic.raycastTarget = true;
                input.targetGraphic.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Removes sync tags in passes: bracketed and parenthesised forms, then bare phrases as
        /// whole words, then empty brackets, repeated spaces and separators at either end. "Server
        /// Synced - Enables running" loses the phrase, leaving " - Enables running", which the
        /// separator rule trims to "Enables running". Blank input is returned unchanged.
        /// </summary>
        internal static string StripServerSyncWording(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                return description;
            }

            // Matches "Synced with Server", "Server Synced", "Syncs with Server", "ServerSync" and
            // "ServerSynced", each optionally preceded by "Not"; every use passes IgnoreCase.
            const string syncWords = @"(?:Not\s+)?(?:Synced with Server|Server Synced|Syncs with Server|ServerSync(?:ed)?)";
            string result = Regex.Replace(description, @"\[\s*" + syncWords + @"\s*\]", string.Empty, RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"\(\s*" + syncWords + @"\s*\)", string.Empty, RegexOptions.IgnoreCase);
            // The lookarounds stop matches inside longer words, so text such as "MyServerSync" is
            // kept.
            result = Regex.Replace(result, @"(?<!\w)" + syncWords + @"(?!\w)", string.Empty, RegexOptions.IgnoreCase);
            result = Regex.Replace(result, @"\[\s*\]", string.Empty);
            result = Regex.Replace(result, @"\(\s*\)", string.Empty);
            result = Regex.Replace(result, @"\s{2,}", " ");
            // Drops runs of dash, bar, comma, semicolon or colon with their surrounding spaces at
            // the start or end: "Speed:" becomes "Speed".
            result = Regex.Replace(result, @"^\s*[-|,;:]+\s*|\s*[-|,;:]+\s*$", string.Empty);
            return result.Trim();
        }

        /// <summary>
        /// Accepts a dropdown or any component on a dropdown's object and sets its caption and item
        /// texts to UiTheme.ValueWhite; anything without a dropdown is ignored.
        /// </summary>
        internal static void ApplyValueTextColor(Component root)
        {
            if (root == null)
            {
                return;
            }

            var dropdown = root as GuiDropdown ?? root.GetComponent<GuiDropdown>();
            if (dropdown?.captionText != null)
            {
                dropdown.captionText.color = UiTheme.ValueWhite;
            }

            if (dropdown?.itemText != null)
            {
                dropdown.itemText.color = UiTheme.ValueWhite;
            }
        }

        /// <summary>
        /// Lays out a label, a cloned toggle and an On/Off text. template must not be null. The
        /// toggle starts off without notification; the caller sets the real state, and the binder
        /// added here copies it to the text on the first frame. Without a label template onChanged
        /// is wired straight to the toggle and no state text exists.
        /// </summary>
        internal static Toggle CreateToggle(Transform parent, Toggle template, TMP_Text labelTemplate, string label, UnityAction<bool> onChanged)
        {
            var row = CreateRow(parent, label);
            CreateLabel(row, labelTemplate, label);

            var clone = Object.Instantiate(template.gameObject, row);
            PrepareClonedUi(clone);
            clone.name = "Toggle";
            // true keeps the toggle's check graphic visible while every other copied text is
            // hidden.
            StripCloneChrome(clone.transform, true);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = 64f;
            element.preferredWidth = 80f;
            element.flexibleWidth = 0f;
            element.minHeight = 36f;
            element.preferredHeight = 40f;

            var toggle = clone.GetComponent<Toggle>();
            toggle.onValueChanged.RemoveAllListeners();
            toggle.interactable = true;
            toggle.enabled = true;
            EnsureGraphicRaycast(toggle);
            // Set silently, before any listener is added, so the initial state calls nothing.
            toggle.SetIsOnWithoutNotify(false);

            var stateLabel = CreateValueText(row, labelTemplate, "Off");
            if (stateLabel != null)
            {
                stateLabel.alignment = TextAlignmentOptions.MidlineLeft;
                var stateElement = stateLabel.GetComponent<LayoutElement>();
                if (stateElement != null)
                {
                    stateElement.minWidth = 40f;
                    stateElement.preferredWidth = 48f;
                }

                // The same delegate serves user changes through onValueChanged and the one-time
                // startup sync in ToggleStateLabelBinder, so both give the same text and colour.
                Action<bool> syncLabel = on =>
                {
                    stateLabel.text = on ? "On" : "Off";
                    stateLabel.color = on ? UiTheme.AccentOrange : UiTheme.ValueWhite;
                };

                toggle.onValueChanged.AddListener(on =>
                {
                    syncLabel(on);
                    onChanged?.Invoke(on);
                });
                toggle.gameObject.AddComponent<ToggleStateLabelBinder>().Bind(toggle, syncLabel);
            }
            else
            {
                toggle.onValueChanged.AddListener(onChanged);
            }

            return toggle;
        }

        /// <summary>
        /// Lays out a label, a cloned slider and either an editable numeric field or, when no input
        /// template works, a read-only value text; only one of the two is set. template must not be
        /// null. Only range and whole-number mode are applied here; the slider value and the "0" or
        /// "0.00" readout are left for the caller to set.
        /// </summary>
        internal static Slider CreateSlider(Transform parent, Slider template, TMP_Text labelTemplate, GuiInputField inputTemplate, string label, float min, float max, bool wholeNumbers, UnityAction<float> onChanged, out TMP_Text valueText, out GuiInputField valueInput, out Transform row)
        {
            row = CreateRow(parent, label);
            CreateLabel(row, labelTemplate, label);
            valueText = null;
            valueInput = null;

            var clone = Object.Instantiate(template.gameObject, row);
            clone.SetActive(true);
            clone.transform.localScale = Vector3.one;
            clone.transform.localRotation = Quaternion.identity;
            clone.name = "Slider";
            // Every text inside the slider clone is hidden, since the row's own label and readout
            // carry the caption and value.
            HideExtraneousTexts(clone.transform);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = 180f;
            element.preferredWidth = 240f;
            element.flexibleWidth = 1f;
            element.minHeight = 36f;
            element.preferredHeight = 40f;

            var rect = clone.GetComponent<RectTransform>();
            if (rect != null)
            {
                // A template sized below 8 on either axis is widened to at least 240 by 36 so it
                // shows before layout runs: 0 by 36 becomes 240 by 36.
                if (rect.sizeDelta.x < 8f || rect.sizeDelta.y < 8f)
                {
                    rect.sizeDelta = new Vector2(Mathf.Max(rect.sizeDelta.x, 240f), Mathf.Max(rect.sizeDelta.y, 36f));
                }
            }

            var slider = clone.GetComponent<Slider>();
            // A new event replaces the template's, dropping its persistent listeners as well,
            // which RemoveAllListeners would keep.
            slider.onValueChanged = new Slider.SliderEvent();
            slider.interactable = true;
            slider.enabled = true;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = wholeNumbers;
            EnsureGraphicRaycast(slider);

            if (slider.fillRect != null)
            {
                slider.fillRect.gameObject.SetActive(true);
            }

            if (slider.handleRect != null)
            {
                slider.handleRect.gameObject.SetActive(true);
            }

            string initial = wholeNumbers ? "0" : "0.00";
            valueInput = CreateCompactNumericField(row, inputTemplate, initial, wholeNumbers);
            if (valueInput == null)
            {
                valueText = CreateValueText(row, labelTemplate, initial);
            }

            // Added last, after min, max and wholeNumbers are set, so value clamping caused by the
            // new range does not reach onChanged.
            slider.onValueChanged.AddListener(onChanged);
            return slider;
        }

        /// <summary>
        /// Builds an 80 to 100 unit numeric field for slider readouts; integer or decimal content
        /// type limits what can be typed, up to 16 characters. Returns null without a row or
        /// template, and CreateSlider then falls back to plain text.
        /// </summary>
        internal static GuiInputField CreateCompactNumericField(Transform row, GuiInputField template, string initial, bool wholeNumbers)
        {
            if (row == null || template == null)
            {
                return null;
            }

            var input = CreateTextField(row, template, initial ?? string.Empty, null, 100f);
            if (input == null)
            {
                return null;
            }

            input.gameObject.name = "SliderValue";

            var element = input.GetComponent<LayoutElement>();
            if (element != null)
            {
                element.minWidth = 80f;
                element.preferredWidth = 100f;
                element.flexibleWidth = 0f;
                element.minHeight = 34f;
                element.preferredHeight = 38f;
            }

            input.contentType = wholeNumbers ? TMP_InputField.ContentType.IntegerNumber : TMP_InputField.ContentType.DecimalNumber;
            input.characterLimit = 16;
            if (input.textComponent != null)
            {
                input.textComponent.alignment = TextAlignmentOptions.MidlineRight;
                input.textComponent.color = UiTheme.ValueWhite;
            }

            // The initial text is written again once content type and alignment have been set.
            ApplyInputFieldValue(input, initial ?? string.Empty);
            return input;
        }

        /// <summary>
        /// Writes a value without raising onValueChanged or onEndEdit, so code mirroring a value
        /// into the field does not trigger its own handlers. The text component is updated directly
        /// when it lags, and a SearchClearButton on the field is refreshed by hand because its
        /// value listener does not run.
        /// </summary>
        internal static void SetInputFieldText(GuiInputField input, string value)
        {
            if (input == null)
            {
                return;
            }

            if (value == null)
            {
                value = string.Empty;
            }

            input.SetTextWithoutNotify(value);
            if (input.textComponent != null)
            {
                input.textComponent.gameObject.SetActive(true);
                input.textComponent.enabled = true;
                input.textComponent.color = UiTheme.ValueWhite;
                if (input.textComponent.text != value)
                {
                    input.textComponent.text = value;
                    input.textComponent.ForceMeshUpdate(true, false);
                }
            }

            input.ForceLabelUpdate();

            var clear = input.GetComponent<SearchClearButton>();
            if (clear != null)
            {
                clear.Refresh();
            }
        }

        /// <summary>
        /// Disables gamepad helpers and deactivates every TextMeshPro text under root, inactive
        /// ones included; images and other graphics stay.
        /// </summary>
        internal static void HideExtraneousTexts(Transform root)
        {
            if (root == null)
            {
                return;
            }

            foreach (var gamePad in root.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamePad?.m_hint != null)
                {
                    gamePad.m_hint.SetActive(false);
                }

                if (gamePad != null)
                {
                    gamePad.enabled = false;
                }
            }

            foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text != null)
                {
                    text.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Lays out a label then a cloned dropdown. options replaces the template's items and
        /// selection starts at index 0 without notifying; a null list gives an empty dropdown.
        /// template must not be null. minWidth is the smaller of 200 and preferredWidth, so 150
        /// gives min 150.
        /// </summary>
        internal static GuiDropdown CreateDropdown(Transform parent, GuiDropdown template, TMP_Text labelTemplate, string label, List<string> options, UnityAction<int> onChanged, float preferredWidth = 280f)
        {
            var row = CreateRow(parent, label);
            CreateLabel(row, labelTemplate, label);

            var clone = Object.Instantiate(template.gameObject, row);
            clone.name = "Dropdown";
            clone.SetActive(true);
            clone.transform.localScale = Vector3.one;
            clone.transform.localRotation = Quaternion.identity;
            DisableGamepadHintsOnly(clone.transform);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minWidth = Mathf.Min(200f, preferredWidth);
            element.preferredWidth = preferredWidth;
            element.flexibleWidth = 0f;
            element.minHeight = 36f;
            element.preferredHeight = 40f;

            var dropdown = clone.GetComponent<GuiDropdown>();
            // Hidden so the list template does not show inside the row while the dropdown is
            // closed.
            if (dropdown.template != null)
            {
                dropdown.template.gameObject.SetActive(false);
            }

            if (dropdown.itemText != null)
            {
                dropdown.itemText.gameObject.SetActive(true);
                dropdown.itemText.enabled = true;
                dropdown.itemText.color = UiTheme.ValueWhite;
            }

            if (dropdown.captionText != null)
            {
                dropdown.captionText.gameObject.SetActive(true);
                dropdown.captionText.enabled = true;
                dropdown.captionText.color = UiTheme.ValueWhite;
            }

            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.interactable = true;
            dropdown.enabled = true;
            dropdown.ClearOptions();
            dropdown.AddOptions(options ?? new List<string>());
            // Index 0 is set silently and onChanged added only afterwards, so building the
            // dropdown does not call the caller.
            dropdown.SetValueWithoutNotify(0);
            dropdown.RefreshShownValue();
            dropdown.onValueChanged.AddListener(onChanged);

            // Each time the list opens it is moved above the page and its item texts filled; the
            // expanded flag is also passed to Settings.BlockNavigation on both opening and
            // closing.
            dropdown.OnExpandedStateChange += expanded =>
            {
                if (expanded)
                {
                    FixExpandedDropdownList(dropdown);
                }

                if (global::Settings.instance != null)
                {
                    global::Settings.instance.BlockNavigation(expanded);
                }
            };

            return dropdown;
        }

        /// <summary>
        /// Finds the opened list under the dropdown, moves it to the root canvas at its screen
        /// position, and gives it its own canvas and raycaster so it draws on top and takes clicks.
        /// It then walks the item toggles in order and fills blank or "{0}"/"{1}" texts from the
        /// options list.
        /// </summary>
        internal static void FixExpandedDropdownList(GuiDropdown dropdown)
        {
            if (dropdown == null)
            {
                return;
            }

            Transform list = null;
            for (int index = 0; index < dropdown.transform.childCount; index++)
            {
                var child = dropdown.transform.GetChild(index);
                if (child != null && (child.name == "Dropdown List" || child.name.StartsWith("Dropdown List")))
                {
                    list = child;
                    break;
                }
            }

            if (list == null && dropdown.template != null)
            {
                list = dropdown.transform.Find("Dropdown List");
            }

            if (list != null)
            {
                var canvas = dropdown.GetComponentInParent<Canvas>();
                // Falls back to the top of the transform hierarchy when the dropdown has no parent
                // canvas.
                Transform overlayRoot = canvas != null
                    ? (canvas.rootCanvas != null ? canvas.rootCanvas.transform : canvas.transform)
                    : dropdown.transform.root;
                // worldPositionStays true keeps the list where it was on screen after the move.
                list.SetParent(overlayRoot, true);
                list.SetAsLastSibling();

                var listCanvas = list.GetComponent<Canvas>() ?? list.gameObject.AddComponent<Canvas>();
                if (canvas != null)
                {
                    listCanvas.renderMode = canvas.rootCanvas.renderMode;
                    listCanvas.worldCamera = canvas.rootCanvas.worldCamera;
                }

                listCanvas.overrideSorting = true;
                // Draws at 5100 or higher: a root canvas sorted at 0 gives 5100, one at 6000 gives
                // 6100.
                listCanvas.sortingOrder = Mathf.Max(canvas != null ? canvas.rootCanvas.sortingOrder : 0, 5000) + 100;

                // A canvas with override sorting needs its own GraphicRaycaster for its items to
                // be clickable.
                if (list.GetComponent<GraphicRaycaster>() == null)
                {
                    list.gameObject.AddComponent<GraphicRaycaster>();
                }
            }

            // When no list was found, the dropdown's own children are searched.
            var searchRoot = list != null ? list : dropdown.transform;
            var options = dropdown.options;
            int optionIndex = 0;
            foreach (var item in searchRoot.GetComponentsInChildren<Toggle>(true))
            {
                if (item == null || item.transform == dropdown.transform)
                {
                    continue;
                }

                var itemText = item.GetComponentInChildren<TMP_Text>(true);
                if (itemText == null)
                {
                    continue;
                }

                itemText.gameObject.SetActive(true);
                itemText.enabled = true;
                // Item text number i takes options[i] only if it is empty or one of the two format
                // tokens; filled texts are kept, but each text item still advances the index, so
                // items and options stay paired by position. Once options run out the index stops
                // growing.
                if ((string.IsNullOrEmpty(itemText.text) || itemText.text == "{0}" || itemText.text == "{1}")
                    && options != null && optionIndex < options.Count)
                {
                    itemText.text = options[optionIndex].text;
                }

                if (options != null && optionIndex < options.Count)
                {
                    optionIndex++;
                }

                itemText.color = UiTheme.ValueWhite;
            }
        }

        /// <summary>
        /// Turns off gamepad hint objects and their behaviours under root, leaving every text and
        /// image in place.
        /// </summary>
        private static void DisableGamepadHintsOnly(Transform root)
        {
            if (root == null)
            {
                return;
            }

            foreach (var gamePad in root.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamePad?.m_hint != null)
                {
                    gamePad.m_hint.SetActive(false);
                }

                if (gamePad != null)
                {
                    gamePad.enabled = false;
                }
            }
        }

        /// <summary>
        /// Deactivates the dropdown's template, a direct child named "Template", and every
        /// descendant named "Template" or starting with "Dropdown List", so no list shows inside a
        /// closed dropdown.
        /// </summary>
        internal static void CollapseDropdownTemplate(GuiDropdown dropdown)
        {
            if (dropdown == null)
            {
                return;
            }

            if (dropdown.template != null)
            {
                dropdown.template.gameObject.SetActive(false);
            }

            var namedTemplate = dropdown.transform.Find("Template");
            if (namedTemplate != null)
            {
                namedTemplate.gameObject.SetActive(false);
            }

            foreach (var child in dropdown.GetComponentsInChildren<Transform>(true))
            {
                if (child == null || child == dropdown.transform)
                {
                    continue;
                }

                string name = child.name;
                if (name == "Template" || name == "Dropdown List" || name.StartsWith("Dropdown List"))
                {
                    child.gameObject.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Walks upward from t, stopping before the dropdown's own transform, and reports whether
        /// any step is the template or named like a template or list. If t is not under the
        /// dropdown the walk runs on to the hierarchy root.
        /// </summary>
        private static bool IsUnderDropdownTemplate(Transform t, GuiDropdown dropdown)
        {
            if (t == null || dropdown == null)
            {
                return false;
            }

            var template = dropdown.template;
            for (; t != null && t != dropdown.transform; t = t.parent)
            {
                if (template != null && t == template)
                {
                    return true;
                }

                if (t.name == "Template" || t.name == "Dropdown List" || t.name.StartsWith("Dropdown List"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Lays out a label, a "&lt;" button, a centred value text that fills the middle, and a
        /// "&gt;" button. Buttons only invoke onPrev or onNext, either of which may be null;
        /// updating valueText afterwards is the caller's job.
        /// </summary>
        internal static void CreateCycleSelector(Transform parent, Button buttonTemplate, TMP_Text labelTemplate, string label, string currentValue, out Button prevButton, out Button nextButton, out TMP_Text valueText, Action onPrev, Action onNext)
        {
            var row = CreateRow(parent, label);
            CreateLabel(row, labelTemplate, label);

            prevButton = CreateStepButton(row, buttonTemplate, "<");
            if (prevButton != null)
            {
                prevButton.onClick.RemoveAllListeners();
                prevButton.onClick.AddListener(() => onPrev?.Invoke());
            }

            valueText = CreateValueText(row, labelTemplate, currentValue ?? "");
            if (valueText != null)
            {
                var element = valueText.GetComponent<LayoutElement>() ?? valueText.gameObject.AddComponent<LayoutElement>();
                element.minWidth = 180f;
                element.preferredWidth = 320f;
                element.flexibleWidth = 1f;
                valueText.alignment = TextAlignmentOptions.Center;
                valueText.raycastTarget = false;
            }

            nextButton = CreateStepButton(row, buttonTemplate, ">");
            if (nextButton != null)
            {
                nextButton.onClick.RemoveAllListeners();
                nextButton.onClick.AddListener(() => onNext?.Invoke());
            }
        }

        /// <summary>
        /// Makes a captioned button sized by preferredWidth, with a minimum at 85 percent of it:
        /// 100 gives 85. Unlike CreateStepButton it returns null with no template instead of
        /// building a fallback.
        /// </summary>
        internal static Button CreateInlineButton(Transform row, Button template, string caption, float preferredWidth = 100f)
        {
            if (row == null || template == null)
            {
                return null;
            }

            var button = CreateStepButton(row, template, caption);
            if (button != null)
            {
                var element = button.GetComponent<LayoutElement>();
                if (element != null)
                {
                    element.minWidth = preferredWidth * 0.85f;
                    element.preferredWidth = preferredWidth;
                }
            }

            return button;
        }

        /// <summary>
        /// Lays out a label, a minus button, a value text and a plus button. The step is 1 for
        /// whole numbers, otherwise a hundredth of the range with a floor of 0.01: a range of 0 to
        /// 10 steps by 0.1, 0 to 0.5 by 0.01. Each press clamps to min and max, rounds whole
        /// numbers, updates the text and calls onChanged.
        /// </summary>
        internal static void CreateNumericStepper(Transform parent, Button buttonTemplate, TMP_Text labelTemplate, string label, float value, float min, float max, bool wholeNumbers, UnityAction<float> onChanged, out Button minusButton, out Button plusButton, out TMP_Text valueText, out Transform row)
        {
            row = CreateRow(parent, label);
            CreateLabel(row, labelTemplate, label);
            minusButton = CreateStepButton(row, buttonTemplate, "−");

            var valueLabel = CreateValueText(row, labelTemplate, FormatNumber(value, wholeNumbers));
            valueText = valueLabel;
            if (valueLabel != null)
            {
                valueLabel.alignment = TextAlignmentOptions.Center;
                var element = valueLabel.GetComponent<LayoutElement>();
                if (element != null)
                {
                    element.minWidth = 72f;
                    element.preferredWidth = 96f;
                }
            }

            plusButton = CreateStepButton(row, buttonTemplate, "+");

            // current lives in the closure and starts at value; the stepper never reads the
            // setting again, so each press steps from the last value it produced itself.
            float current = value;
            float step = wholeNumbers ? 1f : Mathf.Max(0.01f, (max - min) / 100f);

            Action<float> applyDelta = delta =>
            {
                // Clamp comes before rounding: a whole-number stepper at 9.6 with max 10 goes to
                // 10.6, clamps to 10, rounds to 10.
                float next = Mathf.Clamp(current + delta, min, max);
                if (wholeNumbers)
                {
                    next = Mathf.Round(next);
                }

                current = next;
                if (valueLabel != null)
                {
                    valueLabel.text = FormatNumber(current, wholeNumbers);
                }

                onChanged?.Invoke(current);
            };

            if (minusButton != null)
            {
                minusButton.onClick.AddListener(() => applyDelta(-step));
            }

            if (plusButton != null)
            {
                plusButton.onClick.AddListener(() => applyDelta(step));
            }
        }

        /// <summary>
        /// Clones the button template, hides its copied texts, then reactivates every one of them
        /// with caption, so all texts inside show the caption. With no template a plain brown
        /// button with a 22-point caption is built instead.
        /// </summary>
        internal static Button CreateStepButton(Transform row, Button template, string caption)
        {
            if (template != null)
            {
                var clone = Object.Instantiate(template.gameObject, row);
                PrepareClonedUi(clone);
                clone.name = "Step_" + caption;
                // false hides every text here; the loop below turns them back on with the new
                // caption.
                StripCloneChrome(clone.transform, false);

                var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
                element.minWidth = 44f;
                element.preferredWidth = 48f;
                element.minHeight = 36f;
                element.preferredHeight = 40f;
                element.flexibleWidth = 0f;

                var button = clone.GetComponent<Button>();
                button.onClick.RemoveAllListeners();
                button.interactable = true;
                EnsureGraphicRaycast(button);

                foreach (var text in clone.GetComponentsInChildren<TMP_Text>(true))
                {
                    text.gameObject.SetActive(true);
                    text.text = caption;
                    text.raycastTarget = false;
                }

                return button;
            }

            return CreateFallbackStepButton(row, caption);
        }

        private static Button CreateFallbackStepButton(Transform row, string caption)
        {
            var buttonObject = new GameObject("Step_" + caption, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(row, false);

            var element = buttonObject.AddComponent<LayoutElement>();
            element.minWidth = 44f;
            element.preferredWidth = 48f;
            element.minHeight = 36f;
            element.preferredHeight = 40f;
            element.flexibleWidth = 0f;

            var image = buttonObject.GetComponent<Image>();
            image.color = new Color(0.45f, 0.28f, 0.12f, 0.95f);
            image.raycastTarget = true;

            var button = buttonObject.GetComponent<Button>();
            button.targetGraphic = image;
            button.interactable = true;
            button.onClick.RemoveAllListeners();

            var textObject = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(buttonObject.transform, false);
            var textRect = textObject.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            var text = textObject.GetComponent<TMP_Text>();
            text.text = caption;
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = 22f;
            text.color = UiTheme.ValueWhite;
            text.raycastTarget = false;
            return button;
        }

        /// <summary>
        /// Clones the label template as left-aligned text in UiTheme.LabelYellow at 20 points or
        /// more, with no selectable or gamepad behaviour; a null label template returns null.
        /// </summary>
        internal static TMP_Text CreateSectionHeader(Transform parent, TMP_Text labelTemplate, string text)
        {
            if (labelTemplate == null)
            {
                return null;
            }

            var clone = Object.Instantiate(labelTemplate.gameObject, parent);
            PrepareClonedUi(clone);
            clone.name = "Section_" + Sanitize(text);

            var header = clone.GetComponent<TMP_Text>();
            if (header != null)
            {
                header.text = text;
                header.color = UiTheme.LabelYellow;
                header.alignment = TextAlignmentOptions.MidlineLeft;
                header.fontSize = Mathf.Max(header.fontSize, 20f);
                header.raycastTarget = false;
            }

            DestroyUiBehaviour<Selectable>(clone);
            DestroyUiBehaviour<UIGamePad>(clone);

            var element = clone.GetComponent<LayoutElement>() ?? clone.AddComponent<LayoutElement>();
            element.minHeight = 32f;
            element.preferredHeight = 36f;
            element.flexibleWidth = 1f;
            return header;
        }

        /// <summary>
        /// Disables gamepad helpers and hides every text under root except a dropdown's caption,
        /// item text and template contents, plus the toggle's check graphic when keepToggleGraphics
        /// is true. The root selectable's target graphic is then reactivated and made raycastable
        /// so the control stays visible and clickable.
        /// </summary>
        internal static void StripCloneChrome(Transform root, bool keepToggleGraphics)
        {
            if (root == null)
            {
                return;
            }

            foreach (var gamePad in root.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamePad?.m_hint != null)
                {
                    gamePad.m_hint.SetActive(false);
                }

                if (gamePad != null)
                {
                    gamePad.enabled = false;
                }
            }

            var toggle = root.GetComponent<Toggle>();
            var toggleGraphic = toggle != null ? toggle.graphic : null;
            Graphic targetGraphic = null;
            var selectable = root.GetComponent<Selectable>();
            if (selectable != null)
            {
                targetGraphic = selectable.targetGraphic;
            }

            var dropdown = root.GetComponent<GuiDropdown>();
            foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text == null)
                {
                    continue;
                }

                if (dropdown != null
                    && ((dropdown.captionText != null && text == dropdown.captionText)
                        || (dropdown.itemText != null && text == dropdown.itemText)
                        || IsUnderDropdownTemplate(text.transform, dropdown)))
                {
                    continue;
                }

                // Only applies when the toggle's check graphic is itself a TextMeshPro text; image
                // graphics never enter this loop.
                if (keepToggleGraphics && toggleGraphic != null && text.transform == toggleGraphic.transform)
                {
                    continue;
                }

                text.gameObject.SetActive(false);
            }

            if (targetGraphic != null)
            {
                targetGraphic.gameObject.SetActive(true);
                targetGraphic.raycastTarget = true;
            }

            if (keepToggleGraphics && toggleGraphic != null)
            {
                toggleGraphic.gameObject.SetActive(true);
            }
        }

        internal static void SetInteractable(Selectable selectable, bool interactable)
        {
            if (selectable != null)
            {
                selectable.interactable = interactable;
            }
        }

        /// <summary>
        /// Picks the best-scoring image across all templates and copies its sprite, material and
        /// slicing to dest with a white tint. Score is 1, plus 12 for sliced or tiled, plus 8 for a
        /// bordered sprite, plus rect area capped at 40000 divided by 5000: a sliced bordered 200
        /// by 50 image scores 23, a plain 100 by 100 image 3. Ties keep the first found; false
        /// means no image had a sprite.
        /// </summary>
        internal static bool TryApplyNativeChrome(Image dest, params Component[] templates)
        {
            if (dest == null)
            {
                return false;
            }

            Image best = null;
            float bestScore = 0f;
            if (templates != null)
            {
                foreach (var template in templates)
                {
                    if (template == null)
                    {
                        continue;
                    }

                    foreach (var image in template.GetComponentsInChildren<Image>(true))
                    {
                        if (image == null || image.sprite == null)
                        {
                            continue;
                        }

                        float score = 1f;
                        if (image.type == Image.Type.Sliced || image.type == Image.Type.Tiled)
                        {
                            score += 12f;
                        }

                        if (image.sprite.border.sqrMagnitude > 1f)
                        {
                            score += 8f;
                        }

                        var rect = image.rectTransform.rect;
                        score += Mathf.Clamp(Mathf.Abs(rect.width * rect.height), 0f, 40000f) / 5000f;
                        if (score > bestScore)
                        {
                            bestScore = score;
                            best = image;
                        }
                    }
                }
            }

            if (best == null)
            {
                return false;
            }

            dest.sprite = best.sprite;
            dest.overrideSprite = best.overrideSprite;
            // A bordered sprite is always drawn sliced so its edges keep their size; otherwise the
            // source's type is kept.
            dest.type = best.sprite.border.sqrMagnitude > 1f ? Image.Type.Sliced : best.type;
            dest.fillCenter = true;
            dest.pixelsPerUnitMultiplier = best.pixelsPerUnitMultiplier;
            dest.material = best.material;
            dest.color = Color.white;
            dest.raycastTarget = true;
            dest.maskable = best.maskable;
            return true;
        }

        /// <summary>
        /// Puts the cached panel sprite on dest as a sliced, white, raycastable background; returns
        /// false when dest is null or no such sprite can be found.
        /// </summary>
        internal static bool TryApplyGamePanelBackground(Image dest)
        {
            if (dest == null || !EnsureWoodPanel())
            {
                return false;
            }

            dest.sprite = _woodPanelSprite;
            dest.overrideSprite = null;
            dest.type = Image.Type.Sliced;
            dest.fillCenter = true;
            dest.preserveAspect = false;
            dest.color = Color.white;
            dest.pixelsPerUnitMultiplier = _woodPanelPixelsPerUnit;
            // dest keeps its own material when none was cached, as happens when the sprite was
            // found by name.
            if (_woodPanelMaterial != null)
            {
                dest.material = _woodPanelMaterial;
            }

            dest.raycastTarget = true;
            return true;
        }

        /// <summary>
        /// Fills the cache once, first from a popup background Image, copying sprite, material and
        /// multiplier, otherwise from any loaded sprite named WoodPanelSpriteName at multiplier 1.
        /// When neither exists it returns false and later calls search again.
        /// </summary>
        private static bool EnsureWoodPanel()
        {
            if (_woodPanelSprite != null)
            {
                return true;
            }

            var image = FindWoodPanelImage();
            if (image != null && image.sprite != null)
            {
                _woodPanelSprite = image.sprite;
                _woodPanelMaterial = image.material;
                _woodPanelPixelsPerUnit = image.pixelsPerUnitMultiplier;
                return true;
            }

            foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == WoodPanelSpriteName)
                {
                    _woodPanelSprite = sprite;
                    _woodPanelPixelsPerUnit = 1f;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for a UnifiedPopup background image, preferring one whose popup sits in a loaded
        /// scene; otherwise the last asset-only popup with a sprite is returned. Failing that, any
        /// Image using a sprite named WoodPanelSpriteName is returned, or null.
        /// </summary>
        private static Image FindWoodPanelImage()
        {
            Image fallback = null;
            foreach (var popup in Resources.FindObjectsOfTypeAll<UnifiedPopup>())
            {
                if (popup == null)
                {
                    continue;
                }

                // Tries a fixed child path first, then a depth-first search for any descendant
                // named "bkg".
                var background = popup.transform.Find("PopupBlockingBackground/Popup/bkg");
                if (background == null)
                {
                    background = FindNamedChild(popup.transform, "bkg");
                }

                var image = background != null ? background.GetComponent<Image>() : null;
                if (image == null || image.sprite == null)
                {
                    continue;
                }

                if (popup.gameObject.scene.IsValid())
                {
                    return image;
                }

                fallback = image;
            }

            if (fallback != null)
            {
                return fallback;
            }

            foreach (var image in Resources.FindObjectsOfTypeAll<Image>())
            {
                if (image != null && image.sprite != null && image.sprite.name == WoodPanelSpriteName)
                {
                    return image;
                }
            }

            return null;
        }

        /// <summary>
        /// Depth-first pre-order search that checks root before its children, so the first match in
        /// child order wins.
        /// </summary>
        private static Transform FindNamedChild(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name == name)
            {
                return root;
            }

            for (int index = 0; index < root.childCount; index++)
            {
                var found = FindNamedChild(root.GetChild(index), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Overlays four edge strips in UiTheme.AccentOrange on parent's rect; does nothing when
        /// parent already has a direct child named GoldFrame, so repeated calls do not stack
        /// frames. Thickness below 1.5 is raised to 1.5.
        /// </summary>
        internal static void AddGoldFrame(Transform parent, float thickness = 3f)
        {
            if (parent == null || parent.Find("GoldFrame") != null)
            {
                return;
            }

            thickness = Mathf.Max(1.5f, thickness);

            var frame = new GameObject("GoldFrame", typeof(RectTransform));
            frame.transform.SetParent(parent, false);
            // The last sibling draws after the others, so the frame sits over the panel content.
            frame.transform.SetAsLastSibling();

            var rect = frame.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            // Horizontal edges span the full width at height thickness and vertical edges the full
            // height at width thickness, so they overlap at the corners.
            AddFrameEdge(rect, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, thickness));
            AddFrameEdge(rect, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, thickness));
            AddFrameEdge(rect, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(thickness, 0f));
            AddFrameEdge(rect, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(thickness, 0f));
        }

        /// <summary>
        /// Places one strip flush against the side chosen by anchors and pivot; raycastTarget is
        /// off so the frame never blocks clicks beneath it.
        /// </summary>
        private static void AddFrameEdge(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 sizeDelta)
        {
            var edge = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            edge.transform.SetParent(parent, false);

            var rect = edge.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.pivot = pivot;
            rect.sizeDelta = sizeDelta;
            rect.anchoredPosition = Vector2.zero;

            var image = edge.GetComponent<Image>();
            image.color = UiTheme.AccentOrange;
            image.raycastTarget = false;
        }

        /// <summary>
        /// Activates the clone, since templates may be inactive, resets scale and rotation, and
        /// anchors it left-middle; the row's layout group then sets its final size and position.
        /// </summary>
        private static void PrepareClonedUi(GameObject go)
        {
            if (go == null)
            {
                return;
            }

            go.SetActive(true);
            go.transform.localScale = Vector3.one;
            go.transform.localRotation = Quaternion.identity;

            var rect = go.GetComponent<RectTransform>();
            if (rect != null)
            {
                rect.anchorMin = new Vector2(0f, 0.5f);
                rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
            }
        }

        /// <summary>
        /// With no target graphic, an Image on the same object is adopted as one; the chosen
        /// graphic is made raycastable so the control can take pointer input. Nothing changes when
        /// neither exists.
        /// </summary>
        private static void EnsureGraphicRaycast(Selectable selectable)
        {
            if (selectable == null)
            {
                return;
            }

            if (selectable.targetGraphic != null)
            {
                selectable.targetGraphic.raycastTarget = true;
                selectable.targetGraphic.gameObject.SetActive(true);
                return;
            }

            var image = selectable.GetComponent<Image>();
            if (image != null)
            {
                image.raycastTarget = true;
                selectable.targetGraphic = image;
            }
        }

        /// <summary>
        /// Includes inactive children, so hidden copies of the behaviour are removed too.
        /// </summary>
        private static void DestroyUiBehaviour<T>(GameObject go) where T : Behaviour
        {
            foreach (var behaviour in go.GetComponentsInChildren<T>(true))
            {
                if (behaviour != null)
                {
                    Object.Destroy(behaviour);
                }
            }
        }

        /// <summary>
        /// Non-whole numbers use up to two decimals with trailing zeros dropped, in invariant
        /// culture: 2.5 gives "2.5", 1.234 gives "1.23", 3 gives "3". Whole numbers are rounded to
        /// an integer first.
        /// </summary>
        private static string FormatNumber(float value, bool wholeNumbers)
        {
            if (!wholeNumbers)
            {
                return value.ToString("0.##", CultureInfo.InvariantCulture);
            }

            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Turns spaces, slashes and apostrophes into underscores for object names: "Player's
        /// Run/Walk" gives "Player_s_Run_Walk". A null name throws.
        /// </summary>
        private static string Sanitize(string name)
        {
            return name.Replace(' ', '_').Replace('/', '_').Replace('\'', '_');
        }

        /// <summary>
        /// Syncs a toggle's state text once after creation, so a state set silently between
        /// CreateToggle and the first frame is still shown.
        /// </summary>
        private sealed class ToggleStateLabelBinder : MonoBehaviour
        {
            private Toggle _toggle;
            private Action<bool> _sync;

            internal void Bind(Toggle toggle, Action<bool> sync)
            {
                _toggle = toggle;
                _sync = sync;
            }

            /// <summary>
            /// LateUpdate runs after the frame's Update calls, so a state set during that frame is
            /// read; the component then disables itself. Until Bind has supplied both a toggle and
            /// a delegate it keeps checking every frame.
            /// </summary>
            private void LateUpdate()
            {
                if (_toggle != null && _sync != null)
                {
                    _sync(_toggle.isOn);
                    enabled = false;
                }
            }
        }
    }
}
