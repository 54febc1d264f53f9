// Stand-in for the Unity engine's player loop (EngineLoop is the stand-in's own entry), Time and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Runs frames: the one entry of the stand-in that Unity itself lacks.
    public static class EngineLoop
    {
        public const float Step = 0.02f;   // seconds a frame, also the fixed step

        // One frame: fixed step (FixedUpdate, triggers, WaitForFixedUpdate), Update, coroutines, LateUpdate,
        // end of frame, then the destroys of the frame.
        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            Starts();
            ForEach("FixedUpdate");
            PhysicsStep.CheckTriggers();
            Coroutine.Run(Coroutine.Phase.Fixed);
            Starts();
            ForEach("Update");
            Coroutine.Run(Coroutine.Phase.Update);
            ForEach("LateUpdate");
            Coroutine.Run(Coroutine.Phase.EndOfFrame);
            Object.FlushDestroys();
        }

        public static void Run(float seconds) { for (int i = (int)Math.Round(seconds / Step); i > 0; i--) Frame(); }

        // The keyboard for the next frame only: these keys held, typed the text.
        public static void SetKeys(IEnumerable<KeyCode> down, string typed) => Input.Set(down, typed);

        static bool Running(MonoBehaviour mb) => mb && mb.awoken && mb.on && !mb.isAsset && mb.go.activeInHierarchy;

        static void Starts() { foreach (MonoBehaviour mb in MonoBehaviour.all.ToArray()) if (!mb.started && Running(mb)) mb.StartOnce(); }

        static void ForEach(string message)
        {
            foreach (MonoBehaviour mb in MonoBehaviour.all.ToArray())
                if (mb.started && mb.Has(message) && Running(mb)) mb.Send(message);
        }
    }

    public static class Time
    {
        public static float time => (float)(frameCount * (double)EngineLoop.Step);
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime => EngineLoop.Step;
        public static int frameCount { get; private set; }
        internal static void Advance() => frameCount++;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void Log(object message, Object context) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }
}
