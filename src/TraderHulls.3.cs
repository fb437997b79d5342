/*
 * Builds a reusable trader template from a purchasable boat in the scene. Sail data, the wheel
 * position and lantern spots are read from the original hull. The hull is then cloned under the
 * holder and its sails and flags are rigged on the clone. Next it strips, trims and collapses
 * parts, adds player colliders, a helmsman and lanterns, and stores index paths that let each
 * later copy find its sails, flags and merged parts again. `pastLimit` is cleared first and listed
 * last, so the report covers only this hull, and the clone is left inactive.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Crest;
using UnityEngine;

namespace EconomyOverhaul
{
    static partial class TraderHulls
    {
        /// <summary>
        /// Returns null and logs a warning when the boat is missing; otherwise returns the template
        /// with its inactive clone in `Root`.
        /// </summary>
        static HullTemplate MakeTemplate(PurchasableBoat boat, int hull, string plan, string key, IList<Transform> wheels)
        {
            if (boat == null)
            {
                Plugin.Log?.LogWarning("Visible traders: hull " + hull + " not found in the scene.");
                return null;
            }
            var root = boat.transform;
            // Sail data comes from the original, not the clone, so the clone's sails are later
            // matched by the recorded `Path`.
            var sailData = ReadSails(boat, hull, plan != null);
            pastLimit.Clear();
            string others = "";
            // Lists each plan option index whose `planStock` value differs from the plan's value,
            // as "index:current>plan", with "-" where `planStock` is shorter. For example, index 2
            // with 0 in `planStock` and 1 in the plan gives "2:0>1".
            if (plan != null && planOptions.TryGetValue(plan, out var stockOptions) && planStock != null)
                others = string.Join(" ", Enumerable.Range(0, stockOptions.Length)
                    .Where(i => i >= planStock.partActiveOptions.Count || planStock.partActiveOptions[i] != stockOptions[i])
                    .Select(i => i + ":" + (i < planStock.partActiveOptions.Count ? planStock.partActiveOptions[i].ToString() : "-") + ">" + stockOptions[i]).ToArray());
            // The wheel the trader's helmsman stands at: the first of the given wheels that is active under
            // the hull, else the first active wheel of the hull itself.
            var wheelT = wheels != null
                ? wheels.FirstOrDefault(w => w && ActiveUnder(w, root))
                : boat.GetComponentsInChildren<GPButtonSteeringWheel>(true)
                    .Where(w => ActiveUnder(w.transform, root))
                    .Select(w => w.transform)
                    .FirstOrDefault();
            // The position is local to the hull. Without a wheel it falls back to 2 up and 30% of
            // the hull's size.x aft, so a size.x of 20 gives z = -6.
            var wheelPos = wheelT
                ? root.InverseTransformPoint(wheelT.position)
                : new Vector3(0f, 2.0f, -HullData.Size(hull).x * 0.30f);
            var lanternPos = HullData.Lanterns(hull);
            string lanternReport = "";
            if (plan != null)
            {
                // A named plan takes its lantern spots from the masts instead of the fixed
                // per-hull list.
                lanternPos = LanternsOnMasts(boat, hull, out lanternReport);
            }

            // `worldPositionStays` keeps the clone on the original's pose, so positions in the
            // original's local space still hold on the clone.
            var copy = UnityEngine.Object.Instantiate(boat.gameObject, holder.transform, worldPositionStays: true);
            copy.name = boat.gameObject.name + " (trader)";
            var tpl = new HullTemplate { Hull = hull, Plan = plan, Key = key, Root = copy };
            string planName = plan ?? "stock";

            var fwd = copy.transform.forward;
            var right = copy.transform.right;
            // The y components are flattened before normalizing, so a heeled or pitched hull still
            // yields unit horizontal axes.
            fwd.y = 0; right.y = 0;
            fwd.Normalize(); right.Normalize();

            var sailsTrimmed = new StringBuilder();
            // Only non-junk square sails count as kind 3 here; every other sail counts as 0.
            bool squaresAlways = Rules.AllSquare(sailData.Select(d => d.Kind == "square" && !d.Junk ? 3 : 0));
            foreach (var d in sailData)
            {
                // Sails whose recorded path no longer resolves on the clone are skipped.
                var sail = FindIndex(copy.transform, d.Path);
                if (!sail) continue;

                var s = Rig(sail, d, fwd, right, squaresAlways);
                tpl.Sails.Add(s);
                if (sailsTrimmed.Length > 0) sailsTrimmed.Append(", ");
                ReadFace(s, sailsTrimmed);

                // With both materials and a cloth path, the cloth shows the unfurled material and
                // the furled renderer is hidden, so the sail is drawn set.
                if (d.Furled && d.Unfurled && d.ClothPath != null)
                {
                    var cn = FindIndex(copy.transform, d.ClothPath);
                    var cl = cn ? cn.GetComponent<Renderer>() : null;
                    if (cl) cl.sharedMaterial = d.Unfurled;
                    var anim = sail.GetComponent<ReefEffectAnimUniversal>();
                    if (anim && anim.furledSail) anim.furledSail.enabled = false;
                }
            }

            int ownMats = OwnMaterials(copy);

            // Reads the non-public `purchaseUI` field by reflection; a missing field or value
            // gives null.
            var purchaseUI = AccessTools.Field(typeof(PurchasableBoat), "purchaseUI")?.GetValue(boat) as GameObject;
            bool paperDropped = DropPaper(copy, root, purchaseUI);
            int mooringDropped = DropMooring(copy);
            // The collider the player walks on is the first `HullPlayerCollider` mesh. Failing
            // that, it is the largest-volume solid mesh collider that is not named walk or embark
            // and is not under a sail.
            var w0 = copy.GetComponentsInChildren<HullPlayerCollider>(true)
                .Select(p => p.GetComponent<MeshCollider>())
                .FirstOrDefault(m => m && m.sharedMesh);
            if (!w0)
            {
                var sailRoots = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
                w0 = copy.GetComponentsInChildren<MeshCollider>(true)
                    .Where(m => m.sharedMesh && !m.isTrigger && !m.name.Contains("walk") && !m.name.Contains("embark") && !sailRoots.Any(s => m.transform.IsChildOf(s)))
                    .OrderByDescending(Volume)
                    .FirstOrDefault();
            }
            // The transform and mesh are kept apart because later steps destroy components;
            // `bindT` is checked again before use.
            var bindT = w0 ? w0.transform : null;
            var bindMesh = w0 ? w0.sharedMesh : null;
            int clothDropped = DropClothRopes(copy);
            // Reef and anchor ropes are collected before `Strip` and handed to `TrimRopes`
            // afterwards.
            var keepRopes = ReefAndAnchorRopes(copy);
            int strippedShared;
            {
                var keep = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
                // Cloth flags outside sails are recorded before `Strip`. `Drive` is 0 when the
                // cloth has a ship rigidbody, 1 when its sail is in `tpl.Sails`, and otherwise 2.
                foreach (var w in copy.GetComponentsInChildren<WindClothSimple>(true))
                {
                    if (!w.GetComponent<Cloth>()) continue;
                    if (keep.Any(s => w.transform.IsChildOf(s))) continue;
                    int sailIndex = w.sail ? tpl.Sails.FindIndex(s => s.T == w.sail.transform) : -1;
                    tpl.Flags.Add(new FlagRig { T = w.transform, Mult = w.staticMultiplier, Drive = w.shipRigidbody ? 0 : sailIndex >= 0 ? 1 : 2, Sail = sailIndex });
                }
                strippedShared = Strip(copy);
            }

            int solid = DropParts(copy);
            int ropesDrawn = TrimRopes(copy, keepRopes, out int ropesSlung, out int revKept);
            int solidDrawn = TrimColliders(copy);
            // Each layer-8 collider is destroyed and `solidDrawn` is lowered once per collider, so
            // the report counts only the ones kept.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true).Where(c => c.gameObject.layer == 8).ToList())
            {
                UnityEngine.Object.DestroyImmediate(c);
                solidDrawn--;
            }
            int meshesDropped = DropUnbound(copy);
            bool playerColliders = false;
            // Uses a single player collider on the walkable mesh when one was found. Otherwise
            // each solid collider outside the sails gets a same-shaped copy on `PlayerHullLayer`.
            if (bindT && bindMesh)
            {
                var pc = new GameObject("player collider") { layer = PlayerHullLayer };
                pc.transform.SetParent(bindT, false);
                pc.AddComponent<MeshCollider>().sharedMesh = bindMesh;
                playerColliders = true;
            }
            else
            {
                var sailRoots = copy.GetComponentsInChildren<Sail>(true).Select(s => s.transform).ToArray();
                foreach (var c in copy.GetComponentsInChildren<Collider>(true)
                    .Where(c => !c.isTrigger && !sailRoots.Any(s => c.transform.IsChildOf(s))).ToList())
                {
                    var pc = new GameObject("player collider") { layer = PlayerHullLayer };
                    pc.transform.SetParent(c.transform, false);
                    if (c is BoxCollider bx) { var d = pc.AddComponent<BoxCollider>(); d.center = bx.center; d.size = bx.size; }
                    else if (c is CapsuleCollider cp) { var d = pc.AddComponent<CapsuleCollider>(); d.center = cp.center; d.radius = cp.radius; d.height = cp.height; d.direction = cp.direction; }
                    else if (c is SphereCollider sp) { var d = pc.AddComponent<SphereCollider>(); d.center = sp.center; d.radius = sp.radius; }
                    else if (c is MeshCollider mc && mc.sharedMesh) { var d = pc.AddComponent<MeshCollider>(); d.sharedMesh = mc.sharedMesh; d.convex = mc.convex; }
                    else { UnityEngine.Object.DestroyImmediate(pc); continue; }
                    playerColliders = true;
                }
            }

            // The snapshot keeps the old indices. With sails [A,B,C] and B destroyed, a flag on
            // sail 2 moves to 1, and a flag on sail 1 gets -1 and falls back to the wind.
            var sailsBefore = tpl.Sails.ToList();
            tpl.Sails.RemoveAll(s => !s.T);
            // Flags that follow a sail take that sail's new index, or the wind when it is gone.
            foreach (var f in tpl.Flags.Where(f => f.Drive == 1))
            {
                f.Sail = tpl.Sails.IndexOf(sailsBefore[f.Sail]);
                if (f.Sail < 0) f.Drive = 2;
            }
            // These flags are taken from the sails that survived, not from the read sail data.
            tpl.AllSquare = Rules.AllSquare(tpl.Sails.Select(s => s.Kind));
            tpl.SquaresKept = Rules.SquaresKept(tpl.Sails.Select(s => s.Kind));

            // These paths are provisional; they are taken again after `MergeStatic` and
            // `DropUndrawn` reshape the hierarchy.
            foreach (var s in tpl.Sails) s.Path = IndexPath(s.T, copy.transform);
            tpl.Flags.RemoveAll(f => !f.T);
            foreach (var f in tpl.Flags) f.Path = IndexPath(f.T, copy.transform);
            // Goosewing order: the fore-and-aft sails, then the jibs, each aft-most first.
            var order = tpl.Sails.Where(s => s.Kind == 1 || s.Kind == 2).OrderBy(s => s.Kind)
                .ThenBy(s => copy.transform.InverseTransformPoint(s.T.position).z).ToList();
            // Only fore-and-aft sails and jibs are numbered, from 0; the report prints `Order`
            // only when it is 0 or more.
            for (int i = 0; i < order.Count; i++) order[i].Order = i;
            string sailsReport = string.Join(", ", tpl.Sails.Select(s => s.T.name + " " + (s.Kind == 1 ? s.Yard ? "fore-and-aft (junk square)" : "fore-and-aft" : s.Kind == 2 ? "jib" : s.Kind == 3 ? "square" : "none") + (s.Order >= 0 ? " " + s.Order + ", in to " + s.Closest.ToString("F0") : "")).ToArray());

            // The "Boat" tag is cleared on every collider of the clone.
            foreach (var c in copy.GetComponentsInChildren<Collider>(true))
                if (c.CompareTag("Boat")) c.tag = "Untagged";
            // Every rigidbody becomes kinematic, with discrete detection and no interpolation,
            // while still colliding.
            foreach (var rb in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                if (rb.collisionDetectionMode == CollisionDetectionMode.Continuous || rb.collisionDetectionMode == CollisionDetectionMode.ContinuousDynamic)
                    rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                rb.isKinematic = true;
                rb.interpolation = RigidbodyInterpolation.None;
                rb.detectCollisions = true;
            }
            // `Sail` components are disabled and animators are culled completely.
            foreach (var s in copy.GetComponentsInChildren<Sail>(true)) s.enabled = false;
            foreach (var an in copy.GetComponentsInChildren<Animator>(true))
                an.cullingMode = AnimatorCullingMode.CullCompletely;

            if (helmsman)
            {
                var h = UnityEngine.Object.Instantiate(helmsman, copy.transform, worldPositionStays: false);
                h.name = "helmsman";
                h.SetActive(true);
                // The helmsman stands 1 below and 0.7 aft of the wheel, facing the hull's forward.
                h.transform.localPosition = wheelPos + new Vector3(0f, -1.0f, -0.7f);
                h.transform.localRotation = Quaternion.identity;
            }

            // Lanterns are placed only when the chosen prefab exists. Each is offset by its box
            // centre so that centre lands on the spot.
            int lid = Rules.TraderLantern(plan, hull);
            if (lanterns.TryGetValue(lid, out var lp) && lp)
            {
                foreach (var p in lanternPos)
                {
                    var lantern = UnityEngine.Object.Instantiate(lp, copy.transform, worldPositionStays: false);
                    lantern.name = "lantern";
                    lantern.SetActive(true);
                    lantern.transform.localPosition = p - lanternBoxes[lid].center;
                    tpl.Lanterns++;
                }
            }

            // Merging and dropping undrawn parts move transforms, so sail, flag and merged-part
            // paths are taken from the final hierarchy.
            int merged = MergeStatic(copy, tpl);
            int dropped = DropUndrawn(copy, out int empty);
            foreach (var s in tpl.Sails) s.Path = IndexPath(s.T, copy.transform);
            foreach (var f in tpl.Flags) f.Path = IndexPath(f.T, copy.transform);
            tpl.MergedPaths = mergedParts
                .Where(x => x)
                .Select(x => IndexPath(x, copy.transform))
                .ToList();
            // Records each renderer's enabled state in `GetComponentsInChildren` order, which the
            // clone's renderers must keep.
            tpl.RendererOn = copy.GetComponentsInChildren<Renderer>(true).Select(r => r.enabled).ToArray();
            // The template stays inactive so it is neither drawn nor simulated itself.
            copy.SetActive(false);
            // A one-line summary of every step's counts and choices for the log.
            tpl.Report = "(" + planName + ", from " + boat.name + (boat.gameObject.activeInHierarchy ? ", active" : ", inactive") + "): " + tpl.Sails.Count + " sails, " + strippedShared + " components removed, " + solid + " parts dropped, " + solidDrawn + " solid colliders kept, " + tpl.RendererOn.Length + " renderers (" + merged + " static parts merged: " + mergeWhy + "; never drawn taken off: " + dropped + " renderers, " + empty + " empty objects), wheel at " + wheelPos.ToString("F2") + "; sail ranges " + string.Join(", ", sailData.Select(s => s.Kind + " " + s.Min.ToString("F0") + ".." + s.Max.ToString("F0")).ToArray()) + "; " + ownMats + " materials its own, " + mooringDropped + " mooring parts and " + meshesDropped + " meshes bound outside it taken off, ropes drawn " + ropesDrawn + " (" + revKept + " reef and anchor ropes and " + ropesSlung + " not drawn on it taken off, " + clothDropped + " cloth ropes as captured taken off), purchase paper " + (paperDropped ? "taken off" : "none") + ", player collider " + (playerColliders ? "yes" : "none") + ", lantern " + lid + lanternReport + "; drawn outside the hull: " + Outside(copy, hull) + "; sails trimmed (kind, goosewing order from aft, sheeted in): " + sailsReport + (tpl.AllSquare ? " (square sails only: never furled under way, furled at a berth or the anchorage, braced to " + 80d.ToString("F0") + ")" : tpl.SquaresKept ? " (no jib: square sails set on the harbour legs)" : "") + "; their faces: " + sailsTrimmed + "; trimmed past the range: " + (pastLimit.Count > 0 ? string.Join(", ", pastLimit.ToArray()) : "none") + "; flags driven: " + (tpl.Flags.Count > 0 ? string.Join(", ", tpl.Flags.Select(f => f.T.name + " " + (f.Drive == 0 ? "its apparent wind" : f.Drive == 1 ? "sail " + f.Sail : "the wind") + " x" + f.Mult.ToString("F2")).ToArray()) : "none") + (plan != null ? "; parts unlike the stock rig: " + (others.Length > 0 ? others : "none") : "");
            return tpl;
        }
    }
}
