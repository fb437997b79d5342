using System;
using System.Collections.Generic;
using System.Linq;
using Crest;
using UnityEngine;

namespace EconomyOverhaul;

/// Each hull's data from the table: its size, buoyancy, depth on the water, lanterns, cargo spot, fittings and
/// ranges. What the table leaves out is read from the ship instead.
internal static class HullData
{
    /// <summary>
    /// Built once on first use and kept; lanterns, fits and ranges are filled in the same pass, so
    /// read them only after calling Rows().
    /// </summary>
    private static Dictionary<int, HullRow> rows;
    private static int[] hulls;

    /// Every hull in the table by number, with its lanterns, fittings and ranges indexed alongside.
    private static Dictionary<int, HullRow> Rows()
    {
        if (rows is not null) return rows;
        var all = new Dictionary<int, HullRow>();
        // Cleared before each build so a build that threw partway leaves no entries behind when
        // the next call starts over.
        lanterns.Clear();
        fits.Clear();
        ranges.Clear();
        foreach (var row in Content.Hulls())
        {
            // A hull number listed twice keeps its last row and last lanterns; its fittings come
            // from the last row that has any.
            all[row.Number] = row;
            lanterns[row.Number] = row.Places.Where(p => p.Kind == "lantern")
                .Select(p => new Vector3(p.V[0], p.V[1], p.V[2])).ToArray();
            var spots = row.Places.Where(p => p.Kind == "fit")
                .Select(p => F(p.Name, p.V[0], p.V[1], p.V[2] != 0, p.V[3], p.V[4])).ToArray();
            // Hulls without fittings get no entry, so FitOf returns null for them.
            if (spots.Length > 0) fits[row.Number] = spots;
            foreach (var r in row.Places.Where(p => p.Kind == "range"))
                ranges[row.Number + " " + r.Name] = new Vector2(r.V[0], r.V[1]);
        }

        // Cached only after every row is read, so a row that throws leaves the cache empty and the
        // next call rebuilds.
        return rows = all;
    }

    internal static HullRow Row(int hull) => Rows().TryGetValue(hull, out var r) ? r : null;

    /// All hulls in the table; a mod's hulls only where the mod is live and a fleet uses them.
    internal static int[] Hulls => hulls ??= Content.Hulls()
        .Where(h => h.Mod.Length == 0 || Content.Live(h)
            && TraderEntry.FleetDefinitions.Current.Any(d => d.Hulls.Contains(h.Number)))
        .Select(h => h.Number).ToArray();

    /// <summary>
    /// NaN marks a value the table left out; until ReadFromShip fills it in, it reads as 0.
    /// </summary>
    private static float Value(float v) => float.IsNaN(v) ? 0 : v;

    internal static float Draft(int hull) => Row(hull) is { } r ? Value(r.Draft) : 0;
    internal static float ForceMultiplier(int hull) => Row(hull) is { } r ? Value(r.Force) : 0;
    internal static Vector2 Size(int hull) =>
        Row(hull) is { } r ? new Vector2(Value(r.Length), Value(r.Beam)) : Vector2.zero;

    internal static Vector3[] Lanterns(int hull)
    {
        Rows();
        // A copy, so callers can't change the cached lanterns; an unknown hull gives an empty
        // array.
        return lanterns.TryGetValue(hull, out var l) ? (Vector3[])l.Clone() : [];
    }

    internal static bool HasCargo(int hull) => Row(hull) is { } r && r.Places.Any(p => p.Kind == "cargo");

    /// <summary>
    /// Only the first cargo spot counts. Zero also means "none", so check HasCargo first.
    /// </summary>
    internal static Vector3 Cargo(int hull) =>
        Row(hull)?.Places.FirstOrDefault(x => x.Kind == "cargo") is { } p
            ? new Vector3(p.V[0], p.V[1], p.V[2]) : Vector3.zero;

    internal static bool Cabin(int hull) => Row(hull) is { } r && r.Cabin;
    /// <summary>
    /// A hull missing from the table falls back to class 1, pool 2 and lantern item 110.
    /// </summary>
    internal static int Class(int hull) => Row(hull)?.Class ?? 1;
    internal static int Pool(int hull) => Row(hull)?.Pool ?? 2;
    internal static int LanternItem(int hull) => Row(hull)?.Lantern ?? 110;

    /// Where the wheel stands, or nothing where the table has none.
    internal static Vector3? Helm(int hull) => Row(hull)?.Helm is { } h ? new Vector3(h[0], h[1], h[2]) : null;

    internal sealed class Fit
    {
        internal string Mesh;
        internal float W, L;
        internal bool Across;
        internal float X, Z;
    }

    private static readonly Dictionary<int, Vector3[]> lanterns = new();
    private static readonly Dictionary<int, Fit[]> fits = new();
    private static readonly Dictionary<string, Vector2> ranges = new();

    private static Fit F(string mesh, float w, float l, bool across, float x, float z) =>
        new() { Mesh = mesh, W = w, L = l, Across = across, X = x, Z = z };

    /// A mast's range, where the table has one.
    internal static bool Range(int hull, string mast, out Vector2 range)
    {
        Rows();
        return ranges.TryGetValue(hull + " " + mast, out range);
    }

    /// The fitting on this hull with this mesh and about this size, where the table has one.
    internal static Fit FitOf(int hull, string mesh, float w, float l)
    {
        Rows();
        return fits.TryGetValue(hull, out var all)
            ? all.FirstOrDefault(f => f.Mesh == mesh && Math.Abs(f.W - w) < 0.03f && Math.Abs(f.L - l) < 0.03f)
            : null;
    }

