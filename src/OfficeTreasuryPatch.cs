using HarmonyLib;
using UnityEngine;

namespace EconomyOverhaul
{
    /// <summary>
    /// One component per exchange window. It holds the treasury tab and the treasury of the box
    /// that window was last opened from.
    /// </summary>
    public sealed class OfficeTreasuryPage : MonoBehaviour
    {
        private CurrencyExchangeUI ui;
        private LoanAction tab;

        // The treasury of the clerk in this page's box, or zero.
        private int house;
        private bool ready;

        /// <summary>
        /// The component already on the window is reused, so the tab is built at most once per
        /// window.
        /// </summary>
        internal static OfficeTreasuryPage For(CurrencyExchangeUI ui)
        {
            var page = ui.GetComponent<OfficeTreasuryPage>();
            if (!page)
            {
                page = ui.gameObject.AddComponent<OfficeTreasuryPage>();
                page.ui = ui;
            }
            return page;
        }

        // The treasury the clerk the player is talking to keeps, or zero. The page is built
        // for whichever clerk's window opens, so the mod's books open on that clerk.
        internal int House => house;

        private void Build()
        {
            // Build runs once per page. Later openings only show or hide the tab.
            if (ready)
            {
                return;
            }
            ready = true;

            // The window's own exit button, copied so the tab stands in the same style. Its
            // click script is removed, so the copy opens the treasury instead of closing the
            // window.
            GameObject button = Object.Instantiate(
                ui.transform.Find("button exit (1)").gameObject, ui.transform);
            button.name = "button treasury tab";
            // DestroyImmediate, not Destroy, so the exit button's click script is gone before the
            // tab can be clicked.
            Object.DestroyImmediate(button.GetComponent<CurrencyExchangeUIButton>());

            // The exit button's outlines are taken off too.
            foreach (cakeslice.Outline outline in button.GetComponentsInChildren<cakeslice.Outline>(true))
            {
                Object.DestroyImmediate(outline);
            }

            button.transform.localPosition = new Vector3(-0.3521f, 0.0706f, -0.3643f);
            button.transform.localRotation = new Quaternion(-0.706f, 0.038f, -0.038f, 0.706f);
            button.transform.localScale = new Vector3(1.8253f, 1.0116f, 0.9607f);

            tab = button.AddComponent<LoanAction>();
            tab.action = OpenTreasury;
            tab.lookText = "Treasury";

            TextMesh label = button.transform.Find("text").GetComponent<TextMesh>();
            label.transform.localPosition = new Vector3(0.0376f, -0.0069f, -0.0196f);
            label.transform.localRotation = new Quaternion(0f, 1f, 0f, 0f);
            label.transform.localScale = new Vector3(0.001658f, 0.00301f, 0.0051f);
            label.text = "Treasury";
        }

        internal void Opened(Component chest)
        {
            house = OfficeBox.HouseOf(chest);
            if (house == 0)
            {
                // A box with no treasury hides a tab built on an earlier opening. Before any build
                // there is no tab to hide.
                if (ready)
                {
                    tab.gameObject.SetActive(false);
                }
                return;
            }

            Build();

            // The tab shows only for a live office that has the treasury upgrade, once the world
            // is ready.
            tab.gameObject.SetActive(
                World.Ready && Office.Live(house) && Office.Has(house, OfficeUpgrade.Treasury));
        }

        internal void OpenTreasury()
        {
            // Checked again at click time, since the world or office can change while the window
            // stays open.
            if (!World.Ready || house == 0 || !Office.Live(house))
            {
                return;
            }

            int opened = house;
            if (UISoundPlayer.instance)
            {
                UISoundPlayer.instance.PlayUIClickSound();
            }
            ui.CloseUI();
            TreasuryBook.Open(opened);
        }
    }

    internal static class OfficeTreasuryClickPatch
    {
        // Which button opened the window is recorded while its click runs.
        internal static void Prefix(CurrencyExchangeUIButton __instance)
        {
            // The button's function is read by reflection and compared by name. Only the openUI
            // button records itself.
            if (Fields.Get<object>(__instance, "function").ToString() == "openUI")
            {
                OfficeBox.Opening = __instance;
            }
        }

        /// <summary>
        /// Runs even when the click throws, so Opening never outlasts the click. Any exception is
        /// passed on unchanged.
        /// </summary>
        internal static System.Exception Finalizer(System.Exception __exception)
        {
            OfficeBox.Opening = null;
            return __exception;
        }
    }

    internal static class OfficeTreasuryOpenPatch
    {
        internal static void Postfix(CurrencyExchangeUI __instance)
        {
            // Opening is set only while an openUI click runs. A window opened any other way passes
            // null.
            OfficeTreasuryPage.For(__instance).Opened(OfficeBox.Opening);
        }
    }
}
