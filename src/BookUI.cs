using System;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// Draws the mod's words and buttons on a book's page. Page coordinates run x to the right and
    /// y up the page as the reader sees it; in the page's frame that is -x and -z, and the third
    /// number is the height above the paper (frame y).
    /// </summary>
    internal static class BookUI
    {
        /// <summary>The trade book's ink.</summary>
        internal static readonly Color Ink = new Color(0.07f, 0.06f, 0.1f);
        /// <summary>Words that warn of a loss.</summary>
        internal static readonly Color Warning = new Color(0.62f, 0.12f, 0.05f);

        /// <summary>Texts lie this high above the paper, over the plates of the buttons.</summary>
        private const float TextHeight = 0.024f;
        /// <summary>Button plates lie centred this high, under their labels.</summary>
        private const float PlateHeight = 0.012f;
        /// <summary>Flat on the page, read from above: local x along page x, local up along page y.</summary>
        private static readonly Quaternion Flat = Quaternion.LookRotation(Vector3.down, Vector3.back);

        /// <summary>A page point in the page frame's local space.</summary>
        internal static Vector3 Position(float x, float y, float z) => new Vector3(-x, z, -y);

        /// <summary>A sheet of paper behind a page: a thin box of the given size at height z, in the
        /// paper colour, whose material comes back for the page to free.</summary>
        internal static GameObject Paper(Transform page, string name, float z, float width, float height, out Material paper)
        {
            var back = GameObject.CreatePrimitive(PrimitiveType.Cube);
            back.name = name;
            back.layer = page.gameObject.layer;
            back.transform.SetParent(page, false);
            back.transform.localPosition = Position(0f, 0f, z);
            back.transform.localRotation = Quaternion.LookRotation(Vector3.down, Vector3.back);
            back.transform.localScale = new Vector3(width, height, 0.002f);
            paper = new Material(Shader.Find("Unlit/Color") ?? Shader.Find("Standard")) { color = new Color(0.93f, 0.87f, 0.72f) };
            back.GetComponent<MeshRenderer>().sharedMaterial = paper;
            return back;
        }

        /// <summary>
        /// A line of text on the page at x, y. With fit and a width above 0, the text shrinks to
        /// stay within that width (LoanTextFit). The colour defaults to the ink, the alignment to
        /// the anchor's side.
        /// </summary>
        internal static TextMesh Text(Transform parent, Font font, string text, float x, float y, float size, float width,
            TextAnchor anchor = TextAnchor.MiddleCenter, Color? color = null, TextAlignment? alignment = null, bool fit = true)
        {
            var holder = new GameObject("book text " + text);
            holder.layer = parent.gameObject.layer;
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Position(x, y, TextHeight);
            holder.transform.localRotation = Flat;
            holder.transform.localScale = Vector3.one;
            var mesh = holder.AddComponent<TextMesh>();
            mesh.font = font;
            var renderer = holder.GetComponent<MeshRenderer>() ?? holder.AddComponent<MeshRenderer>();
            if (font) renderer.sharedMaterial = font.material;
            mesh.characterSize = size;
            mesh.anchor = anchor;
            mesh.alignment = alignment ?? Side(anchor);
            mesh.color = color ?? Ink;
            mesh.text = text ?? "";
            if (fit && width > 0f)
            {
                var shrink = holder.AddComponent<LoanTextFit>();
                shrink.originalScale = holder.transform.localScale;
                shrink.maxWidth = width;
            }
            return mesh;
        }

        private static TextAlignment Side(TextAnchor anchor)
        {
            switch (anchor)
            {
                case TextAnchor.UpperLeft: case TextAnchor.MiddleLeft: case TextAnchor.LowerLeft: return TextAlignment.Left;
                case TextAnchor.UpperRight: case TextAnchor.MiddleRight: case TextAnchor.LowerRight: return TextAlignment.Right;
                default: return TextAlignment.Center;
            }
        }

        /// <summary>
        /// A button made of the native plate's mesh, width by height on the page and centred at x,
        /// y, tinted with its own material, and its label. The plate sits in a holder that carries
        /// the stretch, so the returned action's parent is that holder, not the page. With fit the
        /// label shrinks to the plate.
        /// </summary>
        internal static LoanAction Button(Transform parent, MeshRenderer native, Font font, string label, float x, float y,
            float width, float height, Action action, Color color, out TextMesh text, bool fit)
        {
            var holder = new GameObject("book button " + label);
            holder.layer = parent.gameObject.layer;
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Vector3.zero;
            holder.transform.localRotation = Quaternion.identity;
            holder.transform.localScale = Vector3.one;

            var plate = new GameObject("plate");
            plate.layer = holder.layer;
            plate.transform.SetParent(holder.transform, false);
            plate.transform.rotation = native.transform.rotation;
            plate.transform.localScale = Vector3.one;
            var source = native.GetComponent<MeshFilter>();
            Mesh shape = source ? source.sharedMesh : null;
            plate.AddComponent<MeshFilter>().sharedMesh = shape;
            var plateRenderer = plate.AddComponent<MeshRenderer>();
            var material = new Material(native.sharedMaterial);
            if (material.HasProperty("_Color")) material.color = color;
            plateRenderer.sharedMaterial = material;
            if (shape)
            {
                var box = plate.AddComponent<BoxCollider>();
                box.center = shape.bounds.center;
                box.size = shape.bounds.size;
            }

            // The holder is level with the page, so stretching it along the page's x and z sizes
            // the plate's bounds on the page exactly.
            Bounds at = InFrameBounds(plateRenderer, parent);
            Vector3 stretch = Vector3.one;
            if (at.size.x > 0.00001f) stretch.x = width / at.size.x;
            if (at.size.z > 0.00001f) stretch.z = height / at.size.z;
            holder.transform.localScale = stretch;
            at = InFrameBounds(plateRenderer, parent);
            Vector3 want = Position(x, y, PlateHeight);
            holder.transform.localPosition += want - at.center;

            var act = plate.AddComponent<LoanAction>();
            act.action = action;
            act.ownedMaterial = material;
            act.lookText = label;

            text = Text(parent, font, label, x, y, height * 0.45f, width * 0.9f, TextAnchor.MiddleCenter, Color.black, null, fit);
            return act;
        }

        /// <summary>
        /// The renderer's mesh bounds in the frame's local space: its eight corners carried through
        /// the world. A renderer without a mesh gives its world bounds carried the same way.
        /// </summary>
        internal static Bounds InFrameBounds(Renderer renderer, Transform frame)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            Mesh mesh = filter ? filter.sharedMesh : null;
            Bounds local = mesh ? mesh.bounds : renderer.bounds;
            bool world = !mesh;
            Vector3 min = local.min, max = local.max;
            Bounds result = default;
            bool first = true;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 inWorld = world ? corner : renderer.transform.TransformPoint(corner);
                Vector3 inFrame = frame.InverseTransformPoint(inWorld);
                if (first) { result = new Bounds(inFrame, Vector3.zero); first = false; }
                else result.Encapsulate(inFrame);
            }
            return result;
        }

        /// <summary>
        /// How wide one line of the text would print, in its parent's units, from the glyphs'
        /// advances at the text's unshrunk scale.
        /// </summary>
        internal static float MeasureLine(TextMesh text, string line)
        {
            Font font = text.font;
            if (!font || string.IsNullOrEmpty(line)) return 0f;
            int size = text.fontSize > 0 ? text.fontSize : font.fontSize;
            font.RequestCharactersInTexture(line, size, text.fontStyle);
            float advance = 0f;
            foreach (char c in line)
            {
                CharacterInfo info;
                if (font.GetCharacterInfo(c, out info, size, text.fontStyle)) advance += info.advance;
            }
            var fit = text.GetComponent<LoanTextFit>();
            float scale = Mathf.Abs(fit ? fit.originalScale.x : text.transform.localScale.x);
            return advance * 0.1f * text.characterSize * scale;
        }

        /// <summary>The region's name from regions.csv, or "region N" for one the table lacks.</summary>
        internal static string RegionName(int region)
        {
            string name = Content.Region(region)?.Name;
            return string.IsNullOrEmpty(name) ? "region " + region : name;
        }

        internal static string Money(int value, string currency) => value.ToString("N0") + " " + currency;

        /// <summary>The wallet after taking the debit; false when the result leaves int's range.</summary>
        internal static bool TryWalletAfterDebit(int wallet, int debit, out int after)
        {
            long left = (long)wallet - debit;
            after = left < int.MinValue || left > int.MaxValue ? 0 : (int)left;
            return left >= int.MinValue && left <= int.MaxValue;
        }
    }
}
