using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using BepInEx.Bootstrap;
using Debug = UnityEngine.Debug;

namespace EconomyOverhaul
{
    internal static class OasisPath
    {
        // The trail the office in Oasis needs: a path of cobblestones painted onto the island's
        // own terrain, from the office door, with the grass under the stone taken off. The paint
        // lives in memory only and is put back (ground and grass) by PutBack.

        // Oasis House Fix's plugin guid.
        private const string OhfGuid = "com.alsatra.sailwind.oasishousefix";

        // The grass taken off one detail layer.
        internal sealed class GrassCut
        {
            internal int Layer;
            internal int X, Y, W, H;
            internal int[,] Orig;      // density before, W x H, row by row
            internal bool[,] Cleared;  // the cells this patch took off: the ground under the stone
        }

        internal sealed class Painted
        {
            internal Terrain T;
            internal TerrainData D;
            internal TerrainLayer Layer;
            internal int Index;       // the channel painted
            internal int Res;         // the grid the painting ran on
            internal int X, Y, W, H;  // the rectangle on the grid
            internal int Sand;        // the terrain's sand layer's channel (no matching channel: -1)
            internal int Cells;
            internal int Tufts;       // grass tufted off the stone
            internal bool Added;      // added to the terrain's layer set (else it was already there)
            internal bool FromJ;      // painted from J's place rather than the office door
            internal float[,,] Orig;  // the rectangle as the game gave it
            internal float[,,] Done;  // the rectangle as the patch set it
            internal readonly List<GrassCut> Grass = new List<GrassCut>();
        }

        internal static int House => WharfSpots.OasisHouse;
        internal static Painted Now => painted;

        private static Painted painted;
        private static void Warn(string what)
        {
            // Each distinct text is logged once; said is never cleared here.
            if (said.Add(what)) Plugin.Log.LogWarning($"Trade office: Oasis's path: {what}");
        }
        private static void Once(string what)
        {
            if (said.Add(what)) Plugin.Log.LogInfo($"Trade office: Oasis's path: {what}");
        }
        private static readonly HashSet<string> said = new HashSet<string>();
        private static string Ms(double ms) => ms.ToString("F1", CultureInfo.InvariantCulture) + " ms";

        // The path's centre line in world space: the island's points through its transform.
        internal static List<Vector2> Line(Transform island, bool fromJ)
        {
            var world = new List<Vector2>();
            float[] line = Rules.OasisPathLine;
            // The values are read as x, z pairs in the island's local space; an odd trailing value
            // is ignored.
            for (int i = 0; i + 1 < line.Length; i += 2)
            {
                Vector3 p = island.TransformPoint(new Vector3(line[i], 0, line[i + 1]));
                world.Add(new Vector2(p.x, p.z));
            }
            // From J, the line is handed to Rules.PathFrom with 32.4 m, the distance the paint log
            // reports along the line.
            return fromJ ? Rules.PathFrom(world, 32.4f) : world;
        }

        // The terrain the path is painted on: the one in the island whose extent holds the point.
        private static Terrain terrain;
        private static Terrain TerrainOf(Transform island, Vector2 at)
        {
            // The cached terrain is reused only while it still sits under this island.
            if (terrain && terrain.transform.IsChildOf(island)) return terrain;
            terrain = null;
            foreach (var t in island.GetComponentsInChildren<Terrain>(true))
            {
                // The extent, not a world collider: it is a heightfield, and it spans its own xz.
                if (!t || !t.terrainData) continue;
                var o = t.GetPosition(); var s = t.terrainData.size;
                // at.y carries world z, because the line is kept in xz.
                if (at.x >= o.x && at.x <= o.x + s.x && at.y >= o.z && at.y <= o.z + s.z)
                    return terrain = t;
            }
            return null;
        }

        // The cobblestone, chosen by its name among the game's terrain layers. More than one
        // loaded object can carry it, so the one the most terrains use is taken.
        private static TerrainLayer layer;
        private static bool layerLooked;

