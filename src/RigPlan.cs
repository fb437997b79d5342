using System.Collections.Generic;

namespace EconomyOverhaul
{
    /// <summary>One sail of a ship's lines: prefab, mast, colour, heights, scales, texture,
    /// mirroring and an optional trim angle.</summary>
    internal sealed class RigSail
    {
        internal int Prefab, Mast, Color;
        internal float Height, Min, Max, ScaleY, ScaleZ;
        internal string Texture;                  // texture name, when one is set
        internal bool Flipped;                    // mirrored in X
        /// <summary>
        /// NaN means no trim angle is set. Test it with float.IsNaN, because NaN never equals
        /// itself.
        /// </summary>
        internal float Angle = float.NaN;         // trim angle when set
    }

    /// <summary>A sail taken over by an add-on object: the sail's index, its name and the object's name.</summary>
    internal sealed class RigModSail { internal int Index; internal string SailName, Object; }

    /// <summary>
    /// A ship's lines: the hull prefab, the colours, the options and which of them are locked,
    /// the lantern, and the sails.
    /// </summary>
    internal sealed class RigPlan
    {
        internal string Name;
        internal int Hull;
        internal int[] Colors;                    // hull colours
        internal int Lantern = -1;                // lantern; -1 none
        internal int[] Options = new int[0];      // option indices
        /// <summary>
        /// These are positions within Options, not option values. For example, Locked {0} locks
        /// Options[0].
        /// </summary>
        internal int[] Locked = new int[0];       // indices within Options that are locked
        internal readonly List<RigSail> Sails = new List<RigSail>();
        /// <summary>
        /// The names listed here refer to tables that must already be in the fleet before this plan
        /// is used.
        /// </summary>
        internal readonly List<string> Needs = new List<string>();   // decoration tables that must be in the fleet first
        internal readonly List<RigModSail> ModSails = new List<RigModSail>();   // add-on-object sails
    }
}
