using System;
using System.Collections.Generic;
using TDTK;
using UnityEngine;

namespace IxriVia.Abilities
{
    /// <summary>
    /// Flies an ability's visual. LaunchLob arcs it from one point to another in a set time and
    /// calls the impact callback where it lands; the callbacks are what deal the ability's damage.
    /// LaunchStraight sends it along a line for a range, drawing a short fading trail, and hits
    /// nothing itself. Either way the visual is destroyed when the flight is over. The owner
    /// (casting tower) does not steer the flight; the callbacks deal damage in its name.
    /// </summary>
    public class AbilityProjectile : MonoBehaviour
    {
        private Vector3 from;
        private float elapsed;

        // Lob
        private Vector3 to;
        private float arcHeight;
        private float flightTime;
        private Action<Vector3> onImpact;

        // Straight
        private bool straight;
        private Vector3 dir;
        private float speed;
        private float range;
        private float travelled;
        private float trailTime;
        private float minVertexDistance;
        private LineRenderer trail;
        private readonly List<Vector3> trailPoints = new List<Vector3>();
        private readonly List<float> trailStamps = new List<float>();

        /// <summary>
        /// Lobs the visual from → to, peaking arcHeight above the straight line halfway, landing
        /// after flightTime seconds; onImpact gets the landing point.
        /// </summary>
        public static void LaunchLob(GameObject visual, UnitTower owner, Vector3 from, Vector3 to,
                                     float arcHeight, float flightTime, Action<Vector3> onImpact)
        {
            AbilityProjectile p = Attach(visual, from);
            p.to = to;
            p.arcHeight = arcHeight;
            p.flightTime = flightTime;
            p.onImpact = onImpact;
        }

        /// <summary>
        /// Sends the visual from the point along dir (a unit vector) at speed until it has covered
        /// range. Its trail keeps the points of the last trailTime seconds, one every
        /// minVertexDistance of travel (as a TrailRenderer's time and minVertexDistance).
        /// </summary>
        public static void LaunchStraight(GameObject visual, UnitTower owner, Vector3 from, Vector3 dir,
                                          float speed, float range, float trailTime, float minVertexDistance)
        {
            AbilityProjectile p = Attach(visual, from);
            p.straight = true;
            p.dir = dir;
            p.speed = speed;
            p.range = range;
            p.trailTime = trailTime;
            p.minVertexDistance = minVertexDistance;
            if (dir.sqrMagnitude > 0f) p.transform.rotation = Quaternion.LookRotation(dir);
            // A second renderer needs its own object; the points are world positions.
            var trailGo = new GameObject("Trail");
            trailGo.transform.SetParent(p.transform, false);
            p.trail = trailGo.AddComponent<LineRenderer>();
            p.trail.useWorldSpace = true;
            Renderer look = p.GetComponent<Renderer>();
            if (look != null) p.trail.material = look.material;
            p.trailPoints.Add(from);
            p.trailStamps.Add(Time.time);
        }

        private static AbilityProjectile Attach(GameObject visual, Vector3 from)
        {
            if (visual == null) visual = new GameObject("Abl_Projectile");
            visual.transform.position = from;
            AbilityProjectile p = visual.AddComponent<AbilityProjectile>();
            p.from = from;
            return p;
        }

        private void Update()
        {
            if (straight) FlyStraight();
            else FlyLob();
        }

        private void FlyLob()
        {
            elapsed += Time.deltaTime;
            float s = flightTime > 0f ? Mathf.Clamp01(elapsed / flightTime) : 1f;
            // Parabola over the line: 4·s·(1−s) is 0 at both ends and 1 halfway.
            Vector3 p = Vector3.Lerp(from, to, s) + Vector3.up * (arcHeight * 4f * s * (1f - s));
            Vector3 step = p - transform.position;
            if (step.sqrMagnitude > 1e-8f) transform.rotation = Quaternion.LookRotation(step);
            transform.position = p;
            if (s < 1f) return;

            // Once only: the callback is dropped before it runs.
            Action<Vector3> hit = onImpact;
            onImpact = null;
            Destroy(gameObject);
            hit?.Invoke(to);
        }

        private void FlyStraight()
        {
            if (travelled < range)
            {
                // Never past the range; no speed means the flight is over at once.
                float step = speed > 0f ? Mathf.Min(speed * Time.deltaTime, range - travelled) : range - travelled;
                travelled += step;
                transform.position += dir * step;
                Vector3 head = transform.position;
                if (trailPoints.Count == 0 || Vector3.Distance(head, trailPoints[trailPoints.Count - 1]) >= minVertexDistance)
                {
                    trailPoints.Add(head);
                    trailStamps.Add(Time.time);
                }
            }
            while (trailStamps.Count > 0 && Time.time - trailStamps[0] > trailTime)
            {
                trailPoints.RemoveAt(0);
                trailStamps.RemoveAt(0);
            }
            trail.positionCount = trailPoints.Count;
            for (int i = 0; i < trailPoints.Count; i++) trail.SetPosition(i, trailPoints[i]);

            // At the end of its range the bolt stops; it goes once its trail has faded.
            if (travelled >= range && trailPoints.Count == 0) Destroy(gameObject);
        }
    }
}
