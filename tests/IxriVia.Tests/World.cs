using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of every test that touches the engine: a fresh engine, the game's static state as a new
    /// launch has it, a temporary data folder for saves and PlayerPrefs, and slot 1 active.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected readonly string DataDir;

        /// <summary>The game's static fields as first read, restored before each test.</summary>
        static List<KeyValuePair<FieldInfo, object>> launchState;

        /// <summary>Stands for "a collection that started empty" in launchState.</summary>
        static readonly object Emptied = new object();

        protected World()
        {
            RestoreLaunchState();
            DataDir = Path.Combine(Path.GetTempPath(), "ixrivia-tests", Guid.NewGuid().ToString("N"), "IxriVia");
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable("IXRIVIA_DATA_PATH", DataDir);
            EngineHost.Reset();
            IxriVia.Core.SaveSystem.SetActiveSlot(1);
        }

        public virtual void Dispose()
        {
            EngineHost.Reset();
            try { Directory.Delete(Path.GetDirectoryName(DataDir), true); } catch (IOException) { }
        }

        /// <summary>
        /// All tests share one process, where a real launch starts with fresh statics: each static
        /// field of the game gets back its first value (events unsubscribed, flags and counters
        /// reset), and collections that started empty (caches) are emptied again.
        /// </summary>
        static void RestoreLaunchState()
        {
            if (launchState == null)
            {
                launchState = new List<KeyValuePair<FieldInfo, object>>();
                foreach (Type type in typeof(IxriVia.Core.GameSession).Assembly.GetTypes())
                {
                    if (type.ContainsGenericParameters || type.IsDefined(typeof(CompilerGeneratedAttribute), false)) continue;
                    foreach (FieldInfo f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsLiteral) continue;
                        object value = f.GetValue(null);
                        if (IsEmptyCollection(value))
                            launchState.Add(new KeyValuePair<FieldInfo, object>(f, Emptied));
                        else if (!f.IsInitOnly && (value == null || value is string || f.FieldType.IsValueType))
                            launchState.Add(new KeyValuePair<FieldInfo, object>(f, value));
                    }
                }
            }
            foreach (var entry in launchState)
            {
                if (entry.Value != Emptied) entry.Key.SetValue(null, entry.Value);
                else if (entry.Key.GetValue(null) is object now) now.GetType().GetMethod("Clear", Type.EmptyTypes)?.Invoke(now, null);
            }
        }

        static bool IsEmptyCollection(object value) =>
            value is IEnumerable && !(value is string) && !(value is Array)
            && value.GetType().GetMethod("Clear", Type.EmptyTypes) != null
            && (int)value.GetType().GetProperty("Count").GetValue(value) == 0;

        /// <summary>A new active GameObject carrying T, as a scene would hold it.</summary>
        protected static T Spawn<T>(string name = null) where T : Component
        {
            return new GameObject(name ?? typeof(T).Name).AddComponent<T>();
        }
    }
}
