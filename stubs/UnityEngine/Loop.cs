// Stand-in for the Unity engine (UnityEngine): the frame loop a host drives (EngineLoop), Time,
// Input with the keys the host presses, and KeyCode.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host's handle on the engine: one call runs a frame, another starts everything afresh.
    public static class EngineLoop
    {
        // Exceptions thrown by Awake, Start, Update, LateUpdate, OnGUI or OnDestroy. Like the engine,
        // the loop logs them and goes on with the next behaviour; a host or test can read them here.
        public static readonly List<Exception> Exceptions = new List<Exception>();

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Advances Time by seconds, then calls Start (once) and Update on every live, enabled
        // behaviour whose GameObject is active in the hierarchy, then LateUpdate, then clears
        // GUI.Drawn and calls OnGUI the same way, then lets go of the keys pressed for this frame.
        // Behaviours added during the frame are called from the next frame on.
        public static void RunFrame(float seconds)
        {
            Time.Advance(seconds);
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (Object obj in Object.LiveObjects())
            {
                if (obj is MonoBehaviour behaviour)
                {
                    behaviours.Add(behaviour);
                }
            }
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour) && !behaviour.started)
                {
                    behaviour.started = true;
                    CallMessage(behaviour, "Start");
                }
                if (Runs(behaviour))
                {
                    CallMessage(behaviour, "Update");
                }
            }
            CallEach(behaviours, "LateUpdate");
            GUI.Drawn.Clear();
            GUI.DrawnBoxes.Clear();
            CallEach(behaviours, "OnGUI");
            Input.EndFrame();
        }

        // Forgets every object and puts every engine setting back to its default.
        public static void Reset()
        {
            Object.ForgetAll();
            Exceptions.Clear();
            Time.Reset();
            Input.Reset();
            GUI.Reset();
            Screen.Reset();
            Random.Reset();
            RenderSettings.Reset();
            QualitySettings.Reset();
            LODGroup.crossFadeAnimationDuration = LODGroup.DefaultCrossFadeAnimationDuration;
            FrameTimingManager.Reset();
            Physics.Reset();
        }

        private static bool Runs(MonoBehaviour behaviour) =>
            behaviour && behaviour.enabled && behaviour.awoken && behaviour.gameObject && behaviour.gameObject.activeInHierarchy;

        private static void CallEach(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (Runs(behaviour))
                {
                    CallMessage(behaviour, message);
                }
            }
        }

        // Calls the parameterless method of that name declared on the component's type or a base
        // type, if there is one.
        internal static void CallMessage(Component target, string message)
        {
            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException wrapped)
            {
                Exception exception = wrapped.InnerException ?? wrapped;
                Exceptions.Add(exception);
                Console.Error.WriteLine("[Error  : Unity Log] " + target.GetType().Name + "." + message + ": " + exception);
            }
        }

        private static MethodInfo FindMessage(Type type, string message)
        {
            lock (messages)
            {
                if (messages.TryGetValue((type, message), out MethodInfo known))
                {
                    return known;
                }
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Component) && found == null; t = t.BaseType)
                {
                    found = t.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                messages[(type, message)] = found;
                return found;
            }
        }
    }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance(float seconds)
        {
            frameCount++;
            time += seconds;
            unscaledTime += seconds;
            deltaTime = seconds;
            unscaledDeltaTime = seconds;
        }

        internal static void Reset()
        {
            frameCount = 0;
            time = 0f;
            unscaledTime = 0f;
            deltaTime = 0f;
            unscaledDeltaTime = 0f;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        // The host presses a key for the coming frame: during it the key is both down and held.
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
        }

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        public static bool GetKey(KeyCode key) => pressed.Contains(key);

        internal static void EndFrame() => pressed.Clear();

        internal static void Reset() => pressed.Clear();
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
    }
}
