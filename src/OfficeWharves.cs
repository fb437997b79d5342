/*
 * Keeps one wharf per office house in step with the game, driven by repeated calls to Poll. For
 * each house that qualifies, Poll copies mooring cleats onto the island as soon as the island root
 * exists. It builds the deck, table, ladders, lamps and cargo areas when the island's scene is
 * loaded, and adds a shipyard with a keeper and documents while the upgrade is working. The static
 * wharves dictionary, keyed by house, holds a Wharf record for each house; the record keeps what
 * was made and any game mesh, collider or lamp list that was changed, so each change can be
 * undone. Failures are caught per house, logged once through Warn, and retried later through
 * RetryAt and YardRetryAt. Other code reads the result through Standing, Delivers, Place, Goods
 * and AtPort, which look for goods inside the cargo-area triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    // The trade office's wharf: cleats copied from the island's own, a deck
    // of copied or embedded dock pieces with cargo areas over it, a table,
    // ladders and lamps, and, while the office works, a shipyard with its
    // keeper and documents. One root holds the built parts; destroying it
    // drops them all.
    internal static class OfficeWharves
    {
        /// <summary>
        /// Every copied cleat's name starts with this prefix, so MakeCleats can skip its own copies
        /// when it looks for a cleat of the island to copy, and a remake never copies a copy.
        /// </summary>
        internal const string CleatName = "trade office wharf cleat";

        /// <summary>
        /// Houses that take their own branches: Serpent builds rope-post lamps, Oasis puts back and
        /// ticks OasisPath and has path lamps, and Grotto builds a low pier from embedded meshes
        /// with a stair, a cut quay wall and a platform.
        /// </summary>
        const int SerpentHouse = 204;
        const int OasisHouse = 205;
        const int GrottoHouse = 206;

        /// <summary>
        /// Meshes loaded from embedded OBJ resources at most once and shared by every wharf. Each
        /// is checked with Unity's bool test before use, so a destroyed mesh is loaded again.
        /// DontUnloadUnusedAsset keeps them through an unload of unused assets even while no scene
        /// object uses them.
        /// </summary>
        static Mesh wallCut;
        static Mesh combinedCut;
        /// <summary>
        /// Index 0 is the deck mesh and index 1 the pole mesh, as MakeDock uses them; dockPaint,
        /// ladderMesh and ladderMats are game assets found once and cached.
        /// </summary>
        static Mesh[] dockMeshes;
        static Material dockPaint;
        static Mesh ladderMesh;
        static Material[] ladderMats;
        static Mesh platformMesh;

        /// <summary>
        /// One record per house, created by Poll or BuildEarly and removed only by Remove or
        /// RemoveSafe.
        /// </summary>
        static readonly Dictionary<int, Wharf> wharves = new Dictionary<int, Wharf>();
        /// <summary>
        /// Keys are the house number followed directly by the message, so house 205 with "no lamps"
        /// gives "205no lamps". A message that embeds exception text is logged again whenever that
        /// text differs.
        /// </summary>
        static readonly HashSet<string> warned = new HashSet<string>();

        static void Warn(int house, string what)
        {
            // HashSet.Add returns false when the key is already present, so a repeated warning for
            // the same house and text is dropped.
            if (warned.Add(house + what))
                Plugin.Log.LogWarning("Trade office: the " + Pledges.Name(house) + "'s wharf: " + what);
        }

        /// <summary>
        /// Whether a wharf should exist at all. The yard uses the narrower Office.Working test in
        /// Poll, so a wharf can stand with no yard.
        /// </summary>
        internal static bool Standing(int house)
        {
            return Rules.WharfHouse(house) && Office.Live(house) && Office.Has(house, OfficeUpgrade.Wharf);
        }

        /// <summary>
        /// Lazy iterator: the houses are checked when the caller enumerates it, not when it is
        /// called. A standing house whose office has no port is skipped.
        /// </summary>
        internal static IEnumerable<int> StandingPorts()
        {
            foreach (int house in Office.Houses)
            {
                if (!Standing(house))
                    continue;
                Port port = Office.PortOf(house);
                if (port)
                    yield return port.portIndex;
            }
        }

        /// <summary>
        /// True only for a shipyard made here; a null or destroyed yard fails Unity's bool test and
        /// gives false.
        /// </summary>
        internal static bool IsYard(Shipyard yard)
        {
            return yard && wharves.Values.Any(w => w.Yard == yard);
        }

        /// <summary>
        /// Returns a real null both when there is no record and when the documents object has been
        /// destroyed, rather than handing back a destroyed Unity object.
        /// </summary>
        internal static GameObject Documents(int house)
        {
            Wharf w;
            if (!wharves.TryGetValue(house, out w) || !w.Documents)
                return null;
            return w.Documents;
        }

        /// <summary>
        /// The step that moves every wharf along. The order matters: island first, then cleats,
        /// then the built parts by scene load, then the saved-rope mooring, and the yard last,
        /// because the yard is placed under the built root.
        /// </summary>
        internal static void Poll()
        {
            foreach (int house in Office.Houses)
            {
                // Houses that don't qualify for a wharf, or for which Pledges.Find gives false,
                // are left untouched on this call, records included.
                if (!Rules.WharfHouse(house) || !Pledges.Find(house))
                    continue;
                Wharf w;
                wharves.TryGetValue(house, out w);
                // A wharf that should not stand is removed with everything it made; the record
                // goes with it.
                if (!Standing(house))
                {
                    if (w != null)
                        RemoveSafe(w);
                    // The Oasis path is put back on every call while the house isn't standing,
                    // even when no record exists. It has its own try so a failure there only warns
                    // and the loop goes on to the next house.
                    if (house == OasisHouse)
                    {
                        try
                        {
                            OasisPath.PutBack();
                        }
                        catch (Exception e)
                        {
                            Warn(house, "its path not put back: " + e);
                        }
                    }
                    continue;
                }
                // The record is made on demand and the island root is looked up until it is found;
                // until then the house waits for the next call with nothing else done.
                if (w == null)
                    wharves[house] = w = new Wharf { House = house };
                if (!w.Island)
                    w.Island = Office.IslandRoot(house);
                if (!w.Island)
                    continue;
                try
                {
                    // Cleats are remade when the array is missing or any slot holds a destroyed
                    // object; MakeCleats fills only the empty slots, so cleats still alive keep
                    // their ropes.
                    if (w.Cleats == null || w.Cleats.Any(c => !c))
                        MakeCleats(w);
                    // The built parts follow the island's scene: built when it is loaded and
                    // dropped when it is unloaded. Cleats are not touched here.
                    bool loaded = SceneLoaded(house);
                    if (loaded && !w.Built)
                        Build(w);
                    else if (!loaded && w.Built)
                        DropBuilt(w);
                    // For 30 unscaled seconds after a build, loose ropes are moored back to the
                    // cleats. For example, a wharf built at 100 s is checked until 130 s.
                    if (w.Built && Time.unscaledTime < w.BuiltAt + 30f)
                        MoorSaved(w);
                    // The yard is made only while the upgrade works. When it stops working, the
                    // yard is still kept while the player's current shipyard is this one, so it is
                    // not pulled away during use.
                    bool working = w.Built && Office.Working(house, OfficeUpgrade.Wharf);
                    if (working && !w.YardRoot)
                        MakeYard(w);
                    else if (!working && w.YardRoot && !InUse(w))
                        DropYard(w);
                    // The Oasis path ticks against the island only while the wharf is built.
                    if (house == OasisHouse && w.Built)
                        OasisPath.Tick(w.Island);
                }
                catch (Exception e)
                {
                    // One catch covers the whole chain, so an exception skips the later steps for
                    // this house on this call only; Build and MakeYard set their own 30 s retry
                    // times before they throw or catch.
                    Warn(house, "an error; the step is tried again (the yard 30 s later, anything else the next second): " + e);
                }
            }
        }

        /// <summary>
        /// The loop runs over a copy because RemoveSafe removes entries from wharves, and changing
        /// a Dictionary while enumerating it throws.
        /// </summary>
        internal static void RemoveAll()
        {
            foreach (Wharf w in wharves.Values.ToList())
                RemoveSafe(w);
            try
            {
                OasisPath.PutBack();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Trade office: Oasis's path not put back: " + e);
            }
        }

        /// <summary>
        /// Tries the ordered Remove. If that throws, it runs each undo step again in its own try so
        /// one failure can't skip the rest, then destroys the built root and cleats and drops the
        /// record anyway.
        /// </summary>
        static void RemoveSafe(Wharf w)
        {
            try
            {
                Remove(w);
            }
            catch (Exception e)
            {
                try { DropYard(w); } catch { }
                try { RestoreWall(w); } catch { }
                try { RestoreFence(w); } catch { }
                try { DropLamps(w); } catch { }
                if (w.Built)
                    UnityEngine.Object.Destroy(w.Built);
                if (w.Cleats != null)
                {
                    foreach (GameObject cleat in w.Cleats)
                    {
                        if (!cleat)
                            continue;
                        // The cleat is taken out of the island's switch list before it is
                        // destroyed, so the switcher keeps no entry for it.
                        try { Switched(w, cleat, false); } catch { }
                        UnityEngine.Object.Destroy(cleat);
                    }
                }
                // The record is dropped even after a partial failure, so the next Poll starts from
                // a new record.
                wharves.Remove(w.House);
                Plugin.Log.LogWarning("Trade office: the " + Pledges.Name(w.House) + "'s wharf not wholly removed: " + e);
            }
        }

        /// <summary>
        /// Drops the built parts of every wharf but keeps the records and cleats. Nothing is
        /// removed from the dictionary, so enumerating Values directly is fine; each wharf has its
        /// own try.
        /// </summary>
        internal static void DropBuilt()
        {
            foreach (Wharf w in wharves.Values)
            {
                try
                {
                    DropBuilt(w);
                }
                catch (Exception e)
                {
                    Warn(w.House, "its built parts not wholly dropped: " + e);
                }
            }
        }

        /// <summary>
        /// Builds at once every standing wharf whose scene is loaded and that is not built yet,
        /// without waiting for Poll. It makes no yard and drops nothing; Build still honours
        /// RetryAt, so a recent failure is not retried early.
        /// </summary>
        internal static void BuildEarly()
        {
            foreach (int house in Office.Houses)
            {
                if (!Rules.WharfHouse(house))
                    continue;
                Wharf w;
                if (wharves.TryGetValue(house, out w) && w.Built)
                    continue;
                if (!Standing(house) || !SceneLoaded(house) || !Pledges.Find(house))
                    continue;
                if (w == null)
                    wharves[house] = w = new Wharf { House = house };
                if (!w.Island)
                    w.Island = Office.IslandRoot(house);
                if (!w.Island)
                    continue;
                try
                {
                    if (w.Cleats == null || w.Cleats.Any(c => !c))
                        MakeCleats(w);
                    Build(w);
                }
                catch (Exception e)
                {
                    Warn(house, "not built at the load (tried again): " + e);
                }
            }
        }

        /// <summary>
        /// The island scene's build index comes from OfficeCarts.IslandOf.
        /// </summary>
        static int SceneIndex(int house)
        {
            return OfficeCarts.IslandOf(house);
        }

        /// <summary>
        /// A build index of zero or below counts as not loaded, whatever scene that index names.
        /// </summary>
        static bool SceneLoaded(int house)
        {
            int index = SceneIndex(house);
            return index > 0 && SceneManager.GetSceneByBuildIndex(index).isLoaded;
        }

        /// <summary>
        /// In use means the game's current shipyard is this wharf's yard; with no yard this is
        /// false.
        /// </summary>
        static bool InUse(Wharf w)
        {
            return w.Yard && GameState.currentShipyard == w.Yard;
        }

        /// <summary>
        /// The source cleat is the island's child named by WharfSpots.CleatName. Failing that, it
        /// is the first GPButtonDockMooring under the island, inactive ones included, that is not
        /// already one of these copies. With no cleat poses nothing is made.
        /// </summary>
        static void MakeCleats(Wharf w)
        {
            WharfPose[] poses = WharfSpots.Of(w.House, WharfPart.Cleat);
            if (poses.Length == 0)
                return;
            Transform named = w.Island.Find(WharfSpots.CleatName(w.House));
            GPButtonDockMooring source = named ? named.GetComponent<GPButtonDockMooring>() : null;
            if (!source)
                source = w.Island.GetComponentsInChildren<GPButtonDockMooring>(true)
                    .FirstOrDefault(c => c && !c.name.StartsWith(CleatName, StringComparison.Ordinal));
            if (!source)
            {
                Warn(w.House, "no cleat of its island to copy");
                return;
            }
            // A new array is made only when the pose count changes; otherwise the loop keeps live
            // cleats and fills only the empty slots.
            if (w.Cleats == null || w.Cleats.Length != poses.Length)
                w.Cleats = new GameObject[poses.Length];
            for (int i = 0; i < poses.Length; i++)
            {
                if (w.Cleats[i])
                    continue;
                // The copy is made under an inactive holder, so its components do not start while
                // the outlines are stripped and the spring is freed; DestroyImmediate removes the
                // outlines before the copy can become active.
                GameObject hold = new GameObject("trade office hold");
                hold.SetActive(false);
                GameObject cleat = UnityEngine.Object.Instantiate(source.gameObject, hold.transform);
                cleat.name = CleatName + " " + w.House + " " + i;
                foreach (cakeslice.Outline outline in cleat.GetComponentsInChildren<cakeslice.Outline>(true))
                    UnityEngine.Object.DestroyImmediate(outline);
                // The spring is disconnected, its anchor zeroed and its force set to 0, so the
                // copy holds no tie from the source cleat until a rope is moored to it.
                SpringJoint spring = cleat.GetComponent<SpringJoint>();
                if (spring)
                {
                    spring.connectedBody = null;
                    spring.anchor = Vector3.zero;
                    spring.spring = 0f;
                }
                foreach (Collider col in cleat.GetComponents<Collider>())
                    col.enabled = true;
                // The copy takes the source's own active state, so on a far island, where the game
                // has switched its cleats off, the copy starts off too and the switch list turns
                // it on with the rest.
                cleat.SetActive(source.gameObject.activeSelf);
                OfficeSpots.Place(cleat.transform, w.Island, poses[i].Position, poses[i].Turn, poses[i].Scale);
                UnityEngine.Object.Destroy(hold);
                w.Cleats[i] = cleat;
                // Registering the cleat in the island's switch list lets the island's performance
                // switcher hide and show it with the island's own cleats.
                Switched(w, cleat, true);
            }
            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(w.House) + "'s wharf cleats made from " + source.name +
                " (" + poses.Length + ", " + (source.gameObject.activeSelf ? "on" : "off with the far island's") + ").");
        }

        /// <summary>
        /// Reads the switcher's private partialHideObjects list through reflection. Adding skips a
        /// duplicate. Removing compares plain references rather than using Unity's ==, which treats
        /// every destroyed object as null; so only this exact cleat is taken out and no other dead
        /// entry matches.
        /// </summary>
        static void Switched(Wharf w, GameObject cleat, bool add)
        {
            IslandPerformanceSwitcher switcher = w.Island ? w.Island.GetComponent<IslandPerformanceSwitcher>() : null;
            List<GameObject> list = switcher
                ? AccessTools.Field(typeof(IslandPerformanceSwitcher), "partialHideObjects")?.GetValue(switcher) as List<GameObject>
                : null;
            if (list == null)
            {
                // A missing list is warned about only when adding, since on removal there is
                // nothing left to undo.
                if (add)
                    Warn(w.House, "its island has no switch list; the cleats stay on");
                return;
            }
            if (add)
            {
                if (!list.Contains(cleat))
                    list.Add(cleat);
            }
            else
            {
                list.RemoveAll(g => (object)g == (object)cleat);
            }
        }

        /// <summary>
        /// Frees every boat rope moored to one of this wharf's cleats, resets it, and tells the
        /// player once, naming each boat once. Remove calls it before the cleats are destroyed, so
        /// the ropes are let go while their cleats still exist.
        /// </summary>
        static void LetGo(Wharf w)
        {
            if (w.Cleats == null)
                return;
            var cleats = new HashSet<Transform>();
            foreach (GameObject cleat in w.Cleats)
                if (cleat)
                    cleats.Add(cleat.transform);
            if (cleats.Count == 0)
                return;
            var names = new List<string>();
            foreach (PurchasableBoat boat in Pledges.All())
            {
                BoatMooringRopes ropes = boat ? boat.GetComponent<BoatMooringRopes>() : null;
                if (!ropes || ropes.ropes == null)
                    continue;
                bool freed = false;
                foreach (PickupableBoatMooringRope rope in ropes.ropes)
                {
                    // Pledges.MooredTo gives the transform a rope is tied to; only ropes tied to
                    // these cleats are freed.
                    Transform to = Pledges.MooredTo(rope);
                    if (to && cleats.Contains(to))
                    {
                        rope.Unmoor();
                        rope.ResetRopePos();
                        freed = true;
                    }
                }
                if (freed)
                {
                    string name = Pledges.Name(Pledges.Index(boat));
                    if (!names.Contains(name))
                        names.Add(name);
                }
            }
            if (names.Count == 0)
                return;
            Port port = Office.PortOf(w.House);
            string list = string.Join(", ", names.ToArray());
            // The message names the port when the office has one, otherwise the house's name.
            Loans.Notify("The wharf at " + (port ? port.GetPortName() : Pledges.Name(w.House)) + " is gone. Let go from it: " + list);
            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(w.House) + "'s wharf gone; let go: " + list + ".");
        }

        /// <summary>
        /// Full removal in a fixed order: the Oasis path, the yard (which discharges a ship in
        /// use), the ropes, the built parts, then the cleats and the record. Apart from the path,
        /// nothing is caught here, so an exception reaches RemoveSafe.
        /// </summary>
        static void Remove(Wharf w)
        {
            if (w.House == OasisHouse)
            {
                try
                {
                    OasisPath.PutBack();
                }
                catch (Exception e)
                {
                    Warn(w.House, "its path not put back: " + e);
                }
            }
            DropYard(w);
            LetGo(w);
            DropBuilt(w);
            if (w.Cleats != null)
            {
                foreach (GameObject cleat in w.Cleats)
                {
                    if (!cleat)
                        continue;
                    Switched(w, cleat, false);
                    UnityEngine.Object.Destroy(cleat);
                }
            }
            wharves.Remove(w.House);
            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(w.House) + "'s wharf removed.");
        }

        /// <summary>
        /// Makes everything that lives with the island's scene. All of it goes under one root
        /// parented to the island without keeping world position, except the lamps, the cut wall
        /// and the taken fence, which are game objects kept on the record. A failure anywhere not
        /// caught locally undoes all of it and sets a 30 s retry.
        /// </summary>
        static void Build(Wharf w)
        {
            if (Time.unscaledTime < w.RetryAt)
                return;
            int house = w.House;
            GameObject root = new GameObject("trade office wharf " + house);
            root.transform.SetParent(w.Island, false);
            try
            {
                // Each inner list of groups becomes one cargo area in MakeAreas; loose pieces are
                // checked for doubled parts but get no area.
                var groups = new List<List<GameObject>>();
                var loose = new List<GameObject>();
                if (house == GrottoHouse)
                {
                    groups.Add(WharfSpots.Of(house, WharfPart.Low)
                        .Select(p => MakeDock(root.transform, p, "trade office wharf low " + p.Index))
                        .ToList());
                    GameObject stair = Stair(house);
                    WharfPose stairPose;
                    // The stair is copied only when both the scene's stair and a stair pose exist;
                    // the wall cut, the fence and the platform below depend only on the stair
                    // being found.
                    if (stair && WharfSpots.TryGet(house, WharfPart.Stair, out stairPose))
                        Copy(stair, root.transform, stairPose, "trade office wharf stair");
                    else
                        Warn(house, "the cave's stair not found in its scene; the low pier stands without it, the quay wall whole");
                    if (stair)
                    {
                        try
                        {
                            // Each of the three changes has its own catch, so a wall that can't be
                            // cut is restored and the build goes on.
                            CutWall(w);
                        }
                        catch (Exception e)
                        {
                            RestoreWall(w);
                            Warn(house, "the quay wall not cut: " + e.Message);
                        }
                        try
                        {
                            TakeFence(w);
                        }
                        catch (Exception e)
                        {
                            RestoreFence(w);
                            Warn(house, "the warm wall behind the gap not taken away: " + e.Message);
                        }
                        try
                        {
                            MakePlatform(root.transform);
                        }
                        catch (Exception e)
                        {
                            Warn(house, "no platform at the stair's top: " + e.Message);
                        }
                    }
                }
                else
                {
                    // Without the island's dock piece the build throws; the catch at the end then
                    // destroys the root and retries 30 s later.
                    GameObject src = Source(w);
                    if (!src)
                        throw new InvalidOperationException("the island's dock piece " + WharfSpots.PiecePath(house) + " not found");
                    // Cross and stem poses each form one group, named for example "trade office
                    // wharf cross 0".
                    foreach (WharfPart part in new[] { WharfPart.Cross, WharfPart.Stem })
                        groups.Add(WharfSpots.Of(house, part)
                            .Select(p => Copy(src, root.transform, p, "trade office wharf " + part.ToString().ToLowerInvariant() + " " + p.Index))
                            .ToList());
                    foreach (WharfPose ramp in WharfSpots.Of(house, WharfPart.Ramp))
                        loose.Add(Copy(src, root.transform, ramp, "trade office wharf ramp"));
                    foreach (WharfPose walk in WharfSpots.Of(house, WharfPart.Walk))
                        loose.Add(Copy(src, root.transform, walk, "trade office wharf walk " + walk.Index));
                }
                // Doubled parts are removed before the areas are measured, over every group piece
                // and loose piece together.
                DropDoubled(w, groups.SelectMany(g => g).Concat(loose));
                int pieces = groups.Sum(g => g.Count);
                // The table has no local catch, so an exception from it fails the whole build; the
                // ladders and lamps each have their own.
                MakeTable(w, root.transform);
                try
                {
                    MakeLadders(w, root.transform);
                }
                catch (Exception e)
                {
                    Warn(house, "no ladder: " + e.Message);
                }
                try
                {
                    MakeLamps(w);
                }
                catch (Exception e)
                {
                    DropLamps(w);
                    Warn(house, "no lamps: " + e.Message);
                }
                // MakeAreas throws when no group yields an area, so a wharf is never recorded
                // without cargo areas.
                MakeAreas(w, root.transform, groups);
                // Built is set only after every step succeeded, so a half-made root is never
                // recorded; BuiltAt opens the 30 s window for MoorSaved.
                w.Built = root;
                w.BuiltAt = Time.unscaledTime;
                // The area figure sums width × length of each trigger; for example a 4 × 12 and a
                // 3 × 3 area log 57 m².
                Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(house) + "'s wharf built: " + pieces + " deck pieces, " +
                    w.Areas.Length + " cargo areas (" + w.Areas.Sum(a => a.size.x * a.size.z).ToString("F0") + " m²), " +
                    (w.Lamps != null ? w.Lamps.Count : 0) + " lamp parts" +
                    (WharfSpots.Of(house, WharfPart.Walk).Length != 0 ? ", the boardwalk" : "") + ".");
            }
            catch (Exception e)
            {
                // Destroying the root takes the deck, table, ladders and areas with it. The wall,
                // fence and lamps sit outside it and are undone one by one.
                UnityEngine.Object.Destroy(root);
                w.Areas = null;
                w.Origins = null;
                w.RetryAt = Time.unscaledTime + 30f;
                try { RestoreWall(w); } catch { }
                try { RestoreFence(w); } catch { }
                try { DropLamps(w); } catch { }
                Warn(house, "not built: " + e.Message);
            }
        }

        /// <summary>
        /// Drops the parts that live with the scene in dependency order: the yard first (it is
        /// placed under the built root and may need to discharge a ship), then the game's wall,
        /// fence and lamps, then the root. Cleats and the record stay.
        /// </summary>
        static void DropBuilt(Wharf w)
        {
            DropYard(w);
            RestoreWall(w);
            RestoreFence(w);
            DropLamps(w);
            if (w.Built)
                UnityEngine.Object.Destroy(w.Built);
            w.Built = null;
            w.Areas = null;
            w.Origins = null;
        }

        /// <summary>
        /// The wall mesh is swapped only when the filter and collider share one mesh that
        /// WharfSpots.WallMatches accepts by name, vertex count and bounds. Any other mesh is left
        /// whole with a warning.
        /// </summary>
        static void CutWall(Wharf w)
        {
            Transform wall = w.Island.Find("island cave church town/Cube.022");
            MeshFilter filter = wall ? wall.GetComponent<MeshFilter>() : null;
            MeshCollider collider = wall ? wall.GetComponent<MeshCollider>() : null;
            Mesh game = filter ? filter.sharedMesh : null;
            if (!game || !collider || collider.sharedMesh != game ||
                !WharfSpots.WallMatches(game.name, game.vertexCount, game.bounds.center, game.bounds.size))
            {
                Warn(w.House, "the quay wall (island cave church town/Cube.022) isn't the game's as the wharf knows it" +
                    (game ? " (" + game.name + ", " + game.vertexCount + " vertices)" : "") + "; it stays whole and the stair ends at it");
                return;
            }
            if (!wallCut)
            {
                wallCut = ObjMesh.Load("EconomyOverhaul.Data.grotto_wall.obj", "trade office wharf quay wall");
                wallCut.RecalculateTangents();
                wallCut.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            // The game's mesh and both components are kept so RestoreWall can put the mesh back.
            w.WallFilter = filter;
            w.WallCollider = collider;
            w.WallGame = game;
            filter.sharedMesh = wallCut;
            collider.sharedMesh = wallCut;
        }

        /// <summary>
        /// The game mesh goes back only on a component that still holds the cut mesh, so a mesh set
        /// there by something else is not overwritten. The fields are cleared either way.
        /// </summary>
        static void RestoreWall(Wharf w)
        {
            if (w.WallGame)
            {
                if (w.WallFilter && w.WallFilter.sharedMesh == wallCut)
                    w.WallFilter.sharedMesh = w.WallGame;
                if (w.WallCollider && w.WallCollider.sharedMesh == wallCut)
                    w.WallCollider.sharedMesh = w.WallGame;
            }
            w.WallFilter = null;
            w.WallCollider = null;
            w.WallGame = null;
        }

        /// <summary>
        /// Looks for the fence collider and the combined scenery mesh under the scene root named
        /// "scenery". The fence's position is checked in island space after adding SceneryLag, so
        /// FenceMatches sees the same point wherever the scenery root sits. When the scene is
        /// unloaded or a check fails, nothing changes.
        /// </summary>
        static void TakeFence(Wharf w)
        {
            Scene scene = SceneManager.GetSceneByBuildIndex(SceneIndex(w.House));
            if (!scene.isLoaded)
                return;
            GameObject scenery = scene.GetRootGameObjects().FirstOrDefault(g => g.name == "scenery");
            Transform fence = scenery ? scenery.transform.Find("fence stone (7)") : null;
            BoxCollider fenceCollider = fence ? fence.GetComponent<BoxCollider>() : null;
            Transform combined = scenery ? scenery.transform.Find("_mesh combiner ( buildings_A_paint/New Game Object") : null;
            MeshFilter filter = combined ? combined.GetComponent<MeshFilter>() : null;
            Mesh game = filter ? filter.sharedMesh : null;
            Vector3 at = fence && w.Island
                ? w.Island.InverseTransformPoint(fence.position + SceneryLag(scenery.transform))
                : Vector3.zero;
            if (!fenceCollider || !game || !WharfSpots.FenceMatches(at, game.vertexCount, game.bounds.center, game.bounds.size))
            {
                Warn(w.House, "the warm wall behind the gap (scenery/fence stone (7)) or its drawing isn't the game's as the wharf knows it" +
                    (game ? " (" + game.vertexCount + " vertices)" : "") + "; it stays");
                return;
            }
            if (!combinedCut)
            {
                combinedCut = ObjMesh.Load("EconomyOverhaul.Data.grotto_scenery_a.obj", "trade office wharf grotto scenery");
                combinedCut.RecalculateTangents();
                combinedCut.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            w.FenceCollider = fenceCollider;
            w.CombinedFilter = filter;
            w.CombinedGame = game;
            // The fence collider is switched off rather than destroyed, and the combined mesh
            // swapped, so RestoreFence can undo both.
            fenceCollider.enabled = false;
            filter.sharedMesh = combinedCut;
        }

        /// <summary>
        /// Re-enables the fence collider and puts the combined mesh back only if it still holds the
        /// cut mesh; the references are then cleared.
        /// </summary>
        static void RestoreFence(Wharf w)
        {
            if (w.FenceCollider)
                w.FenceCollider.enabled = true;
            if (w.CombinedGame && w.CombinedFilter && w.CombinedFilter.sharedMesh == combinedCut)
                w.CombinedFilter.sharedMesh = w.CombinedGame;
            w.FenceCollider = null;
            w.CombinedFilter = null;
            w.CombinedGame = null;
        }

        /// <summary>
        /// Gathers every drawn child mesh of the pieces, leaving out each piece's own root. It
        /// passes Rules.Doubled four parallel lists (mesh id, world position, rotation, scale); the
        /// returned indexes point into parts.
        /// </summary>
        static void DropDoubled(Wharf w, IEnumerable<GameObject> pieces)
        {
            var parts = new List<MeshFilter>();
            foreach (GameObject piece in pieces)
            {
                if (!piece)
                    continue;
                parts.AddRange(piece.GetComponentsInChildren<MeshFilter>(true)
                    .Where(f => f && f.transform != piece.transform && f.sharedMesh && f.GetComponent<Renderer>()));
            }
            List<int> doubled = Rules.Doubled(
                parts.Select(f => f.sharedMesh.GetInstanceID()).ToList(),
                parts.Select(f => f.transform.position).ToList(),
                parts.Select(f => f.transform.rotation).ToList(),
                parts.Select(f => f.transform.lossyScale).ToList());
            foreach (int index in doubled)
            {
                GameObject part = parts[index].gameObject;
                // Destroy only takes effect at the end of the frame, so the part is switched off
                // first to stop it drawing or colliding meanwhile.
                part.SetActive(false);
                UnityEngine.Object.Destroy(part);
            }
            if (doubled.Count > 0)
                Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(w.House) + "'s wharf: " + doubled.Count + " doubled part" +
                    (doubled.Count == 1 ? "" : "s") + " of its pier pieces left out (" +
                    string.Join(", ", doubled.Select(i => parts[i].name).Distinct().ToArray()) + "; one kept in each place).");
        }

        /// <summary>
        /// Copies a scene object under an inactive holder, strips its outlines, switches every
        /// renderer on so a hidden source still draws, and places it under parent. The copy stays
        /// inactive in the hierarchy until Place moves it out from under the holder.
        /// </summary>
        static GameObject Copy(GameObject src, Transform parent, WharfPose pose, string name)
        {
            GameObject hold = new GameObject("trade office hold");
            hold.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(src, hold.transform);
            copy.name = name;
            foreach (cakeslice.Outline outline in copy.GetComponentsInChildren<cakeslice.Outline>(true))
                UnityEngine.Object.DestroyImmediate(outline);
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                renderer.enabled = true;
            copy.SetActive(true);
            OfficeSpots.Place(copy.transform, parent, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
            return copy;
        }

        /// <summary>
        /// Walks a slash-separated path: the first name is matched against the scene's root
        /// objects, and every root with that name is tried. Each later name is one Transform.Find
        /// step; for example "scenery/fence stone (7)" finds root "scenery" and then its child. An
        /// unloaded scene or a null path gives null.
        /// </summary>
        static Transform FindInScene(int scene, string path)
        {
            Scene loaded = SceneManager.GetSceneByBuildIndex(scene);
            if (!loaded.isLoaded || path == null)
                return null;
            string[] names = path.Split('/');
            foreach (GameObject top in loaded.GetRootGameObjects())
            {
                if (top.name != names[0])
                    continue;
                Transform t = top.transform;
                for (int i = 1; i < names.Length && t; i++)
                    t = t.Find(names[i]);
                if (t)
                    return t;
            }
            return null;
        }

        /// <summary>
        /// The piece at WharfSpots.PiecePath is used if present. Otherwise the fallback is the
        /// nearest mesh whose mesh name equals PieceMesh, whose object name starts with it, and
        /// whose forward axis is within about 5.7° of vertical (|forward.y| &gt; 0.995). Nearness
        /// is measured to the first cross pose, or to the island's position when there is none.
        /// </summary>
        static GameObject Source(Wharf w)
        {
            int index = SceneIndex(w.House);
            Transform found = FindInScene(index, WharfSpots.PiecePath(w.House));
            if (found)
                return found.gameObject;
            Scene scene = SceneManager.GetSceneByBuildIndex(index);
            if (!scene.isLoaded)
                return null;
            WharfPose cross;
            Vector3 near = WharfSpots.TryGet(w.House, WharfPart.Cross, out cross)
                ? w.Island.TransformPoint(cross.Position)
                : w.Island.position;
            string mesh = WharfSpots.PieceMesh(w.House);
            MeshFilter like = scene.GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                .Where(m => m && m.sharedMesh && m.sharedMesh.name == mesh &&
                    m.name.StartsWith(mesh, StringComparison.Ordinal) &&
                    Mathf.Abs(m.transform.forward.y) > 0.995f)
                .OrderBy(m => (m.transform.position - near).sqrMagnitude)
                .FirstOrDefault();
            if (!like)
                return null;
            Warn(w.House, WharfSpots.PiecePath(w.House) + " not found; " + like.name + " copied instead");
            return like.gameObject;
        }

        /// <summary>
        /// Among the scene's stair meshes, the one whose Y and X world scales differ least wins;
        /// for example a scale of (1, 1, 1) scores 0 and beats (1, 1.4, 1), which scores 0.4.
        /// </summary>
        static GameObject Stair(int house)
        {
            Scene scene = SceneManager.GetSceneByBuildIndex(SceneIndex(house));
            if (!scene.isLoaded)
                return null;
            MeshFilter stair = scene.GetRootGameObjects()
                .SelectMany(g => g.GetComponentsInChildren<MeshFilter>(true))
                .Where(m => m && m.sharedMesh && m.sharedMesh.name == "ita_building_3_interior_stairs")
                .OrderBy(m => Mathf.Abs(m.transform.lossyScale.y - m.transform.lossyScale.x))
                .FirstOrDefault();
            if (!stair)
                return null;
            return stair.gameObject;
        }

        /// <summary>
        /// Loads the embedded dock once and requires exactly two meshes, reloading if either was
        /// destroyed. Each deck gets a box collider of WharfSpots' size and a DockPushCol, plus one
        /// pole child with a mesh collider for each position in WharfSpots.DockPoles, all under an
        /// inactive holder until placed.
        /// </summary>
        static GameObject MakeDock(Transform parent, WharfPose pose, string name)
        {
            if (dockMeshes == null || dockMeshes.Any(m => !m))
            {
                List<Mesh> loaded = ObjMesh.LoadAll("EconomyOverhaul.Data.wharf_dock.obj", "trade office wharf dock");
                if (loaded.Count != 2)
                    throw new InvalidOperationException("the embedded dock holds " + loaded.Count + " meshes, not 2");
                foreach (Mesh mesh in loaded)
                {
                    mesh.RecalculateTangents();
                    mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
                }
                dockMeshes = loaded.ToArray();
            }
            Material paint = DockPaint();
            GameObject hold = new GameObject("trade office hold");
            hold.SetActive(false);
            GameObject dock = new GameObject(name) { layer = 14 };
            dock.transform.SetParent(hold.transform, false);
            dock.AddComponent<MeshFilter>().sharedMesh = dockMeshes[0];
            dock.AddComponent<MeshRenderer>().sharedMaterial = paint;
            BoxCollider box = dock.AddComponent<BoxCollider>();
            box.size = WharfSpots.DockBox;
            box.center = WharfSpots.DockBoxCentre;
            dock.AddComponent<DockPushCol>();
            foreach (Vector3 at in WharfSpots.DockPoles)
            {
                GameObject poles = new GameObject("dock_poles") { layer = 14 };
                poles.transform.SetParent(dock.transform, false);
                poles.transform.localPosition = at;
                poles.AddComponent<MeshFilter>().sharedMesh = dockMeshes[1];
                poles.AddComponent<MeshRenderer>().sharedMaterial = paint;
                poles.AddComponent<MeshCollider>().sharedMesh = dockMeshes[1];
            }
            OfficeSpots.Place(dock.transform, parent, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
            return dock;
        }

        /// <summary>
        /// Looks for the loaded material by name, caching the first match. It throws when the
        /// material is absent, which fails the build and brings the 30 s retry.
        /// </summary>
        static Material DockPaint()
        {
            if (!dockPaint)
                dockPaint = Resources.FindObjectsOfTypeAll<Material>()
                    .FirstOrDefault(m => m && m.name == "buildings_A_paint");
            if (!dockPaint)
                throw new InvalidOperationException("the game's buildings_A_paint material isn't loaded");
            return dockPaint;
        }

        /// <summary>
        /// Uses the cache while the mesh and every material are alive. Otherwise it searches all
        /// BoatLadder objects, inactive ones included; scene.IsValid keeps out prefab assets that
        /// belong to no scene, and the ladder must use the "ladder" mesh and a material whose name
        /// starts with "wood4".
        /// </summary>
        static bool LadderSource()
        {
            if (ladderMesh && ladderMats != null && ladderMats.Length != 0 && ladderMats.All(m => (bool)m))
                return true;
            MeshFilter found = Resources.FindObjectsOfTypeAll<BoatLadder>()
                .Select(l => l ? l.GetComponent<MeshFilter>() : null)
                .FirstOrDefault(f => f && f.gameObject.scene.IsValid() && f.sharedMesh && f.sharedMesh.name == "ladder" &&
                    f.GetComponent<MeshRenderer>() &&
                    f.GetComponent<MeshRenderer>().sharedMaterials.Any(m => m && m.name.StartsWith("wood4", StringComparison.Ordinal)));
            if (!found)
                return false;
            ladderMesh = found.sharedMesh;
            ladderMats = found.GetComponent<MeshRenderer>().sharedMaterials;
            return true;
        }

        /// <summary>
        /// Draws one ladder for each pose. Only the ladder with pose index 0 gets the trigger, the
        /// WharfLadder and the BoatLadder; with no such pose, every ladder is drawn but none can be
        /// climbed.
        /// </summary>
        static void MakeLadders(Wharf w, Transform root)
        {
            WharfPose[] poses = WharfSpots.Of(w.House, WharfPart.Ladder);
            if (poses.Length == 0)
                return;
            if (!LadderSource())
            {
                Warn(w.House, "no game ladder (ladder in wood4) loaded to copy; the pier stands without its ladder");
                return;
            }
            var ladders = new List<GameObject>();
            GameObject first = null;
            foreach (WharfPose pose in poses)
            {
                GameObject ladder = new GameObject("trade office wharf ladder " + pose.Index);
                OfficeSpots.Place(ladder.transform, root, pose.Position, pose.Turn, pose.Scale);
                ladder.AddComponent<MeshFilter>().sharedMesh = ladderMesh;
                ladder.AddComponent<MeshRenderer>().sharedMaterials = ladderMats;
                ladders.Add(ladder);
                if (pose.Index == 0)
                    first = ladder;
            }
            if (!first)
                return;
            var lower = new List<cakeslice.Outline>();
            foreach (GameObject ladder in ladders)
            {
                if (ladder == first)
                    continue;
                // The outline is added while the ladder is inactive and is switched off before the
                // ladder is active again, so it never shows before WharfLadder is handed it.
                ladder.SetActive(false);
                cakeslice.Outline outline = ladder.AddComponent<cakeslice.Outline>();
                outline.color = 2;
                outline.enabled = false;
                ladder.SetActive(true);
                lower.Add(outline);
            }
            // Picks the local axis of the first ladder that points most nearly up in the world;
            // for example a ladder turned so its local Z points up gives upAxis 2.
            Transform t = first.transform;
            Bounds mesh = ladderMesh.bounds;
            Vector3 scale = t.lossyScale;
            int upAxis = 0;
            float best = -1f;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 dir = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                float along = Mathf.Abs(Vector3.Dot(t.TransformDirection(dir), Vector3.up));
                if (along > best)
                {
                    best = along;
                    upAxis = axis;
                }
            }
            // Of the two other axes, thin is the one with the smaller mesh extent, and wide is the
            // third, since the axes 0, 1 and 2 add up to 3; for example up 1 and thin 2 give wide
            // 0.
            int thin = Enumerable.Range(0, 3).Where(i => i != upAxis).OrderBy(i => mesh.size[i]).First();
            int wide = 3 - upAxis - thin;
            // The box starts from the first ladder's mesh bounds and grows to take in each other
            // ladder, placed by its mesh centre moved into the first ladder's space at the mesh's
            // own size.
            Bounds all = new Bounds(mesh.center, mesh.size);
            foreach (GameObject ladder in ladders)
                if (ladder != first)
                    all.Encapsulate(new Bounds(t.InverseTransformPoint(ladder.transform.TransformPoint(mesh.center)), mesh.size));
            Vector3 size = all.size;
            // The widths are divided by the ladder's world scale so the trigger's world width and
            // depth equal LadderBox.x and LadderBox.y; at a scale of 2 each local size is halved.
            size[wide] = WharfSpots.LadderBox.x / Mathf.Abs(scale[wide]);
            size[thin] = WharfSpots.LadderBox.y / Mathf.Abs(scale[thin]);
            BoxCollider box = first.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.center = all.center;
            box.size = size;
            Vector3 thinAxis = thin == 0 ? Vector3.right : thin == 1 ? Vector3.up : Vector3.forward;
            // Inward runs along the thin axis, against the side on which the mesh's centre lies (a
            // zero offset counts as positive), flattened to the horizontal. It becomes zero if
            // almost nothing is left after flattening.
            Vector3 inward = t.TransformDirection(thinAxis) * -Mathf.Sign(mesh.center[thin] == 0f ? 1f : mesh.center[thin]);
            inward.y = 0f;
            WharfLadder climb = first.AddComponent<WharfLadder>();
            climb.inward = inward.sqrMagnitude > 1e-06f ? inward.normalized : Vector3.zero;
            climb.lower = lower.ToArray();
            first.AddComponent<BoatLadder>();
        }

        /// <summary>
        /// Only Grotto has a platform pose; the platform is drawn with the dock paint and gets a
        /// mesh collider from its own mesh.
        /// </summary>
        static void MakePlatform(Transform parent)
        {
            WharfPose pose;
            if (!WharfSpots.TryGet(GrottoHouse, WharfPart.Platform, out pose))
                return;
            if (!platformMesh)
            {
                platformMesh = ObjMesh.Load("EconomyOverhaul.Data.grotto_platform.obj", "trade office wharf platform");
                platformMesh.RecalculateTangents();
                platformMesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            Material paint = DockPaint();
            GameObject platform = new GameObject("trade office wharf platform") { layer = 14 };
            platform.AddComponent<MeshFilter>().sharedMesh = platformMesh;
            platform.AddComponent<MeshRenderer>().sharedMaterial = paint;
            platform.AddComponent<MeshCollider>().sharedMesh = platformMesh;
            OfficeSpots.Place(platform.transform, parent, pose.Position, pose.Turn, pose.Scale);
        }

        /// <summary>
        /// Copies prefab 67 of the game's prefab directory as scenery at the table pose. When the
        /// directory, that entry or the pose is missing, it warns and places no table.
        /// </summary>
        static void MakeTable(Wharf w, Transform root)
        {
            GameObject[] prefabs = PrefabsDirectory.instance ? PrefabsDirectory.instance.directory : null;
            int table = 67;
            WharfPose pose;
            if (prefabs == null || table >= prefabs.Length || !prefabs[table] || !WharfSpots.TryGet(w.House, WharfPart.Table, out pose))
            {
                Warn(w.House, "no table");
                return;
            }
            GameObject hold = new GameObject("trade office hold");
            hold.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(prefabs[table], hold.transform);
            copy.name = "trade office wharf table";
            OfficeSite.StripToScenery(copy);
            OfficeSpots.Place(copy.transform, root, pose.Position, pose.Turn, pose.Scale);
            UnityEngine.Object.Destroy(hold);
        }

        /// <summary>
        /// Old lamp copies are dropped first, and Lamps is set before any copy is made, so copies
        /// made before an exception are still tracked and the catch in Build can remove them.
        /// </summary>
        static void MakeLamps(Wharf w)
        {
            DropLamps(w);
            int scene = SceneIndex(w.House);
            var lamps = new List<GameObject>();
            w.Lamps = lamps;
            if (w.House == SerpentHouse)
            {
                Transform post = FindInScene(scene, "island 22 E (serpent isle) scenery/east light pole with rope (2)");
                Transform rope = FindInScene(scene, "island 22 E (serpent isle) scenery/east_street_rope (3)");
                if (!post || !rope)
                {
                    Warn(w.House, "the island's rope post or rope not found in its scene; no lamps");
                    return;
                }
                // Woken also stores the scene's lamp manager on the record; the lit lamps it
                // returns give each copy its lit material.
                List<IslandStreetlight> woke = Woken(w, rope.root);
                Transform light = rope.GetComponentsInChildren<IslandStreetlight>(true).Select(x => x.transform).FirstOrDefault();
                Transform halo = rope.Find("halo");
                // The halo's offset from the light, in the light's own rotation, is kept so the
                // copied halo can follow the moved light.
                Vector3 haloOffset = light && halo ? Quaternion.Inverse(light.rotation) * (halo.position - light.position) : Vector3.zero;
                WharfPose[] posts = WharfSpots.Of(w.House, WharfPart.LampPost);
                WharfPose[] ropes = WharfSpots.Of(w.House, WharfPart.LampRope);
                foreach (WharfPose lantern in WharfSpots.Of(w.House, WharfPart.Lantern))
                {
                    // Post poses belong to the lantern whose index equals their index divided by
                    // ten; for example posts 31 and 32 go with lantern 3. Rope poses match the
                    // lantern's index exactly.
                    foreach (WharfPose postPose in posts.Where(p => p.Index / 10 == lantern.Index))
                        lamps.Add(LampCopy(w, post, postPose, "trade office wharf lamp post " + postPose.Index, woke));
                    foreach (WharfPose ropePose in ropes.Where(p => p.Index == lantern.Index))
                    {
                        GameObject copy = LampCopy(w, rope, ropePose, "trade office wharf lamp rope " + ropePose.Index, woke);
                        lamps.Add(copy);
                        Transform copyLight = copy.GetComponentsInChildren<IslandStreetlight>(true).Select(x => x.transform).FirstOrDefault();
                        Transform copyHalo = copy.transform.Find("halo");
                        if (!copyLight)
                            continue;
                        // The copied light is placed at the lantern pose, with the scenery lag
                        // taken off because the copy sits under the scenery root.
                        copyLight.SetPositionAndRotation(w.Island.TransformPoint(lantern.Position) - SceneryLag(rope.root), w.Island.rotation * lantern.Turn);
                        Vector3 lossy = copyLight.lossyScale;
                        // Multiplying the local scale by target ÷ current world scale makes the
                        // world scale equal the lantern pose; for example a world scale of 2 with
                        // a target of 1 halves the local scale.
                        copyLight.localScale = Vector3.Scale(copyLight.localScale,
                            new Vector3(lantern.Scale.x / lossy.x, lantern.Scale.y / lossy.y, lantern.Scale.z / lossy.z));
                        if (copyHalo && halo)
                            copyHalo.position = copyLight.position + copyLight.rotation * haloOffset;
                    }
                }
                return;
            }
            Transform lamp = FindInScene(scene, WharfSpots.LampPath(w.House));
            if (!lamp)
            {
                Warn(w.House, "the island's lamp (" + WharfSpots.LampPath(w.House) + ") not found in its scene; no lamps");
                return;
            }
            // Other houses copy one lamp, found at WharfSpots.LampPath, for each lamp pose.
            List<IslandStreetlight> lit = Woken(w, lamp.root);
            foreach (WharfPose pose in WharfSpots.Of(w.House, WharfPart.Lamp))
            {
                WharfPose at = pose;
                // An Oasis path lamp is skipped while PathLampShown says no, and otherwise is set
                // on the terrain rather than at its pose's height.
                if (IsPathLamp(w.House, pose))
                {
                    if (!PathLampShown(w.Island, pose))
                        continue;
                    at.Position = w.Island.InverseTransformPoint(PathLampPlace(w.Island, pose));
                }
                lamps.Add(LampCopy(w, lamp, at, "trade office wharf lamp " + pose.Index, lit));
            }
        }

        /// <summary>
        /// Path lamps are the Oasis lamp poses with index 8 and above.
        /// </summary>
        internal static bool IsPathLamp(int house, WharfPose p)
        {
            return house == OasisHouse && p.Part == WharfPart.Lamp && p.Index >= 8;
        }

        /// <summary>
        /// With no island every lamp shows. Otherwise the path's FromJ state is read, from
        /// OasisPath.Now when it exists and from OasisPath.OhfState when it does not. When FromJ is
        /// false every lamp shows; when it is true, only lamps at least 32.4 along the path line,
        /// as Rules.PathAlong measures it, are shown.
        /// </summary>
        internal static bool PathLampShown(Transform island, WharfPose p)
        {
            if (!island)
                return true;
            bool fromJ;
            OasisPath.Painted now = OasisPath.Now;
            if (now != null)
            {
                fromJ = now.FromJ;
            }
            else
            {
                bool other;
                OasisPath.OhfState(out other, out fromJ);
            }
            if (!fromJ)
                return true;
            Vector3 at = island.TransformPoint(p.Position);
            return Rules.PathAlong(OasisPath.Line(island, false), at.x, at.z) >= 32.4f;
        }

        /// <summary>
        /// Takes the highest terrain among the island's terrains whose square covers the pose's X
        /// and Z. SampleHeight is relative to the terrain's position, so corner.y is added. For
        /// example, a terrain at y 10 sampling 2.5 puts the lamp at 15.8005. With no terrain
        /// underneath, the pose point is used unchanged.
        /// </summary>
        internal static Vector3 PathLampPlace(Transform island, WharfPose p)
        {
            Vector3 at = island.TransformPoint(p.Position);
            float top = float.NegativeInfinity;
            foreach (Terrain terrain in island.GetComponentsInChildren<Terrain>(true))
            {
                if (!terrain || !terrain.terrainData)
                    continue;
                Vector3 corner = terrain.GetPosition();
                Vector3 size = terrain.terrainData.size;
                if (at.x < corner.x || at.x > corner.x + size.x || at.z < corner.z || at.z > corner.z + size.z)
                    continue;
                top = Math.Max(top, corner.y + terrain.SampleHeight(at));
            }
            if (!float.IsNegativeInfinity(top))
                return new Vector3(at.x, top + 3.3005f, at.z);
            return at;
        }

        /// <summary>
        /// Requires a lamp manager under the scene root and throws without one. It returns only
        /// active streetlights whose private onMat is set, which serve as the lit lamps to copy
        /// from.
        /// </summary>
        static List<IslandStreetlight> Woken(Wharf w, Transform root)
        {
            IslandStreetlightsManager manager = root.GetComponentInChildren<IslandStreetlightsManager>(true);
            if (!manager)
                throw new InvalidOperationException("no lamp manager under " + root.name);
            w.LampManager = manager;
            return root.GetComponentsInChildren<IslandStreetlight>(false)
                .Where(x => x && Fields.Get<Material>(x, "onMat"))
                .ToList();
        }

        /// <summary>
        /// Copies a lamp under an inactive holder and makes it look lit. Each streetlight in it
        /// takes the onMat of a lit lamp with the same mesh and off material, or failing that the
        /// same mesh, and gets the stored manager if it has none. The holder is destroyed in the
        /// finally block; a copy already moved out survives, and a half-made one goes with the
        /// holder.
        /// </summary>
        static GameObject LampCopy(Wharf w, Transform src, WharfPose pose, string name, List<IslandStreetlight> woke)
        {
            GameObject hold = new GameObject("trade office hold");
            hold.SetActive(false);
            try
            {
                GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, hold.transform);
                copy.name = name;
                foreach (cakeslice.Outline outline in copy.GetComponentsInChildren<cakeslice.Outline>(true))
                    UnityEngine.Object.DestroyImmediate(outline);
                foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = true;
                foreach (IslandStreetlight sl in copy.GetComponentsInChildren<IslandStreetlight>(true))
                {
                    sl.gameObject.SetActive(true);
                    MeshFilter filter = sl.GetComponent<MeshFilter>();
                    Mesh mesh = filter ? filter.sharedMesh : null;
                    Func<IslandStreetlight, bool> sameMesh = x =>
                    {
                        MeshFilter f = x.GetComponent<MeshFilter>();
                        return f && f.sharedMesh == mesh;
                    };
                    IslandStreetlight match = woke.FirstOrDefault(x => sameMesh(x) && x.offMat == sl.offMat) ?? woke.FirstOrDefault(sameMesh);
                    Renderer lampRenderer = sl.GetComponent<Renderer>();
                    Material on = match ? Fields.Get<Material>(match, "onMat") : null;
                    if (lampRenderer && on)
                    {
                        Material[] mats = lampRenderer.sharedMaterials;
                        // Only the first material slot is replaced; the array is copied out and
                        // set back because sharedMaterials returns a copy.
                        mats[0] = on;
                        lampRenderer.sharedMaterials = mats;
                    }
                    if (!sl.streetlightManager)
                        sl.streetlightManager = w.LampManager;
                }
                // Placed in island space, then reparented to the scene root keeping world
                // position; taking off the scenery lag lines it up with the scenery's current
                // frame.
                OfficeSpots.Place(copy.transform, w.Island, pose.Position, pose.Turn, pose.Scale);
                copy.transform.SetParent(src.root, true);
                copy.transform.position -= SceneryLag(src.root);
                return copy;
            }
            finally
            {
                UnityEngine.Object.Destroy(hold);
            }
        }

        /// <summary>
        /// The offset between the island the scenery belongs to and the scenery root; for example
        /// an island at (1000, 0, 0) and a root at (990, 0, 0) give (10, 0, 0). It is zero when the
        /// component, the index or the island is missing.
        /// </summary>
        static Vector3 SceneryLag(Transform sceneryRoot)
        {
            IslandSceneryScene scenery = sceneryRoot ? sceneryRoot.GetComponent<IslandSceneryScene>() : null;
            int index = scenery ? scenery.parentIslandIndex : -1;
            if (Refs.islands == null || index < 0 || index >= Refs.islands.Length || !Refs.islands[index])
                return Vector3.zero;
            return Refs.islands[index].position - sceneryRoot.position;
        }

        /// <summary>
        /// Each copy's streetlights are taken out of the manager's private streetlights list, read
        /// through reflection, before the copy is destroyed, so the manager's list no longer holds
        /// them.
        /// </summary>
        static void DropLamps(Wharf w)
        {
            if (w.Lamps == null)
                return;
            List<IslandStreetlight> lights = w.LampManager
                ? AccessTools.Field(typeof(IslandStreetlightsManager), "streetlights")?.GetValue(w.LampManager) as List<IslandStreetlight>
                : null;
            foreach (GameObject lamp in w.Lamps)
            {
                if (!lamp)
                    continue;
                if (lights != null)
                    foreach (IslandStreetlight sl in lamp.GetComponentsInChildren<IslandStreetlight>(true))
                        lights.Remove(sl);
                UnityEngine.Object.Destroy(lamp);
            }
            w.Lamps = null;
            w.LampManager = null;
        }

        /// <summary>
        /// Moors ropes that lie loose in the world near where WharfSpots.OldCleats places this
        /// house's cleats. A rope counts only if it is not moored, not held, not at its starting
        /// spot, and parented directly to Refs.shiftingWorld.
        /// </summary>
        static void MoorSaved(Wharf w)
        {
            Vector3[] old;
            if (w.Cleats == null || !w.Island || !WharfSpots.OldCleats.TryGetValue(w.House, out old))
                return;
            foreach (PurchasableBoat boat in Pledges.All())
            {
                BoatMooringRopes ropes = boat ? boat.GetComponent<BoatMooringRopes>() : null;
                if (!ropes || ropes.ropes == null)
                    continue;
                foreach (PickupableBoatMooringRope rope in ropes.ropes)
                {
                    if (!rope || rope.IsMoored() || rope.held || rope.IsAtInitialPos() || rope.transform.parent != Refs.shiftingWorld)
                        continue;
                    Vector3 at = rope.transform.position;
                    // Old spot i is paired with cleat i. The match ignores height; for example a
                    // rope at (10, 2, 5) and a spot at (10.2, 0, 5.1) are about 0.22 apart, within
                    // 0.3.
                    for (int i = 0; i < old.Length && i < w.Cleats.Length; i++)
                    {
                        Vector3 spot = w.Island.TransformPoint(old[i]);
                        if (new Vector2(at.x - spot.x, at.z - spot.z).magnitude > 0.3f)
                            continue;
                        GameObject cleat = w.Cleats[i];
                        GPButtonDockMooring mooring = cleat && cleat.activeInHierarchy ? cleat.GetComponent<GPButtonDockMooring>() : null;
                        // The cleat must be active with a free spring, and the boat within 40 of
                        // it.
                        if (mooring && mooring.spring && !mooring.spring.connectedBody &&
                            Vector3.Distance(boat.transform.position, cleat.transform.position) < 40f)
                        {
                            rope.MoorTo(mooring);
                            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(Pledges.Index(boat)) + "'s rope, saved at the " +
                                Pledges.Name(w.House) + "'s wharf cleat " + i + " where 1.2.1 stood it, moored to that cleat again.");
                        }
                        // The first spot within reach ends the search for this rope, whether or
                        // not it was moored.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one upright trigger box per group, plus one per square pose. Each group's box is
        /// lined up along the line from its first to its last piece and sized to cover every
        /// piece's collider. Origins[i] goes with Areas[i]; both arrays are handed to
        /// CargoPlacement together.
        /// </summary>
        static void MakeAreas(Wharf w, Transform root, List<List<GameObject>> groups)
        {
            var areas = new List<BoxCollider>();
            var origins = new List<Vector3>();
            foreach (List<GameObject> group in groups)
            {
                List<GameObject> pieces = group.Where(p => p && p.GetComponent<Collider>()).ToList();
                if (pieces.Count == 0)
                    continue;
                Vector3 start = pieces[0].transform.position;
                Vector3 along = pieces[pieces.Count - 1].transform.position - start;
                along.y = 0f;
                // When the first and last pieces are almost together, the first piece's flattened
                // forward is used, and failing that world forward.
                if (along.sqrMagnitude < 0.01f)
                {
                    along = pieces[0].transform.forward;
                    along.y = 0f;
                }
                if (along.sqrMagnitude < 0.01f)
                    along = Vector3.forward;
                Quaternion turn = Quaternion.LookRotation(along.normalized, Vector3.up);
                Quaternion back = Quaternion.Inverse(turn);
                Vector3 min = Vector3.one * float.MaxValue;
                Vector3 max = -min;
                float height = 0f;
                foreach (GameObject piece in pieces)
                {
                    height += piece.transform.position.y;
                    Collider col = piece.GetComponent<Collider>();
                    BoxCollider box = col as BoxCollider;
                    Bounds local;
                    // Box colliders give their own box; mesh colliders give their mesh bounds; any
                    // other collider gives an empty box at the piece's pivot.
                    if ((object)box != null)
                    {
                        local = new Bounds(box.center, box.size);
                    }
                    else
                    {
                        MeshCollider meshCollider = col as MeshCollider;
                        local = (object)meshCollider != null && meshCollider.sharedMesh
                            ? meshCollider.sharedMesh.bounds
                            : new Bounds(Vector3.zero, Vector3.zero);
                    }
                    // The eight corners of the local box, chosen by the three bits of c, are taken
                    // to world space, then into the group's frame relative to the first piece, and
                    // min and max are grown to fit them.
                    for (int c = 0; c < 8; c++)
                    {
                        Vector3 sign = new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1);
                        Vector3 corner = back * (piece.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign)) - start);
                        min = Vector3.Min(min, corner);
                        max = Vector3.Max(max, corner);
                    }
                }
                height /= pieces.Count;
                Vector3 centre = start + turn * new Vector3((min.x + max.x) / 2f, 0f, (min.z + max.z) / 2f);
                // The box spans from 0.6 below to 3 above the pieces' mean height; for example
                // pieces at 1.0 and 1.4 give a mean of 1.2, a span from 0.6 to 4.2, a centre at
                // 2.4 and a height of 3.6.
                float bottom = height - 0.6f;
                float top = height + 3f;
                GameObject area = new GameObject("trade office wharf cargo area") { layer = 2 };
                area.transform.SetParent(root, false);
                Vector3 rootScale = root.lossyScale;
                // Undoing the root's scale makes the area's world scale about 1, so the trigger's
                // size is in world units, which OnDeck's half-size query relies on.
                area.transform.localScale = new Vector3(1f / rootScale.x, 1f / rootScale.y, 1f / rootScale.z);
                area.transform.SetPositionAndRotation(new Vector3(centre.x, (bottom + top) / 2f, centre.z), turn);
                BoxCollider trigger = area.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.size = new Vector3(max.x - min.x, top - bottom, max.z - min.z);
                areas.Add(trigger);
                // The origin sits 0.3 above the mean deck height at the box's centre.
                origins.Add(new Vector3(centre.x, height + 0.3f, centre.z));
            }
            if (areas.Count == 0)
                throw new InvalidOperationException("no deck piece with a collider for the cargo area");
            // Square poses add boxes centred on the pose, with width and length from the pose's X
            // and Z scale and the same height span.
            foreach (WharfPose square in WharfSpots.Of(w.House, WharfPart.Square))
            {
                Vector3 centre = w.Island.TransformPoint(square.Position);
                Quaternion turn = w.Island.rotation * square.Turn;
                float bottom = centre.y - 0.6f;
                float top = centre.y + 3f;
                GameObject area = new GameObject("trade office wharf cargo area") { layer = 2 };
                area.transform.SetParent(root, false);
                Vector3 rootScale = root.lossyScale;
                area.transform.localScale = new Vector3(1f / rootScale.x, 1f / rootScale.y, 1f / rootScale.z);
                area.transform.SetPositionAndRotation(new Vector3(centre.x, (bottom + top) / 2f, centre.z), turn);
                BoxCollider trigger = area.AddComponent<BoxCollider>();
                trigger.isTrigger = true;
                trigger.size = new Vector3(square.Scale.x, top - bottom, square.Scale.z);
                areas.Add(trigger);
                origins.Add(centre + Vector3.up * 0.3f);
            }
            w.Areas = areas.ToArray();
            w.Origins = origins.ToArray();
        }

        /// <summary>
        /// Makes the yard under the built root. It returns quietly, to be tried on a later call,
        /// when the region is outside 0 to 2 or any of the five poses is missing; the region
        /// indexes WharfSpots.Colours and Sails. A missing mission paper, or any exception, sets a
        /// 30 s wait.
        /// </summary>
        static void MakeYard(Wharf w)
        {
            if (Time.unscaledTime < w.YardRetryAt)
                return;
            int house = w.House;
            int region = Office.Region(house);
            Transform root = w.Built.transform;
            WharfPose yardPose, editPose, releasePose, papersPose, keeperPose;
            if (region < 0 || region > 2 || !PrefabsDirectory.instance ||
                !WharfSpots.TryGet(house, WharfPart.Yard, out yardPose) ||
                !WharfSpots.TryGet(house, WharfPart.Edit, out editPose) ||
                !WharfSpots.TryGet(house, WharfPart.Release, out releasePose) ||
                !WharfSpots.TryGet(house, WharfPart.Documents, out papersPose) ||
                !WharfSpots.TryGet(house, WharfPart.Keeper, out keeperPose))
                return;
            Port port = Office.PortOf(house);
            PortDude dude = port ? port.GetDude() : null;
            MeshFilter paper = dude
                ? dude.GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(f => f.name == "mission_details_UI_bg_001")
                : null;
            if (!paper)
            {
                Warn(house, "no mission paper under the port man for its documents; no yard");
                w.YardRetryAt = Time.unscaledTime + 30f;
                return;
            }
            GameObject yardRoot = null;
            // Places a marker relative to the wharf root, then reparents it to the yard root
            // keeping its world pose; it needs yardRoot to be set first.
            Transform Mark(string name, WharfPose pose)
            {
                Transform mark = new GameObject(name).transform;
                OfficeSpots.Place(mark, root, pose.Position, pose.Turn, pose.Scale);
                mark.SetParent(yardRoot.transform, true);
                return mark;
            }
            GameObject documents = null;
            GameObject keeper = null;
            Shipyard yard;
            try
            {
                yardRoot = new GameObject("trade office wharf yard " + house);
                // The yard root stays inactive while its components are filled in, so they start
                // only once they are set up; it is activated last.
                yardRoot.SetActive(false);
                OfficeSpots.Place(yardRoot.transform, root, yardPose.Position, yardPose.Turn, yardPose.Scale);
                BoxCollider area = yardRoot.AddComponent<BoxCollider>();
                area.isTrigger = true;
                area.size = WharfSpots.YardArea;
                yardRoot.AddComponent<ShipyardSailInstaller>();
                ShipyardPartsInstaller parts = yardRoot.AddComponent<ShipyardPartsInstaller>();
                ShipyardCameraRotator rotator = yardRoot.AddComponent<ShipyardCameraRotator>();
                rotator.enabled = false;
                yard = yardRoot.AddComponent<Shipyard>();
                Transform edited = Mark("edited ship position", editPose);
                Transform release = Mark("ship release position", releasePose);
                // The release point is raised 0.2 above its pose.
                release.position += Vector3.up * 0.2f;
                Fields.Set(rotator, "boatPos", edited);
                GameObject[] sails = PrefabsDirectory.instance.sails;
                yard.region = region;
                // The colour array is cloned so the yard never shares WharfSpots' array. Sail
                // indexes that fall outside the prefab list, or point at a missing prefab, are
                // left out.
                yard.availableSailColors = (int[])WharfSpots.Colours[region].Clone();
                yard.sailPrefabs = WharfSpots.Sails[region]
                    .Where(i => sails != null && i < sails.Length && sails[i])
                    .Select(i => sails[i])
                    .ToArray();
                yard.editedShipPosition = edited;
                yard.shipReleasePosition = release;
                yard.partsInstaller = parts;
                // The yard's private boatsInTrigger list is set to an empty list.
                Fields.Set(yard, "boatsInTrigger", new List<GameObject>());
                keeper = MakeKeeper(w, keeperPose, dude);
                documents = new GameObject("trade office wharf documents");
                documents.SetActive(false);
                documents.AddComponent<MeshFilter>().sharedMesh = paper.sharedMesh;
                documents.AddComponent<MeshRenderer>().sharedMaterials = paper.GetComponent<MeshRenderer>().sharedMaterials;
                BoxCollider box = documents.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = WharfSpots.PaperBox;
                box.center = WharfSpots.PaperCentre;
                // The empty night-switch object is what the documents are given as their keeper,
                // not the keeper model.
                GameObject nightSwitch = new GameObject("trade office wharf keeper night switch");
                nightSwitch.transform.SetParent(documents.transform, false);
                ShipyardDocuments papers = documents.AddComponent<ShipyardDocuments>();
                papers.shipyard = yard;
                papers.keeper = nightSwitch;
                OfficeSpots.Place(documents.transform, root, papersPose.Position, papersPose.Turn, papersPose.Scale);
                yardRoot.SetActive(true);
                documents.SetActive(true);
            }
            catch
            {
                // Anything already made is destroyed before the exception is rethrown to Poll,
                // which warns.
                foreach (GameObject made in new[] { yardRoot, documents, keeper })
                    if (made)
                        UnityEngine.Object.Destroy(made);
                w.YardRetryAt = Time.unscaledTime + 30f;
                throw;
            }
            // The record takes the yard only after every step succeeded; Bottomry.ForgetYards is
            // called after each change to the yards.
            w.YardRoot = yardRoot;
            w.Yard = yard;
            w.Documents = documents;
            w.Keeper = keeper;
            Bottomry.ForgetYards();
            Plugin.Log.LogInfo("Trade office: the " + Pledges.Name(house) + "'s wharf yard made: region " + region + ", " +
                yard.sailPrefabs.Length + " sails (another mod may add more as it wakes), a keeper " +
                (keeper.transform.childCount > 0 ? "copied from the port man" : "not drawn (no model to copy)") + ".");
        }

        /// <summary>
        /// A yard in use discharges its ship and is moved under the island, so destroying the wharf
        /// root doesn't take it at once; it is destroyed 5 s later. Destroy takes effect at the end
        /// of the frame, so the check before ForgetYards still sees the yard.
        /// </summary>
        static void DropYard(Wharf w)
        {
            if (InUse(w))
            {
                w.Yard.DischargeShip();
                w.YardRoot.transform.SetParent(w.Island, true);
                UnityEngine.Object.Destroy(w.YardRoot, 5f);
            }
            else if (w.YardRoot)
            {
                UnityEngine.Object.Destroy(w.YardRoot);
            }
            if (w.Documents)
                UnityEngine.Object.Destroy(w.Documents);
            if (w.Keeper)
                UnityEngine.Object.Destroy(w.Keeper);
            if (w.YardRoot || w.Yard)
                Bottomry.ForgetYards();
            w.Keeper = null;
            w.YardRoot = w.Documents = null;
            w.Yard = null;
        }

        /// <summary>
        /// The keeper is placed at its pose with unit scale and lowered 0.9. The model is the first
        /// NPCAnimations object under the port man; without one, an empty keeper is returned, which
        /// the yard log reports as not drawn.
        /// </summary>
        static GameObject MakeKeeper(Wharf w, WharfPose pose, PortDude dude)
        {
            GameObject keeper = new GameObject("trade office wharf keeper");
            GameObject hold = null;
            try
            {
                OfficeSpots.Place(keeper.transform, w.Built.transform, pose.Position, pose.Turn, Vector3.one);
                keeper.transform.position -= Vector3.up * 0.9f;
                Transform source = dude
                    ? dude.GetComponentsInChildren<NPCAnimations>(true).Select(a => a.transform).FirstOrDefault()
                    : null;
                if (!source)
                    return keeper;
                hold = new GameObject("trade office hold");
                hold.SetActive(false);
                GameObject model = UnityEngine.Object.Instantiate(source.gameObject, hold.transform);
                model.name = source.name;
                // Children whose name contains "speech", in any case, or that carry an
                // NPCHitTalker are removed at once, while the copy is still inactive.
                foreach (Transform child in model.transform.Cast<Transform>().ToArray())
                {
                    bool speech = child.name.IndexOf("speech", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (speech || child.GetComponents<MonoBehaviour>().Any(m => m && m.GetType().Name == "NPCHitTalker"))
                        UnityEngine.Object.DestroyImmediate(child.gameObject);
                }
                model.transform.SetParent(keeper.transform, false);
                // The model keeps the pose it had relative to the port man, now relative to the
                // keeper, and its world scale is matched by dividing by the keeper's.
                model.transform.localPosition = dude.transform.InverseTransformPoint(source.position);
                model.transform.localRotation = Quaternion.Inverse(dude.transform.rotation) * source.rotation;
                Vector3 scale = source.lossyScale;
                Vector3 parentScale = keeper.transform.lossyScale;
                model.transform.localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
                ClerkGuard guard = keeper.AddComponent<ClerkGuard>();
                guard.model = model.transform;
                // ClerkGuard is given the set of transforms present when the model was copied,
                // along with the outfit and look.
                guard.kept = new HashSet<Transform>(model.GetComponentsInChildren<Transform>(true));
                guard.outfit = KeeperOutfit(w.House);
                guard.look = KeeperLook(w.House);
                UnityEngine.Object.Destroy(hold);
                model.SetActive(true);
                return keeper;
            }
            catch
            {
                if (hold)
                    UnityEngine.Object.Destroy(hold);
                UnityEngine.Object.Destroy(keeper);
                throw;
            }
        }

        /// <summary>
        /// Returns -1 when there are no outfits. A stored outfit for the house's slot is 1-based,
        /// with 0 meaning none, so 1 is subtracted. The random draw is seeded by the house, so a
        /// house gets the same draw every time, scaled to below 0.999999.
        /// </summary>
        static int KeeperOutfit(int house)
        {
            IList<TraderHulls.Outfit> outfits = TraderHulls.Outfits;
            if (outfits.Count == 0)
                return -1;
            var worn = new HashSet<int>();
            OfficeState state = World.State?.office;
            int slot = Office.Slot(house);
            if (state?.clerkOutfit != null && slot >= 0 && slot < state.clerkOutfit.Length && state.clerkOutfit[slot] > 0)
                worn.Add(state.clerkOutfit[slot] - 1);
            return Rules.PickOutfit(Office.Region(house), outfits.Select(o => o.Kind).ToList(), worn,
                new System.Random(house).NextDouble() * 0.999999);
        }

        /// <summary>
        /// Gives null when there is no state or the slot is outside the stored array.
        /// </summary>
        internal static string KeeperLook(int house)
        {
            string[] looks = World.State?.office?.keeperLook;
            int slot = Office.Slot(house);
            if (looks == null || slot < 0 || slot >= looks.Length)
                return null;
            return looks[slot];
        }

        /// <summary>
        /// The new keeper is made before the old one is destroyed, so if MakeKeeper throws, the old
        /// keeper stays.
        /// </summary>
        internal static void RemakeKeeper(int house)
        {
            Wharf w;
            WharfPose pose;
            if (!wharves.TryGetValue(house, out w) || !w.Keeper || !w.Built || !w.Documents ||
                !WharfSpots.TryGet(house, WharfPart.Keeper, out pose))
                return;
            Port port = Office.PortOf(house);
            GameObject fresh = MakeKeeper(w, pose, port ? port.GetDude() : null);
            GameObject old = w.Keeper;
            w.Keeper = fresh;
            UnityEngine.Object.Destroy(old);
        }

        internal static GameObject Keeper(int house)
        {
            Wharf w;
            if (!wharves.TryGetValue(house, out w) || !w.Keeper)
                return null;
            return w.Keeper;
        }

        /// <summary>
        /// Goods are delivered only to a wharf with live cargo areas whose upgrade is working.
        /// </summary>
        internal static bool Delivers(int house)
        {
            Wharf w;
            return wharves.TryGetValue(house, out w) && Decked(w) && Office.Working(house, OfficeUpgrade.Wharf);
        }

        /// <summary>
        /// Decked means at least one area and no destroyed one.
        /// </summary>
        static bool Decked(Wharf w)
        {
            return w.Areas != null && w.Areas.Length != 0 && w.Areas.All(a => (bool)a);
        }

        /// <summary>
        /// Hands the areas and their origins to CargoPlacement; with no record or no areas, found
        /// stays 0 and the result is false.
        /// </summary>
        internal static bool Place(int house, IslandMarket market, List<Good> goods, out int found)
        {
            found = 0;
            Wharf w;
            return wharves.TryGetValue(house, out w) && w.Areas != null &&
                CargoPlacement.PlaceOnWharf(market, goods, w.Areas, w.Origins, out found);
        }

        internal static IEnumerable<Good> Goods(int house)
        {
            Wharf w;
            if (!wharves.TryGetValue(house, out w) || !Decked(w))
                return Enumerable.Empty<Good>();
            return OnDeck(w);
        }

        /// <summary>
        /// Returns the goods of the first decked wharf whose office port is the market's port, or
        /// none.
        /// </summary>
        internal static IEnumerable<Good> AtPort(IslandMarket market)
        {
            Port port = market ? market.GetPort() : null;
            if (port)
            {
                foreach (Wharf w in wharves.Values)
                    if (Decked(w) && Office.PortOf(w.House) == port)
                        return OnDeck(w);
            }
            return Enumerable.Empty<Good>();
        }

        /// <summary>
        /// Lazy iterator, so the physics query runs when the caller enumerates it. Each area is
        /// queried in world space across all layers, triggers included.
        /// </summary>
        static IEnumerable<Good> OnDeck(Wharf w)
        {
            var seen = new HashSet<Good>();
            foreach (BoxCollider area in w.Areas)
            {
                if (!area)
                    continue;
                foreach (Collider hit in Physics.OverlapBox(area.transform.TransformPoint(area.center), area.size * 0.5f,
                    area.transform.rotation, -1, QueryTriggerInteraction.Collide))
                {
                    // A collider gives its Good directly or through its item's ShipItem. Only
                    // goods that are not held and whose inventory slot is below 100 count, each
                    // once across every area.
                    Good good = hit.GetComponentInParent<Good>();
                    if (!good)
                    {
                        ItemRigidbody body = hit.GetComponentInParent<ItemRigidbody>();
                        ShipItem item = body ? body.GetShipItem() : null;
                        good = item ? item.GetComponent<Good>() : null;
                    }
                    ShipItem ship = good ? good.GetComponent<ShipItem>() : null;
                    if (ship && !ship.held && ship.GetCurrentInventorySlot() < 100 && seen.Add(good))
                        yield return good;
                }
            }
        }

        /// <summary>
        /// The mutable per-house record. It holds what was made and the game objects changed, so
        /// each change can be undone.
        /// </summary>
        sealed class Wharf
        {
            internal int House;
            internal Transform Island;
            internal GameObject[] Cleats;
            /// <summary>
            /// Unscaled times before which Build and MakeYard don't try again.
            /// </summary>
            internal float RetryAt;
            internal float YardRetryAt;
            internal GameObject Built;
            internal BoxCollider[] Areas;
            internal Vector3[] Origins;
            internal GameObject YardRoot;
            internal GameObject Documents;
            internal GameObject Keeper;
            internal Shipyard Yard;
            /// <summary>
            /// Set only while a cut or taken part is in place, and cleared on restore.
            /// </summary>
            internal MeshFilter WallFilter;
            internal MeshCollider WallCollider;
            internal Mesh WallGame;
            internal BoxCollider FenceCollider;
            internal MeshFilter CombinedFilter;
            internal Mesh CombinedGame;
            /// <summary>
            /// Lamp copies live under the scene's root, not under Built, so they are destroyed
            /// apart from it.
            /// </summary>
            internal List<GameObject> Lamps;
            internal IslandStreetlightsManager LampManager;
            internal float BuiltAt;
        }
    }
}
