// Stand-in for UnityEngine's Texture2D.GetRawTextureData<T> (UnityEngine.CoreModule), added beside the core
// Texture2D because it hands out a Unity.Collections.NativeArray.

using Unity.Collections;

namespace UnityEngine
{
    public partial class Texture2D
    {
        /// <summary>The texture's stored pixel bytes as <typeparamref name="T"/>: none, since pixel writes are not stored.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            return new NativeArray<T>(new T[0]);
        }
    }
}
