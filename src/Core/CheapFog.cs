using System;
using System.Collections.Generic;
using TDTK;
using UnityEngine;

namespace IxriVia.Core
{
    /// <summary>
    /// "Cheap layers fog": low-poly fog built ONLY from flat quads - NO Unity fog,
    /// no particles, no custom shader.
    ///
    /// Stacking N translucent mist layers with DIFFERENT sizes + scroll speeds makes each feel like a
    /// different distance, so together they read as a soft volumetric band. A two-card fog wall stands
    /// behind the spawn points of every Path, perpendicular to the travel axis, and hides the road ahead.
    ///
    /// ANCHOR: the mist is centered on a scene object found BY NAME at runtime; if it is absent, no
    /// mist or wall is placed.
    ///
    /// SCENERY INTEGRITY: it owns only its own LTS_CheapFog_* cards; it never mutates imported
    /// scenery, materials, or buildings.
    /// </summary>
    public class CheapFog : MonoBehaviour
    {
        /// <summary>
        /// Exact GameObject name. The first scene match, active or not, becomes the anchor; without
        /// it no mist or wall is built.
        /// </summary>
        private const string AnchorName = "Setting7_Platform";
        /// <summary>
        /// Seconds between the anchor lookup, the mist rebuild check and wall re-placement.
        /// </summary>
        private const float RescanInterval = 3f;
        [Header("Ground mist (stacked layers = smooth vertical falloff)")]
        [SerializeField]
        private int mistLayers = 5;
        [SerializeField]
        private float mistBaseHeight = 0.5f;
        [SerializeField]
        private float mistLayerSpacing = 1f;
        [SerializeField]
        private float mistBaseAlpha = 0.10f;
        [SerializeField]
        private float mistSize = 170f;
        [SerializeField]
        private float mistScrollSpeed = 0.005f;
        [SerializeField]
        private Color mistTint = new Color(0.72f, 0.76f, 0.82f);

        [Header("Fog wall (hides the road ahead / unbuilt map)")]
        [SerializeField]
        private bool wallEnabled = true;
        [SerializeField]
        private float wallHeight = 16f;
        [SerializeField]
        private float wallWidthMargin = 22f;
        [SerializeField]
        private float wallBehindSpawns = 5f;
        [SerializeField]
        private float wallAlpha = 0.85f;
        [SerializeField]
        private Color wallTint = new Color(0.70f, 0.74f, 0.80f);

        // Mist stack (one slightly-larger layer per index above it).
        private readonly List<Transform> mistQuads = new List<Transform>();
        private readonly List<Material> mistMats = new List<Material>();
        private Transform anchor;
        private Transform wall1;
        private Transform wall2;
        private float rescanTimer;
        /// <summary>
        /// Visibility is written only when the mode result changes. Quads are created only on shown
        /// frames, so they start active and in the right state.
        /// </summary>
        private bool lastShown = true;

        /// <summary>
        /// Built once on first use and shared by every CheapFog instance.
        /// </summary>
        private static Texture2D noiseTex;
        private static Texture2D wallTex;

