using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// The trading boats' hull templates, taken ONCE from the game's own purchasable boats.
    ///
    /// At the start menu each hull's sail plans are put on the game's boat one at a time with the
    /// game's own customization code, taken as templates, and the boat's stock rig is put back after.
    /// </summary>
    internal static partial class TraderHulls
    {
        /// <summary>Captured → plans → done. The start screen shows in the first frames, so the
        /// menu's boat prefabs are ready a few frames in; the plans are taken one per menu step.</summary>
        private static GameObject holder, helmsman;
        private static Texture2D cleanDirt;
        private const int PlayerHullLayer = 12;
        private static int frames;
        private static GameObject helmRig;
        private static int planWait;
        private static string planLoaded;
        private static SaveBoatCustomizationData planStock;
        private static Dictionary<string, string> planModData;

        internal static bool Captured { get; private set; }
        internal static double BakeMsMax;
        private static bool poolDone;
        internal static double MaxSleepMs;
        internal static int Built { get { return pool.Values.Sum(l => l.Count); } }  // copies actually built
        internal static int Total { get { return templates.Keys.Sum(Rules.TraderPool); } }

        /// <summary>The hull's template (for the lighthouse's ghost look-alikes).</summary>
        internal static HullTemplate Template(int hull) { return Template(Rules.TraderKey(null, hull)); }
        internal static HullTemplate Template(string key)
        {
            HullTemplate t;
            return key != null && templates.TryGetValue(key, out t) ? t : null;
        }
        internal static IEnumerable<HullTemplate> Templates { get { return templates.Values; } }

        /// <summary>The copies' ships (fleet items listen to their events), and the template lookup.</summary>
        internal static IEnumerable<TraderCopy> Copies { get { return pool.Values.SelectMany(l => l); } }
        /// <summary>
        /// Unity's bool test makes a null or destroyed body return false.
        /// </summary>
        internal static bool IsCopy(Rigidbody body) { return body && bodies.Contains(body); }
        internal static bool IsCopy(WindCloth w) { return copyWinds.Contains(w); }
        internal static bool IsCopy(ReefEffectAnimUniversal r) { return copyReefs.Contains(r); }

        /// <summary>Every frame: at the start menu, a few frames in, the templates are taken; then the
        /// sail plans, one step per call.</summary>
        internal static void Poll()
        {
            if (Captured) { if (!PlansDone) PlanStep(); return; }
            if (!SaveLoadManager.instance || !Refs.shiftingWorld) return;
            // The first four polls are skipped, and no capture happens while playing or loading. A
            // capture from Poll is always an at-menu capture.
            if (++frames < 5 || GameState.playing || GameState.currentlyLoading) return;
            Capture(true);
        }

        internal static void Capture()
        {
            // Called when the game starts. Plans still pending at that point are dropped and the
            // stock rig is put back.
            if (Captured) { if (!PlansDone) StopPlans("the game started before every plan was taken"); return; }
            Capture(false);
        }
        private static void Capture(bool atMenu)
        {
            if (Captured) return;
            // Captured is set before any work and stays true if anything throws, so a failed
            // capture is not retried every frame.
            Captured = true;
            var timer = Stopwatch.StartNew();
            try
            {
                LaneMap.Load();
                VisibleTraders.LookForChaoticWind();
                holder = new GameObject("EconomyOverhaul trader templates");
                // The holder is switched off before templates are put under it, and
                // DontDestroyOnLoad keeps it across scene loads.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                helmsman = HelmsmanTemplate();
                // the lanterns, one per hull key (Rules.TraderLantern) and the shuttle's; their lights off
                foreach (var hull in HullData.Hulls.Select(Rules.TraderLantern).Concat(new[] { Rules.TraderLantern("shuttle", 80) }).Distinct())
                {
                    // Lantern indices past the directory's end are skipped.
                    var prefab = PrefabsDirectory.instance && PrefabsDirectory.instance.directory.Length > hull
                        ? PrefabsDirectory.instance.directory[hull] : null;
                    if (!prefab) continue;
                    var lantern = Visual(prefab);
                    lanterns[hull] = lantern;
                    lanternBoxes[hull] = ItemBounds(lantern);
                    foreach (var l in lantern.GetComponentsInChildren<Light>(true)) { l.shadows = LightShadows.None; l.enabled = false; }
                }
                // the trader template's dirt texture: one transparent pixel
                cleanDirt = new Texture2D(1, 1);
                cleanDirt.SetPixel(0, 0, new Color(0, 0, 0, 0));
                cleanDirt.Apply();
                foreach (var hull in HullData.Hulls)
                    try
                    {
                        var template = MakeTemplate(hull, null);
                        if (template != null)
                        {
                            templates[template.Key] = template;
                            Plugin.Log?.LogInfo("Visible traders: hull " + hull + " template " + template.Report);
                        }
                    }
                    catch (Exception e) { Plugin.Log?.LogError("Visible traders: the template of hull " + hull + " failed: " + e); }
                // The sail plans, if taken (TakePlans): queued by hull, then name, and taken one step
                // at a time at the start menu only.
                try
                {
                    TraderRigs.Load();
                    // Ordering by hull keeps each hull's plans next to each other in the queue, so
                    // PlanStep puts a hull's stock rig back once, after its last plan. Ordinal
                    // name order keeps the sequence the same on every machine.
                    if (TakePlans)
                        foreach (var plan in TraderRigs.Plans.OrderBy(p => p.Hull).ThenBy(p => p.Name, StringComparer.Ordinal))
                            if (templates.ContainsKey(Rules.TraderKey(null, plan.Hull))) planQueue.Enqueue(plan.Name);
                            else Plugin.Log?.LogWarning("Visible traders: plan " + plan.Name + " not taken: no stock template of hull " + plan.Hull + ".");
                    // Plans are taken only at the start menu. A capture made any other way drops
                    // the whole queue.
                    if (!atMenu && planQueue.Count > 0)
                    {
                        Plugin.Log?.LogWarning("Visible traders: the game started before the start menu's templates: no sail plans this session (" + planQueue.Count + "); their traders keep the stock rig.");
                        planQueue.Clear();
                    }
                }
                catch (Exception e) { planQueue.Clear(); Plugin.Log?.LogError("Visible traders: reading the sail plans failed: " + e); }
            }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: taking the hull templates failed: " + e); }
            Plugin.Log?.LogInfo("Visible traders: " + templates.Count + " of 8 hull templates taken in "
                + timer.ElapsedMilliseconds + " ms (helmsman " + (helmsman ? "yes, " + outfitReport : "none")
                + ", lanterns " + (lanterns.Count > 0 ? string.Join(", ", lanterns.Keys.Select(k => k.ToString()).ToArray()) : "none")
                + "); " + planQueue.Count + " sail plans to take.");
            // Only time spent in plan steps is measured from here on.
            planWatch.Reset();
        }

        /// <summary>
        /// Both parts are needed. The queue empties before the last hull's stock rig is put back,
        /// and only PutStockBack resets planHull to -1.
        /// </summary>
        internal static bool PlansDone { get { return planQueue.Count == 0 && planHull < 0; } }
        internal static int PlanTemplates { get { return templates.Values.Count(t => t.Plan != null && !t.Fleet); } }
        internal static double PlanMs { get { return planWatch.Elapsed.TotalMilliseconds; } }

        internal const string FleetPrefix = "fleet-";
        private static FleetJob fleetJob;
        private static float nextFleetLook;
        internal static double FleetMaxStepMs;

        private static void PlanStep()
        {
            if (GameState.playing || GameState.currentlyLoading)
            {
                StopPlans("the game started before every plan was taken"); return;
            }
            planWatch.Start();
            try
            {
                // With planWait set to 2, the first step after PutOn decrements it to 1 and
                // returns. The second step reaches 0 and takes the template.
                if (planLoaded != null)
                {
                    // the load's own coroutines run on the boat first: the template is taken
                    // a few steps later
                    if (--planWait > 0) return;
                    var loaded = planLoaded;
                    planLoaded = null;
                    var template = MakeTemplate(planHull, loaded);
                    // A plan that can't be found counts as 0 sails, so any template passes the
                    // check below.
                    int planSails = TraderRigs.Of(loaded)?.Sails.Count ?? 0;
                    // A plan that did not fit as drawn (fewer sails on than it has):
                    // its traders keep the stock rig.
                    if (template != null && template.Sails.Count < planSails)
                    {
                        var original = Original(planHull);
                        var leftOver = original?.GetComponent<BoatRefs>()?.masts
                            .Where(m => m && m.sails.Count > 0 && !m.gameObject.activeInHierarchy)
                            .Select(m => m.name + " under " + FirstOff(m.transform)).ToArray() ?? new string[0];
                        Plugin.Log?.LogWarning("Visible traders: plan " + loaded + " not used: " + template.Sails.Count + " of its "
                            + planSails + " sails on" + (leftOver.Length > 0 ? " (masts switched off: " + string.Join(", ", leftOver) + ")" : "")
                            + "; its traders keep the stock rig. " + template.Report);
                        UnityEngine.Object.Destroy(template.Root);
                    }
                    else if (template != null)
                    {
                        templates[template.Key] = template;
                        Plugin.Log?.LogInfo("Visible traders: plan " + loaded + " template " + template.Report);
                    }
                    return;
                }
                // && binds tighter than ||: this runs when the queue is empty, or when a hull is
                // in progress and the next queued plan belongs to another hull. It relies on the
                // queue being sorted by hull. With no hull in progress, PutStockBack returns at
                // once.
                if (planQueue.Count == 0 || planHull >= 0
                    && TraderRigs.Of(planQueue.Peek())?.Hull != planHull)
                {
                    PutStockBack(); return;       // this hull's plans are done: its own rig back
                }
                var plan = TraderRigs.Of(planQueue.Dequeue());
                if (plan == null) return;
                var boat = Original(plan.Hull);
                var shopScript = boat ? boat.GetComponent<SaveableBoatCustomization>() : null;
                if (!shopScript) { Plugin.Log?.LogWarning("Visible traders: plan " + plan.Name + " not taken: hull " + plan.Hull + " has no rig."); return; }
                var issue = TraderRigs.Check(plan, boat.GetComponent<BoatCustomParts>(), boat.GetComponent<BoatRefs>(), false);
                if (issue != null)
                {
                    Plugin.Log?.LogWarning("Visible traders: plan " + plan.Name + " not used (" + issue + "): its traders keep the stock rig.");
                    return;
                }
                // The mod data and stock rig are saved only on a hull's first plan. Later plans of
                // the same hull reuse them, so the stock rig is never read back from a boat that
                // still wears a plan.
                if (planHull < 0)
                {
                    planHull = plan.Hull;
                    planModData = GameState.modData != null ? new Dictionary<string, string>(GameState.modData) : null;
                    // The masts' coroutines are stopped before GetData, so an unfinished sail
                    // operation is not read into planStock.
                    foreach (var m in boat.GetComponent<BoatRefs>().masts)   // the ship's own sail operations
                        if (m) m.StopAllCoroutines();                        // stop before her materials are read: a half-faded
                                                                             // sail is not the stock rig
                    planStock = TraderRigs.Clone(shopScript.GetData());   // the stock rig, exactly: its own sails, and nothing
                    // StockRigs gets its own clone, so nothing done to planStock or to the clone
                    // handed to LoadData reaches the kept copy.
                    StockRigs[plan.Hull] = TraderRigs.Clone(planStock);   // the hull's stock rig, kept
                }
                var opts = TraderRigs.MastParts(plan, boat.GetComponent<BoatCustomParts>(), boat.GetComponent<BoatRefs>(), out var optsReport);
                planOptions[plan.Name] = opts;     // the optional masts, and nothing the plan lacks
                Plugin.Log?.LogInfo("Visible traders: plan " + plan.Name + "'s hull parts from its sails' masts: "
                    + optsReport + " (options " + string.Join(",", opts.Select(o => o.ToString()).ToArray()) + ")");
                TraderRigs.PutOn(shopScript, plan, opts, null);
                // masts with sails that the load left switched off are reported
                var leftOff = boat.GetComponent<BoatRefs>().masts
                    .Where(m => m && m.sails.Count > 0 && !m.gameObject.activeInHierarchy)
                    .Select(m => m.name + " under " + FirstOff(m.transform)).ToArray();
                if (leftOff.Length > 0)
                    Plugin.Log?.LogWarning("Visible traders: plan " + plan.Name + " loaded with masts switched off: " + string.Join(", ", leftOff));
                planLoaded = plan.Name;
                planWait = 2;
            }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: a sail plan failed: " + e); planLoaded = null; PutStockBack(); }
            finally { planWatch.Stop(); }
        }

        /// <summary>The hull's own rig put back on the ship (after its plans, or stopped midway),
        /// and the mod data as it was before the plans.</summary>
        private static void PutStockBack()
        {
            // State is reset before any early return or throw, so PlansDone can become true even
            // when nothing is restored.
            var hull = planHull; planHull = -1; planLoaded = null;
            if (hull < 0 || planStock == null) return;
            try
            {
                var boat = Original(hull);
                var shopScript = boat ? boat.GetComponent<SaveableBoatCustomization>() : null;
                if (shopScript)
                {
                    // Mod data is restored before the load, so LoadData runs with the values from
                    // before the plans. The finally block restores it again if anything here
                    // throws.
                    if (planModData != null && GameState.modData != null)
                    {
                        GameState.modData.Clear();
                        foreach (var kv in planModData) GameState.modData[kv.Key] = kv.Value;
                    }
                    // A clone is loaded, so planStock itself is never passed to the game's load.
                    shopScript.LoadData(TraderRigs.Clone(planStock));
                    // every mast's sails run their opening swing checks again
                    int checks = 0;
                    // When checkInitialAngles is null, the rig is loaded without swing checks.
                    if (checkInitialAngles != null)
                        foreach (var m in boat.GetComponent<BoatRefs>().masts)
                            if (m) foreach (var sail in m.sails.ToList()) if (sail)
                                    {
                                        // Each check runs as a coroutine on its own mast.
                                        m.StartCoroutine((System.Collections.IEnumerator)checkInitialAngles.Invoke(m, new object[] { sail }));
                                        checks++;
                                    }
                    Plugin.Log?.LogInfo("Visible traders: hull " + hull + "'s own rig put back (" + planStock.sails.Count + " sails, " + checks + " swing checks started).");
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Visible traders: putting hull " + hull + "'s own rig back failed: " + e); }
            finally
            {
                if (planModData != null && GameState.modData != null)
                {
                    GameState.modData.Clear();
                    foreach (var kv in planModData) GameState.modData[kv.Key] = kv.Value;
                }
                planModData = null; planStock = null;
            }
        }

        // The highest switched-off node from the mast up to the boat, so one report
        // names the switched-off branch.
        private static string FirstOff(Transform t)
        {
            string first = null;
            // Each switched-off node overwrites first on the way up, so the highest one wins. The
            // walk stops at the node with BoatRefs, and that node is included.
            for (var p = t; p; p = p.parent)
            {
                if (!p.gameObject.activeSelf) first = p.name;
                if (p.GetComponent<BoatRefs>()) break;
            }
            return first ?? "none";
        }

        private static void StopPlans(string why)
        {
            // The plan that is loaded but not yet taken counts as one not taken.
            int left = planQueue.Count + (planLoaded != null ? 1 : 0);
            planQueue.Clear();
            PutStockBack();
            if (left > 0)
                Plugin.Log?.LogWarning("Visible traders: " + left + " sail plans not taken (" + why + "); their traders keep the stock rig.");
        }

        /// <summary>The purchasable boat of a hull: the save manager's current object, or else a
        /// loaded scene object of that index under an active root.</summary>
        private static PurchasableBoat Original(int hull)
        {
            var all = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentObjects() : null;
            // Guards the index. A destroyed entry compares as null.
            var from = all != null && hull < all.Length && all[hull]
                ? all[hull].GetComponent<PurchasableBoat>() : null;
            if (from && from.GetComponent<BoatRefs>()) return from;
            // FindObjectsOfTypeAll also returns assets. A valid scene and an active root limit the
            // search to loaded, switched-on boats.
            foreach (var obj in Resources.FindObjectsOfTypeAll<SaveableObject>())
                if (obj && obj.sceneIndex == hull && obj.gameObject.scene.IsValid()
                    && obj.transform.root.gameObject.activeSelf
                    && obj.GetComponent<PurchasableBoat>() && obj.GetComponent<BoatRefs>())
                    return obj.GetComponent<PurchasableBoat>();
            return null;
        }

        /// <summary>True if the node and every node up to (not including) the template root are active.</summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            // The root's own active state is not checked. If root is not an ancestor, the walk
            // goes up to the scene top.
            for (var p = t; p && p != root; p = p.parent)
                if (!p.gameObject.activeSelf) return false;
            return true;
        }

        /// <summary>Child indices from the template root down to the node (a stable address in the copy).</summary>
        private static int[] IndexPath(Transform t, Transform root)
        {
            var path = new List<int>();
            // Insert(0) builds the path root first. A sail at root child 2, then child 0, gives
            // [2, 0], and the root itself gives an empty path.
            for (var p = t; p && p != root; p = p.parent) path.Insert(0, p.GetSiblingIndex());
            return path.ToArray();
        }

        /// <summary>The node an index path names in a copy, or null if the structure differs.</summary>
        internal static Transform FindIndex(Transform root, int[] path)
        {
            var t = root;
            foreach (int i in path)
            {
                // A copy with fewer children at any level gives null rather than throwing. An
                // empty path returns the root.
                if (i >= t.childCount) return null;
                t = t.GetChild(i);
            }
            return t;
        }

        private static List<SailData> ReadSails(PurchasableBoat boat, int hull, bool plan)
        {
            var sails = new List<SailData>();
            var root = boat.transform;
            var angled = root.GetComponentsInChildren<RopeControllerSailAngle>(true);
            var jibbed = root.GetComponentsInChildren<RopeControllerSailAngleJib>(true);
            foreach (var sail in root.GetComponentsInChildren<Sail>(true))
            {
                // Sails under a switched-off node are skipped, so every path names an active sail.
                if (!ActiveUnder(sail.transform, root)) continue;
                var hinge = sail.GetComponent<HingeJoint>();
                var d = new SailData {
                    Path = IndexPath(sail.transform, root), Min = sail.minAngle, Max = sail.maxAngle,
                };
                if (hinge) d.Axis = hinge.axis;
                var ctrl = hinge ? angled.FirstOrDefault(c => c && c.sailHinge == hinge) : null;
                var jibs = hinge ? jibbed.Where(c => c && c.jibAngleMaster && c.jibAngleMaster.sailHinge == hinge).ToArray()
                    : new RopeControllerSailAngleJib[0];
                if (ctrl)
                {
                    d.Kind = "angle";
                    d.Closest = ctrl.limitBothClosestAngle;
                    d.InitEuler = Fields.Get<Vector3>(ctrl, "initialEulerAngles");
                    Vector2 jr;
                    // For stock rigs, the game's trim range for the sail's parent replaces the
                    // sail's own min and max. A plan keeps its own range.
                    if (!plan && sail.transform.parent && HullData.Range(hull, sail.transform.parent.name, out jr))
                    {
                        d.Min = jr.x; d.Max = jr.y;     // the game's own trim range
                    }
                }
                else if (jibs.Length > 0)
                {
                    d.Kind = "jib";
                    // Only the Pull winch gives CloseL. If several match, the last one wins.
                    foreach (var j in jibs) if (j.side == RopeControllerSailAngleJib.JibWinch.Pull) d.CloseL = j.closestAngle;
                    d.InitRot = Fields.Get<Quaternion>(jibs[0].jibAngleMaster, "initialLocalRot");
                }
                else if (sail.GetComponent<SquareAngleMaster>())
                {
                    d.Kind = "square";
                    d.Junk = Rules.JunkSquare(sail.prefabIndex) || sail.name.IndexOf("square junk", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                var reef = sail.GetComponent<ReefEffectAnimUniversal>();
                if (reef && sail.cloth && reefFurled != null && (bool)reefFurled.GetValue(reef))
                {
                    d.Furled = true;
                    d.Unfurled = reefMaterial?.GetValue(reef) as Material;
                    d.ClothPath = IndexPath(sail.cloth.transform, root);
                }
                sails.Add(d);
            }
            return sails;
        }

        /// <summary>The sail's rig: its zero (the force most across the beam), the sign that swings
        /// the force toward starboard and ahead, and a note for every brace end
        /// (Rules.SquareBraceMost, else 80) outside the sail's range.</summary>
        private static SailRig Rig(Transform t, SailData d, Vector3 fwd, Vector3 right, bool allSquare)
        {
            var rest = t.localRotation;
            var rig = new SailRig { T = t, Rest = rest, Base = rest };
            Vector3 Force() { return rig.Yard ? t.right : t.up; }
            // Lo and Hi are set only from a non-empty range.
            if (d.Max > d.Min) { rig.Lo = d.Min; rig.Hi = d.Max; }
            if (d.Kind == "square")
            {
                var e = t.localEulerAngles;
                rig.Kind = d.Junk ? 1 : 3;           // a junk's square swings as an angle sail (Rules.JunkSquare)
                rig.Yard = true;
                rig.Base = Quaternion.Euler(e.x, e.y, 0f);
            }
            else if (d.Kind == "angle")
            {
                var e = t.localEulerAngles;
                // An all-zero InitEuler is taken as unread, and the current z is used.
                float zero = d.InitEuler.sqrMagnitude < 1e-6f ? e.z : d.InitEuler.z;
                rig.Kind = 1;
                rig.Base = Quaternion.Euler(e.x, e.y, zero);
                rig.Closest = Mathf.Abs(d.Closest);
            }
            else if (d.Kind == "jib")
            {
                rig.Kind = 2;
                // An all-zero quaternion is not a rotation, so it is taken as unread and the rest
                // rotation is used.
                rig.Base = d.InitRot.x == 0 && d.InitRot.y == 0 && d.InitRot.z == 0 && d.InitRot.w == 0 ? rest : d.InitRot;
                rig.Axis = d.Axis;
                rig.Closest = float.IsNaN(d.CloseL) ? 16f : Mathf.Abs(d.CloseL);
            }
            rig.Face = rig.Yard ? Vector3.right : Vector3.up;
            if (rig.Kind != 0)
            {
                if (rig.Kind != 3)                     // a square yard keeps zero at its base
                {
                    float best = -1f;
                    float z0 = rig.Yard ? -90f : rig.Lo;
                    float z1 = rig.Yard ? 90f : rig.Hi;
                    // The sweep uses 0.5° steps. A yard covers -90..90, which is 361 samples, and
                    // other sails cover Lo..Hi.
                    for (float p = z0; p <= z1; p += 0.5f)
                    {
                        t.localRotation = rig.Base * Quaternion.AngleAxis(p, rig.Axis);
                        var f = Force(); f.y = 0f;
                        // Poses whose flattened force is shorter than 0.3 point mostly up or down
                        // and are skipped.
                        if (f.magnitude < 0.3f) continue;
                        // The score is how far the horizontal force lies across the beam. The best
                        // pose becomes Zero, and on a tie the first one is kept.
                        float s = Mathf.Abs(Vector3.Dot(f.normalized, right));
                        if (s > best) { best = s; rig.Zero = p; }
                    }
                }
                float star = float.MinValue;
                foreach (float sign in new[] { 1f, -1f })
                {
                    // Each sign is tried 30° off Zero. The force is turned to the starboard side,
                    // and the sign that points it further forward becomes Star. On a tie 1 wins,
                    // because the comparison is strict.
                    t.localRotation = rig.Base * Quaternion.AngleAxis(rig.Zero + sign * 30f, rig.Axis);
                    var f = Force(); f.y = 0f; f = f.normalized;
                    if (Vector3.Dot(f, right) < 0f) f = -f;
                    float s = Vector3.Dot(f, fwd);
                    if (s > star) { star = s; rig.Star = sign; }
                }
                // The sweep moved the transform, so its rest rotation is put back.
                t.localRotation = rest;
                float most = rig.Kind == 3 ? (float)Rules.SquareBraceMost(allSquare) : 80f;
                foreach (var align in new[] { 1, -1 })
                {
                    // Example: Zero 10, Star -1, most 80. The starboard end is 10 - 80 = -70,
                    // which is noted if Lo is above -70.01.
                    float spec = rig.Zero + rig.Star * align * most;
                    if (spec < rig.Lo - 0.01f || spec > rig.Hi + 0.01f)
                        pastLimit.Add(d.Kind + " " + (align > 0 ? "starboard" : "port") + " " + most.ToString("F0")
                            + " (range " + rig.Lo.ToString("F0") + ".." + rig.Hi.ToString("F0") + " about " + rig.Zero.ToString("F0") + ")");
                }
            }
            return rig;
        }
    }
}
