using System.Collections.Generic;
using UnityEngine;
using IxriVia.Audio;

namespace IxriVia.Core
{
    /// <summary>
    /// Rare critical-hit death tumble: a random share of kills (default 18%; the rest die with the
    /// normal animation) become a FLING instead. On the kill the model's Animator is disabled, a
    /// CapsuleCollider and Rigidbody are added to the model, and it is launched upward and along +Z,
    /// away from the base, with a random spin. When the creep is destroyed or goes inactive (pooled),
    /// the physics components are removed, the model's local pose is restored and the Animator is
    /// re-enabled.
    /// Skipped for creeps that reached their destination, in the Low/VeryLow quality tiers, for rigs
    /// that aren't a child of the creep, and for models that already carry a Rigidbody (bosses).
    /// Up to maxConcurrent corpses (default 8) tumble at once — beyond that deaths use the normal
    /// animation.
    /// </summary>
    public class RagdollDeathFx : MonoBehaviour
    {
        // Cap corpses simultaneously tumbling. After the cap, deaths use the normal animation.
        [Tooltip("Max corpses tumbling at once; further deaths use the normal animation.")]
        [SerializeField] int maxConcurrent = 8;

        [Tooltip("Chance a kill tumbles at all (rare enough to read as a critical hit; the rest die with the normal animation).")]
        [SerializeField, Range(0f, 1f)] float tumbleChance = 0.18f;

        // Fling arc — the corpse goes UP and AWAY from base (+Z), then gravity finishes it.
        [Tooltip("Upward fling speed range.")]
        [SerializeField] Vector2 upSpeed = new Vector2(3.5f, 5.5f);
        [Tooltip("Horizontal fling speed range (pushed along +Z, away from the base).")]
        [SerializeField] Vector2 backSpeed = new Vector2(1.5f, 4f);

        class Corpse
        {
            public GameObject creepRoot;
            public Transform model;
            public Vector3 localPos;
            public Quaternion localRot;
            public Animator animator;
            public Rigidbody rb;
            public Collider col;
        }
        readonly List<Corpse> active = new List<Corpse>();

        void OnEnable() { TDTK.TDTK.onCreepDestroyedE += OnCreepDestroyed; }
        void OnDisable() { TDTK.TDTK.onCreepDestroyedE -= OnCreepDestroyed; }

        void OnCreepDestroyed(TDTK.UnitCreep creep, bool reachedDest)
        {
            if (reachedDest || creep == null) return;        // only kills flung; reached creeps vanish
            if (PerformanceMode.Low) return;                  // degraded tiers: no physics corpses
            // The cap is checked before the random roll, so a full list skips the roll entirely.
            if (active.Count >= maxConcurrent) return;        // swarm cap — fall back to normal anim
            if (UnityEngine.Random.value > tumbleChance) return;   // 0 never fires, 1 always
            var animator = creep.GetComponentInChildren<Animator>();
            if (animator == null) return;
            Transform model = animator.transform;
            if (model == creep.transform) return;            // rig isn't a child — never yank the node itself.
            // Boss rig: a Rigidbody is already on the model — boss deaths animate normally.
            if (model.GetComponent<Rigidbody>() != null) return;

            // Freeze the death anim so the physics body drives the model from here.
            animator.enabled = false;
            Sfx.Play("impact_crit", creep.GetPos(), 1f); // crit kill impact
            var col = model.gameObject.AddComponent<CapsuleCollider>();
            // Center 0.8 with height 1.6 spans 0 to 1.6 above the model origin, sized for a
            // human-height rig.
            col.center = new Vector3(0f, 0.8f, 0f);
            col.height = 1.6f;
            col.radius = 0.3f;
            var rb = model.gameObject.AddComponent<Rigidbody>();
            rb.mass = 1f;
            rb.interpolation = RigidbodyInterpolation.None;
            rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            // Sideways drift is within ±1.5. Up is 3.5–5.5 and +Z is 1.5–4 by default, so the
            // sample (0.4, 4.2, 2.7) arcs up and away.
            rb.linearVelocity = new Vector3(Random.Range(-1.5f, 1.5f),
                Random.Range(upSpeed.x, upSpeed.y), Random.Range(backSpeed.x, backSpeed.y)); // always flies AWAY from the base (+Z)
            rb.angularVelocity = Random.onUnitSphere * Random.Range(4f, 10f);
            // The local pose is captured before any physics step has moved the model, so Restore
            // puts back the pose at the moment of death.
            active.Add(new Corpse { creepRoot = creep.gameObject, model = model, localPos = model.localPosition,
                                    localRot = model.localRotation, animator = animator, rb = rb, col = col });
        }

        void Update()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var c = active[i];
                // A destroyed root (null) or a pooled one (inactive) triggers the restore. Corpses
                // still in the hierarchy keep tumbling.
                if (c.creepRoot != null && c.creepRoot.activeInHierarchy) continue;
                Restore(c);
                active.RemoveAt(i);
            }
        }

        /// <summary>
        /// If the model was destroyed along with the creep, there is nothing to undo.
        /// </summary>
        static void Restore(Corpse c)
        {
            // Undo only what this component changed, so a pooled creep comes back as it was.
            if (c.model != null)
            {
                // Destroy is deferred to the end of the frame, but the pose and Animator are reset
                // right away.
                if (c.rb != null) Destroy(c.rb);
                if (c.col != null) Destroy(c.col);
                c.model.localPosition = c.localPos;
                c.model.localRotation = c.localRot;
                if (c.animator != null) c.animator.enabled = true;
            }
        }
    }
}
