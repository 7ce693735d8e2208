// Stand-in for UnityEngine's runtime services: Time, Application, Screen, IMGUI (GUI.Label records
// what was drawn so the host can print it), Debug, and UnityEngine.SceneManagement.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Time
    {
        static readonly Stopwatch _clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static double realtimeSinceStartupAsDouble => _clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, OSXPlayer = 1 }

    public static class Application
    {
        public static string unityVersion => "2022.3 (stand-in)";
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Always true here, unlike Unity, where it turns false while the player window has lost
        /// focus.
        /// </summary>
        public static bool isFocused => true;
        /// <summary>No desktop here: the URL is printed.</summary>
        public static void OpenURL(string url) => Console.WriteLine("OpenURL: " + url);
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080 in this stub, unlike Unity, where Screen.width and Screen.height
        /// give the size of the current window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Material : Object { }

    public static class Debug
    {
        public static void Log(object m) => Console.WriteLine("[Info   :     Unity] " + m);
        public static void LogWarning(object m) => Console.WriteLine("[Warning:     Unity] " + m);
        public static void LogError(object m) => Console.WriteLine("[Error  :     Unity] " + m);
    }

    public class GUIStyleState { public Color textColor; }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin { public GUIStyle label = new GUIStyle(); }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>The labels drawn by OnGUI in the last frame, in order.</summary>
        public static List<string> Drawn { get; } = new List<string>();
        internal static void BeginFrame() => Drawn.Clear();
        /// <summary>
        /// Only appends the text to Drawn, ignoring position and style, unlike Unity, which draws
        /// the label on screen.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; }
        public Scene(string name) { this.name = name; }
    }

    public static class SceneManager
    {
        static Scene _active = new Scene("");
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        /// <summary>Stand-in hook: the host builds the objects of the scene being loaded.</summary>
        public static Action<string> SceneContents;
        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string name)
        {
            Engine.UnloadScene();
            _active = new Scene(name);
            SceneContents?.Invoke(name);
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}
