/*
 * Runs a food-for-news conversation with a tavern rumors character. When a drink click leaves the
 * character without the drink it held, DemandTalk clones the drink button into a second button and
 * moves through its steps, with each press (routed through DemandButton) advancing one step. Food
 * entering the character's trigger is passed to FoodArrived, and the player entering or leaving
 * the trigger restores or hides the button through Returned and Left. Handing over the requested
 * food pulls an event from Demand.News, marks it heard, and the following presses speak where
 * goods are wanted, where they are produced and how old the news is.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// One component per character, created by For. The step field is shared with the Harmony
    /// patches below, which set Asking and forward trigger events.
    /// </summary>
    sealed class DemandTalk : MonoBehaviour, IGPButton
    {
        /// <summary>
        /// Normal order is None, Asking (set by the drink patch), WaitFood, FoodHere, Where, Age,
        /// then back to None. Left drops FoodHere back to WaitFood.
        /// </summary>
        internal enum Step { None, Asking, WaitFood, FoodHere, Where, Age }

        /// <summary>
        /// Compared with the trimmed speech text in Owed; while the character shows this line the
        /// news button stays hidden.
        /// </summary>
        internal const string OwedLine = "You owe me a drink.";

        internal TavernRumorsDude dude;
        internal Step step;
        internal ShipItemFood food;
        internal DemandEvent told;
        /// <summary>
        /// Prefab index of the requested food. At -1, FoodArrived accepts any sold food.
        /// </summary>
        internal int foodPrefab = -1;
        GameObject button;
        TextMesh label;
        /// <summary>
        /// plateScale and labelScale are captured on the first Show, with zero meaning not captured
        /// yet. atDrink and belowDrink are the two button positions computed in Build.
        /// </summary>
        Vector3 plateScale, labelScale, atDrink, belowDrink;

        /// <summary>
        /// Reuses an existing component so the conversation step survives between clicks and
        /// trigger events.
        /// </summary>
        internal static DemandTalk For(TavernRumorsDude dude)
        {
            var t = dude.GetComponent<DemandTalk>();
            if (t) return t;
            t = dude.gameObject.AddComponent<DemandTalk>();
            t.dude = dude;
            return t;
        }

        void Build()
        {
            // Builds once. Without a drink button nothing is built, and Show then returns early.
            if (button || !dude.drinkButton) return;
            var drink = dude.drinkButton;
            button = Instantiate(drink, drink.transform.parent);
            button.name = "economic news button";
            // Drink button height is collider y size times local y scale, or 0.2 without a
            // collider. For example, size 0.5 and scale 0.4 give 0.2, so belowDrink sits 0.26
            // below along the drink's rotated up axis.
            float h = drink.GetComponent<BoxCollider>()
                ? drink.GetComponent<BoxCollider>().size.y * drink.transform.localScale.y : 0.2f;
            atDrink = drink.transform.localPosition;
            belowDrink = atDrink - drink.transform.localRotation * Vector3.up * h * 1.3f;
            button.transform.localPosition = atDrink;
            // DemandButton is added to the object holding the cloned GPButtonInterface, and
            // onActivateInterface is set to that same object. The clone's target is then the
            // DemandButton rather than the value copied from the drink button.
            var io = button.GetComponentInChildren<GPButtonInterface>(true);
            if (io)
            {
                io.gameObject.AddComponent<DemandButton>().talk = this;
                io.onActivateInterface = io.gameObject;
            }
            label = button.GetComponentInChildren<TextMesh>(true);
            // The clone starts hidden; only Show turns it on.
            button.SetActive(false);
        }

        bool owedHidden;

        bool Owed => dude.text != null && dude.text.text != null
            && dude.text.text.Trim() == OwedLine;

        /// <summary>
        /// Once the owed line clears after it caused a hide, the button comes back through
        /// Returned, but only if the speech UI is showing. While the button is visible it is either
        /// hidden again for the owed line or kept at the right position.
        /// </summary>
        void LateUpdate()
        {
            if (owedHidden && !Owed)
            {
                owedHidden = false;
                if (dude.speechUI && dude.speechUI.activeInHierarchy) Returned();
            }
            if (!button || !button.activeSelf || !dude.drinkButton) return;
            // owedHidden records that this hide came from the owed line, so the first block can
            // bring the button back once the line changes.
            if (Owed) { button.SetActive(false); owedHidden = true; return; }
            // below the drink button while it stands, in its place otherwise
            var want = dude.drinkButton.activeSelf ? belowDrink : atDrink;
            // Writes the position only when it differs.
            if (button.transform.localPosition != want) button.transform.localPosition = want;
        }

        /// <summary>
        /// Multiplies one component: Stretch((1,2,3), 0, 2) gives (2,2,3).
        /// </summary>
        static Vector3 Stretch(Vector3 v, int axis, float h) { v[axis] *= h; return v; }

        /// <summary>
        /// The scales are restored to their captured originals before each widening, so repeated
        /// Show calls do not compound the stretch.
        /// </summary>
        internal void Show(string text)
        {
            Build();
            if (!button) return;
            if (plateScale == Vector3.zero)
            {
                plateScale = button.transform.localScale;
                labelScale = label ? label.transform.localScale : Vector3.one;
            }
            button.transform.localScale = plateScale;
            if (label) { label.transform.localScale = labelScale; label.text = text; }
            button.SetActive(true);
            var shape = label ? label.GetComponent<Renderer>() : null;
            // Widening only happens when the label has a renderer and sits under the button.
            if (!shape || !label.transform.IsChildOf(button.transform)) return;
            var across = dude.speechUI.transform.right;
            // Extent of a box along the speech UI's right vector, as the sum of each size
            // component times that axis's absolute weight. With across = (1,0,0) it is simply
            // size.x.
            float Dist(Bounds b) => Mathf.Abs(b.size.x * across.x) + Mathf.Abs(b.size.y * across.y)
                                  + Mathf.Abs(b.size.z * across.z);
            // The plate's bounds come from every renderer except the label's and any TextMesh.
            var renderers = button.GetComponentsInChildren<Renderer>(true)
                .Where(r => r != shape && !r.GetComponent<TextMesh>()).ToArray();
            if (renderers.Length == 0) return;
            var bounds = renderers[0].bounds;
            foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            float need = Dist(shape.bounds), room = Dist(bounds);
            // Stretch factor is label width times 1.15 over plate width, clamped to 1..4. A label
            // of 0.9 on a plate of 0.6 gives 1.725. The plate grows by that factor and the child
            // label shrinks by 1/1.725, so the text keeps its world size.
            float h = Mathf.Clamp(need * 1.15f / Mathf.Max(0.001f, room), 1f, 4f);
            // Below about 1% no rescale is applied.
            if (h <= 1.01f) return;
            button.transform.localScale = Stretch(plateScale, Axis(button.transform), h);
            label.transform.localScale = Stretch(labelScale, Axis(label.transform), 1f / h);

            // the transform's axis that lies closest along the widening direction
            int Axis(Transform tr) {
                var a = new[] { tr.right, tr.up, tr.forward }.Select(v => Mathf.Abs(Vector3.Dot(v.normalized, across))).ToArray();
                // Picks the axis with the largest absolute dot product; ties go to the earlier
                // axis.
                return a[0] >= a[1] && a[0] >= a[2] ? 0 : a[1] >= a[2] ? 1 : 2;
            }
        }

        internal void Hide() { if (button) button.SetActive(false); }

        /// <summary>
        /// Wraps the text at 33 through Rules.Wrap and opens the speech UI.
        /// </summary>
        internal void Say(string text)
        {
            if (dude.text) dude.text.text = Rules.Wrap(text, 33);
            dude.speechUI.SetActive(true);
        }

        /// <summary>
        /// Each press advances one step. In None or WaitFood a press only plays the sound.
        /// </summary>
        public void Activate()
        {
            UISoundPlayer.instance.PlayUISound(UISounds.uiButton, 0.75f, 1f);
            if (step == Step.Asking) AskFood();
            else if (step == Step.FoodHere) GiveFood();
            else if (step == Step.Where && told != null)
            {
                Say(Line(1));
                step = Step.Age;
                Show("How old is this news?");
            }
            else if (step == Step.Age && told != null) { Say(Line(2)); step = Step.None; told = null; Hide(); }
        }

        void AskFood()
        {
            // Prefers food sold by spawners within 10 units of the character and falls back to the
            // whole scene, then picks one at random. With none found, the character asks for
            // "something hot" and foodPrefab stays -1, so any sold food is accepted.
            var items = Foods(true);
            if (items.Count == 0) items = Foods(false);
            var item = items.Count > 0 ? items[UnityEngine.Random.Range(0, items.Count)] : null;
            foodPrefab = item ? item.GetComponent<SaveablePrefab>().prefabIndex : -1;
            Say(Rules.FoodLine(item ? ((ShipItem)item).name : "something hot"));
            step = Step.WaitFood;
            Hide();
        }

        /// <summary>
        /// Scans every root object, including inactive spawners. Food without a SaveablePrefab is
        /// skipped because its prefabIndex is needed, and duplicates are dropped by component.
        /// </summary>
        List<ShipItemFood> Foods(bool nearOnly)
        {
            var found = new List<ShipItemFood>();
            foreach (var root in gameObject.scene.GetRootGameObjects())
                foreach (var si in root.GetComponentsInChildren<ShopItemSpawner>(true))
                {
                    var food = si.itemPrefab ? si.itemPrefab.GetComponent<ShipItemFood>() : null;
                    if (!food || !food.GetComponent<SaveablePrefab>()) continue;
                    if (nearOnly && Vector3.Distance(si.transform.position, dude.transform.position) > 10f) continue;
                    if (!found.Contains(food)) found.Add(food);
                }
            return found;
        }

        internal void FoodArrived(ShipItemFood item)
        {
            // Accepts food only while waiting, only sold items, and only the requested prefab when
            // one was set.
            if (step != Step.WaitFood || !item || !item.sold) return;
            var pf = item.GetComponent<SaveablePrefab>();
            if (foodPrefab >= 0 && (!pf || pf.prefabIndex != foodPrefab)) return;
            food = item; step = Step.FoodHere; Show("Give food");
        }

        void GiveFood()
        {
            // If the held food was destroyed or is no longer sold, the step falls back to waiting.
            if (!food || !food.sold) { step = Step.WaitFood; Hide(); return; }
            told = Demand.News(dude.portIndex);
            // The food is consumed before the null check, so it is used up even when there is no
            // news.
            food.DestroyItem();
            food = null;
            foodPrefab = -1;
            if (told == null)
            {
                Say("It's been quiet among the captains, I'm afraid. Thank you for the meal all the same.");
                step = Step.None; Hide();
                return;
            }
            // The heard list feeds Rules.PickNews in Demand.News.
            if (!Demand.State.heard.Contains(told.id)) Demand.State.heard.Add(told.id);
            Say(Line(0));
            step = Step.Where;
            Show("And where might I find such goods?");
        }

        string Line(int kind)
        {
            // Kind 1 names the producer port; kinds 0 and 2 name the demand port. close means the
            // named port shares the character's region.
            int s = kind == 1 ? told.producer : told.demand;
            Port port = Port.ports[dude.portIndex], place = Port.ports[s];
            bool close = port && place && port.region == place.region;
            string at = place ? place.GetPortName() : "a far port", region = place ? BookUI.RegionName((int)place.region) : "abroad";
            string what = PrefabsDirectory.instance.GetGood(told.good)
                ? PrefabsDirectory.instance.GetGood(told.good).name
                : "goods";
            // The age passed is today minus startDay, so an event begun on day 35 reads as 5 on
            // day 40. The ruler comes from the home region, or 0 without a home port.
            return Rules.NewsLine(kind, close, UnityEngine.Random.Range(0, 3), at, what, region,
                GameState.day - told.startDay, Rules.Ruler(port ? (int)port.region : 0));
        }

        internal void Left()
        {
            Hide();
            owedHidden = false;
            // A food offer is forgotten when the player leaves, so the food has to arrive again.
            if (step == Step.FoodHere) { food = null; step = Step.WaitFood; }
        }

        internal void Returned()
        {
            // Re-shows the button text for the current step.
            if (step == Step.Asking) Show("What news of other captains?");
            else if (step == Step.Where) Show("And where might I find such goods?");
            else if (step == Step.Age) Show("How old is this news?");
            else if (step == Step.FoodHere) Show("Give food");
            else if (step == Step.WaitFood)
            {
                var box = dude.GetComponent<Collider>();
                if (!box) return;
                // In WaitFood, food already overlapping the collider's bounds (mask -1, all
                // layers, triggers included) is offered to FoodArrived, stopping at the first item
                // accepted.
                foreach (var c in Physics.OverlapBox(box.bounds.center, box.bounds.extents, Quaternion.identity, -1, QueryTriggerInteraction.Collide))
                {
                    var item = c.GetComponent<ShipItemFood>();
                    if (!item) continue;
                    FoodArrived(item);
                    if (step == Step.FoodHere) return;
                }
            }
        }
    }

    /// <summary>
    /// Forwards presses on the cloned button to its DemandTalk.
    /// </summary>
    sealed class DemandButton : MonoBehaviour, IGPButton
    {
        internal DemandTalk talk;

        public void Activate()
        {
            if (talk) talk.Activate();
        }
    }

    [HarmonyPatch(typeof(TavernRumorsDude), "ClickDrinkButton")]
    static class DemandAskPatch
    {
        static void Prefix(ShipItemBottle ___currentDrink, out bool __state)
        {
            // Records whether a drink was held before the original click ran.
            __state = ___currentDrink;
        }

        static void Postfix(TavernRumorsDude __instance, ShipItemBottle ___currentDrink, bool __state, bool __runOriginal)
        {
            // Proceeds only when the original ran and the click used up a held drink, the world is
            // ready and at least one demand event is active.
            if (!__runOriginal || !__state || ___currentDrink || !World.Ready || !Demand.Active.Any()) return;
            var talk = DemandTalk.For(__instance);
            // A conversation already past Asking is left undisturbed.
            if (talk.step == DemandTalk.Step.None || talk.step == DemandTalk.Step.Asking)
            {
                talk.step = DemandTalk.Step.Asking;
                talk.Show("What news of other captains?");
            }
        }
    }

    [HarmonyPatch(typeof(TavernRumorsDude), "OnTriggerEnter")]
    static class DemandFoodPatch
    {
        static void Postfix(TavernRumorsDude __instance, Collider other)
        {
            // Only characters that already have a DemandTalk react. Food goes to FoodArrived, and
            // the player entering calls Returned.
            var talk = __instance.GetComponent<DemandTalk>();
            if (!talk) return;
            var food = other.GetComponent<ShipItemFood>();
            if (food) { talk.FoodArrived(food); return; }
            if (other.CompareTag("Player")) talk.Returned();
        }
    }

    [HarmonyPatch(typeof(TavernRumorsDude), "OnTriggerExit")]
    static class DemandLeavePatch
    {
        static void Postfix(TavernRumorsDude __instance, Collider other)
        {
            var talk = __instance.GetComponent<DemandTalk>();
            if (talk && other.CompareTag("Player")) talk.Left();
        }
    }
}
