// Stand-in for Valheim (assembly_valheim): the in-game pause menu (Menu) and the main menu (FejdStartup), each
// with a "MenuEntries" list of buttons whose "Settings" entry opens the Settings window from m_settingsPrefab.
// Methods the mod patches are real methods called the way the game calls them, and are never inlined.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class Menu : MonoBehaviour
{
    public enum CloseMenuState
    {
        SettingsOpen = 0,
        CanBeClosed = 1
    }

    private static Menu s_instance;

    // The game's own entries, top to bottom.
    private static readonly string[] EntryNames = { "Continue", "Settings", "Logout", "Exit" };

    public CloseMenuState m_closeMenuState = CloseMenuState.CanBeClosed;
    public Button m_logoutButton;
    public Transform m_menuDialog;
    public Button m_settingsButton;
    public GameObject m_settingsInstance;
    public GameObject m_settingsPrefab;

    public static Menu instance => s_instance;

    public Transform menuEntriesParent => m_menuDialog != null ? m_menuDialog.Find("MenuEntries") : null;

    private void Awake()
    {
        s_instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_settingsButton != null) m_settingsButton.onClick.AddListener(OnSettings);
        UpdateNavigation();
        MenuFocus.SelectFirst(OwnButtons());
    }

    private void Update()
    {
        if (Settings.instance == null) MenuFocus.KeepForGamepad(OwnButtons());
    }

    // Explicit up/down links over the game's own active entries, in order.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateNavigation()
    {
        MenuFocus.LinkVertical(OwnButtons());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSettings()
    {
        m_settingsInstance = Instantiate(m_settingsPrefab, transform);
        m_closeMenuState = CloseMenuState.SettingsOpen;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private List<Button> OwnButtons()
    {
        var buttons = new List<Button>();
        var entries = menuEntriesParent;
        if (entries == null) return buttons;
        foreach (var name in EntryNames)
        {
            var entry = entries.Find(name);
            var button = entry != null ? entry.GetComponent<Button>() : null;
            if (button != null && button.gameObject.activeSelf) buttons.Add(button);
        }
        return buttons;
    }
}

public class FejdStartup : MonoBehaviour
{
    private static FejdStartup s_instance;

    public GuiInputField m_csNewCharacterName;
    public GuiInputField m_newWorldName;
    public GuiInputField m_serverPassword;
    public Button[] m_menuButtons;
    public GameObject m_menuList;
    public GameObject m_settingsPrefab;

    public static FejdStartup instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        var settings = MenuEntries() != null ? MenuEntries().Find("Settings") : null;
        var settingsButton = settings != null ? settings.GetComponent<Button>() : null;
        if (settingsButton != null) settingsButton.onClick.AddListener(OnButtonSettings);
        SetupGui();
        MenuFocus.SelectFirst(m_menuButtons);
    }

    private void Update()
    {
        if (Settings.instance == null) MenuFocus.KeepForGamepad(m_menuButtons);
    }

    // The main menu's buttons and their explicit vertical navigation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupGui()
    {
        var entries = MenuEntries();
        m_menuButtons = entries != null ? entries.GetComponentsInChildren<Button>(false) : new Button[0];
        MenuFocus.LinkVertical(m_menuButtons);
    }

    private void OnButtonSettings()
    {
        Instantiate(m_settingsPrefab, transform);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private Transform MenuEntries() => m_menuList != null ? m_menuList.transform.Find("MenuEntries") : null;
}

// Menu helpers shared by Menu and FejdStartup: navigation links and keeping a selection for the pad.
internal static class MenuFocus
{
    internal static void LinkVertical(IList<Button> buttons)
    {
        for (int i = 0; i < buttons.Count; i++)
        {
            var nav = buttons[i].navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = i > 0 ? buttons[i - 1] : null;
            nav.selectOnDown = i < buttons.Count - 1 ? buttons[i + 1] : null;
            buttons[i].navigation = nav;
        }
    }

    internal static void SelectFirst(IList<Button> buttons)
    {
        if (EventSystem.current == null || buttons == null) return;
        foreach (var button in buttons)
        {
            if (button != null && button.isActiveAndEnabled && button.IsInteractable())
            {
                EventSystem.current.SetSelectedGameObject(button.gameObject);
                return;
            }
        }
    }

    // With the pad in use and nothing usable selected, the first entry gets the selection back.
    internal static void KeepForGamepad(IList<Button> buttons)
    {
        if (!ZInput.IsGamepadActive() || EventSystem.current == null) return;
        var selected = EventSystem.current.currentSelectedGameObject;
        if (selected != null && selected.activeInHierarchy) return;
        SelectFirst(buttons);
    }
}