        // Oasis House Fix's record of its own paint (its private _pathsDone), looked up once.
        private static FieldInfo ohfDone;
        private static bool ohfLooked;

        private static BepInEx.BaseUnityPlugin Ohf()
        {
            return Chainloader.PluginInfos.TryGetValue(OhfGuid, out var i) && i != null ? i.Instance : null;
        }

        // One config entry's value by section and key, null when the entry is not there.
        private static object OhfConfig(BepInEx.BaseUnityPlugin o, string section, string key)
        {
            foreach (var e in o.Config)
                if (e.Key.Section == section && e.Key.Key == key)
                    return e.Value.BoxedValue;
            return null;
        }

        // OHF's state, read live at use: whether it paints Oasis's ground at all, and whether
        // it also lays its roads round the house.
        internal static void OhfState(out bool paints, out bool roads)
        {
            paints = roads = false;
            var o = Ohf();
            if (!o) return;
            // Only an explicit false turns the mod off; a missing entry or one that is not a bool
            // counts as on.
            if (OhfConfig(o, "General", "Enabled") is bool en && !en) return;
            // Either of these puts its dirt on Oasis's ground: the dirt drive and paths, or
            // the firmer dirt roads' strength.
            bool drive = false, dirtRoad = false, known;
            // known is true only when the entry is a bool and true; drive takes its value along
            // the way.
            known = OhfConfig(o, "Grounds", "Dirt drive and paths") is bool d && (drive = d);
            bool knownRoad = OhfConfig(o, "Grounds", "Dirt roads round the house") is bool dr && (dirtRoad = dr);
            // The strength counts only when it is stored as a float; anything else reads as 0, and
            // a level of 0.01 or less counts as off.
            float level = OhfConfig(o, "Grounds", "Firmer dirt roads on Oasis (0 to 1)") is float f ? f : 0f;
            paints = known || level > 0.01f;
            roads = known && dirtRoad;
        }

        // Whether OHF has confirmed its paint of this terrain data; a version without the
        // record is not waited for.
        private static bool OhfPainted(BepInEx.BaseUnityPlugin o, TerrainData d)
        {
            if (!ohfLooked)
            {
                ohfLooked = true;
                ohfDone = AccessTools.Field(o.GetType(), "_pathsDone");
            }
            if (ohfDone == null)
            {
                Warn("Oasis House Fix's record of its own paint (_pathsDone) is not in this version; the path is painted without waiting for it");
                return true;
            }
            // OHF's record is compared by reference, so only its push to this very data object
            // counts.
            return ReferenceEquals(ohfDone.GetValue(o), d);
        }

        private static TerrainLayer Layer()
        {
            if (layerLooked) return layer;
            layerLooked = true;

            var all = Resources.FindObjectsOfTypeAll<TerrainLayer>()
                .Where(l => l && ((Object)l).name == "Cobblestone Chaotic Red").ToList();
            if (all.Count > 1)
            {
                // Shared asset instances are the same object in every terrain that uses them, so
                // the terrains' own arrays decide which copy is the game's.
                var datas = Resources.FindObjectsOfTypeAll<TerrainData>()
                    .Where(d => d && d.terrainLayers != null).ToList();
                all = all
                    .OrderByDescending(l => datas.Count(d => d.terrainLayers.Contains(l)))
                    .ToList();
            }
            layer = all.FirstOrDefault();
            if (!layer) Warn("the game's \"Cobblestone Chaotic Red\" terrain layer was not found; no path");
            return layer;
        }

        // A paint given up on for this build, so it is not retried every frame.
        private static bool gaveUp;

