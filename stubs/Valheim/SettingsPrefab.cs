// Stand-in for Valheim (assembly_valheim), host part: the Settings window prefab, built in code (outside the
// scene) in the shape of the game's: "panel" with "Title", the "Tabs" strip (TabHandler, Q/E key hints), the
// four tab pages under "Pages" and the "Back" / "OK" footer buttons.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

internal static class SettingsPrefab
{
    private static readonly string[] TabNames = { "Graphics", "Audio", "Accessibility", "Gameplay" };

    // Call with Engine.BuildingPrefab set.
    internal static GameObject Build()
    {
        var root = UiKit.Make("Settings", null);
        UiKit.Stretch(root, 0f, 0f, 0f, 0f);
        UiKit.Image(root, new Color(0f, 0f, 0f, 0.6f));
        var settings = root.AddComponent<Settings>();

        var panel = UiKit.Make("panel", root.transform);
        UiKit.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200f, 900f));
        UiKit.Image(panel, UiKit.PanelColor);

        var title = UiKit.Make("Title", panel.transform);
        UiKit.Place(title, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -10f), new Vector2(600f, 50f));
        UiKit.Text(title, "Settings", 40f, TextAlignmentOptions.Center);

        var tabs = UiKit.Make("Tabs", panel.transform, typeof(HorizontalLayoutGroup));
        var tabsRect = UiKit.Rect(tabs);
        tabsRect.anchorMin = new Vector2(0f, 1f);
        tabsRect.anchorMax = new Vector2(1f, 1f);
        tabsRect.pivot = new Vector2(0.5f, 1f);
        tabsRect.anchoredPosition = new Vector2(0f, -60f);
        tabsRect.sizeDelta = new Vector2(-40f, 45f);
        var tabLayout = tabs.GetComponent<HorizontalLayoutGroup>();
        tabLayout.spacing = 10f;
        tabLayout.childAlignment = TextAnchor.MiddleCenter;
        tabLayout.childForceExpandWidth = false;
        tabLayout.childForceExpandHeight = false;
        var tabHandler = tabs.AddComponent<TabHandler>();

        var leftKey = KeyHint("TabLeftKey", tabs.transform, "Q", "JoyTabLeft", KeyCode.Q);
        var tabButtons = new List<Button>();
        foreach (var name in TabNames)
        {
            var button = UiKit.Button(name, tabs.transform, name);
            UiKit.Size(button.gameObject, 200f, 40f);
            tabButtons.Add(button);
        }
        var rightKey = KeyHint("TabRightKey", tabs.transform, "E", "JoyTabRight", KeyCode.E);

        var pages = UiKit.Make("Pages", panel.transform);
        UiKit.Stretch(pages, 20f, 90f, 20f, 110f);
        var pageList = new List<RectTransform>
        {
            GraphicsPage(pages.transform),
            AudioPage(pages.transform),
            AccessibilityPage(pages.transform),
            GameplayPage(pages.transform)
        };
        for (int i = 0; i < TabNames.Length; i++)
        {
            tabHandler.m_tabs.Add(new TabHandler.Tab { m_button = tabButtons[i], m_page = pageList[i] });
        }

        var back = FooterButton("Back", panel.transform, -110f, "B", new Vector2(30f, 30f), "JoyButtonB", KeyCode.Escape);
        var localize = back.transform.Find("Text").gameObject.AddComponent<Localize>();
        localize.m_key = "Back";
        // Not JoyButtonA: that one submits the selected control.
        var ok = FooterButton("OK", panel.transform, 110f, "Enter", new Vector2(60f, 30f), string.Empty, KeyCode.Return);

        settings.m_backButton = back;
        settings.m_okButton = ok;
        settings.m_settingsPanel = panel;
        settings.m_tabHandler = tabHandler;
        settings.m_tabKeyHints = new[] { leftKey, rightKey };
        return root;
    }

    // A tab-switch hint: its own text and a UIGamePad whose hint is itself.
    private static GameObject KeyHint(string name, Transform parent, string text, string zinputKey, KeyCode key)
    {
        var hint = UiKit.Make(name, parent);
        UiKit.Text(hint, text, 24f, TextAlignmentOptions.Center);
        UiKit.Size(hint, 40f, 40f);
        var pad = hint.AddComponent<UIGamePad>();
        pad.m_zinputKey = zinputKey;
        pad.m_keyCode = key;
        pad.m_hint = hint;
        return hint;
    }

    // A footer button at the panel's bottom with a "KeyHint" child bound through a UIGamePad on the button.
    private static Button FooterButton(string name, Transform panel, float x, string hintText, Vector2 hintSize, string zinputKey, KeyCode key)
    {
        var button = UiKit.Button(name, panel, name);
        UiKit.Place(button.gameObject, new Vector2(0.5f, 0f), new Vector2(0.5f, 0.5f), new Vector2(x, 45f), new Vector2(200f, 50f));
        var hint = UiKit.Make("KeyHint", button.transform);
        UiKit.Place(hint, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(8f, 0f), hintSize);
        UiKit.Text(hint, hintText, 18f, TextAlignmentOptions.Center);
        var pad = button.gameObject.AddComponent<UIGamePad>();
        pad.m_zinputKey = zinputKey;
        pad.m_keyCode = key;
        pad.m_hint = hint;
        return button;
    }

    // A page stretched over "Pages": the tab component, a "bkg" frame and a "Content" column of rows.
    private static Transform Page<T>(Transform pages, string name, out T tab) where T : MonoBehaviour
    {
        var page = UiKit.Make(name, pages);
        UiKit.Stretch(page, 0f, 0f, 0f, 0f);
        tab = page.AddComponent<T>();
        var bkg = UiKit.Make("bkg", page.transform);
        UiKit.Stretch(bkg, 0f, 0f, 0f, 0f);
        UiKit.Image(bkg, UiKit.WellColor).raycastTarget = false;
        var content = UiKit.Make("Content", page.transform, typeof(VerticalLayoutGroup));
        UiKit.Stretch(content, 30f, 20f, 30f, 20f);
        var layout = content.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 10f;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return content.transform;
    }

    private static RectTransform GraphicsPage(Transform pages)
    {
        var content = Page(pages, "Graphics", out GraphicsSettings tab);
        tab.m_resolutionDropdown = DropdownRow(content, "Resolution", "1920x1080", "1600x900", "1280x720");
        tab.m_renderScaleDropdown = DropdownRow(content, "Render scale", "100%", "75%", "50%");
        tab.m_upscalingAlgorithmDropdown = DropdownRow(content, "Upscaling", "Off", "FSR", "Bilinear");
        var row = UiKit.Row(content, "FPS limit");
        tab.m_fpsLimitSlider = UiKit.Slider("FPS limit", row, 60f, 0f, 240f);
        UiKit.Size(tab.m_fpsLimitSlider.gameObject, 400f, 30f);
        return (RectTransform)content.parent;
    }

    private static RectTransform AudioPage(Transform pages)
    {
        var content = Page(pages, "Audio", out AudioSettings tab);
        var row = UiKit.Row(content, "Master volume");
        tab.m_volumeSlider = UiKit.Slider("Volume", row, 100f);
        UiKit.Size(tab.m_volumeSlider.gameObject, 400f, 30f);
        return (RectTransform)content.parent;
    }

    private static RectTransform AccessibilityPage(Transform pages)
    {
        var content = Page(pages, "Accessibility", out AccessibilitySettings tab);
        var row = UiKit.Row(content, "GUI scale");
        tab.m_guiScaleSlider = UiKit.Slider("GUI scale", row, 100f, 50f, 150f);
        UiKit.Size(tab.m_guiScaleSlider.gameObject, 400f, 30f);
        var value = UiKit.Make("Value", row);
        tab.m_guiScaleText = UiKit.Text(value, "100%", 20f, TextAlignmentOptions.MidlineLeft);
        UiKit.Size(value, 80f, 40f);
        tab.m_toggleRun = UiKit.Toggle("Toggle run", UiKit.Row(content, null), "Toggle run", false);
        tab.m_motionblurToggle = UiKit.Toggle("Motion blur", UiKit.Row(content, null), "Motion blur", true);
        return (RectTransform)content.parent;
    }

    private static RectTransform GameplayPage(Transform pages)
    {
        var content = Page(pages, "Gameplay", out GameplaySettings tab);
        tab.m_resetTutorial = UiKit.Button("Reset tutorial", UiKit.Row(content, null), "Reset tutorial");
        UiKit.Size(tab.m_resetTutorial.gameObject, 240f, 44f);
        tab.m_showKeyHints = UiKit.Toggle("Show key hints", UiKit.Row(content, null), "Show key hints", true);
        return (RectTransform)content.parent;
    }

    private static GUIFramework.GuiDropdown DropdownRow(Transform content, string label, params string[] options)
    {
        var row = UiKit.Row(content, label);
        var dropdown = UiKit.Dropdown(label, row, new List<string>(options), 0);
        UiKit.Size(dropdown.gameObject, 400f, 40f);
        return dropdown;
    }
}
