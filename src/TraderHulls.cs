using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    // Stripped copies of the hulls the traders are shown on: taken once at the start menu, one template
    // per hull and per sail plan.
    internal static class TraderHulls
    {
        /// <summary>
        /// Set at the very start of Capture, before any work, so a capture that throws is never
        /// tried again.
        /// </summary>
        internal static bool Captured { get; private set; }
        /// <summary>
        /// Inactive parent of every template; clones put under it stay inactive in the hierarchy,
        /// and DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        internal static GameObject holder;
        /// <summary>
        /// Null when TraderOutfits returns none, in which case MakeTemplate adds no helmsman.
        /// </summary>
        internal static GameObject helmsman;
        /// <summary>
        /// A 1x1 fully transparent texture made once in Capture.
        /// </summary>
        internal static Texture2D cleanDirt;
        /// <summary>
        /// Visual copies of lantern prefabs keyed by their PrefabsDirectory index; indices that
        /// have no prefab are never added, so readers use TryGetValue.
        /// </summary>
        private static readonly Dictionary<int, GameObject> lanterns = new Dictionary<int, GameObject>();

        // traders spawned on their copies so far / pooled over every definition of the hull
        internal static int Built { get { return pool.Values.Sum(l => l.Count); } }
        /// <summary>
        /// Each template key contributes Rules.TraderPool(key) to the sum, so a hull with stock and
        /// plan templates counts several times.
        /// </summary>
        internal static int Total { get { return templates.Keys.Sum(Rules.TraderPool); } }

        #region captured templates and the copies on board

        /// <summary>
        /// Keyed by Rules.TraderKey(plan, hull); stock templates use a null plan.
        /// </summary>
        internal static readonly Dictionary<string, HullTemplate> templates = new Dictionary<string, HullTemplate>();
        /// <summary>
        /// The stock template of a hull, found through the same key a null plan gives.
        /// </summary>
        internal static HullTemplate Template(int hull) { return Template(Rules.TraderKey(null, hull)); }
        /// <summary>
        /// A null key returns null instead of reaching TryGetValue, which would throw on it.
        /// </summary>
        internal static HullTemplate Template(string key)
        { HullTemplate t; return key != null && templates.TryGetValue(key, out t) ? t : null; }
        internal static IEnumerable<HullTemplate> Templates { get { return templates.Values; } }

        /// <summary>
        /// Flattens every key's list of spawned copies into one sequence.
        /// </summary>
        internal static IEnumerable<TraderCopy> Copies { get { return pool.Values.SelectMany(l => l); } }
        /// <summary>
        /// Spawned trader copies grouped by template key; Built sums the list lengths.
        /// </summary>
        internal static readonly Dictionary<string, List<TraderCopy>> pool = new Dictionary<string, List<TraderCopy>>();

        internal static readonly Dictionary<int, GameObject> goodLooks = new Dictionary<int, GameObject>();
        internal static readonly Dictionary<int, KeyValuePair<Quaternion, Bounds>> goodShapes =
            new Dictionary<int, KeyValuePair<Quaternion, Bounds>>();
        /// <summary>
        /// Reflection handles on private fields of ReefEffectAnimUniversal; AccessTools yields null
        /// when a field is absent, which is why ReadSails checks reefFurled and reads reefMaterial
        /// with ?.
        /// </summary>
        internal static readonly FieldInfo reefFurled = AccessTools.Field(typeof(ReefEffectAnimUniversal), "isFurled");
        internal static readonly FieldInfo reefMaterial = AccessTools.Field(typeof(ReefEffectAnimUniversal), "unfurledMaterial");
        /// <summary>
        /// Membership sets that let other code tell the parts of trader copies from the game's own
        /// objects through IsCopy.
        /// </summary>
        internal static readonly HashSet<Rigidbody> bodies = new HashSet<Rigidbody>();
        internal static readonly HashSet<WindCloth> copyWinds = new HashSet<WindCloth>();
        internal static readonly HashSet<ReefEffectAnimUniversal> copyReefs = new HashSet<ReefEffectAnimUniversal>();
        /// <summary>
        /// The Unity bool test also rejects a null or destroyed body before the set lookup.
        /// </summary>
        internal static bool IsCopy(Rigidbody body) { return body && bodies.Contains(body); }
        internal static bool IsCopy(WindCloth w) { return copyWinds.Contains(w); }
        internal static bool IsCopy(ReefEffectAnimUniversal r) { return copyReefs.Contains(r); }

        #endregion

        // The components a trader may keep: a hull and its rigging only.
        internal static readonly HashSet<string> Keep = new HashSet<string>
        {
            "MeshFilter", "MeshRenderer", "SkinnedMeshRenderer", "Cloth", "Animator", "LODGroup", "Sail", "SailConnections",
            "WindCloth", "ReefEffectAnimUniversal", "ReefEffectScaleUniversal", "ReefEffectJib", "ReefEffectJunkSail",
            "ReefEffectSquareBoom", "RopeEffect", "LineRenderer"
        };

        /// <summary>
        /// Layer given to the "player collider" objects MakeTemplate adds to each copy.
        /// </summary>
        private const int PlayerHullLayer = 12;

        /// <summary>
        /// Counts Poll calls made after the save manager and the shifting world exist, including
        /// calls made while playing.
        /// </summary>
        private static int frames;

        // Once the start menu has been up for five frames, the templates are taken.
        internal static void Poll()
        {
            // After capture, each Poll call advances the plan queue by at most one step until
            // PlansDone.
            if (Captured)
            {
                if (!PlansDone) PlanStep();
                return;
            }
            if (!SaveLoadManager.instance || !Refs.shiftingWorld) return;
            // The counter is bumped before the game-state test, so it keeps rising in game, but a
            // capture from here only happens on a menu frame, five or more calls in.
            if (++frames < 5 || GameState.playing || GameState.currentlyLoading) return;
            // atMenu true lets the queued plans stay for PlanStep.
            Capture(true);
        }

        /// <summary>
        /// Entry used once the game starts: if the templates were already taken, pending plans are
        /// stopped and the stock rig restored; otherwise a capture runs with atMenu false, which
        /// drops every plan.
        /// </summary>
        internal static void Capture()
        { if (Captured) { if (!PlansDone) StopPlans("the game started before every plan was taken"); return; } Capture(false); }

        private static void Capture(bool atMenu)
        {
            // Captured is raised before the try so neither a failure nor a re-entrant call repeats
            // the capture.
            if (Captured) return;
            Captured = true;
            var sw = Stopwatch.StartNew();
            try
            {
                // LaneMap and the chaotic-wind lookup load first, ahead of any template.
                LaneMap.Load();
                TraderSailing.LookForChaoticWind();
                // The holder exists before any template, because MakeTemplate instantiates each
                // copy under holder.transform.
                holder = new GameObject("EconomyOverhaul trader templates");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                helmsman = TraderOutfits.HelmsmanTemplate();
                foreach (var i in Rules.TraderLanterns())
                {
                    // An index past the end of the directory, or a missing directory, gives a null
                    // prefab and that lantern is skipped.
                    var prefab = PrefabsDirectory.instance && PrefabsDirectory.instance.directory.Length > i
                        ? PrefabsDirectory.instance.directory[i] : null;
                    if (!prefab) continue;
                    var copy = TraderOutfits.Visual(prefab);
                    lanterns[i] = copy;
                    // The bounds are kept so MakeTemplate can shift each placed lantern by the
                    // centre of its box.
                    lanternBoxes[i] = TraderOutfits.ItemBounds(copy);
                    // Every light in the lantern copy, active or not, is switched off and casts no
                    // shadows.
                    foreach (var l in copy.GetComponentsInChildren<Light>(true)) { l.shadows = LightShadows.None; l.enabled = false; }
                }
                // A clean 1x1 transparent texture.
                cleanDirt = new Texture2D(1, 1);
                // Apply uploads the pixel; without it the texture keeps its unset contents.
                cleanDirt.SetPixel(0, 0, new Color(0f, 0f, 0f, 0f));
                cleanDirt.Apply();
                // Each hull has its own try, so one failing hull does not stop the rest.
                foreach (var hull in HullData.Hulls)
                    try
                    {
                        // A hull whose data cannot be read from its ship gets no template;
                        // Original may pass null here.
                        if (!HullData.ReadFromShip(hull, Original(hull))) continue;
                        var t = MakeTemplate(hull, null);
                        if (t == null) continue;
                        // A later template with the same key replaces the earlier one.
                        templates[t.Key] = t;
                        Plugin.Log?.LogInfo("Visible traders: hull " + hull + " template " + t.Report);
                    }
                    catch (Exception e) { Plugin.Log?.LogError("Visible traders: the template of hull " + hull + " failed: " + e); }
                // After the hull templates: the plans are queued, to be taken one at a time by PlanStep.
                try
                {
                    // Plans are read in their own try; on failure the queue is cleared so
                    // PlansDone becomes true and PlanStep never runs.
                    TraderRigs.Load();
                    // Ordering by hull then by ordinal name keeps every plan of one hull next to
                    // each other, which PlanStep relies on: it restores a hull's rig as soon as
                    // the next queued plan names another hull.
                    if (TakePlans)
                        foreach (var p in TraderRigs.Plans.OrderBy(p => p.Hull).ThenBy(p => p.Name, StringComparer.Ordinal))
                            { if (templates.ContainsKey(Rules.TraderKey(null, p.Hull))) planQueue.Enqueue(p.Name);
                              else Plugin.Log?.LogWarning("Visible traders: plan " + p.Name + " not taken: no stock " +
                                "template of hull " + p.Hull + "."); }
                    // Outside the menu the plans are dropped at once, since PlanStep re-rigs the
                    // real hull over several calls and stops as soon as the game is playing or
                    // loading.
                    if (!atMenu && planQueue.Count > 0)
                    { Plugin.Log?.LogWarning("Visible traders: the game started before the start menu's " +
                        "templates: no sail plans this session (" + planQueue.Count + "); their traders keep the stock rig."); planQueue.Clear(); }
                }
                catch (Exception e) { planQueue.Clear(); Plugin.Log?.LogError("Visible traders: reading the sail plans failed: " + e); }
            }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: taking the hull templates failed: " + e); }
            // Summary line: templates taken out of all hulls, time taken, the helmsman, the
            // lantern indices and the plans waiting.
            Plugin.Log?.LogInfo("Visible traders: " + templates.Count + " of " + HullData.Hulls.Length +
                " hull templates taken in " + sw.ElapsedMilliseconds + " ms (helmsman " + (helmsman ? "yes, " + TraderOutfits.outfitReport : "none") + ", lanterns " +
                (lanterns.Count > 0 ? string.Join(", ", lanterns.Keys.Select(k => k.ToString()).ToArray()) : "none") +
                "); " + planQueue.Count + " sail plans to take.");
            // The plan stopwatch starts from zero here, so PlanMs reports only the time spent
            // inside PlanStep.
            planWatch.Reset();
        }

        #region sail plans: kits of traders sailing under the player's rigging

        // One plan at a time; the hull's own rig is put back once the plans of that hull are taken.
        internal static bool PlansDone { get { return planQueue.Count == 0 && planHull < 0; } }
        /// <summary>
        /// Counts templates made from a plan, leaving out those flagged as fleet.
        /// </summary>
        internal static int PlanTemplates
        { get { return templates.Values.Count(t => t.Plan != null && !t.Fleet); } }
        internal static double PlanMs { get { return planWatch.Elapsed.TotalMilliseconds; } }
        /// <summary>
        /// Plan names waiting, ordered by hull then name.
        /// </summary>
        private static readonly Queue<string> planQueue = new Queue<string>();
        /// <summary>
        /// Hull whose real rig is currently swapped for a plan's, or -1 when the stock rig is on.
        /// </summary>
        private static int planHull = -1;
        private static readonly Stopwatch planWatch = new Stopwatch();
        /// <summary>
        /// Calls left before the loaded plan's template is taken; set to 2 after each PutOn.
        /// </summary>
        private static int planWait;
        /// <summary>
        /// Name of the plan whose rig is on the hull and waits to be copied; null when none.
        /// </summary>
        private static string planLoaded;
        /// <summary>
        /// Clone of the hull's own rig, taken before its first plan goes on and cleared by
        /// PutStockBack.
        /// </summary>
        private static SaveBoatCustomizationData planStock;
        /// <summary>
        /// Copy of GameState.modData taken with the stock rig; PutStockBack writes it back.
        /// </summary>
        private static Dictionary<string, string> planModData;
        /// <summary>
        /// The part options used for each plan, read by MakeTemplate to list where a plan differs
        /// from the stock rig.
        /// </summary>
        internal static readonly Dictionary<string, int[]> planOptions = new Dictionary<string, int[]>();
        /// <summary>
        /// A separate clone of each hull's stock rig that stays after PutStockBack clears
        /// planStock.
        /// </summary>
        internal static readonly Dictionary<int, SaveBoatCustomizationData> StockRigs = new Dictionary<int, SaveBoatCustomizationData>();
        /// <summary>
        /// Private Mast method used as a coroutine to restart each sail's swing check; when it
        /// cannot be found, PutStockBack restarts nothing.
        /// </summary>
        private static readonly MethodInfo checkInitialAngles = AccessTools.Method(typeof(Mast), "CheckInitialAngles");
        /// <summary>
        /// When false, Capture queues no plans and every trader keeps the stock rig.
        /// </summary>
        internal static bool TakePlans = true;

        /// <summary>
        /// One step of the plan state machine per call: either wait for or copy the loaded plan, or
        /// restore the stock rig when the hull changes or the queue is empty, or load the next plan
        /// onto the real hull.
        /// </summary>
        private static void PlanStep()
        {
            // Once the game runs the real hull must carry its own rig again, so the remaining
            // plans are abandoned here.
            if (GameState.playing || GameState.currentlyLoading) { StopPlans("the game started before every plan was taken"); return; }
            planWatch.Start();
            try
            {
                // the last plan's template is taken a couple of frames after its rig was put on
                if (planLoaded != null)
                {
                    // With planWait at 2 the first call after PutOn only counts down to 1 and
                    // returns; the second reaches 0 and copies the hull.
                    if (--planWait > 0) return;
                    // planLoaded is cleared before MakeTemplate so a plan that throws is not tried
                    // again.
                    var name = planLoaded; planLoaded = null;
                    var t = MakeTemplate(planHull, name);
                    // The number of sails the plan asks for, 0 when the plan cannot be found.
                    var asked = TraderRigs.Of(name)?.Sails.Count ?? 0;
                    // Fewer sails than asked means some rigged masts were inactive, so the
                    // template is dropped and the plan's traders fall back to the stock template
                    // under its own key.
                    if (t != null && t.Sails.Count < asked)
                    {
                        // Names each inactive mast that carries sails together with the highest
                        // switched-off object above it, for the warning.
                        var hullBoat = Original(planHull);
                        var switchedOff = (hullBoat ? hullBoat.GetComponent<BoatRefs>()?.masts
                            .Where(m => m && m.sails.Count > 0 && !m.gameObject.activeInHierarchy)
                            .Select(m => m.name + " under " + FirstOff(m.transform)).ToArray() : null) ?? new string[0];
                        Plugin.Log?.LogWarning("Visible traders: plan " + name + " not used: " + t.Sails.Count +
                            " of its " + asked + " sails on" + (switchedOff.Length > 0 ? " (masts switched off: " + string.Join(", ", switchedOff) + ")" : "") + "; its traders keep the stock rig. " + t.Report);
                        // The rejected copy is destroyed so it does not stay under the holder.
                        UnityEngine.Object.Destroy(t.Root);
                    }
                    else if (t != null)
                    {
                        templates[t.Key] = t;
                        Plugin.Log?.LogInfo("Visible traders: plan " + name + " template " + t.Report);
                    }
                    return;
                }
                // && binds before ||, so this restores the stock rig when the queue is empty, or
                // when a hull is swapped and the next plan names another hull; that next plan is
                // started on a later call.
                if (planQueue.Count == 0 || planHull >= 0 && TraderRigs.Of(planQueue.Peek())?.Hull != planHull)
                {
                    PutStockBack();
                    return;
                }
                // A queued name TraderRigs no longer knows is dropped without a message.
                var p = TraderRigs.Of(planQueue.Dequeue());
                if (p == null) return;
                var boat = Original(p.Hull);
                var custom = boat ? boat.GetComponent<SaveableBoatCustomization>() : null;
                if (!custom) { Plugin.Log?.LogWarning("Visible traders: plan " + p.Name + " not taken: hull " + p.Hull + " has no rig."); return; }
                // The rig put on the hull must be the plan's.
                var misfit = TraderRigs.Check(p, boat.GetComponent<BoatCustomParts>(), boat.GetComponent<BoatRefs>(), false);
                if (misfit != null) { Plugin.Log?.LogWarning("Visible traders: plan " + p.Name + " not used (" + misfit + "): its traders keep the stock rig."); return; }
                // Only the first plan of a hull saves the stock state; later plans of the same
                // hull go straight on top of the previous plan's rig.
                if (planHull < 0)
                {
                    // The stock rig and the mod data are kept for PutStockBack.
                    planHull = p.Hull;
                    planModData = GameState.modData != null ? new Dictionary<string, string>(GameState.modData) : null;
                    // The masts' running coroutines stop before the rig is swapped; PutStockBack
                    // starts the swing checks again.
                    foreach (var m in boat.GetComponent<BoatRefs>().masts) if (m) m.StopAllCoroutines();
                    // Two separate clones, so the working copy and the lasting StockRigs entry do
                    // not share one object.
                    planStock = TraderRigs.Clone(custom.GetData());
                    StockRigs[p.Hull] = TraderRigs.Clone(planStock);
                }
                // The hull part options chosen from the masts the plan's sails need; basis is only
                // used in the log line.
                var parts = TraderRigs.MastParts(p, boat.GetComponent<BoatCustomParts>(), boat.GetComponent<BoatRefs>(), out var basis);
                planOptions[p.Name] = parts;
                Plugin.Log?.LogInfo("Visible traders: plan " + p.Name + "'s hull parts from its sails' masts: " + basis +
                    " (options " + string.Join(",", parts.Select(o => o.ToString()).ToArray()) + ")");
                TraderRigs.PutOn(custom, p, parts, null);
                var off = boat.GetComponent<BoatRefs>().masts
                    .Where(m => m && m.sails.Count > 0 && !m.gameObject.activeInHierarchy)
                    .Select(m => m.name + " under " + FirstOff(m.transform)).ToArray();
                if (off.Length > 0) Plugin.Log?.LogWarning("Visible traders: plan " + p.Name + " loaded with masts switched off: " + string.Join(", ", off));
                // The template is taken two calls later, once the new rig has settled into the
                // scene.
                planLoaded = p.Name; planWait = 2;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Visible traders: a sail plan failed: " + e);
                // On any failure the pending plan is forgotten and the hull gets its own rig back.
                planLoaded = null; PutStockBack();
            }
            finally { planWatch.Stop(); }
        }

        // Puts the hull's own rig and the mod data back and restarts the masts' swing checks.
        private static void PutStockBack()
        {
            // The swap state is cleared first, so PlansDone can become true even on the early
            // returns below.
            var hull = planHull; planHull = -1; planLoaded = null;
            // No hull swapped, or no stock rig saved: nothing to put back.
            if (hull < 0 || planStock == null) { return; }
            try
            {
                var boat = Original(hull);
                var custom = boat ? boat.GetComponent<SaveableBoatCustomization>() : null;
                if (!custom) return;
                // The mod data is restored before LoadData and again in finally, so whatever
                // LoadData or an exception leaves in it is replaced by the saved copy.
                if (planModData != null && GameState.modData != null) { GameState.modData.Clear(); foreach (var e in planModData) GameState.modData[e.Key] = e.Value; }
                // A fresh clone is loaded, so the boat never holds planStock, which is nulled
                // below.
                custom.LoadData(TraderRigs.Clone(planStock));
                var reopened = 0;
                // Restarts CheckInitialAngles for every sail on every mast; mast.sails is copied
                // with ToList before the loop starts coroutines.
                if (checkInitialAngles != null)
                    foreach (var mast in boat.GetComponent<BoatRefs>().masts)
                        if (mast) foreach (var sail in mast.sails.ToList())
                            if (sail) { mast.StartCoroutine((System.Collections.IEnumerator)checkInitialAngles.Invoke(mast, new object[] { sail })); reopened++; }
                Plugin.Log?.LogInfo("Visible traders: hull " + hull + "'s own rig put back (" + planStock.sails.Count + " sails, " + reopened + " swing checks started).");
            }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: putting hull " + hull + "'s own rig back failed: " + e); }
            finally
            {
                if (planModData != null && GameState.modData != null) { GameState.modData.Clear(); foreach (var e in planModData) GameState.modData[e.Key] = e.Value; }
                // The saved state is dropped even when restoring failed, so the next hull starts
                // clean.
                planModData = null; planStock = null;
            }
        }

        /// <summary>
        /// Walks from t up to and including the object that holds BoatRefs and returns the name of
        /// the highest inactive object on the way. Example: a mast under an inactive "Rig B" under
        /// the active boat root returns "Rig B"; with nothing inactive it returns "none".
        /// </summary>
        private static string FirstOff(Transform t)
        {
            string off = null;
            for (var x = t; x; x = x.parent)
            { if (!x.gameObject.activeSelf) off = x.name; if (x.GetComponent<BoatRefs>()) break; }
            return off ?? "none";
        }

        private static void StopPlans(string why)
        {
            // A loaded but not yet copied plan counts as one more plan not taken.
            var left = planQueue.Count + (planLoaded != null ? 1 : 0);
            planQueue.Clear();
            PutStockBack();
            if (left > 0) Plugin.Log?.LogWarning("Visible traders: " + left + " sail plans not taken (" + why + "); their traders keep the stock rig.");
        }

        #endregion

        /// <summary>
        /// Local bounds of each lantern copy, keyed like lanterns.
        /// </summary>
        private static readonly Dictionary<int, Bounds> lanternBoxes = new Dictionary<int, Bounds>();
        /// <summary>
        /// Finds the scene's boat for a hull. When the hull's row names an object, only a saveable
        /// object of that name with PurchasableBoat and BoatRefs counts and there is no fallback.
        /// Otherwise the hull number first indexes the current saveable objects, then every
        /// SaveableObject with that scene index in a valid scene under an active root is tried.
        /// </summary>
        internal static PurchasableBoat Original(int hull)
        {
            var all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            var row = HullData.Row(hull);
            if (row != null && row.Object.Length > 0)
            {
                // By name.
                if (all != null)
                    foreach (var o in all)
                        if (o && o.name == row.Object && o.GetComponent<PurchasableBoat>() && o.GetComponent<BoatRefs>())
                            return o.GetComponent<PurchasableBoat>();
                return null;
            }
            var found = all != null && hull < all.Length && all[hull] ? all[hull].GetComponent<PurchasableBoat>() : null;
            if (found && found.GetComponent<BoatRefs>()) return found;
            foreach (var s in Resources.FindObjectsOfTypeAll<SaveableObject>())
                if (s && s.sceneIndex == hull && s.gameObject.scene.IsValid() && s.transform.root.gameObject.activeSelf &&
                    s.GetComponent<PurchasableBoat>() && s.GetComponent<BoatRefs>())
                    return s.GetComponent<PurchasableBoat>();
            return null;
        }

        /// <summary>
        /// Checks activeSelf from t up to but not including root, so a sail under an inactive mast
        /// is rejected while the root's own state, such as a copy under the inactive holder, is
        /// ignored.
        /// </summary>
        internal static bool ActiveUnder(Transform t, Transform root)
        { for (var x = t; x && x != root; x = x.parent) if (!x.gameObject.activeSelf) return false; return true; }

        /// <summary>
        /// Sibling indices from just below root down to t. Example: root/child 1/child 0 gives [1,
        /// 0]; t equal to root gives an empty path.
        /// </summary>
        internal static int[] IndexPath(Transform t, Transform root)
        { var l = new List<int>(); for (var x = t; x && x != root; x = x.parent) l.Insert(0, x.GetSiblingIndex()); return l.ToArray(); }

        /// <summary>
        /// Follows an IndexPath back down from root; an index past a child count returns null
        /// instead of throwing.
        /// </summary>
        internal static Transform FindIndex(Transform root, int[] path)
        { var t = root; foreach (var i in path) { if (i >= t.childCount) return null; t = t.GetChild(i); } return t; }

        // Sails active in the hull, with their kind and the angle range they swing in.
        private sealed class SailData
        {
            /// <summary>
            /// Path from the boat root to the sail, replayed on the clone with FindIndex.
            /// </summary>
            internal int[] Path;
            /// <summary>
            /// One of "angle", "jib", "square" or "none", set by ReadSails from the sail's
            /// controllers.
            /// </summary>
            internal string Kind = "none";
            internal float Min, Max, Closest;
            internal Vector3 Axis;
            internal Vector3 InitEuler;
            internal Quaternion InitRot;
            /// <summary>
            /// NaN means no right-side jib winch was read; Rig then uses 16 degrees.
            /// </summary>
            internal float CloseL = float.NaN;
            internal bool Furled;
            internal bool Junk;
            internal Material Unfurled;
            internal int[] ClothPath;
        }
        /// <summary>
        /// Reads every sail active under the boat: its index path, its swing range and kind from
        /// the controllers that drive its hinge, and whether it is furled. The plan flag keeps the
        /// sail's own range instead of the hull's table.
        /// </summary>
        private static List<SailData> ReadSails(PurchasableBoat boat, int hull, bool plan)
        {
            var list = new List<SailData>();
            var root = boat.transform;
            var angleControllers = root.GetComponentsInChildren<RopeControllerSailAngle>(true);
            var jibs = root.GetComponentsInChildren<RopeControllerSailAngleJib>(true);
            foreach (var sail in root.GetComponentsInChildren<Sail>(true))
            {
                // Sails switched off in the hierarchy are left out, so a template never counts
                // rigging the hull is not showing.
                if (!ActiveUnder(sail.transform, root)) continue;
                var joint = sail.GetComponent<HingeJoint>();
                var d = new SailData { Path = IndexPath(sail.transform, root), Min = sail.minAngle, Max = sail.maxAngle };
                if (joint) d.Axis = joint.axis;
                // A sail counts as an angle sail when a RopeControllerSailAngle drives its own
                // HingeJoint, and as a jib when a jib controller's master does.
                var ctl = joint ? angleControllers.FirstOrDefault(c => c && c.sailHinge == joint) : null;
                var jb = joint ? jibs.Where(c => c && c.jibAngleMaster && c.jibAngleMaster.sailHinge == joint).ToArray() : new RopeControllerSailAngleJib[0];
                if (ctl)
                {
                    d.Kind = "angle"; d.Closest = ctl.limitBothClosestAngle;
                    d.InitEuler = Fields.Get<Vector3>(ctl, "initialEulerAngles");
                    // The hull's own swing range for the masts it names.
                    if (!plan && sail.transform.parent && HullData.Range(hull, sail.transform.parent.name, out var r))
                    { d.Min = r.x; d.Max = r.y; }
                }
                else if (jb.Length > 0)
                {
                    // The closest angle comes from the right-side winch; the initial rotation from
                    // the first controller's master.
                    d.Kind = "jib"; foreach (var c in jb) if (c.side == RopeControllerSailAngleJib.JibWinch.Right) d.CloseL = c.closestAngle;
                    d.InitRot = Fields.Get<Quaternion>(jb[0].jibAngleMaster, "initialLocalRot");
                }
                else if (sail.GetComponent<SquareAngleMaster>())
                { d.Kind = "square"; d.Junk = Rules.JunkSquare(sail.prefabIndex) || sail.name.IndexOf("square junk", StringComparison.OrdinalIgnoreCase) >= 0; }
                var reef = sail.GetComponent<ReefEffectAnimUniversal>();
                // A furled reef sail with cloth records the unfurled material and the cloth's
                // path, so the copy can be shown unfurled.
                if (reef && sail.cloth && reefFurled != null && (bool)reefFurled.GetValue(reef))
                {
                    d.Furled = true;
                    d.Unfurled = reefMaterial?.GetValue(reef) as Material;
                    d.ClothPath = IndexPath(sail.cloth.transform, root);
                }
                list.Add(d);
            }
            return list;
        }

        /// <summary>
        /// Turns SailData into a SailRig on the clone: picks the base rotation, finds the angle
        /// Zero at which the sail's force axis lies most athwartships, decides which side is
        /// starboard, and notes in pastLimit when full bracing would leave the range.
        /// </summary>
        private static SailRig Rig(Transform t, SailData d, Vector3 fwd, Vector3 right, bool allSquare)
        {
            // The probing below rotates the copy's transform; rest is kept to put it back.
            var rest = t.localRotation;
            var rig = new SailRig { T = t, Rest = rest, Base = rest };
            // The force axis is the transform's right for yards and its up otherwise.
            Vector3 Force() { return rig.Yard ? t.right : t.up; }
            // A range only replaces the SailRig defaults when Max is above Min.
            if (d.Max > d.Min) { rig.Lo = d.Min; rig.Hi = d.Max; }
            if (d.Kind == "square")
            {
                var e = t.localEulerAngles;
                // Junk squares are driven like fore-and-afts (kind 1) but as yards; true squares
                // are kind 3. The base drops the roll about z.
                rig.Kind = d.Junk ? 1 : 3; rig.Yard = true;
                rig.Base = Quaternion.Euler(e.x, e.y, 0f);
            }
            else if (d.Kind == "angle")
            {
                var e = t.localEulerAngles;
                // Take the slant the prefab gave it, where it was read.
                var z = d.InitEuler.sqrMagnitude < 0.000001f ? e.z : d.InitEuler.z;
                rig.Kind = 1; rig.Base = Quaternion.Euler(e.x, e.y, z);
                rig.Closest = Mathf.Abs(d.Closest);
            }
            else if (d.Kind == "jib")
            {
                rig.Kind = 2;
                // An all-zero quaternion is the unset default and not a rotation, so the rest
                // rotation is used instead.
                rig.Base = d.InitRot.x == 0f && d.InitRot.y == 0f && d.InitRot.z == 0f && d.InitRot.w == 0f ? rest : d.InitRot;
                rig.Axis = d.Axis;
                // No winch angle read: 16 degrees.
                rig.Closest = float.IsNaN(d.CloseL) ? 16f : Mathf.Abs(d.CloseL);
            }
            rig.Face = rig.Yard ? Vector3.right : Vector3.up;
            // Sails of no known kind keep Zero and Star at their defaults and are not probed.
            if (rig.Kind == 0) return rig;
            // All but squares seek the angle whose force axis lies most athwartships.
            if (rig.Kind != 3)
            {
                var best = -1f;
                // Steps of half a degree over the range, or over -90..90 for junk-square yards.
                // Force axes whose horizontal part is under 0.3 long are nearly vertical and
                // skipped; the rest score by |dot| with the beam and the best score becomes Zero.
                for (var r = rig.Yard ? -90f : rig.Lo; r <= (rig.Yard ? 90f : rig.Hi); r += .5f)
                {
                    t.localRotation = rig.Base * Quaternion.AngleAxis(r, rig.Axis);
                    var f = Force(); f.y = 0f;
                    if (f.magnitude < .3f) continue;
                    var c = Mathf.Abs(Vector3.Dot(f.normalized, right));
                    if (c > best) { best = c; rig.Zero = r; }
                }
            }
            // Whichever side turns the force axis further forward is the star.
            var farthest = float.MinValue;
            // At Zero plus and minus 30 degrees the horizontal force axis is flipped onto the
            // starboard side of the beam; the side that then points further toward the bow becomes
            // Star, 1 or -1.
            foreach (var side in new[] { 1f, -1f })
            {
                t.localRotation = rig.Base * Quaternion.AngleAxis(rig.Zero + side * 30f, rig.Axis);
                var f = Force(); f.y = 0f;
                f = f.normalized; if (Vector3.Dot(f, right) < 0f) f = -f;
                var a = Vector3.Dot(f, fwd);
                if (a > farthest) { farthest = a; rig.Star = side; }
            }
            // The probing is undone so the copy keeps its captured pose.
            t.localRotation = rest;
            // Squares brace to Rules.SquareBraceMost, every other kind to 80 degrees either way.
            var most = (float)(rig.Kind == 3 ? Rules.SquareBraceMost(allSquare) : 80.0);
            foreach (var side in new[] { 1, -1 })
            {
                var a = rig.Zero + rig.Star * side * most;
                // Example: Zero 0, range -60..60 and 80 degrees of bracing puts both 80 and -80
                // outside, so two entries go to the report; 0.01 of slack lets exact edges pass.
                if (a < rig.Lo - .01f || a > rig.Hi + .01f)
                    pastLimit.Add(d.Kind + " " + (side > 0 ? "starboard" : "port") + " " + most.ToString("F0") +
                        " (range " + rig.Lo.ToString("F0") + ".." + rig.Hi.ToString("F0") + " about " + rig.Zero.ToString("F0") + ")");
            }
            return rig;
        }
        /// <summary>
        /// Cleared at the start of each MakeTemplate and filled by Rig, for that template's report.
        /// </summary>
        private static readonly List<string> pastLimit = new List<string>();

        // The sail's face: the normal of its skinned cloth mesh, summed over the triangles facing the
        // largest one, read through the skinning and rotated into the sail's own frame.
        private static void ReadFace(SailRig rig, System.Text.StringBuilder why)
        {
            // Any failure sets lost and leaves the Face Rig gave, the unit force axis.
            var cloth = rig.T.GetComponentInChildren<Cloth>(true);
            var skin = cloth ? cloth.GetComponent<SkinnedMeshRenderer>() : null;
            var mesh = skin ? skin.sharedMesh : null;
            string lost = !cloth ? "no cloth" : !mesh ? "no mesh" : !mesh.isReadable ? "mesh not readable" : null;
            if (lost == null)
            {
                var v = mesh.vertices; var tris = mesh.triangles;
                // Cross product of a triangle's edges: its normal, with length twice its area.
                Vector3 Tri(int i) { return Vector3.Cross(v[tris[i + 1]] - v[tris[i]], v[tris[i + 2]] - v[tris[i]]); }
                var best = Vector3.zero;
                // The triangle with the largest cross product sets the main direction.
                for (var i = 0; i + 2 < tris.Length; i += 3) { var c = Tri(i); if (c.sqrMagnitude > best.sqrMagnitude) best = c; }
                var sum = Vector3.zero; var area = 0f;
                // Only triangles facing the same way as the largest are summed.
                for (var i = 0; i + 2 < tris.Length; i += 3) { var c = Tri(i); if (Vector3.Dot(c, best) <= 0f) continue; sum += c; area += c.magnitude; }
                // flat is the summed normal's length over the summed areas: 1 for a plane, lower
                // as the cloth curves. Two equal triangles at 90 degrees give about 0.71; below
                // 0.5 the face is not used.
                var flat = area > 1e-6f ? sum.magnitude / area : 0f;
                if (flat < .5f) { lost = "flat " + flat.ToString("F2"); }
                else
                {
                    var bones = skin.bones; var poses = mesh.bindposes;
                    // The root bone first, else bone zero, else the renderer's own transform.
                    var idx = skin.rootBone != null ? Array.IndexOf(bones, skin.rootBone) : -1;
                    if (idx < 0 || idx >= poses.Length) idx = bones.Length > 0 && poses.Length > 0 && bones[0] ? 0 : -1;
                    // Bone localToWorld times its bind pose maps mesh space to world space;
                    // without a usable bone the renderer's own matrix is used.
                    var skinning = idx >= 0 ? bones[idx].localToWorldMatrix * poses[idx] : skin.transform.localToWorldMatrix;
                    // Normals transform by the inverse transpose, so non-uniform scale does not
                    // skew the face direction.
                    var n = skinning.inverse.transpose.MultiplyVector(sum).normalized;
                    // The world normal is stored in the sail's own frame, so it follows the sail
                    // as it turns.
                    rig.Face = (Quaternion.Inverse(rig.T.rotation) * n).normalized;
                    var forceAxis = rig.Yard ? rig.T.right : rig.T.up;
                    // Logs how many degrees the face lies off the force axis, the flatness and
                    // which bone was used.
                    why.Append(rig.T.name + " " + (Mathf.Acos(Mathf.Min(1f, Mathf.Abs(Vector3.Dot(n, forceAxis)))) * Mathf.Rad2Deg).ToString("F0") +
                        " off its force axis (flat " + flat.ToString("F2") + ", " + (idx >= 0 ? "bone " + bones[idx].name : "its own transform") + ")");
                    return;
                }
            }
            why.Append(rig.T.name + " its force axis (" + lost + ")");
        }

        // Where the lanterns go: decided from the hull's own lantern places and its masts.
        private static Vector3[] LanternsOnMasts(PurchasableBoat boat, int hull, out string why)
        {
            // Places lanterns for plans, or for hulls with no listed places, from the hull's
            // places and its masts through Rules.LanternsOnMasts.
            var root = boat.transform;
            var b = boat.GetComponent<BoatRefs>();
            // Only active masts that carry more than staysails count, and none whose name contains
            // stay, bowsprit or extension.
            var masts = (b ? b.masts : new Mast[0]).Where(m => m && m.gameObject.activeInHierarchy && !m.onlyStaysails &&
                m.name.IndexOf("stay", StringComparison.OrdinalIgnoreCase) < 0 &&
                m.name.IndexOf("bowsprit", StringComparison.OrdinalIgnoreCase) < 0 &&
                m.name.IndexOf("extension", StringComparison.OrdinalIgnoreCase) < 0).ToList();
            // Each mast becomes six numbers in boat space: position, then up direction; an up
            // whose y is under 0.7 is replaced by straight up.
            var pos = masts.Select(m =>
            { var p = root.InverseTransformPoint(m.transform.position); var u = root.InverseTransformDirection(m.transform.up); if (u.y < .7f) u = Vector3.up; return new double[] { p.x, p.y, p.z, u.x, u.y, u.z }; }).ToList();
            var places = HullData.Lanterns(hull).Select(v => new double[] { v.x, v.y, v.z }).ToList();
            // The fixed 4.3 is passed only when the hull lists no lantern places; otherwise NaN.
            var decided = Rules.LanternsOnMasts(places, pos, places.Count == 0 ? 4.3 : double.NaN);
            var r = decided.Select(a => new Vector3((float)a[0], (float)a[1], (float)a[2])).ToArray();
            // why lists the masts used and the positions chosen, for the template report.
            why = " on " + string.Join(", ", masts.Select(m => m.name).ToArray()) + " at " + string.Join(" ", r.Select(v => v.ToString("F2")).ToArray());
            return r;
        }

        /// <summary>
        /// Template of the scene's own boat for a hull, under the key for that plan, with wheels
        /// found on the boat.
        /// </summary>
        private static HullTemplate MakeTemplate(int hull, string plan)
        { return MakeTemplate(Original(hull), hull, plan, Rules.TraderKey(plan, hull), null); }

        // The template of whatever boat the caller names.
        internal static HullTemplate MakeTemplate(PurchasableBoat boat, int hull, string plan, string key, IList<Transform> wheels)
        {
            // No boat: warns and returns null, which callers treat as no template.
            if (!boat) { Plugin.Log?.LogWarning("Visible traders: hull " + hull + " not found in the scene."); return null; }
            var root = boat.transform;
            // Sails are read on the original, then found again in the clone by index path, as
            // Instantiate copies the hierarchy in the same order.
            var sails = ReadSails(boat, hull, plan != null);
            pastLimit.Clear();
            var goneOver = "";
            int[] want;
            // Lists each part option that differs from the saved stock rig as index:old>new, "-"
            // for options the stock rig lacks. Example: stock [0,1] and wanted [0,2,1] give "1:1>2
            // 2:->1".
            if (plan != null && planOptions.TryGetValue(plan, out want) && planStock != null)
                goneOver = string.Join(" ", Enumerable.Range(0, want.Length)
                    .Where(i => i >= planStock.partActiveOptions.Count || planStock.partActiveOptions[i] != want[i])
                    .Select(i => i + ":" + (i < planStock.partActiveOptions.Count ? planStock.partActiveOptions[i].ToString() : "-") + ">" + want[i]).ToArray());
            // The first active wheel among those the caller passes, else the first active steering
            // wheel on the boat.
            var steering = wheels != null
                ? wheels.FirstOrDefault(w => w && ActiveUnder(w, root))
                : boat.GetComponentsInChildren<GPButtonSteeringWheel>(true)
                    .Where(w => ActiveUnder(w.transform, root)).Select(w => w.transform).FirstOrDefault();
            // Without a wheel the helm comes from HullData, else a point 2 up and 0.3 of
            // HullData.Size(hull).x aft of the origin.
            var seat = steering
                ? root.InverseTransformPoint(steering.position)
                : (HullData.Helm(hull) ?? new Vector3(0f, 2f, -HullData.Size(hull).x * .3f));
            var lanternAt = HullData.Lanterns(hull);
            var lanternWhy = "";
            if (plan != null || lanternAt.Length == 0) lanternAt = LanternsOnMasts(boat, hull, out lanternWhy);
            // worldPositionStays true keeps the original's world pose, which fwd and right below
            // are read from.
            var copy = UnityEngine.Object.Instantiate(boat.gameObject, holder.transform, true);
            copy.name = boat.gameObject.name + " (trader)";
            var t = new HullTemplate { Hull = hull, Plan = plan, Key = key, Root = copy };
            var reddress = plan ?? "stock";
            // The bow and the beam, horizontal.
            var fwd = copy.transform.forward; var right = copy.transform.right;
            // Bow and beam flattened onto the water plane, for the sail probing in Rig.
            fwd.y = 0f; right.y = 0f; fwd.Normalize(); right.Normalize();
            var found = new System.Text.StringBuilder();
            // Only non-junk squares count as kind 3 here, matching the kinds Rig gives.
            var allSquare = Rules.AllSquare(sails.Select(d => d.Kind == "square" && !d.Junk ? 3 : 0));
            foreach (var d in sails)
            {
                // A sail whose path no longer resolves in the clone is skipped.
                var anchor = FindIndex(copy.transform, d.Path);
                if (!anchor) continue;
                var rig = Rig(anchor, d, fwd, right, allSquare);
                t.Sails.Add(rig);
                if (found.Length > 0) found.Append(", ");
                ReadFace(rig, found);
                if (d.Furled && d.Unfurled && d.ClothPath != null)
                {
                    // Furled sails are shown unfurled.
                    var cloth = FindIndex(copy.transform, d.ClothPath);
                    // The unfurled material replaces the cloth's, and the furled mesh is switched
                    // off.
                    var carried = cloth ? cloth.GetComponent<Renderer>() : null;
                    if (carried) carried.sharedMaterial = d.Unfurled;
                    var eff = anchor.GetComponent<ReefEffectAnimUniversal>();
                    if (eff && eff.furledSail) eff.furledSail.enabled = false;
                }
            }
            // The copy's own materials, unless it is a fleet clone.
            var foreigners = HullStrip.OwnMaterials(copy, !FleetCopies.IsFleetClone(boat));
            // The purchase paper and the mooring come off.
            var paper = AccessTools.Field(typeof(PurchasableBoat), "purchaseUI")?.GetValue(boat) as GameObject;
            var paperDone = HullStrip.DropPaper(copy, root, paper);
            var doneMoorings = HullStrip.DropMooring(copy);
            // The player's collider, else the largest solid mesh collider outside the sails.
            var hp = copy.GetComponentsInChildren<HullPlayerCollider>(true).Select(p => p.GetComponent<MeshCollider>()).FirstOrDefault(m => m && m.sharedMesh);
            if (!hp)
            {
                var sailTransforms = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
                // Fallback: the largest solid mesh collider by HullStrip.Volume, leaving out
                // triggers, names with walk or embark, and anything under a sail.
                hp = copy.GetComponentsInChildren<MeshCollider>(true)
                    .Where(m => m.sharedMesh && !m.isTrigger && !m.name.Contains("walk") && !m.name.Contains("embark") &&
                        !sailTransforms.Any(s => m.transform.IsChildOf(s))).OrderByDescending(HullStrip.Volume).FirstOrDefault();
            }
            var playerAt = hp ? hp.transform : null;
            var playerMesh = hp ? hp.sharedMesh : null;
            var clothRopes = HullStrip.DropClothRopes(copy);
            var reefRopes = HullStrip.ReefAndAnchorRopes(copy);

            var cloths = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
            // Cloth flags outside the sails: Drive 0 for those with their own ship body, 1 for
            // those tied to one of the template's sails, 2 for the rest.
            foreach (var w in copy.GetComponentsInChildren<WindClothSimple>(true))
            {
                if (!w.GetComponent<Cloth>() ||
                    cloths.Any(s => w.transform.IsChildOf(s))) continue;
                var beside = w.sail ? t.Sails.FindIndex(s => s.T == w.sail.transform) : -1;
                t.Flags.Add(new FlagRig { T = w.transform, Drive = w.shipRigidbody ? 0 : beside >= 0 ? 1 : 2, Sail = beside, Mult = w.staticMultiplier });
            }

            // Stripping passes, each returning a count for the report.
            var n = HullStrip.Strip(copy);
            var d2 = HullStrip.DropParts(copy);
            int dr, gr;
            var d3 = HullStrip.TrimRopes(copy, reefRopes, out dr, out gr);
            var d4 = HullStrip.TrimColliders(copy);
            // Colliders on layer 8 go.
            foreach (var m in copy.GetComponentsInChildren<Collider>(true).Where(c => c.gameObject.layer == 8).ToList())
            { UnityEngine.Object.DestroyImmediate(m); d4--; }
            var d9 = HullStrip.DropUnbound(copy);

            var walkable = false;
            // Same mesh on a child at zero local offset, so it lines up with the original
            // collider.
            if (playerAt && playerMesh)
            {
                var g = new GameObject("player collider"); g.layer = PlayerHullLayer; g.transform.SetParent(playerAt, false);
                g.AddComponent<MeshCollider>().sharedMesh = playerMesh;
                walkable = true;
            }
            else
            {
                // Else every solid collider outside the sails is copied onto the player layer.
                var sailTransforms = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
                // Each solid non-sail collider is duplicated shape for shape; other collider
                // types, and mesh colliders with no mesh, are skipped.
                foreach (var col in copy.GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger &&
                    !sailTransforms.Any(s => c.transform.IsChildOf(s))).ToList())
                {
                    var g = new GameObject("player collider"); g.layer = PlayerHullLayer; g.transform.SetParent(col.transform, false);
                    if (col is BoxCollider b) { var copyc = g.AddComponent<BoxCollider>(); copyc.center = b.center; copyc.size = b.size; }
                    else if (col is CapsuleCollider c) { var copyc = g.AddComponent<CapsuleCollider>(); copyc.center = c.center; copyc.radius = c.radius; copyc.height = c.height; copyc.direction = c.direction; }
                    else if (col is SphereCollider s) { var copyc = g.AddComponent<SphereCollider>(); copyc.center = s.center; copyc.radius = s.radius; }
                    else if (col is MeshCollider m && m.sharedMesh) { var copyc = g.AddComponent<MeshCollider>(); copyc.sharedMesh = m.sharedMesh; copyc.convex = m.convex; }
                    else { UnityEngine.Object.DestroyImmediate(g); continue; }
                    walkable = true;
                }
            }
            // Snapshot of the sail list before pruning, so flag sail indices can be remapped.
            var sailsBefore = t.Sails.ToList();
            // Sails whose transforms were destroyed while stripping test false and are removed.
            t.Sails.RemoveAll(s => !s.T);
            // Flags that follow a sail take that sail's new index, or the wind when it is gone.
            foreach (var f in t.Flags.Where(f => f.Drive == 1))
            {
                // Example: sail 3 of the old list becomes index 2 once one earlier sail is
                // removed; a removed sail gives -1 and the flag follows the wind.
                f.Sail = t.Sails.IndexOf(sailsBefore[f.Sail]);
                if (f.Sail < 0) f.Drive = 2;
            }
            t.AllSquare = Rules.AllSquare(t.Sails.Select(s => s.Kind));
            t.SquaresKept = Rules.SquaresKept(t.Sails.Select(s => s.Kind));
            // Paths are read again because stripping changes sibling indices; they are read once
            // more after the merge.
            foreach (var s in t.Sails) s.Path = IndexPath(s.T, copy.transform);
            t.Flags.RemoveAll(f => !f.T);
            foreach (var f in t.Flags) f.Path = IndexPath(f.T, copy.transform);
            // Fore-and-afts, then jibs, each ordered along the keel from aft.
            var ordered = t.Sails.Where(s => s.Kind == 1 || s.Kind == 2).OrderBy(s => s.Kind).ThenBy(
                s => copy.transform.InverseTransformPoint(s.T.position).z).ToList();
            for (var i = 0; i < ordered.Count; i++) ordered[i].Order = i;
            var report = string.Join(", ", t.Sails.Select(s => s.T.name + " " +
                (s.Kind == 1 ? s.Yard ? "fore-and-aft (junk square)" : "fore-and-aft" : s.Kind == 2 ? "jib" :
                 s.Kind == 3 ? "square" : "none") + (s.Order >= 0 ? " " + s.Order + ", in to " + s.Closest.ToString("F0") : "")).ToArray());
            // Colliders tagged Boat become Untagged in the copy.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true)) if (c.CompareTag("Boat")) c.tag = "Untagged";
            // Every body in the copy is made kinematic with discrete detection and no
            // interpolation, while still colliding.
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic ||
                    rb.collisionDetectionMode == CollisionDetectionMode.Continuous)
                    rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.detectCollisions = true;
            }
            // Sails stop running and animators are culled completely when not seen.
            foreach (var s in copy.GetComponentsInChildren<Sail>(true)) s.enabled = false;
            foreach (var a in copy.GetComponentsInChildren<Animator>(true)) a.cullingMode = AnimatorCullingMode.CullCompletely;

            if (helmsman)
            {
                var h = UnityEngine.Object.Instantiate(helmsman, copy.transform, false);
                h.name = "helmsman"; h.SetActive(true);
                // The helmsman stands 1 below and 0.7 behind the wheel.
                h.transform.localPosition = seat + new Vector3(0f, -1f, -.7f);
                h.transform.localRotation = Quaternion.identity;
            }
            var li = Rules.TraderLantern(plan, hull);
            // Without a kit for this lantern index no lantern is placed; each placed lantern is
            // shifted by its bounds centre so the box centre sits on the place.
            if (lanterns.TryGetValue(li, out var kit) && kit)
                foreach (var pos in lanternAt)
                {
                    var l = UnityEngine.Object.Instantiate(kit, copy.transform, false);
                    l.name = "lantern"; l.SetActive(true);
                    l.transform.localPosition = pos - lanternBoxes[li].center; t.Lanterns++;
                }
            // The static geometry merged, what is never drawn taken off.
            var done = HullStrip.MergeStatic(copy, t);
            var gone = HullStrip.DropUndrawn(copy, out var removed);
            // The paths read again after the merge.
            foreach (var s in t.Sails) s.Path = IndexPath(s.T, copy.transform);
            foreach (var f in t.Flags) f.Path = IndexPath(f.T, copy.transform);
            // Destroyed merged parts are skipped.
            t.MergedPaths = HullStrip.mergedParts.Where(x => x).Select(x => IndexPath(x, copy.transform)).ToList();
            // Enabled state of each renderer, in GetComponentsInChildren order.
            t.RendererOn = copy.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled).ToArray();
            // The copy itself is switched off as well as sitting under the inactive holder.
            copy.SetActive(false);
            // One line covering every stripping count, sail trim, face, flag and lantern decision,
            // logged by the callers.
            t.Report = "(" + reddress + ", from " + boat.name + (boat.gameObject.activeInHierarchy ? ", active" : ", inactive") + "): " +
                t.Sails.Count + " sails, " + n + " components removed, " + d2 + " parts dropped, " + d4 + " solid colliders kept, " +
                t.RendererOn.Length + " renderers (" + done + " static parts merged: " + HullStrip.mergeWhy + "; never drawn taken off: " +
                gone + " renderers, " + removed + " empty objects), wheel at " + seat.ToString("F2") + "; sail ranges " +
                string.Join(", ", sails.Select(s => s.Kind + " " + s.Min.ToString("F0") + ".." + s.Max.ToString("F0")).ToArray()) + "; " +
                foreigners + " materials its own, " + doneMoorings + " mooring parts and " + d9 + " meshes bound outside it taken off, ropes drawn " +
                d3 + " (" + gr + " reef and anchor ropes and " + dr + " not drawn on it taken off, " + clothRopes +
                " cloth ropes as captured taken off), purchase paper " + (paperDone ? "taken off" : "none") + ", player collider " +
                (walkable ? "yes" : "none") + ", lantern " + li + lanternWhy + "; drawn outside the hull: " + HullStrip.Outside(copy, hull) +
                "; sails trimmed (kind, goosewing order from aft, sheeted in): " + report +
                (t.AllSquare ? " (square sails only: never furled under way, furled at a berth or the anchorage, braced to " + 80.0.ToString("F0") + ")"
                    : t.SquaresKept ? " (no jib: square sails set on the harbour legs)" : "") +
                "; their faces: " + found + "; trimmed past the range: " + (pastLimit.Count > 0 ? string.Join(", ", pastLimit.ToArray()) : "none") +
                "; flags driven: " + (t.Flags.Count > 0 ? string.Join(", ", t.Flags.Select(f => f.T.name + " " +
                    (f.Drive == 0 ? "its apparent wind" : f.Drive == 1 ? "sail " + f.Sail : "the wind") + " x" + f.Mult.ToString("F2")).ToArray()) : "none") +
                (plan != null ? "; parts unlike the stock rig: " + (goneOver.Length > 0 ? goneOver : "none") : "");
            // The template is not stored here; Capture and PlanStep decide whether to keep it.
            return t;
        }
    }
}
