using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace EconomyOverhaul
{
    // Each wharf gets its own sail yard built from the game's Shipyard parts
    // (its script, its sail and parts installers, the camera rotator, a trigger
    // the sails land in), its papers, and a keeper. The yard and the papers are
    // set inactive until ready, so no script wakes early.
    internal static class WharfYard
    {
        // Yards whose release is still under way.
        internal static readonly HashSet<Shipyard> releasing = new HashSet<Shipyard>();

        // A yard is made for a wharf from its region's list (the built-in one
        // for a region with no copied list): the game's sails and colours, its
        // camera spot, its release spot, its keeper and its papers.
        internal static void MakeYard(OfficeWharves.Wharf w)
        {
            // A yard that failed waits out its back-off before the next try.
            if (Time.unscaledTime < w.YardRetryAt)
            {
                return;
            }
            int house = w.House;
            int region = Office.Region(house);
            // Stored on the wharf as YardVersion once the yard is made. Stale compares it with the
            // region's version later, so a list copied after this point gets the yard made again.
            int version = WharfYardLists.Version(region);
            Transform root = w.Built.transform;
            if (region < 0 || !WharfYardLists.Current(region, out int[] order, out int[] colours) ||
                !PrefabsDirectory.instance || !WharfSpots.TryGet(house, WharfPart.Yard, out WharfPose ypose) ||
                !WharfSpots.TryGet(house, WharfPart.Edit, out WharfPose epose) ||
                !WharfSpots.TryGet(house, WharfPart.Release, out WharfPose rpose) ||
                !WharfSpots.TryGet(house, WharfPart.Documents, out WharfPose docpose) ||
                !WharfSpots.TryGet(house, WharfPart.Keeper, out WharfPose kpose))
            {
                // A missing piece returns without a back-off, so the next call tries again at
                // once.
                return;
            }
            // Their own details (their mesh, then their materials on it).
            Port port = Office.PortOf(house);
            PortDude host = port ? port.GetDude() : null;
            MeshFilter source = host ? host.GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(f => f.name == "mission_details_UI_bg_001") : null;
            if (!source)
            {
                OfficeWharves.Warn(house, "no mission paper under the port man for its documents; no yard");
                // Unscaled time, so the 30-second back-off also runs out while the game is paused.
                w.YardRetryAt = Time.unscaledTime + 30f;
                return;
            }
            GameObject yr = null;
            // Placed relative to the wharf, then moved under the yard with its world pose kept.
            // Only called after yr exists.
            Transform Mark(string name, WharfPose at)
            {
                Transform t = new GameObject(name).transform;
                OfficeSpots.Place(t, root, at.Position, at.Turn, at.Scale);
                t.SetParent(yr.transform, true);
                return t;
            }
            GameObject docs = null;
            GameObject keeper = null;
            Shipyard y = null;
            try
            {
                yr = new GameObject("trade office wharf yard " + house);
                // Kept inactive until every field below is set, so the added scripts only wake at
                // the end.
                yr.SetActive(false);
                OfficeSpots.Place(yr.transform, root, ypose.Position, ypose.Turn, ypose.Scale);
                BoxCollider cove = yr.AddComponent<BoxCollider>();
                // The trigger the sails land in.
                cove.isTrigger = true;
                cove.size = WharfSpots.YardArea;
                yr.AddComponent<ShipyardSailInstaller>();
                ShipyardPartsInstaller parts = yr.AddComponent<ShipyardPartsInstaller>();
                ShipyardCameraRotator cam = yr.AddComponent<ShipyardCameraRotator>();
                // Left disabled here; its boatPos is set below.
                cam.enabled = false;
                y = yr.AddComponent<Shipyard>();
                // Its own spot for the edited ship and its release spot.
                Transform spot = Mark("edited ship position", epose);
                Transform drop = Mark("ship release position", rpose);
                drop.position += Vector3.up * 0.2f; // held a touch above the spot
                // The camera aims at the edited-ship spot.
                Fields.Set(cam, "boatPos", spot);
                // Their sails (the list's directory indices) and colours.
                GameObject[] sails = PrefabsDirectory.instance.sails;
                y.region = region;
                // A copy, so the yard cannot change the kept list.
                y.availableSailColors = (int[])colours.Clone();
                y.sailPrefabs = order
                    .Where(i => sails != null && i < sails.Length && sails[i])
                    .Select(i => sails[i]).ToArray();
                y.editedShipPosition = spot;
                y.shipReleasePosition = drop;
                y.partsInstaller = parts;
                // No sails in the trigger yet.
                Fields.Set(y, "boatsInTrigger", new List<GameObject>());
                // Made inside the try, so a later failure destroys it too.
                keeper = WharfKeeper.MakeKeeper(w, kpose, host);
                docs = new GameObject("trade office wharf documents");
                docs.SetActive(false);
                docs.AddComponent<MeshFilter>().sharedMesh = source.sharedMesh;
                docs.AddComponent<MeshRenderer>().sharedMaterials = source.GetComponent<MeshRenderer>().sharedMaterials;
                // A trigger round the papers.
                BoxCollider paperTrigger = docs.AddComponent<BoxCollider>();
                paperTrigger.isTrigger = true;
                paperTrigger.size = WharfSpots.PaperBox;
                paperTrigger.center = WharfSpots.PaperCentre;
                // A child object for the documents' keeper field.
                GameObject nightSwitch = new GameObject("trade office wharf keeper night switch");
                nightSwitch.transform.SetParent(docs.transform, false);
                ShipyardDocuments documents = docs.AddComponent<ShipyardDocuments>();
                documents.shipyard = y;
                documents.keeper = nightSwitch;
                OfficeSpots.Place(docs.transform, root, docpose.Position, docpose.Turn, docpose.Scale);
                // Activated last, once the yard and its papers are fully wired.
                yr.SetActive(true);
                docs.SetActive(true);
            }
            catch
            {
                // Everything made so far is destroyed and the error rethrown. The wharf's fields
                // are never set, so it holds no half-made yard.
                foreach (GameObject made in new[] { yr, docs, keeper })
                {
                    if (made)
                    {
                        Object.Destroy(made);
                    }
                }
                w.YardRetryAt = Time.unscaledTime + 30f;
                throw;
            }
            // Set only after every step succeeded.
            w.YardRoot = yr;
            w.Yard = y;
            w.Documents = docs;
            w.Keeper = keeper;
            w.YardVersion = version;
            LoanEntry.Bottomry.ForgetYards();
            Plugin.Log.LogInfo(string.Concat("Trade office: the ", LoanEntry.Pledges.Name(house),
                "'s wharf yard made: region ", region, ", ", y.sailPrefabs.Length,
                " sails (its region's list ", WharfYardLists.From(region), ", ", order.Length,
                "; another mod may add more as it wakes), a keeper ",
                keeper.transform.childCount > 0 ? "copied from the port man" : "not drawn (no model to copy)",
                "."));
        }

        // A yard is stale when its region's list was copied anew since it was made.
        internal static bool Stale(OfficeWharves.Wharf w)
        {
            return w.YardVersion != WharfYardLists.Version(Office.Region(w.House));
        }

        // Its yard moving a sail right now.
        internal static bool Moving(OfficeWharves.Wharf w)
        {
            return w.Yard && Fields.Get<bool>(w.Yard, "movingShip");
        }

        // A yard whose region's list changed is dropped, to be made again with
        // the new list.
        internal static void Renew(OfficeWharves.Wharf w)
        {
            Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(w.House) +
                "'s wharf yard dropped, to be made again with its region's new list.");
            DropYard(w);
        }

        // Its papers and keeper destroyed; a yard in use or moving a sail is
        // moved under the island and released once clear, any other destroyed.
        internal static void DropYard(OfficeWharves.Wharf w)
        {
            // A yard in use or moving a sail is not destroyed under the ship. It is moved under
            // the island with its world pose kept and left to Release.
            if (OfficeWharves.InUse(w) || Moving(w))
            {
                w.YardRoot.transform.SetParent(w.Island, true);
                // Destroyed yards are pruned from the set before the new one is added.
                releasing.RemoveWhere(y => !y);
                releasing.Add(w.Yard);
                w.Yard.StartCoroutine(Release(w.Yard, w.YardRoot));
            }
            else if (w.YardRoot)
            {
                Object.Destroy(w.YardRoot);
            }
            if (w.Documents)
            {
                Object.Destroy(w.Documents);
            }
            if (w.Keeper)
            {
                Object.Destroy(w.Keeper);
            }
            // Object.Destroy only takes effect after the current frame, so a yard dropped in this
            // call still passes this check.
            if (w.YardRoot || w.Yard)
            {
                LoanEntry.Bottomry.ForgetYards();
            }
            // Cleared in every branch. A releasing yard is then held only by its coroutine and the
            // releasing set.
            w.YardRoot = w.Documents = w.Keeper = null;
            w.Yard = null;
        }

        // Waits until the yard moves no sail, discharges the ship if this yard
        // is the current one, then destroys the yard a few seconds later.
        private static IEnumerator Release(Shipyard yard, GameObject root)
        {
            // Checked once a frame. A destroyed yard ends the wait.
            while (yard && Fields.Get<bool>(yard, "movingShip")) { yield return null; }
            try
            {
                // A yard that is not the current one has no ship to discharge.
                if (yard && ReferenceEquals(GameState.currentShipyard, yard))
                {
                    yard.DischargeShip();
                }
            }
            finally
            {
                // In finally, so the set entry goes and the root is destroyed even if
                // DischargeShip throws.
                releasing.Remove(yard);
                if (root)
                {
                    // Destroyed 5 seconds later, not at once.
                    Object.Destroy(root, 5f);
                }
            }
        }
    }
}
