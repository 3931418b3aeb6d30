// Stand-in for Valheim (assembly_valheim): the Settings window (Settings, its TabHandler), the UIGamePad key
// binding on buttons and the Localize caption writer. Methods the mod patches are real methods, called the way
// the game calls them (messages and button listeners), and are never inlined.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

public class Settings : MonoBehaviour
{
    // Non-public static field: the mod reads and writes it by reflection.
    private static Settings m_instance;

    public static Settings instance => m_instance;

    public Button m_backButton;
    public Button m_okButton;
    public GameObject m_settingsPanel;
    public TabHandler m_tabHandler;
    public GameObject[] m_tabKeyHints;

    private bool m_navigationBlocked;
    private bool m_lastGamepadActive;
    private bool m_closing;

    public List<ISettingsTab> SettingsTabs { get; set; }

    public void BlockNavigation(bool block) => m_navigationBlocked = block;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_instance = this;
        m_lastGamepadActive = ZInput.IsGamepadActive();
        if (m_backButton != null) m_backButton.onClick.AddListener(OnBack);
        if (m_okButton != null) m_okButton.onClick.AddListener(OnOk);
        InitializeTabs();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitializeTabs()
    {
        var tabs = new List<ISettingsTab>();
        foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is ISettingsTab tab) tabs.Add(tab);
        }
        SettingsTabs = tabs;
        foreach (var tab in tabs) tab.Initialize();
    }

    private void Update()
    {
        bool gamepad = ZInput.IsGamepadActive();
        if (gamepad == m_lastGamepadActive) return;
        m_lastGamepadActive = gamepad;
        OnInputLayoutChanged();
    }

    // The game shows the tab key hints again for the new input layout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnInputLayoutChanged()
    {
        if (m_tabKeyHints == null) return;
        foreach (var hint in m_tabKeyHints)
        {
            if (hint != null) hint.SetActive(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnBack()
    {
        if (SettingsTabs != null)
        {
            foreach (var tab in SettingsTabs) tab.OnBack();
        }
        Close();
    }

    // Every tab confirms through its callback; the window closes once all have.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnOk()
    {
        var tabs = SettingsTabs != null ? new List<ISettingsTab>(SettingsTabs) : new List<ISettingsTab>();
        int pending = tabs.Count;
        if (pending == 0)
        {
            Close();
            return;
        }
        foreach (var tab in tabs)
        {
            bool called = false;
            tab.OnOkAsync(() =>
            {
                if (called) return;
                called = true;
                if (--pending == 0) Close();
            });
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    private void Close()
    {
        if (m_closing) return;
        m_closing = true;
        if (Menu.instance != null && Menu.instance.m_settingsInstance == gameObject)
        {
            Menu.instance.m_settingsInstance = null;
            Menu.instance.m_closeMenuState = Menu.CloseMenuState.CanBeClosed;
        }
        Destroy(gameObject);
    }
}

public class TabHandler : MonoBehaviour
{
    [Serializable]
    public class Tab
    {
        public Button m_button;
        public RectTransform m_page;
    }

    public List<Tab> m_tabs = new List<Tab>();
    public bool m_gamepadInput = true;
    public bool m_keybaordInput = true;
    public bool m_tabKeyInput = true;

    private int m_selected = -1;

    private void Start()
    {
        for (int i = 0; i < m_tabs.Count; i++)
        {
            int index = i;
            if (m_tabs[i].m_button != null) m_tabs[i].m_button.onClick.AddListener(() => SetActiveTab(index));
        }
        if (m_tabs.Count > 0) SetActiveTab(0);
    }

    // Q/E on the keyboard, LB/RB on the pad switch tabs.
    private void Update()
    {
        if (!m_tabKeyInput || m_tabs.Count == 0) return;
        int step = 0;
        if ((m_keybaordInput && Input.GetKeyDown(KeyCode.Q)) || (m_gamepadInput && ZInput.GetButtonDown("JoyTabLeft"))) step = -1;
        else if ((m_keybaordInput && Input.GetKeyDown(KeyCode.E)) || (m_gamepadInput && ZInput.GetButtonDown("JoyTabRight"))) step = 1;
        if (step != 0) SetActiveTab((m_selected + step + m_tabs.Count) % m_tabs.Count);
    }

    private void SetActiveTab(int index)
    {
        m_selected = index;
        for (int i = 0; i < m_tabs.Count; i++)
        {
            if (m_tabs[i].m_page != null) m_tabs[i].m_page.gameObject.SetActive(i == index);
        }
    }
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
    public KeyCode m_keyCode;
    public string m_zinputKey;

    // The bound pad button or key clicks the button this binding sits on (or under).
    private void Update()
    {
        bool pressed = (!string.IsNullOrEmpty(m_zinputKey) && ZInput.GetButtonDown(m_zinputKey))
            || (m_keyCode != KeyCode.None && Input.GetKeyDown(m_keyCode));
        if (!pressed) return;
        Button button = null;
        for (var t = transform; t != null && button == null; t = t.parent) button = t.GetComponent<Button>();
        if (button != null && button.IsActive() && button.IsInteractable()) button.onClick.Invoke();
    }
}

// Writes its localized text (here the key itself) to the text on its GameObject every frame.
internal sealed class Localize : MonoBehaviour
{
    [SerializeField] internal string m_key = string.Empty;

    private void Update()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && text.text != m_key) text.text = m_key;
    }
}
