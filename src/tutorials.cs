/*
 * Shows a loan tutorial, of two kinds, as a speech dialogue beside port dudes. A Harmony postfix
 * on PortDude.Awake gives each dude a kinematic trigger sphere, and that sphere's enter and exit
 * events call Entered and Left. These check the Player tag and the real distance, ask Due which
 * tutorial is owed, and attach a LoanTutorial that clones the shared template. Begin builds,
 * places and shows the copy, and each button press comes back through LoanTutorialButton to Click,
 * which advances the line. Showing the last line sets a save flag, so that tutorial is no longer
 * due.
 */
using HarmonyLib;
using System;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // New players get a dialogue at port that explains the Respondentia and Bottomry loans.
    // The dialogue is a copy of the tavern's speech UI, taken when a tavern wakes (see
    // LoanTutorialTemplatePatch); until one has been taken, a due tutorial waits for a later visit.
    internal sealed class LoanTutorial : MonoBehaviour
    {
        /// <summary>
        /// Column width handed to Rules.Wrap for the dude's lines. The bubble then grows to fit the
        /// wrapped text.
        /// </summary>
        internal const int WrapWidth = 45;

        /// <summary>
        /// One template is shared by all dudes. atPos, atTurn and atScale keep the tavern speech
        /// UI's local pose so that every copy is set the same way.
        /// </summary>
        static GameObject template;
        static Vector3 atPos, atScale;
        static Quaternion atTurn;

        /// <summary>
        /// Radius in world metres. AddReach divides it by the reach's scale so the sphere keeps
        /// this size under a scaled dude.
        /// </summary>
        internal const float ReachMetres = 3.5f;

        internal PortDude dude;
        /// <summary>
        /// kind is None whenever no dialogue is in progress. line indexes the current kind's
        /// entries in Lines and Replies.
        /// </summary>
        internal Kind kind;
        internal int line;

        GameObject ui;
        TextMesh npcText, buttonText;
        Transform bubble, bubbleGfx, buttonGfx;
        Vector3 bubbleAt, bubbleScale, buttonScale;
        /// <summary>
        /// Preset sizes, measured once in Build, against which Fit scales the bubble and button.
        /// </summary>
        float baseW, baseH, margin, buttonW;
        /// <summary>
        /// The spot chosen by Place. Clear starts every offset search from it.
        /// </summary>
        Vector3 placed;

        /// <summary>
        /// Results of the last Clear: the sideways shift, the downward drop, whether every offset
        /// was blocked, and the first blocking collider found.
        /// </summary>
        internal float shift, drop;
        internal bool clipped;
        internal string blocker;

        // ---------- the template, from a visited tavern ----------

        internal static bool HasTemplate { get { return (UnityEngine.Object)template; } }
        internal static GameObject Template { get { return template; } }
        internal static Vector3 TemplatePos { get { return atPos; } }
        internal static Quaternion TemplateTurn { get { return atTurn; } }
        internal static Vector3 TemplateScale { get { return atScale; } }

        /// <summary>
        /// Only the first qualifying tavern is copied, because once template is set this returns at
        /// once. The drink button must sit under the speech UI, since Build later looks for the
        /// button and the texts inside the copy.
        /// </summary>
        internal static void TakeTemplate(TavernRumorsDude dude)
        {
            if (template || !dude || !dude.speechUI || !dude.text || !dude.drinkButton
                || !dude.drinkButton.transform.IsChildOf(dude.speechUI.transform))
                return;

            var holder = new GameObject("EconomyOverhaul tutorial dialogue");
            // The holder is made inactive before the clone is placed under it, so the template
            // stays inactive in the hierarchy and never shows.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            var speech = dude.speechUI.transform;
            atPos = speech.localPosition;
            atTurn = speech.localRotation;
            atScale = speech.localScale;

            // worldPositionStays is false here. The pose saved above is what Build applies to each
            // copy.
            template = UnityEngine.Object.Instantiate(dude.speechUI, holder.transform, false);
            template.name = "loan tutorial speech ui";
            Plugin.Log?.LogInfo("Loan tutorials: the dialogue taken from the tavern of port " + dude.portIndex + ".");
        }

        // ---------- who gets one, and when ----------

        // An exchange box of one's own: a CurrencyExchangeUIButton whose function is openUI.
        internal static bool HasBox(PortDude dude)
        {
            // Reads each button's function field through Fields.Get and compares its text with
            // openUI.
            return dude && ((UnityEngine.Component)dude).GetComponentsInChildren<CurrencyExchangeUIButton>()
                .Any(b => Fields.Get<object>(b, "function").ToString() == "openUI");
        }

        // The tutorial due at this port, if any: Respondentia from reputation level 1 here,
        // Bottomry from two owned ships at a dude with an exchange box.
        internal static Kind Due(PortDude dude)
        {
            // Any one of these global states means no tutorial is due.
            if (!World.Ready || World.SaveBlocked || Startup.BlocksGameplay || Uninstall.Prepared || !dude)
                return Kind.None;
            Port port = dude.GetPort();
            if (!port) return Kind.None;
            SaveState state = World.State;
            // Respondentia is tested first. When both are owed, Bottomry waits for a later entry
            // after Respondentia has been read to its last line.
            if (!state.tutorialRespondentia && MarketEntry.Reputations.Level(MarketEntry.Reputations.Account(port)) >= 1)
                return Kind.Respondentia;
            if (!state.tutorialBottomry && HasBox(dude) && Pledges.OwnShips().Count() >= 2)
                return Kind.Bottomry;
            return Kind.None;
        }

        // ---------- the reach ----------

        internal static void AddReach(PortDude dude)
        {
            SphereCollider room = dude ? dude.GetComponent<SphereCollider>() : null;
            // A dude without its own SphereCollider gets no reach. Searching inactive children too
            // means a dude that already has a reach does not get a second one.
            if (!room || dude.GetComponentInChildren<LoanTutorialReach>(true)) return;
            var reach = new GameObject("loan tutorial reach");
            reach.layer = dude.gameObject.layer;
            reach.transform.SetParent(dude.transform, false);
            reach.transform.localPosition = room.center;
            // A trigger reports contacts only when at least one of the two colliders has a
            // Rigidbody. The kinematic, gravity-free body supplies one without moving the reach.
            var body = reach.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            var sphere = reach.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            // Only the x scale is used. With lossyScale.x of 2, the local radius is 1.75, which is
            // 3.5 m in the world. The 0.01 floor avoids dividing by zero.
            sphere.radius = ReachMetres / Mathf.Max(reach.transform.lossyScale.x, 0.01f);
            reach.AddComponent<LoanTutorialReach>().dude = dude;
        }

        internal static SphereCollider Reach(PortDude dude)
        {
            var reach = dude ? dude.GetComponentInChildren<LoanTutorialReach>(true) : null;
            return reach ? reach.GetComponent<SphereCollider>() : null;
        }

        // Close enough: the closest point of the other's bounds lies within the reach, give or
        // take 5 cm.
        internal static bool Inside(PortDude dude, Collider other)
        {
            SphereCollider room = Reach(dude);
            if (!room || !other) return false;
            Vector3 centre = room.transform.TransformPoint(room.center);
            float metres = room.radius * room.transform.lossyScale.x;
            // With a 3.5 m reach, a closest bounds point at 3.53 m passes and one at 3.6 m fails.
            float gap = (other.bounds.ClosestPoint(centre) - centre).magnitude;
            return gap <= metres + 0.05f;
        }

        internal static void Entered(PortDude dude, Collider other)
        {
            // Only a collider tagged Player counts, and only when Inside confirms it is within
            // reach.
            if (!other || !other.CompareTag("Player") || !Inside(dude, other)) return;
            Kind kind = Due(dude);
            if (kind == Kind.None) return;
            if (!HasTemplate)
            {
                Plugin.Log?.LogInfo("Loan tutorials: " + kind + " due, no tavern dialogue taken yet; shown at a later visit.");
                return;
            }
            // The component is kept across visits. Begin runs only while kind is None, so a
            // repeated enter during a dialogue does not restart it.
            LoanTutorial tutorial = dude.GetComponent<LoanTutorial>();
            if (!tutorial) tutorial = dude.gameObject.AddComponent<LoanTutorial>();
            tutorial.dude = dude;
            if (tutorial.kind == Kind.None) tutorial.Begin(kind);
        }

        internal static void Left(PortDude dude, Collider other)
        {
            LoanTutorial tutorial = dude ? dude.GetComponent<LoanTutorial>() : null;
            // Closes only when Inside finds the player out of reach, so an exit event while the
            // player's bounds still reach the sphere leaves the dialogue open.
            if (tutorial && other && other.CompareTag("Player") && !Inside(dude, other))
                tutorial.Close();
        }

        // ---------- shown and read back ----------

        internal bool Showing { get { return ui && ui.activeSelf && kind != Kind.None; } }
        internal string Text { get { return npcText ? npcText.text : null; } }
        internal string Reply { get { return buttonText ? buttonText.text : null; } }

        /// <summary>
        /// Builds once per component, and later calls to Begin reuse ui. The button text is the
        /// TextMesh that shares the button's parent, and the NPC text is the first other TextMesh.
        /// That text's parent is the bubble, and the bubble's first MeshRenderer without a TextMesh
        /// is its graphic.
        /// </summary>
        void Build()
        {
            if (ui) return;
            ui = UnityEngine.Object.Instantiate(template, transform, false);
            ui.name = "loan tutorial";
            ui.transform.localPosition = atPos;
            ui.transform.localRotation = atTurn;
            ui.transform.localScale = atScale;

            GPButtonInterface button = ui.GetComponentInChildren<GPButtonInterface>(true);
            buttonGfx = button ? button.transform : null;
            TextMesh[] texts = ui.GetComponentsInChildren<TextMesh>(true);
            buttonText = buttonGfx ? texts.FirstOrDefault(t => t.transform.parent == buttonGfx.parent) : null;
            npcText = texts.FirstOrDefault(t => t != buttonText);
            bubble = npcText ? npcText.transform.parent : null;
            bubbleGfx = bubble ? bubble.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => !r.GetComponent<TextMesh>()).Select(r => r.transform).FirstOrDefault() : null;

            if (button)
            {
                button.gameObject.AddComponent<LoanTutorialButton>().owner = this;
                // Points the button at its own object, which now carries LoanTutorialButton.
                button.onActivateInterface = button.gameObject;
            }
            // Makes the button's parent active, whatever state it had in the template.
            if (buttonGfx) buttonGfx.parent.gameObject.SetActive(true);

            if (bubble) bubbleAt = bubble.localPosition;
            if (bubbleGfx)
            {
                bubbleScale = bubbleGfx.localScale;
                baseW = Across(bubbleGfx, Vector3.right) * 2f;
                baseH = Across(bubbleGfx, Vector3.up) * 2f;
            }
            if (buttonGfx)
            {
                buttonScale = buttonGfx.localScale;
                buttonW = Across(buttonGfx, Vector3.right) * 2f;
            }
            // The margin is the preset bubble height minus the height of the template's own text,
            // with a floor of 0.05, and Fit keeps that padding. Without an NPC text the margin is
            // 0.2.
            margin = npcText ? Mathf.Max(0.05f, baseH - Size(npcText, npcText.text).y) : 0.2f;
        }

        // The length of a part's axis in the dialogue's own units.
        float Across(Transform part, Vector3 axis)
        {
            // Takes the axis into world space, then back into ui's local space, so the scales of
            // the parents in between cancel out.
            return ui.transform.InverseTransformVector(part.TransformVector(axis)).magnitude;
        }

        // The text's size in the dialogue's own units, from the font's advances and line height.
        Vector2 Size(TextMesh tm, string text)
        {
            Font font = tm.font;
            if (!font || string.IsNullOrEmpty(text)) return Vector2.zero;
            // A TextMesh fontSize of 0 means the font's default size, so that size is used.
            int size = tm.fontSize > 0 ? tm.fontSize : font.fontSize;
            // Glyphs must be in the font texture before GetCharacterInfo can report them. A
            // character that is not found adds no width.
            font.RequestCharactersInTexture(text, size, tm.fontStyle);
            float width = 0f;
            foreach (string line in text.Split('\n'))
            {
                float points = 0f;
                foreach (char c in line)
                    if (font.GetCharacterInfo(c, out CharacterInfo info, size, tm.fontStyle))
                        points += info.advance;
                width = Mathf.Max(width, points);
            }
            // Converts font points into dialogue units. For example, 200 points of advance, a
            // characterSize of 0.1 and a unit horizontal scale give 200 × 0.01 = 2 units.
            float metres = tm.characterSize * 0.1f * Across(tm.transform, Vector3.right);
            // lineHeight is scaled from the font's native size to the size in use, then multiplied
            // by lineSpacing. A lineHeight of 20 at size 40 on a size-20 font gives 40 per line.
            float height = font.lineHeight * (float)size / Mathf.Max(1, font.fontSize) * tm.lineSpacing;
            float lines = text.Split('\n').Length * height * metres;
            return new Vector2(width * metres, lines);
        }

        internal void Begin(Kind k)
        {
            Build();
            // Without both texts nothing is shown and kind stays None, so the next entry tries
            // again with the same copy.
            if (!npcText || !buttonText)
            {
                Plugin.Log?.LogWarning("Loan tutorials: the copied dialogue lacks its texts.");
                return;
            }
            kind = k;
            line = 0;
            // Place must run before Say, because Say ends in Clear, which searches outward from
            // the spot Place stores.
            Place();
            ui.SetActive(true);
            Say();
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.toggleMenu, 0.75f, 1f);
            Plugin.Log?.LogInfo("Loan tutorials: " + k + " at " + (dude.GetPort() ? dude.GetPort().GetPortName() : name) + ".");
        }

        // Between the dude and the player: at most 1.6 m out from the dude and 1.5 m short of
        // the player, at the template's height.
        void Place()
        {
            // Flattened onto the dude's horizontal plane. With no character controller, the offset
            // points along the dude's forward.
            Vector3 side = Vector3.ProjectOnPlane(
                (Refs.charController ? Refs.charController.transform.position : base.transform.position + base.transform.forward) - base.transform.position,
                base.transform.up);
            float metres = side.magnitude;
            // Example: a player 4 m away gives 2.5 m, clamped to 1.6. A player 2 m away gives 0.5
            // m. A player within 1.5 m gives 0, at the dude. When the player is within 1 cm, the
            // dude's forward sets the direction.
            Vector3 spot = base.transform.position + (metres > 0.01f ? side / metres : base.transform.forward)
                * Mathf.Clamp(metres - 1.5f, 0f, 1.6f);
            Vector3 local = base.transform.InverseTransformPoint(spot);
            // Only x and z follow the player. The height stays at the template's.
            ui.transform.localPosition = placed = new Vector3(local.x, atPos.y, local.z);
        }

        // The nearest offset whose bubble and button are free, turned to face the player's eye
        // with the dude's up; clipped if none is.
        void Clear()
        {
            // Restarts from placed on every line, so offsets from earlier lines do not accumulate.
            ui.transform.localPosition = placed;
            shift = drop = 0f;
            clipped = false;
            blocker = null;
            // The dialogue's forward points from the eye toward the dialogue, turning it to face
            // the viewer.
            Quaternion turn = Quaternion.LookRotation(ui.transform.position - Eye(), base.transform.up);
            ui.transform.rotation = turn;
            Vector3 at = ui.transform.position;
            Vector3 across = turn * Vector3.right;
            Vector3 up = base.transform.up;
            foreach (Vector2 v in Moves)
            {
                ui.transform.position = at + across * v.x + up * v.y;
                // A free offset is stored with drop positive for a downward move.
                if (!Blocked()) { shift = v.x; drop = -v.y; return; }
            }
            // When every offset is blocked, the unshifted spot is kept.
            ui.transform.position = at;
            clipped = true;
        }

        Vector3 Eye()
        {
            Camera eye = Camera.main;
            Vector3 player = Refs.charController ? Refs.charController.transform.position : base.transform.position + base.transform.forward * 2f;
            // The main camera counts only within 2.5 m of the player. Otherwise the eye is taken
            // 1.5 m above the player along the dude's up.
            return eye && (eye.transform.position - player).magnitude < 2.5f
                ? eye.transform.position : player + base.transform.up * 1.5f;
        }

        // Whether the bubble or the button presses against a solid collider that is not the
        // dude's own, the player's or a moving body's.
        internal bool Blocked()
        {
            foreach (Transform part in new[] { bubbleGfx, buttonGfx })
            {
                MeshFilter mesh = part ? part.GetComponent<MeshFilter>() : null;
                if (!mesh || !mesh.sharedMesh) continue;
                Bounds b = mesh.sharedMesh.bounds;
                Vector3 extents = Vector3.Scale(b.extents, part.lossyScale);
                // Each half extent has a floor of 3 cm, so a flat card still has a box with some
                // depth to test.
                Vector3 half = new Vector3(
                    Mathf.Max(Mathf.Abs(extents.x), 0.03f),
                    Mathf.Max(Mathf.Abs(extents.y), 0.03f),
                    Mathf.Max(Mathf.Abs(extents.z), 0.03f));
                // Layer mask -1 checks every layer, and trigger colliders are ignored.
                foreach (Collider c in Physics.OverlapBox(part.TransformPoint(b.center), half, part.rotation, -1, QueryTriggerInteraction.Ignore))
                {
                    if (c.transform.IsChildOf(transform)) continue;
                    if (c.attachedRigidbody && !c.attachedRigidbody.isKinematic) continue;
                    if (c.CompareTag("Player")) continue;
                    if (Refs.charController && c.transform.IsChildOf(Refs.charController.transform)) continue;
                    // Only the first blocking collider found is kept, because blocker is reset
                    // only at the start of Clear.
                    if (blocker == null) blocker = c.name + " (" + part.name + ")";
                    return true;
                }
            }
            return false;
        }

        void Say()
        {
            // kind minus one indexes Lines and Replies, since None is 0. Each kind has four lines
            // and four replies in matching order.
            string[] lines = Lines[(int)kind - 1];
            npcText.text = Rules.Wrap(lines[line], WrapWidth);
            buttonText.text = Replies[(int)kind - 1][line];
            Fit();
            Clear();
            if (line == lines.Length - 1)   // the dialogue has been read through
            {
                // The flag is set as soon as the last line is shown, before the press that closes
                // it, so walking away at that point still counts.
                if (kind == Kind.Respondentia) World.State.tutorialRespondentia = true;
                else World.State.tutorialBottomry = true;
            }
        }

        // Only ever grows from the prefab's own preset: a short line keeps the full card.
        void Fit()
        {
            if (bubbleGfx && baseW > 0f && baseH > 0f)
            {
                Vector2 want = Size(npcText, npcText.text);
                // Text width divided by 0.85 leaves 15 percent slack. Text 1.7 wide against a
                // baseW of 1.5 gives a width of 2, which scales x by 4/3.
                float width = Mathf.Max(baseW, want.x / 0.85f);
                float height = Mathf.Max(baseH, want.y + margin);
                bubbleGfx.localScale = new Vector3(bubbleScale.x * width / baseW, bubbleScale.y * height / baseH, bubbleScale.z);
                // Moves the bubble up by half the added height, so the extra size goes upward.
                bubble.localPosition = bubbleAt + Vector3.up * (height - baseH) / 2f;
            }
            if (buttonGfx && buttonW > 0f)
            {
                float width = Mathf.Max(buttonW, Size(buttonText, buttonText.text).x / 0.85f);
                buttonGfx.localScale = new Vector3(buttonScale.x * width / buttonW, buttonScale.y, buttonScale.z);
            }
        }

        internal void Click()
        {
            if (kind == Kind.None) return;
            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayUISound(UISounds.toggleMenu, 0.75f, 1f);
            // A press on the last line closes the dialogue. Any other press bounces the scale,
            // then shows the next line.
            if (line >= Lines[(int)kind - 1].Length - 1) { Close(); return; }
            if (Juicebox.juice) Juicebox.juice.TweenScale(ui, atScale * 0.9f, 0.1f, JuiceboxTween.bounceIn, true);
            line++;
            Say();
        }

        internal void Close()
        {
            // ui is only hidden, not destroyed, so Begin on a later visit reuses it.
            kind = Kind.None;
            line = 0;
            if (ui) ui.SetActive(false);
        }

        void Update()
        {
            // While visible, the dialogue copies observerMirror's rotation every frame, which
            // replaces the turn Clear chose.
            if (ui && ui.activeSelf && Refs.observerMirror)
                ui.transform.rotation = Refs.observerMirror.transform.rotation;
        }

        // ---------- the words ----------

        internal enum Kind { None, Respondentia, Bottomry }

        internal static readonly string[][] Lines = new[]
        {
            new[]
            {
                "Well met, Captain! You have found your footing in these waters, and the Trade Office has taken note. Now that there is trust between us, this house is pleased to extend you Respondentia credit.",
                "A loan upon your cargo, sir. We grant you a line of credit, and within it you may take goods from our warehouses without paying a gold down. The interest falls due when you sell those goods. To begin, the premium stands at 70%.",
                "Not to a trader of your connections! Find the better market and the margin will bear it. Think on the turnover: the more you sell, the more you earn. As our trust grows, we shall lower the premium and raise your credit.",
                "Open the trade book: the Loan is now at your disposal. Your credit and debts stand entered in your log book. Now, shall we draw up your first consignment?"
            },
            new[]
            {
                "My compliments, Captain! A second ship to your name, I hear: you are rising in the world. Yet a fleet devours coin, and your purse must feel the strain. This house may be of service.",
                "We offer Bottomry: pledge us your ship as surety, and we lend you twice the ship's value in coin. And should a promising trader like you acquire a property in port, we would gladly take that in mortgage too, on the same terms. Our assessors are the fairest on any coast. The terms are posted at this exchange box.",
                "At any exchange box in the region that lent it, and not a penny beyond the interest. For your ease you may settle at another region's box, or even from your log book, but a remote settlement carries a fee, dearer by the book. You understand.",
                "I hope it never comes to that! But each day past due, the interest rises. Ten days past due and we must seize the ship, set its value against the debt, and take what remains from your purse. We would, of course, see you safely conveyed to your other vessel."
            }
        };

        internal static readonly string[][] Replies = new[]
        {
            new[] { "Respondentia? Please elaborate.", "70%? This is outrageous!", "Very well. Where may I draw on it?", "Let's take a look" },
            new[] { "Go on, I am all ears.", "Hmm... and how is the debt repaid?", "And should I default?", "Very well... let us see the terms." }
        };

        /// <summary>
        /// x runs from -1 to 1 in 0.1 steps and y from 0 to -0.4, giving 105 offsets sorted by
        /// distance, with ties favouring the higher one. For example, (0,0) comes first, then
        /// (±0.1,0) ahead of (0,-0.1).
        /// </summary>
        static readonly Vector2[] Moves =
            (from x in Enumerable.Range(-10, 21) from y in Enumerable.Range(0, 5) select new Vector2(x * 0.1f, -y * 0.1f))
            .OrderBy(v => v.sqrMagnitude).ThenBy(v => -v.y).ToArray();
    }

    internal sealed class LoanTutorialButton : MonoBehaviour, IGPButton
    {
        /// <summary>
        /// Set by Build. Activate does nothing while it is unset.
        /// </summary>
        internal LoanTutorial owner;

        public void Activate()
        {
            if (owner) owner.Click();
        }
    }

    // Takes the tavern's dialogue as the tutorial's template.
    static class LoanTutorialTemplatePatch
    {
        /// <summary>
        /// A failure is logged instead of thrown, so it does not reach the patched tavern method.
        /// </summary>
        internal static void Postfix(TavernRumorsDude __instance)
        {
            try
            {
                LoanTutorial.TakeTemplate(__instance);
            }
            catch (Exception x)
            {
                Plugin.Log?.LogWarning("Loan tutorials: the tavern dialogue not taken: " + x.Message);
            }
        }
    }

    // A trigger sphere around the dude: the player entering or leaving it starts or closes
    // the tutorial.
    internal sealed class LoanTutorialReach : MonoBehaviour
    {
        internal PortDude dude;

        void OnTriggerEnter(Collider other)
        {
            // An exception in Entered or Left is logged and stops only this trigger event.
            try { LoanTutorial.Entered(dude, other); } catch (Exception x) { Plugin.Log?.LogWarning("Loan tutorials: " + x.Message); }
        }

        void OnTriggerExit(Collider other)
        {
            try { LoanTutorial.Left(dude, other); } catch (Exception x) { Plugin.Log?.LogWarning("Loan tutorials: " + x.Message); }
        }
    }

    [HarmonyPatch(typeof(PortDude), "Awake")]
    static class LoanTutorialReachPatch
    {
        /// <summary>
        /// Runs after every PortDude's Awake, so each dude gets its reach as it wakes.
        /// </summary>
        static void Postfix(PortDude __instance)
        {
            try { LoanTutorial.AddReach(__instance); }
            catch (Exception x) { Plugin.Log?.LogWarning("Loan tutorials: the reach not added: " + x.Message); }
        }
    }
}
