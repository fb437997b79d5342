using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
	/// <summary>The conversation behind the tavern's extra button: after a drink, ask for news,
	/// bring the food the rumor seller asks for, then hear where a good is wanted, where it is
	/// made, and how old the news is.</summary>
	internal sealed class DemandTalk : MonoBehaviour, IGPButton
	{
		internal TavernRumorsDude dude;
		internal Step step;
		internal ShipItemFood food;     // set once the meal hits the counter
		internal DemandEvent told;      // the news being told

		private GameObject button;      // the extra plate, built on first use
		private TextMesh label;
		private Vector3 plateScale, labelScale;
		internal int foodPrefab = -1;   // prefab index of the meal asked for; -1 until asking
		private Vector3 atDrink;        // plate's spot while the drink button is hidden
		private Vector3 belowDrink;     // its spot while the drink button shows — just under it
		internal const string OwedLine = "You owe me a drink.";
		private bool owedHidden;        // the plate hides while the dude asks for a drink

		/// <summary>
		/// One talk per dude, added on first use.
		/// </summary>
		internal static DemandTalk For(TavernRumorsDude dude)
		{
			DemandTalk t = dude.GetComponent<DemandTalk>();
			if (t) return t;
			t = dude.gameObject.AddComponent<DemandTalk>();
			t.dude = dude;
			return t;
		}

		/// <summary>Built on first use: a copy of the drink button, at its spot, with a second
		/// spot just below it for while the drink button shows.</summary>
		private void Build()
		{
			// Builds only once, and only if there is a drink button to copy.
			if (button || !dude.drinkButton) return;
			GameObject src = dude.drinkButton;
			button = Instantiate(src, src.transform.parent);
			button.name = "economic news button";
			// Plate height is the collider height times its y scale, or 0.2 without a BoxCollider.
			// Size 0.1 at scale 2 gives 0.2.
			float height = src.GetComponent<BoxCollider>() ? src.GetComponent<BoxCollider>().size.y *
				src.transform.localScale.y : 0.2f;
			atDrink = src.transform.localPosition;
			// Places the plate 1.3 heights below the drink button, along its local up. With a
			// height of 0.2 that is 0.26.
			belowDrink = atDrink - src.transform.localRotation * Vector3.up * height * 1.3f;
			button.transform.localPosition = atDrink;
			GPButtonInterface body = button.GetComponentInChildren<GPButtonInterface>(true);
			if (body)
			{
				DemandButton l = body.gameObject.AddComponent<DemandButton>();
				l.talk = this;
				body.onActivateInterface = body.gameObject;
			}
			label = button.GetComponentInChildren<TextMesh>(true);
			// Stays hidden until Show.
			button.SetActive(false);
		}

		/// <summary>True while the dude's whole line, trimmed, is the one asking for a drink.</summary>
		private bool Owed
		{
			get
			{
				string s = dude.text ? dude.text.text : null;
				if (s == null) return false;
				// Trims by index instead of building a new string; the match is ordinal and
				// case-sensitive.
				int a = 0, b = s.Length;
				while (a < b && char.IsWhiteSpace(s[a])) a++;
				while (b > a && char.IsWhiteSpace(s[b - 1])) b--;
				return b - a == OwedLine.Length &&
					string.CompareOrdinal(s, a, OwedLine, 0, b - a) == 0;
			}
		}

		private void LateUpdate()
		{
			// Once the drink line is gone, the current step's button comes back, but only while
			// the speech UI shows.
			if (owedHidden && !Owed)
			{
				owedHidden = false;
				if (dude.speechUI && dude.speechUI.activeInHierarchy) Returned();
			}
			// A plate hidden for the drink line returns here. Only the block above brings it back.
			if (!button || !button.activeSelf || !dude.drinkButton) return;
			if (Owed)
			{
				button.SetActive(false);
				owedHidden = true;
				return;
			}
			// Follows the drink button's visibility every frame.
			Vector3 spot = dude.drinkButton.activeSelf ? belowDrink : atDrink;
			if (button.transform.localPosition != spot) button.transform.localPosition = spot;
		}

		internal void Show(string text)
		{
			Build();
			if (!button) return;
			// Base scales are taken once, so each Show starts from them and stretches never
			// compound.
			if (plateScale == Vector3.zero)
			{
				plateScale = button.transform.localScale;
				labelScale = label ? label.transform.localScale : Vector3.one;
			}
			button.transform.localScale = plateScale;
			if (label)
			{
				label.transform.localScale = labelScale;
				label.text = text;
			}
			button.SetActive(true);
			// Measures after activation, since inactive renderers report empty bounds.
			AdaptPlate();
		}

		/// <summary>Widens the plate to fit its label, and narrows the label by the same factor
		/// so its text keeps its size.</summary>
		private void AdaptPlate()
		{
			Renderer labelRenderer = label ? label.GetComponent<Renderer>() : null;
			if (!labelRenderer || !label.transform.IsChildOf(button.transform)) return;
			Vector3 across = dude.speechUI.transform.right;
			// Width of a bounds box along the speech UI's right direction.
			float W(Bounds b) => Mathf.Abs(b.size.x * across.x) + Mathf.Abs(b.size.y * across.y) + Mathf.Abs(b.size.z * across.z);
			int Axis(Transform t)
			{
				// The local axis most aligned with that direction; ties go to the lower axis.
				var a = new[] { t.right, t.up, t.forward }.Select(v => Mathf.Abs(Vector3.Dot(v.normalized, across))).ToArray();
				return a[0] >= a[1] && a[0] >= a[2] ? 0 : a[1] >= a[2] ? 1 : 2;
			}
			Renderer[] rs = button.GetComponentsInChildren<Renderer>(true)
				.Where(r => r != labelRenderer && !r.GetComponent<TextMesh>()).ToArray();
			if (rs.Length == 0) return;
			Bounds span = rs[0].bounds;
			foreach (Renderer r in rs) span.Encapsulate(r.bounds);
			const float Margin = 1.15f;
			// Label width with a 15% margin over plate width, clamped to 1–4. A label of 0.5 on a
			// plate of 0.4 gives about 1.44.
			float f = Mathf.Clamp(W(labelRenderer.bounds) * Margin / Mathf.Max(0.001f, W(span)), 1f, 4f);
			// Within 1% of fitting, the plate stays as it is.
			if (f <= 1.01f) return;
			button.transform.localScale = Stretch(plateScale, Axis(button.transform), f);
			// The label is a child of the plate, so shrinking it by 1/f keeps its text at its
			// world size.
			label.transform.localScale = Stretch(labelScale, Axis(label.transform), 1f / f);
		}

		private static Vector3 Stretch(Vector3 v, int axis, float h) { v[axis] *= h; return v; }

		internal void Hide() { if (button) button.SetActive(false); }

		internal void Say(string text)
		{
			// Wraps at 33 characters.
			if (dude.text) dude.text.text = Rules.Wrap(text, 33);
			dude.speechUI.SetActive(true);
		}

		public void Activate()
		{
			UISoundPlayer.instance.PlayUISound(UISounds.menuSelect, 0.75f, 1f);
			// Steps run Asking, WaitFood, FoodHere, Where, Age, then back to None.
			if (step == Step.Asking) AskFood();
			else if (step == Step.FoodHere) GiveFood();
			else if (step == Step.Where && told != null)
			{
				Say(Line(1));
				step = Step.Age;
				Show("How old is this news?");
			}
			else if (step == Step.Age && told != null)
			{
				Say(Line(2));
				step = Step.None;
				told = null;
				Hide();
			}
		}

		private void AskFood()
		{
			List<ShipItemFood> foods = Foods(true);
			// With no food spawner within reach of the counter, any food sold in the scene will
			// do.
			if (foods.Count == 0) foods = Foods(false);
			ShipItemFood f = foods.Count > 0 ? foods[UnityEngine.Random.Range(0, foods.Count)] : null;
			// -1 lets FoodArrived accept any food.
			foodPrefab = f ? f.GetComponent<SaveablePrefab>().prefabIndex : -1;
			Say(Rules.FoodLine(f ? ((ShipItem)f).name : "something hot"));
			step = Step.WaitFood;
			Hide();
		}

		private List<ShipItemFood> Foods(bool counter)
		{
			var list = new List<ShipItemFood>();
			foreach (GameObject root in dude.gameObject.scene.GetRootGameObjects())
				foreach (ShopItemSpawner spawner in root.GetComponentsInChildren<ShopItemSpawner>(true))
				{
					ShipItemFood food = spawner.itemPrefab ? spawner.itemPrefab.GetComponent<ShipItemFood>() : null;
					if (!food || !food.GetComponent<SaveablePrefab>()) continue;
					// The counter means within 10 units of the dude.
					if (counter && Vector3.Distance(spawner.transform.position, dude.transform.position) > 10f) continue;
					// One entry per prefab, so several spawners of one food don't weight the pick.
					if (!list.Contains(food)) list.Add(food);
				}
			return list;
		}

		internal void FoodArrived(ShipItemFood item)
		{
			// Only sold food counts, and only while waiting for it.
			if (step != Step.WaitFood || item == null || !((ShipItem)item).sold) return;
			// Only the kind of food being asked for.
			SaveablePrefab sp = item.GetComponent<SaveablePrefab>();
			if (foodPrefab >= 0 && (!sp || sp.prefabIndex != foodPrefab)) return;
			food = item;
			step = Step.FoodHere;
			Show("Give food");
		}

		private void GiveFood()
		{
			// If the meal is gone or no longer sold, the talk goes back to waiting.
			if (!food || !((ShipItem)food).sold)
			{
				step = Step.WaitFood;
				Hide();
				return;
			}
			told = Demand.News(dude.portIndex);
			((ShipItem)food).DestroyItem();
			food = null;
			foodPrefab = -1;
			if (told == null)
			{
				Say("It's been quiet among the captains, I'm afraid. Thank you for the meal all the same.");
				step = Step.None;
				Hide();
				return;
			}
			// Marked heard only once it is actually told.
			if (!Demand.State.heard.Contains(told.id)) Demand.State.heard.Add(told.id);
			Say(Line(0));
			step = Step.Where;
			Show("And where might I find such goods?");
		}

		private string Line(int kind)
		{
			// Kind 1 tells the producer port; kinds 0 and 2 tell the demand port.
			int at = kind == 1 ? told.producer : told.demand;
			Port here = Port.ports[dude.portIndex], there = Port.ports[at];
			bool near = here && there && here.region == there.region;
			string good = PrefabsDirectory.instance.GetGood(told.good) ? PrefabsDirectory.instance.GetGood(told.good).name : "goods";
			return Rules.NewsLine(kind, near, UnityEngine.Random.Range(0, 3), there ? there.GetPortName() : "a far port", good,
				there ? BookUI.RegionName((int)there.region) : "abroad", GameState.day - told.startDay,
				Rules.Ruler(here ? (int)here.region : 0));
		}

		internal void Left()
		{
			Hide();
			owedHidden = false;
			// Leaving drops the meal. Returned looks for it again in the trigger.
			if (step == Step.FoodHere) { food = null; step = Step.WaitFood; }
		}

		internal void Returned()
		{
			if (step == Step.Asking) Show("What news of other captains?");
			else if (step == Step.Where) Show("And where might I find such goods?");
			else if (step == Step.Age) Show("How old is this news?");
			else if (step == Step.FoodHere) Show("Give food");
			else if (step == Step.WaitFood)
			{
				Collider c = dude.GetComponent<Collider>();
				if (!c) return;
				// Food already inside the trigger raises no new enter event, so it is searched for
				// here.
				foreach (Collider col in Physics.OverlapBox(c.bounds.center, c.bounds.extents, Quaternion.identity, ~0, QueryTriggerInteraction.Collide))
				{
					ShipItemFood food = col.GetComponent<ShipItemFood>();
					if (food)
					{
						FoodArrived(food);
						if (step == Step.FoodHere) return; // only one meal is asked for
					}
				}
			}
		}

		internal enum Step { None, Asking, WaitFood, FoodHere, Where, Age }
	}

	/// <summary>The extra plate's button — the drink button's own, with the talk behind it.</summary>
	internal sealed class DemandButton : MonoBehaviour, IGPButton
	{
		internal DemandTalk talk;
		public void Activate() { if (talk) talk.Activate(); }
	}

	/// <summary>When a drink held before the press is gone after it, and any demand event
	/// stands, the talk's button opens.</summary>
	internal static class DemandAskPatch
	{
		/// <summary>
		/// True when a drink was held as the press came in.
		/// </summary>
		internal static void Prefix(ShipItemBottle ___currentDrink, out bool __state)
			=> __state = ___currentDrink;          // a drink in hand when the press came in

		internal static void Postfix(TavernRumorsDude __instance, ShipItemBottle ___currentDrink, bool __state, bool __runOriginal)
		{
			// Opens only when the original ran and the drink held before it is now gone, with the
			// world ready and an event standing.
			if (!__runOriginal || !__state || ___currentDrink || !World.Ready || !Demand.Active.Any()) return;
			DemandTalk t = DemandTalk.For(__instance);
			// A talk already past Asking is not restarted.
			if (t.step == DemandTalk.Step.None || t.step == DemandTalk.Step.Asking)
			{
				t.step = DemandTalk.Step.Asking;
				t.Show("What news of other captains?");
			}
		}
	}

	/// <summary>Food entering the dude's trigger is offered to the talk; the player coming back
	/// gets the talk's current button again.</summary>
	internal static class DemandFoodPatch
	{
		internal static void Postfix(TavernRumorsDude __instance, Collider other)
		{
			DemandTalk t = __instance.GetComponent<DemandTalk>();
			// Only dudes that already have a talk.
			if (!t) return;
			ShipItemFood food = other.GetComponent<ShipItemFood>();
			if (food) t.FoodArrived(food);
			else if (other.CompareTag("Player")) t.Returned();
		}
	}

	[HarmonyLib.HarmonyPatch(typeof(TavernRumorsDude), "OnTriggerExit")]
	internal static class DemandLeavePatch
	{
		private static void Postfix(TavernRumorsDude __instance, Collider other)
		{
			DemandTalk t = __instance.GetComponent<DemandTalk>();
			if (t && other.CompareTag("Player")) t.Left();
		}
	}
}
