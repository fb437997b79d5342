using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul;

// The clerk at the office. He greets the Boss and reports the harbour's news,
// one line at a time with one reply to answer it. The plate is a copy of the
// loan tutorial's speech bubble when that template was taken; otherwise it is
// a copy of the house's purchase sign.

public sealed class ClerkTalk : MonoBehaviour
{
    internal OfficeSite site;                       // whose clerk this is, and the words for his port
    private readonly List<KeyValuePair<string, string>> lines = new List<KeyValuePair<string, string>>();   // (speech, reply)
    /// <summary>
    /// The index in lines of the line now shown.
    /// </summary>
    private int line;
    /// <summary>
    /// True when the plate is a copy of the purchase sign.
    /// </summary>
    private bool fallback;
    private float timer;

    private GameObject ui;
    private TextMesh npcText;                       // the clerk's speech
    private TextMesh buttonText;                    // the reply plate
    private Transform bubble;                       // the bubble behind the speech (raised as it grows)
    private Transform bubbleGfx;                    // its visible part, scaled to the speech
    private Transform buttonGfx;                    // the reply button, widened to its reply in the same way
    private Vector3 bubbleAt;                       // the bubble's resting place, raised as it grows
    private Vector3 bubbleScale, buttonScale;       // the parts' resting sizes, multiplied by the fit
    private Vector3 atPos;
    private Vector3 atScale = Vector3.one;
    private Quaternion atTurn = Quaternion.identity;
    private float baseW, baseH, buttonW;            // the parts' sizes at their resting scale, across and up
    private float margin = 0.2f;                    // air around the speech, whatever its length
    /// <summary>
    /// Where Place left the talk, before any step aside.
    /// </summary>
    private Vector3 placed;

    /// <summary>
    /// Every offset from 1 m left to 1 m right in 0.1 m steps, and from level down to 0.4 m lower:
    /// 21 × 5 = 105 tries, never upward. The nearest comes first, so (0, 0) is tried first, and of
    /// two equally near the higher wins.
    /// </summary>
    private static readonly Vector2[] Moves = (
        from x in Enumerable.Range(-10, 21) from y in Enumerable.Range(0, 5) select new Vector2(x * 0.1f, -y * 0.1f)
    ).OrderBy(v => v.sqrMagnitude).ThenBy(v => -v.y).ToArray();

    internal static readonly string[] Greetings = new string[]
    {
        "Good day, Boss. The books are in order and the office is at your service. Shall I report?",
        "Welcome back, Boss. The ledgers are balanced and I have kept watch on the harbour. Shall I report?",
        "Ah, Boss! I have letters from the morning tide and news from the quay. Would you hear it?",
        "At your service, Boss. Nothing has left this harbour without me noting it. Shall I report?",
        "Good to see you, Boss. The office runs smoothly, and I have news of ships and markets. Shall I go on?",
        "Boss, a pleasure. The clerks of the other offices keep me well informed. Shall I report?"
    };

    // What the clerk reports, one short piece at a time.

