/*
 * Puts a speech bubble over a trader copy's helmsman when the player's ship collides with it,
 * styled after the tavern's bubble. The tavern Awake postfix calls TakeLook once, which copies the
 * backing mesh, colour, font and offsets, measured in the speech canvas's frame. Materials then
 * builds the materials lazily, falling back to a plain rounded quad and a found or built-in font
 * if no tavern has woken. The collision prefix sends contacts to Contact, which checks that the
 * player's ship did it and calls Show to build the root, backing and text, sized through Layout
 * and TextMetres. Step must run regularly: it turns live bubbles to the observer and shrinks and
 * destroys those beyond Away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // A trader's shout when the player's ship runs into it, drawn in the look
    // of the tavern's speech bubble.
    internal static class TraderBubble
    {
        /// <summary>
        /// Scale applied to every size and offset read from the tavern.
        /// </summary>
        internal const float Times = 5f;
        /// <summary>
        /// Height of the bubble's bottom edge above the helmsman. Show adds halfHeight times Times
        /// to place the centre: 2.3 + 0.19 × 5 gives 3.25.
        /// </summary>
        internal const float LowerEdge = 2.3f;
        /// <summary>
        /// Step shrinks a bubble once the trader's hull is farther than this from the player.
        /// </summary>
        internal const float Away = 60f;
        internal const float ShrinkTime = 0.25f;
        /// <summary>
        /// The width and height that the drawn backing is pinned to, however large the tavern's
        /// mesh reads.
        /// </summary>
        internal const float TavernWidth = 1.1f;
        internal const float TavernHeight = 0.38f;

        /// <summary>
        /// Set only once a backing is found, so later tavern wakes leave the look alone.
        /// </summary>
        static bool taken;
        static Mesh backMesh;
        internal static string Look { get; private set; } = "none yet";
        static Font font;
        static int fontSize;
        static Color backColour = new Color(0.95f, 0.93f, 0.86f);
        static Color textColour = Color.black;
        static float characterSize = 1f, lineSpacing = 1f;
        static TextAnchor anchor = TextAnchor.MiddleCenter;
        static TextAlignment alignment = TextAlignment.Center;
        static Vector3 backScale = Vector3.one, textScale = Vector3.one, backAt, textAt;
        static Quaternion backTurn = Quaternion.identity, textTurn = Quaternion.identity;
        static float halfHeight = 0.19f, halfWidth = 0.55f;
        static Material backMaterial, textMaterial;
        static Texture2D white, rounded;
        /// <summary>
        /// Boat id to the last line shown, handed to Rules.PickLine as the previous pick.
        /// </summary>
        static readonly Dictionary<int, int> lastLine = new Dictionary<int, int>();
        /// <summary>
        /// When set, Step still turns bubbles but never shrinks them for distance.
        /// </summary>
        internal static bool KeepForTest;

        internal static void TakeLook(TavernRumorsDude dude)
        {
            if (taken || !dude || !dude.speechUI || !dude.text || !dude.text.font) return;

            // Everything is read relative to the speech canvas's own frame.
            Transform Tl = dude.speechUI.transform;
            // Used with the canvas position in Local to map world points into the canvas frame,
            // ignoring its scale.
            Quaternion k = Quaternion.Inverse(Tl.rotation);

            var text = dude.text;
            var textR = text.GetComponent<Renderer>();
            // Takes mesh renderers under the canvas, excluding the text, and prefers a mesh named
            // with "bubble" (true sorts first), then the largest bounds.
            var back = Tl.GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r != textR && !r.GetComponent<TextMesh>() && r.GetComponent<MeshFilter>() && r.GetComponent<MeshFilter>().sharedMesh)
                .OrderByDescending(r => ((UnityEngine.Object)r.GetComponent<MeshFilter>().sharedMesh).name.IndexOf("bubble", System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ThenByDescending(r => r.GetComponent<MeshFilter>().sharedMesh.bounds.size.sqrMagnitude)
                .FirstOrDefault();
            if (!back) return; // not yet; read on the next wake

            // Set only after a backing is found; the early returns above let the next wake retry.
            taken = true;
            var bm = back.GetComponent<MeshFilter>().sharedMesh;
            if (bm.isReadable)
            {
                // Works on a copy, so the white vertex colours don't touch the tavern's mesh.
                backMesh = UnityEngine.Object.Instantiate(bm);
                backMesh.colors = Enumerable.Repeat(Color.white, backMesh.vertexCount).ToArray();
            }
            if (back.sharedMaterial && back.sharedMaterial.HasProperty("_Color")) backColour = back.sharedMaterial.color;
            // The backing is drawn fully opaque, whatever alpha the tavern's colour had.
            backColour.a = 1f;

            font = text.font;
            fontSize = text.fontSize;
            characterSize = text.characterSize;
            lineSpacing = text.lineSpacing;
            anchor = text.anchor;
            alignment = text.alignment;
            textColour = text.color;

            Vector3 Local(Vector3 p) { return k * (p - Tl.position); }
            // The backing's bounds centre. backAt and textAt are measured from it, so the bubble
            // root sits at the bubble's centre.
            Vector3 c = Local(back.transform.TransformPoint(bm.bounds.center));
            backAt = Local(back.transform.position) - c;
            backTurn = k * back.transform.rotation;
            backScale = back.transform.lossyScale;
            textAt = Local(text.transform.position) - c;
            textTurn = k * text.transform.rotation;
            textScale = text.transform.lossyScale;

            // The backing's extents in the world, largest first; its height is
            // pinned at the tavern's.
            Matrix4x4 m = back.transform.localToWorldMatrix;
            Vector3 s = bm.bounds.size;
            // Sorted largest first, so size[1] is the middle extent, taken as height. With extents
            // of 2.2, 0.76 and 0.01, up is 0.38 / 0.76 = 0.5, which halves the offset and scale.
            float[] size = new[]
            {
                m.MultiplyVector(new Vector3(s.x, 0f, 0f)).magnitude,
                m.MultiplyVector(new Vector3(0f, s.y, 0f)).magnitude,
                m.MultiplyVector(new Vector3(0f, 0f, s.z)).magnitude
            }.OrderByDescending(d => d).ToArray();
            // A flat or empty middle extent leaves the scale unchanged instead of dividing by near
            // zero.
            float up = size[1] > 1e-4f ? TavernHeight / size[1] : 1f;
            backAt *= up;
            backScale *= up;
            halfWidth = TavernWidth / 2f;
            halfHeight = TavernHeight / 2f;

            // Nulling both makes Materials rebuild them with the new look.
            textMaterial = null;
            backMaterial = null;
            Look = "the tavern's (port " + dude.portIndex + ": backing " + ((UnityEngine.Object)bm).name + (bm.isReadable ? "" : " not readable, a plain shape instead") + " read " + size[0].ToString("F2") + " x " + size[1].ToString("F2") + " m on waking (x" + up.ToString("F2") + "), drawn " + (2f * halfWidth).ToString("F2") + " x " + (2f * halfHeight).ToString("F2") + " m, colour " + backColour + "; font " + font.name + " size " + fontSize + " x " + characterSize + ", text scale " + textScale.x.ToString("F3") + ", text colour " + textColour + ")";
            Plugin.Log?.LogInfo("Trader bubble: the look taken, " + Look + ".");
        }

        static void Materials()
        {
            // Both materials are built together and reused for every bubble.
            if (backMaterial && textMaterial) return;
            // With no tavern look yet, the font comes from a notification TextMesh or the built-in
            // Arial, with fixed sizes.
            if (!font)
            {
                var any = NotificationUi.instance ? NotificationUi.instance.GetComponentsInChildren<TextMesh>(true).FirstOrDefault(t => t.font) : null;
                font = any ? any.font : Resources.GetBuiltinResource<Font>("Arial.ttf");
                fontSize = 64; characterSize = 0.0115f; textScale = Vector3.one;
                textColour = Color.black; anchor = TextAnchor.MiddleCenter; alignment = TextAlignment.Center;
                Look = "plain (no tavern loaded yet; font " + (font ? font.name : "none") + ")";
            }
            // Text is drawn with the font's own shader where there is one, and the backing
            // material uses the same shader.
            var shader = font && font.material ? font.material.shader : Shader.Find("GUI/Text Shader");
            if (!white) { white = new Texture2D(1, 1); white.SetPixel(0, 0, Color.white); white.Apply(); }
            if (!rounded) rounded = RoundedMask(128, 48, radius: 20);
            // Without the tavern's mesh the backing is a quad masked to rounded
            // corners with a half-pixel soft edge.
            backMaterial = new Material(shader) { name = "trader bubble backing", mainTexture = backMesh ? white : (Texture)rounded, color = backColour, renderQueue = 3100 };
            // Its own copy of the font's material, drawn after the backing.
            textMaterial = new Material(font.material) { name = "trader bubble text", renderQueue = 3101 };
        }

        static Texture2D RoundedMask(int w, int h, int radius)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // dx and dy measure how far a pixel centre lies into a corner zone, and alpha
                    // falls off past the radius. Pixel (0,0) with radius 20 gives dx = dy = 19.5
                    // and a distance of about 27.6, so alpha is 0. Pixel (64,24) gives 0 and 0, so
                    // alpha is 1.
                    float dx = Mathf.Max(0f, Mathf.Max(radius - x - 0.5f, x + 0.5f - (w - radius)));
                    float dy = Mathf.Max(0f, Mathf.Max(radius - y - 0.5f, y + 0.5f - (h - radius)));
                    px[y * w + x] = new Color(1f, 1f, 1f, Mathf.Clamp01(radius + 0.5f - Mathf.Sqrt(dx * dx + dy * dy)));
                }
            }
            t.SetPixels(px);
            t.Apply();
            return t;
        }

        // A flat quad standing in for the backing when the mesh won't read:
        // white, so the tint gives it its colour.
        static Mesh quad;
        /// <summary>
        /// TextShare is the fraction of the backing's width the text fills. MostWidth is how many
        /// natural widths a single row may reach before it is re-wrapped.
        /// </summary>
        internal const float TextShare = 0.85f;
        internal const float MostWidth = 2f;
        static Mesh Quad()
        {
            if (quad) return quad;
            quad = new Mesh { name = "trader bubble plain" };
            // Spans −1 to 1, so a local scale equal to the half-sizes gives the full size.
            quad.vertices = new[] { new Vector3(-1f, -1f), new Vector3(1f, -1f), new Vector3(-1f, 1f), new Vector3(1f, 1f) };
            quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
            quad.colors = Enumerable.Repeat(Color.white, 4).ToArray();
            quad.triangles = new[] { 0, 2, 1, 1, 2, 3 };
            quad.RecalculateBounds();
            return quad;
        }
        /// <summary>
        /// A negative line picks one. A bubble already on the copy is replaced.
        /// </summary>
        internal static void Show(TraderCopy c, int boatId, int line = -1)
        {
            if (c == null || !c.Go) return;
            if (c.Bubble) UnityEngine.Object.Destroy(c.Bubble);
            Materials();

            if (line < 0)
            {
                line = Rules.PickLine(Lines.Length,
                    lastLine.TryGetValue(boatId, out int s) ? s : -1, UnityEngine.Random.value * 0.999999);
            }
            lastLine[boatId] = line;

            var root = new GameObject("trader bubble");
            root.transform.SetParent(c.Go.transform, false);
            // Without a helmsman child, the bubble is placed 3 units up.
            var helman = c.Go.transform.Find("helmsman");
            Vector3 at = helman ? helman.localPosition : Vector3.up * 3f;
            // Its bottom edge at a fixed height above the helmsman.
            root.transform.localPosition = at + Vector3.up * (LowerEdge + halfHeight * Times);

            var bgo = new GameObject("backing");
            bgo.transform.SetParent(root.transform, false);
            bgo.AddComponent<MeshFilter>().sharedMesh = backMesh ? backMesh : Quad();
            if (backMesh)
            {
                bgo.transform.localPosition = backAt * Times;
                bgo.transform.localRotation = backTurn;
                bgo.transform.localScale = backScale * Times;
            }
            else
            {
                // Provisional; it is replaced once the text width is known.
                bgo.transform.localScale = new Vector3(halfWidth * Times, halfHeight * Times, 1f);
            }
            var bmr = bgo.AddComponent<MeshRenderer>();
            bmr.sharedMaterial = backMaterial;

            var tgo = new GameObject("text");
            tgo.transform.SetParent(root.transform, false);
            if (backMesh)
            {
                tgo.transform.localPosition = textAt * Times;
                tgo.transform.localRotation = textTurn;
            }
            else
            {
                // Writes the shared fields, so a plain bubble keeps centred text from then on.
                anchor = TextAnchor.MiddleCenter;
                alignment = TextAlignment.Center;
            }
            tgo.transform.localScale = textScale * Times;
            var tm = tgo.AddComponent<TextMesh>();
            tm.font = font; tm.fontSize = fontSize; tm.characterSize = characterSize;
            tm.lineSpacing = lineSpacing; tm.anchor = anchor; tm.alignment = alignment;
            tm.color = textColour; tm.richText = false;
            // Layout returns the backing width. For a copied mesh with a natural width of 2 × 0.55
            // × 5 = 5.5, a width of 6.6 stretches x by 1.2.
            tm.text = Layout(Lines[line], out float width);
            // A plain backing is sized to the laid-out line.
            if (!backMesh) bgo.transform.localScale = new Vector3(width / 2f, halfHeight * Times, 1f);
            // The copied backing spans the natural width, so it is stretched by how far the words outgrow it.
            else { var s = bgo.transform.localScale; bgo.transform.localScale = new Vector3(s.x * width / (2f * halfWidth * Times), s.y, s.z); }
            var tmr = tgo.GetComponent<MeshRenderer>();
            tmr.sharedMaterial = textMaterial;

            // The bubble casts and receives no shadows and uses no light or reflection probes.
            foreach (var r in new Renderer[] { bmr, tmr })
            {
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            }
            root.layer = bgo.layer = tgo.layer = 0;

            // Faces the same way as the observer mirror at once, before Step takes over.
            if (Refs.observerMirror) root.transform.rotation = Refs.observerMirror.transform.rotation;

            c.Bubble = root;
            // Zero marks the bubble as live. Step and Contact treat any positive value as
            // shrinking.
            c.BubbleGone = 0f;
            c.BubbleLine = line;
            // Pops from 0.9 to full size over 0.1 s.
            if (Juicebox.juice)
            {
                root.transform.localScale = Vector3.one * 0.9f;
                Juicebox.juice.TweenScale(root, Vector3.one, 0.1f);
            }
            // Logs the line number counting from 1.
            Plugin.Log?.LogInfo("Trader bubble: trader " + boatId + " says line " + (line + 1) + ".");
        }

        // The line's full width at Times times its drawn size.
        internal static float TextMetres(string text, float times)
        {
            Materials();
            if (!font || string.IsNullOrEmpty(text)) return 0f;
            // Requests the glyphs first, so GetCharacterInfo finds them.
            font.RequestCharactersInTexture(text, fontSize, FontStyle.Normal);
            float widest = 0f;
            foreach (var line in text.Split('\n'))
            {
                float px = 0f;
                foreach (var ch in line)
                    if (font.GetCharacterInfo(ch, out CharacterInfo ci, fontSize, FontStyle.Normal)) px += ci.advance;
                widest = Mathf.Max(widest, px);
            }
            // Widest row advance scaled into metres. An advance of 800 with characterSize 0.0115,
            // text scale 1 and times 5 gives 4.6.
            return widest * characterSize * 0.1f * textScale.x * times;
        }

        // A line too long for the widest backing is re-wrapped into even rows;
        // the backing's width is the share the text then fills or its natural
        // width, whichever is the wider.
        internal static string Layout(string line, out float width)
        {
            // down is the natural width, 5.5 with the tavern look, so re-wrapping starts past 2 ×
            // 5.5 × 0.85 = 9.35. A row 6.8 wide then gives 6.8 / 0.85 = 8.0.
            float down = 2f * halfWidth * Times;
            string row = line;
            if (TextMetres(line, Times) > MostWidth * down * TextShare)
                row = Rules.EvenRows(line, t => TextMetres(t, Times));
            width = Mathf.Max(down, TextMetres(row, Times) / TextShare);
            return row;
        }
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
            "YE BLIND SWINE! KEEP OFF!",
        };

        // A trader copy met by something: only the player's ship makes it shout.
        internal static void Contact(Transform at, Rigidbody body)
        {
            // The nearest owning boat up the hierarchy is the one that met it.
            Transform owner = null;
            // Walks up until the shifting world and stops at the first piece with PurchasableBoat
            // or BoatRefs.
            for (Transform t = at; t && t != Refs.shiftingWorld && !owner; t = t.parent)
                if (t.GetComponent<PurchasableBoat>() || t.GetComponent<BoatRefs>()) owner = t;
            if (!owner || !VisibleTraders.PlayersShip(owner))
            {
                // Noted once per piece, since a contact touches for frames.
                if (noted.Add(at.GetInstanceID()))
                    Plugin.Log?.LogInfo("Trader bubble: a trader met by " + at.name + (owner ? ", not the player's ship" : ", no ship") + ": no bubble.");
                return;
            }
            // The shown trader whose copy owns the body that was hit.
            var mine = VisibleTraders.Shown.FirstOrDefault(x => x.Copy != null && x.Copy.Body == body);
            // A live bubble is left alone, but one that is shrinking is replaced.
            if (mine == null || mine.Copy.Bubble && mine.Copy.BubbleGone == 0f) return;

            Show(mine.Copy, mine.Boat.id);
        }
        /// <summary>
        /// Instance ids already logged. Entries are only ever added.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<int> noted = new System.Collections.Generic.HashSet<int>();

        // Turns the shown bubbles to the observer and shrinks away those whose
        // trader is out of reach.
        internal static void Step()
        {
            // With no observer mirror, nothing turns, shrinks or is removed.
            if (!Refs.observerMirror) return;
            Vector2 pf = Vector2.zero;
            bool havePf = false;
            foreach (var mine in VisibleTraders.Shown)
            {
                var c = mine.Copy;
                if (c == null || !c.Bubble) continue;

                if (c.BubbleGone > 0f)
                {
                    // A shrinking bubble is destroyed once its time is up.
                    if (Time.time >= c.BubbleGone)
                    {
                        UnityEngine.Object.Destroy(c.Bubble);
                        c.Bubble = null;
                        c.BubbleGone = 0f;
                    }
                    continue;
                }
                c.Bubble.transform.rotation = Refs.observerMirror.transform.rotation;

                // The player's position is read at most once per Step, and only when a live bubble
                // needs it.
                if (!havePf) { pf = VisibleTraders.PlayerReal(); havePf = true; }
                if (KeepForTest) continue;
                if (VisibleTraders.HullDistance(mine, pf) <= Away) continue;
                c.BubbleGone = Time.time + ShrinkTime;
                if (Juicebox.juice) Juicebox.juice.TweenScale(c.Bubble, Vector3.zero, ShrinkTime);
                else                c.BubbleGone = Time.time;
            }
        }
    }

    // The tavern's speech bubble look, taken from the first one woken.
    [HarmonyLib.HarmonyPatch(typeof(TavernRumorsDude), "Awake")]
    internal static class TraderBubbleLookPatch
    {
        static void Postfix(TavernRumorsDude __instance)
        {
            // A failure only logs a warning, so the tavern's Awake carries on.
            try { TraderBubble.TakeLook(__instance); }
            catch (Exception e) { Plugin.Log?.LogWarning("Trader bubble: the tavern's look not taken: " + e.Message); }
        }
    }

    // A collision on a boat's impact sound collider with one of our copies.
    [HarmonyLib.HarmonyPatch(typeof(BoatImpactSoundsCollider), "OnCollisionEnter")]
    internal static class TraderBubbleContactPatch
    {
        /// <summary>
        /// Makes sure a failing contact is logged only once.
        /// </summary>
        static bool warned;
        static void Prefix(BoatImpactSoundsCollider __instance, Collision collision)
        {
            try
            {
                var body = collision?.rigidbody;
                // Only bodies recognised as trader copies go on to Contact.
                if (body && TraderHulls.IsCopy(body)) TraderBubble.Contact(__instance.transform, body);
            }
            catch (Exception e)
            {
                // Once a session: the hooked frame is the game's.
                if (!warned) { warned = true; Plugin.Log?.LogWarning("Trader bubble: a contact failed: " + e); }
            }
        }
    }
}