        // Called every frame while the office is open: paints the path once, on the island's
        // terrain, after Oasis House Fix's own paint of that ground when it paints.
        internal static void Tick(Transform island)
        {
            if (gaveUp || !island) return;
            try
            {
                var line = Line(island, false);
                var t = TerrainOf(island, line[0]);
                if (!t)
                {
                    Warn("no terrain under the office door; no path");
                    return;
                }
                var d = t.terrainData;
                if (painted != null)
                {
                    if (painted.D == d) return;
                    // The terrain was rebuilt under us (its data replaced with a fresh copy): the
                    // new one carries none of it, so paint again on it.
                    Plugin.Log.LogInfo("Trade office: Oasis's path: the terrain's data changed since the paint; painted again on the new data.");
                    painted = null;
                }
                // Painting while OHF's paint of this same ground is in flight loses it, so wait
                // for its confirmed push first -- or paint straight away when its paint is off.
                OhfState(out bool ohfPaints, out bool ohfRoads);
                var ohf = ohfPaints ? Ohf() : null;
                if (ohf && !OhfPainted(ohf, d)) { Once("waiting for Oasis House Fix's paint of Oasis's ground (the path is painted after it)"); return; }
                var l = Layer();
                if (!l) { gaveUp = true; return; }
                // A coarse paint grid is made finer first.
                if (d.alphamapResolution < 1024) { Finer(d); return; }
                // Once the grid is fine enough, any earlier job is dropped.
                fine = null;
                // The terrain was found from the door end; the painted line starts from J when OHF
                // lays its roads.
                Paint(t, d, l, Line(island, ohfRoads), ohfRoads);
            }
            catch (Exception ex)
            {
                gaveUp = true;
                fine = null;
                Warn($"not painted: {ex}");
                // A failure inside the put-back is swallowed so that it cannot hide the first
                // exception, which has already been logged.
                try { PutBack(); } catch { }
                // PutBack sets gaveUp back to false, so it is set again here; otherwise the failed
                // paint would be retried every frame.
                gaveUp = true;
            }
        }

        // The terrain's paint grid is made twice as fine: the finer grid is worked out on a
        // worker thread, and set on the main thread once it is done.
        private static FineJob fine;
        private sealed class FineJob
        {
            internal TerrainData D;
            internal int From;
            internal double ReadMs;
            internal Stopwatch Clock;
            internal volatile float[,,] Done;
            internal volatile string Error;
        }

        private static void Finer(TerrainData d)
        {
            var w = fine;
            // A job counts only for the same data and the resolution it started from; otherwise a
            // new job replaces it, and the old thread's result is never read.
            if (w != null && w.D == d && w.From == d.alphamapResolution)
            {
                if (w.Error != null) { fine = null; gaveUp = true; Warn($"the paint grid could not be made finer ({w.Error}); no path"); return; }
                var finer = w.Done;
                if (finer == null) return;                         // the worker is still at the cells
                fine = null;
                // The finer grid was worked out with the old channel count, so it is thrown away
                // and the next frame reads the grid again.
                if (finer.GetLength(2) != d.alphamapLayers) return; // the layer set changed underneath the job
                double threadMs = w.Clock.Elapsed.TotalMilliseconds;
                var mainSw = Stopwatch.StartNew();
                int was = w.From, to = was * 2;
                d.alphamapResolution = to;
                // The engine may not keep the value asked for, and the finer array only fits a
                // grid of exactly twice the size.
                if (d.alphamapResolution != to)
                {
                    gaveUp = true;
                    Warn($"the paint grid stayed {d.alphamapResolution} when set to {to}; no path");
                    return;
                }
                d.SetAlphamaps(0, 0, finer);                       // the whole grid
                Plugin.Log.LogInfo($"Trade office: Oasis's path: the ground's paint grid made {to} " +
                    $"(from {was}, {(d.size.x / to).ToString("F2", CultureInfo.InvariantCulture)} m a cell; no other mod had): " +
                    $"read {Ms(w.ReadMs)}, worked out on a thread in {Ms(threadMs)}, " +
                    $"written in {Ms(mainSw.Elapsed.TotalMilliseconds)} in one frame.");
                return;
            }
            int res = d.alphamapResolution;
            var sw = Stopwatch.StartNew();
            // The cells are read here on the main thread; the worker only touches the copied
            // array.
            var now = d.GetAlphamaps(0, 0, res, res);
            var job = new FineJob { D = d, From = res, ReadMs = sw.Elapsed.TotalMilliseconds,
                Clock = Stopwatch.StartNew() };
            fine = job;
            var thread = new Thread(() =>
            {
                try { job.Done = Rules.FinerGrid(now); }
                catch (Exception ex) { job.Error = ex.Message; }
            })
            { IsBackground = true, Name = "EconomyOverhaul Oasis paint grid", Priority = System.Threading.ThreadPriority.BelowNormal };
            thread.Start();
        }