    private void Compose()
    {
        lines.Clear();
        // What the Boss owes him first: an unpaid wage is settled at the office's
        // papers, and the clerk's word makes the errand plain.
        int wageHouse = site != null ? site.house : 0;
        int wageCoin = Office.Coin(wageHouse);
        // Owed wages are reported alone. The greeting and the news wait until they are paid.
        if (Office.Wages(wageHouse) > 0)
        {
            lines.Add(new KeyValuePair<string, string>(
                "Forgive me, Boss, but my wages are owed: " + Office.Wages(wageHouse).ToString("N0") + " "
                + PlayerGold.GetCurrencyName(wageCoin) + ". The treasury ran dry. You can settle them at the office's papers.",
                "I'll see to it."));
            return;
        }
        lines.Add(new KeyValuePair<string, string>(Greetings[UnityEngine.Random.Range(0, Greetings.Length)], "Let me hear it."));
        // The ships seen at the harbour, when the trader fleet has word of them.
        int port = site != null && site.Port != null ? site.Port.portIndex : -1;
        string ships = null, haven = null;
        if (port >= 0) TraderEntry.Fleet.ClerkShips(port, out ships, out haven);
        if (ships == null && haven == null) lines.Add(new KeyValuePair<string, string>(
            "The harbour has been quiet, Boss. No trader news today.",
            "Any word of demand?"));
        else
        {
            // "Go on." is used only when the haven line follows, so the last news line always asks
            // about demand.
            if (ships != null) lines.Add(new KeyValuePair<string, string>(ships, haven != null ? "Go on." : "Any word of demand?"));
            if (haven != null) lines.Add(new KeyValuePair<string, string>(haven, "Any word of demand?"));
        }
        // And the news of demand.
        DemandEvent shortage = port >= 0 ? DemandEntry.Demand.News(port) : null;
        Port here = port >= 0 && Port.ports != null && port < Port.ports.Length ? Port.ports[port] : null;
        Port needy = shortage != null && shortage.demand >= 0 && shortage.demand < Port.ports.Length ? Port.ports[shortage.demand] : null;
        Port selling = shortage != null && shortage.producer >= 0 && shortage.producer < Port.ports.Length ? Port.ports[shortage.producer] : null;
        if (shortage == null || here == null || needy == null || selling == null)
        {
            lines.Add(new KeyValuePair<string, string>("No shortages of note at present, Boss.", "Thank you."));
            return;
        }
        // Marks the shortage as heard, once, by its id.
        if (!DemandEntry.Demand.State.heard.Contains(shortage.id)) DemandEntry.Demand.State.heard.Add(shortage.id);
        ShipItem good = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.GetGood(shortage.good) : null;
        string goodName = good != null ? good.name : "goods";
        bool neighbour = needy.region == here.region;
        bool producerNear = selling.region == here.region;
        lines.Add(new KeyValuePair<string, string>(
            (neighbour
                ? "Our correspondents report that " + needy.GetPortName() + " is in want of " + goodName + ", Boss. Whoever brings it will be paid handsomely."
                : "All is well in this region, Boss. But " + needy.GetPortName() + " in " + BookUI.RegionName((int)needy.region) + " reports a grave shortage of " + goodName + "."),
            "Where might such goods be had?"));
        lines.Add(new KeyValuePair<string, string>(
            (producerNear
                ? selling.GetPortName() + ", close by, holds more " + goodName + " than its merchants can sell, Boss."
                : "You would have to sail for it, Boss: " + selling.GetPortName() + " in " + BookUI.RegionName((int)selling.region) + " is selling " + goodName + " at a low price."),
            "How old is this news?"));
        // A start day after today counts as 0 days.
        int daysOld = Math.Max(0, GameState.day - shortage.startDay);
        lines.Add(new KeyValuePair<string, string>(daysOld.ToString() + (daysOld == 1 ? " day" : " days") + ", Boss. I would advise haste.", "Thank you."));
    }

    private void Begin()
    {
        if (site == null || !Office.Live(site.house)) return;
        Compose();
        line = 0;
        if (!Build()) return;
        ui.SetActive(true);
        // Place comes before Say because Say's Clear starts from the placed spot.
        Place();
        Say();
        if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUISound(UISounds.menu_open, 0.75f, 1f);
    }

    internal void Close()
    {
        if (ui != null) ui.SetActive(false);
    }
    internal bool Showing { get { return ui != null && ui.activeSelf; } }
    internal string Text { get { return npcText != null ? npcText.text : null; } }     // the clerk's words, for the log and the probe
    internal string Reply { get { return buttonText != null ? buttonText.text : null; } }
    internal bool Fallback { get { return fallback; } }

    // The talk turns with the observer mirror while it shows, and closes once
    // the Boss is farther off than this across, or three metres up or down.
    internal const float Leave = 4.5f;

    private void Update()
    {
        if (ui != null && ui.activeSelf && Refs.observerMirror != null) ui.transform.rotation = Refs.observerMirror.transform.rotation;
        // This checks every 0.2 s of unscaled time, so the talk still closes while game time is
        // paused or slowed.
        if (!Showing || (timer -= Time.unscaledDeltaTime) > 0f) return;
        timer = 0.2f;
        Vector3 toward = (Refs.charController != null ? Refs.charController.transform.position
            : Camera.main != null ? Camera.main.transform.position
            : transform.position + Vector3.one * 99f) - transform.position;
        float across = new Vector2(toward.x, toward.z).magnitude;
        float up = Mathf.Abs(toward.y);
        if (across > Leave || up > 3f) Close();
    }

    internal void Clicked()
    {
        // Clicking the clerk while the talk shows advances it like the reply does.
        if (Showing) Click(); else Begin();
    }

