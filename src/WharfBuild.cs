/*
 * Builds a trade office's wharf on an island and takes it down again. Build either makes a
 * grotto's low docks, stair copy, cut quay wall, removed wall stone and platform, or copies the
 * island's dock piece to each recorded pose; then it drops exactly doubled parts and adds the
 * table, ladders, lamps and goods areas under one root object. Game meshes and colliders swapped
 * out are recorded on the Wharf so RestoreWall, RestoreFence and DropBuilt can put them back.
 * Embedded meshes, the paint and the ladder source are cached in static fields and shared by every
 * wharf. A failed build destroys its root, undoes the swaps and waits 30 seconds before the next
 * try.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using cakeslice;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    internal static class WharfBuild
    {
        /// <summary>
        /// Embedded quay wall mesh, loaded once for every wharf; RestoreWall compares a component's
        /// sharedMesh with it to tell whether the swap is still in place.
        /// </summary>
        static Mesh wallCut;
        /// <summary>
        /// Embedded scenery mesh without the wall stone, shared and compared in the same way by
        /// RestoreFence.
        /// </summary>
        static Mesh combinedCut;
        /// <summary>
        /// Exactly two meshes, the deck board at index 0 and the pole at index 1; reloaded when the
        /// array is null or either mesh has been destroyed.
        /// </summary>
        static Mesh[] dockMeshes;
        static Material dockPaint;
        /// <summary>
        /// Mesh and materials taken from a ladder already loaded in a scene; the game owns them, so
        /// they are shared and never set up here.
        /// </summary>
        static Mesh ladderMesh;
        static Material[] ladderMats;
        static Mesh platformMesh;

        // The wharf: in the grotto, embedded low docks, the cave's stair copied
        // from its scene (the quay wall behind it cut, the wall stone taken away,
        // a platform at the stair's top); elsewhere, copies of the island's dock
        // piece. Then goods areas, one table, the ladders and the lamps.
        internal static void Build(OfficeWharves.Wharf w)
        {
            // After a failure RetryAt is set 30 seconds ahead, so calls before then return with
            // nothing built. Unscaled time keeps the wait the same when the game's time scale
            // changes.
            if (Time.unscaledTime < w.RetryAt)
            {
                return;
            }
            var house = w.House;
            // Created before the try so the catch can destroy it, and every piece made below with
            // it.
            var root = new GameObject("trade office wharf " + house);
            root.transform.SetParent(w.Island, false);
            try
            {
                // groups holds one list of deck pieces per part kind (Low in the grotto, Cross and
                // Stem elsewhere) and goes to the goods areas and the piece count; walk holds ramp
                // and boardwalk pieces, which are only checked for doubles.
                var groups = new List<List<GameObject>>();
                var walk = new List<GameObject>();
                var pieces = 0;
                if (WharfSpots.Kind(house) == "grotto")
                {
                    groups.Add(WharfSpots.Of(house, WharfPart.Low).Select((WharfPose p) =>
                        MakeDock(root.transform, p, "trade office wharf low " + p.Index)).ToList());
                    // Looked up once: the found stair is both the source of the copy and the
                    // condition for cutting the wall, taking the stone and adding the platform.
                    var built = Stair(house);
                    if (built && WharfSpots.TryGet(house, WharfPart.Stair, out var at))
                    {
                        Copy(built, root.transform, at, "trade office wharf stair");
                    }
                    else
                    {
                        OfficeWharves.Warn(house,
                            "the cave's stair not found in its scene; the low pier stands without it, the quay wall whole");
                    }
                    // These three run whenever a stair was found, even if no Stair pose let it be
                    // copied. Each has its own try, so one failing leaves the others, and the wall
                    // and stone are put back on their own failure so no half swap stays.
                    if (built)
                    {
                        try { CutWall(w); }
                        catch (Exception e)
                        {
                            RestoreWall(w);
                            OfficeWharves.Warn(house, "the quay wall not cut: " + e.Message);
                        }
                        try { TakeFence(w); }
                        catch (Exception e)
                        {
                            RestoreFence(w);
                            OfficeWharves.Warn(house, "the warm wall behind the gap not taken away: " + e.Message);
                        }
                        try { MakePlatform(root.transform, house); }
                        catch (Exception e)
                        {
                            OfficeWharves.Warn(house, "no platform at the stair's top: " + e.Message);
                        }
                    }
                }
                else
                {
                    // A missing dock piece throws, which sends the whole build to the catch below:
                    // root destroyed, retry in 30 seconds.
                    var source = Source(w);
                    if (!source)
                    {
                        throw new InvalidOperationException("the island's dock piece " + WharfSpots.PiecePath(house) + " not found");
                    }
                    // Each part kind is its own group, its copies named by the lower-case part and
                    // pose index, for example "trade office wharf cross 0".
                    foreach (var part in new[] { WharfPart.Cross, WharfPart.Stem })
                    {
                        groups.Add(WharfSpots.Of(house, part).Select((WharfPose p) =>
                            Copy(source, root.transform, p, "trade office wharf " + part.ToString().ToLowerInvariant() + " " + p.Index)).ToList());
                    }
                    foreach (var pose in WharfSpots.Of(house, WharfPart.Ramp))
                    {
                        walk.Add(Copy(source, root.transform, pose, "trade office wharf ramp"));
                    }
                    foreach (var pose in WharfSpots.Of(house, WharfPart.Walk))
                    {
                        walk.Add(Copy(source, root.transform, pose, "trade office wharf walk " + pose.Index));
                    }
                }
                // Runs after every piece is placed, because doubles are found by world position,
                // rotation and scale.
                DropDoubled(w, groups.SelectMany(g => g).Concat(walk));
                // Counts pier pieces in groups only; ramp and boardwalk copies are not included.
                pieces = groups.Sum(g => g.Count);
                MakeTable(w, root.transform);
                // Ladders and lamps are optional: their failure only warns. Lamps are dropped on
                // failure so a partial set isn't left standing.
                try { MakeLadders(w, root.transform); }
                catch (Exception e) { OfficeWharves.Warn(house, "no ladder: " + e.Message); }
                try { WharfLamps.MakeLamps(w); }
                catch (Exception e)
                {
                    WharfLamps.DropLamps(w);
                    OfficeWharves.Warn(house, "no lamps: " + e.Message);
                }
                WharfGoods.MakeAreas(w, root.transform, groups);
                // Set only after every step above returned, so a Wharf with Built set holds a
                // finished wharf.
                w.Built = root;
                w.BuiltAt = Time.unscaledTime;
                // The area figure is the sum of each area's size.x times size.z; the lamp count is
                // 0 when Lamps is null.
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(house) + "'s wharf built: " + pieces + " deck pieces, " + w.Areas.Length + " cargo areas (" + w.Areas.Sum(a => a.size.x * a.size.z).ToString("F0") + " m²), " + (w.Lamps != null ? w.Lamps.Count : 0) + " lamp parts" + (WharfSpots.Of(house, WharfPart.Walk).Length > 0 ? ", the boardwalk" : "") + ".");
            }
            catch (Exception ex)
            {
                // Destroy is deferred to the end of the frame, but the root and all its pieces go
                // with it. Each restore below has its own empty catch so one failing doesn't stop
                // the others or the warning.
                UnityEngine.Object.Destroy(root);
                w.Areas = null;
                w.Origins = null;
                w.RetryAt = Time.unscaledTime + 30f;
                try { RestoreWall(w); } catch { }
                try { RestoreFence(w); } catch { }
                try { WharfLamps.DropLamps(w); } catch { }
                OfficeWharves.Warn(house, "not built: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes everything Build does plus the yard. Each restore checks its own recorded fields,
        /// so a wharf with nothing recorded only gets its fields cleared.
        /// </summary>
        internal static void DropBuilt(OfficeWharves.Wharf w)
        {
            WharfYard.DropYard(w);
            RestoreWall(w);
            RestoreFence(w);
            WharfLamps.DropLamps(w);
            if (w.Built) UnityEngine.Object.Destroy(w.Built);
            w.Built = null;
            w.Areas = null;
            w.Origins = null;
        }

        // The quay wall behind the stair: its mesh and collider swapped for the
        // embedded cut one, but only when the mesh is the game's as known (name,
        // vertices and bounds verified, the collider sharing it).
        static void CutWall(OfficeWharves.Wharf w)
        {
            // Path relative to the island transform, not the scene root.
            var obj = w.Island.Find("island cave church town/Cube.022");
            var filter = obj ? obj.GetComponent<MeshFilter>() : null;
            var col = obj ? obj.GetComponent<MeshCollider>() : null;
            var game = filter ? filter.sharedMesh : null;
            // The collider must share the filter's mesh, otherwise drawing and collision would
            // disagree after the swap; WallMatches checks name, vertex count and bounds against
            // known values.
            if (!game || !col || col.sharedMesh != game || !WharfSpots.WallMatches(game.name, game.vertexCount, game.bounds.center, game.bounds.size))
            {
                OfficeWharves.Warn(w.House, "the quay wall (island cave church town/Cube.022) isn't the game's as the wharf knows it"
                    + (game ? " (" + game.name + ", " + game.vertexCount + " vertices)" : "") + "; it stays whole and the stair ends at it");
                return;
            }
            // Loaded on first use; tangents recalculated for normal-mapped shading, and
            // HideAndDontSave keeps it out of the hierarchy and from being unloaded with a scene.
            if (!wallCut)
            {
                wallCut = WoodEntry.ObjMesh.Load("EconomyOverhaul.Data.grotto_wall.obj", "trade office wharf quay wall");
                wallCut.RecalculateTangents();
                wallCut.hideFlags = HideFlags.HideAndDontSave;
            }
            // The originals are recorded before the swap so RestoreWall can put them back.
            w.WallFilter = filter;
            w.WallCollider = col;
            w.WallGame = game;
            filter.sharedMesh = wallCut;
            col.sharedMesh = wallCut;
        }

        /// <summary>
        /// Puts the game mesh back only where the component still holds the cut mesh, so a mesh
        /// changed since by something else is left. Fields are cleared either way, making a second
        /// call do nothing.
        /// </summary>
        internal static void RestoreWall(OfficeWharves.Wharf w)
        {
            if (w.WallGame)
            {
                if (w.WallFilter && w.WallFilter.sharedMesh == wallCut) w.WallFilter.sharedMesh = w.WallGame;
                if (w.WallCollider && w.WallCollider.sharedMesh == wallCut) w.WallCollider.sharedMesh = w.WallGame;
            }
            w.WallFilter = null;
            w.WallCollider = null;
            w.WallGame = null;
        }

        // The wall stone behind the gap: its box collider switched off and the
        // scenery's combined mesh swapped for the embedded one without it. A
        // scene that doesn't match (place, vertices or bounds) stays as is.
        static void TakeFence(OfficeWharves.Wharf w)
        {
            // An unloaded scene returns without a warning and without recording anything, so
            // RestoreFence has nothing to undo.
            var scene = OfficeCarts.IslandScene(OfficeWharves.SceneIndex(w.House));
            if (!scene.isLoaded)
            {
                return;
            }
            var scenery = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "scenery");
            var fence = scenery ? scenery.transform.Find("fence stone (7)") : null;
            var box = fence ? fence.GetComponent<BoxCollider>() : null;
            var drawing = scenery ? scenery.transform.Find("_mesh combiner ( buildings_A_paint/New Game Object") : null;
            var filter = drawing ? drawing.GetComponent<MeshFilter>() : null;
            var game = filter ? filter.sharedMesh : null;
            // The stone's position plus the scenery's lag, in island-local coordinates, is what
            // FenceMatches checks against; without a stone or island it is zero.
            var place = fence && w.Island ? w.Island.InverseTransformPoint(fence.position + WharfLamps.SceneryLag(scenery.transform)) : Vector3.zero;
            if (!box || !game || !WharfSpots.FenceMatches(place, game.vertexCount, game.bounds.center, game.bounds.size))
            {
                OfficeWharves.Warn(w.House, "the warm wall behind the gap (scenery/fence stone (7)) or its drawing isn't the game's as the wharf knows it"
                    + (game ? " (" + game.vertexCount + " vertices)" : "") + "; it stays");
                return;
            }
            if (!combinedCut)
            {
                combinedCut = WoodEntry.ObjMesh.Load("EconomyOverhaul.Data.grotto_scenery_a.obj", "trade office wharf grotto scenery");
                combinedCut.RecalculateTangents();
                combinedCut.hideFlags = HideFlags.HideAndDontSave;
            }
            w.FenceCollider = box;
            w.CombinedFilter = filter;
            w.CombinedGame = game;
            // Disabled rather than destroyed so RestoreFence can switch it back on.
            box.enabled = false;
            filter.sharedMesh = combinedCut;
        }

        internal static void RestoreFence(OfficeWharves.Wharf w)
        {
            // Re-enabled whenever recorded; the mesh is put back only if the filter still holds
            // the cut one.
            if (w.FenceCollider) w.FenceCollider.enabled = true;
            if (w.CombinedGame && w.CombinedFilter && w.CombinedFilter.sharedMesh == combinedCut)
            {
                w.CombinedFilter.sharedMesh = w.CombinedGame;
            }
            w.FenceCollider = null;
            w.CombinedFilter = null;
            w.CombinedGame = null;
        }

        // A part doubled exactly (same mesh, position, rotation and scale) would
        // stand twice, one inside the other. The first kept in each place, the
        // rest destroyed. See Rules.Doubled.
        static void DropDoubled(OfficeWharves.Wharf w, IEnumerable<GameObject> pieces)
        {
            var parts = new List<MeshFilter>();
            foreach (var p in pieces)
            {
                // Only child mesh filters with a renderer are compared, inactive ones included;
                // each piece's own root transform is skipped.
                if (p) parts.AddRange(p.GetComponentsInChildren<MeshFilter>(true).Where(
                    f => f && f.transform != p.transform && f.sharedMesh && f.GetComponent<Renderer>()));
            }
            // Parts match on mesh instance id with world position, rotation and scale;
            // Rules.Doubled returns the indices into parts to drop.
            var drop = Rules.Doubled(
                parts.Select((MeshFilter f) => f.sharedMesh.GetInstanceID()).ToList(),
                parts.Select((MeshFilter f) => f.transform.position).ToList(),
                parts.Select((MeshFilter f) => f.transform.rotation).ToList(),
                parts.Select((MeshFilter f) => f.transform.lossyScale).ToList());
            foreach (var i in drop)
            {
                var g = parts[i].gameObject;
                // Deactivated at once because Destroy only takes effect at the end of the frame.
                g.SetActive(false);
                UnityEngine.Object.Destroy(g);
            }
            if (drop.Count > 0)
            {
                Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(w.House) + "'s wharf: " + drop.Count + " doubled part" + (drop.Count == 1 ? "" : "s") + " of its pier pieces left out ("
                    + string.Join(", ", drop.Select(i => parts[i].name).Distinct().ToArray())
                    + "; one kept in each place).");
            }
        }

        // Copies a scene object to one pose: instantiated under an inactive
        // holder, its outlines removed and its renderers switched on.
        static GameObject Copy(GameObject src, Transform parent, WharfPose pose, string name)
        {
            // The holder is inactive so the copy's components don't wake before its outlines are
            // removed; DestroyImmediate removes them before they ever run.
            var hold = new GameObject("trade office hold");
            hold.SetActive(false);
            var o = UnityEngine.Object.Instantiate(src, hold.transform);
            o.name = name;
            foreach (var outline in o.GetComponentsInChildren<cakeslice.Outline>(true))
            {
                UnityEngine.Object.DestroyImmediate(outline);
            }
            foreach (var rend in o.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers switched on because the source's may be off.
                rend.enabled = true;
            }
            // Still inactive in the hierarchy until Place moves it under the active parent; the
            // then empty holder is destroyed.
            o.SetActive(true);
            OfficeSpots.Place(o.transform, parent, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
            return o;
        }

        // The transform at a path read from an island scene's own root object, null if the scene isn't loaded
        internal static Transform FindInScene(int scene, string path)
        {
            var s = OfficeCarts.IslandScene(scene);
            if (!s.isLoaded || path == null)
            {
                return null;
            }
            // The first segment names a root object; every root with that name is tried, and the
            // first one where the whole path resolves wins, for example "scenery/fence stone (7)".
            var parts = path.Split('/');
            foreach (var r in s.GetRootGameObjects())
            {
                if (r.name != parts[0])
                {
                    continue;
                }
                var t = r.transform;
                for (var i = 1; i < parts.Length && t; i++)
                {
                    t = t.Find(parts[i]);
                }
                if (t)
                {
                    return t;
                }
            }
            return null;
        }

        // The island's dock piece: at its recorded path, else the upright piece
        // of the same mesh and name nearest the wharf's cross.
        static GameObject Source(OfficeWharves.Wharf w)
        {
            var scene = OfficeWharves.SceneIndex(w.House);
            var found = FindInScene(scene, WharfSpots.PiecePath(w.House));
            if (found)
            {
                return found.gameObject;
            }
            var s = OfficeCarts.IslandScene(scene);
            if (!s.isLoaded)
            {
                return null;
            }
            // Candidates are ranked by distance to the Cross pose in world space, or to the island
            // origin when no Cross pose is recorded.
            var near = WharfSpots.TryGet(w.House, WharfPart.Cross, out var end)
                ? w.Island.TransformPoint(end.Position) : w.Island.position;
            var meshName = WharfSpots.PieceMesh(w.House);
            // The mesh name must match and the object name start with it; |forward.y| above 0.995
            // keeps pieces whose forward axis is within about 5.7 degrees of vertical. Nearest by
            // squared distance first.
            var m = (from f in s.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                     where f && f.sharedMesh && f.sharedMesh.name == meshName && f.name.StartsWith(meshName, StringComparison.Ordinal)
                        && Mathf.Abs(f.transform.forward.y) > 0.995f
                     orderby (f.transform.position - near).sqrMagnitude
                     select f).FirstOrDefault();
            if (m)
            {
                OfficeWharves.Warn(w.House, WharfSpots.PiecePath(w.House) + " not found; " + m.name + " copied instead");
            }
            return m ? m.gameObject : null;
        }

        // The cave's stair, by its mesh; the squarest when the scene holds more
        // than one.
        static GameObject Stair(int house)
        {
            var s = OfficeCarts.IslandScene(OfficeWharves.SceneIndex(house));
            if (!s.isLoaded)
            {
                return null;
            }
            // Sorted by |scale.y − scale.x|, smallest first: a stair scaled (1, 1, 1) wins over
            // one scaled (1, 2, 1).
            var m = (from f in s.GetRootGameObjects().SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                     where f && f.sharedMesh && f.sharedMesh.name == "ita_building_3_interior_stairs"
                     orderby Mathf.Abs(f.transform.lossyScale.y - f.transform.lossyScale.x)
                     select f).FirstOrDefault();
            return m ? m.gameObject : null;
        }

        // The low dock: the embedded deck board and its poles in the game's
        // paint, a box collider and the push component on the board, a mesh
        // collider on each pole.
        static GameObject MakeDock(Transform parent, WharfPose pose, string name)
        {
            Material paint;
            // Loading happens before anything is made, and a count other than two throws, which in
            // Build aborts the whole wharf.
            if (dockMeshes == null || dockMeshes.Any(m => !m))
            {
                var meshes = WoodEntry.ObjMesh.LoadAll("EconomyOverhaul.Data.wharf_dock.obj", "trade office wharf dock");
                if (meshes.Count != 2)
                {
                    throw new InvalidOperationException("the embedded dock holds " + meshes.Count + " meshes, not 2");
                }
                foreach (var m in meshes)
                {
                    m.RecalculateTangents();
                    m.hideFlags = HideFlags.HideAndDontSave;
                }
                dockMeshes = meshes.ToArray();
            }
            paint = DockPaint();
            var hold = new GameObject("trade office hold");
            hold.SetActive(false);
            // Board and poles go on layer 14; the board is built under an inactive holder so its
            // push component doesn't wake before it is placed.
            var o = new GameObject(name) { layer = 14 };
            o.transform.SetParent(hold.transform, false);
            o.AddComponent<MeshFilter>().sharedMesh = dockMeshes[0];
            o.AddComponent<MeshRenderer>().sharedMaterial = paint;
            var col = o.AddComponent<BoxCollider>();
            col.size = WharfSpots.DockBox;
            col.center = WharfSpots.DockBoxCentre;
            o.AddComponent<DockPushCol>();
            // One pole per DockPoles entry, each a child at its local offset with a mesh collider
            // on the pole mesh.
            foreach (var p in WharfSpots.DockPoles)
            {
                var pole = new GameObject("dock_poles") { layer = 14 };
                pole.transform.SetParent(o.transform, false);
                pole.transform.localPosition = p;
                pole.AddComponent<MeshFilter>().sharedMesh = dockMeshes[1];
                pole.AddComponent<MeshRenderer>().sharedMaterial = paint;
                pole.AddComponent<MeshCollider>().sharedMesh = dockMeshes[1];
            }
            OfficeSpots.Place(o.transform, parent, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
            return o;
        }

        // The game's own buildings_A_paint material
        static Material DockPaint()
        {
            if (!dockPaint)
            {
                // Searches every loaded material, assets included, and keeps the first with this
                // name. A throw aborts Build when it comes from MakeDock, but only warns when it
                // comes from MakePlatform.
                dockPaint = Resources.FindObjectsOfTypeAll<Material>().FirstOrDefault(m =>
                    m && m.name == "buildings_A_paint");
            }
            if (!dockPaint)
            {
                throw new InvalidOperationException("the game's buildings_A_paint material isn't loaded");
            }
            return dockPaint;
        }

        // A loaded game ladder in a scene, its mesh "ladder" and a wood4
        // material; mesh and materials kept
        static bool LadderSource()
        {
            // The cache is used only while the mesh and every material are still alive.
            if (ladderMesh && ladderMats != null && ladderMats.Length > 0 && ladderMats.All(m => m))
            {
                return true;
            }
            // FindObjectsOfTypeAll also returns prefabs and assets; scene.IsValid limits the
            // search to ladders placed in a scene.
            var f = Resources.FindObjectsOfTypeAll<BoatLadder>()
                .Select(l => l ? l.GetComponent<MeshFilter>() : null)
                .FirstOrDefault(m => m && m.gameObject.scene.IsValid()
                    && m.sharedMesh && m.sharedMesh.name == "ladder" && m.GetComponent<MeshRenderer>()
                    && m.GetComponent<MeshRenderer>().sharedMaterials.Any(
                        mt => mt && mt.name.StartsWith("wood4", StringComparison.Ordinal)));
            if (!f)
            {
                return false;
            }
            ladderMesh = f.sharedMesh;
            ladderMats = f.GetComponent<MeshRenderer>().sharedMaterials;
            return true;
        }

        // One ladder copy per pose; the one of index 0 carries the trigger over
        // all copies' span and the climbing, the others get outlines it lights.
        static void MakeLadders(OfficeWharves.Wharf w, Transform root)
        {
            // No Ladder poses returns silently; no source ladder warns and builds none.
            var pieces = WharfSpots.Of(w.House, WharfPart.Ladder);
            if (pieces.Length == 0)
            {
                return;
            }
            if (!LadderSource())
            {
                OfficeWharves.Warn(w.House, "no game ladder (ladder in wood4) loaded to copy; the pier stands without its ladder");
                return;
            }
            var all = new List<GameObject>();
            GameObject stand = null;
            foreach (var pose in pieces)
            {
                var o = new GameObject("trade office wharf ladder " + pose.Index);
                OfficeSpots.Place(o.transform, root, pose.Position, pose.Turn, pose.Scale);
                o.AddComponent<MeshFilter>().sharedMesh = ladderMesh;
                o.AddComponent<MeshRenderer>().sharedMaterials = ladderMats;
                all.Add(o);
                // Only the pose of index 0 becomes the climbing ladder; if no pose has index 0 the
                // copies stand with no trigger.
                if (pose.Index == 0)
                {
                    stand = o;
                }
            }
            if (!stand)
            {
                return;
            }
            var lowered = new List<Outline>();
            foreach (var o in all)
            {
                if (o == stand)
                {
                    continue;
                }
                // Added while inactive and disabled before reactivation, so the outline's OnEnable
                // never runs and it stays dark until WharfLadder lights it.
                o.SetActive(false);
                var ol = o.AddComponent<Outline>();
                ol.color = 2;
                ol.enabled = false;
                o.SetActive(true);
                lowered.Add(ol);
            }
            // the axis nearest the vertical, then the thinner of the other two
            // by the mesh's bounds; the third is the ladder's width
            var t = stand.transform;
            var bds = ladderMesh.bounds;
            var s = t.lossyScale;
            var along = 0;
            var best = -1f;
            // For each local axis, |dot| with world up; an upright ladder with local y up gives
            // best close to 1 at along = 1.
            for (var i = 0; i < 3; i++)
            {
                var d = Mathf.Abs(Vector3.Dot(t.TransformDirection(i == 0 ? Vector3.right : (i == 1 ? Vector3.up : Vector3.forward)), Vector3.up));
                if (d > best)
                {
                    best = d;
                    along = i;
                }
            }
            var others = new List<int> { 0, 1, 2 };
            others.Remove(along);
            var thickness = others.OrderBy(a => bds.size[a]).First();
            var width = others[0] != thickness ? others[0] : others[1];
            var outer = new Bounds(bds.center, bds.size);
            foreach (var o in all)
            {
                if (o != stand)
                {
                    // Each other copy's bounds centre is brought into the stand's local space with
                    // the same size, so the box spans every copy along the ladder.
                    outer.Encapsulate(new Bounds(t.InverseTransformPoint(o.transform.TransformPoint(bds.center)), bds.size));
                }
            }
            var size = outer.size;
            // Width and thickness are set in metres from LadderBox and divided by scale, so the
            // world size is fixed: LadderBox.x of 1 with scale 2 gives a local 0.5.
            size[width] = WharfSpots.LadderBox.x / Mathf.Abs(s[width]);
            size[thickness] = WharfSpots.LadderBox.y / Mathf.Abs(s[thickness]);
            var trig = stand.AddComponent<BoxCollider>();
            trig.isTrigger = true;
            trig.center = outer.center;
            trig.size = size;
            var dir = t.TransformDirection(thickness == 0 ? Vector3.right : (thickness == 1 ? Vector3.up : Vector3.forward));
            // Inward points along the thickness axis opposite to the mesh's centre offset on it; a
            // zero offset counts as positive. Flattened to horizontal and zeroed when almost
            // vertical.
            var inward = dir * -Mathf.Sign(bds.center[thickness] == 0f ? 1f : bds.center[thickness]);
            inward.y = 0f;
            var wl = stand.AddComponent<WharfLadder>();
            wl.inward = inward.sqrMagnitude > 1e-6f ? inward.normalized : Vector3.zero;
            wl.lower = lowered.ToArray();
            // Added last, after the trigger and WharfLadder are set.
            stand.AddComponent<BoatLadder>();
        }

        // The platform at the stair's top: the embedded mesh in the game's
        // paint, with its own mesh collider.
        static void MakePlatform(Transform parent, int house)
        {
            // No Platform pose returns without a warning.
            if (!WharfSpots.TryGet(house, WharfPart.Platform, out var pose))
            {
                return;
            }
            if (!platformMesh)
            {
                platformMesh = WoodEntry.ObjMesh.Load("EconomyOverhaul.Data.grotto_platform.obj", "trade office wharf platform");
                platformMesh.RecalculateTangents();
                platformMesh.hideFlags = HideFlags.HideAndDontSave;
            }
            var paint = DockPaint();
            // Made active at the scene root and then placed; its collider uses the same mesh as
            // the drawing.
            var o = new GameObject("trade office wharf platform") { layer = 14 };
            o.AddComponent<MeshFilter>().sharedMesh = platformMesh;
            o.AddComponent<MeshRenderer>().sharedMaterial = paint;
            o.AddComponent<MeshCollider>().sharedMesh = platformMesh;
            OfficeSpots.Place(o.transform, parent, pose.Position, pose.Turn, pose.Scale);
        }

        // The table: the game's prefab 67 in the prefabs directory, stripped to
        // scenery.
        static void MakeTable(OfficeWharves.Wharf w, Transform root)
        {
            var prefabs = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            const int index = 67;
            // Warns and builds no table when the directory is missing, index 67 is out of range or
            // empty, or no Table pose is recorded.
            if (prefabs == null || index >= prefabs.Length || !prefabs[index] || !WharfSpots.TryGet(w.House, WharfPart.Table, out var pose))
            {
                OfficeWharves.Warn(w.House, "no table");
                return;
            }
            var hold = new GameObject("trade office hold");
            hold.SetActive(false);
            // Stripped while still under the inactive holder, so the prefab's components never run
            // before becoming scenery.
            var o = UnityEngine.Object.Instantiate(prefabs[index], hold.transform);
            o.name = "trade office wharf table";
            OfficeSite.StripToScenery(o);
            OfficeSpots.Place(o.transform, root, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
        }
    }
}
