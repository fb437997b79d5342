/*
 * Replaces parts of the game's currency exchange booth and shopkeeper trading with mod logic
 * through Harmony patches. Booth prefixes return false, so the game's own amount, recalculation,
 * refresh and confirm methods never run and FxBooth.For(ui) does the work instead.
 * FxQuantityButton gives each amount button its own label, which shows a thousandfold step while
 * Shift is held over it. FxRateTable builds a five-day rate board mirrored beside the booth. Shop
 * price queries, price labels and purchases or sales go through FxShops, which quotes with
 * Fx.Quote and on a trade updates wallets, loans, market stock, records and UI feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul {
internal static class FxBoothOpenPatch {
	/// <summary>
	/// Runs after the patched booth method and opens the FxBooth tied to that UI instance.
	/// </summary>
	internal static void Postfix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Open();
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "ChangeBuyAmount")]
internal static class FxBoothBuyPatch {
	/// <summary>
	/// Returning false skips the game's ChangeBuyAmount entirely; the true argument marks the buy
	/// side for FxBooth.Change.
	/// </summary>
	private static bool Prefix(CurrencyExchangeUI __instance, int change) {
		FxBooth.For(__instance).Change(change, true);
		return false;
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "ChangeSellAmount")]
internal static class FxBoothSellPatch {
	private static bool Prefix(CurrencyExchangeUI __instance, int change) {
		FxBooth.For(__instance).Change(change, false);
		return false;
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "RecalculateBuyAmount")]
internal static class FxBoothRebuyPatch {
	/// <summary>
	/// This prefix, the resell prefix and the RefreshUI prefix all reduce to FxBooth.Refresh, so
	/// the game's own buy and sell arithmetic is never used.
	/// </summary>
	private static bool Prefix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Refresh();
		return false;
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "RecalculateSellAmount")]
internal static class FxBoothResellPatch {
	private static bool Prefix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Refresh();
		return false;
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "RefreshUI")]
internal static class FxBoothRefreshPatch {
	private static bool Prefix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Refresh();
		return false;
	}
}

internal static class FxBoothTextPatch {
	/// <summary>
	/// Runs after the patched method, so FxBooth.Text writes last and its text overrides whatever
	/// the game set.
	/// </summary>
	internal static void Postfix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Text();
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "ConfirmExchange")]
internal static class FxBoothConfirmPatch {
	private static bool Prefix(CurrencyExchangeUI __instance) {
		FxBooth.For(__instance).Confirm();
		return false;
	}
}

[HarmonyPatch(typeof(CurrencyExchangeUI), "ResetExchange")]
internal static class FxBoothResetPatch {
	/// <summary>
	/// A postfix rather than a prefix: the game's reset runs first, then the booth's requested
	/// amount is zeroed and redrawn so its state matches the reset.
	/// </summary>
	private static void Postfix(CurrencyExchangeUI __instance) {
		FxBooth booth = FxBooth.For(__instance);
		booth.requested = 0;
		booth.Refresh();
	}
}

/// <summary>
/// Execution order 1000 makes this LateUpdate run after components with a lower order, so the label
/// text set here is the one left on screen each frame.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class FxQuantityButton : MonoBehaviour {
	private CurrencyExchangeUIButton button;
	private TextMesh label;
	private string original;

	internal static bool ShiftHeld() {
		return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
	}

	/// <summary>
	/// Reads the non-public "function" field and compares its string form, so only the buy-amount
	/// and sell-amount buttons qualify.
	/// </summary>
	internal static bool IsAmountButton(CurrencyExchangeUIButton button) {
		string name = Fields.Get<object>(button, "function").ToString();
		return name == "changeBuyAmount" || name == "changeSellAmount";
	}

	/// <summary>
	/// The step is the button's "index" field, multiplied by 1000 only while Shift is held and the
	/// pointer is over this button; index -100 becomes -100000. The checked block throws
	/// OverflowException rather than wrapping.
	/// </summary>
	internal static int Change(CurrencyExchangeUIButton button) {
		return checked(Fields.Get<int>(button, "index")
			* (ShiftHeld() && ButtonHover.IsOver(button) ? 1000 : 1));
	}

	/// <summary>
	/// Finds the shared label strips (text containing both "-100" and "+100"), gives each amount
	/// button its own label cloned from the nearest strip, and then hides every strip. Buttons that
	/// already carry the component are skipped, so calling this on each open adds no duplicate
	/// labels.
	/// </summary>
	internal static void Attach(CurrencyExchangeUI ui) {
		TextMesh[] existing = ui.GetComponentsInChildren<TextMesh>(true)
			.Where(t => t.text.Contains("-100") && t.text.Contains("+100")).ToArray();
		foreach (CurrencyExchangeUIButton button in ui.GetComponentsInChildren<CurrencyExchangeUIButton>(true)) {
			if (!IsAmountButton(button) || button.GetComponent<FxQuantityButton>())
				continue;
			MeshRenderer plate = button.GetComponent<MeshRenderer>();
			// The nearest strip is the one with the smallest squared distance between renderer
			// bound centres; with no strips the button gets no label.
			TextMesh source = existing
				.OrderBy(t => (t.GetComponent<Renderer>().bounds.center
					- plate.bounds.center).sqrMagnitude)
				.FirstOrDefault();
			if (!source)
				continue;
			FxQuantityButton attached = button.gameObject.AddComponent<FxQuantityButton>();
			attached.button = button;
			int amount = Fields.Get<int>(button, "index");
			// Index 10 gives "+10", -10 gives "-10", and 0 gives "0" with no sign.
			string text = (amount > 0 ? "+" : "") + amount;
			attached.label = Instantiate(source, source.transform.parent);
			attached.label.name = "Exchange amount " + text;
			attached.label.GetComponent<Renderer>().enabled = true;
			// Moves the plate centre into the strip's local space and zeroes z, so the new label
			// sits over the plate but stays in the strip's text plane.
			Vector3 local = source.transform.InverseTransformPoint(
				plate.bounds.center);
			local.z = 0;
			attached.label.transform.position = source.transform.TransformPoint(local);
			attached.label.anchor = TextAnchor.MiddleCenter;
			attached.label.alignment = TextAlignment.Center;
			attached.label.text = attached.original = text;
			// LoanTextFit receives the label's starting scale and a width limit of 90% of the
			// plate's width, measured in the label parent's frame.
			LoanTextFit fit = attached.label.gameObject.AddComponent<LoanTextFit>();
			fit.originalScale = attached.label.transform.localScale;
			fit.maxWidth = BookUI.InFrameBounds(plate,
				attached.label.transform.parent).size.x * 0.9f;
		}
		// Strips are hidden only after the loop, because every button picks its source from this
		// same list.
		foreach (TextMesh source in existing)
			source.GetComponent<Renderer>().enabled = false;
	}

	internal void Refresh() {
		if (!label)
			return;
		// Change already applies the Shift-and-hover rule; when that rule is off, the original
		// text is restored rather than the plain index.
		int amount = Change(button);
		label.text = ShiftHeld() && ButtonHover.IsOver(button) ? (amount > 0 ? "+" : "") + amount : original;
	}

	private void LateUpdate() {
		Refresh();
	}

	/// <summary>
	/// Restores the unmultiplied text so a label does not stay in its Shift state while the button
	/// is inactive.
	/// </summary>
	private void OnDisable() {
		if (label)
			label.text = original;
	}
}

internal static class FxQuantityOpenPatch {
	internal static void Postfix(CurrencyExchangeUI __instance) {
		FxQuantityButton.Attach(__instance);
	}
}

internal static class FxQuantityClickPatch {
	/// <summary>
	/// Clicks on other buttons fall through to the game's handler. Amount buttons are always
	/// consumed, and an unclickable button or an inactive booth does nothing. The buy or sell side
	/// comes from the same "function" field.
	/// </summary>
	internal static bool Prefix(CurrencyExchangeUIButton __instance) {
		if (!FxQuantityButton.IsAmountButton(__instance))
			return true;
		if (__instance.unclickable || !CurrencyExchangeUI.instance.uiActive)
			return false;
		int change = FxQuantityButton.Change(__instance);
		bool buy = Fields.Get<object>(__instance, "function").ToString() == "changeBuyAmount";
		FxBooth.For(CurrencyExchangeUI.instance).Change(change, buy);
		return false;
	}
}

/// <summary>
/// Builds a 5-by-3 board of Gold Lion rates, with rows for days and columns for the three coins,
/// plus up and down arrows. The board is mirrored across the booth from existing objects, and cell
/// text is rewritten only when the values change.
/// </summary>
internal sealed class FxRateTable : MonoBehaviour {
	/// <summary>
	/// BoardCentre is the x coordinate that Mirror reflects across. The Scroll constants place and
	/// size the cloned board. The Y, Step and Left values are positions in the text frame's units.
	/// </summary>
	private const float BoardCentre = -0.021f;
	private const float ScrollShift = 0.0306f;
	private const float ScrollWiden = 1.34f;
	private const float ScrollLength = 0.75f;
	private const float TextOffset = 0.03f;
	private const float TextDown = 0.045f;
	private const float LabelLeft = -36f;
	private const float TitleY = 28f;
	private const float SubtitleY = 20.5f;
	private const float HeaderY = 13f;
	private const float FirstRowY = 4.5f;
	private const float RowStep = 7.4f;
	private const float LegendStep = 5.6f;
	/// <summary>
	/// Right edges of the value columns; cells are right-anchored here, and their arrows sit 3.2
	/// units further right.
	/// </summary>
	private static readonly float[] ColumnRight = { -3f, 16.5f, 36f };
	private static readonly string[] Days = {
		"Today", "Yesterday", "2 days ago", "3 days ago", "4 days ago"
	};
	private static readonly Color Stronger = new Color(0.13f, 0.52f, 0.2f);
	private static readonly Color Weaker = new Color(0.72f, 0.1f, 0.08f);
	private static readonly Color Rule = new Color(0.35f, 0.22f, 0.16f);
	private static Material marks;
	private static bool warned;

	private GameObject table;
	/// <summary>
	/// These arrays are indexed [day, column], with day 0 meaning today. An arrow entry is null
	/// when no mark material could be made.
	/// </summary>
	private readonly TextMesh[,] cells = new TextMesh[5, 3];
	private readonly GameObject[,] ups = new GameObject[5, 3];
	private readonly GameObject[,] downs = new GameObject[5, 3];
	private string shown;

	internal GameObject Table {
		get { return table; }
	}

	/// <summary>
	/// Builds the table on first use only. If Build gives up, the component stays with a null
	/// table, so Build is not retried and Refresh returns early.
	/// </summary>
	internal static FxRateTable For(CurrencyExchangeUI ui) {
		FxRateTable found = ui.GetComponent<FxRateTable>();
		if (!found) {
			found = ui.gameObject.AddComponent<FxRateTable>();
			found.Build(ui.transform);
		}
		return found;
	}

	internal void Refresh(FxState state) {
		if (!table)
			return;
		double[,] values = new double[5, 3];
		for (int row = 0; row < 5; row++) {
			for (int column = 0; column < 3; column++)
				values[row, column] = FxRules.TableValue(state, row, column);
		}
		// Joins all 15 values in row-major order; an unchanged signature skips all text and arrow
		// updates.
		string signature = string.Join(",", values.Cast<double>());
		if (signature == shown)
			return;
		shown = signature;
		for (int row = 0; row < 5; row++) {
			for (int column = 0; column < 3; column++) {
				cells[row, column].text = FxRules.TableText(values[row, column]);
				int trend = FxRules.Trend(state, row, column);
				if (ups[row, column])
					ups[row, column].SetActive(trend > 0);
				if (downs[row, column])
					downs[row, column].SetActive(trend < 0);
			}
		}
	}

	private void Build(Transform root) {
		Transform textSource = root.Find("text price info");
		Transform boardSource = root.Find("panel  top (SELL)/bg (1)");
		// Needs both the price text (to clone fonts) and the sell panel background mesh (to clone
		// the board). Without them, a single warning is logged per session and table stays null.
		bool viable = textSource && textSource.GetComponent<TextMesh>()
			&& boardSource && boardSource.GetComponent<MeshFilter>()?.sharedMesh;
		if (!viable) {
			if (!warned)
				Plugin.Log?.LogWarning("Exchange booth layout not recognised; the five-day rate table is not shown.");
			warned = true;
			return;
		}

		// The shared material is made once for all tables. It reuses the price text's shader and
		// render queue so marks draw with the text; otherwise it falls back to a GUI or sprite
		// shader and queue 3000.
		if (!marks) {
			Material material = textSource.GetComponent<MeshRenderer>()
				? textSource.GetComponent<MeshRenderer>().sharedMaterial : null;
			Shader shader = material ? material.shader
				: (Shader.Find("GUI/Text Shader") ?? Shader.Find("Sprites/Default"));
			if (shader)
				marks = new Material(shader) {
					color = Color.white,
					mainTexture = Texture2D.whiteTexture,
					name = "EconomyOverhaul rate marks",
					renderQueue = material ? material.renderQueue : 3000
				};
		}
		table = new GameObject("EconomyOverhaul rate table") {
			layer = root.gameObject.layer
		};
		table.transform.SetParent(root, false);
		// The frame copies the price text's scale, is mirrored with a small outward offset, and is
		// then pushed TextDown along its local z.
		Transform frame = new GameObject("text") { layer = table.layer }.transform;
		frame.SetParent(table.transform, false);
		frame.localScale = textSource.localScale;
		Mirror(root, frame, textSource, TextOffset, false);
		frame.localPosition += new Vector3(0f, 0f, TextDown);
		// The rules run from LabelLeft (-36) to 41, which is five units past the last column.
		float right = ColumnRight[2] + 5f;

		// Clones the price text so its font and material carry over, resets the transform, and
		// matches the alignment to the anchor.
		TextMesh Text(string text, float x, float y, float size, TextAnchor anchor) {
			GameObject entry = Instantiate(textSource.gameObject, frame, false);
			entry.name = text;
			entry.transform.localPosition = new Vector3(x, y, 0f);
			entry.transform.localRotation = Quaternion.identity;
			entry.transform.localScale = Vector3.one;
			TextMesh textMesh = entry.GetComponent<TextMesh>();
			textMesh.text = text;
			textMesh.characterSize = size;
			textMesh.anchor = anchor;
			textMesh.lineSpacing = 1f;
			textMesh.color = Color.black;
			textMesh.alignment = anchor == TextAnchor.MiddleRight ? TextAlignment.Right
				: (anchor == TextAnchor.MiddleLeft ? TextAlignment.Left : TextAlignment.Center);
			return textMesh;
		}

		// Triangulates as a fan from vertex 0 and emits each triangle in both windings, so the
		// mark shows from either side; a quad gives 2 triangles and 12 indices. Returns null when
		// there is no material.
		GameObject Shape(Vector3[] vertices, Color colour) {
			if (!marks)
				return null;
			GameObject item = new GameObject("mark") { layer = table.layer };
			item.transform.SetParent(frame, false);
			List<int> indices = new List<int>();
			for (int i = 1; i + 1 < vertices.Length; i++)
				indices.AddRange(new[] { 0, i, i + 1, 0, i + 1, i });
			Mesh mesh = new Mesh {
				vertices = vertices,
				colors = vertices.Select(_ => colour).ToArray(),
				uv = new Vector2[vertices.Length],
				triangles = indices.ToArray()
			};
			mesh.RecalculateBounds();
			item.AddComponent<MeshFilter>().sharedMesh = mesh;
			item.AddComponent<MeshRenderer>().sharedMaterial = marks;
			return item;
		}

		GameObject Arrow(float x, float y, bool up) {
			// Triangle with base 3.4 and height 2.3, centred on (x, y); up puts the apex above. At
			// z -0.2 it sits in front of the rules at -0.1.
			const float base_ = 3.4f, height = 2.3f;
			float direction = up ? 1 : -1;
			return Shape(new[] {
				new Vector3(x - base_ / 2f, y - direction * height / 2f, -0.2f),
				new Vector3(x + base_ / 2f, y - direction * height / 2f, -0.2f),
				new Vector3(x, y + direction * height / 2f, -0.2f)
			}, up ? Stronger : Weaker);
		}

		void Line(float y) {
			Shape(new[] {
				new Vector3(LabelLeft, y - 0.15f, -0.1f),
				new Vector3(right, y - 0.15f, -0.1f),
				new Vector3(right, y + 0.15f, -0.1f),
				new Vector3(LabelLeft, y + 0.15f, -0.1f)
			}, Rule);
		}

		// The centre is (-36 + 41) / 2 = 2.5, used for the title lines.
		float centre = (LabelLeft + right) / 2f;
		Text("Gold Lion rates", centre, TitleY, 0.95f, TextAnchor.MiddleCenter);
		Text("Gold Lions for 1000 coins", centre, SubtitleY, 0.62f, TextAnchor.MiddleCenter);
		string[] coins = { "Lions", "Dragons", "Crowns" };
		for (int column = 0; column < 3; column++)
			Text(coins[column], ColumnRight[column] - 5.5f, HeaderY, 0.64f, TextAnchor.MiddleCenter);
		Line(9.4f);
		for (int row = 0; row < 5; row++) {
			// Screen row 0 holds day 4, the oldest, so today ends up at the bottom. It is lowered
			// by 1.2 and gets a rule above it: for row 4, y = 4.5 - 29.6 - 1.2 = -26.3 and the
			// rule sits at -22.3.
			int day = 4 - row;
			float y = FirstRowY - RowStep * row - (day == 0 ? 1.2f : 0f);
			if (day == 0)
				Line(y + 3.7f + 0.3f);
			Text(Days[day], LabelLeft, y, 0.58f, TextAnchor.MiddleLeft);
			for (int column = 0; column < 3; column++) {
				cells[day, column] = Text("-", ColumnRight[column], y, 0.68f, TextAnchor.MiddleRight);
				ups[day, column] = Arrow(ColumnRight[column] + 3.2f, y + 0.2f, true);
				downs[day, column] = Arrow(ColumnRight[column] + 3.2f, y + 0.2f, false);
			}
		}
		// The legend's first line sits at -35.1 and its second at -40.7.
		float legend = -35.1f;
		Arrow(LabelLeft + 2f, legend, true);
		Text("stronger than the day before", LabelLeft + 5f, legend, 0.58f, TextAnchor.MiddleLeft);
		Arrow(LabelLeft + 2f, legend - LegendStep, false);
		Text("weaker than the day before", LabelLeft + 5f, legend - LegendStep, 0.58f, TextAnchor.MiddleLeft);

		// The board is cloned from the sell panel background. Its colliders are destroyed so the
		// copy has no physics presence, and it is then mirrored with a 180-degree turn and
		// stretched by the Scroll factors.
		GameObject board = Instantiate(boardSource.gameObject, table.transform, false);
		board.name = "scroll";
		foreach (Collider collider in board.GetComponentsInChildren<Collider>(true))
			Destroy(collider);
		Mirror(root, board.transform, boardSource, ScrollShift, true);
		BoothPose(root, boardSource, out _, out Quaternion boardRotation, out Vector3 sourceScale);
		board.transform.localScale = Vector3.Scale(sourceScale,
			new Vector3(1f, ScrollLength, ScrollWiden));
		// The bottom is -35.1 - 5.6 - 2 = -42.7, so the text's mid-height is (31.3 - 42.7) / 2 =
		// -5.7. The board is shifted along z until its mesh centre has the same table-space depth
		// as that point.
		float bottom = legend - LegendStep - 2f;
		float tableDepth = InTable(frame, new Vector3(0f, (31.3f + bottom) / 2f, 0f)).z;
		Mesh boardMesh = board.GetComponent<MeshFilter>().sharedMesh;
		board.transform.localPosition += new Vector3(0f, 0f,
			tableDepth - InTable(board.transform, boardMesh.bounds.center).z);
	}

	/// <summary>
	/// Composes local position, rotation and scale from source up to, but not including, root,
	/// giving the pose relative to root. If root is not an ancestor, the walk ends at the scene
	/// top.
	/// </summary>
	private static void BoothPose(Transform root, Transform source,
		out Vector3 position, out Quaternion rotation, out Vector3 scale) {
		position = source.localPosition;
		rotation = source.localRotation;
		scale = source.localScale;
		for (Transform parent = source.parent; parent && parent != root; parent = parent.parent) {
			position = parent.localPosition + parent.localRotation
				* Vector3.Scale(parent.localScale, position);
			rotation = parent.localRotation * rotation;
			scale = Vector3.Scale(parent.localScale, scale);
		}
	}

	/// <summary>
	/// Maps a point from t's local space into t's parent's space, one level only.
	/// </summary>
	private static Vector3 InTable(Transform t, Vector3 point) {
		return t.localPosition + t.localRotation * Vector3.Scale(t.localScale, point);
	}

	/// <summary>
	/// Reflects the x position across BoardCentre: x' = 2(-0.021) - x + outward, so x = 0.5 lands
	/// at -0.542 + outward. Negating the quaternion's y and z mirrors the rotation across the same
	/// plane, and flip adds a half turn about y.
	/// </summary>
	private static void Mirror(Transform root, Transform target, Transform source, float outward, bool flip) {
		BoothPose(root, source, out Vector3 p, out Quaternion r, out _);
		target.localPosition = new Vector3(2f * BoardCentre - p.x + outward, p.y, p.z);
		target.localRotation = new Quaternion(r.x, -r.y, -r.z, r.w)
			* (flip ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity);
	}
}

internal static class FxShops {
	/// <summary>
	/// Reads the shop's non-public "economy" field; returns null when there is no economy or it has
	/// no IslandMarket.
	/// </summary>
	internal static IslandMarket Market(Shopkeeper shop) {
		IslandEconomy economy = Fields.Get<IslandEconomy>(shop, "economy");
		return economy ? economy.GetComponent<IslandMarket>() : null;
	}

	/// <summary>
	/// Unsold plank bundles and pallets use the bundle quote. Everything else starts from the
	/// game's GetPrice in the market's currency, with purchase set when the item is unsold; an item
	/// already sold to the player is scaled by its cargo condition.
	/// </summary>
	internal static MoneyQuote Quote(Shopkeeper shop, ShipItem item) {
		IslandMarket market = Market(shop);
		if (!item.sold && (WoodPlanks.IsBundle(item) || WoodPallets.IsPallet(item)))
			return WoodPlanks.BundleQuote(market, WoodPallets.IsPallet(item));
		return Fx.Quote((int)Fields.Call(shop, "GetPrice", item),
			market, Fx.Currency(market), !item.sold,
			item.sold ? CargoCondition.Factor(item) : 1f, false);
	}

	/// <summary>
	/// Turns an overflow during quoting into false with a default quote; other exceptions
	/// propagate.
	/// </summary>
	internal static bool TryQuote(Shopkeeper shop, ShipItem item, out MoneyQuote quote) {
		try {
			quote = Quote(shop, item);
			return true;
		} catch (OverflowException) {
			quote = default(MoneyQuote);
			return false;
		}
	}

	/// <summary>
	/// Buying requires an unsold item and selling a sold one, so any mismatch is ignored. All
	/// refusals happen before anything is mutated: quote overflow, too little money, a crate with
	/// contents, or a wallet bound.
	/// </summary>
	internal static void Trade(Shopkeeper shop, ShipItem item, bool playerBuy) {
		if (!World.Ready || World.SaveBlocked || Startup.BlocksGameplay
			|| !item || item.sold == playerBuy)
			return;
		// The day is advanced before quoting so rates match the current day.
		Fx.AdvanceDay(GameState.day);
		IslandMarket market = Market(shop);
		if (!market)
			return;
		int currency = Fx.Currency(market);
		CrateInventory crate = item.GetComponent<CrateInventory>();
		if (!playerBuy && crate && crate.containedItems.Count > 0) {
			Notice.Show("Cannot sell with items inside");
			return;
		}
		MoneyQuote quote;
		try {
			quote = Quote(shop, item);
		} catch (OverflowException) {
			Notice.Show("Price exceeds wallet limit");
			return;
		}
		int total = quote.Total;
		if (playerBuy && PlayerGold.currency[currency] < total) {
			Notice.Show("Not enough money");
			return;
		}
		if (!playerBuy) {
			CargoState loan = Loans.Find(item);
			int payout = total;
			// A loan on the item is settled against its principal plus interest. Any shortfall is
			// taken from the loan currency's wallet, which must stay at or above int.MinValue.
			if (loan != null) {
				int loanCurrency = Loans.Currency(loan);
				Settlement settlement = Rules.Settle(
					(double)loan.principal + loan.interest, total,
					Loans.Rate(loanCurrency), Loans.Rate(currency));
				payout = settlement.Payout;
				long loanBalance = PlayerGold.currency[loanCurrency]
					- (long)settlement.Shortfall;
				if (loanBalance < int.MinValue) {
					Notice.Show("Wallet limit exceeded");
					return;
				}
			}
			// The sum is done in long so the int.MaxValue bound can be tested without wrapping.
			if ((long)PlayerGold.currency[currency] + payout > int.MaxValue) {
				Notice.Show("Wallet limit exceeded");
				return;
			}
			// The wallet is credited with what SettleSale returns, not with the raw quote.
			total = Loans.SettleSale(item, total, currency, market);
		}
		// Non-goods get -1; market stock changes only for indices above zero.
		int good = item.GetComponent<Good>()
			? PrefabsDirectory.ItemToGoodIndex(item.GetComponent<SaveablePrefab>().prefabIndex) : -1;
		int purchaseCurrency = -1;
		double purchasePressure = 0;
		// Sale pressure is read before the item is destroyed below.
		bool changedPressure = !playerBuy && Fx.PurchasePressure(item,
			out purchaseCurrency, out purchasePressure);
		if (playerBuy) {
			(Fields.Get<ShopArea>(item, "shopArea") ?? Fields.Get<ShopArea>(shop, "shop"))
				.itemsForSale.Remove(item);
			// Bundle and pallet flags are read before item.Sell(), so they see the item as it was
			// on the shelf.
			bool planks = WoodPlanks.IsBundle(item);
			bool pallets = WoodPallets.IsPallet(item);
			item.Sell();
			PlayerGold.currency[currency] -= total;
			if (good > 0)
				market.PurchaseGood(good);
			if (planks || pallets)
				WoodPlanks.BundleSold(market, pallets);
		} else {
			if (good > 0)
				market.SellGood(good);
			PlayerGold.currency[currency] += total;
			item.DestroyItem();
		}
		// Records use the gross quote rather than the settled total.
		if (playerBuy)
			Fx.Record(currency, quote.Gross, true, TradeSource.Shop);
		else
			Fx.RecordSale(currency, quote.Gross, TradeSource.Shop,
				changedPressure, purchaseCurrency, purchasePressure);
		if (BuyItemUI.instance) {
			BuyItemUI.instance.DeactivateUI();
			if (playerBuy)
				BuyItemUI.instance.recentlyBoughtItem = item;
		}
		// Purchases are logged and notified as negative amounts, and sales as positive ones.
		if (DayLogs.instance)
			DayLogs.instance.dayLogs[currency].LogTransaction(
				playerBuy ? -total : total, item);
		if (MoneyNotification.instance)
			MoneyNotification.instance.PlayNotif(playerBuy ? -total : total, currency);
		if (UISoundPlayer.instance)
			UISoundPlayer.instance.PlayGoldSound();
	}
}

[HarmonyPatch(typeof(Shopkeeper), "GetLocalPrice")]
internal static class FxShopQuotePatch {
	/// <summary>
	/// Shops without a market keep the game's price. A quote that overflows reports int.MaxValue.
	/// </summary>
	private static bool Prefix(Shopkeeper __instance, ShipItem item, ref int __result) {
		if (!FxShops.Market(__instance))
			return true;
		__result = FxShops.TryQuote(__instance, item, out MoneyQuote quote)
			? quote.Total : int.MaxValue;
		return false;
	}
}

[HarmonyPatch(typeof(Shopkeeper), "GetLocalPriceString")]
internal static class FxShopLabelPatch {
	private static bool Prefix(Shopkeeper __instance, ShipItem item, ref string __result) {
		IslandMarket market = FxShops.Market(__instance);
		if (!market)
			return true;
		__result = FxShops.TryQuote(__instance, item, out MoneyQuote quote)
			? quote.Total + " "
				+ PlayerGold.GetCurrencyName(Fx.Currency(market))
			: "Unavailable";
		return false;
	}
}

[HarmonyPatch(typeof(Shopkeeper), "TryToSellItem")]
internal static class FxShopPurchasePatch {
	/// <summary>
	/// TryToSellItem is the shopkeeper selling to the player, hence playerBuy is true; the sale
	/// patch below passes false.
	/// </summary>
	private static bool Prefix(Shopkeeper __instance, ShipItem item) {
		FxShops.Trade(__instance, item, true);
		return false;
	}
}

[HarmonyPatch(typeof(Shopkeeper), "TryToBuyItem")]
internal static class FxShopSalePatch {
	private static bool Prefix(Shopkeeper __instance, ShipItem item) {
		FxShops.Trade(__instance, item, false);
		return false;
	}
}

[HarmonyPatch(typeof(BuyItemUI), "Update")]
internal static class ActiveShopQuotePatch {
	/// <summary>
	/// Counts down in unscaled time, so the button text is requoted about every 0.15 seconds even
	/// while the game is paused.
	/// </summary>
	private static float timer;

	private static void Postfix(BuyItemUI __instance) {
		timer -= Time.unscaledDeltaTime;
		if (timer > 0f)
			return;
		timer = 0.15f;
		if (!__instance || !__instance.menu || !__instance.menu.activeInHierarchy || !__instance.activeItem)
			return;
		Shopkeeper shop = Fields.Get<Shopkeeper>(__instance, "activeShopkeeper");
		if (!shop || !__instance.buttonText || !FxShops.Market(shop))
			return;
		string verb = Fields.Get<bool>(__instance, "playerIsSelling") ? "Sell" : "Buy";
		string text = FxShops.TryQuote(shop, __instance.activeItem, out MoneyQuote quote)
			? verb + " (" + quote.Total + ")"
			: verb + " unavailable";
		// Writes only on change, which avoids resetting the text mesh every pass.
		if (__instance.buttonText.text != text)
			__instance.buttonText.text = text;
	}
}

/// <summary>
/// Plain data holder with no behaviour; its fields are read and written directly by whatever code
/// fills it.
/// </summary>
internal sealed class TradeUnit {
	internal Good Cargo;
	internal int Raw;   // the unit's undamaged price before currency and fees, what Fx.Quote starts from
	internal MoneyQuote Quote;
	internal int Principal;
	internal int Interest;
	internal int Payout;
	internal int Shortfall;
	internal int DebtCurrency;
}
}
