// Stand-in for Valheim (assembly_valheim), host part: starts "the game" for the host program — the scene's
// root canvas "GUI" and "EventSystem", the main menu (FejdStartup) and, on entering the game, the pause menu
// (Menu) and TextInput. The Settings window prefab is built once, outside the scene.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Game
{
    private static GameObject s_settingsPrefab;
    private static GameObject s_canvas;
    private static GameObject s_eventSystem;
    private static GameObject s_mainMenu;
    private static readonly List<GameObject> s_inGame = new List<GameObject>();

    /// <summary>Shows the main menu (FejdStartup) as the game does at start.</summary>
    public static void ShowMainMenu()
    {
        EnsureScene();
        foreach (var root in s_inGame) Object.Destroy(root);
        s_inGame.Clear();
        if (s_mainMenu == null) s_mainMenu = BuildMainMenu(s_canvas.transform);
    }

    /// <summary>Leaves the main menu for the game, with the pause menu (Menu) open.</summary>
    public static void EnterGame()
    {
        EnsureScene();
        if (s_mainMenu != null) Object.Destroy(s_mainMenu);
        s_mainMenu = null;
        s_inGame.RemoveAll(root => root == null);
        if (s_inGame.Count == 0)
        {
            s_inGame.Add(BuildTextInput(s_canvas.transform));
            s_inGame.Add(BuildPauseMenu(s_canvas.transform));
        }
        foreach (var root in s_inGame) root.SetActive(true);
    }

    private static void EnsureScene()
    {
        if (s_settingsPrefab == null)
        {
            Engine.BuildingPrefab = true;
            try { s_settingsPrefab = SettingsPrefab.Build(); }
            finally { Engine.BuildingPrefab = false; }
        }
        if (s_canvas == null) s_canvas = new GameObject("GUI", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
        if (s_eventSystem == null) s_eventSystem = new GameObject("EventSystem", typeof(EventSystem));
    }

    // A root built inactive and shown at the end, so its Awakes see the finished tree (as on scene load).
    private static GameObject Root(string name, Transform canvas)
    {
        var root = new GameObject(name, typeof(RectTransform));
        root.SetActive(false);
        root.transform.SetParent(canvas, false);
        UiKit.Stretch(root, 0f, 0f, 0f, 0f);
        return root;
    }

    private static GameObject BuildMainMenu(Transform canvas)
    {
        var root = Root("StartGui", canvas);
        var startup = root.AddComponent<FejdStartup>();

        var menuList = UiKit.Make("MenuList", root.transform);
        UiKit.Place(menuList, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 400f));
        UiKit.MenuEntries(menuList.transform, "Start Game", "Settings", "Credits", "Exit");

        startup.m_csNewCharacterName = HiddenPanelField(root.transform, "CharacterCreation", "CharacterName", "Name");
        startup.m_newWorldName = HiddenPanelField(root.transform, "WorldCreation", "WorldName", "World name");
        startup.m_serverPassword = HiddenPanelField(root.transform, "JoinServer", "ServerPassword", "Password");
        startup.m_menuList = menuList;
        startup.m_settingsPrefab = s_settingsPrefab;
        root.SetActive(true);
        return root;
    }

    // An inactive panel of the main menu holding one input field.
    private static GUIFramework.GuiInputField HiddenPanelField(Transform parent, string panelName, string fieldName, string placeholder)
    {
        var panel = UiKit.Make(panelName, parent);
        UiKit.Place(panel, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(600f, 300f));
        UiKit.Image(panel, UiKit.PanelColor);
        var field = UiKit.InputField(fieldName, panel.transform, placeholder);
        UiKit.Place(field.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 40f));
        panel.SetActive(false);
        return field;
    }

    private static GameObject BuildPauseMenu(Transform canvas)
    {
        var root = Root("Menu", canvas);
        var menu = root.AddComponent<Menu>();
        var dialog = UiKit.Make("MenuDialog", root.transform);
        UiKit.Place(dialog, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(360f, 400f));
        UiKit.Image(dialog, UiKit.PanelColor);
        var buttons = UiKit.MenuEntries(dialog.transform, "Continue", "Settings", "Logout", "Exit");
        menu.m_menuDialog = dialog.transform;
        menu.m_settingsButton = buttons[1];
        menu.m_logoutButton = buttons[2];
        menu.m_settingsPrefab = s_settingsPrefab;
        return root;
    }

    // The in-game text prompt; its input field stays hidden until the game asks for text.
    private static GameObject BuildTextInput(Transform canvas)
    {
        var root = Root("TextInput", canvas);
        var textInput = root.AddComponent<TextInput>();
        var field = UiKit.InputField("InputField", root.transform, "Enter text...");
        UiKit.Place(field.gameObject, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(400f, 40f));
        field.gameObject.SetActive(false);
        textInput.m_inputField = field;
        return root;
    }
}
