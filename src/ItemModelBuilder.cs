using System.Collections.Generic;
using UnityEngine;

namespace TigerPlates
{
    /// <summary>
    /// Builds the crate's display objects: a copy of an item prefab's visible meshes,
    /// scaled to a target size, and a procedural plate mesh.
    /// </summary>
    internal static class ItemModelBuilder
    {
        /// <summary>
        /// The plate as a mesh, unit diameter: the profile below swept around the up
        /// axis in 40 segments, with the surface at y = 0.03. Built once and shared by
        /// every plate.
        /// </summary>
        private static Mesh _plateMesh;
        /// <summary>
        /// Points run from the centre top out over the rim and back under the base to the centre,
        /// so consecutive points form the surface bands in order.
        /// </summary>
        private static readonly Vector2[] PlateProfile =
        {
            new Vector2(0f, PlateSurfaceY),
            new Vector2(0.39f, PlateSurfaceY),
            new Vector2(0.46f, 0.055f),
            new Vector2(0.50f, 0.062f),
            new Vector2(0.50f, 0.05f),
            new Vector2(0.44f, 0.015f),
            new Vector2(0.40f, 0f),
            new Vector2(0f, 0f),
        };
        /// <summary>Unit-plate surface height.</summary>
        private const float PlateSurfaceY = 0.03f;

        /// <summary>
        /// Copies the visible meshes of `itemName`'s prefab under a new holder object,
        /// centred horizontally on `parent` and resting on `baseY`, scaled so that the
        /// largest extent (the largest horizontal extent when flattened) equals `size`.
        /// Returns the scaled height, or -1 when the prefab has no visual.
        /// </summary>
        /// <param name="parent">Parent for the holder object.</param>
        /// <param name="size">Target size, metres, across the largest extent.</param>
        /// <param name="baseY">Local y of the visual's bottom.</param>
        /// <param name="flatten">When true, orient so the thinnest dimension points up.</param>
        public static float Build(string itemName, Transform parent, float size, float baseY = 0f, bool flatten = false)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            if (!prefab) return -1f;

            var root = prefab.transform;
            // Renderers of LODs beyond the first are left out
            var lodExcluded = new HashSet<Renderer>();
            foreach (var g in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = g.GetLODs();
                // Index 0 is the most detailed LOD; all later LODs are collected so only one copy
                // of each model is drawn.
                for (int li = 1; li < lods.Length; li++)
                    foreach (var r in lods[li].renderers)
                        if (r) lodExcluded.Add(r);
            }

            var pivot = new GameObject("model_" + itemName).transform;
            pivot.SetParent(parent, false);

            // Meshes are placed relative to the prefab root, so the prefab's own world position
            // and rotation do not shift the copy.
            Matrix4x4 rootInv = root.worldToLocalMatrix;
            bool any = false;
            Bounds baked = default;