        // The path's rectangle on a grid, padded by two cells and clamped to it.
        private static void Rect(Terrain t, int res, List<Vector2> line,
            out int x0, out int y0, out int w, out int h)
        {
            var pos = t.GetPosition(); var size = t.terrainData.size;
            // Cell size in metres per axis; for example, 1000 m over 1024 cells is about 0.98 m.
            float cell = size.x / res, cellZ = size.z / res;
            float pad = 1.8f;
            float wx0 = line.Min(q => q.x) - pad, wx1 = line.Max(q => q.x) + pad;
            float wz0 = line.Min(q => q.y) - pad, wz1 = line.Max(q => q.y) + pad;
            // The 1.8 m pad plus two more cells, clamped into the grid, so w and h are always at
            // least 1.
            x0 = Mathf.Clamp(Mathf.FloorToInt((wx0 - pos.x) / cell) - 2, 0, res - 1);
            y0 = Mathf.Clamp(Mathf.FloorToInt((wz0 - pos.z) / cellZ) - 2, 0, res - 1);
            int x1 = Mathf.Clamp(Mathf.FloorToInt((wx1 - pos.x) / cell) + 2, 0, res - 1);
            int y1 = Mathf.Clamp(Mathf.FloorToInt((wz1 - pos.z) / cellZ) + 2, 0, res - 1);
            w = x1 - x0 + 1; h = y1 - y0 + 1;
        }

