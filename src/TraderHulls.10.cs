/*
 * Keeps the fixed per-hull tables and the per-ship state used to show trading ships. HullData
 * answers lookups by hull number from switch statements and dictionaries, and any hull without its
 * own case, including 90 from Hulls, gets the default branch of Draft, Size, Lanterns and Cargo. A
 * HullTemplate holds a hull's flag and sail rigs. Each TraderCopy refers to one template and
 * caches the components of one spawned ship. SailRig.At turns a side and an angle into a local
 * rotation for one sail.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    // One template per hull.
    internal sealed class HullTemplate
    {
        internal int Hull;
        internal string Plan;
        internal string Key;
        internal GameObject Root;
        internal int Lanterns;
        internal bool AllSquare;
        internal bool[] RendererOn;
        internal string Report;
        /// <summary>
        /// Flags and Sails are readonly references, so callers fill these same lists rather than
        /// replace them; MergedPaths has no such guard and can be reassigned.
        /// </summary>
        internal readonly List<FlagRig> Flags = new List<FlagRig>();
        internal readonly List<SailRig> Sails = new List<SailRig>();
        internal List<int[]> MergedPaths = new List<int[]>();
    }

    internal sealed class FlagRig
    {
        internal Transform T;
        internal int[] Path;
        internal int Drive;
        internal float Mult = 1f;
        /// <summary>
        /// Mult starts at 1 and Sail at -1, a value outside every valid list index.
        /// </summary>
        internal int Sail = -1;
    }

    // How a sail turns: Kind 0 stays at Rest, any other turns about Axis from Base.
    internal sealed class SailRig
    {
        internal int[] Path;
        internal Transform T;
        internal Quaternion Rest;
        internal Quaternion Base;
        internal int Kind;
        internal float Zero;
        internal float Closest;
        internal Vector3 Axis = Vector3.forward;
        internal Vector3 Face = Vector3.up;
        internal bool FaceFromCloth;
        internal bool Yard;
        internal int Order = -1;
        internal float Star = 1f;
        /// <summary>
        /// Lo and Hi default to -89 and 89 degrees, the same span the ranges table gives hull 10's
        /// mast; At does not clamp to them, so any limit has to be applied before calling it.
        /// </summary>
        internal float Lo = -89f;
        internal float Hi = 89f;

        internal Quaternion At(int side, float angle)
        {
            if (Kind == 0) return Rest;
            // The turn is Zero plus Star times side times angle degrees about Axis, applied in
            // Base's local frame because it multiplies on the right; for example Zero 10, Star 1,
            // side -1, angle 30 gives -20 degrees, and side 1 gives 40, so side mirrors the turn
            // around Zero.
            return Base * Quaternion.AngleAxis(Zero + Star * side * angle, Axis);
        }
    }

    internal static class HullData
    {
        internal sealed class Fit
        {
            internal string Mesh;
            internal float W;
            internal float L;
            internal bool Across;
            internal float X;
            internal float Z;
        }

        /// <summary>
        /// Eight hull numbers; 90 has no case of its own in Draft, Size, Lanterns or Cargo, and 80
        /// has no entry in fits.
        /// </summary>
        internal static readonly int[] Hulls = { 10, 20, 30, 40, 50, 70, 80, 90 };
        internal const int CabinHull = 80;

        // The draft each hull floats at.
        internal static float Draft(int hull)
        {
            // Only hull 70 returns a positive value; every other case is below zero.
            switch (hull)
            {
                case 10: return -0.57f;
                case 20: return -0.48f;
                case 30: return -0.42f;
                case 40: return -0.5f;
                case 50: return -0.44f;
                case 70: return 0.78f;
                case 80: return -0.53f;
                default: return -0.6f;
            }
        }

        /// <summary>
        /// A fixed two-component size per hull; hulls not listed, such as 90, get the default 12.9
        /// by 3.2.
        /// </summary>
        internal static Vector2 Size(int hull)
        {
            switch (hull)
            {
                case 10: return new Vector2(14.3f, 3.2f);
                case 20: return new Vector2(22.6f, 5f);
                case 30: return new Vector2(36.3f, 5.3f);
                case 40: return new Vector2(14.8f, 4.6f);
                case 50: return new Vector2(29f, 6.9f);
                case 70: return new Vector2(32.4f, 6f);
                case 80: return new Vector2(24.5f, 4.8f);
                default: return new Vector2(12.9f, 3.2f);
            }
        }

        // Where each hull's lanterns hang.
        internal static Vector3[] Lanterns(int hull)
        {
            // A new array is built on every call, so a caller may change it without affecting
            // later calls; the count differs by hull, from one for 10 and 40 up to four for 70.
            switch (hull)
            {
                case 10: return new[] { new Vector3(0f, 3.63f, 1.83f) };
                case 20: return new[] { new Vector3(0.02f, 4.41f, 4.3f), new Vector3(0.01f, 7.82f, -9.95f) };
                case 30: return new[] { new Vector3(0f, 4.3f, 2.5f), new Vector3(0f, 8.25f, -9.01f) };
                case 40: return new[] { new Vector3(0f, 3.84f, -0.44f) };
                case 50: return new[] { new Vector3(0f, 7.13f, -6.04f), new Vector3(0f, 5.34f, 6.03f) };
                case 70: return new[] { new Vector3(0f, 3.61f, -13.05f), new Vector3(0f, 3.69f, 13.04f),
                    new Vector3(0f, 8.74f, 2.64f), new Vector3(0f, 8.74f, -5.91f) };
                case 80: return new[] { new Vector3(0f, 4.49f, 11.58f), new Vector3(0f, 6.05f, 1.72f), new Vector3(0f, 5.1f, -9.7f) };
                default: return new[] { new Vector3(-0.3f, 4.73f, 3.57f), new Vector3(0f, 6.91f, -4.38f) };
            }
        }

        // Where a trader's loose cargo is put on each hull.
        internal static Vector3 Cargo(int hull)
        {
            // Hulls without a case, including 90, use the default position.
            switch (hull)
            {
                case 10: return new Vector3(0.13f, 1.07f, 0.51f);
                case 20: return new Vector3(0.86f, 1.87f, -0.03f);
                case 30: return new Vector3(-0.08f, 1.8f, 6.43f);
                case 40: return new Vector3(0.09f, 3.78f, -5.51f);
                case 50: return new Vector3(0.03f, 2.32f, 0.41f);
                case 70: return new Vector3(-0.03f, 1.19f, 10.18f);
                case 80: return new Vector3(-0.03f, 0.85f, 4.93f);
                default: return new Vector3(-0.03f, 1.19f, 1.52f);
            }
        }

        /// <summary>
        /// Shorthand so each fits row stays one call with its six values in order.
        /// </summary>
        private static Fit F(string mesh, float w, float l, bool across, float x, float z)
        {
            return new Fit { Mesh = mesh, W = w, L = l, Across = across, X = x, Z = z };
        }

        /// <summary>
        /// Each hull maps to the cargo meshes it has a placement for; a mesh name can repeat with
        /// different sizes, as long_package does, and FitOf uses the size to pick between them.
        /// </summary>
        private static readonly Dictionary<int, Fit[]> fits = new Dictionary<int, Fit[]>
        {
            { 10, new[] {
                F("huge_crate", 2.46f, 2.9f, false, 0f, -0.04f), F("logs_cargo", 1.28f, 5.1f, false, -0.21f, -0.74f),
                F("lumber", 0.68f, 3.49f, false, 0.69f, 0.47f), F("long_package", 1.07f, 1.87f, false, 0.1f, 0.48f),
                F("long_package", 1.79f, 2.15f, false, 0.14f, 0.54f) } },
            { 20, new[] {
                F("huge_crate", 2.46f, 2.9f, false, 0.92f, 0.02f), F("logs_cargo", 1.28f, 5.1f, false, 0.92f, 0.92f),
                F("lumber", 0.68f, 3.49f, false, 0.81f, 0.13f) } },
            { 30, new[] {
                F("logs_cargo", 1.28f, 5.1f, true, 0.07f, 6.49f) } },
            { 40, new[] {
                F("huge_crate", 2.46f, 2.9f, false, 0.16f, -5.46f), F("logs_cargo", 1.28f, 5.1f, false, 0.75f, -4.96f),
                F("lumber", 0.68f, 3.49f, false, 0.05f, -5.55f), F("long_package", 1.07f, 1.87f, false, 0.06f, -5.54f),
                F("long_package", 1.79f, 2.15f, false, 0.1f, -5.48f) } },
            { 50, new[] {
                F("huge_crate", 2.46f, 2.9f, true, 0.09f, 0.48f), F("logs_cargo", 1.28f, 5.1f, true, -0.02f, 0.47f),
                F("lumber", 0.68f, 3.49f, true, -0.01f, 0.37f), F("long_package", 1.07f, 1.87f, false, 0f, 0.38f),
                F("long_package", 1.79f, 2.15f, false, 0.04f, 0.44f) } },
            { 70, new[] {
                F("logs_cargo", 1.28f, 5.1f, false, 0.04f, 10.53f) } },
            { 90, new[] {
                F("huge_crate", 2.46f, 2.9f, false, 0.03f, 1.77f), F("logs_cargo", 1.28f, 5.1f, false, 0.03f, 1.47f), F("lumber", 0.68f, 3.49f, false, -0.48f, 2.07f), F("long_package", 1.07f, 1.87f, false, -0.07f, 1.49f),
                F("long_package", 1.79f, 2.15f, false, -0.03f, 1.55f) } }
        };

        // Ranges keyed "<hull> <mast>".
        private static readonly Dictionary<string, Vector2> ranges = new Dictionary<string, Vector2>
        {
            { "10 mast", new Vector2(-89, 89) }, { "20 mast", new Vector2(-5, 75) }, { "20 mast_002", new Vector2(-89, 55) },
            { "30 mast_main_0", new Vector2(-89, 60) }, { "30 mast_mizzen_1__raked", new Vector2(-89, 89) },
            { "50 mast_Back_0", new Vector2(-40, 40) }, { "70 mast_back", new Vector2(-50, 55) },
            { "70 mast_front", new Vector2(-55, 65) }, { "80 mast_front_", new Vector2(-55, 65) },
            { "80 mast_mid_0", new Vector2(-50, 70) }, { "80 mast_mizzen_0", new Vector2(-89, 89) },
            { "90 mast", new Vector2(-85, 60) }, { "90 mast_001", new Vector2(-55, 55) }
        };

        internal static bool Range(int hull, string mast, out Vector2 range)
        {
            // The key joins the hull number and mast name with one space, e.g. Range(20,
            // "mast_002") looks up "20 mast_002" and yields (-89, 55); the match is exact and
            // case-sensitive, and a miss returns false with range left at its default.
            return ranges.TryGetValue(hull + " " + mast, out range);
        }

        // The fit for a cargo mesh of that name whose size matches within 0.03 m.
        internal static Fit FitOf(int hull, string mesh, float w, float l)
        {
            Fit[] fs;
            // A hull with no fits entry, such as 80, yields null.
            if (!fits.TryGetValue(hull, out fs)) return null;
            // Both sizes must lie within 0.03 of the entry, e.g. long_package at 1.8 by 2.14 on
            // hull 10 matches the second long_package row (differences 0.01 and 0.01) and not the
            // first; with no match the result is null.
            return fs.FirstOrDefault(f => f.Mesh == mesh && Math.Abs(f.W - w) < 0.03f && Math.Abs(f.L - l) < 0.03f);
        }
    }

    internal sealed class TraderCopy
    {
        internal HullTemplate Template;
        internal GameObject Go;
        internal Rigidbody Body;
        /// <summary>
        /// Outfit and BubbleLine start at -1, outside any index.
        /// </summary>
        internal int Outfit = -1;
        internal Renderer[] Renderers;
        internal Behaviour[] Toggled;
        internal Cloth[] Cloths;
        /// <summary>
        /// ReefAnimators, FlagCloths and Ropes start as empty arrays, so they can be looped over
        /// before being filled; the other arrays stay null until assigned.
        /// </summary>
        internal Animator[] ReefAnimators = new Animator[0];
        internal float[] ClothVelocity;
        internal float[] ClothAcceleration;
        internal float ClothClockSet = 1f;
        internal Cloth[] FlagCloths = new Cloth[0];
        internal Light[] Lights;
        internal RopeEffect[] Ropes = new RopeEffect[0];
        internal ParticleSystem[] Flames;
        internal ReefEffectAnimUniversal[] Reefs;
        internal Sail[] Sails;
        internal Transform[] SailT;
        internal Cloth[] SailCloths;
        internal Renderer[] SailClothLooks;
        internal Collider[] Colliders;
        internal GameObject[] HelmParts;
        internal Renderer[] HelmRenderers;
        internal GameObject Bubble;
        internal int BubbleLine = -1;
        internal float BubbleGone;
        internal GameObject Cargo;
        internal int CargoGood;
        internal bool Shown;
        internal bool Lit;
        internal BoatState Boat;
        /// <summary>
        /// Readonly, so entries can change but the dictionary itself is never replaced.
        /// </summary>
        internal readonly Dictionary<int, float> Ignored = new Dictionary<int, float>();
        /// <summary>
        /// Four separate Crest SampleHeightHelper objects are made with each copy and, the field
        /// being readonly, kept for its whole life.
        /// </summary>
        internal readonly Crest.SampleHeightHelper[] Water = { new Crest.SampleHeightHelper(), new Crest.SampleHeightHelper(), new Crest.SampleHeightHelper(), new Crest.SampleHeightHelper() };
    }
}
