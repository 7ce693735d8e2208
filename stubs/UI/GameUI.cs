// Stand-in for the game's UI types (its Assembly-CSharp and Zorro libraries) that Player Radio
// reads, patches or builds on: pages and their handler (Zorro.UI), settings and the settings row
// (Zorro.Settings, SettingsUICell), the pause menu pages, GUIManager, GameHandler, LocalizedText.
// Written from the plug-in's callers; the host (example/) builds the menu from them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Settings;
using Zorro.UI;

namespace Zorro.ControllerSupport
{
    /// <summary>Placeholder: the plug-in only names this namespace.</summary>
    public static class InputHandler { }
}

namespace Zorro.UI
{
    public abstract class PageTransistion { }
    public class SetActivePageTransistion : PageTransistion { }

    public interface IHaveParentPage { (UIPage, PageTransistion) GetParentPage(); }
    public interface INavigationPage { GameObject GetFirstSelectedGameObject(); }

    public class UIPage : MonoBehaviour
    {
        public UIPageHandler pageHandler;
        public virtual void OnPageEnter() { }
        public virtual void OnPageExit() { }
    }

    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage { get; private set; }

        /// <summary>Raised when the back action leaves the menu (from a page with no parent).</summary>
        [field: NonSerialized] public event Action Closed;

        public void TransistionToPage(UIPage page, PageTransistion transition)
        {
            if (page == null) return;
            var old = currentPage;
            if (old != null && old != page)
            {
                old.gameObject.SetActive(false);
                old.OnPageExit();
            }
            if (page.pageHandler == null) page.pageHandler = this;
            page.gameObject.SetActive(true);
            currentPage = page;
            page.OnPageEnter();
            if (page is INavigationPage nav && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(nav.GetFirstSelectedGameObject());
        }

        /// <summary>The game's back action: to the parent page, or out of the menu.</summary>
        public void GoBack()
        {
            if (currentPage is IHaveParentPage child)
            {
                var (parent, transition) = child.GetParentPage();
                if (parent != null) { TransistionToPage(parent, transition ?? new SetActivePageTransistion()); return; }
            }
            Close();
        }

        /// <summary>Leaves the menu: the current page is hidden and exited, then Closed is raised.</summary>
        public void Close()
        {
            var old = currentPage;
            currentPage = null;
            if (old != null) { old.gameObject.SetActive(false); old.OnPageExit(); }
            EventSystem.current?.SetSelectedGameObject(null);
            Closed?.Invoke();
        }
    }
}

namespace Zorro.Settings
{
    /// <summary>The game's settings store; the plug-in's settings keep their values elsewhere.</summary>
    public interface ISettingsSaveLoad { }

    public abstract class Setting
    {
        /// <summary>Raised by OnSettingChangedExternal: the bound UI re-reads the value.</summary>
        public event Action ChangedExternally;
        public abstract void Load(ISettingsSaveLoad loader);
        public abstract void Save(ISettingsSaveLoad saver);
        public abstract void ApplyValue();
        public void OnSettingChangedExternal() => ChangedExternally?.Invoke();
        public virtual void Dispose() => ChangedExternally = null;
    }

    public abstract class FloatSetting : Setting
    {
        public float Value, MinValue, MaxValue;
        protected abstract float GetDefaultValue();
        protected abstract float2 GetMinMaxValue();

        /// <summary>What the UI calls when the player changes the value.</summary>
        public void SetValue(float value)
        {
            Value = value;
            ApplyValue();
        }
    }
}

/// <summary>Sets its TMP label to the English text of <see cref="index"/> when enabled.</summary>
public class LocalizedText : MonoBehaviour
{
    static readonly Dictionary<string, string> English = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["RESUME"] = "RESUME", ["SETTINGS"] = "SETTINGS", ["QUIT"] = "QUIT", ["BACK"] = "BACK",
        ["MASTERVOLUME"] = "MASTER VOLUME", ["MUSICVOLUME"] = "MUSIC VOLUME", ["SFXVOLUME"] = "SFX VOLUME",
    };

    public string index;

    void OnEnable()
    {
        var text = GetComponent<TMP_Text>() ?? GetComponentInChildren<TMP_Text>(true);
        if (text != null && !string.IsNullOrEmpty(index))
            text.text = English.TryGetValue(index, out var s) ? s : index.ToUpperInvariant();
    }
}

/// <summary>The game's settings store (the plug-in only checks that there is one).</summary>
public class SettingsHandler { }

public class GameHandler : MonoBehaviour
{
    public static GameHandler Instance;
    public SettingsHandler SettingsHandler { get; private set; }

    void Awake()
    {
        Instance = this;
        SettingsHandler = new SettingsHandler();
    }

