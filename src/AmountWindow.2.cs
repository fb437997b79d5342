/*
 * Shows a parchment popup where the player types a whole-number amount of one coin to move between
 * their wallet and a region's treasury. Build clones the mission log's details page as a backing,
 * lays out the texts and buttons, and hides the window. Show must run after a successful Build
 * because it writes to the texts Build creates. While the window is active, Update turns
 * keystrokes into a digit string, and Redraw clamps it to the available amount and repaints it.
 * Confirm moves the clamped sum, closes on success and refreshes the owning book, and a Harmony
 * prefix skips inventory hotkeys while TreasuryBook.Typing is true.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// A small parchment the player types an amount into, to deposit into or withdraw from the treasury
    /// of a house's region. The amount is clamped to what is available and moved on confirm.
    /// </summary>
    public sealed class AmountWindow : MonoBehaviour
    {
        TreasuryBook book;
        bool deposit;
        int house;
        int coin;
        /// <summary>
        /// Holds only digits when filled by Update, but TypedText can set any string, and Typed
        /// then reads a non-numeric string as 0.
        /// </summary>
        string typed = "";

        TextMesh title;
        TextMesh coinText;
        TextMesh have;
        TextMesh amount;
        TextMesh note;

        internal bool Open => gameObject.activeSelf;

        /// <summary>Build the window as a child of the book, on top of a copy of its parchment.</summary>
        internal bool Build(TreasuryBook owner, MissionListUI log, Font font, Font valueFont,
                            MeshRenderer native, MeshRenderer strip)
        {
            book = owner;
            gameObject.layer = owner.gameObject.layer;
            transform.SetParent(owner.transform, false);
            transform.localPosition = new Vector3(0f, 0.05f, 0f);
            // The details page is read through Fields.Get. If it is missing, Build returns false
            // before any text is created, so Show would then fail.
            GameObject source = Fields.Get<GameObject>(log, "details");

            if (!source)
            {
                return false;
            }

            GameObject back = OfficeUiParts.Clone(source, transform, false);
            back.name = "amount window parchment";

            // Keep only the bare page: remove everything the copied details page carried as children.
            foreach (Transform child in back.transform.Cast<Transform>().ToArray())
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }

            back.transform.localScale = Vector3.Scale(back.transform.localScale,
                                                      new Vector3(0.9f, 0.6f, 0.6f));

            Renderer cartridge = back.GetComponent<Renderer>();
            if (cartridge)
            {
                // Moves the clone so that its rendered bounds centre, rather than its pivot, lands
                // on the board position.
                Vector3 boardCenter = transform.TransformPoint(BookUI.Position(0.165f, 0.175f, -0.008f));
                back.transform.position += boardCenter - cartridge.bounds.center;
            }

            // Give the page a thin collider on the side facing the player.
            MeshFilter meshFilter = back.GetComponent<MeshFilter>();

            if (meshFilter && meshFilter.sharedMesh)
            {
                BoxCollider collider = back.AddComponent<BoxCollider>();
                Bounds bounds = meshFilter.sharedMesh.bounds;
                Vector3 center = bounds.center;
                Vector3 size = bounds.size;
                Camera ui = MouseButtonPointer.instance ? Fields.Get<Camera>(MouseButtonPointer.instance, "uiCam") : null;
                Vector3 toPlayer = back.transform.InverseTransformDirection(
                    ui ? ui.transform.position - back.transform.position : transform.up);
                // Picks the local axis most aligned with the direction to the UI camera. Ties
                // favour x, then y; for example, (0.1, -0.9, 0.2) gives 1.
                int through = Mathf.Abs(toPlayer.x) >= Mathf.Abs(toPlayer.y) &&
                              Mathf.Abs(toPlayer.x) >= Mathf.Abs(toPlayer.z)
                    ? 0 : Mathf.Abs(toPlayer.y) >= Mathf.Abs(toPlayer.z) ? 1 : 2;
                // Shifts the collider centre by one bounds extent along that axis, onto a face of
                // the mesh bounds.
                center[through] -= Mathf.Sign(toPlayer[through]) * bounds.extents[through];
                // Makes the collider 1% of the mesh's depth, but never thinner than 0.0001, so a
                // flat mesh still gets a usable box.
                size[through] = Mathf.Max(size[through] * 0.01f, 0.0001f);
                collider.center = center;
                collider.size = size;
            }

            Transform parchment = transform;
            title = BookUI.Text(parchment, font, "", 0.165f, 0.30f, 0.020f, 0.25f);
            coinText = BookUI.Text(parchment, font, "", 0.165f, 0.268f, 0.016f, 0.25f);
            have = BookUI.Text(parchment, font, "", 0.165f, 0.240f, 0.013f, 0.25f);

            // Has an empty action and is unclickable, so it only draws the strip behind the amount
            // and supplies hover text.
            LoanAction field = BookUI.Button(parchment, strip, font, "", 0.165f, 0.196f, 0.20f, 0.042f,
                                             () => { }, Color.white, out _);
            field.unclickable = true;
            field.lookText = "Type the amount";
            amount = BookUI.Text(parchment, valueFont, "", 0.165f, 0.196f, 0.026f, 0.19f);
            BookUI.Text(parchment, font, "Type the amount. Enter confirms, Esc cancels.",
                        0.165f, 0.154f, 0.0105f, 0.25f);

            BookUI.Button(parchment, native, font, "All", 0.055f, 0.108f, 0.080f, 0.030f, () =>
            {
                OfficeUiParts.Click();
                // Fills in the whole available amount, which Redraw then shows.
                typed = Available().ToString();
                Redraw();
            }, Color.white, out _);
            BookUI.Button(parchment, native, font, "Confirm", 0.165f, 0.108f, 0.090f, 0.030f, Confirm,
                          new Color(0.38f, 0.80f, 1f), out _);
            BookUI.Button(parchment, native, font, "Cancel", 0.275f, 0.108f, 0.080f, 0.030f, () =>
            {
                OfficeUiParts.Click();
                Cancel();
            }, Color.white, out _);
            note = BookUI.Text(parchment, font, "", 0.165f, 0.068f, 0.0105f, 0.25f);
            UnityEngine.TextMesh[] texts = GetComponentsInChildren<TextMesh>(true);

            for (int i = 0; i < texts.Length; i++)
            {
                TextMesh text = texts[i];
                Vector3 local = text.transform.localPosition;
                // Keeps each text's x and z but sets its local y to 0.014, including button
                // labels.
                text.transform.localPosition = new Vector3(local.x, 0.014f, local.z);
                BlackBookText.Apply(text);
            }

            // Stays hidden until Show is called.
            gameObject.SetActive(false);
            return true;
        }

        internal void Show(bool putIn, int h, int c)
        {
            deposit = putIn;
            house = h;
            coin = c;
            // Clears the amount so that a previous entry does not carry over to a new coin or
            // direction.
            typed = "";
            title.text = deposit ? "Deposit into the treasury" : "Withdraw from the treasury";
            coinText.text = PlayerGold.GetCurrencyName(coin);
            gameObject.SetActive(true);
            Redraw();
        }

        internal void Cancel()
        {
            if (gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }

            typed = "";
        }

        /// <summary>
        /// Uses the wallet when depositing and the region's treasury when withdrawing. A negative
        /// balance counts as 0.
        /// </summary>
        int Available() => deposit ? Math.Max(0, PlayerGold.currency[coin])
                                   : Math.Max(0, Office.Treasury(Office.Region(house), coin));

        void Update()
        {
            string input = Input.inputString;

            for (int i = 0; i < input.Length; i++)
            {
                char key = input[i];

                if (key >= '0' && key <= '9')
                {
                    // The ten-digit cap keeps the value within long, since at most 9,999,999,999
                    // can be typed.
                    if (typed.Length < 10)
                    {
                        // Drops a lone leading zero, so typing "0" then "5" gives "5".
                        typed = (typed == "0" ? "" : typed) + key;
                    }
                }
                else if (key == '\b')
                {
                    if (typed.Length > 0)
                    {
                        typed = typed.Substring(0, typed.Length - 1);
                    }
                }
                else if (key == '\n' || key == '\r')
                {
                    // Returning skips the rest of the input and the Redraw, because Confirm may
                    // have just closed the window.
                    Confirm();
                    return;
                }
            }

            Redraw();
        }

        /// <summary>
        /// Reads an empty or unparsable entry as 0.
        /// </summary>
        long Typed => typed.Length == 0 ? 0 : long.TryParse(typed, out long value) ? value : 0;

        void Redraw()
        {
            int available = Available();

            if (Typed > available)
            {
                // Lowers an amount over the limit to the limit. For example, with 250 available,
                // "900" becomes "250"; with nothing available, the entry is cleared.
                typed = available > 0 ? available.ToString() : "";   // never shows an amount it cannot do
            }

            have.text = (deposit ? "In your wallet: " : "In the treasury: ") + available.ToString("N0");
            // Makes the caret blink, showing it for even half-second steps of unscaled time.
            bool caret = (int)(Time.unscaledTime * 2f) % 2 == 0;
            amount.text = (typed.Length == 0 ? "" : Typed.ToString("N0")) + (caret ? "|" : " ");
            note.text = "";
        }

        void Confirm()
        {
            int available = Available();
            // Clamps while the value is still a long, before casting to int, so a ten-digit entry
            // cannot overflow. For example, 5,000,000,000 typed with 300 available gives 300.
            int sum = (int)Math.Min((long)available, Typed);

            if (sum <= 0)
            {
                // Tells the player whether nothing can be moved or nothing has been typed yet.
                Loans.Notify(available <= 0 ? "There is none to move" : "Type an amount");
                return;
            }

            // A null result means the move succeeded. Any other value is a message, which is shown
            // while the window stays open.
            string failure = Office.Move(house, coin, sum, deposit);

            if (failure != null)
            {
                Loans.Notify(failure);
                return;
            }

            Cancel();
            book.Refresh();
        }

        /// <summary>
        /// Refreshes the book whenever the window is hidden while the book itself is still showing.
        /// </summary>
        void OnDisable() { if (book && book.gameObject.activeInHierarchy) book.Refresh(); }

        /// <summary>Set what has been typed without simulating keystrokes; used by the clicker.</summary>
        internal string TypedText { get => typed; set { typed = value ?? ""; Redraw(); } }

        /// <summary>Confirm exactly as Enter does.</summary>
        internal void Press() => Confirm();

        internal bool Deposit => deposit;

        /// <summary>
        /// Joins the window's lines into one summary, stripping the blinking caret from the amount.
        /// </summary>
        internal string Text => title.text + " | " + coinText.text + " | " + have.text + " | " +
                                amount.text.TrimEnd('|', ' ') + " | " + note.text;
    }


    // While the player is typing an amount, the inventory hotkeys are not processed.
    [HarmonyPatch(typeof(InventoryHotkeys), "Update")]
    internal static class InventoryHotkeysTypingPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip InventoryHotkeys.Update for that frame.
        /// </summary>
        static bool Prefix() => !TreasuryBook.Typing;
    }
}
