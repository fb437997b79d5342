using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// On every wood pole and plank: keeps the rod in its live set while enabled, and shows its
    /// held look (the child drawn from the hand, point first) in place of its own mesh while it is
    /// carried that way.
    /// </summary>
    internal sealed class PoleHeldLook : MonoBehaviour
    {
        private ShipItem item;
        private MeshRenderer own;
        private GameObject look;

        private void OnEnable()
        {
            item = GetComponent<ShipItem>();
            own = GetComponent<MeshRenderer>();
            Transform child = transform.Find(WoodPoles.HeldLookName);
            look = child ? child.gameObject : null;
            if (!item) return;
            // Planks and poles share this component; each joins its own live set.
            if (WoodPlanks.IsPlank(item)) WoodPlanks.Live.Add(item);
            else WoodPoles.Live.Add(item);
        }

        private void OnDisable()
        {
            if (!item) return;
            WoodPlanks.Live.Remove(item);
            WoodPoles.Live.Remove(item);
        }

        /// <summary>
        /// Runs after the pointer has placed the held item for this frame. The look shows only
        /// while the rod is held point first; otherwise the rod's own mesh is drawn.
        /// </summary>
        private void LateUpdate()
        {
            if (!item || !look) return;
            bool show = WoodPoles.ShowsHeldLook(item);
            if (look.activeSelf != show) look.SetActive(show);
            if (own) own.enabled = !show;
        }
    }
}