    void OnDestroy() { if (Instance == this) Instance = null; }
}

/// <summary>One row of the settings menu: a label and a Slider bound to a FloatSetting.</summary>
public class SettingsUICell : MonoBehaviour
{
    public TMP_Text m_text;
    public object fadeInSFX;

    [NonSerialized] Setting _setting;
    [NonSerialized] Slider _slider;
    [NonSerialized] UnityEngine.Events.UnityAction<float> _onSlider;
    [NonSerialized] Action _onExternal;
    [NonSerialized] float _fadeStart = float.NegativeInfinity;

    public void Setup<T>(T setting) where T : Setting
    {
        Unbind();
        _setting = setting;
        if (setting is FloatSetting f)
        {
            _slider = GetComponentInChildren<Slider>(true);
            if (_slider == null) throw new InvalidOperationException("settings row '" + name + "' has no Slider");
            _slider.minValue = f.MinValue;
            _slider.maxValue = f.MaxValue;
            _slider.SetValueWithoutNotify(f.Value);
            _onSlider = v => f.SetValue(v);
            _slider.onValueChanged.AddListener(_onSlider);
            _onExternal = () => { if (_slider != null) _slider.SetValueWithoutNotify(f.Value); };
            f.ChangedExternally += _onExternal;
        }
    }

    /// <summary>Starts the row's fade-in (the game also plays fadeInSFX, when set).</summary>
    public void FadeIn() => _fadeStart = Time.unscaledTime;

    void Unbind()
    {
        if (_slider != null && _onSlider != null) _slider.onValueChanged.RemoveListener(_onSlider);
        if (_setting != null && _onExternal != null) _setting.ChangedExternally -= _onExternal;
        _setting = null; _slider = null; _onSlider = null; _onExternal = null;
    }

    void OnDestroy() => Unbind();
}

public class SharedSettingsMenu : MonoBehaviour
{
    public GameObject m_settingsCellPrefab;
}

/// <summary>The settings page of the pause menu; back returns to the main page.</summary>
public class PauseMenuSettingsMenuPage : UIPage, IHaveParentPage
{
    public SharedSettingsMenu sharedSettingsMenu;

    public (UIPage, PageTransistion) GetParentPage()
    {
        var handler = pageHandler != null ? pageHandler : GetComponentInParent<UIPageHandler>(true);
        var main = handler != null ? handler.GetComponentInChildren<PauseMenuMainPage>(true) : null;
        return (main, new SetActivePageTransistion());
    }
}

/// <summary>The pause menu's main page (RESUME, SETTINGS, QUIT); SETTINGS opens the settings page.</summary>
public class PauseMenuMainPage : UIPage
{
    // Serialized in the game's scene; the host sets it with SetSettingsButton.
    private Button m_settingsButton;

    /// <summary>Host-side scene wiring (in the game the scene file sets the private field).</summary>
    public void SetSettingsButton(Button button) => m_settingsButton = button;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_settingsButton != null) m_settingsButton.onClick.AddListener(OpenSettings);
    }

    void OpenSettings()
    {
        var handler = pageHandler != null ? pageHandler : GetComponentInParent<UIPageHandler>(true);
        var settings = handler != null ? handler.GetComponentInChildren<PauseMenuSettingsMenuPage>(true) : null;
        if (settings != null) handler.TransistionToPage(settings, new SetActivePageTransistion());
    }
}

/// <summary>The game's GUI root: input-blocking flags and the pause action.</summary>
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool windowBlockingInput;
    public bool wheelActive;
    /// <summary>The pause menu's handler and its main page (set by the host that builds them).</summary>
    public UIPageHandler pauseMenu;
    public UIPage pauseMenuMainPage;

    [field: NonSerialized] public event Action PauseAction;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>The pause key: shows the main page, blocks game input, raises PauseAction.</summary>
    public void OpenPauseMenu()
    {
        if (pauseMenu != null && pauseMenuMainPage != null)
        {
            pauseMenu.Closed -= OnMenuClosed;
            pauseMenu.Closed += OnMenuClosed;
            pauseMenu.gameObject.SetActive(true);
            pauseMenu.TransistionToPage(pauseMenuMainPage, new SetActivePageTransistion());
        }
        windowBlockingInput = true;
        PauseAction?.Invoke();
    }

    /// <summary>Leaves the pause menu (as the back action does from the main page).</summary>
    public void ClosePauseMenu()
    {
        if (pauseMenu != null && pauseMenu.currentPage != null) pauseMenu.Close();
        else windowBlockingInput = false;
    }

    void OnMenuClosed() => windowBlockingInput = false;
}
