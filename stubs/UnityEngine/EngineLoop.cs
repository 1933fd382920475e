// Stand-in for Unity's player loop, Time, Screen, Cursor, Input and Event: the host runs one frame
// at a time (Update, LateUpdate, OnGUI passes, then pending destroys) with the keys it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(MonoBehaviour behaviour) => s_behaviours.Add(behaviour);
        internal static void Unregister(MonoBehaviour behaviour) => s_behaviours.Remove(behaviour);
        internal static void QueueDestroy(Object obj) => s_pendingDestroy.Add(obj);

        /// <summary>Runs one frame with these keys held; their KeyDown events reach OnGUI first.</summary>
        public static void RunFrame(float deltaTime, IEnumerable<KeyCode> keys)
        {
            Input.s_held = new HashSet<KeyCode>(keys ?? Enumerable.Empty<KeyCode>());
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;

            MonoBehaviour[] live = s_behaviours.ToArray();
            Each(live, "Update");
            Each(live, "LateUpdate");

            var events = Input.s_held.Select(k => new Event { type = EventType.KeyDown, keyCode = k }).ToList();
            // A queued click or slider value comes as a mouse event of its own, before the repaint.
            if (GUI.Pending) events.Add(new Event { type = EventType.MouseUp });
            events.Add(new Event { type = EventType.Repaint });
            foreach (Event e in events)
            {
                Event.current = e;
                GUI.BeginPass();
                Each(s_behaviours.ToArray(), "OnGUI");
            }
            Event.current = null;
            GUI.EndFrame();

            DestroyPending();
            Input.s_last = Input.s_held;
            Input.s_held = new HashSet<KeyCode>();
        }

        /// <summary>Carries out the destroys asked for so far, as the end of a frame does.</summary>
        public static void DestroyPending()
        {
            Object[] doomed = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object obj in doomed) Object.DestroyImmediate(obj);
        }

        /// <summary>Destroys every object and forgets all engine state, for a fresh game.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (go.transform.parent == null) Object.DestroyImmediate(go);
            }
            foreach (Object obj in Object.s_live.ToArray()) obj.DestroyNow();
            s_behaviours.Clear();
            s_pendingDestroy.Clear();
            Time.time = 0f;
            Input.s_last = new HashSet<KeyCode>();
            GUI.Reset();
        }

        private static void Each(MonoBehaviour[] behaviours, string method)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.m_destroyed && b.m_live) Call(b, method);
            }
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            Type type = behaviour.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && info == null; t = t.BaseType)
                {
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, method)] = info;
            }
            if (info == null) return;
            try
            {
                info.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a message and carries on with the frame.
                Console.WriteLine("[Error  :   Unity] " + type.Name + "." + method + ": " + e.InnerException);
            }
        }

        // Runs Awake/OnEnable or OnDisable on every behaviour whose object just became active or
        // inactive in the hierarchy, parents before children.
        internal static void ActiveChanged(GameObject root, bool active)
        {
            foreach (Component c in root.m_components.ToArray())
            {
                if (c is MonoBehaviour b)
                {
                    if (active) b.Activate();
                    else b.Deactivate();
                }
            }
            for (int i = 0; i < root.transform.childCount; i++)
            {
                GameObject child = root.transform.GetChild(i).gameObject;
                if (child.activeSelf) ActiveChanged(child, active);
            }
        }
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f;
        public static float time;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class Input
    {
        internal static HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_last = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => s_held.Contains(key);

        // A key goes down in the frame it is held in when it was not held in the frame before.
        public static bool GetKeyDown(KeyCode key) => s_held.Contains(key) && !s_last.Contains(key);
    }

    public enum EventType
    {
        MouseUp = 1,
        KeyDown = 4,
        Repaint = 7,
        Used = 12
    }

    public class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;

        public void Use() => type = EventType.Used;
    }
}
