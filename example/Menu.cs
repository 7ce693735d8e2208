// The game's pause menu in its plainest form (HOST.md), built for every scene: a 1920x1080
// canvas-like root holding a UIPageHandler with PauseMenuMainPage (a column of RESUME, SETTINGS,
// QUIT, 60 apart, explicit navigation, TMP labels carrying LocalizedText) and
// PauseMenuSettingsMenuPage, whose shared settings menu has the game's settings row prefab
// (SettingsUICell with a label and a Slider). Commands: `pause`, `back`, `click NAME`,
// `slider NAME V`, `page`.
// With EXAMPLE_NO_SETTINGS_ROW=1 in the environment the settings page has no row prefab (for
// checking the plug-in's plain-slider fallback).
using System;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.UI;

static class Menu
{
    static UIPageHandler _handler;

    public static void Build()
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        new GameObject("GameHandler").AddComponent<GameHandler>();
        var gui = new GameObject("GUIManager").AddComponent<GUIManager>();

        var canvas = new GameObject("Canvas", typeof(RectTransform));
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        _handler = Stretched("PauseMenu", canvas.transform).AddComponent<UIPageHandler>();

        var main = Page<PauseMenuMainPage>("PauseMenuMainPage");
        var column = new GameObject("Buttons", typeof(RectTransform));
        column.transform.SetParent(main.transform, false);
        ((RectTransform)column.transform).sizeDelta = new Vector2(400f, 300f);
        var resume = MenuButton(column.transform, "RESUME", 60f);
        var settings = MenuButton(column.transform, "SETTINGS", 0f);
        var quit = MenuButton(column.transform, "QUIT", -60f);
        Link(resume, null, settings);
        Link(settings, resume, quit);
        Link(quit, settings, null);
        resume.onClick.AddListener(gui.ClosePauseMenu);
        // QUIT stays unwired: leaving the level is `scene Title` here.
        main.SetSettingsButton(settings);

        var settingsPage = Page<PauseMenuSettingsMenuPage>("PauseMenuSettingsMenuPage");
        Label(settingsPage.transform, "SETTINGS");
        settingsPage.sharedSettingsMenu = settingsPage.gameObject.AddComponent<SharedSettingsMenu>();
        if (Environment.GetEnvironmentVariable("EXAMPLE_NO_SETTINGS_ROW") != "1")
        {
            // A prefab is not in the scene: the row stays active under an inactive holder.
            var holder = new GameObject("Prefabs");
            holder.SetActive(false);
            var row = new GameObject("SettingsCell", typeof(RectTransform));
            row.transform.SetParent(holder.transform, false);
            ((RectTransform)row.transform).sizeDelta = new Vector2(800f, 60f);
            row.AddComponent<SettingsUICell>().m_text = Label(row.transform, "MASTERVOLUME");
            DefaultControls.CreateSlider(new DefaultControls.Resources()).transform.SetParent(row.transform, false);
            settingsPage.sharedSettingsMenu.m_settingsCellPrefab = row;
        }

        gui.pauseMenu = _handler;
        gui.pauseMenuMainPage = main;
    }

    static GameObject Stretched(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var r = (RectTransform)go.transform;
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero;
        return go;
    }

    static T Page<T>(string name) where T : UIPage
    {
        var go = Stretched(name, _handler.transform);
        go.SetActive(false);
        var page = go.AddComponent<T>();
        page.pageHandler = _handler;
        return page;
    }

    static TMP_Text Label(Transform parent, string index)
    {
        var go = Stretched("Text", parent);
        var text = go.AddComponent<TextMeshProUGUI>();
        text.fontSize = 32f;
        go.AddComponent<LocalizedText>().index = index;
        return text;
    }

    static Button MenuButton(Transform column, string index, float y)
    {
        var go = new GameObject(index, typeof(RectTransform));
        go.transform.SetParent(column, false);
        var r = (RectTransform)go.transform;
        r.sizeDelta = new Vector2(300f, 50f);
        r.anchoredPosition = new Vector2(0f, y);
        var button = go.AddComponent<Button>();
        button.targetGraphic = go.AddComponent<Image>();
        Label(go.transform, index);
        return button;
    }

    static void Link(Button b, Button up, Button down) =>
        b.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up, selectOnDown = down };

    /// <summary>The open page's objects named <paramref name="name"/> (none while the menu is closed).</summary>
    static Transform Find(string name) =>
        _handler == null || _handler.currentPage == null ? null
            : _handler.currentPage.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == name);

    public static void Run(string[] w)
    {
        switch (w[0])
        {
            case "pause":
                if (GUIManager.instance != null) GUIManager.instance.OpenPauseMenu();
                break;
            case "back":
                if (_handler != null && _handler.currentPage != null) _handler.GoBack();
                else Console.WriteLine("the pause menu is not open");
                break;
            case "click":
                var button = Find(w[1])?.GetComponent<Button>();
                if (button == null || !button.Press()) Console.WriteLine("no button to click: " + w[1]);
                break;
            case "slider":
                var slider = Find(w[1])?.GetComponentInChildren<Slider>();
                if (slider == null) { Console.WriteLine("no slider: " + w[1]); break; }
                float old = slider.value;
                slider.value = float.Parse(w[2], CultureInfo.InvariantCulture);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "slider {0}: {1:0.00} -> {2:0.00}", w[1], old, slider.value));
                break;
            case "page":
                Console.WriteLine("--- page ---");
                if (_handler != null && _handler.currentPage != null)
                    foreach (var t in _handler.currentPage.GetComponentsInChildren<TMP_Text>()) Console.WriteLine(t.text);
                Console.WriteLine("--- end ---");
                break;
        }
    }
}
