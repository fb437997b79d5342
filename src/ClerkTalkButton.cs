using UnityEngine;

namespace EconomyOverhaul;

// The clerk's pointer button: a press is handed to his ClerkTalk.
internal sealed class ClerkTalkButton : MonoBehaviour, IGPButton
{
    internal ClerkTalk owner;
    /// <summary>
    /// Does nothing without a live owner.
    /// </summary>
    public void Activate() { if (owner) owner.Click(); }
}