        private void LateUpdate()
        {
            // Fog shows in Gameplay and MainMenu (or when there is no session); hidden in every other mode.
            bool show = GameSession.Instance == null
                        || GameSession.Instance.Mode == AppMode.Gameplay
                        || GameSession.Instance.Mode == AppMode.MainMenu;
            if (show != lastShown)
            {
                lastShown = show;
                foreach (Transform q in mistQuads) if (q != null) q.gameObject.SetActive(show);
                if (wall1 != null) wall1.gameObject.SetActive(show);
                if (wall2 != null) wall2.gameObject.SetActive(show);
            }
            if (!show) return;

            // The timer starts at zero, so the first shown frame scans at once. Unscaled time
            // keeps rescans going during pause, while the scroll below uses scaled time and stops
            // at timeScale zero.
            rescanTimer -= Time.unscaledDeltaTime;
            if (rescanTimer <= 0f)
            {
                rescanTimer = RescanInterval;
                // The anchor is looked up only while it is missing. Once found, a rescan only
                // re-checks the mist and the wall.
                if (anchor == null) FindAnchor();
                EnsureMist();
                PlaceWall();
            }
            if (anchor == null || mistQuads.Count == 0) return;

            // Mist stack: center follows the anchor position, heights stack upward so overlapping translucent
            // quads read as a smooth volumetric band; each layer scrolls at its own speed/direction.
            Vector3 c = anchor.position;
            for (int i = 0; i < mistQuads.Count; i++)
            {
                Transform quad = mistQuads[i];
                if (quad == null) continue;
                quad.position = c + Vector3.up * (mistBaseHeight + i * mistLayerSpacing);
                // Even layers drift +X and odd ones drift -X at 70% speed, all with the same slow
                // +Y drift, so neighbouring layers slide against each other.
                float dir = (i % 2 == 0) ? 1f : -0.7f;
                mistMats[i].mainTextureOffset += new Vector2(mistScrollSpeed * dir, mistScrollSpeed * 0.4f) * Time.deltaTime;
            }
        }

        private void FindAnchor()
        {
            foreach (Transform found in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (found.name != AnchorName) continue;
                if (!found.gameObject.scene.IsValid()) continue;
                anchor = found;
                return;
            }
        }

        /// <summary>
        /// Ensure the mist quads exist (idempotent, cheap). Destroyed quads are reaped first so the
        /// anchor-follow loop never touches a destroyed quad or material.
        /// </summary>
        private void EnsureMist()
        {
            if (anchor == null) return;
            // Dead entries are removed from both lists at the same index, so mistMats[i] stays the
            // material of mistQuads[i].
            for (int i = mistQuads.Count - 1; i >= 0; i--)
                if (mistQuads[i] == null) { mistQuads.RemoveAt(i); mistMats.RemoveAt(i); }
            // The stack is built only when no quad is left.
            if (mistQuads.Count > 0) return;
            for (int i = 0; i < mistLayers; i++)
            {
                // With 5 layers and base 0.10 the alphas are 0.10, 0.08, 0.06, 0.04 and 0.02,
                // sizes run 170 to 218 and tiling 1 to 2. Zero layers builds nothing, and the
                // follow loop then returns early.
                float alpha = mistBaseAlpha * (1f - i / (float)mistLayers); // thinner higher = airy falloff
                float size = mistSize + i * 12f;                            // each layer slightly larger / other scale
                // The 90 degree X rotation lays the quad flat on the horizontal plane.
                var (t, m) = MakeQuad($"LTS_CheapFog_Mist{i}", Quaternion.Euler(90f, 0f, 0f),
                    new Vector3(size, size, 1f), mistTint, alpha, NoiseTexture(), 1f + i * 0.25f);
                mistQuads.Add(t);
                mistMats.Add(m);
            }
        }

