/*
 * While the player drags a tower during gameplay, marks each free tower slot that accepts it with
 * a translucent beam and ground ring, and each enabled farm bed with a smaller ring. Update
 * rebuilds the markers whenever the dragged prefab id differs from the one shown, and Hide
 * destroys them along with their materials, also on disable. FreeSlotPlatforms supplies the
 * candidates: active platforms directly under a "TowerSlots" parent that no live tower stands on.
 */
using System.Collections.Generic;
using UnityEngine;
using IxriVia.Core;

namespace IxriVia.UI
{
    public class BuildAimBeam : MonoBehaviour
    {
        private static readonly Color BeamColor = new Color(0.35f, 0.95f, 1f, 0.40f);
        private const float BeamHeight = 7f;               // a long streak above the cell

        private readonly List<GameObject> beams = new List<GameObject>();
        private bool shown;
        /// <summary>
        /// Together with shown, records which prefab the current markers were made for; -1 means
        /// none.
        /// </summary>
        private int shownPid = -1;

        private void Update()
        {
            // The dragged tower is only read during the drag phase; otherwise null counts as no
            // drag.
            var drag = TDTK.TowerManager.InDragNDropPhase() ? TDTK.TowerManager.GetDragNDropTower() : null;
            bool want = GameSession.Instance != null && GameSession.Instance.Mode == AppMode.Gameplay && drag != null;
            if (want)
            {
                // Availability depends on the prefab id, so switching towers mid-drag replaces
                // every marker.
                if (!shown || shownPid != drag.prefabID) { Hide(); Show(drag.prefabID); }
            }
            else if (shown) Hide();
        }

        private void OnDisable()
        {
            // Markers are created unparented, so they would remain in the scene unless destroyed
            // here.
            Hide();
        }

        private void Show(int pid)
        {
            shown = true;
            shownPid = pid;
            foreach (var plat in FreeSlotPlatforms())
            {
                if (plat.unavailablePrefabIDList != null && plat.unavailablePrefabIDList.Contains(pid)) continue;

                bool farm = plat.name.StartsWith("FarmSlot");
                if (farm) // farm beds are skipped while their collider is disabled
                {
                    var pc = plat.GetComponent<Collider>();
                    if (pc == null || !pc.enabled) continue;
                }
                Vector3 c = plat.transform.position;

                if (!farm) // tower cells: long vertical streak + ground ring
                {
                    GameObject beam = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                    // CreatePrimitive adds a collider; removing it keeps the marker out of physics
                    // queries.
                    Destroy(beam.GetComponent<Collider>());
                    beam.name = "BuildAimBeam";
                    // A Unity cylinder is 2 units tall at scale 1, so a Y scale of 3.5 gives a
                    // 7-unit beam, and lifting its centre 3.5 puts the base at the cell.
                    beam.transform.position = c + Vector3.up * (BeamHeight / 2f);
                    beam.transform.localScale = new Vector3(0.55f, BeamHeight / 2f, 0.55f);
                    beam.GetComponent<MeshRenderer>().material = BeamMat();
                    beams.Add(beam);
                }

                GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(ring.GetComponent<Collider>());
                ring.name = "BuildAimRing";
                ring.transform.position = c + Vector3.up * 0.06f;
                // Flattened to a disc 0.04 units thick, 1.1 units across on farm beds and 1.6 on
                // tower cells.
                float d = farm ? 1.1f : 1.6f;
                ring.transform.localScale = new Vector3(d, 0.02f, d);
                ring.GetComponent<MeshRenderer>().material = BeamMat();
                beams.Add(ring);
            }
        }

        private void Hide()
        {
            shown = false;
            // This skips markers that were already destroyed elsewhere. Each marker's material was
            // made for it, so it goes with it.
            foreach (var b in beams) if (b != null) { Destroy(b.GetComponent<MeshRenderer>().sharedMaterial); Destroy(b); }
            beams.Clear();
        }

        private static Material BeamMat()
        {
            // Falls back through built-in shaders when the custom one is absent; each call returns
            // a new material that Hide later destroys.
            var sh = Shader.Find("IxriVia/BeamFade");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("UI/Default");
            return new Material(sh) { color = BeamColor };
        }

        private static IEnumerable<TDTK.BuildPlatform> FreeSlotPlatforms()
        {
            // Platforms under live towers are gathered first so each candidate is a single hash
            // lookup.
            var occupied = new HashSet<TDTK.BuildPlatform>();
            var towers = TDTK.TowerManager.GetActiveTowerList();
            if (towers != null)
                foreach (var t in towers)
                    if (t != null && !t.IsDestroyed() && t.buildPlatform != null) occupied.Add(t.buildPlatform);

            // Enumerated lazily, so this scan runs while Show iterates and is repeated on every
            // Show.
            foreach (var plat in Object.FindObjectsByType<TDTK.BuildPlatform>(FindObjectsSortMode.None))
            {
                if (!plat.gameObject.activeInHierarchy) continue;
                Transform p = plat.transform.parent;
                if (p == null || p.name != "TowerSlots") continue;
                if (occupied.Contains(plat)) continue;
                yield return plat;
            }
        }
    }
}