            // Copies one mesh into the holder in the prefab root's space and grows
            // the baked bounds by its corners.
            void AddMesh(Transform src, Mesh mesh, Material[] mats)
            {
                // Combines every parent transform between the root and this mesh, so nested
                // offsets and scales are kept.
                Matrix4x4 local = rootInv * src.localToWorldMatrix;

                var go = new GameObject(src.name) { layer = parent.gameObject.layer };
                var xf = go.transform;
                xf.SetParent(pivot, false);
                xf.localPosition = local.GetColumn(3);
                xf.localRotation = local.rotation;
                // lossyScale cannot represent shear from non-uniform parent scales, so such
                // children can come out slightly distorted.
                xf.localScale = local.lossyScale;

                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterials = mats;

                Bounds mb = mesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // All eight box corners are transformed because a rotated box's extremes are
                    // not its min and max corners.
                    Vector3 lp = local.MultiplyPoint3x4(Corner(mb, c));
                    // The first corner seeds the bounds; starting from the default box would
                    // wrongly include the origin.
                    if (!any) { baked = new Bounds(lp, Vector3.zero); any = true; }
                    else baked.Encapsulate(lp);
                }
            }

            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mr = mf.GetComponent<MeshRenderer>();
                if (!(mr && mf.sharedMesh && !lodExcluded.Contains(mr) && ActiveChain(mf.transform, root))) continue;
                AddMesh(mf.transform, mf.sharedMesh, mr.sharedMaterials);
            }
            // Skinned renderers contribute their shared mesh as is
            foreach (var skr in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The bind-pose mesh is copied without bones, so the copy shows the rest pose.
                if (!(skr.sharedMesh && !lodExcluded.Contains(skr) && ActiveChain(skr.transform, root))) continue;
                AddMesh(skr.transform, skr.sharedMesh, skr.sharedMaterials);
            }

            if (!any) { Object.Destroy(pivot.gameObject); return -1f; }

            Quaternion rot = Quaternion.identity;
            if (flatten)
            {
                var e = baked.size;
                // Ties favour x, then y stays up; the 90 degree turn puts the thin axis vertical.
                if (e.x < e.y && e.x <= e.z)       rot = Quaternion.Euler(0f, 0f, 90f); // x thinnest -> turned to vertical
                else if (e.z < e.y && e.z < e.x)  rot = Quaternion.Euler(90f, 0f, 0f); // z thinnest -> turned to vertical
            }

            // The baked box is re-bounded after rotation so size and centre are measured in the
            // parent's axes.
            var eb = new Bounds(rot * Corner(baked, 0), Vector3.zero);
            for (int c = 1; c < 8; c++) eb.Encapsulate(rot * Corner(baked, c));
            // When flattened only the footprint matters, so a thin item fills the plate's width
            // rather than its height.
            float ext = flatten ? Mathf.Max(eb.size.x, eb.size.z) : Mathf.Max(eb.size.x, Mathf.Max(eb.size.y, eb.size.z));
            // A near-zero extent would give a huge or infinite scale.
            if (ext < 1e-4f)
            {
                Object.Destroy(pivot.gameObject);
                return -1f;
            }

            float scale = size / ext;
            pivot.localRotation = rot;
            pivot.localScale = Vector3.one * scale;
            // Scaled centre is shifted to the origin horizontally and the bottom lifted to baseY.
            // Example: size 0.2, ext 0.4 gives scale 0.5; bottom at -0.1 becomes baseY + 0.05.
            pivot.localPosition = new Vector3(-eb.center.x * scale, baseY - eb.min.y * scale, -eb.center.z * scale);
            return eb.size.y * scale;
        }

        /// <summary>
        /// The plate mesh scaled to `diameter`, dish up, sitting on the parent's
        /// origin. The mesh is shared by every plate and never mutated. Returns
        /// the surface height (<see cref="PlateSurfaceY"/> scaled by `diameter`).
        /// </summary>
        public static float BuildPlate(Transform parent, float diameter, Material material)
        {
            // Lazily built once; every plate shares this mesh, so it must never be edited through
            // a MeshFilter.
            if (_plateMesh == null) _plateMesh = MakePlateMesh();
            var go = new GameObject("plate") { layer = parent.gameObject.layer };
            var tr = go.transform;
            tr.SetParent(parent, false);
            tr.localScale = Vector3.one * diameter;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _plateMesh;
            var mr = go.AddComponent<MeshRenderer>();
            // Without a material the renderer keeps Unity's default.
            if (material) mr.sharedMaterial = material;
            return PlateSurfaceY * diameter;
        }

        /// <summary>
        /// The profile swept around the up axis, one band of quads per profile section.
        /// Each band has its own vertices, with the normal perpendicular to the section,
        /// so the edges between sections stay sharp.
        /// </summary>
        private static Mesh MakePlateMesh()
        {
            const int n = 40;
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int p = 0; p < PlateProfile.Length - 1; p++)
            {
                Vector2 a = PlateProfile[p], b = PlateProfile[p + 1];
                Vector2 seg = (b - a).normalized;
                // Rotating the section direction by 90 degrees points outward for this profile's
                // winding.
                Vector2 outward = new Vector2(-seg.y, seg.x); // perpendicular to the band (CCW section)
                int baseV = verts.Count;
                // A duplicated seam ring lets the UVs wrap without stretching across one column.
                for (int i = 0; i <= n; i++) // i == n repeats the first ring to close the band
                {
                    float th = i * (Mathf.PI * 2f) / n, c = Mathf.Cos(th), s = Mathf.Sin(th);
                    foreach (var q in new[] { a, b })
                    {
                        verts.Add(new Vector3(q.x * c, q.y, q.x * s));
                        // Each band gets its own vertices so neighbouring sections do not average
                        // normals and round the rim.
                        norms.Add(new Vector3(outward.x * c, outward.y, outward.x * s).normalized);
                        // Planar mapping seen from above.
                        uvs.Add(new Vector2(q.x * c + 0.5f, q.x * s + 0.5f));
                    }
                }
                for (int i = 0; i < n; i++)
                {
                    int o = baseV + i * 2;
                    Tri(verts, norms, tris, o, o + 1, o + 2);
                    Tri(verts, norms, tris, o + 2, o + 1, o + 3);
                }
            }
            var mesh = new Mesh { name = "tigerplate" };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Adds one triangle, wound so that its face points along the summed vertex
        /// normals; degenerate triangles (at the axis, where r = 0) are dropped.
        /// </summary>
        private static void Tri(List<Vector3> v, List<Vector3> n, List<int> tris, int i0, int i1, int i2)
        {
            Vector3 raw = Vector3.Cross(v[i1] - v[i0], v[i2] - v[i0]);
            // Quads touching r = 0 collapse into zero-area triangles at the axis; those are
            // skipped.
            if (raw.sqrMagnitude < 1e-12f) return;
            Vector3 want = n[i0] + n[i1] + n[i2];
            // Winding is chosen from the normals, so face direction does not depend on the
            // profile's order.
            if (Vector3.Dot(raw, want) >= 0f) { tris.Add(i0); tris.Add(i1); tris.Add(i2); }
            else { tris.Add(i0); tris.Add(i2); tris.Add(i1); }
        }

        private static Vector3 Corner(Bounds b, int i)
        {
            // Bits 0, 1 and 2 of i pick the min or max side in x, y and z; i from 0 to 7 covers
            // all corners.
            return b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        }

        /// <summary>True when t and every parent up to and including root is active.</summary>
        private static bool ActiveChain(Transform t, Transform root)
        {
            for (; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                // Stops at the root so the prefab's own parents, if any, are ignored.
                if (t == root) break;
            }
            return true;
        }
    }
}
