// Stand-in for the Unity engine (UnityEngine): Time, and the player loop that a host drives.
// Not the engine; EngineHost is the stand-in's own entry point (Frame, Reset) for tests and example/.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        private static int s_frameCount;
        private static float s_time, s_deltaTime;

        public static int frameCount { get { return s_frameCount; } }
        public static float time { get { return s_time; } }
        public static float deltaTime { get { return s_deltaTime; } }
        public static float unscaledTime { get { return s_time; } }
        public static float unscaledDeltaTime { get { return s_deltaTime; } }

        internal static void Advance(float dt)
        {
            s_frameCount++;
            s_time += dt;
            s_deltaTime = dt;
        }
    }

    public static class EngineHost
    {
        internal const int AwakeMsg = 0, UpdateMsg = 1, LateUpdateMsg = 2;
        private static readonly string[] s_messages = { "Awake", "Update", "LateUpdate" };
        private static readonly Dictionary<Type, MethodInfo[]> s_methods = new Dictionary<Type, MethodInfo[]>();

        // One frame: Time moves on, then Update on every enabled behaviour of an active object,
        // then LateUpdate on each, in creation order. Behaviours created during the frame wait
        // for the next one; ones destroyed during it are skipped.
        public static void Frame(float deltaSeconds)
        {
            Time.Advance(deltaSeconds);
            Object.Compact();
            List<MonoBehaviour> snap = new List<MonoBehaviour>();
            List<Object> live = Object.s_live;
            for (int i = 0; i < live.Count; i++)
            {
                MonoBehaviour b = live[i] as MonoBehaviour;
                if (b != null) snap.Add(b);
            }
            Run(snap, UpdateMsg);
            Run(snap, LateUpdateMsg);
        }

        // A scene load: destroys every game object but those kept by DontDestroyOnLoad and their
        // children; assets stay, and Time keeps running.
        public static void Reset()
        {
            Object[] all = Object.s_live.ToArray();
            for (int i = 0; i < all.Length; i++)
            {
                GameObject go = all[i] as GameObject;
                if (go == null) continue;
                Transform root = go.transform;
                while (root.parent != null) root = root.parent;
                if (!root.gameObject.m_keep) Object.Destroy(go);
            }
            Object.Compact();
        }

        private static void Run(List<MonoBehaviour> snap, int msg)
        {
            for (int i = 0; i < snap.Count; i++)
            {
                MonoBehaviour b = snap[i];
                if (b.m_destroyed || !b.enabled || b.m_gameObject == null || !b.m_gameObject.activeInHierarchy) continue;
                Invoke(b, msg);
            }
        }

        // Calls a message method by reflection; an exception is logged as the engine does and the loop goes on.
        internal static void Invoke(MonoBehaviour b, int msg)
        {
            MethodInfo m = Methods(b.GetType())[msg];
            if (m == null) return;
            try
            {
                m.Invoke(b, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException != null ? e.InnerException.ToString() : e.ToString());
            }
        }

        // The most derived parameterless method of each name, public or not.
        private static MethodInfo[] Methods(Type type)
        {
            MethodInfo[] found;
            if (s_methods.TryGetValue(type, out found)) return found;
            found = new MethodInfo[s_messages.Length];
            for (int i = 0; i < s_messages.Length; i++)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                {
                    found[i] = t.GetMethod(s_messages[i], BindingFlags.Instance | BindingFlags.Public
                        | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
            }
            s_methods[type] = found;
            return found;
        }
    }
}
