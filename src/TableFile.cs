/*
 * Plain data holders for table rows: regions, ports, goods, office kinds, hulls with their places,
 * and houses with wharves, plus content packs that group port rows with per-key float arrays. Only
 * PortRow has logic: it tests membership in its flags array and derives a few properties from
 * those flags or from its radius. PortRow and GoodRow start some fields at -1 or NaN to mark them
 * as unset.
 */
using System;
using System.IO;
using System.Xml.Linq;

namespace EconomyOverhaul
{
    // The table's rows.

    internal sealed class RegionRow
    {
        internal int Region, Currency, Account;
        internal double Rate;
        internal string Name, Lane, Board, Coin, Ruler, Title;
        internal bool Gold, OwnRep;
    }

    internal sealed class PortRow
    {
        /// <summary>
        /// -1 marks a value that is not set, so 0 stays a valid index.
        /// </summary>
        internal int Port, Tier = -1, Region = -1, Account = -1, Island = -1;
        internal string Name, Pack, Mod;
        /// <summary>
        /// NaN marks coordinates and a radius that are not set yet.
        /// </summary>
        internal float X = float.NaN, Z = float.NaN, Radius = float.NaN;
        internal string[] Flags;
        internal Func<string, bool> ModReadBy;
        internal bool ModOn;
        /// <summary>
        /// Flags must be non-null, because Array.IndexOf throws on a null array. Matching uses
        /// default string equality, so it is exact and case-sensitive.
        /// </summary>
        internal bool Has(string flag) => Array.IndexOf(Flags, flag) >= 0;
        internal bool Vanilla => Has("vanilla");
        internal bool ModRun => Has("modrun");
        /// <summary>
        /// Only a positive radius counts as placed. NaN, zero and negative radii all give false,
        /// because comparing NaN returns false.
        /// </summary>
        internal bool Placed => Radius > 0f;
    }

    internal sealed class GoodRow
    {
        /// <summary>
        /// BuyFrom and Rep start at -1 to show they are not set.
        /// </summary>
        internal int Good, BuyFrom = -1, Rep = -1;
        /// <summary>
        /// Being nullable, Profile can tell a missing profile apart from a default one.
        /// </summary>
        internal PriceProfile? Profile;
        internal bool WaterProof, Liquid, Demand, Fragile, Cargo, CapFlow, NoSale, NoOffice, Lie;
        internal float Cap, CapitalCap, PriceCap, FragileOdds;
    }

    internal sealed class OfficeKindRow
    {
        internal string Name, Route, Group;
        internal OfficeHome Home;
        internal float Fee, Share, ShareBig;
        internal double Early, EarlyBig;
        internal int[] Hulls;
        internal int ChronosRep;
    }

    internal sealed class HullPlace
    {
        internal string Kind, Name;
        internal float[] V;
    }

    internal sealed class HullRow
    {
        internal string Key, Object, Mod, Name;
        internal int Number, Index, Class, Pool, Lantern, Units, Weight;
        internal bool Cabin;
        internal float[] Helm;
        internal float Length, Beam, Draft, Force;
        /// <summary>
        /// The list is created with the row and never replaced, so it is never null and is filled
        /// in place.
        /// </summary>
        internal readonly System.Collections.Generic.List<HullPlace> Places = new System.Collections.Generic.List<HullPlace>();
    }

    internal sealed class HouseSpot
    {
        internal string Part;
        internal int Index;
        internal float[] V;
    }

    internal sealed class WharfRow
    {
        internal string Kind, Piece, Mesh, Cleat, Lamp, Post, Rope, Path;
    }

    internal sealed class HouseRow
    {
        internal int House, Port, Region, Table;
        internal string Object, Mod, Name, Cart;
        internal WharfRow Wharf;
        /// <summary>
        /// Places and WharfPlaces are separate lists that are created once per house and filled in
        /// place.
        /// </summary>
        internal readonly System.Collections.Generic.List<HouseSpot> Places = new System.Collections.Generic.List<HouseSpot>();
        internal readonly System.Collections.Generic.List<HouseSpot> WharfPlaces = new System.Collections.Generic.List<HouseSpot>();
    }

    internal sealed class ContentPack
    {
        internal string Name;
        internal readonly System.Collections.Generic.List<PortRow> Ports = new System.Collections.Generic.List<PortRow>();
        /// <summary>
        /// Each key maps to its own float array.
        /// </summary>
        internal readonly System.Collections.Generic.Dictionary<int, float[]> Production = new System.Collections.Generic.Dictionary<int, float[]>();
    }
}