        /// <summary>
        /// Vertical fog curtain across the road ahead, perpendicular to the path axis, anchored behind the
        /// spawns. Second larger/softer layer = depth (still cheap flat quads).
        /// </summary>
        private void PlaceWall()
        {
            if (!wallEnabled || anchor == null) return;
            Path[] paths = UnityEngine.Object.FindObjectsByType<Path>(FindObjectsSortMode.None);
            if (paths == null || paths.Length == 0) return;

            var spawns = new List<Vector3>();
            foreach (Path p in paths)
            {
                // A path whose GetSpawnPoint throws is left out. If no path gives a point, no wall
                // is placed.
                try { spawns.Add(p.GetSpawnPoint()); } catch { /* path without a spawn point yet */ }
            }
            if (spawns.Count == 0) return;

            Vector3 centroid = Vector3.zero;
            foreach (Vector3 s in spawns) centroid += s;
            // Example: spawns at (0,0,0) and (10,0,4) give the centroid (5,0,2).
            centroid /= spawns.Count;

            // Flight axis: spawn centroid -> anchor, resilient to single-spawn.
            Vector3 fwd = anchor.position - centroid; fwd.y = 0f;
            // An anchor within 0.1 units of the centroid horizontally gives no usable direction,
            // and the wall keeps its last placement.
            if (fwd.sqrMagnitude < 0.01f) return;
            fwd.Normalize();
            // Up cross forward points across the road; the wall's width is measured along it.
            Vector3 right = Vector3.Cross(Vector3.up, fwd); // perpendicular to travel

            float lo = float.MaxValue, hi = float.MinValue;
            foreach (Vector3 s in spawns)
            {
                float along = Vector3.Dot(s - centroid, right);
                if (along < lo) lo = along;
                if (along > hi) hi = along;
            }
            // The spawn spread across the road plus the margin on each side. Example: offsets -4
            // and 6 with margin 22 give 10 + 44 = 54, and a single spawn gives 44.
            float span = (hi - lo) + wallWidthMargin * 2f;

            // Both cards are created together whenever either one is missing.
            if (wall1 == null || wall2 == null) EnsureWallQuads();
            if (wall1 == null) return;

            // Pulled back against travel by wallBehindSpawns and centred at half height minus 1,
            // so the bottom sits 1 unit below the centroid. With height 16 the card spans -1 to
            // 15.
            Vector3 pos = centroid - fwd * wallBehindSpawns + Vector3.up * (wallHeight * 0.5f - 1f);
            // Looking along travel puts the card's plane perpendicular to the path axis.
            Quaternion rot = Quaternion.LookRotation(fwd);
            wall1.SetPositionAndRotation(pos, rot);
            wall1.localScale = new Vector3(span, wallHeight, 1f);
            // behind (negative fwd)/above, larger, softer = depth behind the first card
            wall2.SetPositionAndRotation(pos - fwd * 3.5f + Vector3.up * 1.5f, rot);
            // The negative X scale mirrors this card's texture relative to the first. It still
            // renders because Sprites/Default does not cull back faces.
            wall2.localScale = new Vector3(-(span + 14f), wallHeight + 3f, 1f);
        }

        private void EnsureWallQuads()
        {
            // The wall texture fades the curtain to NOTHING at the bottom, top and both side edges,
            // so there is no hard wall edge.
            (wall1, _) = MakeQuad("LTS_CheapFog_Wall1", Quaternion.identity, Vector3.one, wallTint, wallAlpha, WallTexture(), 1f);
            // 0.65 of the wall alpha, so 0.85 becomes about 0.55.
            (wall2, _) = MakeQuad("LTS_CheapFog_Wall2", Quaternion.identity, Vector3.one, wallTint, wallAlpha * 0.65f, WallTexture(), 1f);
        }

        /// <summary>
        /// A flat unlit quad (Unity's built-in "Quad" primitive; collider stripped so
        /// it never blocks clicks on towers behind the fog).
        /// Returns (Transform, the EXACT material instance) - the animator must drive its own unique
        /// material, never re-fetch one from the renderer.
        /// </summary>
        private static (Transform, Material) MakeQuad(string name, Quaternion rot, Vector3 scale,
            Color tint, float alpha, Texture2D tex, float tiling)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Quad);
            go.name = name;
            // Visual only: no collider, no shadows, no light/reflection probes.
            var col = go.GetComponent<Collider>();
            // DestroyImmediate removes the collider now rather than at the end of the frame, so
            // the quad never takes a raycast.
            if (col != null) UnityEngine.Object.DestroyImmediate(col);
            go.transform.rotation = rot;
            go.transform.localScale = scale;
            var mr = go.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;

