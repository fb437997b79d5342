// Stand-in for the Custom Ship Paint mod, which the plug-in finds through its plug-in in the loader's registry: its scans
// paint the game's boat textures with its own wherever they are drawn, and it keeps the textures and materials it replaced.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace CustomShipPaint
{
    [BepInPlugin("local.customshippaint", "Custom Ship Paint", "1.0.0")]
    public class CustomShipPaintPlugin : BaseUnityPlugin
    {
        /// <summary>Each of its paints, to the game's texture it replaced.</summary>
        private readonly Dictionary<Texture, Texture> _origOf = new Dictionary<Texture, Texture>();
        /// <summary>Each renderer it painted, with its materials from before its first paint.</summary>
        private readonly Dictionary<Renderer, Material[]> _origMats = new Dictionary<Renderer, Material[]>();

        /// <summary>Paints the textures of the game's boats wherever they are drawn; whether it painted any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Scan()
        {
            var boats = FindObjectsOfType<BoatRefs>(true).SelectMany(b => b.GetComponentsInChildren<Renderer>(true));
            return Paint(new HashSet<Texture>(boats.SelectMany(Textures).Where(t => !_origOf.ContainsKey(t))));
        }

        /// <summary>Paints again wherever a texture it painted over shows again; whether it painted any.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ScanOverrides()
        {
            return Paint(new HashSet<Texture>(_origOf.Values));
        }

        static IEnumerable<Texture> Textures(Renderer r)
        {
            return r.sharedMaterials.Where(m => m).SelectMany(m => m.GetTexturePropertyNames().Select(m.GetTexture)).Where(t => t);
        }

        bool Paint(HashSet<Texture> game)
        {
            bool painted = false;
            foreach (var r in FindObjectsOfType<Renderer>(true))
                foreach (var m in r.sharedMaterials.Where(m => m))
                    foreach (var name in m.GetTexturePropertyNames())
                    {
                        var texture = m.GetTexture(name);
                        if (!texture || !game.Contains(texture)) continue;
                        if (!_origMats.ContainsKey(r)) _origMats[r] = r.sharedMaterials;
                        m.SetTexture(name, PaintOf(texture));
                        painted = true;
                    }
            return painted;
        }

        /// <summary>Its paint for the game's texture, made the first time.</summary>
        Texture PaintOf(Texture game)
        {
            var paint = _origOf.FirstOrDefault(p => p.Value == game).Key;
            if (paint) return paint;
            paint = new Texture2D(game.width, game.height) { name = game.name + " (custom paint)" };
            _origOf[paint] = game;
            return paint;
        }
    }
}
