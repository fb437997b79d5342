using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Watches an item that was just put down until it lies still, then has the cargo around it
    /// measure its cover again, and goes. Cargo gets its condition when it is watched.
    /// </summary>
    internal sealed class CoverDropWatcher : MonoBehaviour
    {
        private const float StillFor = 0.5f, Longest = 5f, StillDistance = 0.001f;
        private ShipItem item;
        private Vector3 last;
        private float since, still;
        private Bounds before;

        internal static void Attach(ShipItem item)
        {
            if (!item) return;
            CargoCondition.Attach(item);
            CoverDropWatcher watcher = item.GetComponent<CoverDropWatcher>() ?? item.gameObject.AddComponent<CoverDropWatcher>();
            watcher.Begin(item);
        }

        private void Begin(ShipItem watched)
        {
            item = watched;
            last = transform.position;
            since = Time.time;
            still = Time.time;
            before = Around();
        }

        private void Update()
        {
            if (!item || item.held) { Destroy(this); return; }
            if ((transform.position - last).sqrMagnitude > StillDistance * StillDistance)
            {
                last = transform.position;
                still = Time.time;
            }
            if (Time.time - still < StillFor && Time.time - since < Longest) return;
            // Both where it was when watching began and where it came to rest have changed.
            CargoCondition.CoverChanged(before);
            CargoCondition.CoverChanged(Around());
            Destroy(this);
        }

        private Bounds Around()
        {
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (Collider c in GetComponentsInChildren<Collider>()) if (c && !c.isTrigger) b.Encapsulate(c.bounds);
            return b;
        }
    }
}
