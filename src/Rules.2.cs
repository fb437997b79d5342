/*
 * Formulas for how plank and pole shapes pack into an item's health value and back, tarp wear,
 * pallet loads and their rope loops, port demand and tavern news, prices, mission rewards and
 * modifiers, warehouse restocking, trader plans, sail trim, port manoeuvring around boxes,
 * lanterns, loans, rentals, fees and cargo water damage. Callers combine most of these small
 * formulas. Some chain here, such as Quote through Price and Spread, or AdvanceCondition through
 * the rain and drying rates. The only shared state is the readonly tables at the end, and the
 * lookups depend on their order and length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace EconomyOverhaul
{
    // Pure rules of the mod: no game state is read here, every answer comes from the arguments.
    public static class Rules
    {
        public const int FixedPlanksPerPercent = 2;
        /// <summary>
        /// Digit ranges for PlankCode: 24 looks, 37 length codes (0 is the plain length, 1..36 are
        /// stepped lengths) and 15 width codes for width steps −2..12.
        /// </summary>
        public const int PlankLooks = 24;
        public const int PlankLengthCodes = 37;
        public const int PlankWidthCodes = 15;
        public const int PlankMinWidthSteps = -2;
        public const int PlankMaxWidthSteps = 12;
        /// <summary>
        /// Plain plank size and mass. PlankLength, PlankWidth and PlankMass scale from these.
        /// </summary>
        public const float PlankLength0 = 0.872f;
        public const float PlankWidth0 = 0.152f;
        public const float PlankThickness = 0.045f;
        public const float PlankMass0 = 9.375f;
        public const float PlankMinLength = 0.5f;
        public const float PlankMaxLength = 4f;
        public const float PlankLengthStep = 0.1f;
        public const float PlankWidthStep = 0.25f;
        /// <summary>
        /// Pole lengths run from 0.2 to 8 m in tenths, which stays below PoleCodeSpan, so length
        /// and diameter steps can share one health value.
        /// </summary>
        public const float PoleMin = 0.2f;
        public const float PoleMax = 8f;
        public const float PoleStep = 0.1f;
        public const float PoleShopLength = 2f;
        public const float PoleKgPerMetre = 2f;
        public const float PolePush = 1.25f;
        public const float PoleFender = 1.908f;
        public const double PoleStrip = 3.4;
        public const int PoleValue = 60;
        public const int PoleBundleCount = 4;
        public const int PoleBundleValue = 240;
        public const int PoleMaxDiameterSteps = 45;
        public const float PoleDiameterStep = 0.2f;
        public const float PoleCodeSpan = 10f;
        /// <summary>
        /// Tarps run from 0 to 100 and lose 10 per unit of clock while worn. Claims within 0.01 of
        /// the best count as tied.
        /// </summary>
        public const float TarpFullHealth = 100f;
        public const float TarpWearPerDay = 10f;
        public const float TarpTie = 0.01f;
        /// <summary>
        /// Wood shares in hundredths of lumber, lower at KiciaPort.
        /// </summary>
        public const int BundleHundredthsKicia = 10;
        public const int BundleHundredthsElsewhere = 12;
        public const int PalletHundredthsKicia = 20;
        public const int PalletHundredthsElsewhere = 24;
        public const int KiciaPort = 22;
        public const float PalletWidth = 1.45f;
        public const float PalletDepth = 1.28f;
        public const float PalletHeight = 0.25f;
        public const float PalletMass = 80f;
        public const float PalletLumber = 0.125f;
        public const int PalletValue = 750;
        public const float PalletTopBoards = 0.04f;
        public const float PalletShade = 0.85f;
        public const float RopeHalf = 0.0125f;
        public const float RopeOpening = 0.295f;
        public const float RopeBand = 0.55f;
        public const int VendorPallets = 8;
        public const int VendorPlankBundles = 12;
        public const int VendorPoleBundles = 9;
        public const int KiciaPoleBundles = 6;
        public const float PalletStep = 0.252f;
        public const float PlankBundleStep = 0.119f;
        public const float PlankBundleAcross = 0.34f;
        public const float PoleBundleStep = 0.2f;
        public const float PlankRowsZ = 1.77f;
        public const float PoleRowsZ = 2.51f;
        public const int DemandEvents = 5;
        public const int DemandExpiryDays = 30;
        public const float DemandDoneShare = 0.2f;
        public const float LastDepartureKnown = 0.4f;
        public const float TavernFoodReach = 10f;
        public const string AskButton = "What news of other captains?";
        public const string GiveButton = "Give food";
        public const string WhereButton = "And where might I find such goods?";
        public const string AgeButton = "How old is this news?";
        /// <summary>
        /// Large sentinel for levels with no cargo limit.
        /// </summary>
        public const int NoCargoLimit = 999999;
        public const float LocalProfitShare = 0.02f;
        public const float WorldProfitShare = 0.05f;
        public const float DistanceFee = 0.5f;
        public const float RewardMult = 2.5f;
        public const int MissionListCap = 30;
        public const int NoMissionsFrom = 33;
        public const int PristineRuinedRep = -50;
        public const int FragileTools = 33;
        public const float FragileChance = 0.5f;
        public const int FragileRuinedRep = -100;
        public const double WarehouseBand = 0.15;
        public const float TraderCapacity = 0.25f;
        public const double TraderShow = 3000d;
        public const double TraderHide = 3200d;
        public const double TraderNear = 1000d;
        public const string StockKey = "stock-";
        public const int OutfitAlAnkh = 0;
        public const int OutfitEmerald = 1;
        public const int OutfitAestrin = 2;
        public const int OutfitLagoon = 3;
        public const int OutfitSenna = 4;
        public const int OutfitGeneric = 5;
        public const double StormRainBorder = 0.33;
        /// <summary>
        /// Sail trim thresholds in degrees of apparent wind angle. The on/off pairs give
        /// hysteresis, and TrimHold is how long a change must stay wanted before it happens.
        /// </summary>
        public const double TrimMost = 80d;
        public const double PushLeast = 0.3;
        public const double TrimHold = 7d;
        public const double GooseOn = 170d;
        public const double GooseOff = 165d;
        public const double BraceMost = 70d;
        public const double SquareSetAt = 36d;
        public const double SquareFurlUnder = 33d;
        public const double AllSquareBraceMost = 80d;
        public const double SidePastBy = 5d;
        public const double TraderWindLow = 7d;
        public const double TraderWindHigh = 21d;
        public const double TraderStrengthLow = 0.75;
        public const double TraderStrengthHigh = 1.25;
        /// <summary>
        /// Cabin and front-deck positions on the same z axis as the stair tables.
        /// </summary>
        public const double CabinWall = 6.62;
        public const double CabinBack = 2.1;
        public const double CabinFloor = 0.87;
        public const double CabinDoorEnd = 8.4;
        public const double FrontDeckY = 1.93;
        public const double FrontDeckBack = 8.8;
        private const double FrontDeckRow0 = 8.96;
        private const double FrontDeckCell = 0.2;
        public const double CopySolidSpeed = 15d;
        public const double FurlRate = 0.15;
        public const double LegSpread = 20d;
        public const double LegRoomSpare = 3d;
        public const double StopShort = 8d;
        public const double StopEase = 20d;
        public const double WayMargin = 2d;
        public const double SingleFileSpare = 6d;
        public const double KeepRightUnder = 40d;
        public const double KeepRightEdge = 2d;
        public const double BesideGap = 3d;
        public const double LanternMastNear = 1d;
        public const double LanternMastOff = 0.4;
        public const int SinkingLevels = 2;
        public const double BottomryBoxExtra = 0.1;
        public const int RentalLevel = 3;
        public const int RentalPeriod = 20;
        public const double RentalCleanShare = 0.95;
        /// <summary>
        /// Cargo condition rates per game hour on a 0..100 scale.
        /// </summary>
        public const double ImmersionPerHour = 12.5;
        public const double RainAtImmersionRate = 8d;
        public const float RainThreshold = 0.1f;
        public const float RuinedCondition = 19.5f;
        public const float DryingCeiling = 80f;
        public const float LuxuryDryingCeiling = 50f;
        public const double ClearDayDryingPerHour = 1.4457831325301205;
        public const double ImmersionStart = 0.14;

        /// <summary>
        /// Scales planks per 1% of hull by boat price and capacity against lumber value: 3.5% of
        /// price times a tenth of capacity, divided by lumber value over 128. Example: price 1000,
        /// capacity 100, lumber 64 gives 35 × 10 / 0.5 = 700. Without a positive price and lumber
        /// value it falls back to capacity / 120, so 240 gives 2. Results below 1.5, or NaN, become
        /// 1, and the top is held at one million before the int cast.
        /// </summary>
        public static int PlanksPerPercent(int boatPrice, double capacity, double lumberValue)
        {
            double planks = boatPrice > 0 && lumberValue > 0d
                ? boatPrice * 3.5 * 0.01 * capacity * 0.1 / (lumberValue / 128d)
                : capacity / 120d;
            if (double.IsNaN(planks) || planks < 1.5) return 1;
            return (int)Math.Min(1e6, Math.Round(planks, MidpointRounding.AwayFromZero));
        }

        public static bool Caulked(double oakum, double damage, double capacity)
        {
            // Needs positive capacity and damage. The damage share is capped at 1%, so the oakum
            // asked for never exceeds 1% of capacity, and 0.01 of slack absorbs rounding. Example:
            // damage 0.05 on capacity 100 asks for oakum ≥ 0.99.
            return capacity > 0d && damage > 0d && oakum + 0.01 >= Math.Min(0.01, damage) * capacity;
        }

        public static string HullHint(double progress, double damage, int planks)
        {
            // Floors the percentage and holds it at 99 until progress reaches 1, so an unfinished
            // repair never shows 100%. The 0.0001 nudge stops 0.29 × 100 = 28.999… from flooring
            // to 28. Progress 0.505 shows 50%.
            int percent = progress >= 1d ? 100 : progress > 0d ? Math.Min(99, (int)Math.Floor(progress * 100d + 0.0001)) : 0;
            // Damage is a fraction shown as a percentage with two decimals in the invariant
            // culture, so 0.0123 prints 1.23 whatever the locale.
            return percent + "%\nShip hull damage: " + (damage * 100d).ToString("0.00", CultureInfo.InvariantCulture) + "%\nPlanks required to fix 1%: " + planks;
        }

        public static int PlankLook(bool lumber, int i, int k, int j)
        {
            // Lumber looks are offset by 8 and step by 4 per i. Other looks treat i, k and j as a
            // mixed-radix index, so i = 1, k = 1, j = 0 gives 6.
            if (lumber) return 8 + 4 * i + j;
            return 4 * i + 2 * k + j;
        }

        public static bool PlankTable(bool sold, bool nailed, bool placement, bool wallItemHeld)
        {
            // A plank table is offered only for a sold, nailed item in placement mode while no
            // wall item is held.
            return sold && nailed && placement && !wallItemHeld;
        }

        // A plank's shape packed into one number, stored where the item keeps its health.
        public static float PlankCode(PlankShape s)
        {
            // Mixed-radix packing: look is the fastest digit, then length code, then width index,
            // then the end flag. Width steps −2..12 are shifted into 0..14 by adding 15 modulo 15,
            // so −2 → 13, −1 → 14, 0 → 0. Example: look 3, length 5, width −1, no end gives 3 + 24
            // × (5 + 37 × 14) = 12555. Fields are clamped first, so an out-of-range field never
            // spills into a neighbouring digit.
            return Clamp(s.look, 0, PlankLooks - 1) + PlankLooks * (Clamp(s.length, 0, PlankLengthCodes - 1) + PlankLengthCodes *
                ((Clamp(s.width, PlankMinWidthSteps, PlankMaxWidthSteps) + PlankWidthCodes) % PlankWidthCodes + PlankWidthCodes * (s.end ? 1 : 0)));
        }

        public static PlankShape PlankDecode(double health)
        {
            // Non-finite, negative and over-range values give the default shape. The bound uses
            // width −1 because that maps to index 14, the highest width digit, so with the other
            // digits at their maxima the largest valid code is 26639.
            if (double.IsNaN(health) || double.IsInfinity(health) || health < 0d ||
                health > PlankCode(new PlankShape { look = 23, length = 36, width = -1, end = true }))
                return default(PlankShape);
            // Rounding absorbs float storage error before the digits are peeled off in the order
            // PlankCode packed them.
            int code = (int)Math.Round(health);
            int look = code % PlankLooks;
            code /= PlankLooks;
            int length = code % PlankLengthCodes;
            code /= PlankLengthCodes;
            int width = code % PlankWidthCodes;
            code /= PlankWidthCodes;
            // Indices 13 and 14 map back to −2 and −1, so 12555 decodes to look 3, length 5, width
            // −1, no end.
            return new PlankShape
            {
                look = look,
                length = length,
                width = width <= PlankMaxWidthSteps ? width : width - PlankWidthCodes,
                end = code == 1
            };
        }

        private static int Clamp(int x, int lo, int hi)
        {
            if (x < lo) return lo;
            if (x > hi) return hi;
            return x;
        }

        public static float PlankLength(int code)
        {
            // Codes 1..36 map to 0.5..4.0 m in 0.1 m steps, rounded to one decimal to shed float
            // error. Code 0 and anything out of range fall back to the plain 0.872 m.
            if (code > 0 && code < PlankLengthCodes)
                return (float)Math.Round((double)(PlankMinLength + (code - 1) * PlankLengthStep), 1);
            return PlankLength0;
        }

        public static int PlankLengthStepped(int code, int step)
        {
            // For the plain plank only the sign of step matters. For a coded length, step is added
            // and the result clamped to 1..36.
            if (step == 0) return code;
            if (code <= 0 || code >= PlankLengthCodes)
            {
                // The plain plank's length, rounded up or down to the nearest tenth.
                double metres = step > 0 ? Math.Ceiling(8.720000313354491) / 10d : Math.Floor(8.719998313354493) / 10d;
                // Converts metres back to a code. Stepping up from the plain length gives 0.9 m,
                // code 5. Stepping down gives 0.8 m, code 4.
                return (int)Math.Round((metres - PlankMinLength) / (double)PlankLengthStep) + 1;
            }
            // Clamping at 1 keeps a stepped plank from landing on code 0, which would read as the
            // plain length.
            return Clamp(code + step, 1, PlankLengthCodes - 1);
        }

        public static float PlankWidthScale(int steps)
        {
            // Each width step adds a quarter of the plain width, so −2 gives 0.5 × and 12 gives 4
            // ×.
            return 1f + PlankWidthStep * Clamp(steps, PlankMinWidthSteps, PlankMaxWidthSteps);
        }

        public static float PlankWidth(int steps)
        {
            return PlankWidth0 * PlankWidthScale(steps);
        }

        public static float PlankMass(PlankShape s)
        {
            // 0.132544 is 0.872 × 0.152, the plain plank's face, so a plain plank weighs the base
            // 9.375 kg and other planks scale with face area. Length code 16 (2.0 m) at width 0
            // weighs 9.375 × 2.0 / 0.872 ≈ 21.5 kg.
            return PlankMass0 * PlankLength(s.length) * PlankWidth(s.width) / 0.132544f;
        }

        public static bool PlankPlain(PlankShape s)
        {
            // Plain means length code 0, width 0 and no end. The look does not count.
            return s.length == 0 && s.width == 0 && !s.end;
        }

        /// <summary>
        /// Support distance of the section along the direction (side, up). For a box it is the sum
        /// of each half size times the matching absolute component. For a round section it is
        /// halfSide times the direction's length. Example: box half sizes 0.1 and 0.05 along (0.6,
        /// 0.8) give 0.06 + 0.04 = 0.1.
        /// </summary>
        public static float RestLift(float side, float up, float halfSide, float halfUp, bool round)
        {
            if (round) return halfSide * (float)Math.Sqrt((double)(side * side + up * up));
            return halfSide * Math.Abs(side) + halfUp * Math.Abs(up);
        }

        public static double PoleGrain(double d)
        {
            // Folds d back and forth over a strip 3.4 wide through Mirrored.
            return Mirrored(d, PoleStrip);
        }

        public static double Mirrored(double d, double strip)
        {
            // Triangle wave. The double modulo lands d in 0..period even when d is negative, and
            // the second half of the period is mirrored. With strip 3.4, d = 5 gives 1.8 and d =
            // −1 gives 1.0.
            double period = 2d * strip;
            double at = (d % period + period) % period;
            return at <= strip ? at : period - at;
        }

        public static double Eased(double t)
        {
            // Smoothstep on the clamped input: 0 and 1 map to themselves with zero slope, and 0.25
            // gives 0.15625.
            t = Clamp(t, 0d, 1d);
            return t * t * (3d - 2d * t);
        }

        public static float PoleBundleMass
        {
            // A shop bundle is four 2 m poles at 2 kg per metre: 16 kg.
            get { return PoleMass(PoleShopLength) * PoleBundleCount; }
        }

        public static int PoleTenths(double metres)
        {
            // Non-finite lengths become the 2 m shop length. Others are clamped to 0.2..8 m and
            // rounded to whole tenths, so 3.14 gives 31.
            if (double.IsNaN(metres) || double.IsInfinity(metres)) return (int)Math.Round(PoleShopLength * 10d);
            return (int)Math.Round(Clamp(metres, PoleMin, PoleMax) * 10d);
        }

        public static float PoleLength(double metres)
        {
            return PoleTenths(metres) / 10f;
        }

        public static float PoleMass(double metres)
        {
            return PoleLength(metres) * PoleKgPerMetre;
        }

        // A pole's health holds its length in metres plus ten for every diameter step.
        public static int PoleDiameterSteps(double health)
        {
            // Health under 10 holds only a length, so it has no diameter steps. Above that, each
            // whole ten is one step, capped at 45. Poles are at most 8 m, so the length part never
            // reaches the next ten. Health 32.5 has 3 steps.
            if (double.IsNaN(health) || double.IsInfinity(health) || health < PoleCodeSpan) return 0;
            return Clamp((int)Math.Floor(health / PoleCodeSpan), 0, PoleMaxDiameterSteps);
        }

        public static float PoleLengthOf(double health)
        {
            // Strips the diameter tens, so 32.5 gives 2.5 m.
            return PoleLength(health - PoleCodeSpan * PoleDiameterSteps(health));
        }

        public static float PoleCode(double metres, int steps)
        {
            // Inverse of the two readers above: 2.5 m with 3 steps encodes as 32.5.
            return PoleLength(metres) + PoleCodeSpan * Clamp(steps, 0, PoleMaxDiameterSteps);
        }

        public static float PoleDiameterScale(int steps)
        {
            // Each step widens the diameter by 20%, so 5 steps give 2.0 ×.
            return 1f + PoleDiameterStep * Clamp(steps, 0, PoleMaxDiameterSteps);
        }

        public static float PoleMass(double metres, int steps)
        {
            float scale = PoleDiameterScale(steps);
            // Mass grows with the square of the diameter scale. A 2 m pole of 4 kg with 5 steps
            // weighs 16 kg.
            return PoleMass(metres) * scale * scale;
        }

        public static float RepairedHealth(float tarp, float pack)
        {
            // Non-finite and negative inputs count as 0, and the sum is capped at full health 100,
            // so 70 + 50 gives 100.
            return Math.Min(TarpFullHealth, Math.Max(0f, Finite(tarp)) + Math.Max(0f, Finite(pack)));
        }

        public static float TarpHealth(float startHealth, double startClock, double now, bool wearing)
        {
            // While worn, health drops 10 per unit of clock since the start, never rising if the
            // clock runs backwards, and stays within 0..100. Starting at 80 and worn for 3 units
            // gives 50.
            return (float)Clamp(wearing ? Finite(startHealth) - TarpWearPerDay * Math.Max(0d, now - startClock) : Finite(startHealth), 0d, TarpFullHealth);
        }

        private static float Finite(float x)
        {
            if (float.IsNaN(x) || float.IsInfinity(x)) return 0f;
            return x;
        }

        public static int TearSeed(float[] sides)
        {
            int seed = 17;
            // Sides are rounded to tenths and sorted before hashing, so the seed depends on the
            // set of sides, not their order. {0.5, 0.2} → 2 then 5: 17 × 31 + 2 = 529, then 529 ×
            // 31 + 5 = 16404.
            foreach (int c in sides.Select(x => (int)Math.Round((double)(x * 10f))).OrderBy(x => x))
                seed = seed * 31 + c;
            return seed;
        }

        // Picks the healthiest claim; within the tie margin a flagged one wins, then the smaller third value.
        public static int TarpClaim(IList<(float, bool, float)> c)
        {
            // Null or empty input gives −1. Otherwise an index is always returned, because the
            // best claim itself passes the filter.
            if (c == null || c.Count == 0) return -1;
            float best = c.Max(x => x.Item1);
            int pick = -1;
            for (int i = 0; i < c.Count; i++)
            {
                // Claims more than 0.01 below the best drop out. Among the rest, a flagged claim
                // beats an unflagged one, equal flags compare the third value, and full ties keep
                // the earlier index. (50, no, 3), (49.995, yes, 7), (40, yes, 1) picks index 1.
                if (c[i].Item1 < best - TarpTie) continue;
                if (pick < 0 || (c[i].Item2 && !c[pick].Item2) || (c[i].Item2 == c[pick].Item2 && c[i].Item3 < c[pick].Item3))
                    pick = i;
            }
            return pick;
        }

        public static int WoodHundredths(bool pallet, int port)
        {
            // Port 22 takes the smaller share: 20 against 24 hundredths for pallets, 10 against 12
            // for bundles.
            if (pallet) return port == KiciaPort ? PalletHundredthsKicia : PalletHundredthsElsewhere;
            return port == KiciaPort ? BundleHundredthsKicia : BundleHundredthsElsewhere;
        }

        public static int WoodShare(int lumber, int hundredths)
        {
            // Long multiplication keeps large lumber counts from overflowing int, and the share
            // rounds up: 101 lumber at 12 hundredths is 12.12, giving 13.
            return (int)Math.Ceiling((long)lumber * (long)hundredths / 100d);
        }

        public static bool Roped(int slots, int loaded, int nailed)
        {
            // All slots must be loaded and nailed. A load with no slots is never roped.
            return slots > 0 && loaded == slots && nailed == slots;
        }

        public static (Vector3, Vector3) LoadBox(PalletLoad load)
        {
            // Each unit stands on the pallet top at 0.25 with its centre half its height above,
            // and the box is the union of these. With no slots the corners stay at +∞ and −∞,
            // which RopeLoops avoids by returning early.
            Vector3 size = LoadSize(load);
            Vector3 min = Vector3.positiveInfinity;
            Vector3 max = Vector3.negativeInfinity;
            foreach (Vector3 slot in LoadSlots(load))
            {
                Vector3 centre = slot + new Vector3(0f, PalletHeight + size.y / 2f, 0f);
                min = Vector3.Min(min, centre - size / 2f);
                max = Vector3.Max(max, centre + size / 2f);
            }
            return (min, max);
        }

        // Two loops running under the pallet and over the load, and one band around the load.
        public static List<Vector3[]> RopeLoops(PalletLoad load)
        {
            var loops = new List<Vector3[]>();
            // Loads with no slots, None included, get no rope.
            if (LoadSlots(load).Length == 0) return loops;
            var box = LoadBox(load);
            Vector3 min = box.Item1;
            Vector3 max = box.Item2;
            float half = RopeHalf;
            // The side verticals clear both the load and the pallet's half width of 0.725, plus
            // the rope radius.
            float across = Math.Max(Math.Max(-min.x, max.x), PalletWidth / 2f) + half;
            float top = max.y + half;
            // The loops pass under the pallet's top boards: 0.25 − 0.04 − 0.0125 = 0.1975.
            float bottom = PalletHeight - PalletTopBoards - half;
            // One loop at each of z = ±0.295, traced under, up, over and down.
            foreach (float z in new[] { -RopeOpening, RopeOpening })
                loops.Add(new[] { new Vector3(-across, bottom, z), new Vector3(-across, top, z), new Vector3(across, top, z), new Vector3(across, bottom, z) });
            // The band circles the load 55% of the way up. For a large crate (1.27 × 1.093 × 1.229
            // on one slot) it sits at 0.25 + 0.601 ≈ 0.851, with half sizes 0.6475 by 0.627
            // including the rope radius.
            float band = PalletHeight + (max.y - PalletHeight) * RopeBand;
            float halfX = Math.Max(-min.x, max.x) + half;
            float halfZ = Math.Max(-min.z, max.z) + half;
            loops.Add(new[] { new Vector3(-halfX, band, -halfZ), new Vector3(-halfX, band, halfZ), new Vector3(halfX, band, halfZ), new Vector3(halfX, band, -halfZ) });
            return loops;
        }

        public static PalletLoad LoadOf(string sizeDescription)
        {
            // Matching ignores case and surrounding spaces. Null and unknown text give None.
            switch ((sizeDescription ?? "").Trim().ToLowerInvariant())
            {
                case "large crate": return PalletLoad.LargeCrate;
                case "standard crate": return PalletLoad.StandardCrate;
                case "small crate": return PalletLoad.SmallCrate;
                case "large package": return PalletLoad.LargePackage;
                case "medium package": return PalletLoad.MediumPackage;
                case "standard package": return PalletLoad.StandardPackage;
                case "small package": return PalletLoad.SmallPackage;
                default: return PalletLoad.None;
            }
        }

        public static Vector3 LoadSize(PalletLoad load)
        {
            // Size of the unit that fills each slot, as x, height, z. None has zero size.
            switch (load)
            {
                case PalletLoad.LargeCrate: return new Vector3(1.27f, 1.093f, 1.229f);
                case PalletLoad.StandardCrate: return new Vector3(0.71f, 1.029f, 1.27f);
                case PalletLoad.SmallCrate: return new Vector3(0.462f, 1.056f, 0.626f);
                case PalletLoad.LargePackage: return new Vector3(1.436f, 0.968f, 1.46f);
                case PalletLoad.MediumPackage: return new Vector3(0.698f, 1.016f, 1.216f);
                case PalletLoad.StandardPackage: return new Vector3(1.866f, 1.066f, 0.606f);
                case PalletLoad.SmallPackage: return new Vector3(1.466f, 1.066f, 0.406f);
                default: return Vector3.zero;
            }
        }

        public static Vector3[] LoadSlots(PalletLoad load)
        {
            // Slot offsets from the pallet centre on the floor plane. Each slot holds one unit of
            // LoadSize.
            switch (load)
            {
                case PalletLoad.LargeCrate:
                case PalletLoad.LargePackage:
                    return new[] { Vector3.zero };
                case PalletLoad.StandardCrate:
                    return new[] { new Vector3(-0.36f, 0f, 0f), new Vector3(0.36f, 0f, 0f) };
                case PalletLoad.SmallCrate:
                    // Small crates stand in three columns of two rows: six slots.
                    return new[] { -0.478f, 0f, 0.478f }
                        .SelectMany(x => new[] { new Vector3(x, 0f, -0.32f), new Vector3(x, 0f, 0.32f) })
                        .ToArray();
                case PalletLoad.MediumPackage:
                    return new[] { new Vector3(-0.352f, 0f, 0f), new Vector3(0.352f, 0f, 0f) };
                case PalletLoad.StandardPackage:
                    return new[] { new Vector3(0f, 0f, -0.31f), new Vector3(0f, 0f, 0.31f) };
                case PalletLoad.SmallPackage:
                    return new[] { new Vector3(0f, 0f, -0.42f), Vector3.zero, new Vector3(0f, 0f, 0.42f) };
                default:
                    return new Vector3[0];
            }
        }

        // Which wanted axes take the model's z and y axes.
        public static (int, int) LoadAxes(Vector3 size, Vector3 want)
        {
            int[] best = null;
            float bestMiss = float.MaxValue;
            // Tries all six permutations, each assigning a size axis to the wanted x, y and z, and
            // keeps the one with the least summed mismatch. Among equally good permutations, the
            // first in this list wins.
            foreach (int[] order in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } })
            {
                float miss = Math.Abs(size[order[0]] - want.x) + Math.Abs(size[order[1]] - want.y) + Math.Abs(size[order[2]] - want.z);
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    best = order;
                }
            }
            // Returns which wanted axis (0 x, 1 y, 2 z) received size axis 2 and which received
            // size axis 1. Size (1, 2, 3) against want (3, 1, 2) matches exactly with order {2, 0,
            // 1}, giving (0, 2).
            return (Array.IndexOf(best, 2), Array.IndexOf(best, 1));
        }

        public static int PoleBundlesAt(bool shared)
        {
            // Shared stalls hold 6 pole bundles, others 9.
            return shared ? KiciaPoleBundles : VendorPoleBundles;
        }

        public static int PoleColumnsAt(bool shared)
        {
            return 3;
        }

        public static bool DemandPort(int port)
        {
            // Ports 33, 21, 7 and 8 never host demand events.
            return port != 33 && port != 21 && port != 7 && port != 8;
        }

        public static bool DemandGood(int good)
        {
            // Goods must lie in 2..63 and not be one of the six excluded ids.
            return good > 1 && good < 64 && good != 45 && good != 51 && good != 32 && good != 33 && good != 46 && good != 52;
        }

        public static bool DemandFits(float production, float supply, float cap)
        {
            // Qualifies only a non-producing port whose supply is below 1 but still above −cap.
            return production <= 0f && supply < 1f && supply > DemandTarget(cap);
        }

        public static bool DemandProducer(float production)
        {
            return production > 0f;
        }

        public static float DemandTarget(float cap)
        {
            // Demand aims for supply of −cap. ProducerTarget aims for at least cap and keeps any
            // larger surplus.
            return -cap;
        }

        public static float ProducerTarget(float cap, float supply)
        {
            return Math.Max(supply, cap);
        }

        public static float DemandDone(float cap)
        {
            // Demand counts as met once supply rises above −20% of cap, so cap 100 gives −20.
            return -DemandDoneShare * cap;
        }

        public static bool DemandComplete(float supply, float cap)
        {
            return supply > DemandDone(cap);
        }

        public static bool DemandExpired(int startDay, int day)
        {
            // An event expires on the 30th day after its start day.
            return day - startDay >= DemandExpiryDays;
        }

        public static int DemandNeed(float supply, int inFlight, float cap)
        {
            // Units still needed to lift supply above the done mark, minus those already on their
            // way, never below 0. Cap 100, supply −50, 5 in flight: −20 − (−50) = 30, plus 1 = 31,
            // minus 5 = 26.
            if (DemandComplete(supply, cap)) return 0;
            return Math.Max(0, (int)Math.Floor((double)(DemandDone(cap) - supply)) + 1 - inFlight);
        }

        public static bool KnowsLastDeparture(float roll)
        {
            // A roll below 0.4 means the speaker knows when the last ship left.
            return roll < LastDepartureKnown;
        }

        public static bool DemandFetch(int need, int unitsHeadingThere)
        {
            return need > unitsHeadingThere;
        }

        public static bool DemandReported(int reportDay, float reportSupply, int startDay, float reportCap)
        {
            // A report counts when it is dated on or after the event's start and still shows the
            // demand unmet.
            return reportDay >= startDay && !DemandComplete(reportSupply, reportCap);
        }

        public static bool ProducerReported(int reportDay, float reportSupply, int startDay, float reportCap, int tier)
        {
            // A producer report counts while supply is at least 1 minus the tier's purchase
            // deficit. Cap 150 at tier 2 allows supply down to 1 − 8 = −7.
            return reportDay >= startDay && reportSupply >= 1 - PurchaseDeficit(reportCap, tier);
        }

        public static string FoodLine(string food)
        {
            return "Talk of other captains, is it? That's hungry work. Fetch us a plate of " + food + " and I'll tell you what I hear.";
        }

        public static string When(int days)
        {
            // Zero and negative day counts both read as today.
            if (days <= 0) return "this very day";
            if (days == 1) return "but a day ago";
            return days + " days ago";
        }

        public static string Ruler(int region)
        {
            // Regions 0 and 1 have their own titles; any other region gets King.
            switch (region)
            {
                case 0: return "Sultan";
                case 1: return "Trade Prince";
            }
            return "King";
        }

        public static string NewsLine(int kind, bool local, int variant, string port, string good, string region, int days, string ruler = "Sultan")
        {
            // Kind 0 picks demand lines, kind 1 producer lines, and any other kind the age lines.
            // local chooses between the home-port and foreign wording.
            string[] lines = kind == 0 ? (local ? LocalDemand : ForeignDemand)
                : kind == 1 ? (local ? LocalProducer : ForeignProducer)
                : Age;
            // The double modulo wraps negative variants too, so −1 with three lines picks the
            // last. Placeholders: {0} port, {1} good, {2} region, {3} the When phrase, {4} ruler.
            return string.Format(lines[(variant % lines.Length + lines.Length) % lines.Length], port, good, region, When(days), ruler);
        }

        public static int PickNews(IList<(int, bool, double)> events, ICollection<int> heard)
        {
            // Prefers events whose first value is not in heard. When all have been heard it picks
            // from the full list again. It returns −1 only when events is empty.
            int pick = BestEvent(events.Where(e => !heard.Contains(e.Item1)));
            return pick < 0 ? BestEvent(events) : pick;
        }

        public static string Wrap(string text, int width = 33)
        {
            var wrapped = new StringBuilder();
            int column = 0;
            // Greedy wrap: a word starts a new line when it and its separating space would pass
            // width. A word longer than width still gets a line to itself. Splitting on single
            // spaces turns runs of spaces into empty words. At width 10, 'one two three' becomes
            // 'one two\nthree'.
            foreach (string word in text.Split(' '))
            {
                if (column > 0 && column + word.Length + 1 > width)
                {
                    wrapped.Append('\n');
                    column = 0;
                }
                else if (column > 0)
                {
                    wrapped.Append(' ');
                    column++;
                }
                wrapped.Append(word);
                column += word.Length;
            }
            return wrapped.ToString();
        }

        public static bool EnsureOwnReport(PriceReport[] known, int self)
        {
            // Creates the caller's own entry only when the index is valid and the slot is empty.
            // True means a report was added; false leaves the array untouched.
            if (known == null || self < 0 || self >= known.Length || known[self] != null) return false;
            known[self] = new PriceReport();
            return true;
        }

        public static int PurchaseDeficit(double cap, int tier)
        {
            // Tiers outside 1..4 allow no deficit. Tier 1 allows 10% of cap, tier 2 5%, and tiers
            // 3 and 4 2%, rounded half away from zero. The checked cast throws OverflowException
            // when the result falls outside int.
            if (tier < 1 || tier > 4) return 0;
            double share = tier == 1 ? 0.1 : tier == 2 ? 0.05 : 0.02;
            return checked((int)Math.Round(cap * share, MidpointRounding.AwayFromZero));
        }

        public static bool PurchaseOriginAllowed(int port, int good)
        {
            // Good 64 may only be bought at port 33; every other good may be bought anywhere.
            return good != 64 || port == 33;
        }

        public static double FlowFactor(double supply, double production, double cap, bool saffron, double productionDeficitLimit)
        {
            // room falls from 1 at zero supply to 0 once |supply| reaches cap. Cap 100 and supply
            // 50 give 0.5, or 0.25 once squared.
            double room = Clamp(1d - Math.Abs(supply) / cap, 0d, 1d);
            // Saffron, and producers in surplus, slow with room squared.
            if (saffron) return room * room;
            if (production > 0d)
            {
                if (supply >= 0d) return room * room;
                // A producer in deficit flows faster, between 1 and 2 as the deficit nears the
                // limit. A non-positive limit goes straight to 2. Supply −30 with limit 60 gives
                // 1.5.
                return 1d + (productionDeficitLimit > 0d ? Clamp(-supply / productionDeficitLimit, 0d, 1d) : 1d);
            }
            // Non-producers flow freely in surplus and slow with room squared in deficit.
            return supply >= 0d ? 1d : room * room;
        }

        public static double Price(double value, double supply, double cap, double surplus, double deficit, int good = 0)
        {
            // Goods with a price profile use PriceCurves' multipliers and shift the price in float
            // by 1 − (√(1 − response))². Other goods use the linear formula with to-even rounding.
            // Without a profile, value 100, surplus 0.5 and response 0.4 at positive supply give
            // 100 × 0.8 = 80.
            double response = PriceCurves.Response(supply, cap, good);
            if (PriceCurves.TryProfile(good, out _))
            {
                surplus = PriceCurves.SurplusMultiplier((float)surplus, good);
                deficit = PriceCurves.DeficitMultiplier((float)deficit, good);
                float root = (float)Math.Sqrt(1d - response);
                float shift = 1f - root * root;
                // Surplus pulls the price down and deficit pushes it up by the same shifted
                // amount.
                float signed = supply >= 0d ? shift : -shift;
                return Round((float)value - (float)value * (float)(supply >= 0d ? surplus : deficit) * signed);
            }
            return Math.Round(value * (supply >= 0d ? 1d - surplus * response : 1d + deficit * response), MidpointRounding.ToEven);
        }

        public static double Spread(double price)
        {
            // Half a percent at prices of 1000 or less, shrinking linearly to 0.01% at 30000 and
            // above. A price of 15500 gives 0.00255.
            return 0.005 - 0.0049 * Clamp((price - 1000d) / 29000d, 0d, 1d);
        }

        public static int Quote(double value, double supply, double cap, double surplus, double deficit, bool buy, int good = 0)
        {
            double price = Price(value, supply, cap, surplus, deficit, good);
            // Buyers pay the price plus the spread and sellers get the price minus it. A price of
            // 1000 quotes 1005 to buy and 995 to sell.
            return Round(price * (1d + (buy ? 1 : -1) * Spread(price)));
        }

        public static int[] MigrationSales(int[] warehouse, int stockLength)
        {
            // Keeps ids from 1 to stockLength − 1, dropping zero, negatives and ids out of range.
            // Null gives an empty array.
            return (warehouse ?? new int[0]).Where(g => g > 0 && g < stockLength).ToArray();
        }

        public static MissionCategory Category(int good)
        {
            // Goods with no price profile get no mission category. Any profile other than the
            // three named maps to Luxury.
            if (!PriceCurves.TryProfile(good, out PriceProfile profile)) return MissionCategory.None;
            switch (profile)
            {
                case PriceProfile.Staple: return MissionCategory.Staple;
                case PriceProfile.ConsumerGoods: return MissionCategory.ConsumerGoods;
                case PriceProfile.Industrial: return MissionCategory.Industrial;
                default: return MissionCategory.Luxury;
            }
        }

        public static string CategoryName(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return "Luxury";
                case MissionCategory.Industrial: return "Industrial";
                case MissionCategory.ConsumerGoods: return "Consumer goods";
                case MissionCategory.Staple: return "Staple";
            }
            return "";
        }

        public static int CategoryRep(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 2;
                case MissionCategory.Industrial: return 1;
            }
            return 0;
        }

        /// <summary>
        /// Luxury pays the largest gold multiplier and staples the smallest; a category not listed
        /// gets 1.
        /// </summary>
        public static float CategoryGold(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 2f;
                case MissionCategory.Industrial: return 1.5f;
                case MissionCategory.ConsumerGoods: return 1.25f;
                case MissionCategory.Staple: return 1.1f;
            }
            return 1f;
        }

        /// <summary>
        /// Reputation runs opposite to gold: 0.7 for luxury up to 1.3 for staples.
        /// </summary>
        public static float CategoryReputation(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 0.7f;
                case MissionCategory.Industrial: return 0.9f;
                case MissionCategory.ConsumerGoods: return 1.1f;
                case MissionCategory.Staple: return 1.3f;
            }
            return 1f;
        }

        /// <summary>
        /// Only staples (1.5) and consumer goods (1.1) raise distance pay.
        /// </summary>
        public static float CategoryDistance(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.ConsumerGoods: return 1.1f;
                case MissionCategory.Staple: return 1.5f;
            }
            return 1f;
        }

        public static float CategoryCargo(MissionCategory c)
        {
            // Staples and consumer goods double the cargo table before MissionCargo adds
            // CategoryCargoOffset.
            return c == MissionCategory.Staple || c == MissionCategory.ConsumerGoods ? 2 : 1;
        }

        public static int CategoryCargoOffset(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return -1;
                case MissionCategory.ConsumerGoods: return -3;
                case MissionCategory.Staple: return -2;
            }
            return 0;
        }

        public static int CapacityAward(MissionCategory c, bool world, bool origin)
        {
            // World missions double the award. Industrial goods award more away from their origin
            // and luxury goods more at it, so an industrial world mission not from origin gives 3
            // × 2 = 6. Uncategorised goods return straight from the default branch with 6, 2, 3 or
            // 1.
            int award;
            switch (c)
            {
                case MissionCategory.Staple:
                    award = 3;
                    break;
                case MissionCategory.ConsumerGoods:
                    award = 2;
                    break;
                case MissionCategory.Industrial:
                    award = origin ? 1 : 3;
                    break;
                case MissionCategory.Luxury:
                    award = origin ? 3 : 1;
                    break;
                default:
                    if (origin) return world ? 6 : 2;
                    return world ? 3 : 1;
            }
            return world ? 2 * award : award;
        }

        public static int CargoTable(int level)
        {
            // Levels up to 5 allow 3..8 units, with negative levels counting as 0. Levels 6..8
            // allow 9..11, and level 9 or more lifts the limit.
            if (level < 6) return Math.Max(0, level) + 3;
            switch (level)
            {
                case 6: return 9;
                case 7: return 10;
                case 8: return 11;
            }
            return NoCargoLimit;
        }

        public static int MissionCargo(int level, MissionCategory c)
        {
            int table = CargoTable(level);
            // The no-limit sentinel passes through instead of being scaled.
            if (table == NoCargoLimit) return NoCargoLimit;
            // Flooring table × factor + 0.5 rounds half up, then the category offset applies,
            // never going below 1. Level 2 staple: 5 × 2 = 10, minus 2 = 8. Level 0 consumer
            // goods: 6 − 3 = 3. Level 0 luxury: 3 − 1 = 2.
            return Math.Max(1, (int)Math.Floor((double)table * (double)CategoryCargo(c) + 0.5) + CategoryCargoOffset(c));
        }

        public static float MissionGold(float profit, float distance, bool ocean, MissionCategory c)
        {
            // A share of profit (5% ocean, 2% local) plus half the distance weighted by category,
            // all times 2.5 and the category's gold multiplier. Ocean staple with profit 1000 over
            // distance 200: (50 + 200 × 0.5 × 1.5) × 2.5 × 1.1 = 550.
            return (profit * (ocean ? WorldProfitShare : LocalProfitShare) + distance * DistanceFee * CategoryDistance(c)) * RewardMult * CategoryGold(c);
        }

        public static bool MissionWorthwhile(float profit, float distance)
        {
            // Worth offering only when profit covers half the distance.
            return distance * DistanceFee <= profit;
        }

        public static int MissionTotal(float unitProfit, int count, float distance, bool ocean, MissionCategory c)
        {
            if (count <= 0) return 0;
            // Integer division rounds the total down to a multiple of count, so every unit pays
            // the same whole amount: 553 for 10 units becomes 550.
            return Mathf.RoundToInt(MissionGold(unitProfit * count, distance, ocean, c)) / count * count;
        }

        public static int MaxMissions(int level)
        {
            // Two missions at level 0, one more per level, reaching five at level 3.
            return Math.Min(5, Math.Max(0, level) + 2);
        }

        // Mail is always kept; cargo offers only up to the cap, in order.
        public static bool[] KeepOffers(bool[] mail, int cap)
        {
            int cargo = 0;
            // The counter advances only for cargo entries, because || skips it when the entry is
            // mail, and ToArray runs the lambda in order. Mail [no, yes, no, no] with cap 2 keeps
            // [yes, yes, yes, no].
            return mail.Select(m => m || cargo++ < cap).ToArray();
        }

        public static bool[] KeepOffersByPay(float[] pay, bool[] mail, int cap)
        {
            // Sorts indices by pay, highest first, with equal pay keeping input order. It then
            // applies KeepOffers in that order and writes each verdict back to its original
            // position, so the cap keeps the best-paid cargo.
            int[] order = Enumerable.Range(0, pay.Length).OrderByDescending(i => pay[i]).ToArray();
            bool[] kept = KeepOffers(order.Select(i => mail[i]).ToArray(), cap);
            bool[] keep = new bool[pay.Length];
            for (int i = 0; i < order.Length; i++)
                keep[order[i]] = kept[i];
            return keep;
        }

        public static bool[] KeepAfterAccept(int[] counts, int stock)
        {
            // An offer survives only while its count is positive and stock still covers it.
            return counts.Select(c => c > 0 && c <= stock).ToArray();
        }

        public static string ModifierPrefix(MissionModifier m)
        {
            // Flags print in the fixed order Bulk, Pristine, Rush, each followed by a space.
            // Fragile adds no prefix.
            return ((m & MissionModifier.Bulk) != 0 ? "Bulk " : "") + ((m & MissionModifier.Pristine) != 0 ? "Pristine " : "") + ((m & MissionModifier.Rush) != 0 ? "Rush " : "");
        }

        public static int BulkGold(int normalTotal, int normalCount, int bulkCount)
        {
            // Scales the per-unit pay, found by integer division, to the bulk count; 550 for 10
            // units becomes 1100 for 20. With no normal count the total is returned unchanged.
            if (normalCount <= 0) return normalTotal;
            return normalTotal / normalCount * bulkCount;
        }

        public static int ModifierGold(MissionModifier m)
        {
            // Each flag doubles the gold, so all four together multiply it by 16.
            return ((m & MissionModifier.Bulk) != 0 ? 2 : 1) * ((m & MissionModifier.Pristine) != 0 ? 2 : 1) *
                ((m & MissionModifier.Rush) != 0 ? 2 : 1) * ((m & MissionModifier.Fragile) != 0 ? 2 : 1);
        }

        public static int ModifierCapacity(MissionCategory c, MissionModifier m, bool origin)
        {
            // Bulk adds 3. Rush adds 4 only for industrial goods away from origin or luxury goods
            // at origin.
            return ((m & MissionModifier.Bulk) != 0 ? 3 : 0) +
                ((m & MissionModifier.Rush) != 0 && (c == MissionCategory.Industrial && !origin || c == MissionCategory.Luxury && origin) ? 4 : 0);
        }

        public static float RushKnots(MissionCategory c)
        {
            return c == MissionCategory.Luxury ? 8f : 7.5f;
        }

        public static int RushDays(float missionDistance, float knots, float realDaySeconds)
        {
            // Divides a tenth of the distance by kilometres covered per real day at the given
            // knots, with 1.852 km per nautical mile. 2000 at 7.5 knots with 1800-second days: 200
            // / (13.89 × 0.5) ≈ 28.8 → 29 days.
            return Mathf.RoundToInt(missionDistance / 10f / (knots * 1.852f * realDaySeconds / 3600f));
        }

        public static int WaterHintPercent(float health)
        {
            // Missing health as a whole percent, so health 72.4 shows 28.
            return Mathf.RoundToInt(TarpFullHealth - Mathf.Clamp(health, 0f, TarpFullHealth));
        }

        public static bool BulkDoubles(int normalCount, int stock)
        {
            // Bulk needs stock for at least twice the normal count.
            return normalCount > 0 && stock >= 2 * normalCount;
        }

        public static MissionModifier[] RollModifiers(MissionCategory[] categories, bool[] damageable, int level, Func<double> roll, bool[] doublable = null)
        {
            var result = new MissionModifier[categories.Length];
            // Below level 3 there are no modifiers. Level 3 gives each modifier a 50% chance, and
            // level 4 and up applies it whenever a candidate exists. The order of the roll() calls
            // below is fixed, so a repeatable roll gives a repeatable result.
            if (level < 3) return result;
            bool always = level >= 4;

            int[] Of(MissionCategory c, bool pristine) =>
                Enumerable.Range(0, categories.Length).Where(i => categories[i] == c && (!pristine || damageable[i])).ToArray();
            // Scaling the roll by the count picks uniformly, and the Min guards a roll of exactly
            // 1.
            int Pick(int[] from) => from[Math.Min(from.Length - 1, (int)(roll() * from.Length))];
            void Maybe(int[] from, MissionModifier m)
            {
                if (from.Length != 0 && (always || roll() < 0.5))
                    result[Pick(from)] |= m;
            }

            // Bulk goes to a staple (only doublable ones when that array is given), Pristine to a
            // damageable consumer good, and Rush to an industrial good.
            Maybe(Of(MissionCategory.Staple, false).Where(i => doublable == null || doublable[i]).ToArray(), MissionModifier.Bulk);
            Maybe(Of(MissionCategory.ConsumerGoods, true), MissionModifier.Pristine);
            Maybe(Of(MissionCategory.Industrial, false), MissionModifier.Rush);
            int[] luxury = Of(MissionCategory.Luxury, false);
            int[] damageableLuxury = Of(MissionCategory.Luxury, true);
            // At level 3, luxury goods get independent Pristine and Rush chances, possibly on
            // different goods.
            if (!always)
            {
                Maybe(damageableLuxury, MissionModifier.Pristine);
                Maybe(luxury, MissionModifier.Rush);
                return result;
            }
            // From level 4 luxury always gets Rush, and gets Pristine only when a damageable
            // luxury good exists.
            if (luxury.Length == 0) return result;
            if (damageableLuxury.Length == 0)
            {
                result[Pick(luxury)] |= MissionModifier.Rush;
                return result;
            }
            int pristineAt = Pick(damageableLuxury);
            result[pristineAt] |= MissionModifier.Pristine;
            int[] others = luxury.Where(i => i != pristineAt).ToArray();
            // Rush lands on the pristine good on a roll under 0.5, or when that good is the only
            // luxury; otherwise it goes to another luxury good.
            result[roll() < 0.5 || others.Length == 0 ? pristineAt : Pick(others)] |= MissionModifier.Rush;
            return result;
        }

        public static bool FragileGood(int good)
        {
            return good == 20 || good == 34 || good == 55;
        }

        public static float FragileDamage(float impact, float hullAdded)
        {
            // Each unit of added hull damage counts 250 on the 0..100 scale, so impact 10 with
            // hull 0.1 gives 35.
            return Math.Min(TarpFullHealth, Math.Max(0f, impact) + Math.Max(0f, hullAdded) * 250f);
        }

        public static int DamagePercent(float impact)
        {
            return Mathf.RoundToInt(Mathf.Clamp(impact, 0f, TarpFullHealth));
        }

        public static float IntactFactor(float impact)
        {
            // Impact 30 leaves 0.7 of the value.
            return (TarpFullHealth - Mathf.Clamp(impact, 0f, TarpFullHealth)) / TarpFullHealth;
        }

        public static int WarehouseCapacity(float portCapacity)
        {
            // Port capacity rounded half away from zero, at least 1, plus a flat 100, so 49.5
            // gives 150.
            return Math.Max(1, (int)Math.Round((double)portCapacity, MidpointRounding.AwayFromZero)) + 100;
        }

        public static int PrefillSlots(int capacity)
        {
            // Prefill covers 80%, rounded half away from zero, so 101 gives 81.
            return (int)Math.Round(capacity * 0.8, MidpointRounding.AwayFromZero);
        }

        public static bool WarehouseGood(int good, float[] production)
        {
            // A good qualifies when its index is in range, this port produces it, and it has a
            // mission category.
            return good > 0 && good < production.Length && production[good] > 0f && Category(good) != MissionCategory.None;
        }

        // The good the warehouse restocks next: the emptiest one well under its share, else a weighted
        // pick among those not yet over it.
        public static int WarehousePick(int[] counts, float[] production, bool[] stocked, int capacity, double roll)
        {
            // Only indices present in all three arrays are considered, and index 0 is skipped. A
            // good's share of capacity is its production over total production, times capacity.
            // Total includes eligible goods that are not stocked.
            int goods = Math.Min(production.Length, Math.Min(counts.Length, stocked.Length));
            double total = 0d;
            for (int i = 1; i < goods; i++)
                if (WarehouseGood(i, production)) total += production[i];
            if (total <= 0d) return 0;

            int lowest = 0;
            int last = 0;
            double lowestFill = double.MaxValue;
            double open = 0d;
            bool any = false;
            for (int i = 1; i < goods; i++)
            {
                if (!WarehouseGood(i, production) || !stocked[i]) continue;
                any = true;
                // fill is the count over the good's share. With goods 1 and 2 producing 3 and 1
                // and capacity 100, the shares are 75 and 25, so counts 70 and 20 fill 0.93 and
                // 0.8.
                double fill = counts[i] / (production[i] / total * capacity);
                // The most under-filled good below 85% is returned outright; in the example above
                // that is good 2.
                if (fill < 0.85 && fill < lowestFill)
                {
                    lowest = i;
                    lowestFill = fill;
                }
                // Goods under 115% join the weighted pool, and last remembers the final one as a
                // fallback.
                if (fill < 1.15)
                {
                    open += production[i];
                    last = i;
                }
            }
            if (!any) return 0;
            if (lowest > 0) return lowest;
            // 0 means no eligible good is stocked; −1 means every stocked good is at or above
            // 115%.
            if (open <= 0d) return -1;

            // Walks the open goods, subtracting production until the roll runs out. Counts 70 and
            // 24 leave both goods open with 4 in total; roll 0.5 gives 2, and subtracting 3 drops
            // below zero at good 1. last covers a roll of 1 and rounding leftovers.
            double left = roll * open;
            for (int i = 1; i < goods; i++)
            {
                if (!WarehouseGood(i, production) || !stocked[i] || counts[i] / (production[i] / total * capacity) >= 1.15) continue;
                left -= production[i];
                if (left < 0d) return i;
            }
            return last;
        }

        public static int BookTier(string group)
        {
            // Unknown groups get int.MaxValue, a tier that only a reputation of int.MaxValue
            // meets.
            switch (group)
            {
                case "small":
                    return 1;
                case "small2":
                case "medium":
                case "heavy":
                case "shuttle":
                    return 2;
                case "small3":
                case "heavy2":
                case "regional":
                case "happy":
                    return 3;
                case "independent":
                    return 4;
                case "chronos":
                    return 5;
            }
            return int.MaxValue;
        }

        public static bool BookUnlocked(string group, int home, int[] reps)
        {
            // The happy group opens once any region reaches reputation 3.
            if (group == "happy")
            {
                foreach (int rep in reps)
                    if (rep >= BookTier(group)) return true;
                return false;
            }
            // The independent group uses home as a count: more regions than home must be at
            // reputation 4 or higher, so home 1 needs two. A negative home never opens it.
            if (group == "independent")
            {
                int high = 0;
                foreach (int rep in reps)
                    if (rep >= 4) high++;
                return home >= 0 && high > home;
            }
            // Every other group checks the home region's reputation against its tier; an
            // out-of-range home fails.
            return home >= 0 && home < reps.Length && reps[home] >= BookTier(group);
        }

        public static bool BookReleases(int portLevel)
        {
            return portLevel > 0;
        }

        public static bool LevelRose(int[] before, int[] now)
        {
            // Compares only the positions both arrays share. Null on either side counts as no
            // rise.
            if (before == null || now == null) return false;
            for (int i = 0; i < Math.Min(before.Length, now.Length); i++)
                if (now[i] > before[i]) return true;
            return false;
        }

        public static bool BookCovers(string fg, int fh, string eg, int eh)
        {
            // When fg is "happy", any eg with tier 3 or more is covered, unknown groups included.
            // When fg is "independent", eg must be "independent" with eh at least fh, or fh must
            // be 0 and eg "chronos". Otherwise an eg of "happy" or "independent" is never covered,
            // and the rest need fh equal to eh and eg's tier at or above fg's.
            if (fg == "happy") return BookTier(eg) >= BookTier(fg);
            if (fg == "independent") return eg == "independent" && eh >= fh || fh == 0 && eg == "chronos";
            if (eg == "happy" || eg == "independent") return false;
            return fh == eh && BookTier(fg) <= BookTier(eg);
        }

        public static bool RumorAccepted(int drink)
        {
            // Drinks 2..13 except 9 buy a rumour. Drinks 2..8 reveal the boat type, and 2..4 also
            // the load size.
            return drink >= 2 && drink <= 13 && drink != 9;
        }

        public static bool RumorBoatType(int drink)
        {
            return drink >= 2 && drink <= 8;
        }

        public static bool RumorLoadSize(int drink)
        {
            return drink >= 2 && drink <= 4;
        }

        public static bool ValidRoute(string group, int origin, int destination, int home, int originRegion, int destinationRegion, double distance)
        {
            // Origin and destination must differ, and ports 7 and 33 are never destinations.
            if (origin == destination || destination == 7 || destination == 33) return false;
            // Chronos runs only between port 21 and its home. Every other group is barred from
            // ending at 21.
            if (group == "chronos") return origin == 21 && destination == home || origin == home && destination == 21;
            if (destination == 21) return false;
            // Happy routes have exactly one end at port 20. Heavy routes need an end at 19, 26 or
            // 28.
            if (group == "happy") return (origin == 20) != (destination == 20);
            if (group == "heavy")
                return origin == 19 || origin == 26 || origin == 28 || destination == 19 || destination == 26 || destination == 28;
            // Regional and independent routes must be longer than 140. A regional route must also
            // have exactly one end in the home region.
            if (group == "regional" || group == "independent")
                return distance > 140d && (group == "independent" || (originRegion == home) != (destinationRegion == home));
            // Shuttle routes have exactly one end in ports 22..25.
            if (group == "shuttle")
                return (origin >= KiciaPort && origin <= 25) != (destination >= KiciaPort && destination <= 25);
            return true;
        }

        // Keeps the drawn ships in sight, then fills the pool nearest first.
        public static bool[] PickDrawn(IList<double> distance, IList<bool> drawn, IList<bool> inSight, int pool)
        {
            int count = distance.Count;
            int kept = 0;
            int drawnCount = 0;
            bool[] pick = new bool[count];
            for (int i = 0; i < count; i++)
            {
                if (!drawn[i]) continue;
                drawnCount++;
                if (inSight[i])
                {
                    pick[i] = true;
                    kept++;
                }
            }
            // room is what the pool has left after the drawn ships in sight. fresh is how many
            // undrawn ships fit alongside every drawn one.
            int room = Math.Max(0, pool - kept);
            int fresh = Math.Max(0, pool - drawnCount);
            // Candidates are the ships not already kept, nearest first, with index breaking ties.
            // Drawn ships out of sight take room first. Undrawn ships take room while fresh lasts;
            // after that they are taken only when out of sight, so nothing new appears in view.
            // Pool 4 with three drawn, two of them in sight: room 2, fresh 1.
            foreach (int j in Enumerable.Range(0, count).Where(i => !drawn[i] || !inSight[i]).OrderBy(i => distance[i]).ThenBy(i => i))
            {
                if (room == 0) break;
                if (drawn[j])
                {
                    pick[j] = true;
                    room--;
                }
                else if (fresh > 0)
                {
                    pick[j] = true;
                    room--;
                    fresh--;
                }
                else if (!inSight[j])
                {
                    pick[j] = true;
                    room--;
                }
            }
            return pick;
        }

        public static int TraderPool(string key)
        {
            // A null key gets no pool.
            if (key == null) return 0;
            if (key.StartsWith(StockKey))
            {
                // A stock key holds a hull number. If it fails to parse, hull is 0, its class is
                // 1, and the pool is 2. Class 0 hulls get 4 and class 2 hulls get 1.
                int.TryParse(key.Substring(StockKey.Length), out int hull);
                if (HullClass(hull) == 0) return 4;
                if (HullClass(hull) == 2) return 1;
                return 2;
            }
            // Regional small plans, ffl-small and medium-alankh share pools of 2; other plans get
            // 1.
            if (key.StartsWith("small-") || key == "ffl-small" || key == "medium-alankh") return 2;
            return 1;
        }

        public static string TraderKey(string plan, int hull)
        {
            // A plan name takes precedence. Without one, the key is stock- followed by the hull
            // number, which TraderPool parses back.
            return plan ?? StockKey + hull;
        }

        public static int TraderLantern(int hull)
        {
            switch (hull)
            {
                case 70:
                case 80:
                case 90:
                    return 111;
                case 40:
                case 50:
                    return 114;
            }
            return 110;
        }

        public static int TraderLantern(string plan, int hull)
        {
            // These plans pick their own lantern and ignore the hull's.
            if (plan == "happy") return 111;
            if (plan == "shuttle" || plan == "ffl-small" || plan == "indep-junk-3") return 134;
            return TraderLantern(hull);
        }

        public static int OutfitKind(string material)
        {
            // Case-insensitive substring test. The local function is only called after the null
            // check below.
            bool Has(string s) => material.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;

            if (material == null) return -1;
            if (Has("AlAnkh")) return OutfitAlAnkh;
            // East Swamp is tested before East because it contains it.
            if (Has("East Swamp")) return OutfitLagoon;
            if (Has("East")) return OutfitEmerald;
            if (Has("Medi")) return OutfitAestrin;
            if (Has("Senna")) return OutfitSenna;
            if (Has("Generic")) return OutfitGeneric;
            return -1;
        }

        public static int OutfitKind(IEnumerable<string> partMaterials)
        {
            // Counts recognised kinds across parts and returns the most common, with the lowest
            // kind index winning ties. Returns −1 when no part is recognised.
            int[] counts = new int[6];
            foreach (string material in partMaterials)
            {
                int kind = OutfitKind(material);
                if (kind >= 0) counts[kind]++;
            }
            int best = -1;
            for (int i = 0; i < counts.Length; i++)
                if (counts[i] > 0 && (best < 0 || counts[i] > counts[best])) best = i;
            return best;
        }

        public static int HelmsmanStyle(string group, int home, bool ffl)
        {
            // Group styles take precedence over home. Otherwise homes 0..2 map to styles 0..2, and
            // any other home gets −1.
            if (group == "independent") return -1;
            if (group == "chronos") return 2;
            if (group == "happy") return 1;
            if (group == "small" && ffl) return 3;
            if (home < 0 || home >= 3) return -1;
            return home;
        }

        // Splits a line in two where the longer half is narrowest.
        public static string EvenRows(string line, Func<string, float> width)
        {
            string[] words = line.Split(' ');
            if (words.Length < 2) return line;
            string best = line;
            float bestWidth = float.MaxValue;
            // Tries every split between words, measuring both halves with the given width
            // function. The first split with the smallest wider half wins, and a one-word line
            // comes back unchanged.
            for (int i = 1; i < words.Length; i++)
            {
                string first = string.Join(" ", words, 0, i);
                string second = string.Join(" ", words, i, words.Length - i);
                float wide = Math.Max(width(first), width(second));
                if (wide < bestWidth)
                {
                    bestWidth = wide;
                    best = first + "\n" + second;
                }
            }
            return best;
        }

        // A random line that is never the last one said, unless it is the only one.
        public static int PickLine(int count, int last, double roll)
        {
            if (count <= 0) return -1;
            // With one line, or no valid last, it is a plain uniform pick.
            if (count == 1 || last < 0 || last >= count)
                return Math.Max(0, Math.Min(count - 1, (int)(roll * count)));
            // Picks among count − 1 slots and skips over last, keeping the choice uniform. Count
            // 5, last 2, roll 0.6 gives 2, which shifts to 3.
            int pick = Math.Max(0, Math.Min(count - 2, (int)(roll * (count - 1))));
            return pick < last ? pick : pick + 1;
        }

        public static int PickOutfit(int style, IList<int> kinds, ICollection<int> worn, double roll)
        {
            // Fallbacks in order: unworn outfits of the style, unworn generic ones (only when a
            // style is given), any unworn, then any at all. Returns −1 when kinds is empty.
            List<int> all = Enumerable.Range(0, kinds.Count).ToList();
            List<int> Free(Func<int, bool> fits) => all.Where(i => fits(i) && !worn.Contains(i)).ToList();

            List<int> pool = style >= 0 ? Free(i => kinds[i] == style) : new List<int>();
            if (pool.Count == 0 && style >= 0) pool = Free(i => kinds[i] == OutfitGeneric);
            if (pool.Count == 0) pool = Free(i => true);
            if (pool.Count == 0) pool = all;
            if (pool.Count == 0) return -1;
            return pool[Math.Max(0, Math.Min(pool.Count - 1, (int)(roll * pool.Count)))];
        }

        public static string TraderPlan(string group, int home, bool ffl, int independentRank, int smallFromLast)
        {
            // Homes 0..2 have region names. Any other home leaves region null, which blocks the
            // small regional and medium plans.
            string region = home >= 0 && home < 3 ? RegionNames[home] : null;
            switch (group)
            {
                case "small":
                    if (ffl) return "ffl-small";
                    // Only the two most recent small traders (smallFromLast 0 or 1) get a regional
                    // plan.
                    if (region == null || smallFromLast < 0 || smallFromLast >= 2) return null;
                    return "small-" + region;
                case "medium":
                    return region == null ? null : "medium-" + region;
                case "heavy":
                case "happy":
                case "shuttle":
                    return group;
                case "chronos":
                    // Chronos gets a plan only for home 15.
                    return home == 15 ? "chronos-brig" : null;
                case "independent":
                    // Independent ranks 0..8 pick the hull by rank / 3 and the variant by rank % 3
                    // + 1, so rank 4 is indep-junk-2.
                    if (independentRank < 0 || independentRank >= 9) return null;
                    string hull = independentRank / 3 == 0 ? "sanbuq" : independentRank / 3 == 1 ? "junk" : "brig";
                    return "indep-" + hull + "-" + (independentRank % 3 + 1);
            }
            return null;
        }

        public static bool InStormRain(double distance, double radius, double range, double border = StormRainBorder)
        {
            // Rain reaches a third of the range beyond the storm radius. A negative range adds
            // nothing.
            return distance <= radius + border * Math.Max(0d, range);
        }

        public static double TiltEase(int hullClass, bool held)
        {
            // Without a hold the ease is a fixed 0.25. Held boats ease by hull class: 1 for class
            // 0, 1.5 for class 1, and 2 for anything else.
            if (!held) return 0.25;
            switch (hullClass)
            {
                case 0: return 1d;
                case 1: return 1.5;
            }
            return 2d;
        }

        public static double HeightEase(bool held)
        {
            return held ? 1 : 0;
        }

        public static bool WaitHeld(bool waitingInPort, bool atItsPlace)
        {
            return waitingInPort && !atItsPlace;
        }

        public static double TrimOut(double awa, double sheetedIn)
        {
            // The sheet angle is half the apparent wind angle, no tighter than sheetedIn and no
            // looser than 80, so AWA 100 gives 50. If sheetedIn exceeds 80 it wins, because Clamp
            // applies the lower bound last.
            return Clamp(Math.Abs(awa) / 2d, sheetedIn, TrimMost);
        }

        public static bool JunkSquare(int prefab)
        {
            return prefab >= 27 && prefab <= 29 || prefab >= 100 && prefab <= 103;
        }

        public static double PushShare(double attack)
        {
            // Sine of the attack angle, clamped to ±90°, with a floor of 0.3: 10° gives 0.3 and
            // 30° gives 0.5.
            return Math.Max(PushLeast, Math.Sin(Clamp(attack, -90d, 90d) * Math.PI / 180d));
        }

        public static bool GooseTurns(bool on, double awa)
        {
            // Hysteresis: once on, goose-winging holds until |AWA| drops below 165; when off, it
            // needs 170 to start.
            if (on) return Math.Abs(awa) < GooseOff;
            return Math.Abs(awa) >= GooseOn;
        }

        public static bool GooseHeld(bool on, double awa, double heldFor, bool atSea)
        {
            if (!atSea) return false;
            // A change happens only after the turning condition has held for at least 7. In port
            // it is always off.
            if (GooseTurns(on, awa) && heldFor >= TrimHold) return !on;
            return on;
        }

        public static int GooseSide(int order, int side)
        {
            // Odd order numbers take the opposite side.
            return order % 2 != 0 ? -side : side;
        }

        public static double SquareBraceMost(bool allSquare)
        {
            return allSquare ? AllSquareBraceMost : BraceMost;
        }

        public static double SquareBrace(double awa, bool allSquare = false)
        {
            // The brace is 106 minus |AWA|, kept within 0..70, or 0..80 when every sail is square.
            // AWA 60 gives 46; AWA 20 is capped at 70.
            return Clamp(106d - Math.Abs(awa), 0d, SquareBraceMost(allSquare));
        }

        public static double SquareAttack(double awa, double brace)
        {
            // AWA 60 with brace 46 gives an attack of 16.
            return Math.Abs(awa) + brace - 90d;
        }

        public static bool SquareTurns(bool set, double awa)
        {
            // Square sails set at |AWA| 36 or more and furl below 33; the gap keeps them from
            // flipping between states.
            if (set) return Math.Abs(awa) < SquareFurlUnder;
            return Math.Abs(awa) >= SquareSetAt;
        }

        public static bool SquareSet(bool set, double awa, double heldFor, bool atSea)
        {
            if (!atSea) return false;
            if (SquareTurns(set, awa) && heldFor >= TrimHold) return !set;
            return set;
        }

        public static bool SquareAtApproach(double awa)
        {
            return Math.Abs(awa) >= SquareSetAt;
        }

        public static bool SquareSet(bool set, double awa, double heldFor, bool atSea, bool allSquare)
        {
            // An all-square rig keeps its square sails set regardless.
            return allSquare || SquareSet(set, awa, heldFor, atSea);
        }

        public static bool AllSquare(IEnumerable<int> kinds)
        {
            // Empty input is not all-square.
            return kinds.Any() && kinds.All(k => k == 3);
        }

        public static bool SidePast(int side, double wind, double line)
        {
            // across flips the wind's sign by side. The sail counts as past once across is at
            // least 5 beyond the line and no more than 175; side 0 never is.
            double across = -side * wind;
            return side != 0 && across >= line + SidePastBy && across <= 175d;
        }

        public static int SailSideHeld(int side, double wind, double line, double heldFor)
        {
            // The side flips only after being past for at least 7.
            if (SidePast(side, wind, line) && heldFor >= TrimHold) return -side;
            return side;
        }

        public static int Leeward(double wind)
        {
            return wind >= 0d ? 1 : -1;
        }

        public static double TraderStrength(double strength)
        {
            // Linear from 0.75 at wind 7 to 1.25 at 21, flat outside that range; 14 gives 1.0.
            return TraderStrengthLow + (TraderStrengthHigh - TraderStrengthLow) * Clamp((strength - TraderWindLow) / (TraderWindHigh - TraderWindLow), 0d, 1d);
        }

        public static double TraderCourse(double courseCos)
        {
            // The course angle is split into 45° bins over the five factors for 0°, 45°, 90°, 135°
            // and 180°. The index cap lets 180° land on the last factor. 60° gives 1.2 + (1.0 −
            // 1.2) × 15 / 45 ≈ 1.133.
            double angle = Math.Acos(Clamp(courseCos, -1d, 1d)) * 180d / Math.PI;
            int i = Math.Min((int)(angle / 45d), TraderCourseFactor.Length - 2);
            return TraderCourseFactor[i] + (TraderCourseFactor[i + 1] - TraderCourseFactor[i]) * (angle - 45 * i) / 45d;
        }

        public static double TraderSpeed(double speed, double strength, double courseCos)
        {
            return speed * TraderStrength(strength) * TraderCourse(courseCos);
        }

        public static double TripPlace(double trip, double remaining, double length)
        {
            // TripPlace and TripRemaining invert each other: trip 100 with 25 remaining on length
            // 400 places the trader at 300, and 300 gives back 25. The !(x > 0) tests also reject
            // NaN.
            if (!(trip > 0d) || !(length > 0d)) return 0d;
            return length * Clamp(1d - remaining / trip, 0d, 1d);
        }

        public static double TripRemaining(double trip, double place, double length)
        {
            if (!(length > 0d)) return 0d;
            return trip * Clamp(1d - place / length, 0d, 1d);
        }

        public static int TraderHull(string group, int home, int independentRank)
        {
            switch (group)
            {
                case "small":
                    if (home == 2) return 40;
                    if (home == 0) return 10;
                    return 90;
                case "medium":
                case "regional":
                    if (home == 2) return 50;
                    if (home == 0) return 20;
                    return 80;
                case "heavy":
                case "happy":
                    return 50;
                case "shuttle":
                    return 80;
                case "independent":
                    if (independentRank / 3 == 0) return 20;
                    if (independentRank / 3 == 1) return 80;
                    return 50;
                case "chronos":
                    if (home == 9) return 70;
                    if (home == 0) return 30;
                    return 50;
                default:
                    return -1;
            }
        }

        public static int HullClass(int hull)
        {
            switch (hull)
            {
                case 10:
                case 40:
                case 90:
                    return 0;
                case 30:
                case 70:
                    return 2;
            }
            return 1;
        }

        public static int BerthClass(string size)
        {
            if (size == "small") return 0;
            if (size == "large") return 2;
            return 1;
        }

        public static double StairsAt(double z)
        {
            // Piecewise-linear stair height at z from the paired stair tables, held flat beyond
            // either end. z = 7.0 lies halfway from 6.8 to 7.2: 1.04 + 0.24 × 0.5 = 1.16.
            if (z <= stairZ[0]) return stairY[0];
            for (int i = 1; i < stairZ.Length; i++)
                if (z <= stairZ[i])
                    return stairY[i - 1] + (stairY[i] - stairY[i - 1]) * (z - stairZ[i - 1]) / (stairZ[i] - stairZ[i - 1]);
            return stairY[stairY.Length - 1];
        }

        public static double CabinFront(double height)
        {
            // Inverse lookup: the z where the stairs reach the middle of cargo standing on the
            // floor at 0.87. Height 0.6 gives a middle of 1.17, between 1.04 and 1.28, so z = 6.8
            // + 0.4 × 0.13 / 0.24 ≈ 7.017. Below the first step the result is the wall at 6.62;
            // above the top, the door end at 8.4.
            double middle = CabinFloor + height / 2d;
            if (middle <= stairY[0]) return CabinWall;
            for (int i = 1; i < stairZ.Length; i++)
                if (middle <= stairY[i])
                    return stairZ[i - 1] + (stairZ[i] - stairZ[i - 1]) * (middle - stairY[i - 1]) / (stairY[i] - stairY[i - 1]);
            return CabinDoorEnd;
        }

        public static double CabinCargoZ(double length, double height)
        {
            // Puts the cargo's front face at the stair limit, unless that would push its back past
            // 2.1. Length 2 at height 0.6 gives max(6.017 − 1, 3.1) ≈ 6.017.
            return Math.Max(CabinFront(height) - length / 2d, CabinBack + length / 2d);
        }

        public static bool FrontDeckFits(double across, double along)
        {
            double end = FrontDeckBack + along;
            // The half width is snapped down to the 0.2 grid, with 0.001 absorbing float error.
            // Each 0.2 row from 8.96 up to the item's far end must be at least that wide.
            double half = Math.Floor((across / 2d + 0.001) / FrontDeckCell) * FrontDeckCell;
            for (int row = 0; FrontDeckRow0 + row * FrontDeckCell <= end + 0.001; row++)
                if (row >= frontDeckHalf.Length || frontDeckHalf[row] < half - 1e-6) return false;
            return true;
        }

        public static bool FrontDeckPlace(double across, double along, out bool turned, out double z)
        {
            turned = false;
            z = 0d;
            // Tries the given orientation first, then turned a quarter, placing the item's centre
            // half its along-length ahead of 8.8.
            if (FrontDeckFits(across, along))
            {
                z = FrontDeckBack + along / 2d;
                return true;
            }
            if (FrontDeckFits(along, across))
            {
                turned = true;
                z = FrontDeckBack + across / 2d;
                return true;
            }
            return false;
        }

        public static bool BerthFits(double berthLength, double berthBeam, double hullLength, double hullBeam)
        {
            // Allows 5 cm of slack in each direction.
            return hullLength <= berthLength + 0.05 && hullBeam <= berthBeam + 0.05;
        }

        // The smallest free berth the hull fits.
        public static int PickBerth(IList<int> classes, IList<bool> taken, int hullClass)
        {
            int best = -1;
            for (int i = 0; i < classes.Count; i++)
                if (!taken[i] && classes[i] >= hullClass && (best < 0 || classes[i] < classes[best])) best = i;
            return best;
        }

        public static double LaneShare(int id)
        {
            // Spreads ids over −0.9..0.9 deterministically; id 0 gives 0.
            return ((id * 0.6180339887498949 + 0.5) % 1d * 2d - 1d) * 0.9;
        }

        public static double OceanLerp(double distance)
        {
            // Distances of 999999 or more count as no ocean. Otherwise the blend is 0 at 1500 and
            // rises to 1 at 4000.
            if (distance >= 999999d) return 0d;
            return Clamp((distance - 1500d) / 2500d, 0d, 1d);
        }

        public static double HorizonDrop(double distance, double cameraHeight, double emerged = 1500d)
        {
            // Squared distance over 1.031324e6 minus twice the camera height, faded in from
            // emerged to 2.25 × emerged and floored at −20. Distance 3000 with camera 10 and
            // emerged 1500: 8.727 − 20 = −11.27, times 0.8 ≈ −9.02.
            return Math.Max((distance * distance / 1.031324e6 - 2d * cameraHeight) * Clamp((distance - emerged) / (emerged * 1.25), 0d, 1d), -20d);
        }

        public static bool LanternsLit(double localHour)
        {
            // Lit from 16.5 until 7.5; the overload below also lights them in any storm.
            return localHour > 16.5 || localHour < 7.5;
        }

        public static bool LanternsLit(double localHour, bool inStorm)
        {
            return inStorm || LanternsLit(localHour);
        }

        public static bool CopySolid(double speed)
        {
            return speed <= CopySolidSpeed;
        }

        public static double SailingSpeed(double realSpeed, double clock)
        {
            // A non-positive or NaN clock gives 0 instead of dividing.
            if (!(clock > 0d)) return 0d;
            return realSpeed / clock;
        }

        public static double ClothWorldScale(double original, double clock)
        {
            // Only clocks above 1 shrink the scale.
            if (!(clock > 1d)) return original;
            return original / clock;
        }

        public static double TurnRate(int hullClass)
        {
            // Class 0 turns at 9.6, class 1 at 6, and anything else at 4.8.
            int rate = hullClass == 0 ? 8 : hullClass == 1 ? 5 : 4;
            return rate * 1.2;
        }

        public static double LegHalfWidth(double fromBerth, double room, double beam)
        {
            // Lane spread grows with PortEase up to 20, limited by the room left after half the
            // beam and 3 spare, never negative. fromBerth 30, room 15, beam 8: min(10, 8) = 8.
            return Math.Max(0d, Math.Min(LegSpread * PortEase(fromBerth), room - beam / 2d - LegRoomSpare));
        }

        public static double PortEase(double fromBerth)
        {
            // 0 within 10 of the berth, rising to 1 at 50; 30 gives 0.5.
            return Clamp((fromBerth - 10d) / 40d, 0d, 1d);
        }

        public static double InPortSpeed(double speed, double gap)
        {
            // Stops 8 short of the gap and reaches full speed 20 beyond that; a gap of 18 gives
            // half speed.
            return speed * Clamp((gap - StopShort) / StopEase, 0d, 1d);
        }

        public static void PortOffsets(double fromBerth, double left, double right, double halfBeam, out double min, out double max)
        {
            // The bounds keep half the beam and a margin of 2 from each side. Left 10, right 6 and
            // half beam 2 give −6..2.
            min = -(left - halfBeam - WayMargin);
            max = right - halfBeam - WayMargin;
            // When the way is too narrow for the margins, both bounds collapse to its middle.
            if (min > max) min = max = (right - left) / 2d;
            // The bounds shrink toward zero near the berth.
            double ease = PortEase(fromBerth);
            min *= ease;
            max *= ease;
        }

        // The offset nearest `at` that clears the span lo..hi on either side, or NaN if none does.
        public static double PassOffset(double min, double max, double lo, double hi, double halfBeam, double at)
        {
            double below = lo - halfBeam - WayMargin;
            double above = hi + halfBeam + WayMargin;
            double offset = double.NaN;
            // The low side is usable when the lane reaches below lo by half the beam plus the
            // margin; the high side likewise above hi. The candidate nearer to at wins, the low
            // side on ties. min −10, max 10, lo −1, hi 1, half beam 2, at 0: −5 and 5 tie, so −5.
            if (min <= Math.Min(max, below)) offset = Clamp(at, min, Math.Min(max, below));
            if (Math.Max(min, above) <= max)
            {
                double high = Clamp(at, Math.Max(min, above), max);
                if (double.IsNaN(offset) || Math.Abs(high - at) < Math.Abs(offset - at)) offset = high;
            }
            return offset;
        }

        public static bool SingleFile(double width, double beamA, double beamB)
        {
            // Two hulls pass single file when the way is narrower than both beams plus 6.
            return width < beamA + beamB + SingleFileSpare;
        }

        public static bool KeepsRight(double left, double right)
        {
            // Ways narrower than 40 overall keep right.
            return left + right < KeepRightUnder;
        }

        public static double KeepRight(double fromBerth, double left, double right, double beam)
        {
            // Aims for the right edge less 2 and half the beam. If that lies left of the matching
            // left limit, the way is too narrow and the boat centres instead; the result is eased
            // by distance from the berth.
            double offset = right - KeepRightEdge - beam / 2d;
            if (-(left - KeepRightEdge - beam / 2d) > offset) offset = (right - left) / 2d;
            return offset * PortEase(fromBerth);
        }

        public static void WithoutToward(ref double mx, ref double mz, double tx, double tz)
        {
            // Removes only the part of the move heading toward (tx, tz); moves away are untouched.
            // The subtraction is an exact projection only for a unit (tx, tz).
            double toward = mx * tx + mz * tz;
            if (toward > 0d)
            {
                mx -= toward * tx;
                mz -= toward * tz;
            }
        }

        public static bool NoFloatToward(float fx, float fz, ref float px, ref float pz, double tx, double tz)
        {
            // If the point is not moving toward the target, nothing changes. Otherwise it nudges
            // px, then pz, then both, back against t, and keeps the first nudge that stops the
            // approach. Returns false when none does.
            if (FloatToward(fx, fz, px, pz, tx, tz) <= 0d) return true;
            float backX = FloatBack(px, tx);
            float backZ = FloatBack(pz, tz);
            if (FloatToward(fx, fz, backX, pz, tx, tz) <= 0d)
            {
                px = backX;
                return true;
            }
            if (FloatToward(fx, fz, px, backZ, tx, tz) <= 0d)
            {
                pz = backZ;
                return true;
            }
            if (FloatToward(fx, fz, backX, backZ, tx, tz) <= 0d)
            {
                px = backX;
                pz = backZ;
                return true;
            }
            return false;
        }

        private static double FloatToward(float fx, float fz, float px, float pz, double tx, double tz)
        {
            return (px - fx) * tx + (pz - fz) * tz;
        }

        private static float FloatBack(float p, double t)
        {
            if (t == 0d) return p;
            // The step is proportional to |p|, with a floor of 1e-30 near zero, and moves against
            // the sign of t. A zero t component leaves the coordinate alone.
            double step = Math.Max(Math.Abs((double)p) * 8.940696716308594e-08, 1e-30);
            return (float)(t > 0d ? p - step : p + step);
        }

        public static bool SlotHeld(double slotX, double slotZ, HullBox ship, double traderLength)
        {
            // A slot counts as held when the ship's box comes within half the trader's length plus
            // 2.
            return BoxDistance(ship, slotX, slotZ) <= traderLength / 2d + 2d;
        }

        public static int PickBerthWay(IList<int> classes, IList<bool> taken, int hullClass, IList<double[]> ways, out int way)
        {
            bool[] blocked = new bool[classes.Count];
            for (int i = 0; i < blocked.Length; i++)
                blocked[i] = taken[i] || ShorterWay(ways[i]) == 0;
            int berth = PickBerth(classes, blocked, hullClass);
            way = berth >= 0 ? ShorterWay(ways[berth]) : 0;
            return berth;
        }

        // One-based index of the shortest known way, 0 when none is known.
        public static int ShorterWay(double[] lengths)
        {
            int best = 0;
            for (int i = 0; i < lengths.Length; i++)
                if (!double.IsNaN(lengths[i]) && (best == 0 || lengths[i] < lengths[best - 1])) best = i + 1;
            return best;
        }

        public static bool BoxesOverlap(HullBox p, HullBox q, double margin)
        {
            // Separating-axis test over each box's two axes: the boxes overlap only when no axis
            // separates them by more than margin.
            return !Apart(p, q, p.Fx, p.Fz, margin) && !Apart(p, q, p.Rx, p.Rz, margin) &&
                !Apart(p, q, q.Fx, q.Fz, margin) && !Apart(p, q, q.Rx, q.Rz, margin);
        }

        private static bool Apart(HullBox p, HullBox q, double x, double z, double margin)
        {
            // Each box's reach along the axis combines its A and B terms with the absolute
            // projections of its own two axes. The axis separates when the centres are farther
            // apart along it than both reaches plus the margin.
            double reachP = p.A * Math.Abs(p.Fx * x + p.Fz * z) + p.B * Math.Abs(p.Rx * x + p.Rz * z);
            double reachQ = q.A * Math.Abs(q.Fx * x + q.Fz * z) + q.B * Math.Abs(q.Rx * x + q.Rz * z);
            return Math.Abs((q.X - p.X) * x + (q.Z - p.Z) * z) > reachP + reachQ + margin;
        }

        public static double BoxDistance(HullBox h, double x, double z)
        {
            double dx = x - h.X;
            double dz = z - h.Z;
            // Projects the offset into the box's frame, keeps only the part past A and B, and
            // combines the two into a Euclidean length, which is 0 inside the box.
            double forward = Math.Max(0d, Math.Abs(dx * h.Fx + dz * h.Fz) - h.A);
            double right = Math.Max(0d, Math.Abs(dx * h.Rx + dz * h.Rz) - h.B);
            return Math.Sqrt(forward * forward + right * right);
        }

        public static void BoxNearest(HullBox h, double x, double z, out double nx, out double nz)
        {
            double dx = x - h.X;
            double dz = z - h.Z;
            // Clamps the frame coordinates to ±A and ±B and maps them back to world, giving the
            // box point nearest (x, z).
            double forward = Clamp(dx * h.Fx + dz * h.Fz, -h.A, h.A);
            double right = Clamp(dx * h.Rx + dz * h.Rz, -h.B, h.B);
            nx = h.X + forward * h.Fx + right * h.Rx;
            nz = h.Z + forward * h.Fz + right * h.Rz;
        }

        // The widest gap between the boxes over their four axes, and the axis pointing from p to q.
        public static double BoxApart(HullBox p, HullBox q, out double tx, out double tz)
        {
            double best = double.NegativeInfinity;
            tx = 0d;
            tz = 0d;
            for (int axis = 0; axis < 4; axis++)
            {
                double ax = axis == 0 ? p.Fx : axis == 1 ? p.Rx : axis == 2 ? q.Fx : q.Rx;
                double az = axis == 0 ? p.Fz : axis == 1 ? p.Rz : axis == 2 ? q.Fz : q.Rz;
                double along = (q.X - p.X) * ax + (q.Z - p.Z) * az;
                double reachP = p.A * Math.Abs(p.Fx * ax + p.Fz * az) + p.B * Math.Abs(p.Rx * ax + p.Rz * az);
                double reachQ = q.A * Math.Abs(q.Fx * ax + q.Fz * az) + q.B * Math.Abs(q.Rx * ax + q.Rz * az);
                // A positive best gap means the boxes are apart by at least that much. A negative
                // one means they overlap, and it is the overlap of least depth along the four
                // axes. Earlier axes win ties.
                double gap = Math.Abs(along) - reachP - reachQ;
                if (gap > best)
                {
                    best = gap;
                    // The sign flips the axis so it points from p toward q.
                    double sign = along < 0d ? -1 : 1;
                    tx = ax * sign;
                    tz = az * sign;
                }
            }
            return best;
        }

        // How far across the line through (px, pz) along (dx, dz) the box reaches within the band.
        public static bool BoxAcross(HullBox h, double px, double pz, double dx, double dz, double band, out double lo, out double hi)
        {
            lo = double.PositiveInfinity;
            hi = double.NegativeInfinity;
            for (int corner = 0; corner < 4; corner++)
            {
                // Walks the four edges, pairing each corner with the next one modulo 4.
                h.Corner(corner, out double ax, out double az);
                h.Corner((corner + 1) % 4, out double bx, out double bz);
                double aAlong = (ax - px) * dx + (az - pz) * dz;
                double aAcross = (ax - px) * dz - (az - pz) * dx;
                double bAlong = (bx - px) * dx + (bz - pz) * dz;
                double bAcross = (bx - px) * dz - (bz - pz) * dx;
                double enter = 0d;
                double leave = 1d;
                // An edge whose along coordinate does not change lies wholly inside or wholly
                // outside the band.
                if (Math.Abs(bAlong - aAlong) < 1e-9)
                {
                    if (Math.Abs(aAlong) > band) continue;
                }
                else
                {
                    // Any other edge is clipped to the part with |along| ≤ band by solving for the
                    // entry and exit fractions.
                    double t0 = (-band - aAlong) / (bAlong - aAlong);
                    double t1 = (band - aAlong) / (bAlong - aAlong);
                    enter = Math.Max(0d, Math.Min(t0, t1));
                    leave = Math.Min(1d, Math.Max(t0, t1));
                    if (enter > leave) continue;
                }
                // The across coordinates of the clipped ends widen lo and hi. They are distances
                // only for a unit (dx, dz). False means no edge enters the band.
                double start = aAcross + (bAcross - aAcross) * enter;
                double end = aAcross + (bAcross - aAcross) * leave;
                lo = Math.Min(lo, Math.Min(start, end));
                hi = Math.Max(hi, Math.Max(start, end));
            }
            return lo <= hi;
        }

        // Lanterns already on a mast stay; the others move to the nearest free mast; masts still bare get one.
        public static List<double[]> LanternsOnMasts(IList<double[]> places, IList<double[]> masts)
        {
            bool[] lit = new bool[masts.Count];
            bool[] none = new bool[masts.Count];
            var result = new List<double[]>();
            var away = new List<double[]>();
            foreach (double[] place in places)
            {
                // First pass: a lantern within 1 of its nearest mast stays and marks that mast
                // lit. Two lanterns near the same mast both stay.
                int mast = NearestMast(masts, place, none);
                if (mast >= 0 && MastDistance(masts[mast], place) <= LanternMastNear)
                {
                    result.Add(place);
                    lit[mast] = true;
                }
                else
                {
                    away.Add(place);
                }
            }
            foreach (double[] place in away)
            {
                // Second pass: each remaining lantern moves to the nearest still unlit mast, so
                // each mast takes at most one moved lantern. Any left over once every mast is lit
                // are dropped.
                int mast = NearestMast(masts, place, lit);
                if (mast < 0) continue;
                double[] at = MastAt(masts[mast], place[1]);
                double dx = place[0] - at[0];
                double dz = place[2] - at[2];
                double length = Math.Sqrt(dx * dx + dz * dz);
                // The moved lantern keeps its height and sits 0.4 from the mast line in its own
                // direction. A lantern right on the line is pushed along z toward zero.
                if (length < 1e-6)
                {
                    dx = 0d;
                    dz = at[2] > 0d ? -1 : 1;
                    length = 1d;
                }
                result.Add(new[] { at[0] + dx / length * LanternMastOff, place[1], at[2] + dz / length * LanternMastOff });
                lit[mast] = true;
            }
            for (int k = 0; k < masts.Count; k++)
            {
                // Third pass: each bare mast gets a lantern 0.4 toward z = 0. Its height comes
                // from the placed lantern nearest in z to that mast, or from the input lanterns if
                // none were placed. Nothing is added when there were no lanterns.
                if (lit[k] || places.Count == 0) continue;
                double y = (result.Count > 0 ? result : places.ToList())
                    .OrderBy(p => Math.Abs(p[2] - MastAt(masts[k], p[1])[2]))
                    .First()[1];
                double[] at = MastAt(masts[k], y);
                result.Add(new[] { at[0], y, at[2] + (at[2] > 0d ? -LanternMastOff : LanternMastOff) });
                lit[k] = true;
            }
            return result;
        }

        public static int DeckGood(int mainGood, bool inPort, bool settled, int lastGood)
        {
            // The main good comes first. While in port and not yet settled, the last good is kept;
            // otherwise the result is 0.
            if (mainGood > 0) return mainGood;
            if (inPort && !settled) return lastGood;
            return 0;
        }

        public static int MainGood(IList<int> goods)
        {
            if (goods == null || goods.Count == 0) return 0;
            var counts = new Dictionary<int, int>();
            int main = 0;
            int most = 0;
            // Returns the most frequent good. On a tie, the one appearing first in the list wins,
            // because the second pass walks in list order with a strict comparison: [5, 3, 3, 5]
            // gives 5.
            foreach (int good in goods)
                counts[good] = counts.TryGetValue(good, out int n) ? n + 1 : 1;
            foreach (int good in goods)
            {
                if (counts[good] > most)
                {
                    most = counts[good];
                    main = good;
                }
            }
            return main;
        }

        public static int PickLane(int id, double time, int choices)
        {
            if (choices <= 1) return 0;
            // Hashes the whole part of time with id, so the lane changes at most once per unit of
            // time. The double modulo keeps the result in 0..choices − 1 even for negative hashes.
            long hash = (long)Math.Floor(time) * 2654435761L + id * 40503L + 977L;
            long mixed = (hash ^ hash >> 13) * 1274126177L;
            return (int)(((mixed ^ mixed >> 16) % choices + choices) % choices);
        }

        public static double Clamp(double x, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, x));
        }

        public static int Round(double x)
        {
            // Rounds half to even. The checked conversion throws OverflowException for NaN or
            // values outside int.
            return checked((int)Math.Round(x, MidpointRounding.ToEven));
        }

        public static bool StaleSave(double savedHour, double gameHour)
        {
            // A positive saved hour more than 0.01 from the game hour is stale. Non-positive saved
            // hours never are.
            return savedHour > 0d && Math.Abs(savedHour - gameHour) > 0.01;
        }

        public static bool ModItem(int prefabIndex)
        {
            return prefabIndex >= 640 && prefabIndex <= 645;
        }

        internal static double NormalizePenaltyResidue(double value)
        {
            // Tiny negative residues down to −1e-8, left by float subtraction, are treated as 0.
            if (value < 0d && value >= -1e-8) return 0d;
            return value;
        }

        internal static int SplitPenalty(double penalty, out double remainder)
        {
            // The 1e-8 tolerance stops 2.9999999999 from flooring to 2, and its remainder of about
            // −1e-10 becomes 0. 5.25 splits into 5 and 0.25.
            int whole = checked((int)Math.Floor(penalty + 1e-8));
            remainder = NormalizePenaltyResidue(penalty - whole);
            return whole;
        }

        internal static int RepaymentPenalty(double penalty, int reputation, out double remainder)
        {
            if (double.IsNaN(penalty) || penalty < 0d) throw new ArgumentOutOfRangeException(nameof(penalty));
            // When the penalty reaches the whole reputation, all of it is taken (never below 0)
            // and nothing carries over. A penalty of 12 against 10 takes 10; a negative reputation
            // gives 0. NaN and negative penalties throw.
            if (penalty >= reputation)
            {
                remainder = 0d;
                return Math.Max(0, reputation);
            }
            return SplitPenalty(penalty, out remainder);
        }

        public static double CreditLimit(int level)
        {
            double[] limits = { 0d, 10000d, 20000d, 40000d, 60000d, 80000d, 100000d, 200000d, 400000d };
            // Levels 0..8 index the table, negative levels act as 0, and level 9 and above has no
            // limit.
            if (level >= 9) return double.PositiveInfinity;
            return limits[Math.Max(0, level)];
        }

        public static double Interest(int level)
        {
            // Clamped to the 0..10 range of InterestByLevel.
            return InterestByLevel[Math.Max(0, Math.Min(10, level))];
        }

        public static double LoanCrateRep(int level, int required, double distance, double range)
        {
            if (level < 1 || required <= 0 || !(distance > 0d)) return 0d;
            bool unlimited = double.IsPositiveInfinity(CreditLimit(level));
            // The smaller of a share of the required amount and a share of the distance capped at
            // range; unlimited credit uses smaller shares. Level 3, required 1000, distance 30,
            // range 100: min(5, 3) = 3.
            return Math.Min((unlimited ? 0.002 : 0.005) * required, (unlimited ? 0.04 : 0.1) * Math.Min(distance, Math.Max(0d, range)));
        }

        public static int BottomryRep(int level, int required, double payoutUnits, int startDay, int dueDay, int day)
        {
            // Pays only on a day after the start day and no later than the due day.
            if (level < 1 || required <= 0 || !(payoutUnits > 0d) || day > dueDay || day <= startDay) return 0;
            double limit = CreditLimit(level);
            bool unlimited = double.IsPositiveInfinity(limit);
            // Scales with payout relative to the credit limit, capped at 1; unlimited levels
            // measure against level 8's 400000. Level 2 (limit 20000), required 50, payout 10000:
            // 0.1 × 50 × 0.5 = 2.5, which rounds to even, giving 2.
            return Round((unlimited ? 0.05 : 0.1) * required * Math.Min(1d, payoutUnits / (unlimited ? CreditLimit(8) : limit)));
        }

        public static Settlement Settle(double debt, int proceeds, double lenderRate, double saleRate)
        {
            if (!(lenderRate > 0d) || !(saleRate > 0d)) throw new ArgumentOutOfRangeException(nameof(lenderRate));
            // With equal rates the amounts compare directly.
            if (lenderRate == saleRate)
            {
                return new Settlement
                {
                    Payout = (int)Math.Floor(Math.Max(0d, proceeds - debt)),
                    Shortfall = (int)Math.Ceiling(Math.Max(0d, debt - proceeds))
                };
            }
            // With different rates, the debt is converted into sale units to compare with
            // proceeds, and any shortfall is converted back into debt units; 1e-8 absorbs
            // rounding. Debt 100, lender rate 2, sale rate 3: owed 150, so proceeds of 120 give
            // payout 0 and shortfall ceil(100 − 80) = 20.
            double owed = debt * saleRate / lenderRate;
            return new Settlement
            {
                Payout = proceeds >= owed ? (int)Math.Floor(proceeds - owed + 1e-8) : 0,
                Shortfall = proceeds < owed ? (int)Math.Ceiling(debt - proceeds * lenderRate / saleRate - 1e-8) : 0
            };
        }

        public static double NewlyUnpaid(int before, int after, double rate)
        {
            // Counts only growth of a negative balance, divided by rate: −50 to −80 gives 30 /
            // rate, 20 to −10 gives 10 / rate, and any improvement gives 0.
            return Math.Max(0d, Math.Max(0d, -(double)after) - Math.Max(0d, -(double)before)) / rate;
        }

        public static double BottomryRate(int level)
        {
            // Levels clamp to 0..10, and level 0 has no rate.
            return new[] { 0d, 0.35, 0.35, 0.3, 0.25, 0.2, 0.17, 0.14, 0.1, 0.05, 0.03 }[Math.Max(0, Math.Min(10, level))];
        }

        public static int BottomryTerm(int level)
        {
            // Terms lengthen with level: 20 days up to level 3, 25 up to level 6, then 30. Below
            // level 1 the term is 0.
            if (level < 1) return 0;
            if (level <= 3) return 20;
            if (level <= 6) return 25;
            return 30;
        }

        public static double BottomryLateRate(double baseRate, int daysLate)
        {
            // Each day late adds 10% of the base rate, for at most 10 days. Base 0.2 at 3 days
            // late gives 0.26.
            return baseRate * (1d + 0.1 * Math.Max(0, Math.Min(10, daysLate)));
        }

        public static int BottomryOwed(int principal, double rate)
        {
            // Principal 1000 at rate 0.2 owes 1200. BottomryRemote doubles the interest to 1400,
            // and BottomryBoxOwed adds 0.1 for 1300.
            return Round(principal * (1d + rate));
        }

        public static int BottomryRemote(int principal, double rate)
        {
            return Round(principal * (1d + 2d * rate));
        }

        public static int BottomryBoxOwed(int principal, double rate)
        {
            return Round(principal * (1d + rate + BottomryBoxExtra));
        }

        public static double RentalValue(int price, double goldRate, double localRate)
        {
            // Converts the price by the gold rate into the local rate's units.
            return price / goldRate * localRate;
        }

        public static int RentalDeposit(double value)
        {
            // The deposit is 20% of value and the daily charge 5%.
            return Round(0.2 * value);
        }

        public static int RentalDaily(double value)
        {
            return Round(0.05 * value);
        }

        public static int RentalDays(int startDay, int day, int charges)
        {
            // Days since the start, less 20 for each charge already made; the first charge counts
            // at least one day. Start 10, day 35, one charge: 5.
            int days = day - startDay - RentalPeriod * charges;
            return charges == 0 ? Math.Max(1, days) : Math.Max(0, days);
        }

        public static int NextRentDay(int startDay, int charges)
        {
            // Charges fall every 20 days, the first at start + 20.
            return startDay + RentalPeriod * (charges + 1);
        }

        public static int ShipyardBase(int price)
        {
            // The yard base is 3.5 × price, computed in float and rounded to even.
            return (int)Math.Round((double)(price * 3.5f));
        }

        public static int CleaningFee(int price, float rate)
        {
            return (int)Math.Round((double)(ShipyardBase(price) * rate * 2.25f));
        }

        public static int RepairFee(int price, float rate, float hullDamage, float capacity)
        {
            // Base × rate × damage fraction × capacity × 0.1. Price 1000, rate 1, damage 0.05,
            // capacity 100 gives 1750.
            return (int)Math.Round((double)(ShipyardBase(price) * rate * hullDamage * capacity * 0.1f));
        }

        public static int CrewSalePrice(int price, double condition)
        {
            // Non-positive prices pass through. Otherwise condition is clamped to 0..1 and the
            // product floored.
            if (price <= 0) return price;
            return (int)Math.Floor(price * Math.Max(0d, Math.Min(1d, condition)));
        }

        public static float CrackCut(int damagePercent)
        {
            // No damage gives 2, outside the table's range. From 1% to 10% the cut interpolates
            // between the first two entries, starting at 1%. Above that, each tenth has its own
            // segment, with the index capped at 9 so 100% lands on the last entry. 35% gives
            // 0.3804 + (0.2941 − 0.3804) × 0.5 ≈ 0.337.
            if (damagePercent <= 0) return 2f;
            float share = Math.Min(100, damagePercent) / 100f;
            if (share <= 0.1f) return CrackCuts[0] + (CrackCuts[1] - CrackCuts[0]) * (share - 0.01f) / 0.09f;
            float tenths = share * 10f;
            int i = Math.Min(9, (int)tenths);
            return CrackCuts[i] + (CrackCuts[i + 1] - CrackCuts[i]) * (tenths - i);
        }

        public static int CrackGrain(string mesh)
        {
            if (mesh == "crate") return 0;
            if (mesh == "huge_crate" || mesh == "very_big_crate") return 51;
            return -1;
        }

        public static double ConditionFactor(double health, bool alcohol, bool exempt = false)
        {
            health = Clamp(health, 0d, 100d);
            // Exempt cargo keeps full value. Alcohol keeps it at any health above 0 and drops to
            // 0.1 at 0. Other cargo keeps full value from 90 and below that gets 0.1 plus health /
            // 100, so 89 gives 0.99 and 0 gives 0.1.
            if (exempt || (alcohol ? health > 0d : health >= 90d)) return 1d;
            return alcohol ? 0.1 : 0.1 + health / 100d;
        }

        public static bool Ruined(double health)
        {
            return health < RuinedCondition;
        }

        public static float Ceiling(int good)
        {
            // Luxury-profile goods dry back only to 50; others dry to 80.
            if (PriceCurves.TryProfile(good, out PriceProfile profile) && profile == PriceProfile.Luxury) return LuxuryDryingCeiling;
            return DryingCeiling;
        }

        public static float EffectiveRain(float raw)
        {
            // Rain below 0.1 and non-finite values count as none.
            if (float.IsNaN(raw) || float.IsInfinity(raw) || raw < RainThreshold) return 0f;
            return raw;
        }

        public static bool DamagingImmersion(double depth, double cargoHeight)
        {
            // Immersion harms once water reaches 14% of the cargo's height: 0.14 for a height of
            // 1.
            return cargoHeight > 0d && depth > 0d && depth >= cargoHeight * ImmersionStart;
        }

        public static double RainDamagePerHour(double rain, double exposed)
        {
            // Rain at 8 on fully exposed cargo matches the immersion rate of 12.5 an hour; rain 4
            // at half exposure gives 3.125.
            return ImmersionPerHour * Math.Max(0d, rain) / RainAtImmersionRate * Clamp(exposed, 0d, 1d);
        }

        public static double OpenDryingPerHour(double clouds, double hour)
        {
            // Day runs from 6 to 17, and clouds above 2 count as cloudy. Clear days dry at the
            // full rate, cloudy days and clear nights at 0.75 of it, and cloudy nights at half.
            bool day = hour >= 6d && hour < 17d;
            bool cloudy = clouds > 2d;
            return ClearDayDryingPerHour * (day ? (cloudy ? 0.75 : 1d) : (cloudy ? 0.5 : 0.75));
        }

        public static double DryingPerHour(double exposed, double clouds, double hour)
        {
            return Clamp(exposed, 0d, 1d) * OpenDryingPerHour(clouds, hour);
        }

        // Cargo loses condition while wet and dries back up to the ceiling when nothing is wetting it.
        public static float AdvanceCondition(float health, double gameHours, bool noDry, bool waterContact, bool damagingWater, double rain, bool coverKnown, double exposed, double clouds, double hour, float ceiling = DryingCeiling)
        {
            gameHours = Math.Max(0d, gameHours);
            // Immersion and, when cover is known, rain add up. Any wetting only subtracts, floored
            // at 0, so health 60 immersed for 2 hours drops by 25 to 35.
            double wetting = (damagingWater ? ImmersionPerHour : 0d) + (coverKnown ? RainDamagePerHour(rain, exposed) : 0d);
            if (wetting > 0d) return (float)Math.Max(0d, health - gameHours * wetting);
            // Drying is blocked by water contact, any rain, noDry, unknown cover, ruined cargo, or
            // health already at the ceiling. Health above the ceiling is left as it is.
            if (waterContact || rain > 0d || noDry || !coverKnown || Ruined(health) || health >= ceiling) return health;
            // Health 79 on a clear day, fully exposed for 2 hours, would rise by about 2.89 but
            // stops at 80.
            return (float)Math.Min((double)ceiling, health + gameHours * DryingPerHour(exposed, clouds, hour));
        }

        public static bool WettingNow(bool damagingWater, double rain, bool coverKnown, double exposed)
        {
            // Mirrors the wetting test in AdvanceCondition, except that here rain counts only on
            // exposed cargo.
            return damagingWater || coverKnown && rain > 0d && exposed > 0d;
        }

        // Extra hint lines, pushed down far enough to clear the item's own text.
        public static string HintSuffix(string description, string lookText, int percent, bool loan, int cover = -1, int damage = -1)
        {
            var lines = new List<string>(3);
            // Up to four lines, in the order water, cover, cargo damage, loan. A negative value
            // skips its line.
            if (percent >= 0) lines.Add("Water Damage: " + percent.ToString(CultureInfo.InvariantCulture) + "%");
            if (cover >= 0) lines.Add("Cover: " + cover.ToString(CultureInfo.InvariantCulture) + "%");
            if (damage >= 0) lines.Add("Cargo Damage: " + damage.ToString(CultureInfo.InvariantCulture) + "%");
            if (loan) lines.Add("Respondentia");
            if (lines.Count == 0) return "";
            int lookLines = TextLines(lookText);
            int descriptionLines = TextLines(description);
            // The gap is the number of newlines before the extra lines: one more than the lines
            // the look text has beyond the description, at least 1, plus one for each extra line
            // past two. Description 2 lines, look 1, two extras: 1.
            int gap = Math.Max(1, lookLines - descriptionLines + 1) + Math.Max(0, lines.Count - 2);
            // Multi-line look text needs a larger gap. Look 3, description 1, three extras: 3 + 2
            // + 12 / 3 − 1 + 1 = 9, which beats the base of 4.
            if (lookLines >= 2)
                gap = Math.Max(gap, 3 + (lines.Count - 1) + ((lookLines - 2) * 10 + 2) / 3 - Math.Max(1, descriptionLines) + 1);
            return new string('\n', gap) + string.Join("\n", lines);
        }

        private static int TextLines(string text)
        {
            // Null or empty text has 0 lines; otherwise the count is one more than the newlines.
            if (string.IsNullOrEmpty(text)) return 0;
            int lines = 1;
            foreach (char c in text)
                if (c == '\n') lines++;
            return lines;
        }

        /// <summary>
        /// Each template set holds three variants that NewsLine picks by variant modulo the length.
        /// The foreign sets also use {2} and {4}, and the age set uses {3}.
        /// </summary>
        private static readonly string[] LocalDemand =
        {
            "Captains are flocking to {0}, mark me. They cannot get enough {1} there, and there's gold in it for whoever brings it.",
            "Word is {0} is crying out for {1}. Half the captains in this house have set their course for it already.",
            "There's not a crate of {1} left in {0}, they say. Any captain with a full hold will be paid handsomely."
        };

        private static readonly string[] ForeignDemand =
        {
            "We don't need anything here, praise the {4}. But {0} in {2} is in sore straits: there's no {1} to be had.",
            "Things are well enough here. 'Tis {0} in {2} that suffers; not a barrel of {1} in the whole town, I'm told.",
            "A crew put in from {2}. They say {0} has gone so long without {1} its merchants pay whatever is asked."
        };

        private static readonly string[] LocalProducer =
        {
            "Fortune smiles on you, captain! A patron told me {0} is drowning in {1} and selling it for a dime.",
            "Not far at all. {0} has more {1} than it knows what to do with; its merchants will take near any price.",
            "Try {0}, close by. Their warehouses are bursting with {1}, and they'll sell it cheap to be rid of it."
        };

        private static readonly string[] ForeignProducer =
        {
            "A fellow just back from {2} was boasting how cheap {1} is in {0}. Worth the voyage, I'd wager.",
            "You'll have to sail for it. In {0}, over in {2}, there's so much {1} they all but give it away.",
            "Ask in {2}. A merchant who sat at that very table swore {0} sells {1} cheaper than anywhere."
        };

        private static readonly string[] Age =
        {
            "The first ships set out for {0} {3}, so you'd best make haste. My thanks for the meal!",
            "This began {3}. Others will beat you to it if you dally. Much obliged for the food!",
            "It started {3}; the first sails are already over the horizon. Fair winds, and thank you kindly for the meal."
        };

        /// <summary>
        /// Indexed by the Outfit constants 0..5.
        /// </summary>
        public static readonly string[] OutfitNames = { "Al'Ankh", "Emerald", "Aestrin", "Lagoon", "Senna", "generic" };
        /// <summary>
        /// Indexed by home 0..2 in TraderPlan to build plan names.
        /// </summary>
        public static readonly string[] RegionNames = { "alankh", "emerald", "aestrin" };
        /// <summary>
        /// Speed factors at course angles from 0° to 180° in 45° steps, for TraderCourse.
        /// </summary>
        private static readonly double[] TraderCourseFactor = { 1.1, 1.2, 1d, 0.86, 0.8 };
        /// <summary>
        /// Paired stair depths and heights, both increasing. StairsAt and CabinFront interpolate in
        /// both directions, so the two tables must keep equal lengths and stay increasing.
        /// </summary>
        private static readonly double[] stairZ = { 6.62, 6.8, 7.2, 7.6, 8d, 8.4 };
        private static readonly double[] stairY = { 0.85, 1.04, 1.28, 1.47, 1.69, 1.93 };
        /// <summary>
        /// Half widths of the front deck for each 0.2 row from 8.96.
        /// </summary>
        private static readonly double[] frontDeckHalf = { 1.8, 1.6, 1.8, 1.6, 1.6, 1.6, 1.4, 1.4, 1.4, 1.2, 1.2, 1d, 1d, 0.8 };
        /// <summary>
        /// Eleven rates, for levels 0..10.
        /// </summary>
        private static readonly double[] InterestByLevel = { 0.7, 0.7, 0.6, 0.5, 0.4, 0.3, 0.25, 0.2, 0.15, 0.1, 0.05 };
        /// <summary>
        /// Crack cuts at 1% damage, then at 10%, 20% and so on up to 100%, falling as damage grows.
        /// </summary>
        private static readonly float[] CrackCuts = { 0.8471f, 0.5725f, 0.4824f, 0.3804f, 0.2941f, 0.2275f, 0.1647f, 0.1098f, 0.0745f, 0.0471f, 0.0353f };
        public static readonly Color WetOutlineColor = new Color(0.05f, 0.15f, 0.75f);

        // Newest flagged event if there is one, else the lowest third value, newest first on ties.
        internal static int BestEvent(IEnumerable<(int, bool, double)> from)
        {
            var all = from.ToList();
            if (all.Count == 0) return -1;
            var flagged = all.Where(e => e.Item2).ToList();
            // Here "newest" means the highest first value. Listing the input once means the filter
            // passed in by PickNews runs a single time.
            if (flagged.Count > 0) return flagged.Max(e => e.Item1);
            return all.OrderBy(e => e.Item3).ThenByDescending(e => e.Item1).First().Item1;
        }

        // The point of a mast line at height y.
        internal static double[] MastAt(double[] m, double y)
        {
            // m holds a point in its first three entries and a direction in the last three. The
            // direction is scaled so its y part reaches height y.
            double t = (y - m[1]) / m[4];
            return new[] { m[0] + m[3] * t, y, m[2] + m[5] * t };
        }

        internal static double MastDistance(double[] m, double[] p)
        {
            double[] at = MastAt(m, p[1]);
            // Horizontal distance only: the line's point at p's height against p's x and z.
            return Math.Sqrt((at[0] - p[0]) * (at[0] - p[0]) + (at[2] - p[2]) * (at[2] - p[2]));
        }

        private static int NearestMast(IList<double[]> masts, double[] p, bool[] skip)
        {
            // Masts flagged in skip are passed over, and the first index wins ties. Returns −1 if
            // every mast is skipped.
            int nearest = -1;
            for (int i = 0; i < masts.Count; i++)
                if (!skip[i] && (nearest < 0 || MastDistance(masts[i], p) < MastDistance(masts[nearest], p))) nearest = i;
            return nearest;
        }

        /// <summary>
        /// The values match the size texts read by LoadOf.
        /// </summary>
        public enum PalletLoad
        {
            None = 0,
            LargeCrate = 1,
            StandardCrate = 2,
            SmallCrate = 3,
            LargePackage = 4,
            MediumPackage = 5,
            StandardPackage = 6,
            SmallPackage = 7
        }

        /// <summary>
        /// look runs 0..23, length is a code 0..36 with 0 meaning plain, and width is in steps
        /// −2..12, the ranges PlankCode clamps to.
        /// </summary>
        public struct PlankShape
        {
            public int look;
            public int length;
            public int width;
            public bool end;
        }
    }
}