    internal void Click()
    {
        if (!Showing) return;
        if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUISound(UISounds.menu_open, 0.75f, 1f);
        // The last line's reply closes the talk instead of advancing.
        if (line >= lines.Count - 1) { Close(); return; }
        line++;
        Say();
    }

    private void Say()
    {
        // Compose always leaves at least one line, and the clamp keeps the index inside the list.
        KeyValuePair<string, string> said = lines[Mathf.Clamp(line, 0, lines.Count - 1)];
        // The sign copy is narrower, so its words wrap at 30 characters instead of 45.
        npcText.text = Rules.Wrap(said.Key, fallback ? 30 : 45);
        buttonText.text = said.Value;
        Fit();
        // Clear comes after Fit because the resized bubble and button decide what they overlap.
        Clear();
    }

    // The plate is built once and built again only when the tutorial's template
    // comes or goes: a copy of that bubble, or else of the house's purchase sign.
    private bool Build()
    {
        // This rebuilds only when the template's presence no longer matches the kind of plate
        // already built. Otherwise the existing plate is reused as it is.
        if (ui != null && fallback == !LoanEntry.LoanTutorial.HasTemplate) return npcText != null && buttonText != null;
        if (ui != null) { Destroy(ui); ui = null; }
        fallback = !LoanEntry.LoanTutorial.HasTemplate;
        if (!fallback)
        {
            atPos = LoanEntry.LoanTutorial.TemplatePos;
            atTurn = LoanEntry.LoanTutorial.TemplateTurn;
            atScale = LoanEntry.LoanTutorial.TemplateScale;
            ui = Instantiate(LoanEntry.LoanTutorial.Template, transform, false);
            ui.name = "clerk talk";
            ui.transform.localPosition = atPos;
            ui.transform.localRotation = atTurn;
            ui.transform.localScale = atScale;
            GPButtonInterface button = ui.GetComponentInChildren<GPButtonInterface>(true);
            buttonGfx = button != null ? button.transform : null;
            TextMesh[] texts = ui.GetComponentsInChildren<TextMesh>(true);
            // The reply is the text beside the button under the same parent, and the speech is the
            // first other text.
            buttonText = buttonGfx != null ? texts.FirstOrDefault(t => t.transform.parent == buttonGfx.parent) : null;
            npcText = texts.FirstOrDefault(t => t != buttonText);
            bubble = npcText != null ? npcText.transform.parent : null;
            bubbleGfx = bubble != null
                ? bubble.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.GetComponent<TextMesh>() == null).Select(r => r.transform).FirstOrDefault()
                : null;
            if (button != null)
            {
                button.gameObject.AddComponent<ClerkTalkButton>().owner = this;
                button.onActivateInterface = button.gameObject;
            }
            if (buttonGfx != null) buttonGfx.parent.gameObject.SetActive(true);
            if (bubble != null) bubbleAt = bubble.localPosition;
            if (bubbleGfx != null)
            {
                bubbleScale = bubbleGfx.localScale;
                // A size is taken as twice the length of the part's unit axis in the talk's space.
                baseW = Across(bubbleGfx, Vector3.right) * 2f;
                baseH = Across(bubbleGfx, Vector3.up) * 2f;
            }
            if (buttonGfx != null)
            {
                buttonScale = buttonGfx.localScale;
                buttonW = Across(buttonGfx, Vector3.right) * 2f;
            }
            // The height the template leaves free around its own words, kept for any speech, but
            // never under 0.05.
            margin = npcText != null ? Mathf.Max(0.05f, baseH - Size(npcText, npcText.text).y) : 0.2f;
        }
        else
        {
            PurchasableBoat boat = site != null ? LoanEntry.Pledges.Find(site.house) : null;
            GameObject sign = boat != null ? Fields.Get<GameObject>(boat, "purchaseUI") : null;
            if (sign == null) return false;
            // The sign is switched off while it is copied, so the copy starts inactive and its
            // scripts do not wake as a live purchase sign. The finally block restores the sign's
            // own state even if the copy throws.
            bool wasActive = sign.activeSelf;
            sign.SetActive(false);
            try { ui = Instantiate(sign, transform, false); }
            finally { sign.SetActive(wasActive); }
            ui.name = "clerk talk (sign)";
            ui.SetActive(false);
            GPButtonPurchaseBoat buy = ui.GetComponentInChildren<GPButtonPurchaseBoat>(true);
            if (buy == null)
            {
                Destroy(ui);
                ui = null;
                return false;
            }
            GameObject plate = buy.gameObject;
            // This is destroyed at once rather than at the frame's end, so the purchase button is
            // gone before the plate takes its new action and before the texts are searched.
            DestroyImmediate(buy);
            foreach (cakeslice.Outline outline in ui.GetComponentsInChildren<cakeslice.Outline>(true)) DestroyImmediate(outline);
            LoanAction action = plate.AddComponent<LoanAction>();
            action.action = Click;
            action.lookText = "";
            TextMesh[] texts = ui.GetComponentsInChildren<TextMesh>(true);
            buttonText = texts.FirstOrDefault(t => t.transform.parent == plate.transform.parent);
            npcText = texts.FirstOrDefault(t => t != buttonText);
            if (npcText != null)
            {
                LoanTextFit fit = npcText.gameObject.AddComponent<LoanTextFit>();
                fit.originalScale = npcText.transform.localScale;
                fit.maxWidth = 0.55f;
            }
            if (buttonText != null)
            {
                LoanTextFit fit = buttonText.gameObject.AddComponent<LoanTextFit>();
                fit.originalScale = buttonText.transform.localScale;
                fit.maxWidth = 0.3f;
            }
            atPos = new Vector3(0f, 1.55f, 0f);
            atTurn = Quaternion.identity;
            Vector3 wanted = sign.transform.lossyScale * 1.6f;
            Vector3 own = transform.lossyScale;
            // Divides by the clerk's own world scale so the copy ends up 1.6 times the sign's
            // world size. For example, sign 0.5 and clerk 2 give 0.8 wanted and 0.4 local.
            atScale = new Vector3(wanted.x / own.x, wanted.y / own.y, wanted.z / own.z);
            ui.transform.localScale = atScale;
            // The sign copy has no scalable bubble or button. Fit and Blocked then do nothing, and
            // the LoanTextFit parts keep the words inside.
            bubbleGfx = buttonGfx = null;
        }
        if (npcText == null || buttonText == null)
        {
            Plugin.Log.LogWarning("Trade office: the clerk's speech has no texts.");
            return false;
        }
        Plugin.Log.LogInfo("Trade office: the clerk speaks in " + (fallback ? "a copy of the house's sign (no tavern bubble was taken at the start menu)" : "the tavern's speech bubble") + ".");
        return true;
    }

    // The length of a part's own axis, measured in the talk's space.
    private float Across(Transform part, Vector3 axis)
    {
        return ui.transform.InverseTransformVector(part.TransformVector(axis)).magnitude;
    }

    // The size of a text's words, across and up, from the glyphs' own advances.
    private Vector2 Size(TextMesh tm, string text)
    {
        Font font = tm.font;
        if (font == null || String.IsNullOrEmpty(text)) return Vector2.zero;
        int fontSize = tm.fontSize > 0 ? tm.fontSize : font.fontSize;
        // Glyphs must be in the font texture before their advances can be read. A character that
        // is still missing adds no width.
        font.RequestCharactersInTexture(text, fontSize, tm.fontStyle);
        float width = 0f;
        string[] lines = text.Split('\n');
        foreach (string one in lines)
        {
            float here = 0f;
            foreach (char c in one)
            {
                CharacterInfo info;
                if (font.GetCharacterInfo(c, out info, fontSize, tm.fontStyle)) here += info.advance;
            }
            width = Mathf.Max(width, here);
        }
        float metres = tm.characterSize * 0.1f * Across(tm.transform, Vector3.right);
        // The font's line height is rescaled from its native size to the size the text uses. For
        // example, 20 at native 16 drawn at 32 gives 40, times the line spacing.
        float aLine = (float)font.lineHeight * fontSize / Mathf.Max(1, font.fontSize) * tm.lineSpacing;
        return new Vector2(width * metres, lines.Length * aLine * metres);
    }

    private void Fit()
    {
        // The bubble widens and tallens to the speech, and is raised by half of
        // what it grew in height.
        if (bubbleGfx != null && baseW > 0f && baseH > 0f)
        {
            Vector2 saying = Size(npcText, npcText.text);
            // The speech fills at most 85% of the bubble's width, and the bubble never shrinks
            // below its resting size. For example, speech 1.7 wide gives a bubble 2.0 wide.
            float wide = Mathf.Max(baseW, saying.x / 0.85f);
            float tall = Mathf.Max(baseH, saying.y + margin);
            bubbleGfx.localScale = new Vector3(bubbleScale.x * wide / baseW, bubbleScale.y * tall / baseH, bubbleScale.z);
            // Raising by half the growth keeps the lower edge where it rested. For example, 1.4
            // tall against 1.0 raises it 0.2.
            bubble.localPosition = bubbleAt + Vector3.up * ((tall - baseH) / 2f);
        }
        // And its reply button likewise, across only.
        if (buttonGfx != null && buttonW > 0f)
        {
            float need = Mathf.Max(buttonW, Size(buttonText, buttonText.text).x / 0.85f);
            buttonGfx.localScale = new Vector3(buttonScale.x * need / buttonW, buttonScale.y, buttonScale.z);
        }
    }

    // The talk stands out from the clerk toward the Boss, at most 1.6 m from the
    // clerk and no nearer than 1.5 m to the Boss.

    private void Place()
    {
        Vector3 to = Vector3.ProjectOnPlane((Refs.charController != null ? Refs.charController.transform.position
            : transform.position + transform.forward) - transform.position, transform.up);
        float across = to.magnitude;
        // The talk stands at the Boss's distance less 1.5 m, between 0 and 1.6 m. For example, 2 m
        // gives 0.5 m, 4 m gives 1.6 m, and under 1.5 m it stays at the clerk. With the Boss
        // straight above, it goes toward the clerk's front.
        Vector3 standing = transform.position + (across > 0.01f ? to / across : transform.forward) * Mathf.Clamp(across - 1.5f, 0f, 1.6f);
        Vector3 from = transform.InverseTransformPoint(standing);
        // Kept at the template's height.
        ui.transform.localPosition = placed = new Vector3(from.x, atPos.y, from.z);
    }

    private void Clear()
    {
        // Each line starts again from the placed spot, so nudges from earlier lines do not pile
        // up.
        ui.transform.localPosition = placed;
        Camera camera = Camera.main;
        Vector3 seen = camera != null ? camera.transform.position : transform.position + transform.forward * 2f + Vector3.up * 1.5f;
        Quaternion toward = Quaternion.LookRotation(ui.transform.position - seen, Vector3.up);
        ui.transform.rotation = toward;
        Vector3 at = ui.transform.position; Vector3 across = toward * Vector3.right;
        foreach (Vector2 step in Moves)
        {
            ui.transform.position = at + across * step.x + Vector3.up * step.y;
            if (!Blocked()) break;
        }
        // The loop leaves the talk at the last try, so if nothing was clear it goes back to the
        // unmoved spot.
        if (Blocked()) ui.transform.position = at;
    }

    private bool Blocked()
    {
        // Whether the bubble or the reply button overlaps anything solid other
        // than the clerk, loose bodies and the player.
        foreach (Transform part in new Transform[] { bubbleGfx, buttonGfx })
        {
            MeshFilter mf = part != null ? part.GetComponent<MeshFilter>() : null;
            if (mf == null || mf.sharedMesh == null) continue;
            Bounds b = mf.sharedMesh.bounds;
            Vector3 grown = Vector3.Scale(b.extents, part.lossyScale);
            // A flat mesh still gets 3 cm of half-thickness, so the box can meet something.
            Vector3 half = new Vector3(Mathf.Max(Mathf.Abs(grown.x), 0.03f),
                Mathf.Max(Mathf.Abs(grown.y), 0.03f), Mathf.Max(Mathf.Abs(grown.z), 0.03f));
            foreach (Collider hit in Physics.OverlapBox(part.TransformPoint(b.center), half, part.rotation, ~0, QueryTriggerInteraction.Ignore))
            {
                // The clerk's own parts, loose bodies and the player never count as blocking.
                if (hit.transform.IsChildOf(transform)) continue;
                if (hit.attachedRigidbody != null && !hit.attachedRigidbody.isKinematic) continue;
                if (hit.CompareTag("Player")) continue;
                if (Refs.charController != null && hit.transform.IsChildOf(Refs.charController.transform)) continue;
                return true;
            }
        }
        return false;
    }
}