        private static void Paint(Terrain t, TerrainData d, TerrainLayer l, List<Vector2> line, bool fromJ)
        {
            var sw = Stopwatch.StartNew();
            // Missing layers are treated as an empty set.
            var layers = d.terrainLayers ?? new TerrainLayer[0];
            var p = new Painted
            {
                T = t, D = d, Layer = l, FromJ = fromJ, Res = d.alphamapResolution,
                Sand = Array.FindIndex(layers, x => x && x.name.IndexOf("sand",
                    StringComparison.OrdinalIgnoreCase) >= 0),
            };
            Rect(t, p.Res, line, out p.X, out p.Y, out p.W, out p.H);
            p.Index = Array.IndexOf(layers, l);
            if (p.Index < 0)
            {
                // An appended layer becomes the last channel.
                d.terrainLayers = layers.Concat(new[] { l }).ToArray();
                p.Index = d.terrainLayers.Length - 1;
                p.Added = true;
            }
            try
            {
                p.Orig = d.GetAlphamaps(p.X, p.Y, p.W, p.H);
                // p.Orig stays as read for the put-back; only the copy is painted.
                var mix = (float[,,])p.Orig.Clone();
                var pos = t.GetPosition();
                float cell = d.size.x / p.Res, cellZ = d.size.z / p.Res;
                for (int y = 0; y < p.H; y++)
                    for (int x = 0; x < p.W; x++)
                        if (Rules.PaintCell(mix, y, x, p.Index, Rules.PathWeight(Rules.PathDistance(line,
                            pos.x + (p.X + x + 0.5f) * cell, pos.z + (p.Y + y + 0.5f) * cellZ))))
                            p.Cells++;
                d.SetAlphamaps(p.X, p.Y, mix);
            }
            catch
            {
                // The added layer is taken back off only while it is still the sole extra one, so
                // a layer appended since by something else is kept.
                if (p.Added && d.terrainLayers.Length == layers.Length + 1) d.terrainLayers = layers;
                throw;
            }
            // Read back after the write rather than kept from mix, so PutBack compares against
            // what the terrain returns.
            p.Done = d.GetAlphamaps(p.X, p.Y, p.W, p.H);
            // painted is set before the grass is cut, so if GrassOff throws, Tick's catch runs
            // PutBack and the ground still comes back.
            painted = p;
            double gatherMs = sw.Elapsed.TotalMilliseconds;
            p.Tufts = GrassOff(p, line);
            Plugin.Log.LogInfo($"Trade office: Oasis's path painted ({(fromJ
                ? $"P2, from J, {32.4f.ToString("F1", CultureInfo.InvariantCulture)} m along the line, after Oasis House Fix's road"
                : "P1, from the office door")}): " +
                $"'{((Object)l).name}' {(p.Added ? "added as" : "already")} layer {p.Index + 1} of " +
                $"{d.alphamapLayers} on '{((Object)d).name}' (grid {p.Res}), {p.Cells} cells in a " +
                $"{p.W} x {p.H} rectangle in {Ms(gatherMs)}, {p.Tufts} grass tufts off; in all " +
                $"{Ms(sw.Elapsed.TotalMilliseconds)}. In memory only.");
        }

        // The grass under the stone is taken off: every detail layer over the patch's rectangle,
        // only where the path's weight is over 0.45. What was taken is recorded for the put-back.
        private static int GrassOff(Painted p, List<Vector2> line)
        {
            var d = p.D;
            int dw = d.detailWidth, dh = d.detailHeight, n = d.detailPrototypes?.Length ?? 0;
            if (dw <= 0 || dh <= 0 || n == 0) return 0;
            var pos = p.T.GetPosition(); var size = d.size;
            float cellX = size.x / dw, cellZ = size.z / dh;
            float cell = size.x / p.Res, cellZ2 = size.z / p.Res;
            // The detail grid can differ from the paint grid, so the rectangle is converted: with
            // paint 1024 and detail 512 over the same size, p.X = 100 gives x0 = 50.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(p.X * cell / cellX), 0, dw - 1);
            int y0 = Mathf.Clamp(Mathf.FloorToInt(p.Y * cellZ2 / cellZ), 0, dh - 1);
            // Clamped to at least one cell past the start, so w and h are never zero.
            int x1 = Mathf.Clamp(Mathf.CeilToInt((p.X + p.W) * cell / cellX), x0 + 1, dw);
            int y1 = Mathf.Clamp(Mathf.CeilToInt((p.Y + p.H) * cellZ2 / cellZ), y0 + 1, dh);
            int w = x1 - x0, h = y1 - y0;
            // A single mark array is shared by every layer's GrassCut and is not changed after
            // this loop.
            var mark = new bool[h, w];
            bool any = false;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (Rules.PathWeight(Rules.PathDistance(line, pos.x + (x0 + x + 0.5f) * cellX,
                        pos.z + (y0 + y + 0.5f) * cellZ)) > 0.45f) { mark[y, x] = true; any = true; }
            if (!any) return 0;
            int taken = 0;
            for (int l = 0; l < n; l++)
            {
                var now = d.GetDetailLayer(x0, y0, w, h, l);   // the game's numbers, not the boolean view
                // Copied before zeroing, so that the put-back has the counts as the game had them.
                var orig = (int[,])now.Clone();
                bool off = false;
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        if (mark[y, x] && now[y, x] != 0) { taken += now[y, x]; now[y, x] = 0; off = true; }
                if (off)
                {
                    d.SetDetailLayer(x0, y0, l, now);
                    p.Grass.Add(new GrassCut { Layer = l, X = x0, Y = y0, W = w, H = h, Orig = orig, Cleared = mark });
                }
            }
            return taken;
        }

        // The paint undone: the ground and the grass given back.
        internal static void PutBack()
        {
            fine = null;
            // Cleared so that a later Tick may paint again after a put-back.
            gaveUp = false;
            // Cleared before any work, so a throw further on cannot lead to a second put-back of
            // the same paint.
            var p = painted; painted = null;
            // Nothing is done when there was no paint, or when its terrain data has been
            // destroyed.
            if (p == null || !p.D) return;
            var sw = Stopwatch.StartNew();
            var d = p.D;
            var layers = d.terrainLayers ?? new TerrainLayer[0];
            int at = Array.IndexOf(layers, p.Layer);
            int channels = d.alphamapLayers;
            int res = d.alphamapResolution;
            // The recorded arrays assume the same channel layout; if the layer has moved or the
            // count has changed, writing them back would land in the wrong channels.
            if (at != p.Index || channels != p.Orig.GetLength(2))
            {
                Warn($"the terrain's layers changed since the paint ({layers.Length} now, the path's at {at + 1} of them); " +
                    "the path is left until the game restarts");
                return;
            }
            // A cell changed since the paint is only given back its share when the layer's weight
            // there is above what it was by more than a byte step (any amount when the layer was added).
            float limit = p.Added ? 0f : 1f / 255f;
            var shares = new float[channels];
            // For a layer the paint added, every bit of it left in a cell is handed to the other
            // channels in their present proportions, so the channel can go away empty.
            void Leave(float[,,] mix, int y, int x)
            {
                if (mix[y, x, at] <= 0f) return;           // nothing to give back
                for (int j = 0; j < channels; j++) shares[j] = j == at ? 0f : mix[y, x, j];
                Rules.TakeOff(mix, y, x, at, 0f, shares);
            }
            int macro = 0, rebuilt = 0;
            if (res == p.Res)
            {
                var mix = d.GetAlphamaps(p.X, p.Y, p.W, p.H);
                for (int y = 0; y < p.H; y++)
                    for (int x = 0; x < p.W; x++)
                    {
                        // A cell every channel of which is within half a byte step (0.5/255, about
                        // 0.002) of what the paint left is taken as untouched since, and gets its
                        // whole original mix back.
                        bool alone = true;
                        for (int j = 0; j < channels && alone; j++)
                            if (Math.Abs(mix[y, x, j] - p.Done[y, x, j]) > 0.5f / 255f) alone = false;
                        if (alone)
                        {
                            bool changed = false;
                            for (int j = 0; j < channels; j++)
                            {
                                if (mix[y, x, j] != p.Orig[y, x, j]) changed = true;
                                mix[y, x, j] = p.Orig[y, x, j];
                            }
                            // macro counts only the cells where the paint had actually changed
                            // something.
                            if (changed) macro++;
                        }
                        else if (mix[y, x, at] > p.Orig[y, x, at] + limit)
                        {
                            for (int j = 0; j < channels; j++) shares[j] = p.Orig[y, x, j];
                            Rules.TakeOff(mix, y, x, at, p.Orig[y, x, at], shares);
                            rebuilt++;
                        }
                        if (p.Added) Leave(mix, y, x);             // the layer leaves with the terrain
                    }
                d.SetAlphamaps(p.X, p.Y, mix);
            }
            else if (res > p.Res && res % p.Res == 0)
            {
                // The grid has grown by a whole factor since the paint, for example 512 to 1024
                // gives k = 2, so the old rectangle starting at p.X = 100 starts at 200 now.
                int k = res / p.Res, x0 = p.X * k, y0 = p.Y * k;
                // Clamped so the scaled rectangle stays inside the grid.
                int rw = Math.Min(p.W * k, res - x0), rh = Math.Min(p.H * k, res - y0);
                var mix = d.GetAlphamaps(x0, y0, rw, rh);
                for (int y = 0; y < rh; y++)
                    for (int x = 0; x < rw; x++)
                    {
                        // A cell's share comes from blending the recorded values at the four
                        // cells of the old grid around its centre (bilinear); a cell outside the
                        // recorded rectangle keeps what it has.
                        float by = (y0 + y + 0.5f) / k - 0.5f, bx = (x0 + x + 0.5f) / k - 0.5f;
                        int qy = Mathf.Clamp(Mathf.FloorToInt(by), 0, p.Res - 1);
                        int qy2 = Math.Min(p.Res - 1, qy + 1);
                        int qx = Mathf.Clamp(Mathf.FloorToInt(bx), 0, p.Res - 1);
                        int qx2 = Math.Min(p.Res - 1, qx + 1);
                        // All four old cells must lie inside the recorded rectangle, because
                        // p.Orig holds nothing outside it.
                        if (qy >= p.Y && qy2 < p.Y + p.H && qx >= p.X && qx2 < p.X + p.W)
                        {
                            float fy = Mathf.Clamp01(by - qy), fx = Mathf.Clamp01(bx - qx);
                            for (int j = 0; j < channels; j++)
                                shares[j] = (1f - fx) * (1f - fy) * p.Orig[qy - p.Y, qx - p.X, j]
                                    + fx * (1f - fy) * p.Orig[qy - p.Y, qx2 - p.X, j]
                                    + (1f - fx) * fy * p.Orig[qy2 - p.Y, qx - p.X, j]
                                    + fx * fy * p.Orig[qy2 - p.Y, qx2 - p.X, j];
                            if (mix[y, x, at] > shares[at] + limit)
                            { Rules.TakeOff(mix, y, x, at, shares[at], shares); rebuilt++; }
                        }
                        if (p.Added) Leave(mix, y, x);             // the layer leaves with the terrain
                    }
                d.SetAlphamaps(x0, y0, mix);
            }
            else
            {
                Warn($"the paint grid went from {p.Res} to {res} since the paint; the path is left until the game restarts");
                return;
            }
            int back = GrassBack(p, out int skipped);
            string alsoLeft = "";
            if (p.Added)
            {
                // The layer is removed only while it is still the last one; removing it from the
                // middle would shift the channels of every layer after it.
                if (at == layers.Length - 1)
                { d.terrainLayers = layers.Take(at).ToArray(); alsoLeft = "; its layer taken off"; }
                else alsoLeft = "; its layer left on Oasis's terrain, empty (another layer was added after it)";
            }
            Plugin.Log.LogInfo($"Trade office: Oasis's path put back " +
                (res == p.Res ? $"at its grid ({res}): {macro} cells still as painted copied back, " +
                    $"{rebuilt} changed since given their share back"
                    : $"by position (the grid {p.Res} then, {res} now): {rebuilt} cells given their share back") +
                $"; grass {back} of {p.Tufts} tufts back ({skipped} left: grass back since, or another " +
                $"mod's road there now){alsoLeft}; in {Ms(sw.Elapsed.TotalMilliseconds)}.");
        }

        // The grass given back: every tuft the paint took that is still empty, unless another
        // mod's road (more sand than before) is under it now.
        private static int GrassBack(Painted p, out int skipped)
        {
            skipped = 0;
            if (p.Grass.Count == 0) return 0;
            var d = p.D;
            int res = d.alphamapResolution;
            int back = 0;
            // kd is 0 when the grid is no longer a whole multiple of the painted one; now then
            // stays null and Road is always false.
            int kd = res % p.Res == 0 ? res / p.Res : 0;
            var o = p.T ? p.T.GetPosition() : Vector3.zero;
            var s = d.size;
            float[,,] now = null;
            int sx = p.X * kd, sy = p.Y * kd;
            int sw = Math.Min(p.W * kd, res - sx), sh = Math.Min(p.H * kd, res - sy);
            bool Road(float wx, float wz)
            {
                if (now == null) return false;
                // q and r index the current grid's read, while qq and rr index p.Orig on the grid
                // as it was painted.
                int q = Mathf.Clamp(Mathf.FloorToInt((wx - o.x) / (s.x / res)) - sx, 0, sw - 1);
                int r = Mathf.Clamp(Mathf.FloorToInt((wz - o.z) / (s.z / res)) - sy, 0, sh - 1);
                int qq = Mathf.Clamp(Mathf.FloorToInt((wx - o.x) / (s.x / p.Res)) - p.X, 0, p.W - 1);
                int rr = Mathf.Clamp(Mathf.FloorToInt((wz - o.z) / (s.z / p.Res)) - p.Y, 0, p.H - 1);
                // A road here means the sand weight has risen by more than 0.1 since the paint.
                return now[r, q, p.Sand] - p.Orig[rr, qq, p.Sand] > 0.1f;
            }
            // Read only when there is a sand channel, the grid is a whole multiple and the terrain
            // still exists.
            if (p.Sand >= 0 && kd > 0 && p.T) now = d.GetAlphamaps(sx, sy, sw, sh);
            float fx = s.x / d.detailWidth, fz = s.z / d.detailHeight;
            foreach (var c in p.Grass)
            {
                // Read live, so that grass planted since the paint is kept.
                var tufts = d.GetDetailLayer(c.X, c.Y, c.W, c.H, c.Layer);
                bool put = false;
                for (int y = 0; y < c.H; y++)
                    for (int x = 0; x < c.W; x++)
                        if (c.Cleared[y, x] && c.Orig[y, x] != 0)
                        {
                            // Grass back since, or another mod's road there now: left.
                            if (tufts[y, x] != 0 ||
                                Road(o.x + (c.X + x + 0.5f) * fx, o.z + (c.Y + y + 0.5f) * fz))
                            { skipped += c.Orig[y, x]; continue; }
                            tufts[y, x] = c.Orig[y, x];
                            back += c.Orig[y, x];
                            put = true;
                        }
                if (put) d.SetDetailLayer(c.X, c.Y, c.Layer, tufts);
            }
            return back;
        }

        // Whether a point stands on the painted stone.
        internal static bool OnStone(Vector3 at)
        {
            var p = painted;
            // p.Done and the rectangle are valid only while the terrain holds the same data on the
            // same grid.
            if (p == null || !p.T || p.T.terrainData != p.D || p.D.alphamapResolution != p.Res) return false;
            var o = p.T.GetPosition(); var s = p.D.size;
            // World position to a cell on the painted grid, relative to the rectangle; points
            // outside it fall out below.
            int x = Mathf.FloorToInt((at.x - o.x) / s.x * p.Res) - p.X;
            int y = Mathf.FloorToInt((at.z - o.z) / s.z * p.Res) - p.Y;
            // A cell counts as stone where the painted weight is at least 0.5.
            return x >= 0 && y >= 0 && x < p.W && y < p.H && p.Done[y, x, p.Index] >= 0.5f;
        }

        internal static bool Any => painted != null;
    }

    [HarmonyPatch(typeof(FootstepsAudio), "Update")]
    internal static class FootstepsStonePatch
    {
        // On the stone, the sand steps are swapped for the stone steps for the frame, and put
        // back before the next one.
        private static FootstepsAudio swapped;
        private static AudioClip[] sand;
        private static bool swappedNow;

        private static void Prefix(FootstepsAudio __instance,
            AudioClip[] ___stoneSteps, ref AudioClip[] ___sandSteps)
        {
            // Any swap still in place from an earlier call is undone before this frame decides.
            Restore();
            if (!OasisPath.Any || !__instance || !OasisPath.OnStone(__instance.transform.position)) return;
            if (___stoneSteps == null || ___stoneSteps.Length == 0) return;
            // The instance's own sand array is kept before it is overwritten through the ref, so
            // Restore can put it back.
            if (!ReferenceEquals(sand, ___sandSteps)) sand = ___sandSteps;
            if (!ReferenceEquals(swapped, __instance)) swapped = __instance;
            swappedNow = true;
            // Written through the ref into the instance's field, so the stone steps play for this
            // Update only.
            ___sandSteps = ___stoneSteps;
        }

        private static Exception Finalizer(Exception __exception)
        {
            // The exception is returned unchanged, so it still propagates after the restore.
            Restore();   // also after a throw, so a caught exception cannot strand a swap
            return __exception;
        }

        private static void Restore()
        {
            if (!swappedNow) return;
            // When the instance has been destroyed, nothing is written back, but the flag is still
            // cleared.
            if (swapped) Fields.Set(swapped, "sandSteps", sand);
            swappedNow = false;
        }
    }
}
