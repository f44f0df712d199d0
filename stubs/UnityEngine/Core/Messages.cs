// Stand-in for Unity's script message dispatch: Awake, OnEnable, Start, Update … found by name per type, like the engine does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The message methods a behaviour type declares (public or private, no parameters), cached per type.</summary>
    internal sealed class Messages
    {
        static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
        internal int order;

        Messages(Type type)
        {
            foreach (FieldInfo f in typeof(Messages).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (f.FieldType == typeof(MethodInfo)) f.SetValue(this, Find(type, f.Name));
            }
            var attr = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
            order = attr?.order ?? 0;
        }

        static MethodInfo Find(Type t, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (; t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        internal static Messages Of(Behaviour b)
        {
            Type t = b.GetType();
            if (!cache.TryGetValue(t, out Messages m)) cache[t] = m = new Messages(t);
            return m;
        }

        /// <summary>Calls a message; an exception is logged, as Unity does, and never escapes.</summary>
        internal static void Send(Behaviour b, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(b, null);
                if (r is IEnumerator e && b is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }
}
