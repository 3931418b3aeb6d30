// Stand-in for Valheim (assembly_valheim, namespace Valheim.SettingsGui): the settings tab interface and the
// four vanilla tabs of the Settings window, holding the widgets of their pages.
using System;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.SettingsGui
{
    public delegate void OkActionCompletedHandler();

    // The seven members of the mod's own tab (ModConfigTab), which implements this interface.
    public interface ISettingsTab
    {
        event Action<string, int> SharedSettingChanged;
        void Initialize();
        void OnTabOpen(Button backButton, Button okButton);
        void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback);
        void OnBack();
        void OnSharedSettingChanged(string setting, int value);
        void Terminate();
    }

    // The vanilla tabs: ISettingsTab implemented trivially (OnOkAsync calls back at once).
    public class GraphicsSettings : MonoBehaviour, ISettingsTab
    {
        public Slider m_fpsLimitSlider;
        public GuiDropdown m_renderScaleDropdown;
        public GuiDropdown m_resolutionDropdown;
        public GuiDropdown m_upscalingAlgorithmDropdown;

        event Action<string, int> ISettingsTab.SharedSettingChanged { add { } remove { } }

        void ISettingsTab.Initialize() { }
        void ISettingsTab.OnTabOpen(Button backButton, Button okButton) { }
        void ISettingsTab.OnOkAsync(OkActionCompletedHandler okActionCompletedCallback) => okActionCompletedCallback?.Invoke();
        void ISettingsTab.OnBack() { }
        void ISettingsTab.OnSharedSettingChanged(string setting, int value) { }
        void ISettingsTab.Terminate() { }
    }

    public class AudioSettings : MonoBehaviour, ISettingsTab
    {
        public Slider m_volumeSlider;

        event Action<string, int> ISettingsTab.SharedSettingChanged { add { } remove { } }

        void ISettingsTab.Initialize() { }
        void ISettingsTab.OnTabOpen(Button backButton, Button okButton) { }
        void ISettingsTab.OnOkAsync(OkActionCompletedHandler okActionCompletedCallback) => okActionCompletedCallback?.Invoke();
        void ISettingsTab.OnBack() { }
        void ISettingsTab.OnSharedSettingChanged(string setting, int value) { }
        void ISettingsTab.Terminate() { }
    }

    public class AccessibilitySettings : MonoBehaviour, ISettingsTab
    {
        public Slider m_guiScaleSlider;
        public TMP_Text m_guiScaleText;
        public Toggle m_motionblurToggle;
        public Toggle m_toggleRun;

        // The GUI scale slider (percent) shows its value and rescales the GUI at once.
        void ISettingsTab.Initialize()
        {
            if (m_guiScaleSlider == null) return;
            m_guiScaleSlider.onValueChanged.AddListener(value =>
            {
                if (m_guiScaleText != null) m_guiScaleText.text = Mathf.RoundToInt(value) + "%";
                PlatformPrefs.SetFloat("GuiScale", value / 100f);
                GuiScaler.SetScale(value / 100f);
            });
        }

        event Action<string, int> ISettingsTab.SharedSettingChanged { add { } remove { } }

        void ISettingsTab.OnTabOpen(Button backButton, Button okButton) { }
        void ISettingsTab.OnOkAsync(OkActionCompletedHandler okActionCompletedCallback) => okActionCompletedCallback?.Invoke();
        void ISettingsTab.OnBack() { }
        void ISettingsTab.OnSharedSettingChanged(string setting, int value) { }
        void ISettingsTab.Terminate() { }
    }

    public class GameplaySettings : MonoBehaviour, ISettingsTab
    {
        public Button m_resetTutorial;
        public Toggle m_showKeyHints;

        event Action<string, int> ISettingsTab.SharedSettingChanged { add { } remove { } }

        void ISettingsTab.Initialize() { }
        void ISettingsTab.OnTabOpen(Button backButton, Button okButton) { }
        void ISettingsTab.OnOkAsync(OkActionCompletedHandler okActionCompletedCallback) => okActionCompletedCallback?.Invoke();
        void ISettingsTab.OnBack() { }
        void ISettingsTab.OnSharedSettingChanged(string setting, int value) { }
        void ISettingsTab.Terminate() { }
    }
}
