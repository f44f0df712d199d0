using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// Local ground-impact camera shake: jolts the MAIN camera. Lives entirely in
    /// LateUpdate - it tracks its own applied offset, strips it out, and re-adds the next frame - so it
    /// never fights pan/zoom that writes the resting transform in Update. On disable the offset is
    /// stripped immediately so no in-flight jolt outlives the component.
    /// </summary>
    [DefaultExecutionOrder(1001)]
    public class CameraShake : MonoBehaviour
    {
        private static CameraShake instance;
        private float left, total, amplitude;
        private Vector3 applied;

        /// <summary>One-shot shake on the main camera; a stronger/longer kick overrides the current one.</summary>
        public static void Kick(float amp = 0.12f, float seconds = 0.35f)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            if (instance == null)
            {
                instance = cam.GetComponent<CameraShake>();
                if (instance == null) instance = cam.gameObject.AddComponent<CameraShake>();
            }
            // A kick that is neither longer than the time left nor stronger than the current
            // amplitude is ignored.
            if (seconds > instance.left || amp > instance.amplitude)
            {
                // Strength still being felt, so a new kick never weakens a shake in progress.
                // Example: amplitude 0.2 with 0.1 of 0.4 s left gives 0.05, and a 0.12 kick then
                // uses 0.12.
                float remainingAmplitude = instance.total > 0f ? instance.amplitude * Mathf.Clamp01(instance.left / instance.total) : 0f;
                // The 0.05 s floor keeps total above zero, since LateUpdate divides by it.
                instance.total = Mathf.Max(0.05f, seconds);
                instance.left = instance.total;
                instance.amplitude = Mathf.Max(remainingAmplitude, amp);
            }
        }

        private void LateUpdate()
        {
            // Last frame's offset is removed first, so it never builds up on the resting position
            // other scripts write.
            transform.localPosition -= applied;
            applied = Vector3.zero;
            if (left <= 0f) { amplitude = 0f; return; }
            // Unscaled time lets the shake run and end while timeScale is zero.
            left -= Time.unscaledDeltaTime;
            float fade = Mathf.Clamp01(left / total);
            // The fade is squared, so halfway through the offset is a quarter of the amplitude.
            // The 2D offset moves only local X and Y.
            applied = Random.insideUnitCircle * (amplitude * fade * fade);
            transform.localPosition += applied;
        }

        private void OnDisable()
        {
            transform.localPosition -= applied;
            applied = Vector3.zero;
            left = 0f;
            amplitude = 0f;
        }
    }
}
