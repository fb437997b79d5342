/*
 * Shows a small panel on a treasury book for moving one currency between the player's wallet and a
 * house's regional treasury. Build clones the mission log's detail parchment, gives it a thin
 * collider, lays out texts and buttons, and hides the panel. Show must follow a successful Build,
 * since it sets the direction, house and coin. While the panel is active, Update reads typed
 * digits, backspace and Enter each frame, and Redraw clamps the entry to the available balance.
 * Confirm calls Office.Move and, on success, hides the panel, which refreshes the book. A Harmony
 * prefix skips InventoryHotkeys.Update while TreasuryBook.Typing is true.
 */
namespace EconomyOverhaul
{
    using System;
    using System.Linq;
    using HarmonyLib;
    using UnityEngine;
    public sealed class AmountWindow : MonoBehaviour
    {
        private TreasuryBook book;
        private bool deposit;
        private int house;
        private int coin;
        private string typed = "";
        private TextMesh title;
        private TextMesh coinText;
        private TextMesh have;
        private TextMesh amount;
        private TextMesh note;
        /// <summary>
        /// These drawn fields cache what was last rendered, so Redraw can skip rewriting the text
        /// meshes when nothing changed. A null drawnTyped means nothing has been drawn yet.
        /// </summary>
        private int drawnMost;
        private string drawnTyped;
        private bool drawnDeposit;
        private bool drawnCaret;
        internal bool Open { get { return this.gameObject.activeSelf; } }
        /// <summary>
        /// An empty entry or one that fails to parse counts as 0. Ten digits can exceed int but
        /// still fit in long, and Redraw clamps the result down to an int balance.
        /// </summary>
        private long Typed { get { return this.typed.Length == 0 ? 0L : (long.TryParse(this.typed, out long v) ? v : 0L); } }
        /// <summary>
        /// The setter turns null into an empty string and redraws at once, so the new value is
        /// clamped immediately.
        /// </summary>
        internal string TypedText { get { return this.typed; } set { this.typed = value ?? ""; this.Redraw(); } }
        internal void Press() { this.Confirm(); }
        internal bool Deposit { get { return this.deposit; } }
        /// <summary>
        /// Joins every line with " | ", trimming the caret and padding from the end of the amount.
        /// </summary>
        internal string Text { get { return this.title.text + " | " + this.coinText.text + " | " + this.have.text + " | " + this.amount.text.TrimEnd('|', ' ') + " | " + this.note.text; } }

