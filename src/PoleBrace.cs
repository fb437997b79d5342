using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Bracing a held wood pole: the brace key holds it at the side, pointing forward, and holds
    /// it loosely again. While braced, the pick-up key pushes with it instead of dropping it: what
    /// the tip touches is pushed away, and the boat the pole is on is pushed back, so a pole can
    /// push off boats, docks or the sea bed. One pole at a time is braced.
    /// </summary>
    internal static class PoleBrace
    {
        // The item's rigidbody copy keeps whether it lives in a boat's walk collider space and the
        // box collider it was built with in private fields; these read them.
        internal static readonly AccessTools.FieldRef<ItemRigidbody, bool> onBoat = AccessTools.FieldRefAccess<ItemRigidbody, bool>("onBoat");
        internal static readonly AccessTools.FieldRef<ItemRigidbody, BoxCollider> boxCol = AccessTools.FieldRefAccess<ItemRigidbody, BoxCollider>("boxCol");

        /// <summary>The braced pole, or null. Cleared as soon as the pole leaves the hand.</summary>
        internal static ShipItem Braced;

        /// <summary>Set by a drop of the braced pole, kept while the pick-up key stays down.</summary>
        private static bool pushing;

        /// <summary>
        /// The braced look in the hand's space: the mesh runs along its back axis, so a half turn
        /// about up points it forward; it sits 0.3 m to the right and below the hand with a quarter
        /// of its length behind the grip.
        /// </summary>
        internal static void BracedLocal(float length, out Vector3 at, out Quaternion turn)
        {
            turn = Quaternion.AngleAxis(180f, Vector3.up);
            at = new Vector3(0.3f, -0.3f, -length / 4f);
        }

        /// <summary>Braces a bought, held, unnailed pole; anything else is refused and leaves the brace as it was.</summary>
        internal static void Brace(ShipItem pole)
        {
            if (!WoodPoles.IsPole(pole) || !pole.sold || !pole.held || pole.nailed) return;
            if (Braced && !ReferenceEquals(Braced, pole)) Release();
            // The lean belongs to the loose hold; a braced pole starts straight.
            WoodPoles.ResetLean(pole);
            Braced = pole;
            pushing = false;
        }

        /// <summary>Lays the braced pole into its braced pose at once, rather than at the next drawing.</summary>
        internal static void Laid()
        {
            if (!Braced || !Braced.held) return;
            Pose(Braced);
            ItemRigidbody copy = Braced.itemRigidbodyC;
            Transform look = Braced.transform.Find(WoodPoles.HeldLookName);
            if (copy && look) Place(copy, look);
        }

        /// <summary>Holds the braced pole loosely again: its held look goes back to the hand pose.</summary>
        internal static void Release()
        {
            ShipItem pole = Braced;
            Braced = null;
            pushing = false;
            if (!pole) return;
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            if (look) WoodPoles.HeldPose(look, WoodPoles.Length(pole), WoodPoles.Lean(pole));
        }

        /// <summary>Runs before rendering: the braced pole is drawn in its braced pose, or let go once it is no longer held.</summary>
        internal static void Draw()
        {
            if (ReferenceEquals(Braced, null)) return;
            if (!Braced || !Braced.held) { Release(); return; }
            Pose(Braced);
        }

        /// <summary>The brace key braces the held pole or holds it loosely again; releasing the pick-up key ends a push.</summary>
        internal static void Keys(GoPointer pointer, ShipItem held)
        {
            if (!ReferenceEquals(Braced, null) && (!Braced || !Braced.held)) Release();
            if (pushing && !Input.GetMouseButton(0)) pushing = false;
            if (!GameState.playing || !WoodPoles.IsPole(held) || !held.sold || held.nailed) return;
            if (!KeyDown()) return;
            if (ReferenceEquals(Braced, held))
            {
                Release();
                Notice.Show("Wood pole held loosely");
                return;
            }
            Brace(held);
            Laid();
            if (ReferenceEquals(Braced, held)) Notice.Show("Wood pole braced: hold the pick-up key to push");
        }

        /// <summary>The braced pole was about to be dropped: it pushes instead.</summary>
        internal static void Push()
        {
            if (Braced && Braced.held) pushing = true;
        }

        /// <summary>
        /// The braced pole's physics step: its copy is kept at the braced look, and while pushing
        /// the tip pushes what it touches. False skips the game's own step for that copy.
        /// </summary>
        internal static bool Step(ItemRigidbody copy)
        {
            if (!Braced || !ReferenceEquals(copy, Braced.itemRigidbodyC)) return true;
            if (!Braced.held) { Release(); return true; }
            Transform look = Braced.transform.Find(WoodPoles.HeldLookName);
            if (!look) return true;
            Pose(Braced);
            Place(copy, look);
            if (pushing) PushFrom(look, WoodPoles.Length(Braced));
            return false;
        }

        private static bool KeyDown()
        {
            return Settings.BraceKey != null ? Settings.BraceKey.Value.IsDown() : Input.GetKeyDown(KeyCode.H);
        }

        private static void Pose(ShipItem pole)
        {
            Transform look = pole.transform.Find(WoodPoles.HeldLookName);
            if (!look) return;
            Vector3 at; Quaternion turn;
            BracedLocal(WoodPoles.Length(pole), out at, out turn);
            look.localPosition = at;
            look.localRotation = turn;
            look.localScale = Vector3.one;
        }

        /// <summary>
        /// Puts the copy where the look is. On a boat the copy lives in the walk collider's space,
        /// so the world pose is moved through the boat into that space.
        /// </summary>
        private static void Place(ItemRigidbody copy, Transform look)
        {
            ShipItem pole = Braced;
            if (onBoat(copy) && pole.currentActualBoat && pole.currentWalkCol)
                copy.transform.SetPositionAndRotation(pole.currentWalkCol.TransformPoint(pole.currentActualBoat.InverseTransformPoint(look.position)),
                    pole.currentWalkCol.rotation * (Quaternion.Inverse(pole.currentActualBoat.rotation) * look.rotation));
            else copy.transform.SetPositionAndRotation(look.position, look.rotation);
        }

        /// <summary>
        /// Casts along the pole from the grip to its tip. The first thing hit that is not an item
        /// is pushed away along the pole, level with the water, at PolePush, and the boat under the
        /// pole is pushed back the same. Touching one's own boat pushes nothing.
        /// </summary>
        private static void PushFrom(Transform look, float length)
        {
            Vector3 along = look.rotation * Vector3.back;
            Rigidbody own = Braced.currentActualBoat ? Braced.currentActualBoat.GetComponentInParent<Rigidbody>() : null;
            RaycastHit best = default;
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(look.position, along, length, -1, QueryTriggerInteraction.Ignore))
            {
                Collider other = hit.collider;
                if (other.transform.IsChildOf(Braced.transform) || other.transform.IsChildOf(Braced.itemRigidbodyC.transform)) continue;
                // Items are not pushed off; the pole reaches past them.
                if (other.GetComponentInParent<ItemRigidbody>() || other.GetComponentInParent<ShipItem>()) continue;
                if (!found || hit.distance < best.distance) { best = hit; found = true; }
            }
            if (!found) return;
            Rigidbody struck = best.rigidbody;
            if (struck && ReferenceEquals(struck, own)) return;
            Vector3 push = Vector3.ProjectOnPlane(along, Vector3.up).normalized * Rules.PolePush;
            if (struck && !struck.isKinematic) struck.AddForceAtPosition(push, best.point, ForceMode.Acceleration);
            if (own && !own.isKinematic) own.AddForce(-push, ForceMode.Acceleration);
        }
    }
}
