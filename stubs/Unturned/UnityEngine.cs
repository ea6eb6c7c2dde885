// Stand-in for the Unity engine (UnityEngine), which can't run here: objects that compare equal
// to null once destroyed, components, real time, and MonoBehaviour.RunFrame, which does what
// the engine's loop does once a frame: calls Update() on every live MonoBehaviour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal bool destroyed;

        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// This takes effect at once, where Unity waits until after the current frame's Update
        /// loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if ((object)obj == null) return;
            obj.destroyed = true;
            var gameObject = obj as GameObject;
            if (gameObject != null)
                foreach (var component in gameObject.components) component.destroyed = true;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = (object)a == null || a.destroyed;
            bool bGone = (object)b == null || b.destroyed;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object && this == (Object)other;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) { }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.gameObject = this;
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null) MonoBehaviour.live.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        public static void RunFrame()
        {
            live.RemoveAll(behaviour => behaviour.destroyed);
            foreach (var behaviour in live.ToArray())
            {
                if (behaviour.destroyed) continue;
                var update = behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (update != null) update.Invoke(behaviour, null);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup
        {
            get { return (float)clock.Elapsed.TotalSeconds; }
        }
    }
}
