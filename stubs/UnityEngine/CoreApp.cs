// Stand-in for UnityEngine's Application, Debug, Screen, Input (+KeyCode), Resources, Camera and SceneManagement.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Application
    {
        // Stand-in only: set once Quit() was called; the host stops its loop on it.
        public static bool QuitRequested { get; private set; }
        public static event Action quitting;

        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            quitting?.Invoke();
        }

        internal static void Reset()
        {
            QuitRequested = false;
            quitting = null;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Out.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Unity warning] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Unity error] " + message);
        public static void LogException(Exception e) => Console.Error.WriteLine("[Unity exception] " + e);
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 in this stub, unlike Unity, where Screen.width and Screen.height
        /// give the current size of the game window.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    // The stand-in keyboard and mouse: the host (or a test) sets key states between frames.
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        private static readonly Dictionary<KeyCode, int> downFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> upFrame = new Dictionary<KeyCode, int>();

        public static Vector3 mousePosition { get; private set; }

        // A change shows in GetKeyDown/GetKeyUp during the next frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down ? !held.Add(key) : !held.Remove(key)) return;
            (down ? downFrame : upFrame)[key] = Time.frameCount + 1;
        }

        public static void SetMousePosition(Vector3 position) => mousePosition = position;

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => downFrame.TryGetValue(key, out int f) && f == Time.frameCount;
        public static bool GetKeyUp(KeyCode key) => upFrame.TryGetValue(key, out int f) && f == Time.frameCount;

        internal static void Reset()
        {
            held.Clear();
            downFrame.Clear();
            upFrame.Clear();
            mousePosition = Vector3.zero;
        }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        // Stand-in only: the game stand-in provides its prefabs here; a GameObject becomes an asset outside the scene.
        public static void Register(string path, Object asset)
        {
            assets[path] = asset;
            if (asset is GameObject go && go.transform.parent is null) EngineLoop.MarkAsset(go);
        }

        /// <summary>
        /// Only paths given to Register load in this stub, unlike Unity, whose Resources.Load reads
        /// assets from the build's Resources folders.
        /// </summary>
        public static Object Load(string path) => assets.TryGetValue(path, out Object a) && !Object.IsNull(a) ? a : null;
        public static T Load<T>(string path) where T : Object => Load(path) as T;

        internal static void Reset() => assets.Clear();
    }

    /// <summary>
    /// An empty Camera in this stub. Unlike Unity's, it renders nothing and has none of the
    /// field-of-view, clipping or viewport settings.
    /// </summary>
    public class Camera : Behaviour { }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "" };
        private static string pending;

        public static Scene GetActiveScene() => active;

        // Inside a frame the load happens at its end, as in Unity; outside a frame at once.
        // Every root object not marked DontDestroyOnLoad (and not an asset) is destroyed.
        public static void LoadScene(string sceneName)
        {
            pending = sceneName;
            if (!EngineLoop.InFrame) ApplyPending();
        }

        internal static void ApplyPending()
        {
            if (pending == null) return;
            string sceneName = pending;
            pending = null;
            foreach (GameObject go in EngineLoop.objects.ToArray())
                if (!go.engineDestroyed && go.transform.parent is null && !go.dontDestroyOnLoad && !go.isAsset) EngineLoop.DestroyNow(go);
            active = new Scene { name = sceneName };
        }

        internal static void Reset()
        {
            active = new Scene { name = "" };
            pending = null;
        }
    }
}
