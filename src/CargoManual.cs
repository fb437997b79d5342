/*
 * Adds a readable pamphlet item at prefab slot 646. Register clones the scroll prefab from slot 91
 * into an inactive, persistent template and writes it into the PrefabsDirectory array. A Harmony
 * postfix on ShipItemScroll.OnLoad passes every loaded scroll to Loaded, which acts on the manual
 * only and swaps its page textures for ones made by Drawn. Drawn renders each Pages entry once,
 * using TextMesh objects and a hidden orthographic camera, and caches the textures in a static
 * array. Wrap breaks each paragraph to the page width. Is, and so Loaded, does nothing until
 * Register has succeeded.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul;

// Cargo Damage Manual (prefab 646): a three-page pamphlet. Every piece of the scroll is
// the vanilla one's, except the page pictures: those are text, drawn once when the first
// manual loads, in a game font, onto a transparent page for the vanilla page material.

internal static class CargoManual
{
    internal const int ManualIndex = 646;
    /// <summary>
    /// The prefab that is cloned; Register refuses when this slot is empty or lacks a
    /// ShipItemScroll.
    /// </summary>
    internal const int ScrollIndex = 91;
    internal const int Value = 30;
    /// <summary>
    /// Pixel width and height of the render target and of each page texture; the page is 2 units
    /// high, so one unit is 1024 px.
    /// </summary>
    internal const int PageSize = 2048;
    internal const string Name = "Cargo Damage Manual";

    /// <summary>
    /// The inactive clone stored in slot 646; null until Register succeeds, and null again if
    /// registration throws.
    /// </summary>
    internal static GameObject Template;
    /// <summary>
    /// Cached page textures; stays null after a failed draw, so the next manual load tries again.
    /// </summary>
    private static Texture[] drawn;

    // The distance between two body lines, in page units (the page is 2 high).
    internal const float Pitch = 0.06640625f;
    internal const float TitleScale = 1.6f;
    internal const float Margin = 0.06f;
    internal const float TopMargin = 0.1f;

    /// <summary>
    /// Unity's bool conversion is false both for null and for a destroyed Template.
    /// </summary>
    internal static bool Registered => (bool)Template;

    internal static bool Is(ShipItem item)
    {
        return Registered && item && WoodEntry.WoodPlanks.Index(item) == ManualIndex;
    }

    // the manual is a copy of the scroll prefab, put into slot 646;
    // the prefab array is lengthened first if it is shorter
    internal static void Register(PrefabsDirectory directory)
    {
        if (Registered || !directory || directory.directory == null)
        {
            return;
        }
        GameObject[] all = directory.directory;
        // An occupied slot is refused, but an array with 646 or fewer entries is accepted and
        // lengthened below.
        if (all.Length > ManualIndex && all[ManualIndex])
        {
            Plugin.Log?.LogError($"Prefab slot {ManualIndex} is used by another mod; the {Name} is disabled.");
            return;
        }
        if (all.Length <= ScrollIndex || !all[ScrollIndex] || !all[ScrollIndex].GetComponent<ShipItemScroll>())
        {
            Plugin.Log?.LogError($"Manual scroll prefab missing; the {Name} is disabled.");
            return;
        }
        try
        {
            // Because the holder is inactive, the clone under it is inactive in the hierarchy, and
            // DontDestroyOnLoad keeps it across scene loads.
            GameObject holder = new GameObject("EconomyOverhaul manual template");
            holder.SetActive(false);              // a template is never active
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject manual = UnityEngine.Object.Instantiate(all[ScrollIndex], holder.transform, false);
            manual.name = $"{ManualIndex} cargo damage manual";
            manual.transform.localPosition = Vector3.zero;
            manual.transform.localRotation = Quaternion.identity;
            ShipItem item = manual.GetComponent<ShipItem>();
            item.amount = 3f;
            item.name = Name;
            item.value = Value;
            item.sold = false;
            manual.GetComponent<SaveablePrefab>().prefabIndex = ManualIndex;

            // The array grows to exactly 647 entries and the old entries are copied; e.g. 600
            // entries become 647, with 600–645 null. The new array is assigned back to
            // directory.directory so the game sees it.
            if (all.Length <= ManualIndex)
            {
                GameObject[] longer = new GameObject[ManualIndex + 1];
                Array.Copy(all, longer, all.Length);
                directory.directory = all = longer;
            }
            all[ManualIndex] = manual;
            // Template is set only after the slot is written, so Registered never reports a
            // half-finished registration.
            Template = manual;
            Plugin.Log?.LogInfo($"Registered the {Name} ({ManualIndex}).");
        }
        catch (Exception e)
        {
            Template = null;
            Plugin.Log?.LogError($"{Name} registration failed; it is disabled. {e}");
        }
    }

    // every manual loaded: the vanilla scroll reader, with pictures of its own
    internal static void Loaded(ShipItemScroll scroll)
    {
        if (!Is(scroll))
        {
            return;
        }
        // Null when no font is found or drawing failed; the scroll then keeps its vanilla pages.
        Texture[] pages = Drawn();
        if (pages == null)
        {
            return;
        }
        // The reader's fields are set by name: the three pictures, their count, and page 0 so
        // reading starts at the title page.
        Fields.Set(scroll, "pages", pages);
        Fields.Set(scroll, "pageCount", pages.Length);
        Fields.Set(scroll, "currentPage", 0);
        Renderer surface = Fields.Get<Renderer>(scroll, "page");
        if (surface)
        {
            // Renderer.material gives this renderer its own material instance, so only this
            // scroll's page picture changes.
            surface.material.mainTexture = pages[0];
        }
        scroll.name = Name;
        scroll.value = Value;
    }

    // the font of the economy screen's good name, or else the game's IMMORTAL font
    private static Font BookFont()
    {
        EconomyUI ui = EconomyUI.instance;
        TextMesh look = ui ? Fields.Get<TextMesh>(ui, "textGoodName") : null;
        // Uses the UI's font when it has one; otherwise searches every loaded Font, including ones
        // not in the scene, and returns null if none is called IMMORTAL.
        return look && look.font
            ? look.font
            : Resources.FindObjectsOfTypeAll<Font>().FirstOrDefault(f => f.name == "IMMORTAL");
    }

    // the pictures, cut once and kept up for the whole play session; null if they cannot be had
    private static Texture[] Drawn()
    {
        if (drawn != null)
        {
            return drawn;
        }
        Font font = BookFont();
        if (!font)
        {
            Plugin.Log?.LogWarning($"{Name}: the book font is not loaded; pages not drawn.");
            return null;
        }

        GameObject root = new GameObject("EconomyOverhaul manual pages");
        // The root is placed far below the play area, and its lines sit on layer 31, which the
        // camera's mask shows exclusively.
        root.transform.position = new Vector3(0f, -9000f, 0f);
        RenderTexture target = new RenderTexture(PageSize, PageSize, 0, RenderTextureFormat.ARGB32);
        GameObject cameraHolder = new GameObject("manual camera");
        cameraHolder.transform.SetParent(root.transform, false);
        // The camera looks along +z from 10 units in front of the lines at z 0, well inside the
        // 20-unit far plane.
        cameraHolder.transform.localPosition = new Vector3(0f, 0f, -10f);
        Camera camera = cameraHolder.AddComponent<Camera>();
        camera.enabled = false;
        camera.orthographic = true;
        // Size 1 with aspect 1 shows x and y from −1 to 1, which is the 2×2 page mapped onto the
        // 2048 px target.
        camera.orthographicSize = 1f;
        camera.aspect = 1f;
        camera.clearFlags = CameraClearFlags.SolidColor;
        // A fully transparent clear leaves only the black glyphs opaque on the page.
        camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        camera.cullingMask = int.MinValue;   // bit 31 only: nothing else of the game is here
        camera.nearClipPlane = TopMargin;
        camera.farClipPlane = 20f;
        camera.targetTexture = target;
        camera.allowHDR = false;
        camera.allowMSAA = false;

        List<Texture> pages = new List<Texture>();
        try
        {
            // Every character of every page is requested at size 64 first, so the GetCharacterInfo
            // calls in Wrap find them.
            font.RequestCharactersInTexture(string.Concat(Pages.SelectMany(p => p)), 64, FontStyle.Normal);
            // The font's line height rescaled to size 64; e.g. lineHeight 40 at fontSize 32 gives
            // 80 px.
            float charPx = font.lineHeight * 64f / Mathf.Max(1, font.fontSize);
            // Chosen so that charPx × size × TopMargin equals Pitch; with charPx 80, size =
            // 0.06640625 / 8 ≈ 0.0083.
            float size = Pitch / (charPx * TopMargin);
            // The body runs from bodyLeft −0.88 to +0.88, leaving 0.12 of the view on each side.
            float width = 1.76f;                                        // page units the body is laid across
            foreach (string[] page in Pages)
            {
                List<GameObject> made = new List<GameObject>();
                // Each created object is recorded in made so it can be destroyed once its page is
                // read back.
                TextMesh Line(string text, float x, float y, float charSize, TextAnchor anchor)
                {
                    GameObject o = new GameObject("line");
                    o.layer = 31;                                       // visible from the camera only
                    o.transform.SetParent(root.transform, false);
                    o.transform.localPosition = new Vector3(x, y, 0f);
                    TextMesh mesh = o.AddComponent<TextMesh>();
                    mesh.font = font;
                    mesh.fontSize = 64;
                    mesh.characterSize = charSize;
                    mesh.anchor = anchor;
                    mesh.alignment = TextAlignment.Left;
                    mesh.color = Color.black;
                    mesh.richText = false;
                    mesh.text = text;
                    o.GetComponent<MeshRenderer>().sharedMaterial = font.material;   // never a shader lookup
                    made.Add(o);
                    return mesh;
                }

                const float titleTop = 0.8f;
                // The title's top is at 0.8 and the first body line's top is 0.17 lower, at 0.63.
                const float firstLine = titleTop - 0.17f;
                const float bodyLeft = -0.88f;

                Line(page[0], 0f, titleTop, size * TitleScale, TextAnchor.UpperCenter);
                float y = firstLine;
                for (int i = 1; i < page.Length; ++i)
                {
                    // The page width is converted to the 64 px measuring scale: 1.76 / (0.0083 ×
                    // 0.1) ≈ 2120 px with the size above.
                    foreach (string wrapped in Wrap(font, 64, page[i], width / (size * TopMargin)))
                    {
                        Line(wrapped, bodyLeft, y, size, TextAnchor.UpperLeft);
                        y -= Pitch;
                    }
                    // An extra 0.6 of a line step separates paragraphs, on top of the step after
                    // the last wrapped line.
                    y -= Pitch * 0.6f;
                }

                // The camera is disabled, so it renders only on this explicit call, once per page.
                camera.Render();
                // The active render texture is saved and restored so ReadPixels reads the target
                // without leaving global state changed.
                RenderTexture kept = RenderTexture.active;
                RenderTexture.active = target;
                Texture2D picture = new Texture2D(PageSize, PageSize, TextureFormat.RGBA32, true)
                {
                    name = $"cargo manual page {pages.Count}",
                    wrapMode = TextureWrapMode.Clamp
                };
                picture.ReadPixels(new Rect(0, 0, PageSize, PageSize), 0, 0);
                RenderTexture.active = kept;
                // Apply(true) uploads the pixels and builds mipmaps, Compress(true) compresses at
                // high quality, and Apply(false, true) uploads again and makes the texture no
                // longer readable.
                picture.Apply(true);
                picture.Compress(true);
                picture.Apply(false, true);
                pages.Add(picture);
                // This page's lines are removed before the next page is laid out, so they don't
                // show up in its render.
                foreach (GameObject o in made)
                {
                    UnityEngine.Object.DestroyImmediate(o);
                }
                // A y below −1 means the next line's top would be under the bottom edge of the
                // camera view.
                if (y < -1f)
                {
                    Plugin.Log?.LogWarning($"{Name}: page {pages.Count} runs past the parchment ({y:F2}).");
                }
            }
            // The cache is assigned only after every page succeeds; a partial list is dropped when
            // an exception is thrown.
            drawn = pages.ToArray();
            Plugin.Log?.LogInfo($"{Name}: {drawn.Length} pages drawn in {font.name}.");
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"{Name}: the pages could not be drawn. {e}");
        }
        finally
        {
            // Runs on success and failure alike: the target is released and destroyed, and
            // destroying root also removes the camera and any leftover lines.
            camera.targetTexture = null;
            target.Release();
            UnityEngine.Object.DestroyImmediate(target);
            UnityEngine.Object.DestroyImmediate(root);
        }
        return drawn;
    }

    // whole words at a size on a page; a word longer than the width gets a line of its own
    internal static List<string> Wrap(Font font, int size, string text, float widthPx)
    {
        // Sums the glyph advances at the given size; a character the font returns no info for adds
        // 0.
        float Px(string s)
        {
            float px = 0f;
            foreach (char c in s)
            {
                if (font.GetCharacterInfo(c, out CharacterInfo info, size, FontStyle.Normal))
                {
                    px += info.advance;
                }
            }
            return px;
        }
        List<string> lines = new List<string>();
        string line = "";
        // Split(' ') yields empty words for doubled spaces; text with no words yields an empty
        // list.
        foreach (string word in text.Split(' '))
        {
            string tried = line.Length == 0 ? word : line + " " + word;
            // The first word of a line is always kept, even when wider than widthPx. With a 100 px
            // width and words of 60 px, "ab cd" measures over 100, so "ab" is emitted and "cd"
            // starts a new line.
            if (line.Length > 0 && Px(tried) > widthPx)
            {
                lines.Add(line);
                line = word;
            }
            else
            {
                line = tried;
            }
        }
        if (line.Length > 0)
        {
            lines.Add(line);
        }
        return lines;
    }

    // [0] is the page title; every other element is a paragraph, wrapped to the page width.
    internal static readonly string[][] Pages =
    {
        new[]
        {
            "Water Damage",
            "Rain wets cargo tops unless a roof, deck or canvas covers them. Bilge or sea water wets crates at about 14% of their height. Shallower water does nothing.",
            "Check “Water Damage: N%” when pointing at crates. Crates keep full price through 10% water damage. Higher damage lowers it. Above 80% is permanent ruin.",
            "Wet crates dry only uncovered, out of rain and water. They dry to 20% at best, or 50% for luxury-priced goods."
        },
        new[]
        {
            "Fragile Cargo",
            "Gems, sculptures and marble are always fragile. Tools are fragile only when a mission marks them FRAGILE.",
            "These goods take no water damage. Hard hull impacts damage every fragile crate aboard the ship you sail. Slow down near rocks, piers and ships. Come alongside gently.",
            "Check “Cargo Damage: N%” when pointing at crates. Damage lowers the price and cannot be repaired.",
            "A FRAGILE mission pays double gold only at 0% Cargo Damage. Damaged cargo pays much less. Ruined cargo also costs reputation in both mission regions."
        },
        new[]
        {
            "Canvas",
            "You spawn with an old pack that only has 2 days lifetime.",
            "Hold it. Aim at a rail, mast or nailed-down item. Press R for each tie spot. Set at least 3, then press E to set up the tarp. Dropping it first clears the spots.",
            "Canvas blocks rain and prevents drying. Bilge water still reaches cargo.",
            "Click a knot to recover the pack. To repair tarp, hold a new pack, aim at a knot and press R. This consumes the new pack.",
            "Buy packs where oakum is sold."
        }
    };
}

[HarmonyPatch(typeof(ShipItemScroll), nameof(ShipItemScroll.OnLoad))]
internal static class CargoManualLoadPatch
{
    /// <summary>
    /// Exceptions are caught so a failed page swap only logs a warning and doesn't propagate out of
    /// OnLoad.
    /// </summary>
    private static void Postfix(ShipItemScroll __instance)
    {
        try
        {
            CargoManual.Loaded(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("Cargo Damage Manual: its pages not set: " + e.Message);
        }
    }
}
