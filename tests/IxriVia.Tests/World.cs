using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxriVia.Tests
{
    /// <summary>
    /// Base of every test that touches the engine: a fresh engine, a temporary data folder for
    /// saves and PlayerPrefs, and slot 1 active.
    /// </summary>
    public abstract class World : IDisposable
    {
        protected readonly string DataDir;

        protected World()
        {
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

        /// <summary>A new active GameObject carrying T, as a scene would hold it.</summary>
        protected static T Spawn<T>(string name = null) where T : Component
        {
            return new GameObject(name ?? typeof(T).Name).AddComponent<T>();
        }
    }
}
