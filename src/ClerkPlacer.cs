using System;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace EconomyOverhaul;

// Moving the clerk: aim at the spot under the view, turn him with the turn keys or the mouse
// wheel, left click or the place key to leave him there, right click or the cancel key to put
// him back where he was. While it runs, and for as long as one of its keys is still held after,
// the binds on Taken answer nothing to the rest of the game (Lets).
internal static class ClerkPlacer
{
    private static OfficeSite site;
    private static Vector3 fromPos;
    private static Quaternion fromTurn;
    private static float started;
    private static bool valid;
    private static bool swallow;
    /// <summary>
    /// NaN until any turn is made; while NaN, Tick keeps the clerk facing the player.
    /// </summary>
    private static float yaw = float.NaN;

    // The binds this touches.
    internal static readonly InputName[] Taken =
    {
        InputName.DROP,  // leaving him as he stood
        InputName.JUMP,  // setting him down
        InputName.LEFT,  // turning the clerk
        InputName.RIGHT, // turning the clerk
    };
    internal static bool Active => site;
    internal static bool Valid => valid;
    internal static OfficeSite Site => site;
    internal static float Yaw => yaw;
    /// <summary>
    /// Checks the reference before Unity's destroyed-object test. This keeps holding the binds
    /// after Place or Cancel until swallow is cleared.
    /// </summary>
    internal static bool Holds => swallow || (site is object && site);

    // A bind's key, or None when it is a mouse button — those are read directly below.
    internal static KeyCode Key(InputName input)
    {
        KeyCode k = GameInput.GetKeyCode(input, false, false);
        // Mouse buttons count as no key here, so Down and Held ignore them; Tick reads clicks with
        // GetMouseButtonDown.
        return k >= KeyCode.Mouse0 && k <= KeyCode.Mouse6 ? KeyCode.None : k;
    }
    /// <summary>
    /// Null when the bind is unbound or a mouse button, so the hint leaves that key out.
    /// </summary>
    private static string Name(InputName input) { KeyCode k = Key(input); return k == KeyCode.None ? null : k.ToString(); }

    private static bool Down(InputName input) { KeyCode k = Key(input); return k != KeyCode.None && Input.GetKeyDown(k); }
    private static bool Held(InputName input) { KeyCode k = Key(input); return k != KeyCode.None && Input.GetKey(k); }

    // Everything on Taken, in any of a bind's slots, still held down.
    private static bool AnyHeld()
    {
        // Unlike Key, this checks all three slots and mouse buttons too, so a held click also
        // keeps the binds taken.
        foreach (InputName i in Taken)
            foreach (KeyCode k in new[] { GameInput.GetKeyCode(i, false, false), GameInput.GetKeyCode(i, true, false), GameInput.GetKeyCode(i, false, true) })
                if (k != KeyCode.None && Input.GetKey(k)) return true;
        return false;
    }

    // Answers false for Taken's binds while this holds them; everything else is left alone.
    internal static bool Lets(InputName input, ref bool result)
    {
        // A true return leaves the game's own answer untouched. A false return reports the bind as
        // not pressed.
        if (!Holds || Array.IndexOf(Taken, input) < 0) return true;
        result = false;
        return false;
    }
    internal static void Begin(OfficeSite s, GoPointerButton from = null)
    {
        if (s == null || s.Clerk == null) return;
        site = s;
        // Local values are kept, so Cancel puts him back relative to his parent.
        fromPos = s.Clerk.transform.localPosition; fromTurn = s.Clerk.transform.localRotation;
        // valid stays false until the first Tick aims.
        started = Time.unscaledTime; valid = false; yaw = float.NaN;
        if (from) from.Unclick();
        Notice.ShowFor(Rules.ClerkMoveHint(Name(InputName.JUMP), Name(InputName.DROP), Name(InputName.LEFT), Name(InputName.RIGHT)), 5);
    }

