using System.Collections.Generic;
using UnityEngine;

namespace EconomyOverhaul
{
    // Keeps the clerk's model as the office built it: parts another mod hangs under a kept part are taken off, and so is any NPC hit-talker. In its first frames the clerk is dressed and, at a site, its area fitted.
    public sealed class ClerkGuard : MonoBehaviour
    {
        internal OfficeSite site;
        internal Transform model;
        internal HashSet<Transform> kept;
        internal Mesh[] area;
        internal GameObject[] holders;
        internal string look;
        internal int outfit = -1;
        private int frames;

        private void Update()
        {
            // Once the model is gone, the guard removes itself, and OnDestroy then releases the
            // look and the area meshes.
            if (!model) { Destroy(this); return; }
            var all = model.GetComponentsInChildren<Transform>(true);
            for (var i = 0; i < all.Length; i++)
            {
                var t = all[i];
                // Only direct children of kept parts are taken off; anything deeper goes with
                // them, and kept parts always stay.
                if (!t || kept.Contains(t) || !t.parent || !kept.Contains(t.parent)) continue;
                Plugin.Log.LogInfo("Trade office: " + t.name + " taken off the clerk (another mod's).");
                Destroy(t.gameObject);
            }
            // A hit-talker would make the clerk act as a common NPC; on the model itself only the component goes, on a child the whole child.
            var behaviours = model.GetComponentsInChildren<MonoBehaviour>(true);
            for (var i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i];
                if (!behaviour || behaviour.GetType().Name != "NPCHitTalker") continue;
                if (behaviour.gameObject == model.gameObject) Destroy(behaviour);
                else Destroy(behaviour.gameObject);
            }
            // Frame 0: a site dresses the clerk; with no site, the look is applied, and if that
            // fails and an outfit is set, the whole outfit is used instead.
            if (frames == 0 && site) site.Dress(model);
            else if (frames == 0 && !ClerkLook.Apply(model, look) && outfit >= 0) VisibleTraderEntry.TraderOutfits.DressWhole(model, outfit);
            // The area is fitted one frame after dressing, and after two frames Update stops
            // running.
            if (frames == 1 && site) site.FitClerkArea();
            if (++frames >= 2) enabled = false;
        }

        private void OnDestroy()
        {
            ClerkLook.Release(gameObject);
            if (area != null) foreach (var mesh in area) if (mesh) Destroy(mesh);
        }
    }
}
