// Stand-in for the Unity engine (assembly UnityEngine), not Unity itself: the frame loop, which the
// game's part (the example or a test) drives through Host. Time advances a fixed step a frame, so
// seconds of game time run in moments.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Host
    {
        public const int FramesPerSecond = 60;
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static KeyCode pressed;
        static int pressedFrame = -1;

        // Runs frames for that much game time: Update on each enabled behaviour in the scene, then
        // a step of each coroutine that has not stepped in this frame.
        public static void Run(float seconds)
        {
            for (int n = Mathf.RoundToInt(seconds * FramesPerSecond); n > 0; n--)
            {
                Time.frameCount++;
                foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                    if (behaviour.enabled) behaviour.Send("Update");
                foreach (var coroutine in Coroutines.ToList())
                    if (coroutine.frame < Time.frameCount && Coroutines.Contains(coroutine)) Step(coroutine);
            }
        }

        internal static void Step(Coroutine coroutine)
        {
            coroutine.frame = Time.frameCount;
            if (!coroutine.routine.MoveNext()) Coroutines.Remove(coroutine);
        }

        // The key is down in the next frame that runs.
        public static void Press(KeyCode key)
        {
            pressed = key;
            pressedFrame = Time.frameCount + 1;
        }

        public static void LoadScene() => SceneManagement.SceneManager.Loaded();

        // Every behaviour in the scene hears of the quit, enabled or not.
        public static void Quit()
        {
            foreach (var behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                behaviour.Send("OnApplicationQuit");
        }

        internal static bool IsDown(KeyCode key) => key == pressed && Time.frameCount == pressedFrame;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)frameCount / Host.FramesPerSecond;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Host.IsDown(key);
    }

    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Metal;
    }

    public static class Application
    {
        public static string dataPath { get; set; }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // A scene adds to what is loaded; nothing is unloaded.
        internal static void Loaded() => sceneLoaded?.Invoke(new Scene(), LoadSceneMode.Additive);
    }
}