    /// Reads from the ship whatever the table left out for this hull, and keeps what was read.
    internal static bool ReadFromShip(int hull, PurchasableBoat boat)
    {
        var r = Row(hull);
        if (r is null) return false;
        // With all four values known, no ship is needed and boat may be null.
        if (!float.IsNaN(r.Length) && !float.IsNaN(r.Beam) && !float.IsNaN(r.Draft) && !float.IsNaN(r.Force))
            return true;
        if (!boat)
        {
            Plugin.Log?.LogWarning("Visible traders: hull " + r.Key + " not found in the scene.");
            return false;
        }

        var t = boat.transform;
        var body = boat.GetComponent<Rigidbody>();
        var probes = boat.GetComponent<BoatProbes>();
        // Buoyancy points are required even when only the size is missing, since the draft may
        // need them too.
        if (!body || !probes || probes._forcePoints == null || probes._forcePoints.Length == 0)
        {
            Plugin.Log?.LogWarning("Visible traders: hull " + r.Key + " not drawn: its ship has no body or"
                + " buoyancy on its root to read its size from.");
            return false;
        }

        // Colliders under the sails are left out of the hull's size.
        var rigging = t.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
        var skipped = 0;
        if (float.IsNaN(r.Length) || float.IsNaN(r.Beam))
        {
            // If no collider gives a point, fore stays below aft and the check below stops the
            // read.
            float lo = float.MaxValue, hi = float.MinValue, aft = float.MaxValue, fore = float.MinValue;
            var pts = new List<Vector3>();
            foreach (var c in t.GetComponentsInChildren<Collider>(true))
            {
                // Only enabled, solid colliders that are active under the root and move with the
                // ship's own body count.
                if (c.isTrigger || !c.enabled || !TraderHulls.ActiveUnder(c.transform, t)
                    || c.GetComponentInParent<Rigidbody>() != body
                    || rigging.Any(s => c.transform.IsChildOf(s)))
                    continue;
                pts.Clear();
                Corners(c, t, pts);
                if (pts.Count == 0) continue;
                // Colliders reaching farther than this from the root are skipped.
                if (pts.Any(p => p.magnitude > 100)) { skipped++; continue; }
                foreach (var p in pts)
                {
                    lo = Mathf.Min(lo, p.x);
                    hi = Mathf.Max(hi, p.x);
                    aft = Mathf.Min(aft, p.z);
                    fore = Mathf.Max(fore, p.z);
                }
            }

            if (fore < aft)
            {
                Plugin.Log?.LogWarning("Visible traders: hull " + r.Key + " not drawn: no solid collider on its ship"
                    + " to read its size from.");
                return false;
            }

            // Length is the spread along the root's local z and beam the spread along x. Both are
            // written into the row, so every later call for this hull reuses them.
            if (float.IsNaN(r.Length)) r.Length = fore - aft;
            if (float.IsNaN(r.Beam)) r.Beam = hi - lo;
        }

        if (float.IsNaN(r.Force)) r.Force = probes._forceMultiplier;
        // The depth the ship rides at, from its mass and its buoyancy points.
        if (float.IsNaN(r.Draft))
            r.Draft = (float)Rules.FloatHeight(body.mass, probes._forceMultiplier,
                probes._forcePoints.Select(p => (double)p._offsetPosition.y).ToList(),
                probes._forcePoints.Select(p => (double)p._weight).ToList(),
                Fields.Get<Vector3>(probes, "_centerOfMass").y,
                probes.transform.lossyScale.y);
        Plugin.Log?.LogInfo("Visible traders: hull " + r.Key + " read from its ship: "
            + r.Length.ToString("F2") + " x " + r.Beam.ToString("F2") + " m, root " + r.Draft.ToString("F2")
            + " m over the water, buoyancy " + r.Force.ToString("F2") + " (colliders farther than "
            + "100 m skipped: " + skipped + ").");
        // A NaN draft returns false and stays NaN, so the next call tries again; the other values
        // read so far are kept.
        return !float.IsNaN(r.Draft);
    }

    /// <summary>
    /// Adds the collider's points to into, in the root's local space.
    /// </summary>
    private static void Corners(Collider c, Transform root, List<Vector3> into)
    {
        Vector3 center, half;
        switch (c)
        {
            case BoxCollider b: center = b.center; half = b.size * 0.5f; break;
            case CapsuleCollider k:
                center = k.center;
                half = new Vector3(k.radius, k.radius, k.radius);
                // The axis the capsule runs along gets half its height, but never less than the
                // radius.
                half[k.direction] = Mathf.Max(k.radius, k.height * 0.5f);
                break;
            case SphereCollider s: center = s.center; half = Vector3.one * s.radius; break;
            // A readable mesh gives its own vertices; otherwise the corners of its bounds are used.
            case MeshCollider m when m.sharedMesh && m.sharedMesh.isReadable:
                foreach (var v in m.sharedMesh.vertices) into.Add(root.InverseTransformPoint(c.transform.TransformPoint(v)));
                return;
            case MeshCollider m when m.sharedMesh: center = m.sharedMesh.bounds.center; half = m.sharedMesh.bounds.extents; break;
            // Other collider kinds add no points and are skipped.
            default: return;
        }

        // Each bit of i picks a side on one axis: i = 5 (binary 101) gives +x, -y, +z.
        for (var i = 0; i < 8; i++)
            into.Add(root.InverseTransformPoint(c.transform.TransformPoint(center + new Vector3(
                (i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y,
                (i & 4) == 0 ? -half.z : half.z))));
    }
}
