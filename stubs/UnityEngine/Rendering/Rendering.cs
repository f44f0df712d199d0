// Stand-in for UnityEngine.Rendering (UnityEngine.CoreModule): CommandBuffer, AsyncGPUReadback,
// AsyncGPUReadbackRequest and the renderer enums ShadowCastingMode, LightProbeUsage, ReflectionProbeUsage.
// Nothing is drawn: a command buffer only records its name, and a readback reports an empty picture.

using System;
using Unity.Collections;

namespace UnityEngine.Rendering
{
    /// <summary>How a renderer casts shadows.</summary>
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
        ShadowsOnly = 3
    }

    /// <summary>How a renderer samples light probes.</summary>
    public enum LightProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>How a renderer samples reflection probes.</summary>
    public enum ReflectionProbeUsage
    {
        Off = 0,
        BlendProbes = 1
    }

    /// <summary>A list of rendering commands; recording and executing them draws nothing here.</summary>
    public class CommandBuffer
    {
        /// <summary>Name shown in profilers.</summary>
        public string name { get; set; }

        /// <summary>Drops every recorded command.</summary>
        public void Clear()
        {
        }

        /// <summary>Frees the buffer.</summary>
        public void Release()
        {
        }

        /// <summary>Records a render target switch.</summary>
        public void SetRenderTarget(RenderTexture rt)
        {
        }

        /// <summary>Records a clear of the current target.</summary>
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
        }

        /// <summary>Records the view and projection matrices.</summary>
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj)
        {
        }

        /// <summary>Records a draw of one renderer's submesh with a material pass.</summary>
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass)
        {
        }

        /// <summary>Records a global shader float.</summary>
        public void SetGlobalFloat(int nameID, float value)
        {
        }

        /// <summary>Records a global shader vector.</summary>
        public void SetGlobalVector(int nameID, Vector4 value)
        {
        }

        /// <summary>Records a global shader texture.</summary>
        public void SetGlobalTexture(int nameID, Texture value)
        {
        }
    }

    /// <summary>The result of a GPU readback.</summary>
    public struct AsyncGPUReadbackRequest
    {
        /// <summary>True when the readback failed.</summary>
        public bool hasError { get; }

        /// <summary>The read pixels of one layer. Nothing is ever rendered here, so the picture is empty.</summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            return new NativeArray<T>(new T[0]);
        }
    }

    /// <summary>Reads GPU textures back to the CPU.</summary>
    public static class AsyncGPUReadback
    {
        /// <summary>Requests a readback of <paramref name="src"/>; the callback runs at once with an empty picture.</summary>
        public static AsyncGPUReadbackRequest Request(RenderTexture src, int mipIndex, TextureFormat dstFormat,
            Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest request = new AsyncGPUReadbackRequest();
            if (callback != null)
            {
                callback(request);
            }
            return request;
        }
    }
}