        /// <summary>
        /// Returns false when the log has no "details" object, and the panel is left without its
        /// parts.
        /// </summary>
        internal bool Build(TreasuryBook owner, MissionListUI log, Font font, Font valueFont, MeshRenderer native, MeshRenderer strip)
        {
            this.book = owner;
            this.gameObject.layer = owner.gameObject.layer;
            this.transform.SetParent(owner.transform, false);
            this.transform.localPosition = new Vector3(0f, 0.05f, 0f);

            GameObject detail = Fields.Get<GameObject>(log, "details");
            if (!detail) return false;
            GameObject parchment = OfficeUiParts.Clone(detail, this.transform, false);
            parchment.name = "amount window parchment";
            // Removes the cloned children so that only the parchment mesh itself remains.
            foreach (Transform child in parchment.transform.Cast<Transform>().ToArray()) UnityEngine.Object.DestroyImmediate(child.gameObject);
            parchment.transform.localScale = Vector3.Scale(parchment.transform.localScale, new Vector3(0.9f, 0.6f, 0.6f));
            Renderer parchmentRenderer = parchment.GetComponent<Renderer>();
            if (parchmentRenderer)
            {
                Vector3 target = this.transform.TransformPoint(BookUI.Position(0.165f, 0.175f, -0.008f));
                // Moves the object so that the centre of its rendered bounds lands on the layout
                // point, whatever the mesh's pivot.
                parchment.transform.position += target - parchmentRenderer.bounds.center;
            }
            MeshFilter parchmentFilter = parchment.GetComponent<MeshFilter>();
            if (parchmentFilter && parchmentFilter.sharedMesh)
            {
                BoxCollider collider = parchment.AddComponent<BoxCollider>();
                Bounds bounds = parchmentFilter.sharedMesh.bounds;
                Vector3 center = bounds.center;
                Vector3 size = bounds.size;
                Camera camera = MouseButtonPointer.instance ? Fields.Get<Camera>(MouseButtonPointer.instance, "uiCam") : null;
                Vector3 direction = parchment.transform.InverseTransformDirection(camera ? camera.transform.position - parchment.transform.position : this.transform.up);
                // Picks the local axis most aligned with the direction toward the UI camera, or
                // toward the panel's up when there is no camera. Direction (0.1, -0.9, 0.2) gives
                // axis 1, and the centre's y then grows by extents.y.
                int axis = Mathf.Abs(direction.x) >= Mathf.Abs(direction.y) && Mathf.Abs(direction.x) >= Mathf.Abs(direction.z) ? 0 : Mathf.Abs(direction.y) >= Mathf.Abs(direction.z) ? 1 : 2;
                center[axis] -= Mathf.Sign(direction[axis]) * bounds.extents[axis];
                // Flattens the collider to 1% of the mesh's depth on that axis, with a floor of
                // 0.0001.
                size[axis] = Mathf.Max(size[axis] * 0.01f, 0.0001f);
                collider.center = center;
                collider.size = size;
            }
            Transform p = this.transform;
            this.title = BookUI.Text(p, font, "", 0.165f, 0.300f, 0.020f, 0.25f, TextAnchor.MiddleCenter, null, null, false);
            this.coinText = BookUI.Text(p, font, "", 0.165f, 0.268f, 0.016f, 0.25f, TextAnchor.MiddleCenter, null, null, false);
            this.have = BookUI.Text(p, font, "", 0.165f, 0.240f, 0.013f, 0.25f, TextAnchor.MiddleCenter, null, null, false);
            LoanAction amountStrip = BookUI.Button(p, strip, font, "", 0.165f, 0.196f, 0.200f, 0.042f, () => { }, Color.white, out _, false);
            // The strip is only a backdrop for the amount text, so its action does nothing.
            amountStrip.unclickable = true;
            amountStrip.lookText = "Type the amount";
            this.amount = BookUI.Text(p, valueFont, "", 0.165f, 0.196f, 0.026f, 0.19f, TextAnchor.MiddleCenter, null, null, false);
            BookUI.Text(p, font, "Type the amount. Enter confirms, Esc cancels.", 0.165f, 0.154f, 0.0105f, 0.25f, TextAnchor.MiddleCenter, null, null, false);
            BookUI.Button(p, native, font, "All", 0.055f, 0.108f, 0.08f, 0.03f, () =>
              {
                  OfficeUiParts.Click();
                  this.typed = this.Available().ToString();
                  this.Redraw();
              }, Color.white, out _, false);
            BookUI.Button(p, native, font, "Confirm", 0.165f, 0.108f, 0.09f, 0.03f, this.Confirm, new Color(0.38f, 0.8f, 1f), out _, false);
            BookUI.Button(p, native, font, "Cancel", 0.275f, 0.108f, 0.08f, 0.03f, () =>
              {
                  OfficeUiParts.Click();
                  this.Cancel();
              }, Color.white, out _, false);
            this.note = BookUI.Text(p, font, "", 0.165f, 0.068f, 0.0105f, 0.25f, TextAnchor.MiddleCenter, null, null, false);

            // Puts every text mesh, including the button labels, at the same local height of
            // 0.014.
            foreach (TextMesh text in this.GetComponentsInChildren<TextMesh>(true))
            {
                Vector3 pos = text.transform.localPosition;
                text.transform.localPosition = new Vector3(pos.x, 0.014f, pos.z);
                BlackBookText.Apply(text);
            }
            this.gameObject.SetActive(false);
            return true;
        }

