// Stand-in for TDTK's UnitCreep (TDTK tower-defense toolkit): an enemy that walks its path's waypoints, pays its
// reward when killed, and at the destination is claimed by the game (siege) or costs a life.

using System;
using System.Collections.Generic;
using UnityEngine;

namespace TDTK
{
    /// <summary>An enemy walking a path. Its HP and speed come from statsList[0].</summary>
    public class UnitCreep : Unit
    {
        /// <summary>Asked when a creep reaches its destination; true = the game took the creep over.</summary>
        public static Predicate<UnitCreep> claimDestinationE;
        /// <summary>An idle creep reached its destination.</summary>
        public static Action<UnitCreep> onIdleReachDestE;
        /// <summary>A creep vanishes at its destination.</summary>
        public static Action<UnitCreep> onReachDestPoofE;

        public Path path;
        public List<float> rscGainOnDestroyed = new List<float>();
        public AudioClip soundDestination;
        public VisualObject effectDestination = new VisualObject();
        public bool isIdle;

        private int waypoint = 1;
        private bool claimed;
        private bool sieging;

        /// <summary>True while the creep stands at its siege position.</summary>
        public bool IsSieging()
        {
            return sieging && !IsDestroyed();
        }

        /// <summary>Plays the siege attack (animation only, which is inert).</summary>
        public void PlaySiegeAttack()
        {
        }

        /// <summary>Stops the creep at pos, facing face, to besiege.</summary>
        public void SetSiegePosition(Vector3 pos, Vector3 face)
        {
            claimed = true;
            sieging = true;
            transform.position = pos;
            face.y = 0f;
            if (face.sqrMagnitude > 0.0001f)
            {
                transform.rotation = Quaternion.LookRotation(face);
            }
        }

        /// <summary>
        /// Killed: pays rscGainOnDestroyed (after the perk multipliers) and reports a kill. Otherwise removed
        /// as if it left play at its destination.
        /// </summary>
        public override void Destroyed(bool killed, bool showEffect)
        {
            if (dead)
            {
                return;
            }
            dead = true;
            if (killed)
            {
                List<float> gain = PerkManager.ApplyRscGainCreepKilled(new List<float>(rscGainOnDestroyed));
                RscManager.GainRsc(gain, RscManager._GainType.CreepKilled);
            }
            SpawnManager.CreepDestroyed(this, !killed);
            Destroy(gameObject);
        }

        internal void StartOn(Path p)
        {
            path = p;
            waypoint = 1;
            if (statsList.Count == 0)
            {
                statsList.Add(new Stats());
            }
        }

        internal float DistanceToDestination()
        {
            if (path == null || waypoint >= path.waypointTList.Count)
            {
                return 0f;
            }
            float d = Vector3.Distance(GetPos(), path.waypointTList[waypoint].position);
            for (int i = waypoint + 1; i < path.waypointTList.Count; i++)
            {
                d += Vector3.Distance(path.waypointTList[i - 1].position, path.waypointTList[i].position);
            }
            return d;
        }

        protected override void Update()
        {
            base.Update();
            if (IsDestroyed() || claimed || path == null || IsFrozen())
            {
                return;
            }
            float step = Mathf.Max(0f, Stat(s => s.speed)) * Time.deltaTime;
            List<Transform> wps = path.waypointTList;
            while (step > 0f && waypoint < wps.Count)
            {
                Vector3 to = wps[waypoint].position - transform.position;
                if (to.magnitude <= step)
                {
                    transform.position = wps[waypoint].position;
                    step -= to.magnitude;
                    waypoint++;
                    continue;
                }
                transform.position += to.normalized * step;
                to.y = 0f;
                if (to.sqrMagnitude > 0.0001f)
                {
                    transform.rotation = Quaternion.LookRotation(to);
                }
                step = 0f;
            }
            if (waypoint >= wps.Count)
            {
                ReachDestination();
            }
        }

        private void ReachDestination()
        {
            if (isIdle)
            {
                onIdleReachDestE?.Invoke(this);
            }
            else
            {
                claimed = claimDestinationE != null && claimDestinationE(this);
                if (claimed)
                {
                    return;
                }
                GameControl.LostLife(1);
                effectDestination?.Spawn(GetPos(), Quaternion.identity);
                AudioManager.PlaySound(soundDestination, GetPos(), 1f, 0f);
            }
            onReachDestPoofE?.Invoke(this);
            Destroyed(false, false);
        }

        private void OnDestroy()
        {
            SpawnManager.Forget(this);
        }
    }
}
