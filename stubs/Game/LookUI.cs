// Stand-in for the game's LookUI: the text shown for what the pointer looks at: its hint and the controls.
using System.Runtime.CompilerServices;
using UnityEngine;

public class LookUI : MonoBehaviour
{
    private TextMesh controlsText;
    private TextMesh hintText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLookText(GoPointerButton button)
    {
        if (hintText) hintText.text = button ? button.lookText : "";
        if (controlsText) controlsText.text = button ? button.description : "";
    }
}
