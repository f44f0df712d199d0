using System.Collections.Generic;
using TDTK;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace IxriVia.Core
{
    // Hides static mesh renderers that no camera position inside the rig's pan and zoom
    // limits can see. A bake draws every managed renderer in a per-renderer id colour from
    // a grid of rig poses, reads the pictures back and marks each id that shows up. While
    // the camera stays inside the sampled area with the sampled rotation and lens, small
    // nearby pieces that were never seen are switched off, or left casting shadows only
    // when shadows are on. Leaving the area, or any change to the rig or lens, shows
    // everything again until the next bake has landed.
    public class ViewRangeCuller : MonoBehaviour
    {
        /// <summary>
        /// Global switch. Setting it false shows everything again on the next LateUpdate and stops
        /// baking until it is set back.
        /// </summary>
        public static bool Enabled = true;

        private const float SettleSeconds = 1f;
        private const float RebakeDelay = 2f;
        private const float FovMargin = 6f;
        /// <summary>
        /// Screens narrower than this are sampled as if they were this wide, so the bake sees at
        /// least as far sideways as the real view.
        /// </summary>
        private const float MinAspect = 2.4f;
        private const int PictureWidth = 2048;
        /// <summary>
        /// With fewer managed renderers than this, the round-robin wraps and checks some of them
        /// more than once a frame.
        /// </summary>
        private const int WatchPerFrame = 400;
        /// <summary>
        /// A piece whose largest bounds side exceeds this, in world units, is never hidden.
        /// </summary>
        private const float BigPiece = 14f;
        /// <summary>
        /// A piece whose centre lies farther than this from the sampled camera box is never hidden.
        /// </summary>
        private const float FarPiece = 75f;

        private readonly List<MeshRenderer> managed = new List<MeshRenderer>();
        private readonly List<Bounds> managedBounds = new List<Bounds>();
        private readonly List<Material[]> managedMats = new List<Material[]>();
        private readonly List<bool> keepAlways = new List<bool>();
        private readonly HashSet<Renderer> excluded = new HashSet<Renderer>();
        private readonly Dictionary<Material, MatInfo> matInfo = new Dictionary<Material, MatInfo>();
        private readonly List<Renderer> neverSeen = new List<Renderer>();
        private readonly List<Renderer> switchedOff = new List<Renderer>();
        private readonly List<Renderer> shadowOnly = new List<Renderer>();
        /// <summary>
        /// Parallel to shadowOnly: the casting mode each renderer had before Apply, which Restore
        /// puts back.
        /// </summary>
        private readonly List<ShadowCastingMode> shadowOnlyWas = new List<ShadowCastingMode>();
        private readonly List<Pose> poses = new List<Pose>();
        private int sceneHandle = -1;

        private bool[] seen;
        /// <summary>
        /// generation tags each readback. A mismatch means the bake it belongs to was dropped.
        /// </summary>
        private int poseIndex, pending, generation;
        private int watchIndex;
        private bool collected, baked, applied;
        private bool appliedWithShadows;
        private string bakeKey;
        private float nextStepAt;
        private Bounds camBox;
        private Quaternion camRot;
        private float camFov;
        private Material idMat;
        private CommandBuffer cb;

        private static readonly int IdColor = Shader.PropertyToID("_LtIdColor");
        private static readonly int IdTex = Shader.PropertyToID("_LtIdTex");
        private static readonly int IdST = Shader.PropertyToID("_LtIdST");
        private static readonly int IdCut = Shader.PropertyToID("_LtIdCut");

        public static int ManagedCount { get; private set; }
        public static int HiddenCount { get; private set; }
        public static int ShadowOnlyCount { get; private set; }
        /// <summary>True while a bake is rendering poses or waiting for their readbacks.</summary>
        public static bool Baking { get; private set; }
        public static int BakeCount { get; private set; }

        private struct MatInfo
        {
            public bool solid;
            public Texture tex;
            public Vector4 st;
            public float cut;
            public int pass;
        }

        private struct Pose
        {
            public Vector3 pos;
        }

        private void OnDisable() { Restore(); }

        private void OnDestroy()
        {
            if (cb != null) cb.Release();
            if (idMat != null) Destroy(idMat);
        }

        private void LateUpdate()
        {
            // A new active scene shows what the old one hid, drops every cached renderer and
            // exclusion, then waits SettleSeconds before collecting so objects spawned on load are
            // in place.
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != sceneHandle)
            {
                sceneHandle = scene;
                Restore();
                ClearScene();
                excluded.Clear();
                nextStepAt = Time.unscaledTime + SettleSeconds;
            }

            GameSession s = GameSession.Instance;
            CameraControl cc = CameraControl.instance;
            Camera cam = Camera.main;
            // The samples use one fixed rotation and can't cover a rig that rotates, so culling
            // stays off while rotation is allowed.
            if (!Enabled || s == null || s.Mode != AppMode.Gameplay
                || cc == null || cam == null || cc.enableRotate)
            { Restore(); return; }

            // This also holds back work after a scene change or a dropped bake.
            if (Time.unscaledTime < nextStepAt) return;

            if (idMat == null)
            {
                Shader sh = Shader.Find("Hidden/IxriVia/RendererId");
                if (sh == null || !sh.isSupported)
                {
                    enabled = false; // this platform cannot cull by identity; leave the scene untouched
                    return;
                }
                idMat = new Material(sh);
                cb = new CommandBuffer { name = "ViewRangeCuller" };
            }

            if (!collected) Collect();

            float aspect = Mathf.Max(cam.aspect, MinAspect);
            // Holds everything the pose grid and lens depend on. Rig height is included because
            // poses keep the rig's Y. Aspect is taken after clamping, so all screens narrower than
            // MinAspect share one bake.
            string key = string.Format("{0}|{1}|{2}|{3}|{4}|{5}|{6}|{7}|{8}|{9:F2}|{10}|{11:F1}|{12:F2}",
                cc.minPosX, cc.maxPosX, cc.minPosZ, cc.maxPosZ,
                cc.minZoomDistance, cc.maxZoomDistance,
                cc.linkPanLimitToZoom, cc.limitExtX_ZOut, cc.limitExtZ_ZOut,
                cc.transform.position.y,
                cc.transform.rotation.eulerAngles, cam.fieldOfView, aspect);

            // Any change to the rig limits or the lens needs a new bake; the full scene shows
            // until it has landed.
            if (key != bakeKey) { Restore(); StartBake(cc, cam, key); }

            // One pose is rendered per frame. The bake finishes only once every readback has come
            // back.
            if (!baked)
            {
                if (poseIndex < poses.Count) RenderPose(cam, aspect);
                else if (pending == 0) FinishBake();
                return;
            }

            if (Watch()) return; // a layout changed while watching: rebake after things settle

            // The tolerances of 1.5 degrees and 0.6 degrees of field of view absorb small float
            // drift in the rig.
            bool engaged = camBox.Contains(cam.transform.position)
                        && Quaternion.Angle(cam.transform.rotation, camRot) < 1.5f
                        && Mathf.Abs(cam.fieldOfView - camFov) < 0.6f;
            bool shadows = QualitySettings.shadows != ShadowQuality.Disable;
            if (engaged)
            {
                // A change in shadow quality re-applies, because it decides between disabling a
                // piece and leaving it shadows-only.
                if (!applied || appliedWithShadows != shadows) { Restore(); Apply(shadows); }
            }
            else if (applied)
            {
                // The camera left the sampled area: show everything again.
                Restore();
            }
        }

        private void ClearScene()
        {
            generation++;
            managed.Clear(); managedBounds.Clear(); managedMats.Clear(); keepAlways.Clear();
            matInfo.Clear(); neverSeen.Clear();
            switchedOff.Clear(); shadowOnly.Clear(); shadowOnlyWas.Clear();
            poses.Clear();
            pending = poseIndex = watchIndex = 0; collected = baked = applied = false;
            bakeKey = null; Baking = false; HiddenCount = ShadowOnlyCount = ManagedCount = 0;
        }

        private void Collect()
        {
            collected = true;
            Scene scene = SceneManager.GetActiveScene();
            MeshRenderer[] all = FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            for (int i = 0; i < all.Length; ++i)
            {
                MeshRenderer mr = all[i];
                // Renderers that are already disabled never become managed. Anything in excluded
                // moved or went inactive before an earlier bake was dropped.
                if (mr == null || !mr.enabled || mr.gameObject.scene != scene || excluded.Contains(mr)) continue;
                MeshFilter mf = mr.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                // Moving things (units, projectiles, physics, animation) and LOD groups are left alone.
                if (mr.GetComponentInParent<Unit>() != null
                    || mr.GetComponentInParent<ShootObject>() != null
                    || mr.GetComponentInParent<Rigidbody>() != null
                    || mr.GetComponentInParent<Animator>() != null
                    || mr.GetComponentInParent<LODGroup>() != null) continue;
                Material[] mats = mr.sharedMaterials;
                bool keep = false;
                for (int j = 0; j < mats.Length; ++j)
                    if (mats[j] == null || !Info(mats[j]).solid) keep = true; // unknown: keep, always
                // Bounds are taken once here. Watch drops the bake if the transform moves, so they
                // stay valid while it holds.
                managed.Add(mr); managedBounds.Add(mr.bounds); managedMats.Add(mats); keepAlways.Add(keep);
                // Cleared so that Watch's hasChanged test only sees moves made after collection.
                mr.transform.hasChanged = false;
            }
            ManagedCount = managed.Count;
        }

        private MatInfo Info(Material m)
        {
            if (matInfo.TryGetValue(m, out MatInfo info)) return info;
            string shader = m.shader != null ? m.shader.name : "";
            // Solid means an opaque-range queue (below 3000) and not a particle, sprite or water
            // shader. Only solid submeshes are drawn in the id pass and can hide others.
            info.solid = m.renderQueue < 3000
                         && !shader.Contains("Particles") && !shader.Contains("Sprites") && !shader.Contains("Water");
            // Defaults for materials without alpha clipping: white texture, unit tiling, zero
            // offset and a cut of -1.
            info.tex = Texture2D.whiteTexture;
            info.st = new Vector4(1f, 1f, 0f, 0f);
            info.cut = -1f;
            // Cull mode 0 is Off, 1 Front and 2 Back. A material with none of these properties
            // counts as Back. Front culling shows only back faces, which the id pass cannot draw,
            // so such a material is not solid: it neither hides others nor is hidden.
            float cull = m.HasProperty("_BUILTIN_CullMode") ? m.GetFloat("_BUILTIN_CullMode")
                       : m.HasProperty("_Cull") ? m.GetFloat("_Cull")
                       : m.HasProperty("_CullMode") ? m.GetFloat("_CullMode") : 2f;
            if (cull > 0.5f && cull < 1.5f) info.solid = false;
            info.pass = cull < 1.5f ? 1 : 0; // 1 = Off (two-sided cloth): draw the back side too
            bool clip = (m.HasProperty("_BUILTIN_AlphaClip") && m.GetFloat("_BUILTIN_AlphaClip") > 0.5f)
                        || m.IsKeywordEnabled("_ALPHATEST_ON") || m.GetTag("RenderType", false) == "TransparentCutout";
            if (info.solid && clip)
            {
                // The first texture property found, in this order, supplies the cutout alpha.
                // Without one the defaults stay.
                string t = m.HasProperty("_Albedo_Map") ? "_Albedo_Map"
                         : m.HasProperty("_MainTex") ? "_MainTex"
                         : m.HasProperty("_BaseMap") ? "_BaseMap" : null;
                Texture tex = t != null ? m.GetTexture(t) : null;
                if (tex != null)
                {
                    info.tex = tex;
                    Vector2 sc = m.GetTextureScale(t), off = m.GetTextureOffset(t);
                    info.st = new Vector4(sc.x, sc.y, off.x, off.y);
                    info.cut = m.HasProperty("_Alpha_Clip_Threshold") ? m.GetFloat("_Alpha_Clip_Threshold")
                             : m.HasProperty("_Cutoff") ? m.GetFloat("_Cutoff") : 0.5f;
                }
            }
            matInfo[m] = info;
            return info;
        }

        private void StartBake(CameraControl cc, Camera cam, string key)
        {
            generation++; // any readback still in flight belongs to a dead run
            BakeCount++;
            bakeKey = key; baked = false; Baking = true; poses.Clear(); poseIndex = 0; pending = 0; neverSeen.Clear();
            // Slot 0 is the cleared background. Renderer i uses slot i + 1.
            seen = new bool[managed.Count + 1];

            float camY = cc.transform.position.y;
            Quaternion r = cc.transform.rotation;
            // Min and Max keep near <= far even when the zoom limits are set the wrong way round.
            float near = Mathf.Min(cc.minZoomDistance, cc.maxZoomDistance);
            float far = Mathf.Max(cc.minZoomDistance, cc.maxZoomDistance);
            bool first = true;
            // Three zoom levels: nearest, middle and farthest.
            for (int z = 0; z < 3; z++)
            {
                // e.g. near 10 and far 30 give distances of 10, 20 and 30.
                float dist = Mathf.Lerp(near, far, z / 2f);
                // With linked limits, the pan extension is full at the nearest zoom and absent at
                // the farthest: blend is 1, 0.5 and 0 for the example above.
                float blend = cc.linkPanLimitToZoom && far > near ? 1f - (dist - near) / (far - near) : 0f;
                float minX = cc.minPosX - blend * cc.limitExtX_ZOut, maxX = cc.maxPosX + blend * cc.limitExtX_ZOut;
                float minZ = cc.minPosZ - blend * cc.limitExtZ_ZOut, maxZ = cc.maxPosZ + blend * cc.limitExtZ_ZOut;
                // A 7 x 8 grid of rig positions across the pan limits; a collapsed axis gets one row.
                int nx = Mathf.Abs(maxX - minX) < 0.05f ? 1 : 7, nz = Mathf.Abs(maxZ - minZ) < 0.05f ? 1 : 8;
                // A bake has at most 3 x 7 x 8 = 168 poses.
                for (int xi = 0; xi < nx; xi++)
                    for (int zi = 0; zi < nz; zi++)
                    {
                        // The rig pivot sits at the pan position, and the camera is pulled back by
                        // dist along the rig's own backward axis.
                        Vector3 c = new Vector3(
                            nx == 1 ? minX : Mathf.Lerp(minX, maxX, xi / (nx - 1f)), camY,
                            nz == 1 ? minZ : Mathf.Lerp(minZ, maxZ, zi / (nz - 1f))) + r * new Vector3(0f, 0f, -dist);
                        poses.Add(new Pose { pos = c });
                        if (first) { camBox = new Bounds(c, Vector3.zero); first = false; }
                        else camBox.Encapsulate(c);
                    }
            }
            // Bounds.Expand grows the size, so this adds 1.5 units on every side for the engaged
            // test.
            camBox.Expand(3f);
            // These are the rotation and lens the bake assumes. LateUpdate only culls while the
            // camera matches them.
            camRot = r; camFov = cam.fieldOfView;
        }

        private void RenderPose(Camera cam, float aspect)
        {
            Pose p = poses[poseIndex++];
            // Height follows the clamped aspect with a floor of 256: aspect 2.4 gives 2048 x 853.
            int w = PictureWidth, h = Mathf.Max(256, Mathf.RoundToInt(PictureWidth / aspect));
            // The depth buffer lets nearer pieces hide farther ones. Linear read-write keeps the
            // id bytes from being colour-converted.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 24, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.Linear, 1);

            // Slightly wider than the real lens, so pieces at the edge of the view count as seen.
            Matrix4x4 proj = Matrix4x4.Perspective(
                Mathf.Min(cam.fieldOfView + FovMargin, 120f), aspect,
                Mathf.Max(0.05f, cam.nearClipPlane), cam.farClipPlane);
            Matrix4x4 flipZ = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)); // same mirrored view the camera itself uses
            Matrix4x4 view = flipZ * Matrix4x4.TRS(p.pos, camRot, Vector3.one).inverse;
            // A CPU frustum test on the cached bounds skips draws that cannot land in the picture.
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(proj * view);

            cb.Clear();
            cb.SetRenderTarget(rt);
            // The target is cleared to all zeros, which decodes as id 0 and marks nothing.
            cb.ClearRenderTarget(true, true, Color.clear);
            cb.SetViewProjectionMatrices(view, proj);
            Material last = null;
            for (int i = 0; i < managed.Count; ++i)
            {
                MeshRenderer mr = managed[i];
                if (mr == null || !GeometryUtility.TestPlanesAABB(planes, managedBounds[i])) continue;
                // Ids start at 1 so they never equal the background, and they are spread over 24
                // bits in R, G and B. For example, id 300 sends R 44/255, G 1/255, B 0.
                int id = i + 1;
                bool colorSent = false;
                Material[] mats = managedMats[i];
                for (int s = 0; s < mats.Length; ++s)
                {
                    Material mat = mats[s];
                    if (mat == null) continue;
                    MatInfo info = Info(mat);
                    // Non-solid submeshes are not drawn, so they neither mark their renderer nor
                    // hide what lies behind them.
                    if (!info.solid) continue;
                    if (!colorSent)
                    {
                        // The id colour is set once per renderer; all its submeshes draw with it.
                        cb.SetGlobalVector(IdColor, new Vector4((id & 0xff) / 255f, ((id >> 8) & 0xff) / 255f,
                            ((id >> 16) & 0xff) / 255f, 1f));
                        colorSent = true;
                    }
                    // last is reset for each pose, so the first material in every picture always
                    // sets its texture, tiling and cut.
                    if (mat != last)
                    {
                        last = mat;
                        cb.SetGlobalTexture(IdTex, info.tex);
                        cb.SetGlobalVector(IdST, info.st);
                        cb.SetGlobalFloat(IdCut, info.cut);
                    }
                    // Submesh s draws in pass 1 for two-sided materials, otherwise in pass 0.
                    cb.DrawRenderer(mr, idMat, s, info.pass);
                }
            }
            Graphics.ExecuteCommandBuffer(cb);

            // Captured so that a readback landing after ClearScene or a newer StartBake is
            // ignored.
            int gen = generation;
            pending++;
            if (SystemInfo.supportsAsyncGPUReadback)
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
                {
                    // Stale results neither mark seen nor decrement pending, which the newer run
                    // has reset. The texture is released either way.
                    if (gen == generation) { if (!req.hasError) Mark(req.GetData<uint>(0)); pending--; }
                    RenderTexture.ReleaseTemporary(rt);
                });
            else
            {
                // Without async readback, the picture is read on the CPU at once, stalling the
                // frame, and the previously active target is put back afterwards.
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = rt;
                Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
                t.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                RenderTexture.active = prev;
                Mark(t.GetRawTextureData<uint>());
                Destroy(t);
                pending--;
                RenderTexture.ReleaseTemporary(rt);
            }
        }

        private void Mark(NativeArray<uint> px)
        {
            uint last = 0;
            int n = seen.Length;
            for (int i = 0; i < px.Length; ++i)
            {
                uint v = px[i];
                // last starts at 0, so leading background pixels are skipped as well.
                if (v == last) continue; // long runs of one pixel are the common case
                last = v;
                // Alpha is masked off, and the low three bytes decode the id packed in RenderPose.
                int idc = (int)(v & 0xffffff);
                // Values outside 1..managed.Count are ignored rather than indexing past seen.
                if (idc > 0 && idc < n) seen[idc] = true;
            }
        }

        private void FinishBake()
        {
            baked = true; Baking = false; neverSeen.Clear();
            // Only small pieces close to the sampled camera area are hidden: a large piece the
            // sample missed could still show, and far pieces are left as they are.
            for (int i = 0; i < managed.Count; ++i)
            {
                MeshRenderer mr = managed[i];
                if (mr == null || seen[i + 1] || keepAlways[i]) continue;
                Bounds b = managedBounds[i];
                // e.g. a 10-unit piece 40 units outside the box can be hidden, but one 80 units
                // out, or one 15 units across, cannot.
                if (Mathf.Max(b.size.x, b.size.y, b.size.z) > BigPiece
                    || (camBox.ClosestPoint(b.center) - b.center).sqrMagnitude > FarPiece * FarPiece) continue;
                neverSeen.Add(mr);
            }
            // Freed until the next StartBake allocates it again.
            seen = null;
        }

        private bool Watch()
        {
            int n = managed.Count;
            if (n == 0) return false;
            // A few hundred renderers a frame are checked in turn; one that moved, went inactive
            // or was destroyed drops the bake, and collection starts over after a delay.
            for (int s = 0; s < WatchPerFrame; s++)
            {
                // watchIndex keeps its place between frames, so the scan resumes where it stopped.
                watchIndex = (watchIndex + 1) % n;
                MeshRenderer mr = managed[watchIndex];
                // A destroyed object compares equal to null while its reference does not. A slot
                // holding plain null is skipped instead.
                bool destroyed = !ReferenceEquals(mr, null) && mr == null;
                if (!destroyed && (mr == null || (!mr.transform.hasChanged && mr.gameObject.activeInHierarchy))) continue;
                for (int i = 0; i < n; i++)
                {
                    MeshRenderer m = managed[i];
                    if (m != null)
                    {
                        // Whatever moved or went inactive is left out of the next collection.
                        if (m.transform.hasChanged) { excluded.Add(m); continue; }
                        if (!m.gameObject.activeInHierarchy) { excluded.Add(m); continue; }
                    }
                    if (m == null) managed[i] = null;
                }
                Restore();
                ClearScene();
                nextStepAt = Time.unscaledTime + RebakeDelay; // let the new layout finish arriving
                return true;
            }
            return false;
        }

        private void Apply(bool shadows)
        {
            applied = true; appliedWithShadows = shadows;
            for (int i = 0; i < neverSeen.Count; ++i)
            {
                Renderer mr = neverSeen[i];
                // Renderers that something else has disabled are left alone, so Restore never
                // turns them on.
                if (mr == null || !mr.enabled) continue;
                // With shadows on, a caster becomes shadows-only so its shadow still falls on
                // visible ground. With shadows off, or on a non-caster, the renderer is disabled.
                if (shadows && mr.shadowCastingMode != ShadowCastingMode.Off)
                {
                    // Renderers that are already shadows-only are not recorded, since there is
                    // nothing to put back.
                    if (mr.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                    {
                        shadowOnly.Add(mr); shadowOnlyWas.Add(mr.shadowCastingMode);
                        mr.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                }
                else { mr.enabled = false; switchedOff.Add(mr); }
            }
            HiddenCount = switchedOff.Count; ShadowOnlyCount = shadowOnly.Count;
        }

        private void Restore()
        {
            // This does nothing unless Apply ran, so callers can invoke it before any change
            // without checking.
            if (!applied) return;
            applied = false;
            for (int i = 0; i < switchedOff.Count; ++i)
                if (switchedOff[i] != null) switchedOff[i].enabled = true;
            for (int i = 0; i < shadowOnly.Count; ++i)
                if (shadowOnly[i] != null) shadowOnly[i].shadowCastingMode = shadowOnlyWas[i];
            switchedOff.Clear(); shadowOnly.Clear(); shadowOnlyWas.Clear(); HiddenCount = ShadowOnlyCount = 0;
        }
    }
}