    // A flat, open piece of ground near the office: not a boat, an item or the office's own table,
    // not down at the sea, and within reach of the office.
    internal static bool Aim(Ray ray, out Vector3 point, out string why)
    {
        point = Vector3.zero; why = null;
        var clerk = site ? site.Clerk : null;
        // First hit by distance, skipping the clerk himself and the player.
        var hits = Physics.RaycastAll(ray, 8f, ~0, QueryTriggerInteraction.Ignore)
            .Where(h => !(clerk && h.collider.transform.IsChildOf(clerk.transform))
                     && !(Refs.charController && h.collider.transform.IsChildOf(Refs.charController.transform))
                     && !h.collider.CompareTag("Player"))
            .OrderBy(h => h.distance).ToArray();
        // The ray reaches 8 units, so nothing nearer means no spot.
        if (hits.Length == 0) { why = "nothing there"; return false; }
        var h = hits[0];
        point = h.point;
        // A normal's y under 0.7 is a slope steeper than about 45.6 degrees.
        if (h.normal.y < 0.7f) why = "not level ground";
        else if (h.collider.GetComponentInParent<BoatRefs>() || h.collider.GetComponentInParent<ItemRigidbody>() || h.collider.GetComponentInParent<ShipItem>()) why = "not on a ship or an item";
        else if (site && h.collider.transform.IsChildOf(site.transform)) why = "not on the office's table";
        else if (h.point.y < 0.3f) why = "not in the sea";
        else { var pledge = site ? LoanEntry.Pledges.Find(site.house) : null; if (!pledge || (pledge.transform.position - h.point).magnitude > 150f) why = "too far from the office"; }
        return why == null;
    }

    internal static void Tick()
    {
        if (!site)
        {
            // Keeps holding the binds after the end until their keys are let go.
            if (swallow && !AnyHeld()) swallow = false;
            return;
        }
        var clerk = site.Clerk; var cam = Camera.main;
        // Any of these gone ends the move and puts him back.
        if (!clerk || !cam || !GameState.playing || !Office.Live(site.house)) { Cancel(); return; }
        valid = Aim(new Ray(cam.transform.position, cam.transform.forward), out Vector3 p, out string why);
        if (valid)
        {
            clerk.transform.position = p;
            // Faces the player until any turn at all sets a yaw of his own.
            if (float.IsNaN(yaw))
            {
                // Height is dropped so he turns only about the vertical. Within 0.1 units (squared
                // 0.01) the direction is unreliable, so he keeps his facing.
                var d = cam.transform.position - p; d.y = 0;
                if (d.sqrMagnitude > 0.01f) clerk.transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            }
        }
        // The turn keys, held; the mouse wheel comes in through Turn.
        int dir = (Held(InputName.RIGHT) ? 1 : 0) - (Held(InputName.LEFT) ? 1 : 0);
        // The first turn starts from his current facing, so he doesn't snap.
        if (dir != 0) { if (float.IsNaN(yaw)) yaw = clerk.transform.eulerAngles.y; yaw = Rules.ClerkTurn(yaw, dir, Time.unscaledDeltaTime); }
        if (!float.IsNaN(yaw)) clerk.transform.rotation = Rules.ClerkFacing(yaw);
        // A short grace after Begin, so the press that started this doesn't also end it.
        if (Time.unscaledTime - started < 0.3f) return;
        if (Input.GetMouseButtonDown(0) || Down(InputName.JUMP))
        {
            // A bad spot only shows why; the move goes on.
            if (valid) Place(); else Notice.Show("He can't stand there: " + why);
        }
        else if (Input.GetMouseButtonDown(1) || Down(InputName.DROP)) Cancel();
    }

    // A turn from the mouse wheel, in degrees.
    internal static void Turn(float degrees)
    {
        if (!site || !site.Clerk) return;
        if (float.IsNaN(yaw)) yaw = site.Clerk.transform.eulerAngles.y;
        // Degrees / 60 stands in for the time step: a wheel turn of 120 counts as 2 s of a held
        // key, in its sign's direction.
        yaw = Rules.ClerkTurn(yaw, Math.Sign(degrees), Math.Abs(degrees) / 60f);
        site.Clerk.transform.rotation = Rules.ClerkFacing(yaw);
    }

    internal static void Place()
    {
        if (!site) return;
        site.SaveClerkSpot();
        Notice.Show("The clerk stands here now");
        Plugin.Log.LogInfo("Trade office: the " + LoanEntry.Pledges.Name(site.house) + "'s clerk moved to " + site.Clerk.transform.localPosition + ", facing " + site.Clerk.transform.eulerAngles.y.ToString("0") + " degrees (island-local).");
        // Set so that releasing the place key after a placement doesn't reach the game.
        site = null; swallow = true;
    }
    internal static void Cancel()
    {
        // Put back where he stood when this began.
        if (site && site.Clerk) { site.Clerk.transform.localPosition = fromPos; site.Clerk.transform.localRotation = fromTurn; }
        // Only an actual move swallows the keys.
        if (site) { Notice.Show("The clerk stays where he was"); swallow = true; }
        site = null;
    }
}