        /// <summary>
        /// Clears the previous entry on every Show; Redraw then fills in the balance and amount
        /// lines.
        /// </summary>
        internal void Show(bool putIn, int h, int c)
        {
            this.deposit = putIn;
            this.house = h;
            this.coin = c;
            this.typed = "";
            this.title.text = this.deposit ? "Deposit into the treasury" : "Withdraw from the treasury";
            this.coinText.text = PlayerGold.GetCurrencyName(c);
            this.gameObject.SetActive(true);
            this.Redraw();
        }

        /// <summary>
        /// Deactivating the panel fires OnDisable, which refreshes the book.
        /// </summary>
        internal void Cancel()
        {
            if (this.gameObject.activeSelf) this.gameObject.SetActive(false);
            this.typed = "";
        }

        /// <summary>
        /// A deposit is limited by the wallet and a withdrawal by the treasury of the house's
        /// region. Negative balances count as 0.
        /// </summary>
        private int Available()
        {
            return this.deposit
                ? Math.Max(0, PlayerGold.currency[this.coin])
                : Math.Max(0, Office.Treasury(Office.Region(this.house), this.coin));
        }

        private void Update()
        {
            foreach (char ch in Input.inputString)
            {
                // Input.inputString holds this frame's typed characters, and characters other than
                // digits, backspace and Enter are ignored.
                if (ch >= '0' && ch <= '9')
                {
                    // A lone "0" is replaced instead of gaining a leading zero: typing "0" then
                    // "5" gives "5".
                    if (this.typed.Length < 10) this.typed = (this.typed == "0" ? "" : this.typed) + ch;
                }
                else if (ch == '\b')
                {
                    if (this.typed.Length > 0) this.typed = this.typed.Substring(0, this.typed.Length - 1);
                }
                else if (ch == '\n' || ch == '\r')
                {
                    this.Confirm();
                    // Returning skips Redraw, because Confirm may have just hidden the panel.
                    return;
                }
            }
            // Runs every frame so that the caret blinks and balance changes elsewhere show up.
            this.Redraw();
        }

        private void Redraw()
        {
            int most = this.Available();
            // With 250 in the wallet, an entry of "900" becomes "250". When nothing is available,
            // the entry is cleared.
            if (this.Typed > most) this.typed = most > 0 ? most.ToString() : "";
            // The caret state flips every half second of unscaled time: at t = 1.3, (int)2.6 = 2
            // is even, so the caret is shown.
            bool caret = (int)(Time.unscaledTime * 2f) % 2 == 0;
            if (this.drawnTyped != null && most == this.drawnMost && this.deposit == this.drawnDeposit && caret == this.drawnCaret && this.typed == this.drawnTyped) return;
            this.have.text = (this.deposit ? "In your wallet: " : "In the treasury: ") + most.ToString("N0");
            this.amount.text = (this.typed.Length == 0 ? "" : this.Typed.ToString("N0")) + (caret ? "|" : " ");
            this.note.text = "";
            this.drawnMost = most;
            this.drawnDeposit = this.deposit;
            this.drawnCaret = caret;
            this.drawnTyped = this.typed;
        }

        private void Confirm()
        {
            int most = this.Available();
            // Capping at the int balance keeps the later cast to int within range.
            long moved = Math.Min(most, this.Typed);
            if (moved <= 0)
            {
                // Tells an empty source apart from an empty entry.
                Notice.Show(most <= 0 ? "There is none to move" : "Type an amount");
                return;
            }
            // A non-null result is a message to show, and the panel then stays open with the entry
            // kept.
            string error = Office.Move(this.house, this.coin, (int)moved, this.deposit);
            if (error != null)
            {
                Notice.Show(error);
                return;
            }
            this.Cancel();
            this.book.Refresh();
        }

        private void OnDisable()
        {
            // Refreshes only while the book is active in the hierarchy.
            if (this.book && this.book.gameObject.activeInHierarchy) this.book.Refresh();
        }
    }

    /// <summary>
    /// Returning false skips the original Update, so digits typed into the amount are not also
    /// handled as inventory hotkeys.
    /// </summary>
    [HarmonyPatch(typeof(InventoryHotkeys), "Update")]
    internal static class InventoryHotkeysTypingPatch
    {
        private static bool Prefix() { return !TreasuryBook.Typing; }
    }
}
