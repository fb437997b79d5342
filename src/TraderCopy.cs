/*
 * A plain data holder with no methods, grouping one shown copy's object, body, renderers, sails,
 * cloths, lights, bubble and cargo state.
 */
using System.Collections.Generic;
using Crest;
using UnityEngine;

namespace EconomyOverhaul;

/// A visible copy of a trading ship and the parts of it that are driven while it is shown.
internal sealed class TraderCopy
{
    internal HullTemplate Template;
    internal GameObject Go;
    internal Rigidbody Body;
    internal Renderer[] Renderers;
    internal Behaviour[] Toggled;
    internal Cloth[] Cloths;
    internal float[] ClothVelocity, ClothAcceleration;
    internal float ClothClockSet = 1;
    internal Light[] Lights;
    internal ParticleSystem[] Flames;
    internal ReefEffectAnimUniversal[] Reefs;
    /// <summary>
    /// ReefAnimators, FlagCloths and Ropes start as empty arrays, so loops over them run zero times
    /// until set; the other arrays start null.
    /// </summary>
    internal Animator[] ReefAnimators = [];
    internal Cloth[] FlagCloths = [];
    internal RopeEffect[] Ropes = [];
    internal Sail[] Sails;
    internal Transform[] SailT;
    internal Cloth[] SailCloths;
    internal Renderer[] SailClothLooks;
    internal Collider[] Colliders;
    internal GameObject Bubble;
    internal MeshFilter HelmLook;
    internal MeshRenderer HelmRenderer;
    internal float BubbleGone;
    internal int BubbleKind;
    internal float BubbleTill;
    /// <summary>
    /// BubbleLine, like Outfit, starts at -1 rather than 0.
    /// </summary>
    internal int BubbleLine = -1;
    internal GameObject Cargo;
    internal int CargoGood;
    internal int Outfit = -1;
    internal bool Shown;
    internal bool Lit;
    internal BoatState Boat;
    internal readonly Dictionary<int, float> Ignored = new();
    /// <summary>
    /// Four separate samplers, made with the copy in a readonly array.
    /// </summary>
    internal readonly SampleHeightHelper[] Water =
        [new SampleHeightHelper(), new SampleHeightHelper(), new SampleHeightHelper(), new SampleHeightHelper()];
}
