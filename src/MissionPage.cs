using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
    {
    // Rearranges the game's mission page and adds the texts this mod's
    // economy needs. Texts are found by name or by their label text, and when
    // they cannot be found the game's page is left as it is.
    internal static class MissionPage
        {
        const float Left = 0.676f, Indent = 0.646f, RewardX = -0.306f, MapScale = 0.85f;
        /// <summary>
        /// Bound once by name to the game's delivery reputation method; the value shown is that
        /// per-unit figure times the mission's good count.
        /// </summary>
        static readonly Func<Mission, int> DeliveryRep = AccessTools.MethodDelegate<Func<Mission, int>>(AccessTools.Method(typeof(Mission), "GetDeliveryRep"));

        static MissionDetailsUI built;
        static bool failed;

        static TextMesh originLabel, origin, destinationLabel, destination,
                        dueLabel, due, distance, perUnit, perMile, reward, gold,
                        categoryLabel, category, capacity,
                        atOrigin, atDestination, reputation, note;

        internal static void Show(MissionDetailsUI page, Mission mission)
            {
            // A page that failed to build once is never retried; every later call returns here and
            // the game's own layout stays.
            if (!page || mission == null || failed) return;
            // Build runs once per page instance; showing another mission on the same page only
            // rewrites positions and texts.
            if (built != page && !Build(page))
                {
                failed = true;
                Plugin.Log.LogWarning("EconomyOverhaul: the mission page's texts were not found; the game's page is kept.");
                return;
                }
            Missions.Info(mission, out var missionCategory, out var modifiers);
            bool postal = Missions.Postal(mission);

            Y(originLabel, 0.748f); Y(origin, 0.674f);
            Y(destinationLabel, 0.572f); Y(destination, 0.501f);

            // The category is shown unless it is general goods; fragile goods
            // are flagged beside it.
            categoryLabel.gameObject.SetActive(missionCategory != MissionCategory.None);
            category.gameObject.SetActive(missionCategory != MissionCategory.None);
            category.text = Rules.CategoryName(missionCategory) + ((modifiers & MissionModifier.Fragile) != 0 ? " (FRAGILE)" : "");

            // Postal Expansion's letter location goes under the destination
            // when that is shown, and takes its place when it is not.
            var destinationLocation = Postal(destination, "postal_expansion_letter_location_label");
            if (destinationLocation && destinationLocation.gameObject.activeSelf)
                {
                bool connection = destinationLabel.gameObject.activeSelf;
                // With the connection label shown, the letter location sits under the destination;
                // otherwise it takes the destination's own rows.
                Y(destinationLocation, connection ? 0.409f : 0.572f);
                Y(Postal(destination, "postal_expansion_letter_location_value"), connection ? 0.333f : 0.501f);
                }
            var delivery = Postal(distance, "postal_expansion_letter_delivery_hours_label");
            bool deliveryShown = delivery && delivery.gameObject.activeSelf;

            // The due day, distance and prices go down the lower right; the
            // letter's delivery hours, when shown, take the line under the due
            // day and push the rest down.
            Y(dueLabel, -0.235f); Y(due, -0.238f);
            if (deliveryShown)
                {
                Y(delivery, -0.32f);
                Y(Postal(distance, "postal_expansion_letter_delivery_hours_value"), -0.32f);
                }
            // The delivery hours line pushes distance and both prices down by one row, for example
            // distance moves from -0.332 to -0.405.
            float shift = deliveryShown ? -0.073f : 0f;
            Y(distance, -0.332f + shift);
            Y(perUnit, -0.404f + shift);
            Y(perMile, -0.475f + shift);

            // Postal missions award no port capacity.
            capacity.gameObject.SetActive(!postal);
            atOrigin.gameObject.SetActive(!postal);
            atDestination.gameObject.SetActive(!postal);
            if (!postal)
                {
                bool world = Missions.IsWorld(mission);
                atOrigin.text = "+" + (Rules.CapacityAward(missionCategory, world, true) + Rules.ModifierCapacity(missionCategory, modifiers, true)).ToString() + " at origin";
                atDestination.text = "+" + (Rules.CapacityAward(missionCategory, world, false) + Rules.ModifierCapacity(missionCategory, modifiers, false)).ToString() + " at destination";
                }
            // The product is computed in int, so a very large count times reputation would wrap.
            reputation.text = (DeliveryRep(mission) * mission.goodCount).ToString() + " reputation";
            // Pristine is checked first, so a mission with both modifiers shows only the dry note;
            // with neither the note is empty.
            note.text = (modifiers & MissionModifier.Pristine) != 0 ? "Only get increased reward\nwhen fully dry"
                      : (modifiers & MissionModifier.Fragile) != 0 ? "Only get increased reward\nwhen intact" : "";
            }

        static bool Build(MissionDetailsUI page)
            {
            var root = Fields.Get<GameObject>(page, "UI");
            if (!root) return false;
            originLabel = Find(root, "Origin port:");
            origin = Fields.Get<TextMesh>(page, "origin");
            destinationLabel = Find(root, "Destination:");
            destination = Fields.Get<TextMesh>(page, "destination");
            dueLabel = Find(root, "Due:");
            due = Fields.Get<TextMesh>(page, "due");
            distance = Fields.Get<TextMesh>(page, "distance");
            perUnit = Fields.Get<TextMesh>(page, "goldPerUnit");
            perMile = Fields.Get<TextMesh>(page, "goldPerMile");
            reward = Find(root, "Reward:");
            gold = Fields.Get<TextMesh>(page, "totalGold");
            var map = Fields.Get<Renderer>(page, "mapRenderer");
            var locationText = Fields.Get<TextMesh>(page, "locationText");

            // Every text the layout moves must exist; if any is missing nothing has been cloned
            // yet, so the page is untouched.
            if (new Component[] { originLabel, origin, destinationLabel, destination,
                    dueLabel, due, distance, perUnit, perMile, reward, gold, map }.Any(x => !x)) return false;

            // A copy of a source text beside it, scaled and placed on the page.
            TextMesh Clone(TextMesh source, string name, float size, float x, float y)
                {
                var t = UnityEngine.Object.Instantiate(source, source.transform.parent);
                t.name = "EconomyOverhaul " + name;
                // Size is a multiple of the source's size, so 0.85 gives 85 percent of the
                // distance text.
                t.characterSize = source.characterSize * size;
                t.transform.localPosition = new Vector3(x, y, source.transform.localPosition.z);
                return t;
                }

            categoryLabel = Clone(destinationLabel, "category label", 1f, Left, 0.409f);
            categoryLabel.text = "Category:";
            category = Clone(destination, "category", 1f, Left, 0.333f);
            capacity = Clone(distance, "capacity", 0.85f, Left, -0.563f);
            capacity.text = "Port capacity:";
            atOrigin = Clone(distance, "capacity origin", 0.85f, Indent, -0.633f);
            atDestination = Clone(distance, "capacity destination", 0.85f, Indent, -0.702f);
            Y(reward, -0.088f);
            // Shrinks the total gold text to 80 percent; done once per page, since Build does not
            // run again for it.
            gold.characterSize *= 0.8f;
            Y(gold, -0.17f);
            // The reputation clone copies the already shrunken gold text, so it matches that size.
            reputation = Clone(gold, "reputation", 1f, RewardX, -0.252f);
            note = Clone(distance, "note", 0.6f, RewardX, -0.354f);
            note.anchor = TextAnchor.MiddleCenter;
            note.alignment = TextAlignment.Center;

            // The map is scaled down about the corner of its mesh that lies
            // highest and furthest left on the page, and the page is told its
            // new starting position.
            var t0 = map.transform;
            var parent = t0.parent;
            var b = map.GetComponent<MeshFilter>().sharedMesh.bounds;
            // Corner index i: even takes min x, odd max x; below 2 takes min y, otherwise max y.
            // The z is the mesh's center.
            Vector3 Map(int i) => parent.InverseTransformPoint(t0.TransformPoint(
                new Vector3(i % 2 == 0 ? b.min.x : b.max.x, i < 2 ? b.min.y : b.max.y, b.center.z)));
            // Of the four mesh corners in parent space, the one with the largest y minus x is the
            // top-left, so that corner stays fixed while the map shrinks.
            var pivot = Enumerable.Range(0, 4).Select(Map).OrderByDescending(p => p.y - p.x).First();
            Vector3 Scaled(Vector3 p) => pivot + (p - pivot) * MapScale;
            t0.localPosition = Scaled(t0.localPosition);
            t0.localScale *= MapScale;
            // Stored back so the page's own map movement starts from the shrunken position instead
            // of the old one.
            Fields.Set(page, "mapInitialPos", t0.localPosition);

            // The location text on the map moves with it.
            if (locationText && locationText.transform.parent == parent)
                {
                var p = Scaled(locationText.transform.localPosition);
                // Only x and y follow the map; the text keeps its own depth.
                p.z = locationText.transform.localPosition.z;
                locationText.transform.localPosition = p;
                }
            built = page;
            return true;
            }

        /// <summary>
        /// Label texts are compared after trimming, and inactive children are searched too, so
        /// hidden labels are still found.
        /// </summary>
        static TextMesh Find(GameObject root, string text) =>
            root.GetComponentsInChildren<TextMesh>(true).FirstOrDefault(t => (t.text ?? "").Trim() == text);

        static void Y(Component t, float y)
            {
            // Missing texts, such as absent Postal Expansion ones, are skipped without error.
            if (!t) return;
            var p = t.transform.localPosition;
            p.y = y;
            t.transform.localPosition = p;
            }

        static TextMesh Postal(TextMesh sibling, string name)
            {
            // Postal Expansion's texts are looked up by name among the siblings of a known text;
            // null when absent.
            var t = sibling.transform.parent.Find(name);
            if (!t) return null;
            return t.GetComponent<TextMesh>();
            }
        }

    [HarmonyPatch(typeof(MissionDetailsUI), "InsertMissionData")]
    internal static class MissionPagePatch
        {
        // Runs after Postal Expansion's own patch on the same method, so that
        // its texts are there to be moved.
        [HarmonyAfter("com.DogEggz.postalexpansion")]
        static void Postfix(MissionDetailsUI __instance, Mission mission)
        {
            MissionPage.Show(__instance, mission);
            // The arrows that choose the offer's crate count.
            QuantityArrows.Show(__instance, mission);
        }
        }
    }
