/*
 * Puts speech bubbles over copied trader boats and keeps each one facing the watcher until it
 * shrinks away. TakeLook is called through the tavern postfix and copies that speaker's backing
 * mesh, colours, font and layout into static fields. Materials then builds two shared materials
 * from whatever look is held, falling back to a built-in font and a rounded-mask quad. Say and
 * Contact choose a kind and a line, and Show builds the bubble under the copy's object, recording
 * its line, kind and hold time on the TraderCopy. Step later reads those fields to turn, shrink
 * and destroy the bubble, and the Harmony prefix on boat impacts feeds Contact.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // A speech bubble over a copied trader's boat. It says a line from TraderLines, or one of
    // the collision barks below, by kind: collision, apology, greeting, close-by, berth, and
    // the fleet greeting, apology and berth lines.
    //
    // The backing and text are copied off the tavern's speech bubble (TakeLook), with a plain
    // rounded box as fallback when no tavern has been seen yet or its mesh cannot be read.
    //
    // The bubble faces the watcher and shrinks away once the player is too far or its hold
    // time is up (Step).
    internal static class TraderBubble
    {
        /// <summary>
        /// Overall scale for the bubble, applied in Show and Layout to the copied offsets and
        /// scales, the half-sizes and the text scale.
        /// </summary>
        internal const float Times = 12f;
        internal const float LowerEdge = 2.3f; // its bottom edge above the helmsman
        /// <summary>
        /// Hull distance from the player beyond which Step starts shrinking a bubble away.
        /// </summary>
        internal const float Away = 60f;
        /// <summary>
        /// Seconds the shrink tween takes; Step destroys the bubble once this much time has passed.
        /// </summary>
        internal const float ShrinkTime = 0.25f;
        /// <summary>
        /// Extra widening of the text and box on top of Times, so the text works at 12 × 1.2 =
        /// 14.4.
        /// </summary>
        internal const float TextTimes = 1.2f;
        internal const float HeightShare = 0.71f; // scales only the backing's height
        internal const float TavernWidth = 1.1f;
        internal const float TavernHeight = 0.38f; // the tavern backing's height the copy is scaled to

        /// <summary>
        /// Set only once a backing renderer is found, so a tavern without one leaves the next
        /// tavern a chance; after that, every call to TakeLook returns at once.
        /// </summary>
        private static bool taken;
        /// <summary>
        /// Null when the tavern mesh is not readable, which makes Show and Materials use the plain
        /// quad and the rounded mask.
        /// </summary>
        private static Mesh backMesh;
        private static Font font;
        private static int fontSize;
        private static float characterSize = 1f, lineSpacing = 1f;
        private static TextAnchor anchor = TextAnchor.MiddleCenter;
        private static TextAlignment alignment = TextAlignment.Center;
        private static Color backColour = new Color(0.95f, 0.93f, 0.86f), textColour = Color.black;
        private static Vector3 backAt, backScale = Vector3.one, textAt, textScale = Vector3.one;
        private static Quaternion backTurn = Quaternion.identity, textTurn = Quaternion.identity;
        private static Material backMaterial, textMaterial;
        private static Texture2D white, rounded;
        /// <summary>
        /// Half-extents of the box before Times, TextTimes and HeightShare are applied; TakeLook
        /// resets them to these same values.
        /// </summary>
        private static float halfHeight = 0.19f;
        private static float halfWidth = 0.55f;
        // Keeps every bubble up whatever the distance or hold time, for testing.
        internal static bool KeepForTest;
        /// <summary>
        /// Description of the look in use, set by TakeLook or by the plain fallback in Materials,
        /// for the log.
        /// </summary>
        internal static string Look { get; private set; } = "none yet";
        /// <summary>
        /// Last line shown per boat and kind, under the key boatId * 8 + kind. Kinds run 0 to 7, so
        /// each boat and kind pair has its own key; boat 3's berth line (kind 4), for example, sits
        /// under 28.
        /// </summary>
        private static readonly Dictionary<int, int> lastLine = new Dictionary<int, int>();
        /// <summary>
        /// Instance ids of colliders already logged by Contact.
        /// </summary>
        private static readonly HashSet<int> noted = new HashSet<int>();
        // A flat box for when there is no backing mesh, shared by every trader.
        private static Mesh quad;

        /// <summary>
        /// These index LinesOf, and all of them stay below 8, the factor used for the lastLine key.
        /// </summary>
        internal const int KindCollision = 0, KindApology = 1, KindGreet = 2, KindClose = 3, KindBerth = 4,
            KindFleetGreet = 5, KindFleetApology = 6, KindFleetBerth = 7;
        // Of the inner width, what the wording may take before the box grows (Layout).
        internal const float TextShare = 0.85f;
        internal const float MostWidth = 2f;

        // Copies the tavern's speech bubble: its backing mesh and colour, the font and text
        // layout, all relative to the bubble's root and scaled so the backing is TavernHeight high.
        internal static void TakeLook(TavernRumorsDude dude)
        {
            // Needs the tavern's bubble root, its TextMesh and a font; if any is missing, or a
            // look is already taken, nothing changes.
            if (taken || !dude || !dude.speechUI || !dude.text || !dude.text.font) return;
            Transform root = dude.speechUI.transform;
            Quaternion undo = Quaternion.Inverse(root.rotation);
            TextMesh tavernText = dude.text;
            Renderer textRen = tavernText.GetComponent<Renderer>();
            // Picks the backing among the root's mesh renderers, inactive ones included, leaving
            // out the text's. A mesh whose name contains "bubble" wins, and among equals the one
            // with the largest bounds.
            MeshRenderer backRen = root.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r != textRen && !r.GetComponent<TextMesh>() && r.GetComponent<MeshFilter>()
                    && r.GetComponent<MeshFilter>().sharedMesh)
                .OrderByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.name
                    .IndexOf("bubble", StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude)
                .FirstOrDefault();
            if (!backRen) return;
            taken = true;
            Mesh mesh = backRen.GetComponent<MeshFilter>().sharedMesh;
            // An unreadable mesh is not copied, leaving backMesh null so the plain quad is drawn.
            // A readable one is cloned and its vertex colours set white, so only the material
            // colour tints it.
            if (mesh.isReadable)
            {
                backMesh = UnityEngine.Object.Instantiate(mesh);
                backMesh.colors = Enumerable.Repeat(Color.white, backMesh.vertexCount).ToArray();
            }
            // Without a _Color property the default cream stays; the alpha is forced opaque either
            // way.
            if (backRen.sharedMaterial && backRen.sharedMaterial.HasProperty("_Color"))
            {
                backColour = backRen.sharedMaterial.color;
            }
            backColour.a = 1f;
            font = tavernText.font;
            fontSize = tavernText.fontSize;
            characterSize = tavernText.characterSize;
            lineSpacing = tavernText.lineSpacing;
            anchor = tavernText.anchor;
            alignment = tavernText.alignment;
            textColour = tavernText.color;
            // The backing's bounds centre in the root's unrotated frame. Subtracting it from the
            // offsets makes the bubble's origin the backing's centre, which is what Show's lift
            // above the helmsman counts from.
            Vector3 centre = undo * (backRen.transform.TransformPoint(mesh.bounds.center) - root.position);
            backAt = undo * (backRen.transform.position - root.position) - centre;
            backTurn = undo * backRen.transform.rotation;
            backScale = backRen.transform.lossyScale;
            textAt = undo * (tavernText.transform.position - root.position) - centre;
            textTurn = undo * tavernText.transform.rotation;
            textScale = tavernText.transform.lossyScale;
            // The mesh's three bound sides in world units, longest first. The middle one is taken
            // as the height, so a flat bubble's thin depth falls last.
            Matrix4x4 toWorld = backRen.transform.localToWorldMatrix;
            Vector3 size = mesh.bounds.size;
            float[] sides = new[]
            {
                toWorld.MultiplyVector(new Vector3(size.x, 0f, 0f)).magnitude,
                toWorld.MultiplyVector(new Vector3(0f, size.y, 0f)).magnitude,
                toWorld.MultiplyVector(new Vector3(0f, 0f, size.z)).magnitude
            }.OrderByDescending(d => d).ToArray();
            // Scales offset and scale so that height becomes TavernHeight: sides of 1.5, 0.5 and
            // 0.02 give fit = 0.38 / 0.5 = 0.76. A near-zero height leaves the scale as it is.
            float fit = sides[1] > 0.0001f ? TavernHeight / sides[1] : 1f;
            backAt *= fit;
            backScale *= fit;
            halfWidth = 0.55f;
            halfHeight = 0.19f;
            // Dropping the materials makes Materials rebuild them with the new font and colour,
            // even if a plain look was built earlier.
            textMaterial = null;
            backMaterial = null;
            Look = "the tavern's (port " + dude.portIndex + ": backing " + mesh.name
                + (mesh.isReadable ? "" : " not readable, a plain shape instead")
                + " read " + sides[0].ToString("F2") + " x " + sides[1].ToString("F2")
                + " m on waking (x" + fit.ToString("F2") + "), drawn " + (2f * halfWidth).ToString("F2")
                + " x " + (2f * halfHeight).ToString("F2") + " m, colour " + backColour
                + "; font " + font.name + " size " + fontSize + " x " + characterSize
                + ", text scale " + textScale.x.ToString("F3") + ", text colour " + textColour + ")";
            Plugin.Log?.LogInfo("Trader bubble: the look taken, " + Look + ".");
        }

        /// <summary>
        /// Berth, close, greet, apology and the three fleet kinds have their own arrays in
        /// TraderLines; collision, and any unknown kind, use Lines below.
        /// </summary>
        internal static string[] LinesOf(int kind)
        {
            if (kind == KindFleetBerth) return TraderLines.FleetBerthLines;
            if (kind == KindFleetApology) return TraderLines.FleetApologyLines;
            if (kind == KindFleetGreet) return TraderLines.FleetGreetLines;
            if (kind == KindBerth) return TraderLines.BerthLines;
            if (kind == KindClose) return TraderLines.CloseLines;
            if (kind == KindGreet) return TraderLines.GreetLines;
            if (kind == KindApology) return TraderLines.ApologyLines;
            return Lines;
        }
        // The fleet sibling of `kind`; anything without one, or already fleet, returns itself,
        // so a caller can apply this unconditionally.
        internal static int FleetKind(int kind)
        {
            // Close-by lines share the fleet greeting, and a collision bark becomes a fleet
            // apology.
            if (kind == KindGreet || kind == KindClose) return KindFleetGreet;
            if (kind == KindCollision || kind == KindApology) return KindFleetApology;
            if (kind == KindBerth) return KindFleetBerth;
            return kind;
        }
        // The fleet sibling for a boat in the office's fleet, else `kind` as is. `v` can be null.
        internal static int KindFor(VisibleTraders.Visual v, int kind) =>
            v != null && OfficeEntry.OfficeFleet.IndexOf(v.Boat) >= 0 ? FleetKind(kind) : kind;
        internal static bool IsBerthKind(int kind) => kind == KindBerth || kind == KindFleetBerth;
        internal static bool IsGreetKind(int kind) => kind == KindGreet || kind == KindClose || kind == KindFleetGreet;
        internal static bool IsApologyKind(int kind) => kind == KindApology || kind == KindFleetApology;
        /// <summary>
        /// Maps the kind to its fleet sibling first, so the lastLine key, the in-use check and
        /// Show's log all see the fleet kind.
        /// </summary>
        internal static void Say(VisibleTraders.Visual v, int kind, int line = -1)
        {
            if (v == null || v.Copy == null) return;
            kind = KindFor(v, kind);
            string[] lines = LinesOf(kind);
            // Berth lines are picked around the ones other boats are showing right now, so boats
            // berthing together do not all say the same line.
            if (line < 0 && IsBerthKind(kind))
            {
                // Lines now on other boats' live bubbles of the same kind; a bubble already
                // shrinking (BubbleGone set) no longer counts.
                HashSet<int> taken = new HashSet<int>(VisibleTraders.Shown
                    .Where(o => o != v && o.Copy != null && o.Copy.Bubble && o.Copy.BubbleGone == 0f
                        && o.Copy.BubbleKind == kind)
                    .Select(o => o.Copy.BubbleLine));
                // Gets the line count, this boat's previous line of the kind or -1, a random
                // fraction and the lines in use. Random.value can return 1, and the factor keeps
                // the fraction below it.
                line = Rules.PickLineFree(lines.Length,
                    lastLine.TryGetValue(v.Boat.id * 8 + kind, out int prev) ? prev : -1,
                    UnityEngine.Random.value * 0.999999, taken);
            }
            // Berth lines hold for 30 s, and greetings, close-by lines and fleet greetings for 15
            // s. Any other kind gets 0, which Show turns into no time limit, so only distance
            // removes it. Such kinds keep line -1, and Show picks the line.
            Show(v.Copy, v.Boat.id, line, kind, IsBerthKind(kind) ? 30f : IsGreetKind(kind) ? 15f : 0f);
        }

        /// <summary>
        /// Width of text in the bubble's local units at the given multiplier. Each row's glyph
        /// advances are summed, the widest row is kept and scaled by character size, text scale and
        /// times. Characters the font lacks add nothing, and an empty text or missing font gives 0.
        /// </summary>
        internal static float TextMetres(string text, float times)
        {
            // Makes sure a font is set, falling back if no tavern look was taken.
            Materials();
            if (!font || string.IsNullOrEmpty(text)) return 0f;
            // A dynamic font reports glyph info only for characters already in its texture, so
            // they are requested at the size measured.
            font.RequestCharactersInTexture(text, fontSize);
            float widest = 0f;
            foreach (string row in text.Split('\n'))
            {
                float w = 0f;
                foreach (char c in row)
                {
                    if (font.GetCharacterInfo(c, out CharacterInfo info, fontSize)) w += info.advance;
                }
                widest = Mathf.Max(widest, w);
            }
            return widest * characterSize * 0.1f * textScale.x * times;
        }

        /// <summary>
        /// Builds both shared materials once and reuses them until TakeLook clears them.
        /// </summary>
        private static void Materials()
        {
            if (backMaterial && textMaterial) return;
            // Without a tavern font it borrows the first TextMesh font in the notification UI,
            // else the built-in Arial, and sets a matching plain layout.
            if (!font)
            {
                TextMesh t = NotificationUi.instance
                    ? NotificationUi.instance.GetComponentsInChildren<TextMesh>(true).FirstOrDefault(x => x.font)
                    : null;
                font = t ? t.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                fontSize = 64;
                characterSize = 0.0115f;
                textScale = Vector3.one;
                textColour = Color.black;
                anchor = TextAnchor.MiddleCenter;
                alignment = TextAlignment.Center;
                Look = "plain (no tavern loaded yet; font " + (font ? font.name : "none") + ")";
            }
            // The backing uses the font's own shader; the named shader serves only when the font
            // has no material.
            Shader shader = font && font.material ? font.material.shader : Shader.Find("GUI/Text Shader");
            if (!white)
            {
                white = new Texture2D(1, 1);
                white.SetPixel(0, 0, Color.white);
                white.Apply();
            }
            if (!rounded) rounded = RoundedMask(128, 48, 20);
            // Queue 3100 for the backing and 3101 for the text draw the words after the box.
            backMaterial = new Material(shader)
            {
                name = "trader bubble backing",
                mainTexture = backMesh ? white : rounded, // the mesh's own shape; the mask shapes the box when there is no mesh at all
                color = backColour,
                renderQueue = 3100
            };
            // Copies the font material, so setting its queue leaves the font's own untouched.
            textMaterial = new Material(font.material) { name = "trader bubble text", renderQueue = 3101 };
        }

        /// <summary>
        /// Alpha-only mask of a w × h box with corners of radius r. dx and dy are how far a pixel
        /// centre lies past the corner insets, zero along the straight middle, and alpha falls from
        /// 1 to 0 over one pixel around distance r. With 128, 48 and 20, pixel (0, 0) lies 27.6
        /// from its corner centre and is clear, while (19, 24) lies 0.5 past and is opaque.
        /// </summary>
        private static Texture2D RoundedMask(int w, int h, int r)
        {
            // Clamped, so samples at the edges do not wrap to the far side.
            Texture2D t = new Texture2D(w, h, TextureFormat.Alpha8, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float dx = Mathf.Max(0f, Mathf.Max(r - x - 0.5f, x + 0.5f - (w - r)));
                    float dy = Mathf.Max(0f, Mathf.Max(r - y - 0.5f, y + 0.5f - (h - r)));
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(r + 0.5f - Mathf.Sqrt(dx * dx + dy * dy))));
                }
            }
            t.Apply();
            return t;
        }

        // A flat box from -1 to 1, facing its scale's own Z, for when there is no backing mesh.
        private static Mesh Quad()
        {
            // Built once and then shared.
            if (quad) return quad;
            quad = new Mesh { name = "trader bubble plain" };
            quad.vertices = new[] { new Vector3(-1, -1, 0), new Vector3(1, -1, 0), new Vector3(-1, 1, 0), new Vector3(1, 1, 0) };
            // The UVs span the whole quad, so the rounded mask covers it exactly.
            quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
            quad.colors = Enumerable.Repeat(Color.white, 4).ToArray();
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.RecalculateBounds();
            return quad;
        }

        // The words, fitted to the box: wrapped into even rows when far too long, and the box's
        // width widened to hold them.
        internal static string Layout(string line, out float width)
        {
            // With 14.4 and halfWidth 0.55, the inner width is 15.84. A line is wrapped only past
            // 2 × 15.84 × 0.85 ≈ 26.9, and the width returned is the larger of 15.84 and text
            // width / 0.85, so text 20 wide gives about 23.5.
            float times = Times * TextTimes;
            float inner = 2 * halfWidth * times;
            string text = line;
            if (TextMetres(line, times) > 2 * inner * TextShare)
            {
                // EvenRows gets the same measure, so its rows are judged in the same units.
                text = Rules.EvenRows(line, t => TextMetres(t, times));
            }
            width = Mathf.Max(inner, TextMetres(text, times) / TextShare);
            return text;
        }

        /// <summary>
        /// Builds one bubble on the copy's object, replacing any earlier one. An explicit line must
        /// index the kind's array, and -1 picks a line steered off the last one shown for this boat
        /// and kind.
        /// </summary>
        internal static void Show(TraderCopy c, int boatId, int line = -1, int kind = KindCollision, float hold = 0f)
        {
            if (c == null || !c.Go) return;
            if (c.Bubble) UnityEngine.Object.Destroy(c.Bubble);
            Materials();
            string[] lines = LinesOf(kind);
            int boatKind = boatId * 8 + kind;
            if (line < 0)
            {
                line = Rules.PickLine(lines.Length,
                    lastLine.TryGetValue(boatKind, out int prev) ? prev : -1,
                    UnityEngine.Random.value * 0.999999);
            }
            // Recorded even for an explicit line, so the next pick steers off it.
            lastLine[boatKind] = line;
            GameObject bubble = new GameObject("trader bubble");
            bubble.transform.SetParent(c.Go.transform, false);
            Transform helmsman = c.Go.transform.Find("helmsman");
            // Without a helmsman child, the bubble sits 3 units above the boat's origin.
            Vector3 at = helmsman ? helmsman.localPosition : Vector3.up * 3f;
            // Lifts the centre by half the box's height, so the bottom edge lands LowerEdge above.
            // That half-height is 0.19 × 12 × 0.71 ≈ 1.62, putting the centre about 3.92 above the
            // helmsman.
            bubble.transform.localPosition = at + Vector3.up * (LowerEdge + halfHeight * Times * HeightShare);
            GameObject back = new GameObject("backing");
            back.transform.SetParent(bubble.transform, false);
            back.AddComponent<MeshFilter>().sharedMesh = backMesh ? backMesh : Quad();
            if (backMesh)
            {
                back.transform.localPosition = backAt * Times;
                back.transform.localRotation = backTurn;
                // The copied layout times Times, widened by TextTimes and flattened by
                // HeightShare; the width is set again once the text is known.
                back.transform.localScale = Vector3.Scale(backScale * Times, new Vector3(TextTimes, HeightShare, 1f));
            }
            else
            {
                // Quad runs from -1 to 1, so its half-extents equal this scale: 0.55 × 12 × 1.2 =
                // 7.92 across and 1.62 up.
                back.transform.localScale = new Vector3(halfWidth * Times * TextTimes,
                    halfHeight * Times * HeightShare, 1f);
            }
            MeshRenderer backRen = back.AddComponent<MeshRenderer>();
            backRen.sharedMaterial = backMaterial;
            GameObject words = new GameObject("text");
            words.transform.SetParent(bubble.transform, false);
            if (backMesh)
            {
                words.transform.localPosition = textAt * Times;
                words.transform.localRotation = textTurn;
            }
            else
            {
                // Centres the words on the quad, which sits at the bubble's origin; these are the
                // static fields, so later bubbles keep this layout.
                anchor = TextAnchor.MiddleCenter;
                alignment = TextAlignment.Center;
            }
            words.transform.localScale = textScale * Times * TextTimes;
            TextMesh text = words.AddComponent<TextMesh>();
            text.font = font;
            text.fontSize = fontSize;
            text.characterSize = characterSize;
            text.lineSpacing = lineSpacing;
            text.anchor = anchor;
            text.alignment = alignment;
            text.color = textColour;
            text.richText = false;
            // Returns the text, wrapped if needed, and the box width it needs, which the next step
            // applies.
            text.text = Layout(lines[line], out float width);
            if (!backMesh)
            {
                // A flat box's edge is its scale's half-extent (Quad's -1..1), so the width has to
                // reach over there.
                back.transform.localScale = new Vector3(width / 2, halfHeight * Times * HeightShare, 1f);
            }
            else
            {
                // The copied backing spans the inner width, so it is stretched by how far the words outgrow it.
                Vector3 s = back.transform.localScale;
                // Divides by the inner width of 15.84, so text 23.5 wide stretches the backing
                // about 1.48 times.
                back.transform.localScale = new Vector3(s.x * width / (2 * halfWidth * Times * TextTimes), s.y, s.z);
            }
            MeshRenderer textRen = words.GetComponent<MeshRenderer>();
            textRen.sharedMaterial = textMaterial;
            foreach (Renderer ren in new Renderer[] { backRen, textRen })
            {
                ren.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                ren.receiveShadows = false;
                ren.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                ren.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            back.layer = words.layer = bubble.layer = 0; // any layer but the character's own local one
            // Faces the watcher from the start; Step keeps it turned afterwards.
            if (Refs.observerMirror)
            {
                bubble.transform.rotation = Refs.observerMirror.transform.rotation; // the watcher's own way
            }
            c.Bubble = bubble;
            // BubbleGone 0 marks a live bubble, the state Say, Contact and Step test for.
            c.BubbleGone = 0f;
            c.BubbleLine = line;
            c.BubbleKind = kind;
            // A zero BubbleTill means no time limit.
            c.BubbleTill = hold > 0f ? Clock.Now + hold : 0f;
            // A quick pop from 0.9 to full size when the tween helper exists.
            if (Juicebox.juice)
            {
                bubble.transform.localScale = Vector3.one * 0.9f;
                Juicebox.juice.TweenScale(bubble, Vector3.one, 0.1f);
            }
            Plugin.Log?.LogInfo("Trader bubble: trader " + boatId + " says "
                + (kind == KindFleetBerth ? "fleet berth line" : kind == KindFleetApology ? "fleet apology"
                    : kind == KindFleetGreet ? "fleet greeting" : kind == KindBerth ? "berth line"
                    : kind == KindClose ? "close-by line"
                    : kind == KindGreet ? "greeting" : kind == KindApology ? "apology" : "line") + " "
                + (line + 1) + (hold > 0f ? " (" + hold.ToString("F0") + " s)" : "") + ".");
        }

        // A copied trader's boat touching something: a bark or apology if it is the player's ship.
        internal static void Contact(Transform at, Rigidbody body)
        {
            // Climbs from the touched collider toward the shifting world root, stopping at the
            // first transform with a boat component.
            Transform ship = null;
            for (Transform t = at; t && t != Refs.shiftingWorld && !ship; t = t.parent)
            {
                if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>()) ship = t;
            }
            if (!ship || !TraderContacts.PlayersShip(ship))
            {
                // logged once per collider
                if (noted.Add(at.GetInstanceID()))
                    Plugin.Log?.LogInfo("Trader bubble: a trader met by " + at.name
                        + (ship ? ", not the player's ship" : ", no ship") + ": no bubble.");
                return;
            }
            // the copy this very body belongs to
            VisibleTraders.Visual v = VisibleTraders.Shown.FirstOrDefault(x => x.Copy != null && x.Copy.Body == body);
            // No new bark while a bark or apology is still showing.
            if (v == null || (v.Copy.Bubble && v.Copy.BubbleGone == 0f
                && (v.Copy.BubbleKind == KindCollision || IsApologyKind(v.Copy.BubbleKind)))) return;
            // Reputation band 2 and up apologises, as a fleet apology for an office fleet boat.
            // Lower bands bark with the plain collision kind, since Show does not map kinds.
            Show(v.Copy, v.Boat.id, -1,
                TraderRep.BandOf(v) >= 2 ? KindFor(v, KindApology) : KindCollision, 0f);
        }

        /// <summary>
        /// Finishes shrinking bubbles, turns live ones to the watcher, and starts the shrink once
        /// the player is beyond Away or the hold time has passed.
        /// </summary>
        internal static void Step()
        {
            // Without the watcher's mirror, nothing is turned or removed.
            if (!Refs.observerMirror) return;
            Vector2 player = Vector2.zero;
            bool gotPlayer = false;
            foreach (VisibleTraders.Visual v in VisibleTraders.Shown)
            {
                TraderCopy c = v.Copy;
                if (c == null || !c.Bubble) continue;
                // A shrinking bubble is destroyed once its shrink time is up; until then it is
                // left alone.
                if (c.BubbleGone > 0f)
                {
                    if (Clock.Now >= c.BubbleGone)
                    {
                        UnityEngine.Object.Destroy(c.Bubble);
                        c.Bubble = null;
                        c.BubbleGone = 0f;
                    }
                    continue;
                }
                c.Bubble.transform.rotation = Refs.observerMirror.transform.rotation; // the watcher's own way, every frame
                // The player's position is fetched at most once per call, and only when a live
                // bubble needs it.
                if (!gotPlayer) { player = VisibleTraders.PlayerReal(); gotPlayer = true; }
                if (KeepForTest) continue;
                if (TraderContacts.HullDistance(v, player) > Away
                    || (c.BubbleTill > 0f && Clock.Now >= c.BubbleTill))
                {
                    // Without the tween helper, the gone time is now, so the next call destroys
                    // the bubble with no shrink.
                    c.BubbleGone = Clock.Now + ShrinkTime;
                    if (Juicebox.juice) Juicebox.juice.TweenScale(c.Bubble, Vector3.zero, ShrinkTime);
                    else c.BubbleGone = Clock.Now;
                }
            }
        }

        /// <summary>
        /// The collision barks, used for KindCollision and for any kind LinesOf does not know.
        /// </summary>
        internal static readonly string[] Lines =
        {
            "I shouldn't skip that insurance...",
            "OI! WHAT YE DOING?!",
            "EVEN ME GRANDMA SAIL BETTER THAN YE!",
            "GET OUT OF THE DAMN WAY!",
            "(Staring at you menacingly)",
            "BY POSEIDON'S BARNACLED BALLS!!",
            "YOU DRANK TOO MUCH BILGE??",
            "Shiver me timber! A Landlubber!",
            "YE 'AVE OAKUM IN YE EYE??",
            "Your approach lacks... subtlety.",
            "Remarkable! All this water, and yet here you are...",
            "... I see you’ve chosen the direct route.",
            "... A most intimate maneuver.",
            "Do you generally navigate by impact?",
            "An ambitious approach.",
            "A bold maneuver. Not a good one, but certainly bold.",
            "YE BLIND SWINE! KEEP OFF!"
        };
    }

    // Takes the tavern's bubble look for the trader bubbles.
    internal static class TraderBubbleLookPatch
    {
        /// <summary>
        /// Catches any exception, so a failure is only logged and does not reach the tavern code
        /// this is attached to.
        /// </summary>
        internal static void Postfix(TavernRumorsDude __instance)
        {
            try { TraderBubble.TakeLook(__instance); }
            catch (Exception e) { Plugin.Log?.LogWarning("Trader bubble: the tavern's look not taken: " + e.Message); }
        }
    }

    // A trader's boat touching the player's own: its own bark at being bumped, at the copy this
    // very body belongs to.
    [HarmonyLib.HarmonyPatch(typeof(BoatImpactSoundsCollider), "OnCollisionEnter")]
    internal static class TraderBubbleContactPatch
    {
        /// <summary>
        /// Only the first failed contact is logged, in full, so a recurring error does not fill the
        /// log.
        /// </summary>
        private static bool warned;
        private static void Prefix(BoatImpactSoundsCollider __instance, UnityEngine.Collision collision)
        {
            try
            {
                Rigidbody body = collision?.rigidbody;
                // Only a body that TraderHulls reports as a copy leads to a bubble; Contact starts
                // its climb from the impact collider's own transform.
                if (body && TraderHulls.IsCopy(body)) TraderBubble.Contact(__instance.transform, body);
            }
            catch (Exception e)
            {
                if (!warned)
                {
                    warned = true;
                    Plugin.Log?.LogWarning("Trader bubble: a contact failed: " + e);
                }
            }
        }
    }
}
