// Stand-in for UnityEngine.Rendering.PostProcessing's PostProcessLayer: a camera behaviour that src only
// looks up and switches on or off (enabled comes from Behaviour).

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>Post-processing on a camera; inert here.</summary>
    public class PostProcessLayer : MonoBehaviour
    {
    }
}
