/*
 * Finds which way a sail's cloth faces, places hull lanterns onto the boat's masts, and builds a
 * trader hull template. ReadFace and LanternsOnMasts each also give back text saying how the
 * result was found. Geometry is moved into the rig's or hull's own frame before it is stored or
 * passed to Rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace EconomyOverhaul
{
    internal static partial class TraderHulls
    {
        /// <summary>
        /// Sets rig.Face from the cloth mesh's overall normal. It appends to why either the angle
        /// between that normal and the rig's force axis, or the reason no normal could be found.
        /// </summary>
        private static void ReadFace(SailRig rig, System.Text.StringBuilder why)
        {
            Cloth cloth = rig.T.GetComponentInChildren<Cloth>(true);
            SkinnedMeshRenderer smr = cloth ? cloth.GetComponent<SkinnedMeshRenderer>() : null;
            Mesh mesh = smr ? smr.sharedMesh : null;
            string fail = !cloth ? "no cloth" : !mesh ? "no mesh" : !mesh.isReadable ? "mesh not readable" : null;
            if (fail == null)
            {
                Vector3[] v = mesh.vertices;
                int[] tris = mesh.triangles;
                Func<int, Vector3> Tri = w => Vector3.Cross(v[tris[w + 1]] - v[tris[w]], v[tris[w + 2]] - v[tris[w]]);
                Vector3 component = Vector3.zero;
                // The largest triangle's cross product decides which side counts as the front, so
                // triangles wound the other way are not added against it.
                for (int w = 0; w + 2 < tris.Length; w += 3) { Vector3 c = Tri(w); if (c.sqrMagnitude > component.sqrMagnitude) component = c; }
                Vector3 sum = Vector3.zero; float len = 0f;
                for (int w = 0; w + 2 < tris.Length; w += 3) { Vector3 c = Tri(w); if (Vector3.Dot(c, component) > 0f) { sum += c; len += c.magnitude; } }
                // Length of the summed normal over the sum of the lengths: 1 for a flat sheet, and
                // about 0.71 for two equal triangles at right angles. Below 0.5 the cloth is too
                // curved to give a face.
                float flat = len > 1e-6f ? sum.magnitude / len : 0f;
                if (flat < 0.5f) fail = "flat " + flat.ToString("F2");
                else
                {
                    Transform[] bones = smr.bones;
                    Matrix4x4[] binds = mesh.bindposes;
                    int b = smr.rootBone ? Array.IndexOf(bones, smr.rootBone) : -1;
                    // With no usable root bone, fall back to bone 0, or to the renderer's own
                    // transform when there are no bones or bind poses.
                    if (b < 0 || b >= binds.Length) b = binds.Length != 0 && bones.Length != 0 && bones[0] ? 0 : -1;
                    Matrix4x4 s = b >= 0 ? bones[b].localToWorldMatrix * binds[b] : smr.transform.localToWorldMatrix;
                    // The inverse transpose keeps normals from tilting under non-uniform scale in
                    // the bind matrix.
                    Vector3 n = s.inverse.transpose.MultiplyVector(sum).normalized;
                    rig.Face = (Quaternion.Inverse(rig.T.rotation) * n).normalized;
                    Vector3 force = rig.Yard ? rig.T.right : rig.T.up;
                    // Abs makes a sail facing either way along the axis read as 0 degrees.
                    why.Append(rig.T.name + " " + (Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Vector3.Dot(n, force)))) * Mathf.Rad2Deg).ToString("F0") + " off its force axis (flat " + flat.ToString("F2") + ", " + (b >= 0 ? "bone " + bones[b].name : "its own transform") + ")");
                    return;
                }
            }
            // Reached only on failure, and rig.Face is left as it was.
            why.Append(rig.T.name + " its force axis (" + fail + ")");
        }

        // Base point and up direction of each active mast that carries more than staysails, in the hull's own
        // frame. Stays, bowsprits and extensions are left out. A mast that leans only slightly is followed.
        private static Vector3[] LanternsOnMasts(PurchasableBoat boat, int hull, out string why)
        {
            Transform root = boat.transform;
            BoatRefs refs = boat.GetComponent<BoatRefs>();
            List<Mast> masts = (refs ? refs.masts : new Mast[0]).Where(m =>
                m && m.gameObject.activeInHierarchy && !m.onlyStaysails &&
                m.name.IndexOf("stay", StringComparison.OrdinalIgnoreCase) < 0 &&
                m.name.IndexOf("bowsprit", StringComparison.OrdinalIgnoreCase) < 0 &&
                m.name.IndexOf("extension", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            List<double[]> geom = masts.Select(m =>
            {
                Vector3 b = root.InverseTransformPoint(m.transform.position);
                Vector3 up = root.InverseTransformDirection(m.transform.up);
                if (up.y < 0.7f) up = Vector3.up;  // a mast that heels over is still taken as vertical
                return new double[] { b.x, b.y, b.z, up.x, up.y, up.z };
            }).ToList();
            // Lanterns become x,y,z arrays and masts become base-then-up arrays for Rules to
            // match.
            Vector3[] at = Rules.LanternsOnMasts(HullData.Lanterns(hull).Select(v => new double[] { v.x, v.y, v.z }).ToList(), geom)
                .Select(a => new Vector3((float)a[0], (float)a[1], (float)a[2])).ToArray();
            why = " on " + string.Join(", ", masts.Select(m => m.name).ToArray()) + " at " + string.Join(" ", at.Select(v => v.ToString("F2")).ToArray());
            return at;
        }

        private static HullTemplate MakeTemplate(int hull, string plan)
        {
            // Uses the hull's original data and the trader key for this plan and hull.
            return MakeTemplate(Original(hull), hull, plan, Rules.TraderKey(plan, hull), null);
        }
    }
}