            // Each quad gets its own new material, assigned as sharedMaterial so the renderer does
            // not clone it. Offsets written to the returned instance reach exactly this quad.
            var mat = new Material(Shader.Find("Sprites/Default")); // unlit + alpha blend, no lighting pass
            mat.mainTexture = tex;
            mat.mainTextureScale = new Vector2(tiling, tiling);
            // The texture is white with alpha only, so tint and overall opacity come from this
            // color.
            mat.color = new Color(tint.r, tint.g, tint.b, alpha);
            mr.sharedMaterial = mat;
            return (go.transform, mat);
        }

        // ---------- soft-erode textures (the whole "volumetric" look) ----------

        /// <summary>
        /// Sinusoid blobs evaluated on angles, so the texture tiles seamlessly: a soft alpha falloff
        /// dissolves the hard quad borders of the scrolling mist.
        /// </summary>
        private static Texture2D NoiseTexture()
        {
            if (noiseTex != null) return noiseTex;
            // Blob ranges about -1.15 to 1.15, and values at or below -0.55 are fully clear.
            // Example: blob 0.2 maps to 0.5, which squares to 0.25.
            noiseTex = Generate("LTS_CheapFogNoise", TextureWrapMode.Repeat, (u, v, _, _) =>
            {
                float blobs = Blob(u, v);
                float a = Mathf.Clamp01(Mathf.InverseLerp(-0.55f, 0.95f, blobs));
                return a * a; // square the falloff: softer, more dissipated
            });
            return noiseTex;
        }

        /// <summary>
        /// Wall: blobs + a vertical gradient (dense low, gone high) + bottom and side fades. No hard
        /// cutoff anywhere.
        /// </summary>
        private static Texture2D WallTexture()
        {
            if (wallTex != null) return wallTex;
            wallTex = Generate("LTS_CheapFogWall", TextureWrapMode.Clamp, (u, v, x01, y01) =>
            {
                float blobs = Blob(u, v);
                float shape = Mathf.Clamp01(Mathf.InverseLerp(-0.8f, 0.8f, blobs));
                // Density stays between 0.55 and 1 inside the shape; the fades below decide where
                // it reaches zero.
                float density = 0.55f + 0.45f * shape;
                float vertical = Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(0.45f, 1f, y01)); // full low -> gone at top
                float bottom = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.06f, y01));  // no band at the ground line
                float sides = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 0.12f, x01)) *
                              Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 0.88f, x01));  // no cut edge where the field ends
                return Mathf.Clamp01(density * vertical * bottom * sides);
            });
            return wallTex;
        }

        /// <summary>
        /// Whole-number frequencies give a period of 2π in both angles, so the value at angle 0
        /// matches 2π and the Repeat texture has no seam. The amplitudes sum to 1.15.
        /// </summary>
        private static float Blob(float u, float v)
        {
            // low fixed frequencies: ~2-3 big rounded masses - "cloud lumps", the max softness we can get from cheap tex
            return Mathf.Sin(1f * u + 2f * v + 0.9f) * 0.45f +
                   Mathf.Sin(3f * u - 1f * v + 2.2f) * 0.30f +
                   Mathf.Sin(-2f * u + 4f * v + 4.1f) * 0.20f +
                   Mathf.Sin(5f * u + 3f * v + 1.3f) * 0.12f +
                   Mathf.Sin(-4f * u - 6f * v + 5.6f) * 0.08f;
        }

        private static Texture2D Generate(string name, TextureWrapMode wrap, Func<float, float, float, float, float> alphaAt)
        {
            const int n = 256;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false)
            {
                wrapMode = wrap,
                filterMode = FilterMode.Bilinear,
                name = name
            };
            var px = new Color32[n * n];
            for (int j = 0; j < n; j++)
            {
                // v runs from 0 to 1 inclusive, so the first and last rows land on angles 0 and
                // 2π.
                float v = j / (float)(n - 1), angV = v * Mathf.PI * 2f;
                for (int i = 0; i < n; i++)
                {
                    float u = i / (float)(n - 1), angU = u * Mathf.PI * 2f;
                    float a = Mathf.Clamp01(alphaAt(angU, angV, u, v));
                    // The byte cast truncates: alpha 1 gives 255, and 0.999 gives 254.
                    px[j * n + i] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(px);
            // After this the texture is no longer readable, so later GetPixels or SetPixels calls
            // on it fail.
            t.Apply(false, true); // immutable GPU bits; avoids retaining a second CPU pixel copy
            return t;
        }

    }
}
