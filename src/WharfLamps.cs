using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
  internal static class WharfLamps
  {
    // ----- the lamps -----
    //
    // Lamps of ours, copied from the island's own lamps in its scene. An island with a lamp post and rope: a copy of the post
    // at each post spot, and a copy of the rope with its streetlight and halo moved onto each lantern. Otherwise a copy of
    // the island's lamp at each lamp spot. An island whose originals are not found gets no lamps.
    internal static void MakeLamps(OfficeWharves.Wharf w)
    {
      // Old copies are dropped and unregistered first, so building again never leaves a second set
      // of lamps standing.
      DropLamps(w);
      int scene = OfficeWharves.SceneIndex(w.House);
      // The list is set before any early return, so a wharf whose originals are missing still ends
      // with an empty list.
      List<GameObject> lamps = new List<GameObject>(); w.Lamps = lamps;
      if (WharfSpots.LampPost(w.House) != null)
      {
        Transform original = WharfBuild.FindInScene(scene, WharfSpots.LampPost(w.House));
        Transform rope = WharfBuild.FindInScene(scene, WharfSpots.LampRope(w.House));
        if (original == null || rope == null) { OfficeWharves.Warn(w.House, "the island's rope post or rope not found in its scene; no lamps"); return; }
        // This throws if the scene has no lamp manager, leaving the wharf with the empty list.
        List<IslandStreetlight> woken = Woken(w, rope.root);
        // The halo's offset from the rope's streetlight, in the streetlight's frame, kept for the lanterns.
        Transform positionedOn = rope.GetComponentsInChildren<IslandStreetlight>(true)
          .Select(x => x.transform).FirstOrDefault();
        // For example, a streetlight at (10,2,0) with the halo at (10,2.5,0) gives an offset of
        // 0.5 up its own axis, kept however a lantern is turned. With either part missing the
        // offset is zero.
        Transform ropeHalo = rope.Find("halo"); Vector3 haloOffset = positionedOn && ropeHalo
          ? Quaternion.Inverse(positionedOn.rotation) * (ropeHalo.position - positionedOn.position) : Vector3.zero;
        WharfPose[] posts = WharfSpots.Of(w.House, WharfPart.LampPost), holds = WharfSpots.Of(w.House, WharfPart.LampRope), lanterns = WharfSpots.Of(w.House, WharfPart.Lantern);
        for (int i = 0; i < lanterns.Length; i++)
        {
          // Post spots belong to a lantern by index divided by ten, so posts 30 to 39 go with
          // lantern 3.
          foreach (WharfPose sp in posts.Where(p => p.Index / 10 == lanterns[i].Index))
            lamps.Add(LampCopy(w, original, sp, "trade office wharf lamp post " + sp.Index, woken));
          foreach (WharfPose sp in holds.Where(p => p.Index == lanterns[i].Index))
          {
            GameObject nu = LampCopy(w, rope, sp, "trade office wharf lamp rope " + sp.Index, woken);
            lamps.Add(nu);
            Transform sl = nu.GetComponentsInChildren<IslandStreetlight>(true).Select(x => x.transform).FirstOrDefault();
            Transform halo = nu.transform.Find("halo");
            // The scenery lag is taken off to match the shift the whole copy got when it was put
            // under the scenery root.
            if (sl) { sl.SetPositionAndRotation(w.Island.TransformPoint(lanterns[i].Position) - SceneryLag(rope.root), w.Island.rotation * lanterns[i].Turn);
              // Dividing by the current world scale makes the world scale come out as the
              // lantern's. For example, a world scale of 2 with a local scale of 1 and a target of
              // 1 gives a local scale of 0.5.
              Vector3 was = sl.lossyScale; sl.localScale = Vector3.Scale(sl.localScale, new Vector3(lanterns[i].Scale.x / was.x, lanterns[i].Scale.y / was.y, lanterns[i].Scale.z / was.z));
              // The halo is put back at its kept offset once the streetlight has moved.
              if (halo && ropeHalo) halo.position = sl.position + sl.rotation * haloOffset; }
          }
        }
      }
      else
      {
        // One copy of the island's lamp at each lamp spot.
        Transform lamp = WharfBuild.FindInScene(scene, WharfSpots.LampPath(w.House));
        if (lamp == null) { OfficeWharves.Warn(w.House, "the island's lamp (" + WharfSpots.LampPath(w.House) + ") not found in its scene; no lamps"); return; }
        List<IslandStreetlight> woken = Woken(w, lamp.root);
        foreach (WharfPose sp in WharfSpots.Of(w.House, WharfPart.Lamp))
        {
          WharfPose pose = sp; // the path's lamps are set on the ground; the others keep their spots' poses
          // A hidden path lamp is skipped, so the list can hold fewer lamps than there are spots.
          if (IsPathLamp(w.House, sp)) { if (!PathLampShown(w.Island, sp)) continue;
            pose.Position = w.Island.InverseTransformPoint(PathLampPlace(w.Island, sp)); }
          lamps.Add(LampCopy(w, lamp, pose, "trade office wharf lamp " + sp.Index, woken));
        }
      }
    }

    // ----- the painted path's lamps -----
    // Lamp spots from index 8 on at the path's house. While the path is painted, they show only far enough along the path;
    // they stand on the highest terrain under them.
    internal static bool IsPathLamp(int house, WharfPose p) { return house == OasisPath.House && p.Part == WharfPart.Lamp && p.Index >= 8; }
    internal static bool PathLampShown(Transform island, WharfPose p) { if (!island) return true; OasisPath.Painted paint = OasisPath.Now; bool state;
      // The painted state wins over the saved one. While the state is off, every lamp shows.
      if (paint != null) state = paint.FromJ; else OasisPath.OhfState(out _, out state); if (!state) return true;
      Vector3 w = island.TransformPoint(p.Position); return Rules.PathAlong(OasisPath.Line(island, false), w.x, w.z) >= 32.4f; }
    internal static Vector3 PathLampPlace(Transform island, WharfPose p)
    {
      Vector3 at = island.TransformPoint(p.Position);
      float ground = float.NegativeInfinity;
      foreach (Terrain t in island.GetComponentsInChildren<Terrain>(true))
        if (t && t.terrainData) { Vector3 org = t.GetPosition(), size = t.terrainData.size;
          // Only terrains whose ground covers the point count, and the highest one wins. The
          // sampled height is measured from the terrain's origin, so the origin's height is added.
          if (at.x >= org.x && at.x <= org.x + size.x && at.z >= org.z && at.z <= org.z + size.z) ground = Math.Max(ground, org.y + t.SampleHeight(at)); }
      // With no terrain under the spot, the spot's own height is kept.
      return float.IsNegativeInfinity(ground) ? at : new Vector3(at.x, ground + 3.3005f, at.z);
    }

    // The scene's lamp manager, kept for the wharf, and its active lamps that have a lit material.
    private static List<IslandStreetlight> Woken(OfficeWharves.Wharf w, Transform root)
    {
      IslandStreetlightsManager m = root.GetComponentInChildren<IslandStreetlightsManager>(true);
      if (!m) throw new InvalidOperationException("no lamp manager under " + root.name);
      w.LampManager = m;
      // Only active lamps with a lit material set can serve as originals.
      return root.GetComponentsInChildren<IslandStreetlight>(false).Where(x => x && Fields.Get<Material>(x, "onMat")).ToList();
    }

    private static GameObject LampCopy(OfficeWharves.Wharf w, Transform src, WharfPose pose, string name, List<IslandStreetlight> woke)
    {
      GameObject hold = new GameObject("trade office hold"); hold.SetActive(false); // the copy stays asleep until it is set up
      try
      {
        GameObject copy = UnityEngine.Object.Instantiate(src.gameObject, hold.transform); copy.name = name;
        // The outlines are removed at once, before the copy ever wakes.
        foreach (cakeslice.Outline o in copy.GetComponentsInChildren<cakeslice.Outline>(true)) UnityEngine.Object.DestroyImmediate(o);
        foreach (Renderer r in copy.GetComponentsInChildren<Renderer>(true)) r.enabled = true; // an original with its renderers switched off must show
        foreach (IslandStreetlight sl in copy.GetComponentsInChildren<IslandStreetlight>(true))
        { sl.gameObject.SetActive(true);
          MeshFilter mf = sl.GetComponent<MeshFilter>(); Mesh mesh = mf ? mf.sharedMesh : null; // the original lamp this one copies: the same mesh
          // When neither match is found, the copy keeps its own material.
          IslandStreetlight original = woke.FirstOrDefault(x => { MeshFilter f = x.GetComponent<MeshFilter>(); return f && f.sharedMesh == mesh && x.offMat == sl.offMat; }) // and the same off material, if there is one
            ?? woke.FirstOrDefault(x => { MeshFilter f = x.GetComponent<MeshFilter>(); return f && f.sharedMesh == mesh; }); // else any with the mesh
          Renderer r = sl.GetComponent<Renderer>(); Material lit = original ? Fields.Get<Material>(original, "onMat") : null;
          // The whole array has to be assigned back, because changing the returned array alone
          // changes nothing. Only the first slot is replaced.
          if (r && lit) { Material[] slots = r.sharedMaterials; slots[0] = lit; r.sharedMaterials = slots; } // the original's lit material
          if (!sl.streetlightManager) sl.streetlightManager = w.LampManager; }
        OfficeSpots.Place(copy.transform, w.Island, pose.Position, pose.Turn, pose.Scale);
        copy.transform.SetParent(src.root, true); // under the original's scene root, as the island's own lamps are
        copy.transform.position -= SceneryLag(src.root);
        return copy;
      }
      finally { UnityEngine.Object.Destroy(hold); } // the copy has left it
    }

    // How far the scenery root lags behind its own island: the difference between the island's position and the root's.
    internal static Vector3 SceneryLag(Transform sceneryRoot)
    {
      IslandSceneryScene root = sceneryRoot ? sceneryRoot.GetComponent<IslandSceneryScene>() : null;
      int map = root ? root.parentIslandIndex : -1;
      // With no known island for the root, there is no lag.
      if (Refs.islands == null || map < 0 || map >= Refs.islands.Length || !Refs.islands[map]) return Vector3.zero;
      return Refs.islands[map].position - sceneryRoot.position;
    }

    internal static void DropLamps(OfficeWharves.Wharf w)
    {
      if (w.Lamps == null) return;
      // The lamps are taken out of the manager's list so that it keeps no destroyed lights. If the
      // list can't be read, the lamps are still destroyed.
      List<IslandStreetlight> registered = w.LampManager ? AccessTools.Field(typeof(IslandStreetlightsManager), "streetlights")?.GetValue(w.LampManager) as List<IslandStreetlight> : null;
      foreach (GameObject lamp in w.Lamps)
        if (lamp) { if (registered != null) foreach (IslandStreetlight sl in lamp.GetComponentsInChildren<IslandStreetlight>(true)) registered.Remove(sl); UnityEngine.Object.Destroy(lamp); }
      // Both are cleared, so a second call returns at once.
      w.Lamps = null; w.LampManager = null;
    }
  }
}
