using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
  internal static class WharfMooring
  {
    // ----- the cleats -----

    // Own cleats at the build's cleat spots, copied from a cleat of the island: children placed on the island, registered in the
    // island's switch list, on or off as the copied cleat is.
    internal static void MakeCleats(OfficeWharves.Wharf w)
    {
      WharfPose[] cleats = WharfSpots.Of(w.House, WharfPart.Cleat);
      // With no cleat spots, any cleats the wharf already has stay as they are.
      if (cleats.Length == 0) return;
      Transform seated = w.Island.Find(WharfSpots.CleatName(w.House)); // the island's named cleat first, else any cleat of the island that is not ours
      GPButtonDockMooring prefab = seated ? seated.GetComponent<GPButtonDockMooring>() : null;
      // Our own cleats are passed over by their name, so a copy is never made from a wharf cleat.
      prefab = prefab ? prefab : w.Island.GetComponentsInChildren<GPButtonDockMooring>(true).FirstOrDefault(c => c && !c.name.StartsWith("trade office wharf cleat", StringComparison.Ordinal));
      if (!prefab) { OfficeWharves.Warn(w.House, "no cleat of its island to copy"); return; }
      // The array is kept when its length matches. Cleats already made are skipped, so calling
      // this again only fills the gaps.
      if (w.Cleats == null || w.Cleats.Length != cleats.Length) w.Cleats = new GameObject[cleats.Length];
      for (int c = 0; c < cleats.Length; c++)
      {
        if (w.Cleats[c]) continue;
        GameObject hold = new GameObject("trade office hold"); hold.SetActive(false); // the copy stays asleep until it is set up
        GameObject cleat = UnityEngine.Object.Instantiate(prefab.gameObject, hold.transform);
        cleat.name = "trade office wharf cleat " + w.House + " " + c;
        // The outlines are removed at once, before the cleat can wake.
        foreach (cakeslice.Outline o in cleat.GetComponentsInChildren<cakeslice.Outline>(true)) UnityEngine.Object.DestroyImmediate(o);
        SpringJoint strung = cleat.GetComponent<SpringJoint>(); // the copied spring lets go of whatever the original held
        // With no connected body and no spring, the new cleat pulls on nothing.
        if (strung) { strung.connectedBody = null; strung.anchor = Vector3.zero; strung.spring = 0f; }
        foreach (Collider col in cleat.GetComponents<Collider>()) col.enabled = true; // its island's switch may have turned the original's colliders off
        cleat.SetActive(prefab.gameObject.activeSelf); // on or off as the copied cleat is
        OfficeSpots.Place(cleat.transform, w.Island, cleats[c].Position, cleats[c].Turn, cleats[c].Scale);
        UnityEngine.Object.Destroy(hold); // the cleat has left it
        w.Cleats[c] = cleat;
        // A cleat is only registered once it is placed and stored.
        Switched(w, cleat, true);
      }
      Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(w.House) + "'s wharf cleats made from " + prefab.name + " (" + cleats.Length + ", " + (prefab.gameObject.activeSelf ? "on" : "off with the far island's") + ").");
    }

    // A wharf's own cleats in or out of its island's switch list. No switch list at the island: they stay on.
    internal static void Switched(OfficeWharves.Wharf w, GameObject cleat, bool add)
    {
      IslandPerformanceSwitcher sw = w.Island ? w.Island.GetComponent<IslandPerformanceSwitcher>() : null;
      // The list is read by reflection. If the field can't be found, this counts as no switch
      // list.
      List<GameObject> list = sw ? AccessTools.Field(typeof(IslandPerformanceSwitcher), "partialHideObjects")?.GetValue(sw) as List<GameObject> : null;
      if (list == null) { if (add) OfficeWharves.Warn(w.House, "its island has no switch list; the cleats stay on"); return; }
      // A plain reference comparison removes every entry of this exact cleat, even after it has
      // been destroyed.
      if (add) { if (!list.Contains(cleat)) list.Add(cleat); } else list.RemoveAll(g => (object)g == (object)cleat);
    }

    // Ropes moored to a wharf's own cleats are let go and reset when the wharf is taken away; the boats are named in a notice.
    // A wharf built again moors ropes saved at its cleats' old places to the cleats once more (MoorSaved).
    internal static void LetGo(OfficeWharves.Wharf w)
    {
      if (w.Cleats == null) return;
      HashSet<Transform> theirs = new HashSet<Transform>();
      foreach (GameObject c in w.Cleats) if (c) theirs.Add(c.transform);
      // If every cleat is already gone, there is nothing to look for.
      if (theirs.Count == 0) return;
      List<string> from = new List<string>();
      foreach (PurchasableBoat boat in LoanEntry.Pledges.All())
      {
        BoatMooringRopes set = boat ? boat.GetComponent<BoatMooringRopes>() : null;
        if (!set || set.ropes == null) continue;
        bool any = false;
        foreach (PickupableBoatMooringRope r in set.ropes)
        {
          Transform on = LoanEntry.Pledges.MooredTo(r);
          // Ropes moored anywhere else are left alone.
          if (!on || !theirs.Contains(on)) continue;
          r.Unmoor(); r.ResetRopePos(); // back to the boat
          any = true;
        }
        if (!any) continue;
        // Each boat is named only once in the notice.
        string name = LoanEntry.Pledges.Name(LoanEntry.Pledges.Index(boat)); if (!from.Contains(name)) from.Add(name);
      }
      // No notice appears when nothing was let go.
      if (from.Count == 0) return;
      Port port = Office.PortOf(w.House);
      Notice.Show("The wharf at " + (port ? port.GetPortName() : LoanEntry.Pledges.Name(w.House)) + " is gone. Let go from it: " + string.Join(", ", from.ToArray()));
      Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(w.House) + "'s wharf gone; let go: " + string.Join(", ", from.ToArray()) + ".");
    }

    internal static void MoorSaved(OfficeWharves.Wharf w)
    {
      Vector3[] were;
      // Nothing is moored unless old cleat places were saved for this house.
      if (w.Cleats == null || !w.Island || !WharfSpots.OldCleats.TryGetValue(w.House, out were)) return;
      foreach (PurchasableBoat boat in LoanEntry.Pledges.All())
      {
        BoatMooringRopes set = boat ? boat.GetComponent<BoatMooringRopes>() : null;
        if (!set || set.ropes == null) continue;
        foreach (PickupableBoatMooringRope r in set.ropes)
        {
          if (!r || r.IsMoored() || r.held || r.IsAtInitialPos() || r.transform.parent != Refs.shiftingWorld) continue; // only loose ropes lying in the world
          Vector3 at = r.transform.position;
          // Old place c pairs with cleat c, up to the shorter of the two lists.
          for (int c = 0; c < were.Length && c < w.Cleats.Length; c++)
          {
            Vector3 cleat = w.Island.TransformPoint(were[c]);
            // Only the horizontal distance counts. For example, 0.2 east and 0.2 north comes to
            // 0.28, which matches.
            if (new Vector2(at.x - cleat.x, at.z - cleat.z).magnitude > 0.3f) continue; // within 30 cm of the cleat's old place
            GameObject mine = w.Cleats[c];
            GPButtonDockMooring p = mine && mine.activeInHierarchy ? mine.GetComponent<GPButtonDockMooring>() : null; // an inactive cleat holds nothing: the rope stays loose
            // A failed check stops the search for this rope, so it is not tried at any further
            // cleat.
            if (!p || !p.spring || Vector3.Distance(boat.transform.position, mine.transform.position) >= 40f || LoanEntry.Pledges.CleatTaken(p)) break; // a cleat with a spring, its boat within 40 m, not taken already
            r.MoorTo(p);
            Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(LoanEntry.Pledges.Index(boat)) + "'s rope, saved at the " + LoanEntry.Pledges.Name(w.House) + "'s wharf cleat " + c + " where 1.2.1 stood it, moored to that cleat again.");
            break;
          }
        }
      }
    }
  }
}
