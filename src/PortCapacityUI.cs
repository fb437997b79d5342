using UnityEngine;

namespace EconomyOverhaul;

/// <summary>
/// The port's stock capacity on the mission screen: the current cap, its base, and what delivered
/// missions have added. One per MissionListUI, showing the port whose dude opened it.
/// </summary>
internal sealed class PortCapacityUI : MonoBehaviour
{
    private static PortCapacityUI shown;
    private MissionListUI ui;
    private TextMesh text;
    private int port = -1;

    internal static void Show(MissionListUI ui, PortDude dude)
    {
        PortCapacityUI view = ui.GetComponent<PortCapacityUI>();
        if (!view)
        {
            view = ui.gameObject.AddComponent<PortCapacityUI>();
            view.ui = ui;
        }
        Port at = dude ? dude.GetPort() : null;
        view.port = at && Supply.Contains(at.portIndex) ? at.portIndex : -1;
        shown = view;
        view.Refresh();
    }

    /// <summary>Redraws the view if it is showing this port, so an award shows at once.</summary>
    internal static void RefreshVisible(int port)
    {
        if (shown && shown.port == port && shown.isActiveAndEnabled) shown.Refresh();
    }

    private void Refresh()
    {
        if (!text) Build();
        if (!text) return;
        bool live = port >= 0 && World.Ready;
        text.gameObject.SetActive(live);
        if (!live) return;
        float baseCap = Economy.BaseCap(port), cap = Economy.Cap(port);
        text.text = "Port capacity: " + Mathf.RoundToInt(cap) + " (base " + Mathf.RoundToInt(baseCap)
            + ", +" + Mathf.RoundToInt(cap - baseCap) + " from missions, at most " + Mathf.RoundToInt(baseCap * 2) + ")";
    }

    private void Build()
    {
        GameObject welcome = Fields.Get<GameObject>(ui, "portWelcome");
        TextMesh source = welcome ? welcome.GetComponentInChildren<TextMesh>(true) : null;
        if (!source) return;
        text = Instantiate(source, source.transform.parent);
        text.name = "EconomyOverhaul port capacity";
        text.transform.localPosition = source.transform.localPosition + new Vector3(0f, -0.03f, 0f);
        text.characterSize = source.characterSize * 0.7f;
    }
}
