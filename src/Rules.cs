/*
 * Holds the tuning constants and static calculations behind an economy and trade-fleet layer:
 * demand events and tavern news, market prices and quotes, mission rewards and modifiers,
 * warehouse restocking, loans and rentals, cargo water damage, tarps, plank, pole and pallet
 * encoding, and the steering geometry of trader ships. Most methods take plain inputs, read the
 * Content, FleetDefinitions, HullData and PriceCurves tables, and return a value, so callers own
 * all game state and the order of calls. The only static state any method changes is the mainCount
 * dictionary that MainGood clears and refills. Several helpers are layered. Quote builds on Price
 * and Spread, and MissionTotal builds on MissionGold and the category tables. PlankDecode,
 * ReadYardLine and ReadTally reverse PlankCode, YardLine and Tally.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace EconomyOverhaul
{
    public static class Rules
    {
        /// <summary>
        /// Each value is also an index into BoardSortNames, so the enum order and the name array
        /// must stay in step; BoardKey turns the chosen value into the number a board sorts on.
        /// </summary>
        public enum BoardSort { PerMile = 0, Gold = 1, Reputation = 2 }

        public static readonly string[] BoardSortNames = { "Gold per mile", "Gold reward", "Reputation reward" };
        /// <summary>
        /// Position 0 is the catch-all entry, so each region name from Content.Boards() sits one
        /// place later here than in its own list; the list is built once, when the class is first
        /// initialised.
        /// </summary>
        public static readonly string[] BoardRegionNames =
            new[] { "All regions" }.Concat(Content.Boards()).ToArray();

        public const int DemandEvents = 5;
        /// <summary>
        /// DemandExpired counts whole days from the start: an event started on day 10 expires from
        /// day 40 onward.
        /// </summary>
        public const int DemandExpiryDays = 30;
        /// <summary>
        /// DemandDone multiplies the cap by this share and negates it, so with cap 50 an event
        /// counts as met once supply rises above -10.
        /// </summary>
        public const float DemandDoneShare = 0.2f;
        /// <summary>
        /// KnowsLastDeparture compares a roll with this value: a roll of 0.39 reveals the departure
        /// and 0.4 does not.
        /// </summary>
        public const float LastDepartureKnown = 0.4f;

        public const float TavernFoodReach = 10f;
        public const string AskButton = "What news of other captains?";
        public const string GiveButton = "Give food";
        public const string WhereButton = "And where might I find such goods?";
        public const string AgeButton = "How old is this news?";

        /// <summary>
        /// Sentinel returned by CargoTable from level 9 up; MissionCargo passes it through
        /// untouched instead of scaling it.
        /// </summary>
        public const int NoCargoLimit = 999999;
        /// <summary>
        /// MissionGold takes this share of the trade profit for a local mission and
        /// WorldProfitShare for an ocean one, then adds DistanceFee per unit of distance.
        /// MissionWorthwhile requires the fee part alone not to exceed the profit.
        /// </summary>
        public const float LocalProfitShare = 0.02f;
        public const float WorldProfitShare = 0.05f;
        public const float DistanceFee = 0.5f;

        /// <summary>
        /// Applied by MissionGold after the profit share and distance fee are summed and before the
        /// category gold factor.
        /// </summary>
        public const float RewardMult = 2.5f;

        public const int MissionListCap = 30;

        public const int PristineRuinedRep = -50;
        public const int FragileRuinedRep = -100;

        /// <summary>
        /// WarehousePick treats a good as short when its fill ratio is under 1 - 0.15 = 0.85, and
        /// keeps it eligible for weighted restocking while it is under 1.15.
        /// </summary>
        public const double WarehouseBand = 0.15;
        public const float TraderCapacity = 0.25f;

        /// <summary>
        /// PurchaseDeficit uses this as the tier 2 share of a good's cap, between tier 1's 10% and
        /// the 2% of tiers 3 and 4.
        /// </summary>
        public const double QuietPortPull = 0.05;
        /// <summary>
        /// BookShiftRows returns one extra row only when a book lists more ports than this.
        /// </summary>
        public const int BookPageRows = 9;
        public const int SinkingLevels = 2;
        /// <summary>
        /// Added to the loan rate by BottomryBoxOwed, so a 1000 principal at rate 0.2 owes 1300
        /// there instead of 1200.
        /// </summary>
        public const double BottomryBoxExtra = 0.1;
        public const int RentalLevel = 3;
        /// <summary>
        /// Days covered by one rental charge. RentalDays subtracts 20 days for each charge already
        /// made, and NextRentDay places each charge 20 days after the previous one.
        /// </summary>
        public const int RentalPeriod = 20;
        public const double RentalCleanShare = 0.95;
        public const int OfficeLevel = 6;
        /// <summary>
        /// ClerkTurn multiplies this by the elapsed seconds, so half a second of turning moves the
        /// clerk 30 degrees.
        /// </summary>
        public const float ClerkTurnRate = 60f;
        public const float ClerkMoveHintSeconds = 5f;
        public const int TreasuryPrice = 100;
        public const int ClerkPrice = 50;
        public const int CartPrice = 100;
        public const int CooperationPrice = 500;
        public const int CrewPrice = 100;
        public const int FleetPrice = 200;
        public const int ItemsPrice = 500;
        public const int WharfPrice = 1500;
        public const int ClerkOwedDays = 30;

        /// <summary>
        /// PathWeight keeps full weight for points within 0.9 of the path line and fades to zero
        /// over a further OasisPathSoft, reaching zero at 1.8.
        /// </summary>
        public const float OasisPathHalf = 0.9f;
        public const float OasisPathSoft = 0.9f;
        public const float OasisPathGrassOver = 0.45f;
        public const float OasisPathStoneOver = 0.5f;
        public const float OasisPathJ = 32.4f;
        public const string OasisPathLayer = "Cobblestone Chaotic Red";
        public const int OasisPathGrid = 1024;

        /// <summary>
        /// Doubled treats two same-kind objects as copies when their positions are within 0.05 of
        /// each other, their scales within 0.005 and their rotations within DoubledDegrees.
        /// </summary>
        public const float DoubledDistance = 0.05f;
        public const float DoubledDegrees = 1f;
        /// <summary>
        /// YardSkip matches this as a name prefix with an ordinal comparison, so case must match
        /// exactly.
        /// </summary>
        public const string WharfYardName = "trade office wharf yard";
        public const string YardOwn = "this mod's own wharf yard";
        public const string YardEmpty = "no sails or no colours";
        public const double TraderShow = 3000;
        public const double TraderHide = 3200;
        /// <summary>
        /// Spread reuses this as the price at which the trading spread starts to narrow.
        /// </summary>
        public const double TraderNear = 1000;
        /// <summary>
        /// Prefix for trader keys that name a stock hull rather than a plan. TraderKey writes
        /// "stock-" followed by the hull number, and TraderPool parses the number back out.
        /// </summary>
        public const string StockKey = "stock-";
        public const int LaneLimit = 16;
        /// <summary>
        /// These numbers index OutfitNames, the six counters in OutfitKind and the kinds matched in
        /// PickOutfit, so they must stay 0 to 5 in the order OutfitNames lists them.
        /// </summary>
        public const int OutfitAlAnkh = 0;
        public const int OutfitEmerald = 1;
        public const int OutfitAestrin = 2;
        public const int OutfitLagoon = 3;
        public const int OutfitSenna = 4;
        public const int OutfitGeneric = 5;
        /// <summary>
        /// Default border for InStormRain: a point counts as inside the rain out to the storm
        /// radius plus a third of its range.
        /// </summary>
        public const double StormRainBorder = 0.33;

        public const double CargoSinkEase = 10;
        public const double TrimMost = 80;
        public const double PushLeast = 0.3;
        /// <summary>
        /// Hold threshold shared by GooseHeld, SquareSet and SailSideHeld. A sail changes state
        /// only after its switching condition has held at least this long, in the caller's heldFor
        /// units.
        /// </summary>
        public const double TrimHold = 7;
        /// <summary>
        /// GooseOn and GooseOff form a hysteresis band. Goose-winging starts at an apparent wind
        /// angle of 170 or more and stops only below 165, so angles between the two keep the
        /// current state.
        /// </summary>
        public const double GooseOn = 170;
        public const double GooseOff = 165;
        public const double BraceMost = 70;
        /// <summary>
        /// Square sails set at an apparent wind angle of 36 or more and furl only below 33;
        /// SquareTurns uses this three-degree gap as its hysteresis.
        /// </summary>
        public const double SquareSetAt = 36;
        public const double SquareFurlUnder = 33;
        public const double AllSquareBraceMost = 80;
        public const string FleetSailRefusal = "Fisherman's sails can't\njoin the trade fleet.";
        public const double SidePastBy = 5;
        /// <summary>
        /// TraderStrength maps a wind strength of 7 or less to 0.75 and of 21 or more to 1.25,
        /// linearly in between.
        /// </summary>
        public const double TraderWindLow = 7;
        public const double TraderWindHigh = 21;
        public const double TraderStrengthLow = 0.75;
        public const double TraderStrengthHigh = 1.25;
        public const double HullFar = 100;
        public const double LanternHeight = 4.3;
        public const double CabinWall = 6.62;
        public const double CabinBack = 2.1;
        public const double CabinFloor = 0.87;
        public const double CabinDoorEnd = 8.4;
        public const double FrontDeckY = 1.93;
        public const double FrontDeckBack = 8.8;
        /// <summary>
        /// FrontDeckFits checks rows starting at this z and spaced FrontDeckCell apart, one row for
        /// each entry of frontDeckHalf.
        /// </summary>
        private const double FrontDeckRow0 = 8.96;
        private const double FrontDeckCell = 0.2;
        public const double CopySolidSpeed = 15;
        public const double FurlRate = 0.15;
        public const double LegSpread = 20;
        public const double LegRoomSpare = 3;
        public const double SternwayShare = 0.5;
        public const double SternFirstOver = 90;
        public const double KeepHeadingOver = 10;
        /// <summary>
        /// TurnSlow gives full turning below 10 degrees off course and none above 60.
        /// </summary>
        public const double TurnFullUnder = 10;
        public const double TurnStopOver = 60;
        /// <summary>
        /// LaneEase reaches 1 once the ship is 300 from the nearer lane end.
        /// </summary>
        public const double LaneEaseStretch = 300;
        /// <summary>
        /// StraightEnd and SlideLength ignore legs shorter than 5 or longer than 50.5. StraightAxis
        /// is the two-degree window in which a leg counts as lined up with, or square to, the
        /// heading.
        /// </summary>
        public const double StraightMin = 5;
        public const double StraightMax = 50.5;
        public const double StraightAxis = 2;
        public const double StraightFullUnder = 2;
        public const double StraightStopOver = 6;
        /// <summary>
        /// InPortSpeed stops a ship whose gap is 8 or less and gives full speed at a gap of 8 + 20
        /// = 28.
        /// </summary>
        public const double StopShort = 8;
        public const double StopEase = 20;
        public const double WayMargin = 2;
        public const double SingleFileSpare = 6;
        public const double KeepRightUnder = 40;
        public const double KeepRightEdge = 2;
        public const double KeepRightAhead = 20;
        public const double BesideGap = 3;
        public const double AnchorGap = 4;
        public const double AnchorTolerance = 0.1;
        public const double LanternMastNear = 1;
        public const double LanternMastOff = 0.4;
        public const double RepLookSeconds = 8;
        public const double RepLookLeast = 60;
        public const double RepLookMost = 300;
        public const double RepCorridorMid = 3;
        public const double RepCorridorHigh = 10;
        public const double StillUnder = 0.3;
        public const double RepAsideSpare = 3;
        public const double RepClearHigh = 10;
        public const double SingleFileSpareHigh = 10;
        public const double BesideGapSea = 15;
        /// <summary>
        /// GiveSpeed scales speed from zero at a gap of GiveStop to full at GiveSlowFrom, so a gap
        /// of 40 gives half speed; BackStarts and BackSpeed use the smaller gaps below.
        /// </summary>
        public const double GiveSlowFrom = 60;
        public const double GiveStop = 20;
        public const double GiveBackUnder = 12;
        public const double GiveBackFastUnder = 8;
        public const double GiveBackShare = 0.25;
        public const double GiveBackMost = 1;
        public const double GiveBackFast = 0.75;
        public const double GiveClear = 3;
        public const double StillWait = 60;
        public const double GreetWithin = 40;
        public const double GreetAgain = 300;
        public const double GreetShow = 15;
        public const double BerthLineShow = 30;
        public const int GreetMost = 2;
        public const double HarbourSpare = 50;
        public const double ComingIn = 0.5;
        public const double YieldWithin = 60;
        public const double KeptStill = 600;
        /// <summary>
        /// Water damage per game hour for cargo standing in damaging water. Rain at
        /// RainAtImmersionRate on fully exposed cargo does the same damage, and lighter rain does
        /// proportionally less.
        /// </summary>
        public const double ImmersionPerHour = 12.5;
        public const double RainAtImmersionRate = 8;
        public const float RainThreshold = 0.1f;
        /// <summary>
        /// Ruined compares health with this value, and AdvanceCondition never dries ruined cargo.
        /// </summary>
        public const float RuinedCondition = 19.5f;
        /// <summary>
        /// AdvanceCondition dries cargo no higher than this; Ceiling swaps in LuxuryDryingCeiling
        /// for goods whose price profile is luxury.
        /// </summary>
        public const float DryingCeiling = 80f;
        public const float LuxuryDryingCeiling = 50f;
        /// <summary>
        /// Drying per game hour in the open on a clear day; OpenDryingPerHour scales it down for
        /// cloud and night.
        /// </summary>
        public const double ClearDayDryingPerHour = 1.4457831325301205;
        public const double ImmersionStart = 0.14;
        public const double HalfLight = 0.2;
        /// <summary>
        /// LanternCover clamps the option into 20 to 90 and then subtracts BigLanternCoverLess for
        /// big lanterns, so a big lantern covers 0 to 70.
        /// </summary>
        public const int LanternCoverLeast = 20;
        public const int LanternCoverMost = 90;
        public const int LanternCoverDefault = 70;
        public const int BigLanternCoverLess = 20;
        public const int BigLanternPrefab = 133;
        public const float WaterHoldSeconds = 10f;
        public const int OpenedBarrelPrice = 25;
        /// <summary>
        /// TarpHealth starts from this full value and subtracts TarpWearPerDay for each unit the
        /// clock advances while the tarp is worn.
        /// </summary>
        public const float TarpFullHealth = 100f;
        public const float TarpWearPerDay = 10f;
        /// <summary>
        /// TarpRain multiplies this by the tarp's top area and its sky share; ShipTarpRain caps the
        /// sum over one ship at TarpRainShipCap.
        /// </summary>
        public const float TarpRainPerArea = 0.006281407f;
        public const float TarpRainShipCap = 0.2f;
        public const string TarpDefault = "Default gray";
        public const string TarpCustom = "Custom Color";
        public const string TarpWeathered = "Weathered grey";
        public const string TarpCode = "Colour code";
        public const float TarpTie = 0.01f;
        /// <summary>
        /// PlankRepairPercent snaps a requested repair to multiples of 0.5 between 0.5 and 10.
        /// </summary>
        public const double PlankRepairLeast = 0.5;
        public const double PlankRepairMost = 10;
        public const double PlankRepairStep = 0.5;
        /// <summary>
        /// Radixes of the plank code. PlankCode packs look (24 values), length (37), width (15) and
        /// an end flag (2) into the low part, with thickness and grid size (21 values each) above
        /// it.
        /// </summary>
        public const int PlankLooks = 24;
        public const int PlankLengthCodes = 37;
        public const int PlankWidthCodes = 15;
        public const int PlankMinWidthSteps = -2;
        public const int PlankMaxWidthSteps = 12;
        public const int PlankGridSizes = 20;
        /// <summary>
        /// PlankLength returns this for length code 0. PlankMass divides by PlankLength0 ×
        /// PlankWidth0 = 0.132544, so an unchanged plank weighs exactly PlankMass0.
        /// </summary>
        public const float PlankLength0 = 0.872f;
        public const float PlankWidth0 = 0.152f;
        public const float PlankThickness = 0.045f;
        public const float PlankMass0 = 5f;
        public const int PlankBundleCount = 8;
        public const float PlankBundleMass = 40f;
        public const float FloatPerLb = 1.25f;
        public const float SurfaceFloat = 2.15f;
        /// <summary>
        /// Length codes 1 to 36 cover 0.5 to 4.0 in steps of 0.1: code 1 is 0.5 and code 36 is 0.5
        /// + 35 × 0.1 = 4.0.
        /// </summary>
        public const float PlankMinLength = 0.5f;
        public const float PlankMaxLength = 4f;
        public const float PlankLengthStep = 0.1f;
        public const float PlankWidthStep = 0.25f;
        public const float PlankGridStep = 0.05f;
        public const int PlankMaxThickSteps = 20;
        public const int PlankGridCodes = 21;
        /// <summary>
        /// One step of the upper digits: 24 × 37 × 15 × 2 = 26640, so thickness and grid sit above
        /// every combination of the four lower digits.
        /// </summary>
        public const int PlankCodeSpan = 26640;
        /// <summary>
        /// Largest valid code, 26640 × 21 × 21 − 1 = 11748239; PlankDecode rejects anything above
        /// it.
        /// </summary>
        public const int PlankTopCode = 11748239;
        /// <summary>
        /// Pole lengths are clamped to 0.2 to 8 and stored in tenths, 2 to 80.
        /// </summary>
        public const float PoleMin = 0.2f;
        public const float PoleMax = 8f;
        public const float PoleStep = 0.1f;
        public const float PoleShopLength = 2f;
        public const float PoleLbPerMetre = 2f;
        public const float PolePush = 1.25f;
        public const float PoleFender = 1.908f;
        public const double PoleStrip = 3.4;
        public const int PoleValue = 60;
        public const int PoleBundleCount = 4;
        public const int PoleBundleValue = 240;
        public const int PoleMaxDiameterSteps = 45;
        public const float PoleDiameterStep = 0.2f;
        /// <summary>
        /// PoleCode adds 10 per diameter step to the length. Because a length never exceeds 8,
        /// floor(code / 10) recovers the steps and the remainder is the length.
        /// </summary>
        public const float PoleCodeSpan = 10f;
        /// <summary>
        /// WoodHundredths picks these shares of lumber value, with the lower rates applying when
        /// the port number equals KiciaPort.
        /// </summary>
        public const int BundleHundredthsKicia = 10;
        public const int BundleHundredthsElsewhere = 12;
        public const int PalletHundredthsKicia = 20;
        public const int PalletHundredthsElsewhere = 24;
        public const int KiciaPort = 22;
        public const float PalletWidth = 1.45f;
        public const float PalletDepth = 1.28f;
        public const float PalletHeight = 0.25f;
        public const float PalletMass = 45f;
        public const float PalletLumber = 0.125f;
        public const int PalletValue = 750;
        public const float HalfDepth = 0.64f;
        public const float HalfMass = 22.5f;
        /// <summary>
        /// IsHalfMark tests health for this exact value, so the mark only works if the value is
        /// stored unchanged.
        /// </summary>
        public const float HalfMark = -645f;
        public const int HalfValue = 375;
        public const int HalfPlanks = 5;
        public const float PalletTopBoards = 0.04f;
        public const float PalletShade = 0.85f;
        /// <summary>
        /// RopeLoops offsets the rope by RopeHalf around the load. RopeOpening gives the z of the
        /// two vertical loops on a full pallet and HalfRopeOpening the single loop on a half
        /// pallet. RopeBand is the fraction of load height at which the horizontal band sits.
        /// </summary>
        public const float RopeHalf = 0.0125f;
        public const float RopeOpening = 0.295f;
        public const float RopeBand = 0.55f;
        public const float HalfRopeOpening = 0.025f;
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

        /// <summary>
        /// Ports missing from Content count as demand ports; listed ports qualify only if they are
        /// not vanilla and lack the "nodemand" tag.
        /// </summary>
        public static bool DemandPort(int port)
        {
            var p = Content.Port(port);
            return p == null || (!p.Vanilla && !p.Has("nodemand"));
        }

        public static bool DemandGood(int good)
        {
            return Content.Good(good)?.Demand == true;
        }

        /// <summary>
        /// A port fits a demand event only when it does not produce the good and its supply is
        /// below 1 but still above DemandTarget, the negative cap. With cap 100, a supply of 0.5
        /// fits and -100 does not.
        /// </summary>
        public static bool DemandFits(float production, float supply, float cap)
        {
            return production <= 0f && supply < 1f && supply > DemandTarget(cap);
        }

        public static bool DemandProducer(float production)
        {
            return production > 0f;
        }

        public static float DemandTarget(float cap)
        {
            return -cap;
        }

        /// <summary>
        /// A producer aims at its current supply or the cap, whichever is higher, so a surplus
        /// above the cap is never pulled back down here.
        /// </summary>
        public static float ProducerTarget(float cap, float supply)
        {
            return Math.Max(supply, cap);
        }

        public static float DemandDone(float cap)
        {
            return -DemandDoneShare * cap;
        }

        public static bool DemandComplete(float supply, float cap)
        {
            return supply > DemandDone(cap);
        }

        public static bool DemandExpired(int startDay, int day)
        {
            return day - startDay >= DemandExpiryDays;
        }

        /// <summary>
        /// Units still wanted beyond those already under way: enough to lift supply just above
        /// DemandDone. With cap 50, supply -30 and 5 in flight, the done line is -10 and floor(20)
        /// + 1 = 21 units are needed in all, so 16 are returned. The result is 0 once the event is
        /// complete or shipments cover it.
        /// </summary>
        public static int DemandNeed(float supply, int inFlight, float cap)
        {
            return DemandComplete(supply, cap) ? 0 : Math.Max(0, (int)Math.Floor(DemandDone(cap) - supply) + 1 - inFlight);
        }

        public static bool KnowsLastDeparture(float roll)
        {
            return roll < LastDepartureKnown;
        }

        public static bool DemandFetch(int need, int unitsHeadingThere)
        {
            return need > unitsHeadingThere;
        }

        /// <summary>
        /// A report counts as evidence of the event only if it was taken on or after the start day
        /// and still shows supply at or below the done line.
        /// </summary>
        public static bool DemandReported(int reportDay, float reportSupply, int startDay, float reportCap)
        {
            return reportDay >= startDay && !DemandComplete(reportSupply, reportCap);
        }

        /// <summary>
        /// A producer report qualifies from the start day when its supply is at least 1 minus the
        /// purchase deficit. With cap 100 at tier 1 the deficit is 10, so a supply of -9 or higher
        /// passes.
        /// </summary>
        public static bool ProducerReported(int reportDay, float reportSupply, int startDay, float reportCap, int tier)
        {
            return reportDay >= startDay && reportSupply >= 1 - PurchaseDeficit(reportCap, tier);
        }

        public static string FoodLine(string food)
        {
            return "Talk of other captains, is it? That's hungry work. Fetch us a plate of " + food + " and I'll tell you what I hear.";
        }

        /// <summary>
        /// Zero and negative day counts both read as "this very day".
        /// </summary>
        public static string When(int days)
        {
            return days > 0 ? (days == 1 ? "but a day ago" : days + " days ago") : "this very day";
        }

        public static string Ruler(int region)
        {
            return Content.Ruler(region);
        }

        /// <summary>
        /// Kind 0 picks demand lines, kind 1 producer lines and any other kind the age lines, each
        /// split into local and foreign. The double modulo maps any variant into range, including
        /// negative ones: -1 with three lines gives index 2. The placeholders receive port {0},
        /// good {1}, region {2}, the When text {3} and ruler {4}.
        /// </summary>
        public static string NewsLine(int kind, bool local, int variant, string port, string good, string region, int days,
                                      string ruler = "Sultan")
        {
            string[] lines = kind == 0 ? (local ? LocalDemand : ForeignDemand)
                : kind == 1 ? (local ? LocalProducer : ForeignProducer)
                : Age;
            return string.Format(lines[((variant % lines.Length) + lines.Length) % lines.Length],
                port, good, region, When(days), ruler);
        }

        /// <summary>
        /// Prefers news the player has not heard. Only when every event has been heard does it
        /// choose again from the full list, so heard news can repeat. Returns -1 only for an empty
        /// list.
        /// </summary>
        public static int PickNews(IList<(int id, bool line, double level)> events, ICollection<int> heard)
        {
            int pick = BestNews(events.Where(e => !heard.Contains(e.id)));
            return pick >= 0 ? pick : BestNews(events);
        }

        /// <summary>
        /// Events flagged with line win outright, highest id first. Otherwise the event with the
        /// lowest level is chosen, and among equal levels the one with the highest id.
        /// </summary>
        internal static int BestNews(IEnumerable<(int id, bool line, double level)> from)
        {
            var all = from.ToList();
            if (all.Count == 0) return -1;
            var lines = all.Where(e => e.line).ToList();
            return lines.Count > 0 ? lines.Max(e => e.id) : all.OrderBy(e => e.level).ThenByDescending(e => e.id).First().id;
        }

        /// <summary>
        /// Greedy wrap at the given width: a word goes on the current line if it fits with its
        /// separating space, otherwise it starts a new line. Words are never split, so a word
        /// longer than width stands alone on an over-long line. With width 10, "aaaa bbbb cccc"
        /// becomes "aaaa bbbb" and "cccc", because 9 + 1 + 4 exceeds 10. A run of spaces yields
        /// empty words, and each keeps one space.
        /// </summary>
        public static string Wrap(string text, int width = 33)
        {
            var result = new System.Text.StringBuilder();
            int line = 0;
            foreach (string word in text.Split(' '))
            {
                if (line > 0 && line + word.Length + 1 > width)
                {
                    result.Append('\n');
                    line = 0;
                }
                else if (line > 0)
                {
                    result.Append(' ');
                    line += 1;
                }
                result.Append(word);
                line += word.Length;
            }
            return result.ToString();
        }

        public static int PortRegionClamp(int region)
        {
            return Math.Max(0, Math.Min(Content.PortRegions - 1, region));
        }

        public static int AccountClamp(int region)
        {
            return Math.Max(0, Math.Min(Content.RegionCount - 1, region));
        }

        public static bool RegionIndex(int index)
        {
            return index >= 0 && index < Content.RegionCount;
        }

        public static bool NeverSold(int good)
        {
            return Content.Good(good)?.NoSale == true;
        }

        /// <summary>
        /// Creates a blank report for the player's own slot only when the array exists, the index
        /// is in range and the slot is empty. The return value tells the caller whether a report
        /// was created.
        /// </summary>
        public static bool EnsureOwnReport(PriceReport[] known, int self)
        {
            if (known == null || self < 0 || self >= known.Length || known[self] != null) return false;
            known[self] = new PriceReport();
            return true;
        }

        /// <summary>
        /// Deficit allowed as a rounded share of cap: 10% for tier 1, QuietPortPull for tier 2, 2%
        /// for tiers 3 and 4, and none outside 1 to 4. Cap 150 at tier 2 gives 7.5, which rounds
        /// away from zero to 8.
        /// </summary>
        public static int PurchaseDeficit(double cap, int tier)
        {
            if (tier < 1 || tier > 4) return 0;
            double share = tier == 1 ? 0.10 : tier == 2 ? QuietPortPull : 0.02;
            return (int)Math.Round(cap * share, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Goods with no row, or with no fixed source, can be bought anywhere; otherwise only at
        /// the port named by BuyFrom.
        /// </summary>
        public static bool PurchaseOriginAllowed(int port, int good)
        {
            GoodRow g = Content.Good(good);
            return g == null || g.BuyFrom < 0 || port == g.BuyFrom;
        }

        public static bool CapFlow(int good)
        {
            return Content.Good(good)?.CapFlow == true;
        }

        /// <summary>
        /// Capital ports use the good's CapitalCap when it is above zero and fall back to the
        /// ordinary Cap otherwise; unknown goods have cap 0.
        /// </summary>
        public static float FlowCap(int good, bool capital)
        {
            GoodRow g = Content.Good(good);
            return g == null ? 0f : capital && g.CapitalCap > 0f ? g.CapitalCap : g.Cap;
        }

        public static float PriceCap(int good)
        {
            return Content.Good(good)?.PriceCap ?? 0f;
        }

        public static bool CapitalPort(int port)
        {
            return Content.Port(port)?.Has("capital") == true;
        }

        /// <summary>
        /// Checks on "no…" tags are inverted. A port with no tags is therefore a destination, in
        /// the network, eligible for awards and missions and looked up, but is not a hub, lagoon,
        /// rough or mod-stocked port.
        /// </summary>
        public static bool DestinationPort(int port)
        {
            return !Content.PortHas(port, "nodestination");
        }

        public static bool NetworkPort(int port)
        {
            return !Content.PortHas(port, "nonetwork");
        }

        public static bool HubPort(int port)
        {
            return Content.PortHas(port, "hub");
        }

        public static int Hub()
        {
            return Content.Hub;
        }

        /// <summary>
        /// Hub ports keep their book in the gold currency; every other port returns -1.
        /// </summary>
        public static int BookCurrency(int port)
        {
            return HubPort(port) ? FxRules.GoldCurrency : -1;
        }

        public static bool LagoonPort(int port)
        {
            return Content.PortHas(port, "lagoon");
        }

        public static bool RoughPort(int port)
        {
            return Content.PortHas(port, "rough");
        }

        public static bool LiesFlat(int good)
        {
            return Content.Good(good)?.Lie == true;
        }

        /// <summary>
        /// Returns the index of the longest axis and of the shortest remaining axis, with ties
        /// keeping the lower index. For size (0.5, 2, 1) the longest axis is 1 and the narrower of
        /// the other two is axis 0, giving (1, 0).
        /// </summary>
        public static (int, int) LieAxes(Vector3 size)
        {
            int longest = 0;
            for (int a = 1; a < 3; a++) if (size[a] > size[longest]) longest = a;
            int width = longest == 0 ? 1 : 0;
            for (int a = 0; a < 3; a++) if (a != longest && size[a] < size[width]) width = a;
            return (longest, width);
        }

        public static bool AwardPort(int port)
        {
            return !Content.PortHas(port, "noaward");
        }

        public static bool MissionsFrom(int port)
        {
            return !Content.PortHas(port, "nomission");
        }

        public static bool ModStock(int port)
        {
            return Content.PortHas(port, "modrun");
        }

        public static bool LookupPort(int port)
        {
            return !Content.PortHas(port, "nolookup");
        }

        /// <summary>
        /// A port's own Account overrides the region passed in; ports with no row or a negative
        /// Account use that region.
        /// </summary>
        public static int Account(int port, int region)
        {
            PortRow p = Content.Port(port);
            return p == null || p.Account < 0 ? region : p.Account;
        }

        public static int IslandAccount(int island, int fallback)
        {
            return Content.IslandAccount(island, fallback);
        }

        /// <summary>
        /// Regions with no row use their own number as the currency.
        /// </summary>
        public static int RegionCurrency(int region)
        {
            return Content.Region(region)?.Currency ?? region;
        }

        public static int PortCurrency(int port, int region)
        {
            return RegionCurrency(Account(port, region));
        }

        /// <summary>
        /// Goods with a row but no price profile keep the game's own pricing; GameCycled marks
        /// goods with no row at all.
        /// </summary>
        public static bool GamePriced(int good)
        {
            GoodRow g = Content.Good(good);
            return g != null && !g.Profile.HasValue;
        }

        public static bool GameCycled(int good)
        {
            return Content.Good(good) == null;
        }

        /// <summary>
        /// Game-style flow: production times the roll, faded by distance from balance.
        /// InverseLerp(0.33 × softCap, 0, |supply|) is 1 at zero supply and 0 from a third of
        /// softCap onward. With softCap 300 and supply 50 it gives (50 − 99) / (0 − 99) ≈ 0.495.
        /// The production multiplier applies only when the port produces.
        /// </summary>
        public static float GameFlow(float supply, float production, float softCap, float productionMult, float roll)
        {
            return production * roll * Mathf.InverseLerp(softCap * 0.33f, 0f, Mathf.Abs(supply)) * (production > 0f ? productionMult : 1f);
        }

        public static bool TradedGood(int good)
        {
            return Content.Priced(good);
        }

        /// <summary>
        /// circulation is 1 at balanced supply and 0 at the cap in either direction. Saffron always
        /// uses its square. A producer uses the square while in surplus. In deficit a producer gets
        /// a boost from 1 up to 2 as the deficit nears productionDeficitLimit, or a flat 2 when no
        /// limit is set: cap 100, supply -40 and limit 80 give 1.5. A non-producer runs at 1 in
        /// surplus and at the square in deficit.
        /// </summary>
        public static double FlowFactor(double supply, double production, double cap, bool saffron, double productionDeficitLimit)
        {
            double circulation = Clamp(1 - Math.Abs(supply) / cap, 0, 1);
            if (saffron) return circulation * circulation;
            if (production > 0)
                return supply >= 0 ? circulation * circulation : 1 + (productionDeficitLimit > 0 ? Clamp(-supply / productionDeficitLimit, 0, 1) : 1);
            return supply >= 0 ? 1 : circulation * circulation;
        }

        /// <summary>
        /// Goods with a price profile take their multipliers from PriceCurves and move the value by
        /// the response. Tender squared is 1 − response, so factor equals response for responses
        /// between 0 and 1, up to float rounding. Surplus lowers the price, deficit raises it, and
        /// both paths round half to even. Goods without a profile scale the value directly: value
        /// 100, surplus 0.5, response 0.4 and positive supply give 100 × (1 − 0.2) = 80.
        /// </summary>
        public static double Price(double value, double supply, double cap, double surplus, double deficit, int good = 0)
        {
            double response = PriceCurves.Response(supply, cap, good);
            PriceProfile profile;
            if (PriceCurves.TryProfile(good, out profile))
            {
                surplus = PriceCurves.SurplusMultiplier((float)surplus, good);
                deficit = PriceCurves.DeficitMultiplier((float)deficit, good);
                float tender = (float)Math.Sqrt(1 - response);
                float factor = 1 - tender * tender;
                float cycle = supply >= 0 ? factor : -factor;
                return Round((float)value - (float)value * (float)(supply >= 0 ? surplus : deficit) * cycle);
            }
            return Math.Round(value * (supply >= 0 ? 1 - surplus * response : 1 + deficit * response), MidpointRounding.ToEven);
        }

        /// <summary>
        /// Trading spread as a share of price: 0.5% up to TraderNear, narrowing linearly to 0.01%
        /// at 30000 and staying there above it.
        /// </summary>
        public static double Spread(double price)
        {
            return 0.005 + -0.0049 * Clamp((price - TraderNear) / 29000, 0, 1);
        }

        /// <summary>
        /// Buying adds the spread and selling subtracts it, rounded half to even: a price of 1000
        /// quotes 1005 to buy and 995 to sell.
        /// </summary>
        public static int Quote(double value, double supply, double cap, double surplus, double deficit, bool buy, int good = 0)
        {
            double price = Price(value, supply, cap, surplus, deficit, good);
            return Round(price * (1 + (buy ? 1 : -1) * Spread(price)));
        }

        /// <summary>
        /// Spreads each pack port's production of priced goods over the main ports that are
        /// staying. A pack that makes a good hands equal negative shares to main ports that do not
        /// produce it. A pack that uses a good hands positive shares to producers, weighted by
        /// their production. Non-finite amounts, and goods with no takers, are reported in unshared
        /// instead.
        /// </summary>
        internal static Dictionary<int, decimal[]> PackShares(IEnumerable<SupplyRow> main, IEnumerable<SupplyRow> packs, ICollection<int> left,
                                                              Func<int, bool> priced, int goods, List<string> unshared)
        {
            var shares = new Dictionary<int, decimal[]>();
            // Sorting by port keeps the result deterministic and decides which port absorbs the
            // rounding leftover.
            SupplyRow[] staying = main.Where(r => !left.Contains(r.Port)).OrderBy(r => r.Port).ToArray();
            foreach (SupplyRow pack in packs.OrderBy(r => r.Port))
            {
                for (int good = 0; good < goods && good < pack.Production.Length; good++)
                {
                    float amount = pack.Production[good];
                    if (!priced(good) || amount == 0f) continue;
                    if (float.IsNaN(amount) || float.IsInfinity(amount))
                    {
                        unshared.Add("port " + pack.Port + "'s number for good " + good + " is not finite: not shared");
                        continue;
                    }
                    // Splitting in whole decimal hundredths avoids float error; amounts below half
                    // a hundredth round to zero and are skipped.
                    long hundredths = (long)Math.Round(Math.Abs((decimal)amount) * 100m, MidpointRounding.AwayFromZero);
                    if (hundredths == 0L) continue;
                    bool makes = amount > 0f;
                    SupplyRow[] takers = staying.Where(r => makes ? r.Production[good] <= 0f : r.Production[good] > 0f).ToArray();
                    if (takers.Length == 0)
                    {
                        unshared.Add("port " + pack.Port + (makes ? " makes " : " uses ")
                            + (hundredths / 100m).ToString("0.00", CultureInfo.InvariantCulture)
                            + " of good " + good + ", which " + (makes ? "every main port makes" : "no main port makes") + ": not shared");
                        continue;
                    }
                    // A pack using 3.00, with producers making 1 and 2, gets weights 1 and 2, so
                    // the parts are 100 and 200 hundredths. A pack making 1.00 over three takers
                    // gives 33 each and leaves 1, which the leftover step adds to the first taker,
                    // making 34, so the shares always sum exactly.
                    decimal[] weights = takers.Select(r => makes ? 1m : (decimal)r.Production[good]).ToArray();
                    decimal sum = weights.Sum();
                    long[] parts = new long[takers.Length];
                    long given = 0L;
                    for (int p = 0; p < takers.Length; p++)
                    {
                        parts[p] = (long)Math.Round(hundredths * weights[p] / sum, MidpointRounding.AwayFromZero);
                        given += parts[p];
                    }
                    parts[0] += hundredths - given;
                    for (int q = 0; q < takers.Length; q++)
                    {
                        decimal[] row;
                        if (!shares.TryGetValue(takers[q].Port, out row))
                            shares.Add(takers[q].Port, row = new decimal[goods]);
                        // Makers subtract from the takers' rows and users add to them; a row with
                        // one slot per good is created on first use.
                        row[good] += (makes ? -parts[q] : parts[q]) / 100m;
                    }
                }
            }
            return shares;
        }

        /// <summary>
        /// Keeps only positive good ids below the stock length; a null warehouse gives an empty
        /// array.
        /// </summary>
        public static int[] MigrationSales(int[] warehouse, int stockLength)
        {
            return (warehouse ?? new int[0]).Where(g => g > 0 && g < stockLength).ToArray();
        }

        public static bool MissionKept(int origin, int destination)
        {
            return Content.Managed(origin) && Content.Managed(destination);
        }

        /// <summary>
        /// Goods without a price profile have no mission category; any profile other than the three
        /// named ones counts as luxury.
        /// </summary>
        public static MissionCategory Category(int good)
        {
            PriceProfile profile;
            if (!MarketEntry.PriceCurves.TryProfile(good, out profile)) return MissionCategory.None;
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
                default: return "";
            }
        }

        public static int CategoryRep(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 2;
                case MissionCategory.Industrial: return 1;
                default: return 0;
            }
        }

        /// <summary>
        /// A good row's own Rep of zero or more overrides the category default; a missing row or a
        /// negative Rep falls back to CategoryRep.
        /// </summary>
        public static int GoodRep(int good)
        {
            GoodRow g = Content.Good(good);
            return g == null || g.Rep < 0 ? CategoryRep(Category(good)) : g.Rep;
        }

        public static float CategoryGold(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 2f;
                case MissionCategory.Industrial: return 1.5f;
                case MissionCategory.ConsumerGoods: return 1.25f;
                case MissionCategory.Staple: return 1.1f;
                default: return 1f;
            }
        }

        public static float CategoryReputation(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return 0.7f;
                case MissionCategory.Industrial: return 0.9f;
                case MissionCategory.ConsumerGoods: return 1.1f;
                case MissionCategory.Staple: return 1.3f;
                default: return 1f;
            }
        }

        public static float CategoryDistance(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.ConsumerGoods: return 1.1f;
                case MissionCategory.Staple: return 1.5f;
                default: return 1f;
            }
        }

        public static float CategoryCargo(MissionCategory c)
        {
            return c == MissionCategory.Staple || c == MissionCategory.ConsumerGoods ? 2 : 1;
        }

        public static int CategoryCargoOffset(MissionCategory c)
        {
            switch (c)
            {
                case MissionCategory.Luxury: return -1;
                case MissionCategory.ConsumerGoods: return -3;
                case MissionCategory.Staple: return -2;
                default: return 0;
            }
        }

        /// <summary>
        /// Capacity gained for a delivery, doubled for world missions. Industrial goods give 3 at
        /// the destination and luxury goods 3 at the origin, with 1 at the other end. Goods without
        /// a category give 2 or 6 at the origin and 1 or 3 at the destination, without further
        /// doubling. Industrial goods at the destination of a world mission give 3 × 2 = 6.
        /// </summary>
        public static int CapacityAward(MissionCategory c, bool world, bool origin)
        {
            int award;
            switch (c)
            {
                case MissionCategory.Staple: award = 3; break;
                case MissionCategory.ConsumerGoods: award = 2; break;
                case MissionCategory.Industrial: award = origin ? 1 : 3; break;
                case MissionCategory.Luxury: award = origin ? 3 : 1; break;
                default:
                    if (origin) return world ? 6 : 2;
                    return world ? 3 : 1;
            }
            return world ? 2 * award : award;
        }

        /// <summary>
        /// Cargo units allowed per level. Levels up to 5 give level + 3, with negative levels
        /// counting as 0. Levels 6 to 8 give 9 to 11, and level 9 and above has no limit.
        /// </summary>
        public static int CargoTable(int level)
        {
            if (level < 6) return Math.Max(0, level) + 3;
            switch (level)
            {
                case 6: return 9;
                case 7: return 10;
                case 8: return 11;
                default: return NoCargoLimit;
            }
        }

        /// <summary>
        /// Scales the table by the category cargo factor, rounds half up, adds the category offset
        /// and never goes below 1. Level 5 staple gives 8 × 2 − 2 = 14, level 0 consumer goods 3 ×
        /// 2 − 3 = 3, and level 0 luxury 3 − 1 = 2.
        /// </summary>
        public static int MissionCargo(int level, MissionCategory c)
        {
            int table = CargoTable(level);
            if (table == NoCargoLimit) return NoCargoLimit;
            return Math.Max(1, (int)Math.Floor(table * (double)CategoryCargo(c) + 0.5) + CategoryCargoOffset(c));
        }

        /// <summary>
        /// Reward before rounding: profit share plus distance fee, times RewardMult and the
        /// category gold factor. A local staple with profit 1000 and distance 100 gives 20 + 100 ×
        /// 0.5 × 1.5 = 95, × 2.5 = 237.5, × 1.1 = 261.25.
        /// </summary>
        public static float MissionGold(float profit, float distance, bool ocean, MissionCategory c)
            => (profit * (ocean ? WorldProfitShare : LocalProfitShare) + distance * DistanceFee * CategoryDistance(c)) * RewardMult * CategoryGold(c);

        public static bool MissionWorthwhile(float profit, float distance)
            => distance * DistanceFee <= profit;

        /// <summary>
        /// Rounds the gold, then truncates it to a multiple of the count so every unit pays the
        /// same whole amount: 261 over 4 units is 65 each, 260 in total. A zero or negative count
        /// pays nothing.
        /// </summary>
        public static int MissionTotal(float unitProfit, int count, float distance, bool ocean, MissionCategory c)
            => count > 0 ? Mathf.RoundToInt(MissionGold(unitProfit * count, distance, ocean, c)) / count * count : 0;

        /// <summary>
        /// Two mission slots at level 0 or below, one more per level, capped at 5 from level 3.
        /// </summary>
        public static int MaxMissions(int level) => Math.Min(5, Math.Max(0, level) + 2);

        /// <summary>
        /// Mail offers are always kept, and other offers are kept in order until cap of them have
        /// been counted. The counter advances only for non-mail entries, because || skips it when m
        /// is true: mail [false, true, false, false] with cap 2 keeps the first three.
        /// </summary>
        public static bool[] KeepOffers(bool[] mail, int cap)
        {
            int cargo = 0;
            return mail.Select(m => m || cargo++ < cap).ToArray();
        }

        /// <summary>
        /// Applies the same cap, but to the best-paying offers first, then maps the flags back to
        /// the original positions. OrderByDescending is stable, so offers with equal pay keep their
        /// original order.
        /// </summary>
        public static bool[] KeepOffersByPay(float[] pay, bool[] mail, int cap)
        {
            int[] order = Enumerable.Range(0, pay.Length).OrderByDescending(i => pay[i]).ToArray();
            bool[] kept = KeepOffers(order.Select(i => mail[i]).ToArray(), cap);
            bool[] result = new bool[pay.Length];
            for (int e = 0; e < order.Length; e++) result[order[e]] = kept[e];
            return result;
        }

        /// <summary>
        /// An offer survives an acceptance only if its count is positive and no larger than the
        /// stock left.
        /// </summary>
        public static bool[] KeepAfterAccept(int[] counts, int stock)
        {
            return counts.Select(c => c > 0 && c <= stock).ToArray();
        }

        /// <summary>
        /// Converts an amount to gold terms by dividing by the rate, so 500 at rate 2.5 is 200. A
        /// zero or negative rate leaves the amount unchanged.
        /// </summary>
        public static double RealValue(int amount, float rate)
        {
            return rate > 0f ? amount / (double)rate : amount;
        }

        /// <summary>
        /// Per-mile sorting divides gold by distance, and a zero distance falls back to the plain
        /// gold total.
        /// </summary>
        public static double BoardKey(BoardSort sort, double realTotal, float distance, int reputation)
        {
            switch (sort)
            {
                case BoardSort.Reputation: return reputation;
                case BoardSort.Gold: return realTotal;
                default: return distance > 0f ? realTotal / distance : realTotal;
            }
        }

        /// <summary>
        /// Indexes of offers in the chosen region, or of all offers when region is negative, best
        /// key first; equal keys keep their original order.
        /// </summary>
        public static int[] BoardOrder(double[] keys, int[] regions, int region)
        {
            return Enumerable.Range(0, keys.Length).Where(i => region < 0 || regions[i] == region).OrderByDescending(i => keys[i]).ToArray();
        }

        public static bool QuantityLocked(MissionModifier m)
        {
            return (m & (MissionModifier.Bulk | MissionModifier.Pristine | MissionModifier.Rush)) != 0;
        }

        /// <summary>
        /// Clamps the chosen count to between 1 and the offered count, treating an offer of zero as
        /// one: chosen 0 gives 1, and chosen 7 of 5 gives 5.
        /// </summary>
        public static int ChosenCount(int chosen, int offered)
        {
            return Math.Max(1, Math.Min(Math.Max(1, offered), chosen));
        }

        /// <summary>
        /// Scales a whole amount to a partial pick, rounding half away from zero: 100 for 2 of 3
        /// gives 67. Choosing the full offer or more, or an offer of zero, returns the whole.
        /// </summary>
        public static int ChosenShare(int whole, int chosen, int offered)
        {
            if (offered > 0 && chosen < offered)
                return (int)Math.Round((double)whole * Math.Max(0, chosen) / offered, MidpointRounding.AwayFromZero);
            return whole;
        }

        public static float RepScale(int chosen, int offered)
        {
            return offered > 0 && chosen < offered ? Math.Max(0, chosen) / (float)offered : 1f;
        }

        public static string ModifierPrefix(MissionModifier m)
        {
            return ((m & MissionModifier.Bulk) != 0 ? "Bulk " : "") + ((m & MissionModifier.Pristine) != 0 ? "Pristine " : "") + ((m & MissionModifier.Rush) != 0 ? "Rush " : "");
        }

        /// <summary>
        /// Bulk pays the normal per-unit gold, found by integer division, for the larger count: 260
        /// for 4 units is 65 each, so 8 units pay 520.
        /// </summary>
        public static int BulkGold(int normalTotal, int normalCount, int bulkCount)
        {
            return normalCount <= 0 ? normalTotal : normalTotal / normalCount * bulkCount;
        }

        /// <summary>
        /// Each of the four flags doubles the gold, so a bulk rush offer pays 4 times and all four
        /// flags together 16 times.
        /// </summary>
        public static int ModifierGold(MissionModifier m)
        {
            return ((m & MissionModifier.Bulk) != 0 ? 2 : 1) * ((m & MissionModifier.Pristine) != 0 ? 2 : 1)
                 * ((m & MissionModifier.Rush) != 0 ? 2 : 1) * ((m & MissionModifier.Fragile) != 0 ? 2 : 1);
        }

        /// <summary>
        /// Bulk adds 3 capacity. Rush adds 4 only where CapacityAward gives the category its larger
        /// award: at the destination for industrial goods and at the origin for luxury ones.
        /// </summary>
        public static int ModifierCapacity(MissionCategory c, MissionModifier m, bool origin)
        {
            return ((m & MissionModifier.Bulk) != 0 ? 3 : 0)
                 + ((m & MissionModifier.Rush) != 0 && (c == MissionCategory.Industrial && !origin || c == MissionCategory.Luxury && origin) ? 4 : 0);
        }

        public static float RushKnots(MissionCategory c)
        {
            return c == MissionCategory.Luxury ? 8f : 7.5f;
        }

        /// <summary>
        /// Days allowed for a rush: distance over 10, divided by distance per day. Distance per day
        /// is knots × 1.852 kilometres per hour over realDaySeconds / 3600 hours. Distance 1000 at
        /// 8 knots with 1800-second days gives 100 / 7.408 ≈ 13.499, rounded to 13.
        /// </summary>
        public static int RushDays(float missionDistance, float knots, float realDaySeconds)
        {
            return Mathf.RoundToInt(missionDistance / 10f / (knots * 1.852f * realDaySeconds / 3600f));
        }

        /// <summary>
        /// Bulk is possible only when stock covers twice the normal count.
        /// </summary>
        public static bool BulkDoubles(int normalCount, int stock)
        {
            return normalCount > 0 && stock >= 2 * normalCount;
        }

        /// <summary>
        /// Modifiers start at level 3; at level 3 each modifier needs a 50% roll, and from level 4
        /// that chance roll is skipped. Staples that can be doubled may get Bulk, damageable
        /// consumer goods Pristine and industrial goods Rush, one offer each. The sequence of
        /// roll() calls decides the outcome, so a repeatable roll source gives repeatable results.
        /// </summary>
        public static MissionModifier[] RollModifiers(MissionCategory[] categories, bool[] damageable, int level, Func<double> roll, bool[] doublable = null)
        {
            var result = new MissionModifier[categories.Length];
            if (level < 3) return result;
            bool always = level >= 4;

            int[] Of(MissionCategory c, bool fragileOnly)
                => Enumerable.Range(0, categories.Length).Where(i => categories[i] == c && (!fragileOnly || damageable[i])).ToArray();
            // A roll of exactly 1 would index past the end, so the pick is clamped to the last
            // element.
            int Pick(int[] from) => from[Math.Min(from.Length - 1, (int)(roll() * from.Length))];
            void Maybe(int[] from, MissionModifier m)
            {
                if (from.Length != 0 && (always || roll() < 0.5)) result[Pick(from)] |= m;
            }

            Maybe(Of(MissionCategory.Staple, false).Where(i => doublable == null || doublable[i]).ToArray(), MissionModifier.Bulk);
            Maybe(Of(MissionCategory.ConsumerGoods, true), MissionModifier.Pristine);
            Maybe(Of(MissionCategory.Industrial, false), MissionModifier.Rush);
            int[] luxury = Of(MissionCategory.Luxury, false);
            int[] fragile = Of(MissionCategory.Luxury, true);
            // Below level 4, luxury offers get independent chances of Pristine on a fragile one
            // and Rush on any one, and both may land on the same offer.
            if (!always)
            {
                Maybe(fragile, MissionModifier.Pristine);
                Maybe(luxury, MissionModifier.Rush);
                return result;
            }
            // From level 4, one luxury offer always gets Rush. When a fragile luxury exists it
            // also gets Pristine. Rush then goes to that same offer on a roll under 0.5, or when
            // it is the only luxury, and otherwise to another luxury offer.
            if (luxury.Length == 0) return result;
            if (fragile.Length == 0)
            {
                result[Pick(luxury)] |= MissionModifier.Rush;
                return result;
            }
            int pristineAt = Pick(fragile);
            result[pristineAt] |= MissionModifier.Pristine;
            int[] others = luxury.Where(i => i != pristineAt).ToArray();
            // roll() is drawn before others.Length is tested, so the number of rolls used here
            // does not depend on how many luxuries there are.
            result[roll() < 0.5 || others.Length == 0 ? pristineAt : Pick(others)] |= MissionModifier.Rush;
            return result;
        }

        public static float FragileOdds(int good)
        {
            return Content.Good(good)?.FragileOdds ?? 0f;
        }

        /// <summary>
        /// Port capacity rounded half away from zero, at least 1, plus 100: a capacity of 0.4 gives
        /// 101.
        /// </summary>
        public static int WarehouseCapacity(float portCapacity)
        {
            return Math.Max(1, (int)Math.Round((double)portCapacity, MidpointRounding.AwayFromZero)) + 100;
        }

        /// <summary>
        /// Fills 80% of the slots, rounding half away from zero: 101 slots give 81.
        /// </summary>
        public static int PrefillSlots(int capacity)
        {
            return (int)Math.Round(capacity * 0.8, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Good 0 never qualifies; the port must produce the good and the good must have a mission
        /// category.
        /// </summary>
        public static bool WarehouseGood(int good, float[] production)
        {
            return good > 0 && good < production.Length && production[good] > 0f && Category(good) != MissionCategory.None;
        }

        /// <summary>
        /// Chooses the next good to restock. Each producing good's target is its share of total
        /// production times capacity, and its fill is count over target. The least-filled good
        /// under 85% wins outright, the lower index on ties. Otherwise one good under 115% is drawn
        /// with production weights. Returns 0 when nothing qualifies and -1 when every stocked good
        /// is at or above 115%.
        /// </summary>
        public static int WarehousePick(int[] counts, float[] production, bool[] stocked, int capacity, double roll)
        {
            int n = Math.Min(production.Length, Math.Min(counts.Length, stocked.Length));
            double total = 0;
            for (int g = 1; g < n; g++) if (WarehouseGood(g, production)) total += production[g];
            if (total <= 0) return 0;
            int lowest = 0, last = 0;
            double lowestFill = double.MaxValue, bandWeight = 0;
            bool any = false;
            for (int g = 1; g < n; g++)
            {
                if (!WarehouseGood(g, production) || !stocked[g]) continue;
                any = true;
                // Capacity 100 with productions 3 and 1 gives targets 75 and 25. Counts 70 and 20
                // give fills of 0.93 and 0.8, so good 2 is returned at once.
                double fill = counts[g] / (production[g] / total * capacity);
                if (fill < 1 - WarehouseBand && fill < lowestFill)
                {
                    lowest = g;
                    lowestFill = fill;
                }
                if (fill < 1 + WarehouseBand)
                {
                    bandWeight += production[g];
                    last = g;
                }
            }
            if (!any) return 0;
            if (lowest > 0) return lowest;
            if (bandWeight <= 0) return -1;
            // A roll of 1, or float rounding, can leave left non-negative after the loop;
            // returning the last eligible good covers that case.
            double left = roll * bandWeight;
            for (int g = 1; g < n; g++)
            {
                if (!WarehouseGood(g, production) || !stocked[g] || counts[g] / (production[g] / total * capacity) >= 1 + WarehouseBand) continue;
                left -= production[g];
                if (left < 0) return g;
            }
            return last;
        }

        public static int BookTier(string group)
        {
            return FleetDefinitions.BookTier(group);
        }

        /// <summary>
        /// Each book threshold the rank has reached moves the group up one name. With thresholds 10
        /// and 20, rank 15 gives the group name followed by 2, rank 25 gives 3, and rank 5 gives
        /// the bare name.
        /// </summary>
        internal static string BookGroup(FleetDefinition d, int rank)
        {
            int passed = d.Book.Count(start => rank >= start);
            return passed != 0 ? d.Group + (passed + 1) : d.Group;
        }

        /// <summary>
        /// Any-unlock books open when any region's reputation reaches the tier. Region-unlock books
        /// treat home as a count and need more regions at the tier than that number, so home 1
        /// needs two regions. Other books need the tier in the home region itself, and a negative
        /// or out-of-range home never unlocks.
        /// </summary>
        public static bool BookUnlocked(string group, int home, int[] reps)
        {
            TraderKind kind = FleetDefinitions.BookKind(group);
            int tier = BookTier(group);
            if (kind != null && kind.Unlock == BookUnlock.Any)
            {
                foreach (int rep in reps) if (rep >= tier) return true;
                return false;
            }
            if (kind != null && kind.Unlock == BookUnlock.Regions)
            {
                int reached = 0;
                foreach (int rep in reps) if (rep >= tier) reached++;
                return home >= 0 && reached > home;
            }
            return home >= 0 && home < reps.Length && reps[home] >= tier;
        }

        public static bool BookReleases(int portLevel)
        {
            return portLevel > 0;
        }

        /// <summary>
        /// Compares only the positions both arrays share; a null array counts as no rise.
        /// </summary>
        public static bool LevelRose(int[] before, int[] now)
        {
            if (before == null || now == null) return false;
            for (int i = 0; i < Math.Min(before.Length, now.Length); i++) if (now[i] > before[i]) return true;
            return false;
        }

        /// <summary>
        /// Decides whether the first book makes the other redundant. Any-unlock books cover any
        /// book of equal or higher tier. Region-unlock books cover the same group with an equal or
        /// higher home count, or, from home 0, any home-unlock book of equal or higher tier.
        /// Otherwise the other book must be home-unlock or unknown, share the same home and have at
        /// least the first book's tier.
        /// </summary>
        public static bool BookCovers(string fg, int fh, string eg, int eh)
        {
            TraderKind first = FleetDefinitions.BookKind(fg);
            TraderKind other = FleetDefinitions.BookKind(eg);
            if (first != null && first.Unlock == BookUnlock.Any) return BookTier(eg) >= BookTier(fg);
            if (first != null && first.Unlock == BookUnlock.Regions)
                return eg == fg && eh >= fh || fh == 0 && other != null && other.Unlock == BookUnlock.Home && BookTier(eg) >= BookTier(fg);
            if (other != null && other.Unlock != BookUnlock.Home) return false;
            return fh == eh && BookTier(fg) <= BookTier(eg);
        }

        /// <summary>
        /// Accepted drinks are 2 to 13 except 9. Boat-type rumours take 2 to 8 and load-size
        /// rumours 2 to 4, so every drink that reveals load size also reveals boat type.
        /// </summary>
        public static bool RumorAccepted(int drink)
        {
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

        /// <summary>
        /// A report's weight grows linearly with age, so 10% at five days old and 0.1 per day
        /// counts as 15%. Negative ages count as zero.
        /// </summary>
        public static double ReportPull(double percent, int ageDays, double perDay)
        {
            return percent * (1 + perDay * Math.Max(0, ageDays));
        }

        /// <summary>
        /// The checks run in order and each may return. Trips to the same port, or to a port tagged
        /// nodestination, fail. Hub-trip kinds run only hub to home, home to hub, or from any other
        /// non-hub port to home. Every other trader avoids hub destinations, and unknown kinds may
        /// go anywhere else. Alternate kinds need exactly one own-port end and Either kinds at
        /// least one, checked before event trips. Distance and home-crossing rules follow, and last
        /// a lagoon rule requiring exactly one lagoon end.
        /// </summary>
        public static bool ValidRoute(string group, int origin, int destination, int home, int originRegion, int destinationRegion, double distance,
                                      bool forEvent = false, int eventRegion = -1)
        {
            if (origin == destination || !DestinationPort(destination)) return false;
            TraderKind kind = FleetDefinitions.Kind(group);
            if (kind != null && kind.HubTrips)
            {
                if (HubPort(origin) && destination == home) return true;
                if (origin == home && HubPort(destination)) return true;
                return !HubPort(origin) && origin != home && destination == home;
            }
            if (HubPort(destination)) return false;
            if (kind == null) return true;
            if (kind.OwnEnd == OwnEnd.Alternate)
                return FleetDefinitions.OwnPort(group, origin) != FleetDefinitions.OwnPort(group, destination);
            if (kind.OwnEnd == OwnEnd.Either)
                return FleetDefinitions.OwnPort(group, origin) || FleetDefinitions.OwnPort(group, destination);
            if (forEvent && (kind.Events == EventTrips.Any || kind.Events == EventTrips.Home && eventRegion == home && destinationRegion == home))
                return true;
            if (kind.MinDistance > 0 || kind.CrossHome)
                return distance > kind.MinDistance && (!kind.CrossHome || (originRegion == home) != (destinationRegion == home));
            return !kind.LagoonEnd || LagoonPort(origin) != LagoonPort(destination);
        }

        /// <summary>
        /// Place accounts return -1, and home-port accounts map the home port through portRegion.
        /// Otherwise home is read as a region index, and regions without a row, or that keep their
        /// own reputation, return -1.
        /// </summary>
        public static int HomeAccount(string group, int home, Func<int, int> portRegion)
        {
            TraderKind kind = FleetDefinitions.Kind(group);
            if (kind != null && kind.Account == KindAccount.Place) return -1;
            if (kind != null && kind.Account == KindAccount.HomePort)
                return portRegion == null || home < 0 ? -1 : portRegion(home);
            RegionRow region = Content.Region(home);
            return region == null || region.OwnRep ? -1 : region.Account;
        }

        public static int BookShiftRows(int ports)
        {
            return ports > BookPageRows ? 1 : 0;
        }

        /// <summary>
        /// If lo exceeds hi the result is lo; a NaN x passes through as NaN, because Math.Min and
        /// Math.Max return NaN for it.
        /// </summary>
        public static double Clamp(double x, double lo, double hi)
        {
            return Math.Max(lo, Math.Min(hi, x));
        }

        /// <summary>
        /// Rounds half to even and throws OverflowException, instead of wrapping, when the value or
        /// NaN does not fit an int: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        public static int Round(double x)
        {
            return checked((int)Math.Round(x, MidpointRounding.ToEven));
        }

        /// <summary>
        /// A saved hour of zero or less means none was stored; otherwise the save is stale when it
        /// differs from the game hour by more than 0.01 hours.
        /// </summary>
        public static bool StaleSave(double savedHour, double gameHour)
        {
            return savedHour > 0 && Math.Abs(savedHour - gameHour) > 0.01;
        }

        public static bool ModItem(int prefabIndex)
        {
            return prefabIndex >= 640 && prefabIndex <= 646;
        }

        /// <summary>
        /// A zero, negative or NaN radius means no limit; otherwise the squared distance in the x–z
        /// plane is compared with the squared radius.
        /// </summary>
        public static bool InPlace(double x, double z, double placeX, double placeZ, double radius)
        {
            return !(radius > 0) || (x - placeX) * (x - placeX) + (z - placeZ) * (z - placeZ) <= radius * radius;
        }

        /// <summary>
        /// Regions with an empty title fall back to their name; unknown regions give an empty
        /// string.
        /// </summary>
        internal static string RegionTitle(int region)
        {
            RegionRow r = Content.Region(region);
            if (r == null) return "";
            return r.Title.Length <= 0 ? r.Name : r.Title;
        }

        /// <summary>
        /// Float subtraction can leave tiny negatives such as -1e-10, and those are treated as
        /// zero.
        /// </summary>
        internal static double NormalizePenaltyResidue(double value)
        {
            return value < 0 && value >= -1e-8 ? 0 : value;
        }

        /// <summary>
        /// Floors with a 1e-8 allowance, so 2.9999999999 counts as 3 rather than 2; 3.25 gives 3
        /// with remainder 0.25.
        /// </summary>
        internal static int SplitPenalty(double penalty, out double remainder)
        {
            int whole = checked((int)Math.Floor(penalty + 1e-8));
            remainder = NormalizePenaltyResidue(penalty - whole);
            return whole;
        }

        /// <summary>
        /// Negative or NaN penalties throw. A penalty that reaches the reputation takes all of it,
        /// never less than 0, and drops the fraction, so 5.5 against 3 gives 3. Smaller penalties
        /// are split, so 2.5 against 10 gives 2 with 0.5 carried.
        /// </summary>
        internal static int RepaymentPenalty(double penalty, int reputation, out double remainder)
        {
            if (double.IsNaN(penalty) || penalty < 0) throw new ArgumentOutOfRangeException("penalty");
            if (penalty >= reputation)
            {
                remainder = 0;
                return Math.Max(0, reputation);
            }
            return SplitPenalty(penalty, out remainder);
        }

        /// <summary>
        /// The table covers levels 0 to 8, and negative levels read as 0. Level 9 and up has an
        /// infinite limit, which LoanCrateRep and BottomryRep test for.
        /// </summary>
        public static double CreditLimit(int level)
        {
            double[] limits = { 0, 10000, 20000, 40000, 60000, 80000, 100000, 200000, 400000 };
            return level < 9 ? limits[Math.Max(0, level)] : double.PositiveInfinity;
        }

        public static double Interest(int level)
        {
            return InterestByLevel[Math.Max(0, Math.Min(10, level))];
        }

        /// <summary>
        /// Reputation for a crate loan is the smaller of a share of required reputation and a share
        /// of the distance capped at range. Level 3 (limit 40000), required 100, distance 500 and
        /// range 300 give min(0.5, 30) = 0.5. Unlimited levels use the smaller shares 0.002 and
        /// 0.04.
        /// </summary>
        public static double LoanCrateRep(int level, int required, double distance, double range)
        {
            if (level < 1 || required <= 0 || !(distance > 0)) return 0;
            bool unlimited = double.IsPositiveInfinity(CreditLimit(level));
            return Math.Min((unlimited ? 0.002 : 0.005) * required, (unlimited ? 0.04 : 0.1) * Math.Min(distance, Math.Max(0, range)));
        }

        /// <summary>
        /// Repayment must fall after the start day and no later than the due day. Reputation scales
        /// with payout as a share of the credit limit, capped at 1, using the level 8 limit when
        /// the level is unlimited. Level 2, required 50 and a payout of 10000 against 20000 give
        /// 0.1 × 50 × 0.5 = 2.5, which Round takes to 2.
        /// </summary>
        public static int BottomryRep(int level, int required, double payoutUnits, int startDay, int dueDay, int day)
        {
            if (level < 1 || required <= 0 || !(payoutUnits > 0) || day > dueDay || day <= startDay) return 0;
            double limit = CreditLimit(level);
            bool unlimited = double.IsPositiveInfinity(limit);
            return Round((unlimited ? 0.05 : 0.1) * required * Math.Min(1, payoutUnits / (unlimited ? CreditLimit(8) : limit)));
        }

        /// <summary>
        /// Settles a debt from sale proceeds across two rates. The debt converts by saleRate /
        /// lenderRate. Payout is what the proceeds leave above it, rounded down, and shortfall is
        /// the unpaid debt converted back, rounded up. The 1e-8 allowances stop exact results from
        /// gaining or losing a unit to float error. Debt 100, proceeds 150, lenderRate 2 and
        /// saleRate 1 give owed 50 and payout 100.
        /// </summary>
        public static Settlement Settle(double debt, int proceeds, double lenderRate, double saleRate)
        {
            if (!(lenderRate > 0) || !(saleRate > 0)) throw new ArgumentOutOfRangeException("lenderRate");
            if (lenderRate == saleRate)
                return new Settlement
                {
                    Payout = (int)Math.Floor(Math.Max(0, proceeds - debt)),
                    Shortfall = (int)Math.Ceiling(Math.Max(0, debt - proceeds))
                };
            double owed = debt * saleRate / lenderRate;
            return new Settlement
            {
                Payout = proceeds >= owed ? (int)Math.Floor(proceeds - owed + 1e-8) : 0,
                Shortfall = proceeds < owed ? (int)Math.Ceiling(debt - proceeds * lenderRate / saleRate - 1e-8) : 0
            };
        }

        /// <summary>
        /// How much further a balance fell below zero, divided by rate: before -10 and after -30
        /// gives 20 / rate. A balance ending at or above zero gives 0.
        /// </summary>
        public static double NewlyUnpaid(int before, int after, double rate)
        {
            return Math.Max(0, Math.Max(0, -(double)after) - Math.Max(0, -(double)before)) / rate;
        }

        /// <summary>
        /// Rate per level, with the level clamped to 0..10; level 0 lends at 0.
        /// </summary>
        public static double BottomryRate(int level)
        {
            return new[] { 0, 0.35, 0.35, 0.3, 0.25, 0.2, 0.17, 0.14, 0.1, 0.05, 0.03 }[Math.Max(0, Math.Min(10, level))];
        }

        /// <summary>
        /// Term in days: 0 below level 1, 20 up to level 3, 25 up to level 6, 30 above that.
        /// </summary>
        public static int BottomryTerm(int level)
        {
            if (level < 1) return 0;
            if (level <= 3) return 20;
            return level <= 6 ? 25 : 30;
        }

        /// <summary>
        /// Each late day adds 10% of the base rate, up to 10 days: 0.2 three days late becomes
        /// 0.26, and from 10 days on it is 0.4.
        /// </summary>
        public static double BottomryLateRate(double baseRate, int daysLate)
        {
            return baseRate * (1 + 0.1 * Math.Max(0, Math.Min(10, daysLate)));
        }

        /// <summary>
        /// For principal 1000 at rate 0.2, the three forms owe 1200 normally, 1400 remotely and
        /// 1300 in a box, each rounded half to even.
        /// </summary>
        public static int BottomryOwed(int principal, double rate)
        {
            return Round(principal * (1 + rate));
        }

        public static int BottomryRemote(int principal, double rate)
        {
            return Round(principal * (1 + 2 * rate));
        }

        public static int BottomryBoxOwed(int principal, double rate)
        {
            return Round(principal * (1 + rate + BottomryBoxExtra));
        }

        /// <summary>
        /// Converts a price from gold into the local currency: divide by the gold rate, then
        /// multiply by the local one.
        /// </summary>
        public static double RentalValue(int price, double goldRate, double localRate)
        {
            return price / goldRate * localRate;
        }

        public static int RentalDeposit(double value)
        {
            return Round(0.2 * value);
        }

        public static int RentalDaily(double value)
        {
            return Round(0.05 * value);
        }

        /// <summary>
        /// Days not yet billed: time since the start less 20 days per charge already made. Before
        /// any charge at least one day is billed, even on the start day, while later charges may
        /// bill zero. Start 0, day 25 and one charge give 5.
        /// </summary>
        public static int RentalDays(int startDay, int day, int charges)
        {
            int days = day - startDay - RentalPeriod * charges;
            return charges != 0 ? Math.Max(0, days) : Math.Max(1, days);
        }

        public static int NextRentDay(int startDay, int charges)
        {
            return startDay + RentalPeriod * (charges + 1);
        }

        /// <summary>
        /// Multiplies in float and rounds half to even; the cleaning and repair fees scale this
        /// base.
        /// </summary>
        public static int ShipyardBase(int price)
        {
            return (int)Math.Round((double)(price * 3.5f));
        }

        public static int CleaningFee(int price, float rate)
        {
            return (int)Math.Round((double)(ShipyardBase(price) * rate * 2.25f));
        }

        public static int RepairFee(int price, float rate, float hullDamage, float capacity)
        {
            return (int)Math.Round((double)(ShipyardBase(price) * rate * hullDamage * capacity * 0.1f));
        }

        /// <summary>
        /// Each sail pays price × rate × share × Hole over (Area, at least 1, plus Full). The sum
        /// is rounded once, so small per-sail fees add up before rounding. Null input gives 0.
        /// </summary>
        public static int SailRepairFee(IEnumerable<SailHoles> sails, float rate, float share)
        {
            float fee = 0f;
            if (sails != null)
                foreach (SailHoles s in sails)
                    fee += s.Price * rate * share * s.Hole / (Math.Max(1f, s.Area) + s.Full);
            return (int)Math.Round((double)fee);
        }

        /// <summary>
        /// Sale value falls linearly with condition, clamped to 0..1, and rounds down; zero or
        /// negative prices pass unchanged.
        /// </summary>
        public static int CrewSalePrice(int price, double condition)
        {
            return price > 0 ? (int)Math.Floor(price * Math.Max(0, Math.Min(1, condition))) : price;
        }

        public static int CoinClamp(int coin)
        {
            return Mathf.Clamp(coin, 0, Content.RegionCount - 1);
        }

        public static bool OfficeLeavesOut(int good)
        {
            return Content.Good(good)?.NoOffice == true;
        }

        /// <summary>
        /// An office costs 10% of the house price rounded up, at least 1: 1234 gives 124.
        /// </summary>
        public static int OfficePrice(int housePrice)
        {
            return Math.Max(1, (int)Math.Ceiling(housePrice * 0.1));
        }

        /// <summary>
        /// Only the sign of dir counts, negative time is ignored, and the result is wrapped into
        /// [0, 360): yaw 350 turning positive for half a second becomes 20.
        /// </summary>
        public static float ClerkTurn(float yaw, int dir, float seconds)
        {
            float turned = (yaw + Math.Sign(dir) * ClerkTurnRate * Math.Max(0f, seconds)) % 360f;
            return turned < 0f ? turned + 360f : turned;
        }

        /// <summary>
        /// Builds the unit quaternion for a turn of yaw degrees about the vertical axis, from the
        /// half angle yaw × π / 360.
        /// </summary>
        public static Quaternion ClerkFacing(float yaw)
        {
            double half = yaw * Math.PI / 360;
            return new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        }

        /// <summary>
        /// Key names passed as null are left out, and the rotate part appears only when at least
        /// one turn key is given.
        /// </summary>
        public static string ClerkMoveHint(string place, string cancel, string turnLeft, string turnRight)
        {
            return "Aim at where clerk stand. Left click" + (place != null ? " or " + place : "") + " to place. "
                + (turnLeft != null && turnRight != null ? turnLeft + "/" + turnRight + " to rotate. "
                    : turnLeft != null ? turnLeft + " to rotate. "
                    : turnRight != null ? turnRight + " to rotate. " : "")
                + "Right click" + (cancel != null ? " or " + cancel : "") + " to cancel.";
        }

        public static bool WharfHouse(int house)
        {
            return Content.House(house)?.Wharf != null;
        }

        /// <summary>
        /// A ship leaving the fleet pays back 80% of the hull price, rounded down, unless it is
        /// kept.
        /// </summary>
        public static int FleetLeavePay(int hullPrice, bool kept)
        {
            return kept ? 0 : (int)Math.Floor(hullPrice * 0.8);
        }

        /// <summary>
        /// ClerkSalaryValue is one over the gold rate, so the salary is the daily rate measured
        /// against gold, rounded, and at least 1.
        /// </summary>
        public static int ClerkSalary(double dailyRate)
        {
            return Math.Max(1, (int)Math.Round(ClerkSalaryValue * dailyRate));
        }

        public static bool OfficeAbsent(bool inStock, float production)
        {
            return !inStock && !(production > 0f);
        }

        /// <summary>
        /// Adds to one counter in a "key:value key:value" text and writes the whole text back in
        /// invariant format; ReadTally has already merged any repeated keys.
        /// </summary>
        public static string Tally(string tally, int index, int add)
        {
            Dictionary<int, int> counts = ReadTally(tally);
            int had;
            counts[index] = (counts.TryGetValue(index, out had) ? had : 0) + add;
            var ic = CultureInfo.InvariantCulture;
            return string.Join(" ", counts.Select(kv => kv.Key.ToString(ic) + ":" + kv.Value.ToString(ic)).ToArray());
        }

        /// <summary>
        /// A wharf berth applies only to a fleet ship with no destination that started from this
        /// very port, and only when that port has a wharf.
        /// </summary>
        public static bool WharfBerthFor(bool fleetShip, int destination, int origin, int port, IEnumerable<int> wharfPorts)
        {
            return fleetShip && destination < 0 && origin == port && port >= 0 && wharfPorts != null && wharfPorts.Contains(port);
        }

        /// <summary>
        /// Finds order lines of the form "amount: label" whose label is a wharf-free service and
        /// whose amount is a non-zero integer. Each is rewritten in place to "0: label", and the
        /// total removed is returned, so "120: hull repair" becomes "0: hull repair" and adds 120.
        /// The first ": " splits the line and may not start it. When changed is given, each rewrite
        /// is recorded as an old/new pair.
        /// </summary>
        public static int FreeAtWharf(IList<string> lines, IList<string[]> changed = null)
        {
            int freed = 0;
            for (int i = 0; lines != null && i < lines.Count; i++)
            {
                string line = lines[i];
                int colon = line != null ? line.IndexOf(": ", StringComparison.Ordinal) : -1;
                int amount;
                if (colon > 0 && Array.IndexOf(WharfFreeLines, line.Substring(colon + 2)) >= 0
                    && int.TryParse(line.Substring(0, colon), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount) && amount != 0)
                {
                    string free = "0: " + line.Substring(colon + 2);
                    freed += amount;
                    lines[i] = free;
                    changed?.Add(new[] { line, free });
                }
            }
            return freed;
        }

        /// <summary>
        /// A negative total is shown as a positive refund.
        /// </summary>
        public static string OrderTotalLine(int total, string coin)
        {
            return total >= 0 ? "TOTAL: " + total + " " + coin : "TOTAL: " + (-total) + " " + coin + " refund";
        }

        /// <summary>
        /// Parses "key:value" entries split on single spaces. Entries with no colon after their
        /// first character, or with non-integer parts, are skipped, and repeated keys are summed:
        /// "1:2 x 1:3" gives key 1 with 5.
        /// </summary>
        public static Dictionary<int, int> ReadTally(string tally)
        {
            var counts = new Dictionary<int, int>();
            if (string.IsNullOrEmpty(tally)) return counts;
            var ic = CultureInfo.InvariantCulture;
            var style = NumberStyles.Integer;
            foreach (string entry in tally.Split(' '))
            {
                int colon = entry.IndexOf(':');
                int key, value, had;
                if (colon > 0 && int.TryParse(entry.Substring(0, colon), style, ic, out key) && int.TryParse(entry.Substring(colon + 1), style, ic, out value))
                    counts[key] = (counts.TryGetValue(key, out had) ? had : 0) + value;
            }
            return counts;
        }

        /// <summary>
        /// Returns the key with the largest positive count, the first one met on ties; with no
        /// positive count it returns -1 and a count of 0.
        /// </summary>
        public static int Most(string tally, out int count)
        {
            count = 0;
            int most = -1;
            foreach (KeyValuePair<int, int> kv in ReadTally(tally))
            {
                if (kv.Value > count)
                {
                    count = kv.Value;
                    most = kv.Key;
                }
            }
            return most;
        }

        /// <summary>
        /// Converts with the smooth rates and charges no fee; the live rates are only reported
        /// back. When requestBuy is set, amount is what the player wants to receive, and the amount
        /// given is rounded up. Otherwise amount is what is given, and the received amount is
        /// rounded down. With sold rate 2 and bought rate 1, giving 10 yields 5, and asking for 5
        /// costs 10. The 1e-9 allowances keep exact conversions from rounding one unit the wrong
        /// way.
        /// </summary>
        public static FxExchange FlatExchange(double[] smooth, double[] live, int sold, int bought, int amount, bool requestBuy)
        {
            var result = new FxExchange { Error = "Choose currencies and an amount" };
            if (smooth == null || live == null || smooth.Length < Content.RegionCount || live.Length < Content.RegionCount
                || !Content.HasCurrency(sold) || !Content.HasCurrency(bought) || sold == bought || amount <= 0)
                return result;
            double soldRate = smooth[sold];
            double boughtRate = smooth[bought];
            if (!(soldRate > 0) || !(boughtRate > 0))
            {
                result.Error = "Currency runs out!";
                return result;
            }
            double give = requestBuy ? Math.Ceiling(amount * soldRate / boughtRate - 1e-9) : amount;
            if (give > int.MaxValue)
            {
                result.Error = "Amount exceeds wallet limit";
                return result;
            }
            double gross = give * boughtRate / soldRate;
            double get = Math.Floor(gross + 1e-9);
            if (get < 1)
            {
                result.Error = "Amount too small";
                return result;
            }
            if (get > int.MaxValue)
            {
                result.Error = "Amount exceeds wallet limit";
                return result;
            }
            result.Valid = true;
            result.Error = null;
            result.Sold = (int)give;
            result.Received = (int)get;
            result.GrossReceived = gross;
            result.Fee = 0;
            result.SellRate = live[sold];
            result.BuyRate = live[bought];
            return result;
        }

        public static float PathLength(IList<Vector2> p)
        {
            float length = 0f;
            for (int i = 1; i < p.Count; i++) length += (p[i] - p[i - 1]).magnitude;
            return length;
        }

        /// <summary>
        /// Point at distance s along the polyline. Distances past the end clamp to the last point
        /// and negative ones to the first; a single point returns itself and an empty path returns
        /// the origin.
        /// </summary>
        public static Vector2 PathAt(IList<Vector2> p, float s)
        {
            for (int i = 1; i < p.Count; i++)
            {
                float segment = (p[i] - p[i - 1]).magnitude;
                if (s <= segment || i == p.Count - 1)
                    return Vector2.Lerp(p[i - 1], p[i], segment > 0f ? Mathf.Clamp01(s / segment) : 0f);
                s -= segment;
            }
            return p.Count > 0 ? p[p.Count - 1] : Vector2.zero;
        }

        /// <summary>
        /// Starts with the point at s0 and adds only vertices more than 0.01 beyond it, so a vertex
        /// lying at s0 is not repeated.
        /// </summary>
        public static List<Vector2> PathFrom(IList<Vector2> p, float s0)
        {
            var result = new List<Vector2> { PathAt(p, s0) };
            float along = 0f;
            for (int i = 1; i < p.Count; i++)
            {
                along += (p[i] - p[i - 1]).magnitude;
                if (along > s0 + 0.01f) result.Add(p[i]);
            }
            return result;
        }

        /// <summary>
        /// Projects the point onto each segment, clamped to that segment, and returns the distance
        /// along the path of the nearest projection. Ties keep the earlier segment, and zero-length
        /// segments project onto their start.
        /// </summary>
        public static float PathAlong(IList<Vector2> p, float x, float z)
        {
            float best = float.MaxValue, bestAlong = 0f, along = 0f;
            for (int i = 1; i < p.Count; i++)
            {
                float ax = p[i - 1].x, az = p[i - 1].y;
                float dx = p[i].x - ax, dz = p[i].y - az;
                float len2 = dx * dx + dz * dz;
                float t = len2 > 0f ? Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / len2) : 0f;
                float ex = ax + dx * t - x, ez = az + dz * t - z;
                float d2 = ex * ex + ez * ez;
                float len = (float)Math.Sqrt(len2);
                if (d2 < best)
                {
                    best = d2;
                    bestAlong = along + t * len;
                }
                along += len;
            }
            return bestAlong;
        }

        /// <summary>
        /// Returns the indexes of items that copy an earlier kept item: same kind, position within
        /// DoubledDistance, scale within 0.005 and rotation within DoubledDegrees. The angle
        /// between rotations is 2 × acos(|dot|): the absolute value makes q and −q count as one
        /// rotation, and clamping to 1 keeps acos defined. The first item of each group is kept and
        /// later ones are reported.
        /// </summary>
        public static List<int> Doubled(IList<int> kinds, IList<Vector3> places, IList<Quaternion> turns, IList<Vector3> scales)
        {
            var doubled = new List<int>();
            var kept = new List<int>();
            for (int c = 0; c < places.Count; c++)
            {
                bool copy = false;
                foreach (int k in kept)
                {
                    if (kinds[k] != kinds[c] || (places[k] - places[c]).magnitude > DoubledDistance || (scales[k] - scales[c]).magnitude > 0.005f) continue;
                    float dot = Math.Min(1f, Math.Abs(Quaternion.Dot(turns[k], turns[c])));
                    if (2f * (float)Math.Acos(dot) * Mathf.Rad2Deg <= DoubledDegrees)
                    {
                        copy = true;
                        break;
                    }
                }
                if (copy) doubled.Add(c);
                else kept.Add(c);
            }
            return doubled;
        }

        /// <summary>
        /// Shortest distance from the point to the polyline; a path with fewer than two points
        /// returns float.MaxValue.
        /// </summary>
        public static float PathDistance(IList<Vector2> p, float x, float z)
        {
            float best = float.MaxValue;
            for (int i = 1; i < p.Count; i++)
            {
                float ax = p[i - 1].x, az = p[i - 1].y;
                float dx = p[i].x - ax, dz = p[i].y - az;
                float len2 = dx * dx + dz * dz;
                float t = len2 > 0f ? Mathf.Clamp01(((x - ax) * dx + (z - az) * dz) / len2) : 0f;
                float ex = ax + dx * t - x, ez = az + dz * t - z;
                best = Math.Min(best, ex * ex + ez * ez);
            }
            return best != float.MaxValue ? (float)Math.Sqrt(best) : best;
        }

        /// <summary>
        /// Smoothstep of a linear fall-off: full weight within OasisPathHalf and zero from 1.8. At
        /// distance 1.35 the linear weight is 0.5 and smoothstep keeps it at 0.5; at 1.575 the
        /// linear 0.25 becomes 0.156.
        /// </summary>
        public static float PathWeight(float distance)
        {
            float over = distance - OasisPathHalf;
            float w = over <= 0f ? 1f : Mathf.Clamp01(1f - over / OasisPathSoft);
            return w * w * (3f - 2f * w);
        }

        /// <summary>
        /// Raises layer li to weight w and rescales the other layers by (1 − w) / (1 − had), so a
        /// cell whose layers summed to 1 still does. A cell already at w or above, or within 0.004
        /// below it, is left alone and reports false. If the layer was already nearly full, the
        /// others are zeroed instead of being divided by almost zero.
        /// </summary>
        public static bool PaintCell(float[,,] a, int y, int x, int li, float w)
        {
            float had = a[y, x, li];
            if (w <= had + 0.004f) return false;
            float rest = had < 0.999f ? (1f - w) / (1f - had) : 0f;
            for (int layers = a.GetLength(2), l = 0; l < layers; l++)
                a[y, x, l] = l == li ? w : a[y, x, l] * rest;
            return true;
        }

        /// <summary>
        /// Lowers layer li to o and hands the excess to the other layers in proportion to mix, or
        /// evenly when the mix weights are zero, so the cell total is unchanged. Nothing happens
        /// when the layer is already at or below o.
        /// </summary>
        public static void TakeOff(float[,,] a, int y, int x, int li, float o, float[] mix)
        {
            int layers = a.GetLength(2);
            float excess = a[y, x, li] - o;
            if (excess <= 0f) return;
            float weight = 0f;
            for (int l = 0; l < layers; l++) if (l != li) weight += mix[l];
            for (int l = 0; l < layers; l++)
                if (l != li) a[y, x, l] += weight > 0f ? excess * mix[l] / weight : excess / Math.Max(1, layers - 1);
            a[y, x, li] = o;
        }

        /// <summary>
        /// Doubles the resolution of a splat map by bilinear sampling, treating the map as square
        /// with both sizes taken from its first dimension. Fine cell fy maps to coarse position (fy
        /// + 0.5) / 2 − 0.5. Fine row 0 therefore samples −0.25, clamped onto coarse row 0, and
        /// fine row 1 samples 0.25, a quarter of the way to row 1.
        /// </summary>
        public static float[,,] FinerGrid(float[,,] a)
        {
            int n = a.GetLength(0);
            int layers = a.GetLength(2);
            int fine = n * 2;
            var result = new float[fine, fine, layers];
            for (int fy = 0; fy < fine; fy++)
            {
                float sy = (fy + 0.5f) * 0.5f - 0.5f;
                int y0 = Math.Min(n - 1, Math.Max(0, (int)Math.Floor((double)sy)));
                int y1 = Math.Min(n - 1, y0 + 1);
                float ty = Mathf.Clamp01(sy - y0);
                for (int fx = 0; fx < fine; fx++)
                {
                    float sx = (fx + 0.5f) * 0.5f - 0.5f;
                    int x0 = Math.Min(n - 1, Math.Max(0, (int)Math.Floor((double)sx)));
                    int x1 = Math.Min(n - 1, x0 + 1);
                    float tx = Mathf.Clamp01(sx - x0);
                    float w00 = (1f - tx) * (1f - ty), w01 = tx * (1f - ty), w10 = (1f - tx) * ty, w11 = tx * ty;
                    for (int l = 0; l < layers; l++)
                        result[fy, fx, l] = a[y0, x0, l] * w00 + a[y0, x1, l] * w01 + a[y1, x0, l] * w10 + a[y1, x1, l] * w11;
                }
            }
            return result;
        }

        /// <summary>
        /// Yards whose name starts with the wharf-yard name are skipped as own yards. Other yards
        /// are skipped when they have no sails or no colours, and null means the yard is used.
        /// </summary>
        public static string YardSkip(string name, int sails, int colours)
            => name == null || !name.StartsWith(WharfYardName, StringComparison.Ordinal) ? sails <= 0 || colours <= 0 ? YardEmpty : null : YardOwn;

        public static readonly string[] YardSources = { "shipyard Al'Ankh", "shipyard E DragonCliffs", "shipyard Aestrin" };
        /// <summary>
        /// Regions 0 to 2 accept only their listed shipyard names. Later regions accept any name
        /// while nothing is stored, and after that only the stored name.
        /// </summary>
        public static bool YardSource(int region, string name, string stored)
            => region >= 0 && !string.IsNullOrEmpty(name)
               && (region >= YardSources.Length ? stored == null || name == stored : name == YardSources[region]);

        /// <summary>
        /// True when every yard sail matches the sail at its slot in the full list. A slot outside
        /// that list, a null argument or a count mismatch gives false.
        /// </summary>
        public static bool SameSails<T>(IList<T> yard, IList<T> all, IList<int> slots, Func<T, T, bool> same)
        {
            if (yard == null || all == null || slots == null || same == null || yard.Count != slots.Count) return false;
            for (int a = 0; a < slots.Count; a++) if (slots[a] < 0 || slots[a] >= all.Count || !same(yard[a], all[slots[a]])) return false;
            return true;
        }

        /// <summary>
        /// Order matters, so the same numbers in another order are not equal.
        /// </summary>
        public static bool SameNumbers(IList<int> a, IList<int> b)
        {
            return a != null && b != null && a.SequenceEqual(b);
        }

        static string Numbers(IEnumerable<int> list)
            => string.Join(" ", list.Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());

        /// <summary>
        /// Writes "region|name|sails|colours" with space-separated numbers. Returns null when the
        /// line could not be read back: negative region, empty name, a name containing a pipe or
        /// line break, an empty list or a negative number.
        /// </summary>
        public static string YardLine(int region, string name, IList<int> sails, IList<int> colours)
            => region < 0 || string.IsNullOrEmpty(name) || name.IndexOfAny(new[] { '|', '\r', '\n' }) >= 0
               || sails == null || sails.Count == 0 || colours == null || colours.Count == 0 || sails.Concat(colours).Any(n => n < 0)
               ? null : region.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + name + "|" + Numbers(sails) + "|" + Numbers(colours);

        /// <summary>
        /// Reverses YardLine. Trailing line breaks are trimmed. The line fails on anything but four
        /// fields, an empty name, a bad or negative region, or an empty or invalid number list. The
        /// outputs then stay at -1 and null, because they are only assigned together at the end.
        /// </summary>
        public static bool ReadYardLine(string line, out int region, out string name, out int[] sails, out int[] colours)
        {
            region = -1; name = null; sails = colours = null;
            string[] field = (line ?? "").TrimEnd('\r', '\n').Split('|');
            if (field.Length != 4 || field[1].Length == 0) return false;
            var ic = System.Globalization.CultureInfo.InvariantCulture;
            var style = System.Globalization.NumberStyles.Integer;
            int[] ReadNumbers(string text)
            {
                var list = new List<int>();
                foreach (string token in text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int n;
                    if (!int.TryParse(token, style, ic, out n) || n < 0) return null;
                    list.Add(n);
                }
                return list.Count <= 0 ? null : list.ToArray();
            }
            int code;
            if (!int.TryParse(field[0], style, ic, out code) || code < 0) return false;
            int[] s = ReadNumbers(field[2]), c = ReadNumbers(field[3]);
            if (s == null || c == null) return false;
            (region, name, sails, colours) = (code, field[1], s, c);
            return true;
        }

        /// <summary>
        /// Builds a log sentence comparing the new lists with the previous ones. Added and removed
        /// use set difference, so repeated numbers collapse: was [1, 2] and now [2, 3] reads "2
        /// sails (was 2; added 3; removed 1)".
        /// </summary>
        public static string YardChange(IList<int> wasSails, IList<int> sails, IList<int> wasColours, IList<int> colours)
        {
            string sentence = sails.Count + " sails";
            if (wasSails == null) sentence += " (no list before)";
            else if (SameNumbers(wasSails, sails)) sentence += " (unchanged)";
            else
            {
                var added = sails.Except(wasSails).ToList();
                var removed = wasSails.Except(sails).ToList();
                sentence += " (was " + wasSails.Count + (added.Count == 0 && removed.Count == 0
                    ? ", the same sails in another order"
                    : "; added " + (added.Count > 0 ? Numbers(added) : "none") + "; removed " + (removed.Count > 0 ? Numbers(removed) : "none")) + ")";
            }
            return sentence + ", colours " + Numbers(colours) + (wasColours == null ? " (no list before)"
                : SameNumbers(wasColours, colours) ? " (unchanged)" : " (were " + Numbers(wasColours) + ")");
        }

        /// <summary>
        /// Chooses which objects to draw within a pool size. Drawn objects in sight are always
        /// kept, even beyond the pool. Remaining room is filled nearest first: already drawn
        /// objects out of sight; new objects while fresh slots remain (pool minus those already
        /// drawn); after that only new objects out of sight. With pool 3, A drawn in sight, B drawn
        /// out of sight at 5 and C new in sight at 2, there are 2 rooms and 1 fresh slot, so C and
        /// then B are added.
        /// </summary>
        public static bool[] PickDrawn(IList<double> distance, IList<bool> drawn, IList<bool> inSight, int pool)
        {
            int n = distance.Count;
            int drawnInSight = 0, drawnCount = 0;
            bool[] pick = new bool[n];
            for (int i = 0; i < n; i++)
            {
                if (!drawn[i]) continue;
                drawnCount++;
                if (inSight[i])
                {
                    pick[i] = true;
                    drawnInSight++;
                }
            }
            int room = Math.Max(0, pool - drawnInSight);
            int fresh = Math.Max(0, pool - drawnCount);
            foreach (int k in Enumerable.Range(0, n).Where(i => !drawn[i] || !inSight[i]).OrderBy(i => distance[i]).ThenBy(i => i))
            {
                if (room == 0) break;
                if (drawn[k])
                {
                    pick[k] = true;
                    room--;
                }
                else if (fresh > 0)
                {
                    pick[k] = true;
                    room--;
                    fresh--;
                }
                else if (!inSight[k])
                {
                    pick[k] = true;
                    room--;
                }
            }
            return pick;
        }

        /// <summary>
        /// Keys starting with StockKey name a stock hull whose number follows, and an unparsable
        /// number reads as hull 0. Other keys are plan names looked up in Content.
        /// </summary>
        public static int TraderPool(string key)
        {
            if (key == null) return 0;
            if (key.StartsWith(StockKey))
            {
                int hull;
                int.TryParse(key.Substring(StockKey.Length), out hull);
                return HullData.Pool(hull);
            }
            return Content.PlanPool(key);
        }

        public static string TraderKey(string plan, int hull)
        {
            return plan ?? StockKey + hull;
        }

        public static int TraderLantern(int hull)
        {
            return HullData.LanternItem(hull);
        }

        /// <summary>
        /// A plan's own lantern wins when it names one; a negative value falls back to the hull's
        /// lantern.
        /// </summary>
        public static int TraderLantern(string plan, int hull)
        {
            int lantern = TraderRigs.Lantern(plan);
            return lantern < 0 ? TraderLantern(hull) : lantern;
        }

        /// <summary>
        /// Every lantern a trader hull or rig could carry, each listed once.
        /// </summary>
        public static IEnumerable<int> TraderLanterns()
            => HullData.Hulls.Select(h => TraderLantern(h))
                .Concat(TraderRigs.Lanterns()).Distinct();

        /// <summary>
        /// Matches by case-insensitive substring in a fixed order. "East Swamp" is tested before
        /// "East", so swamp materials map to Lagoon rather than Emerald. Unmatched or null
        /// materials give -1.
        /// </summary>
        public static int OutfitKind(string material)
        {
            if (material == null) return -1;
            bool Has(string s) => material.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
            return Has("AlAnkh") ? OutfitAlAnkh : Has("East Swamp") ? OutfitLagoon
                 : Has("East") ? OutfitEmerald : Has("Medi") ? OutfitAestrin : Has("Senna") ? OutfitSenna
                 : Has("Generic") ? OutfitGeneric : -1;
        }

        /// <summary>
        /// The outfit kind most parts share; ties go to the lower kind number, and no matching part
        /// gives -1.
        /// </summary>
        public static int OutfitKind(IEnumerable<string> partMaterials)
        {
            int[] counts = new int[6];
            foreach (string material in partMaterials)
            {
                int kind = OutfitKind(material);
                if (kind >= 0) counts[kind]++;
            }
            int best = -1;
            for (int k = 0; k < counts.Length; k++)
                if (counts[k] > 0 && (best < 0 || counts[k] > counts[best])) best = k;
            return best;
        }

        public static int HelmsmanStyle(string group, int home, bool ffl)
        {
            FleetDefinition d = TraderEntry.FleetDefinitions.Look(group, home, ffl);
            return d != null ? Array.IndexOf(OutfitNames, d.OutfitName) : -1;
        }

        /// <summary>
        /// Splits a line into two rows at the word break that makes the wider row narrowest, using
        /// the supplied width measure. Earlier breaks win ties, and a single word comes back
        /// unchanged.
        /// </summary>
        public static string EvenRows(string line, Func<string, float> width)
        {
            string[] words = line.Split(' ');
            if (words.Length < 2) return line;
            string best = line;
            float widest = float.MaxValue;
            for (int cut = 1; cut < words.Length; cut++)
            {
                string top = string.Join(" ", words, 0, cut);
                string bottom = string.Join(" ", words, cut, words.Length - cut);
                float w = Math.Max(width(top), width(bottom));
                if (w < widest)
                {
                    widest = w;
                    best = top + "\n" + bottom;
                }
            }
            return best;
        }

        /// <summary>
        /// Random index that avoids repeating last. With a valid last, it draws from count − 1
        /// values and shifts those at or past last up one: count 4, last 1 and roll 0.5 give 1,
        /// shifted to 2. With one line, or without a usable last, any index can come up. A roll of
        /// 1 is clamped.
        /// </summary>
        public static int PickLine(int count, int last, double roll)
        {
            if (count <= 0) return -1;
            if (count == 1 || last < 0 || last >= count) return Math.Max(0, Math.Min(count - 1, (int)(roll * count)));
            int pick = Math.Max(0, Math.Min(count - 2, (int)(roll * (count - 1))));
            return pick < last ? pick : pick + 1;
        }

        /// <summary>
        /// Fallback chain for a crew outfit: an unworn one of the wanted style, then an unworn
        /// generic one, then any unworn one, then any at all; -1 only when there are no outfits.
        /// </summary>
        public static int PickOutfit(int style, IList<int> kinds, ICollection<int> worn, double roll)
        {
            List<int> all = Enumerable.Range(0, kinds.Count).ToList();
            List<int> Free(Func<int, bool> fits) => all.Where(i => fits(i) && !worn.Contains(i)).ToList();
            List<int> pick = style >= 0 ? Free(i => kinds[i] == style) : new List<int>();
            if (pick.Count == 0 && style >= 0) pick = Free(i => kinds[i] == OutfitGeneric);
            if (pick.Count == 0) pick = Free(i => true);
            if (pick.Count == 0) pick = all;
            if (pick.Count == 0) return -1;
            return pick[Math.Max(0, Math.Min(pick.Count - 1, (int)(roll * pick.Count)))];
        }

        /// <summary>
        /// A definition with one plan uses it for every place; with several plans, the place must
        /// index one, or null is returned.
        /// </summary>
        public static string TraderPlan(string group, int home, bool ffl, int place)
        {
            FleetDefinition d = TraderEntry.FleetDefinitions.Look(group, home, ffl);
            if (d == null || d.Plans.Length == 0) return null;
            if (d.Plans.Length == 1) return d.Plans[0];
            return place < 0 || place >= d.Plans.Length ? null : d.Plans[place];
        }

        public static bool InStormRain(double distance, double radius, double range, double border = StormRainBorder)
        {
            return distance <= radius + border * Math.Max(0, range);
        }

        /// <summary>
        /// Unheld cargo eases at 0.25; held cargo eases faster on larger hull classes, at 1, 1.5
        /// and 2.
        /// </summary>
        public static double TiltEase(int hullClass, bool held)
        {
            if (!held) return 0.25;
            return hullClass == 0 ? 1 : hullClass == 1 ? 1.5 : 2;
        }

        public static double HeightEase(bool held)
        {
            return held ? 1 : 0;
        }

        /// <summary>
        /// Zero, negative or NaN inputs give no sink.
        /// </summary>
        public static double CargoSink(double mass, double forceMultiplier)
        {
            if (!(mass > 0) || !(forceMultiplier > 0)) return 0;
            return mass / (1000 * forceMultiplier);
        }

        public static bool WaitHeld(bool waitingInPort, bool atItsPlace)
        {
            return waitingInPort && !atItsPlace;
        }

        /// <summary>
        /// Sheets out to half the apparent wind angle, never tighter than sheetedIn nor looser than
        /// 80: an angle of −120 gives 60.
        /// </summary>
        public static double TrimOut(double awa, double sheetedIn)
        {
            return Clamp(Math.Abs(awa) / 2, sheetedIn, TrimMost);
        }

        public static bool JunkSquare(int prefab)
        {
            return prefab >= 27 && prefab <= 29 || prefab >= 100 && prefab <= 103;
        }

        /// <summary>
        /// Sine of the attack angle clamped to ±90 degrees, never below 0.3: 10 degrees gives 0.17,
        /// which is raised to 0.3.
        /// </summary>
        public static double PushShare(double attack)
        {
            return Math.Max(PushLeast, Math.Sin(Clamp(attack, -90, 90) * Math.PI / 180));
        }

        public static bool GooseTurns(bool on, double awa)
        {
            return on ? Math.Abs(awa) < GooseOff : Math.Abs(awa) >= GooseOn;
        }

        /// <summary>
        /// Away from open sea the goose-wing is off. At sea the state flips only once the switching
        /// condition has held for TrimHold, and otherwise stays as it was.
        /// </summary>
        public static bool GooseHeld(bool on, double awa, double heldFor, bool atSea)
        {
            if (!atSea) return false;
            return GooseTurns(on, awa) && heldFor >= TrimHold ? !on : on;
        }

        /// <summary>
        /// Odd-numbered sails take the opposite side, so alternate sails spread to both sides.
        /// </summary>
        public static int GooseSide(int order, int side)
        {
            return order % 2 != 0 ? -side : side;
        }

        public static double SquareBraceMost(bool allSquare)
        {
            return allSquare ? AllSquareBraceMost : BraceMost;
        }

        /// <summary>
        /// Braces by 106 minus the apparent wind angle, kept between 0 and 70, or 80 for all-square
        /// rigs: 60 degrees gives 46 and 150 gives 0.
        /// </summary>
        public static double SquareBrace(double awa, bool allSquare = false)
        {
            return Clamp(106 - Math.Abs(awa), 0, SquareBraceMost(allSquare));
        }

        /// <summary>
        /// With that brace, an apparent wind of 60 gives an attack of 60 + 46 − 90 = 16.
        /// </summary>
        public static double SquareAttack(double awa, double brace)
        {
            return Math.Abs(awa) + brace - 90;
        }

        public static bool SquareTurns(bool set, double awa)
        {
            return set ? Math.Abs(awa) < SquareFurlUnder : Math.Abs(awa) >= SquareSetAt;
        }

        public static bool SquareSet(bool set, double awa, double heldFor, bool atSea)
        {
            if (!atSea) return false;
            return SquareTurns(set, awa) && heldFor >= TrimHold ? !set : set;
        }

        public static bool SquareAtApproach(double awa)
        {
            return Math.Abs(awa) >= SquareSetAt;
        }

        /// <summary>
        /// All-square rigs keep their sails set whatever the angle or place.
        /// </summary>
        public static bool SquareSet(bool set, double awa, double heldFor, bool atSea, bool allSquare)
        {
            return allSquare || SquareSet(set, awa, heldFor, atSea);
        }

        /// <summary>
        /// Every kind must equal 3, and an empty list is not all-square; this and SquaresKept
        /// enumerate kinds more than once.
        /// </summary>
        public static bool AllSquare(IEnumerable<int> kinds)
        {
            return kinds.Any() && kinds.All(k => k == 3);
        }

        public static bool SquaresKept(IEnumerable<int> kinds)
        {
            return kinds.Contains(3) && !kinds.Contains(2);
        }

        public static bool SailsOut(bool allSquare, bool underWay, bool berthed)
        {
            return underWay || allSquare && !berthed;
        }

        public static bool FleetSailRefused(string sailName)
        {
            return sailName != null && sailName.StartsWith("Fisherman's ", StringComparison.Ordinal);
        }

        /// <summary>
        /// Turns the wind into a signed angle across the sail's side. Reports true when that angle
        /// passes the line by SidePastBy without reaching 175; a zero side never passes.
        /// </summary>
        public static bool SidePast(int side, double wind, double line)
        {
            double across = -side * wind;
            return side != 0 && across >= line + SidePastBy && across <= 175;
        }

        /// <summary>
        /// Switches to the other side only after SidePast has held for TrimHold.
        /// </summary>
        public static int SailSideHeld(int side, double wind, double line, double heldFor)
        {
            return SidePast(side, wind, line) && heldFor >= TrimHold ? -side : side;
        }

        public static int Leeward(double wind)
        {
            return wind >= 0 ? 1 : -1;
        }

        /// <summary>
        /// A wind of 14 lies halfway between 7 and 21 and gives 1.0.
        /// </summary>
        public static double TraderStrength(double strength)
        {
            return TraderStrengthLow + (TraderStrengthHigh - TraderStrengthLow) * Clamp((strength - TraderWindLow) / (TraderWindHigh - TraderWindLow), 0, 1);
        }

        /// <summary>
        /// Course factor from the angle acos(courseCos), linear between 45-degree points: 1.1 at
        /// 0°, 1.2 at 45°, 1.0 at 90°, 0.86 at 135° and 0.8 at 180°. The step is capped at 3, so
        /// 180 degrees interpolates onto the last entry instead of reading past it.
        /// </summary>
        public static double TraderCourse(double courseCos)
        {
            double angle = Math.Acos(Clamp(courseCos, -1, 1)) * 180 / Math.PI;
            int step = Math.Min((int)(angle / 45), TraderCourseFactor.Length - 2);
            return TraderCourseFactor[step] + (TraderCourseFactor[step + 1] - TraderCourseFactor[step]) * (angle - 45 * step) / 45;
        }

        public static double TraderSpeed(double speed, double strength, double courseCos)
        {
            return speed * TraderStrength(strength) * TraderCourse(courseCos);
        }

        /// <summary>
        /// TripPlace and TripRemaining are inverses over a route of the given length. Trip 10,
        /// remaining 4 and length 100 place the ship at 60, and place 60 maps back to 4 remaining.
        /// </summary>
        public static double TripPlace(double trip, double remaining, double length)
        {
            if (!(trip > 0) || !(length > 0)) return 0;
            return length * Clamp(1 - remaining / trip, 0, 1);
        }

        public static double TripRemaining(double trip, double place, double length)
        {
            if (!(length > 0)) return 0;
            return trip * Clamp(1 - place / length, 0, 1);
        }

        /// <summary>
        /// Tries the non-ffl definition before the ffl one and clamps place into the hull list.
        /// </summary>
        public static int TraderHull(string group, int home, int place)
        {
            FleetDefinition d = TraderEntry.FleetDefinitions.Look(group, home, false) ?? TraderEntry.FleetDefinitions.Look(group, home, true);
            if (d == null || d.Hulls.Length == 0) return -1;
            return d.Hulls[Math.Max(0, Math.Min(d.Hulls.Length - 1, place))];
        }

        public static int HullClass(int hull)
        {
            return HullData.Class(hull);
        }

        /// <summary>
        /// Finds by bisection the height offset at which lift matches mass. Lift is the weighted
        /// submerged depth of the sample points times 1000 × force. Lift falls as the offset rises,
        /// so too much lift raises the lower bound. Eighty halvings of [−60, 60] settle well below
        /// float precision. A mass outside the reachable lift ends at one end of the range, and
        /// invalid inputs return NaN.
        /// </summary>
        public static double FloatHeight(double mass, double force, IList<double> y, IList<double> weight, double centreY, double scaleY)
        {
            double total = weight.Sum();
            double Lift(double h)
            {
                double wet = 0;
                for (int i = 0; i < y.Count; i++) wet += weight[i] * Math.Max(0, -(h + scaleY * (y[i] + centreY)));
                return 1000 * force * wet / total;
            }
            if (!(force > 0) || !(total > 0) || y.Count == 0 || y.Count != weight.Count) return double.NaN;
            double lo = -60, hi = 60;
            for (int step = 0; step < 80; step++)
            {
                double mid = (lo + hi) * 0.5;
                if (Lift(mid) > mass) lo = mid;
                else hi = mid;
            }
            return (lo + hi) * 0.5;
        }

        /// <summary>
        /// Any size other than small or large is a medium berth.
        /// </summary>
        public static int BerthClass(string size)
        {
            if (size == "small") return 0;
            return size == "large" ? 2 : 1;
        }

        /// <summary>
        /// Piecewise linear stair height from the stairZ/stairY table, flat beyond both ends: z 7.0
        /// lies halfway from 6.8 to 7.2, giving 1.04 + 0.24 × 0.5 = 1.16.
        /// </summary>
        public static double StairsAt(double z)
        {
            if (z <= stairZ[0]) return stairY[0];
            for (int i = 1; i < stairZ.Length; i++)
                if (z <= stairZ[i]) return stairY[i - 1] + (stairY[i] - stairY[i - 1]) * (z - stairZ[i - 1]) / (stairZ[i] - stairZ[i - 1]);
            return stairY[stairY.Length - 1];
        }

        /// <summary>
        /// Inverse lookup: the z at which the stairs reach the top of a load of this height resting
        /// at CabinFloor. Height 0.6 gives a top of 1.17, between 1.04 at 6.8 and 1.28 at 7.2, so
        /// about 7.02. Loads below the first step return CabinWall and loads above the last step
        /// CabinDoorEnd.
        /// </summary>
        public static double CabinFront(double height)
        {
            double top = CabinFloor + height / 2;
            if (top <= stairY[0]) return CabinWall;
            for (int i = 1; i < stairZ.Length; i++)
                if (top <= stairY[i]) return stairZ[i - 1] + (stairZ[i] - stairZ[i - 1]) * (top - stairY[i - 1]) / (stairY[i] - stairY[i - 1]);
            return CabinDoorEnd;
        }

        /// <summary>
        /// Centres the load as far forward as the stairs allow, but never so far back that it
        /// passes CabinBack.
        /// </summary>
        public static double CabinCargoZ(double length, double height)
        {
            return Math.Max(CabinFront(height) - length / 2, CabinBack + length / 2);
        }

        /// <summary>
        /// Every row from FrontDeckRow0 to the load's far end, spaced FrontDeckCell apart, must
        /// have a half width of at least half the load width rounded down to a whole cell. Width
        /// 3.0 and length 0.5 end at 9.3, which checks rows 8.96 and 9.16 against a half width of
        /// 1.4. Those rows allow 1.8 and 1.6, so the load fits. Loads reaching past the table never
        /// fit.
        /// </summary>
        public static bool FrontDeckFits(double across, double along)
        {
            double end = FrontDeckBack + along;
            double half = Math.Floor((across / 2 + 0.001) / FrontDeckCell) * FrontDeckCell;
            for (int row = 0; FrontDeckRow0 + row * FrontDeckCell <= end + 0.001; row++)
                if (row >= frontDeckHalf.Length || frontDeckHalf[row] < half - 1e-6) return false;
            return true;
        }

        /// <summary>
        /// Tries the load as given, then turned a quarter, and reports which one worked and where
        /// its centre goes.
        /// </summary>
        public static bool FrontDeckPlace(double across, double along, out bool turned, out double z)
        {
            turned = false;
            z = 0;
            if (FrontDeckFits(across, along))
            {
                z = FrontDeckBack + along / 2;
                return true;
            }
            if (FrontDeckFits(along, across))
            {
                turned = true;
                z = FrontDeckBack + across / 2;
                return true;
            }
            return false;
        }

        public static bool BerthFits(double berthLength, double berthBeam, double hullLength, double hullBeam)
        {
            return hullLength <= berthLength + 0.05 && hullBeam <= berthBeam + 0.05;
        }

        /// <summary>
        /// Picks the free berth with the smallest class that still fits the hull; the lowest index
        /// wins ties, and -1 means none.
        /// </summary>
        public static int PickBerth(IList<int> classes, IList<bool> taken, int hullClass)
        {
            int best = -1;
            for (int i = 0; i < classes.Count; i++)
                if (!taken[i] && classes[i] >= hullClass && (best < 0 || classes[i] < classes[best])) best = i;
            return best;
        }

        /// <summary>
        /// Deterministic spread of ids into lane offsets: id 0 gives 0.5 mod 1, mapped to 0. For
        /// non-negative ids the result lies in [−0.9, 0.9).
        /// </summary>
        public static double LaneShare(int id)
        {
            return ((id * 0.6180339887498949 + 0.5) % 1 * 2 - 1) * 0.9;
        }

        /// <summary>
        /// Blends from 0 at 1500 to 1 at 4000; a distance of 999999 or more reads as none and gives
        /// 0.
        /// </summary>
        public static double OceanLerp(double distance)
        {
            return distance >= 999999 ? 0 : Clamp((distance - 1500) / 2500, 0, 1);
        }

        /// <summary>
        /// The drop grows with squared distance, less twice the camera height. It fades in between
        /// emerged and 2.25 × emerged and never goes below −20.
        /// </summary>
        public static double HorizonDrop(double distance, double cameraHeight, double emerged = 1500)
        {
            return Math.Max((distance * distance / 1.031324e6 - 2 * cameraHeight) * Clamp((distance - emerged) / (emerged * 1.25), 0, 1), -20);
        }

        /// <summary>
        /// Lanterns burn after 16:30 and before 7:30, and the storm overload lights them at any
        /// hour.
        /// </summary>
        public static bool LanternsLit(double localHour)
        {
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

        /// <summary>
        /// A zero or negative clock gives speed 0; ClothWorldScale shrinks only for clocks above 1.
        /// </summary>
        public static double SailingSpeed(double realSpeed, double clock)
        {
            return clock > 0 ? realSpeed / clock : 0;
        }

        public static double ClothWorldScale(double original, double clock)
        {
            return clock > 1 ? original / clock : original;
        }

        /// <summary>
        /// Base rates of 8, 5 and 4 by hull class, each raised by a fifth.
        /// </summary>
        public static double TurnRate(int hullClass)
        {
            int rate = hullClass == 0 ? 8 : hullClass == 1 ? 5 : 4;
            return rate * 1.2;
        }

        /// <summary>
        /// Leg spread eases in with distance from the berth. It is limited by the room left after
        /// half the beam and LegRoomSpare, and never goes negative.
        /// </summary>
        public static double LegHalfWidth(double fromBerth, double room, double beam)
        {
            return Math.Max(0, Math.Min(LegSpread * PortEase(fromBerth), room - beam / 2 - LegRoomSpare));
        }

        /// <summary>
        /// Half the hull's diagonal plus 3: a 20 by 6 hull needs about 13.44 on every side to turn.
        /// </summary>
        public static double TurnNeed(double length, double beam)
        {
            return Math.Sqrt(length * length + beam * beam) / 2 + 3;
        }

        public static bool TurnRoom(double room, double left, double right, double length, double beam)
        {
            double need = TurnNeed(length, beam);
            return room >= need && left >= need && right >= need;
        }

        /// <summary>
        /// An angle of 35 degrees off gives 0.5.
        /// </summary>
        public static double TurnSlow(double angle)
        {
            return Clamp((TurnStopOver - Math.Abs(angle)) / (TurnStopOver - TurnFullUnder), 0, 1);
        }

        public static double LaneEase(double fromEnd)
        {
            return Clamp(fromEnd / LaneEaseStretch, 0, 1);
        }

        /// <summary>
        /// Eases by the distance to the nearer end of the lane.
        /// </summary>
        public static double LaneEase(double along, double length)
        {
            return LaneEase(Math.Min(along, length - along));
        }

        /// <summary>
        /// Accepts a leg of 5 to 50.5 only if it runs along the heading, ahead or astern, within
        /// StraightAxis, or square to it within the same margin, which also sets square. The
        /// bearing relative to the heading is folded into 0..180 and shifted by 90, so 90 means
        /// lined up and 0 or 180 means square. dx 0 and dz 10 with heading 0 return 10.
        /// </summary>
        public static double StraightEnd(double dx, double dz, double heading, out bool square)
        {
            square = false;
            double length = Math.Sqrt(dx * dx + dz * dz);
            if (length < StraightMin || length > StraightMax) return 0;
            double turn = (Math.Atan2(dx, dz) * 180 / Math.PI - heading + 90) % 180;
            if (turn < 0) turn += 180;
            double off = Math.Abs(turn - 90);
            if (off <= StraightAxis) return length;
            if (off >= 90 - StraightAxis)
            {
                square = true;
                return length;
            }
            return 0;
        }

        /// <summary>
        /// Same length window as StraightEnd, without the heading test.
        /// </summary>
        public static double SlideLength(double dx, double dz)
        {
            double length = Math.Sqrt(dx * dx + dz * dz);
            return length < StraightMin || length > StraightMax ? 0 : length;
        }

        /// <summary>
        /// Full below 2 degrees off and none above 6.
        /// </summary>
        public static double StraightSlow(double angle)
        {
            return Clamp((StraightStopOver - Math.Abs(angle)) / (StraightStopOver - StraightFullUnder), 0, 1);
        }

        /// <summary>
        /// Zero within 10 of the berth and full from 50; a ship 30 away gets 0.5.
        /// </summary>
        public static double PortEase(double fromBerth)
        {
            return Clamp((fromBerth - 10) / 40, 0, 1);
        }

        public static double InPortSpeed(double speed, double gap)
        {
            return speed * Clamp((gap - StopShort) / StopEase, 0, 1);
        }

        /// <summary>
        /// The lateral band a ship may use, keeping 2 clear of each side beyond half its beam, with
        /// left negative. If the channel is too narrow for any band, both ends collapse to its
        /// centre. PortEase then shrinks the band to zero near the berth. Left 10, right 10 and
        /// half beam 3, far from the berth, give −5 to 5.
        /// </summary>
        public static void PortOffsets(double fromBerth, double left, double right, double halfBeam, out double min, out double max)
        {
            min = -(left - halfBeam - 2);
            max = right - halfBeam - 2;
            if (min > max) min = max = (right - left) / 2;
            double ease = PortEase(fromBerth);
            min *= ease;
            max *= ease;
        }

        /// <summary>
        /// The offset closest to at, within min to max, that clears an obstacle spanning lo to hi
        /// by half the beam plus WayMargin on either side; NaN when neither side fits. With band
        /// −10 to 10, obstacle −1 to 1, half beam 2 and at 0, the sides are −5 and 5, and the equal
        /// distances keep the lower side.
        /// </summary>
        public static double PassOffset(double min, double max, double lo, double hi, double halfBeam, double at)
        {
            double belowEnd = lo - halfBeam - WayMargin, aboveEnd = hi + halfBeam + WayMargin;
            double off = double.NaN;
            if (min <= Math.Min(max, belowEnd)) off = Clamp(at, min, Math.Min(max, belowEnd));
            if (Math.Max(min, aboveEnd) <= max)
            {
                double other = Clamp(at, Math.Max(min, aboveEnd), max);
                if (double.IsNaN(off) || Math.Abs(other - at) < Math.Abs(off - at)) off = other;
            }
            return off;
        }

        /// <summary>
        /// Passing side by side needs a width of at least both beams plus SingleFileSpare.
        /// </summary>
        public static bool SingleFile(double width, double beamA, double beamB)
        {
            return width < beamA + beamB + SingleFileSpare;
        }

        /// <summary>
        /// Channels whose total clearance is under 40 make ships keep right.
        /// </summary>
        public static bool KeepsRight(double left, double right)
        {
            return left + right < KeepRightUnder;
        }

        /// <summary>
        /// Aims for the right edge, leaving KeepRightEdge and half the beam. When the channel is
        /// too narrow for that it aims at the centre instead. The result is scaled by PortEase.
        /// </summary>
        public static double KeepRight(double fromBerth, double left, double right, double beam)
        {
            double off = right - KeepRightEdge - beam / 2;
            if (-(left - KeepRightEdge - beam / 2) > off) off = (right - left) / 2;
            return off * PortEase(fromBerth);
        }

        /// <summary>
        /// Removes the part of the movement that heads toward t and leaves motion away or across
        /// untouched; t is taken to be a unit vector.
        /// </summary>
        public static void WithoutToward(ref double mx, ref double mz, double tx, double tz)
        {
            double toward = mx * tx + mz * tz;
            if (toward > 0)
            {
                mx -= toward * tx;
                mz -= toward * tz;
            }
        }

        /// <summary>
        /// Moves at most step toward the target and lands exactly on it when closer, which also
        /// covers zero distance.
        /// </summary>
        public static void StepToward(double x, double z, double tx, double tz, double step, out double rx, out double rz)
        {
            double dx = tx - x, dz = tz - z;
            double d = Math.Sqrt(dx * dx + dz * dz);
            if (d <= step || d == 0)
            {
                rx = tx;
                rz = tz;
                return;
            }
            rx = x + dx / d * step;
            rz = z + dz / d * step;
        }

        /// <summary>
        /// The slot counts as held when the ship's box lies within half the trader's length plus 2
        /// of it.
        /// </summary>
        public static bool SlotHeld(double slotX, double slotZ, HullBox ship, double traderLength)
        {
            return BoxDistance(ship, slotX, slotZ) <= traderLength / 2 + 2;
        }

        /// <summary>
        /// Finds a spot for a rectangle, beam across x and length along y, inside a circle of
        /// radius plus tolerance. It must keep AnchorGap from each placed entry, read as x, y, half
        /// length, half beam. Candidates are the centre, spots flush beside or lined up with placed
        /// entries, and spots where a corner touches the circle. The largest outward extent,
        /// rounded to 3 decimals, wins; ties go to smaller x, then larger |y|, then smaller y.
        /// blocked is asked only about spots that would win.
        /// </summary>
        public static bool AnchorPlace(double radius, IList<double[]> placed, double length, double beam, Func<double, double, bool> blocked, out double x, out double y)
        {
            double halfLength = length / 2, halfBeam = beam / 2;
            double reach = (radius + AnchorTolerance) * (radius + AnchorTolerance);
            var xs = new HashSet<double> { 0d };
            var ys = new HashSet<double> { 0d };
            foreach (double[] p in placed)
            {
                xs.Add(p[0]);
                xs.Add(p[0] + p[3] + halfBeam + AnchorGap);
                xs.Add(p[0] - p[3] - halfBeam - AnchorGap);
                ys.Add(p[1]);
                ys.Add(p[1] + p[2] + halfLength + AnchorGap);
                ys.Add(p[1] - p[2] - halfLength - AnchorGap);
                ys.Add(p[1] + p[2] - halfLength);
                ys.Add(p[1] - p[2] + halfLength);
            }
            // Corner-touching x values are derived from every y candidate, then y values from
            // every x candidate, including those just added.
            foreach (double cy in ys.ToList())
            {
                double room = reach - (Math.Abs(cy) + halfLength) * (Math.Abs(cy) + halfLength);
                if (room > 0 && Math.Sqrt(room) >= halfBeam)
                {
                    xs.Add(Math.Sqrt(room) - halfBeam);
                    xs.Add(halfBeam - Math.Sqrt(room));
                }
            }
            foreach (double cx in xs.ToList())
            {
                double room = reach - (Math.Abs(cx) + halfBeam) * (Math.Abs(cx) + halfBeam);
                if (room > 0 && Math.Sqrt(room) >= halfLength)
                {
                    ys.Add(Math.Sqrt(room) - halfLength);
                    ys.Add(halfLength - Math.Sqrt(room));
                }
            }
            bool found = false;
            double bestX = 0, bestY = 0, bestOut = 0;
            foreach (double cx in xs)
            {
                foreach (double cy in ys)
                {
                    // The far corner must lie inside the circle, which alone keeps the whole
                    // rectangle inside it.
                    if ((Math.Abs(cx) + halfBeam) * (Math.Abs(cx) + halfBeam) + (Math.Abs(cy) + halfLength) * (Math.Abs(cy) + halfLength) > reach) continue;
                    bool clear = true;
                    foreach (double[] p in placed)
                    {
                        if (Math.Abs(cx - p[0]) < halfBeam + p[3] + AnchorGap - 1e-6 && Math.Abs(cy - p[1]) < halfLength + p[2] + AnchorGap - 1e-6)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear) continue;
                    double outward = Math.Round(Math.Abs(cx) + halfBeam, 3);
                    bool better = !found || outward > bestOut
                        || outward == bestOut && (cx < bestX || cx == bestX && (Math.Abs(cy) > Math.Abs(bestY) || Math.Abs(cy) == Math.Abs(bestY) && cy < bestY));
                    if (better && (blocked == null || !blocked(cx, cy)))
                    {
                        found = true;
                        bestX = cx;
                        bestY = cy;
                        bestOut = outward;
                    }
                }
            }
            x = bestX;
            y = bestY;
            return found;
        }

        /// <summary>
        /// Applies the circle and gap tests of AnchorPlace to one given spot.
        /// </summary>
        public static bool AnchorFits(double radius, IList<double[]> placed, double length, double beam, double x, double y)
        {
            double halfLength = length / 2, halfBeam = beam / 2;
            double reach = radius + AnchorTolerance;
            if ((Math.Abs(x) + halfBeam) * (Math.Abs(x) + halfBeam) + (Math.Abs(y) + halfLength) * (Math.Abs(y) + halfLength) > reach * reach) return false;
            foreach (double[] p in placed)
                if (Math.Abs(x - p[0]) < halfBeam + p[3] + AnchorGap - 1e-6 && Math.Abs(y - p[1]) < halfLength + p[2] + AnchorGap - 1e-6) return false;
            return true;
        }

        /// <summary>
        /// Berths with no usable approach are closed before choosing by class. way is the 1-based
        /// index of the shortest approach, or 0 when no berth is found.
        /// </summary>
        public static int PickBerthWay(IList<int> classes, IList<bool> taken, int hullClass, IList<double[]> ways, out int way)
        {
            bool[] closed = new bool[classes.Count];
            for (int i = 0; i < closed.Length; i++) closed[i] = taken[i] || ShorterWay(ways[i]) == 0;
            int berth = PickBerth(classes, closed, hullClass);
            way = berth >= 0 ? ShorterWay(ways[berth]) : 0;
            return berth;
        }

        /// <summary>
        /// The preferred berth is taken whenever it is free and has an approach, whatever its
        /// class.
        /// </summary>
        public static int PickBerthWayFirst(IList<int> classes, IList<bool> taken, int hullClass, IList<double[]> ways, int first, out int way)
        {
            if (first >= 0 && !taken[first] && ShorterWay(ways[first]) > 0)
            {
                way = ShorterWay(ways[first]);
                return first;
            }
            return PickBerthWay(classes, taken, hullClass, ways, out way);
        }

        /// <summary>
        /// A free preferred berth wins regardless of class.
        /// </summary>
        public static int PickBerthFirst(IList<int> classes, IList<bool> taken, int hullClass, int first)
        {
            return first < 0 || taken[first] ? PickBerth(classes, taken, hullClass) : first;
        }

        /// <summary>
        /// 1-based index of the shortest length, skipping NaN entries, or 0 when none is usable:
        /// [NaN, 30, 20] gives 3.
        /// </summary>
        public static int ShorterWay(double[] lengths)
        {
            int best = 0;
            for (int i = 0; i < lengths.Length; i++)
                if (!double.IsNaN(lengths[i]) && (best == 0 || lengths[i] < lengths[best - 1])) best = i + 1;
            return best;
        }

        /// <summary>
        /// Separating-axis test on the four axes of the two boxes: they overlap only when no axis
        /// shows a gap wider than margin.
        /// </summary>
        public static bool BoxesOverlap(HullBox p, HullBox q, double margin)
        {
            return !Apart(p, q, p.Fx, p.Fz, margin) && !Apart(p, q, p.Rx, p.Rz, margin)
                && !Apart(p, q, q.Fx, q.Fz, margin) && !Apart(p, q, q.Rx, q.Rz, margin);
        }

        /// <summary>
        /// Projects the centre offset and both boxes onto axis (x, z). Each box's reach is A times
        /// its projection on the (Fx, Fz) axis plus B times its projection on the (Rx, Rz) axis.
        /// </summary>
        private static bool Apart(HullBox p, HullBox q, double x, double z, double margin)
        {
            double reachP = p.A * Math.Abs(p.Fx * x + p.Fz * z) + p.B * Math.Abs(p.Rx * x + p.Rz * z);
            double reachQ = q.A * Math.Abs(q.Fx * x + q.Fz * z) + q.B * Math.Abs(q.Rx * x + q.Rz * z);
            return Math.Abs((q.X - p.X) * x + (q.Z - p.Z) * z) > reachP + reachQ + margin;
        }

        /// <summary>
        /// Distance outside the box, zero inside. With A 10 and B 3, a point 13 along (Fx, Fz) and
        /// 7 along (Rx, Rz) lies 3 and 4 beyond, giving 5.
        /// </summary>
        public static double BoxDistance(HullBox h, double x, double z)
        {
            double dx = x - h.X, dz = z - h.Z;
            double along = Math.Max(0, Math.Abs(dx * h.Fx + dz * h.Fz) - h.A);
            double across = Math.Max(0, Math.Abs(dx * h.Rx + dz * h.Rz) - h.B);
            return Math.Sqrt(along * along + across * across);
        }

        /// <summary>
        /// Clamps the point's box coordinates to the box and maps them back, giving the nearest
        /// point on or in the box.
        /// </summary>
        public static void BoxNearest(HullBox h, double x, double z, out double nx, out double nz)
        {
            double dx = x - h.X, dz = z - h.Z;
            double along = Clamp(dx * h.Fx + dz * h.Fz, -h.A, h.A);
            double across = Clamp(dx * h.Rx + dz * h.Rz, -h.B, h.B);
            nx = h.X + along * h.Fx + across * h.Rx;
            nz = h.Z + along * h.Fz + across * h.Rz;
        }

        /// <summary>
        /// Largest projected gap over the four axes. A positive result means the boxes are at least
        /// that far apart; a negative one is the smallest overlap depth. tx, tz is that axis,
        /// signed to point from p toward q.
        /// </summary>
        public static double BoxApart(HullBox p, HullBox q, out double tx, out double tz)
        {
            double best = double.NegativeInfinity;
            tx = 0;
            tz = 0;
            for (int axis = 0; axis < 4; axis++)
            {
                double ax = axis == 0 ? p.Fx : axis == 1 ? p.Rx : axis == 2 ? q.Fx : q.Rx;
                double az = axis == 0 ? p.Fz : axis == 1 ? p.Rz : axis == 2 ? q.Fz : q.Rz;
                double along = (q.X - p.X) * ax + (q.Z - p.Z) * az;
                double reachP = p.A * Math.Abs(p.Fx * ax + p.Fz * az) + p.B * Math.Abs(p.Rx * ax + p.Rz * az);
                double reachQ = q.A * Math.Abs(q.Fx * ax + q.Fz * az) + q.B * Math.Abs(q.Rx * ax + q.Rz * az);
                double gap = Math.Abs(along) - reachP - reachQ;
                if (gap > best)
                {
                    best = gap;
                    double sign = along < 0 ? -1 : 1;
                    tx = ax * sign;
                    tz = az * sign;
                }
            }
            return best;
        }

        /// <summary>
        /// Clips each edge between successive Corner points to the strip within band of the line
        /// through (px, pz) along (dx, dz). Returns the span those clipped pieces cover across the
        /// line. Edges parallel to the strip are kept whole or dropped. Returns false when the box
        /// misses the strip.
        /// </summary>
        public static bool BoxAcross(HullBox h, double px, double pz, double dx, double dz, double band, out double lo, out double hi)
        {
            lo = double.PositiveInfinity;
            hi = double.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                double ax, az, bx, bz;
                h.Corner(i, out ax, out az);
                h.Corner((i + 1) % 4, out bx, out bz);
                double aAlong = (ax - px) * dx + (az - pz) * dz;
                double aAcross = (ax - px) * dz - (az - pz) * dx;
                double bAlong = (bx - px) * dx + (bz - pz) * dz;
                double bAcross = (bx - px) * dz - (bz - pz) * dx;
                double t0 = 0, t1 = 1;
                if (Math.Abs(bAlong - aAlong) < 1e-9)
                {
                    if (Math.Abs(aAlong) > band) continue;
                }
                else
                {
                    double ta = (-band - aAlong) / (bAlong - aAlong);
                    double tb = (band - aAlong) / (bAlong - aAlong);
                    t0 = Math.Max(0, Math.Min(ta, tb));
                    t1 = Math.Min(1, Math.Max(ta, tb));
                    if (t0 > t1) continue;
                }
                double c0 = aAcross + (bAcross - aAcross) * t0;
                double c1 = aAcross + (bAcross - aAcross) * t1;
                lo = Math.Min(lo, Math.Min(c0, c1));
                hi = Math.Max(hi, Math.Max(c0, c1));
            }
            return lo <= hi;
        }

        /// <summary>
        /// Places one lantern per mast, reading masts as a point and direction as in MastAt. Places
        /// within LanternMastNear of a mast are kept and light it. Other places move onto the
        /// nearest unlit mast at their own height, offset LanternMastOff, and are dropped once
        /// every mast is lit. Each mast still dark gets a lantern at the height of the placed
        /// lantern closest to it in z, or at height when no places exist, offset along z toward 0.
        /// </summary>
        public static List<double[]> LanternsOnMasts(IList<double[]> places, IList<double[]> masts, double height = double.NaN)
        {
            int Nearest(double[] p, bool[] skip)
            {
                int best = -1;
                for (int m = 0; m < masts.Count; m++)
                    if (!skip[m] && (best < 0 || MastDistance(masts[m], p) < MastDistance(masts[best], p))) best = m;
                return best;
            }
            bool[] lit = new bool[masts.Count];
            bool[] none = new bool[masts.Count];
            var result = new List<double[]>();
            var loose = new List<double[]>();
            foreach (double[] place in places)
            {
                int m = Nearest(place, none);
                if (m >= 0 && MastDistance(masts[m], place) <= LanternMastNear)
                {
                    result.Add(place);
                    lit[m] = true;
                }
                else loose.Add(place);
            }
            foreach (double[] place in loose)
            {
                int m = Nearest(place, lit);
                if (m < 0) continue;
                double[] on = MastAt(masts[m], place[1]);
                double dx = place[0] - on[0], dz = place[2] - on[2];
                double d = Math.Sqrt(dx * dx + dz * dz);
                // A place lying exactly on the mast line has no direction to push along, so it is
                // pushed along z toward 0.
                if (d < 1e-6)
                {
                    dx = 0;
                    dz = on[2] > 0 ? -1 : 1;
                    d = 1;
                }
                result.Add(new[] { on[0] + dx / d * LanternMastOff, place[1], on[2] + dz / d * LanternMastOff });
                lit[m] = true;
            }
            for (int m = 0; m < masts.Count; m++)
            {
                // With no places and no height given, dark masts get no lantern.
                if (lit[m] || places.Count == 0 && double.IsNaN(height)) continue;
                List<double[]> near = result.Count > 0 ? result : places.ToList();
                double y = near.Count > 0 ? near.OrderBy(p => Math.Abs(p[2] - MastAt(masts[m], p[1])[2])).First()[1] : height;
                double[] at = MastAt(masts[m], y);
                result.Add(new[] { at[0], y, at[2] + (at[2] > 0 ? -LanternMastOff : LanternMastOff) });
                lit[m] = true;
            }
            return result;
        }

        /// <summary>
        /// A main good wins; without one, the last good stays shown only while in port and not yet
        /// settled.
        /// </summary>
        public static int DeckGood(int mainGood, bool inPort, bool settled, int lastGood)
        {
            if (mainGood > 0) return mainGood;
            return !inPort || settled ? 0 : lastGood;
        }

        /// <summary>
        /// Most frequent good, with the earliest in the list winning ties. It reuses the static
        /// mainCount dictionary and clears it on each call, so calls must not run at the same time.
        /// </summary>
        public static int MainGood(IList<int> goods)
        {
            if (goods == null || goods.Count == 0) return 0;
            Dictionary<int, int> counts = mainCount;
            counts.Clear();
            int main = 0, most = 0;
            foreach (int g in goods)
            {
                int had;
                counts[g] = counts.TryGetValue(g, out had) ? had + 1 : 1;
            }
            foreach (int g in goods)
            {
                if (counts[g] > most)
                {
                    most = counts[g];
                    main = g;
                }
            }
            return main;
        }

        /// <summary>
        /// Mixes the whole-second time and the id into a lane index in [0, choices), so a ship
        /// keeps the same lane within one second; the double modulo handles negative mixes.
        /// </summary>
        public static int PickLane(int id, double time, int choices)
        {
            if (choices <= 1) return 0;
            long seed = (long)Math.Floor(time) * 2654435761L + id * 40503L + 977L;
            long mixed = (seed ^ seed >> 13) * 1274126177L;
            return (int)(((mixed ^ mixed >> 16) % choices + choices) % choices);
        }

        /// <summary>
        /// Levels below 4 are band 0, 4 to 6 band 1, and 7 up band 2. Band 2 gets the wider
        /// corridor, passing margin and single-file spare.
        /// </summary>
        public static int RepBand(int level)
        {
            if (level >= 7) return 2;
            return level >= 4 ? 1 : 0;
        }

        /// <summary>
        /// In port the port's account applies. At sea the origin applies for the first half of the
        /// trip and the destination after. A missing place or mapper gives -1.
        /// </summary>
        public static int PlaceAccount(bool inPort, int port, int origin, int destination, double trip, double remaining, Func<int, int> portAccount)
        {
            int place = inPort ? port : trip > 0 && remaining > trip / 2 ? origin : destination;
            return place < 0 || portAccount == null ? -1 : portAccount(place);
        }

        /// <summary>
        /// Eight seconds ahead at current speed, kept between 60 and 300: speed 10 looks 80 ahead.
        /// </summary>
        public static double RepLookAhead(double speed)
        {
            return Clamp(speed * RepLookSeconds, RepLookLeast, RepLookMost);
        }

        public static double RepCorridor(int band)
        {
            return band < 2 ? RepCorridorMid : RepCorridorHigh;
        }

        /// <summary>
        /// Box swept over the motion in seconds: the centre moves halfway and each half-extent
        /// grows by half the motion along its axis. Moving 20 along (Fx, Fz) shifts the centre by
        /// 10 and grows A by 10.
        /// </summary>
        public static HullBox Stretched(HullBox h, double vx, double vz, double seconds)
        {
            double mx = vx * seconds, mz = vz * seconds;
            double along = mx * h.Fx + mz * h.Fz;
            double across = mx * h.Rx + mz * h.Rz;
            return new HullBox(h.X + mx / 2, h.Z + mz / 2, h.Fx, h.Fz, h.A + Math.Abs(along) / 2, h.B + Math.Abs(across) / 2);
        }

        /// <summary>
        /// Scrambled ships use one half-width instead of two.
        /// </summary>
        public static double RepAsideMost(double halfWidth, double beam, bool scrambled)
        {
            return Math.Max(0, (scrambled ? halfWidth : 2 * halfWidth) - beam / 2 - RepAsideSpare);
        }

        public static double RepPassMargin(int band)
        {
            return band < 2 ? WayMargin : RepClearHigh;
        }

        public static double RepSingleFileSpare(int band)
        {
            return band < 2 ? SingleFileSpare : SingleFileSpareHigh;
        }

        public static bool SingleFile(double width, double beamA, double beamB, double spare)
        {
            return width < beamA + beamB + spare;
        }

        /// <summary>
        /// When the wider margin finds no way past, it retries with the standard WayMargin.
        /// </summary>
        public static double PassOffset(double min, double max, double lo, double hi, double halfBeam, double at, double margin)
        {
            double off = PassOffsetBy(min, max, lo, hi, halfBeam, at, margin);
            return !double.IsNaN(off) || !(margin > WayMargin) ? off : PassOffsetBy(min, max, lo, hi, halfBeam, at, WayMargin);
        }

        private static double PassOffsetBy(double min, double max, double lo, double hi, double halfBeam, double at, double margin)
        {
            double belowEnd = lo - halfBeam - margin, aboveEnd = hi + halfBeam + margin;
            double off = double.NaN;
            if (min <= Math.Min(max, belowEnd)) off = Clamp(at, min, Math.Min(max, belowEnd));
            if (Math.Max(min, aboveEnd) <= max)
            {
                double other = Clamp(at, Math.Max(min, aboveEnd), max);
                if (double.IsNaN(off) || Math.Abs(other - at) < Math.Abs(off - at)) off = other;
            }
            return off;
        }

        /// <summary>
        /// In port the standard gap applies. At sea, band 0 gets NaN, meaning no gap value, and
        /// higher bands get 15.
        /// </summary>
        public static double RepBesideGap(int band, bool atSea)
        {
            if (!atSea) return BesideGap;
            return band != 0 ? BesideGapSea : double.NaN;
        }

        /// <summary>
        /// Keeps at when it already clears the obstacle inside the band. Otherwise it goes above
        /// when the obstacle's middle is below at or within 1 of it, and below otherwise. It falls
        /// back to the other side, and returns NaN when neither side fits.
        /// </summary>
        public static double GoRound(double min, double max, double lo, double hi, double halfBeam, double at, double margin)
        {
            double belowEnd = lo - halfBeam - margin, aboveEnd = hi + halfBeam + margin;
            if ((at <= belowEnd || at >= aboveEnd) && at >= min && at <= max) return at;
            bool canBelow = min <= Math.Min(max, belowEnd);
            bool canAbove = Math.Max(min, aboveEnd) <= max;
            double below = Math.Min(max, belowEnd);
            double above = Math.Max(min, aboveEnd);
            double mid = (lo + hi) / 2;
            if (Math.Abs(mid - at) < 1 || mid < at)
                return canAbove ? above : canBelow ? below : double.NaN;
            return canBelow ? below : canAbove ? above : double.NaN;
        }

        public static double GiveSpeed(double speed, double gap)
        {
            return speed * Clamp((gap - GiveStop) / (GiveSlowFrom - GiveStop), 0, 1);
        }

        public static bool BackStarts(double gap)
        {
            return gap < GiveBackUnder;
        }

        /// <summary>
        /// Backing stops once the gap reaches GiveStop or the ship has backed its own length.
        /// </summary>
        public static bool BackEnds(double gap, double backed, double length)
        {
            return gap >= GiveStop || backed >= length;
        }

        /// <summary>
        /// Below a gap of 8 the ship backs at 0.75 of speed; otherwise at a quarter of speed, at
        /// most 1.
        /// </summary>
        public static double BackSpeed(double speed, double gap)
        {
            return gap < GiveBackFastUnder ? speed * GiveBackFast : Math.Min(GiveBackMost, speed * GiveBackShare);
        }

        /// <summary>
        /// The two nearest berths when both are class 1 or above, otherwise the three nearest;
        /// distance ties go to the lower index.
        /// </summary>
        public static List<int> OfficeBerths(IList<int> classes, IList<double> distance)
        {
            List<int> nearest = Enumerable.Range(0, classes.Count).OrderBy(i => distance[i]).ThenBy(i => i).ToList();
            int count = nearest.Count >= 2 && classes[nearest[0]] >= 1 && classes[nearest[1]] >= 1 ? 2 : 3;
            return nearest.Take(count).ToList();
        }

        /// <summary>
        /// The ship counts as in harbour within HarbourSpare beyond the approach distance.
        /// </summary>
        public static bool InHarbour(double shipToPort, double approachToPort)
        {
            return shipToPort < approachToPort + HarbourSpare;
        }

        /// <summary>
        /// Avoids last and taken lines. If that leaves none, last is allowed again. If every line
        /// is taken, it falls back to PickLine.
        /// </summary>
        public static int PickLineFree(int count, int last, double roll, ICollection<int> taken)
        {
            List<int> free = Enumerable.Range(0, Math.Max(0, count)).Where(i => i != last && (taken == null || !taken.Contains(i))).ToList();
            if (free.Count == 0)
                free = Enumerable.Range(0, Math.Max(0, count)).Where(i => taken == null || !taken.Contains(i)).ToList();
            if (free.Count == 0) return PickLine(count, last, roll);
            return free[Math.Max(0, Math.Min(free.Count - 1, (int)(roll * free.Count)))];
        }

        /// <summary>
        /// The cut falls as damage grows, and zero damage gives 2. From 1% to 10% it moves from
        /// CrackCuts[0] to CrackCuts[1]. Above 10% it interpolates by tenths: 25% lies halfway from
        /// 0.4824 to 0.3804, giving 0.4314. Damage above 100% counts as 100%.
        /// </summary>
        public static float CrackCut(int damagePercent)
        {
            if (damagePercent <= 0) return 2f;
            float share = Math.Min(100, damagePercent) / 100f;
            if (share <= 0.1f) return CrackCuts[0] + (CrackCuts[1] - CrackCuts[0]) * (share - 0.01f) / 0.09f;
            float tenths = share * 10f;
            int step = Math.Min(9, (int)tenths);
            return CrackCuts[step] + (CrackCuts[step + 1] - CrackCuts[step]) * (tenths - step);
        }

        public static int CrackGrain(string mesh)
        {
            if (mesh == "crate") return 0;
            return mesh == "huge_crate" || mesh == "very_big_crate" ? 51 : -1;
        }

        /// <summary>
        /// Alcohol keeps full value while any health remains and drops to 0.1 at zero. Other goods
        /// keep full value from 90 and otherwise get 0.1 plus health / 100, so health 50 gives 0.6.
        /// </summary>
        public static double ConditionFactor(double health, bool alcohol, bool exempt = false)
        {
            health = Clamp(health, 0, 100);
            if (exempt || (alcohol ? health > 0 : health >= 90)) return 1;
            return alcohol ? 0.1 : 0.1 + health / 100;
        }

        public static bool Ruined(double health)
        {
            return health < RuinedCondition;
        }

        public static float Ceiling(int good)
        {
            return Content.Good(good)?.Profile == PriceProfile.Luxury ? LuxuryDryingCeiling : DryingCeiling;
        }

        public static bool CargoGood(int good)
        {
            return Content.Good(good)?.Cargo == true;
        }

        /// <summary>
        /// NaN, infinite and below-threshold rain counts as none.
        /// </summary>
        public static float EffectiveRain(float raw)
        {
            return float.IsNaN(raw) || float.IsInfinity(raw) || raw < RainThreshold ? 0f : raw;
        }

        /// <summary>
        /// Immersion counts once depth reaches 14% of the cargo height, which is 0.14 for cargo 1
        /// high.
        /// </summary>
        public static bool DamagingImmersion(double depth, double cargoHeight)
        {
            return cargoHeight > 0 && depth > 0 && depth >= cargoHeight * ImmersionStart;
        }

        /// <summary>
        /// Rain of 8 on fully exposed cargo matches immersion at 12.5; rain of 4 on half-exposed
        /// cargo gives 3.125.
        /// </summary>
        public static double RainDamagePerHour(double rain, double exposed)
        {
            return ImmersionPerHour * Math.Max(0, rain) / RainAtImmersionRate * Clamp(exposed, 0, 1);
        }

        public static double OpenDryingPerHour(double clouds, double hour)
        {
            bool day = hour >= 6 && hour < 17;
            bool cloudy = clouds > 2;
            return ClearDayDryingPerHour * (day ? (cloudy ? 0.75 : 1) : (cloudy ? 0.5 : 0.75));
        }

        public static double DryingPerHour(double exposed, double clouds, double hour)
        {
            return Clamp(exposed, 0, 1) * OpenDryingPerHour(clouds, hour);
        }

        public static int LanternCover(int option, bool big)
        {
            return Math.Min(LanternCoverMost, Math.Max(LanternCoverLeast, option)) - (big ? BigLanternCoverLess : 0);
        }

        public static double LanternDrying(int cover, double distance, double range)
        {
            if (!(range > 0) || !(distance <= HalfLight * range)) return 0;
            return 1 - Clamp(cover, 0, 100) / 100d;
        }

        public static double WaterDamageSpeed(int choice)
        {
            return WaterDamageSpeeds[Math.Max(0, Math.Min(WaterDamageSpeeds.Length - 1, choice))];
        }

        public static double DryingSpeed(int choice, double waterDamageSpeed)
        {
            double speed = DryingSpeeds[Math.Max(0, Math.Min(DryingSpeeds.Length - 1, choice))];
            return speed > 0 ? speed : waterDamageSpeed;
        }

        public static float AdvanceCondition(float health, double gameHours, bool noDry, bool waterContact, bool damagingWater, double rain, bool coverKnown,
                                             double exposed, double clouds, double hour, float ceiling = DryingCeiling, double damageSpeed = 1,
                                             double dryingSpeed = 1, double lantern = 0)
        {
            gameHours = Math.Max(0, gameHours);
            double damage = ((damagingWater ? ImmersionPerHour : 0) + (coverKnown ? RainDamagePerHour(rain, exposed) : 0)) * Math.Max(0, damageSpeed);
            if (damage > 0) return (float)Math.Max(0, health - gameHours * damage);
            if (damagingWater || coverKnown && RainDamagePerHour(rain, exposed) > 0) return health;
            if (waterContact || rain > 0 || noDry || !coverKnown || Ruined(health) || health >= ceiling) return health;
            return (float)Math.Min(ceiling, health + gameHours * DryingPerHour(Math.Max(exposed, lantern), clouds, hour) * Math.Max(0, dryingSpeed));
        }

        public static bool WettingNow(bool damagingWater, double rain, bool coverKnown, double exposed)
        {
            return damagingWater || coverKnown && rain > 0 && exposed > 0;
        }

        public static bool Opened(float units, float full)
        {
            return full > 0f && units < full;
        }

        public static bool OutOfTrade(bool opened, float health)
        {
            return opened && health <= 0f;
        }

        public static string HintSuffix(string description, string lookText, int percent, bool loan, int cover = -1, int damage = -1)
        {
            var parts = new List<string>(3);
            var ic = CultureInfo.InvariantCulture;
            if (percent >= 0) parts.Add("Water Damage: " + percent.ToString(ic) + "%");
            if (cover >= 0) parts.Add("Cover: " + cover.ToString(ic) + "%");
            if (damage >= 0) parts.Add("Cargo Damage: " + damage.ToString(ic) + "%");
            if (loan) parts.Add("Respondentia");
            if (parts.Count == 0) return "";
            int look = TextLines(lookText);
            int desc = TextLines(description);
            int gap = Math.Max(1, look - desc + 1) + Math.Max(0, parts.Count - 2);
            if (look >= 2) gap = Math.Max(gap, 3 + (parts.Count - 1) + ((look - 2) * 10 + 2) / 3 - Math.Max(1, desc) + 1);
            return new string('\n', gap) + string.Join("\n", parts);
        }

        private static int TextLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;
            int lines = 1;
            foreach (char c in text) if (c == '\n') lines++;
            return lines;
        }

        public static float RepairedHealth(float tarp, float pack)
        {
            return Math.Min(TarpFullHealth, Math.Max(0f, Finite(tarp)) + Math.Max(0f, Finite(pack)));
        }

        public static float TarpHealth(float startHealth, double startClock, double now, bool wearing)
        {
            return (float)Clamp(wearing ? Finite(startHealth) - TarpWearPerDay * Math.Max(0, now - startClock) : Finite(startHealth), 0, TarpFullHealth);
        }

        private static float Finite(float x)
        {
            return float.IsNaN(x) || float.IsInfinity(x) ? 0f : x;
        }

        public static float TarpRain(float topArea, float sky)
        {
            return TarpRainPerArea * Math.Max(0f, Finite(topArea)) * Math.Max(0f, Math.Min(1f, Finite(sky)));
        }

        public static float ShipTarpRain(IEnumerable<float> cuts)
        {
            return Math.Min(TarpRainShipCap, cuts.Sum(c => Math.Max(0f, Finite(c))));
        }

        public static string TarpChoice(string value)
        {
            if (value == TarpWeathered) return TarpDefault;
            if (value == TarpCode) return TarpCustom;
            return Array.IndexOf(TarpColourChoices, value) <= 0 ? TarpDefault : value;
        }

        public static int TarpSailColour(string choice)
        {
            int index = Array.IndexOf(TarpColourChoices, TarpChoice(choice));
            if (index <= 0) return -1;
            return index == TarpColourChoices.Length - 1 ? -2 : index - 1;
        }

        public static string TarpCodeText(string code)
        {
            string text = (code ?? "").Trim();
            return text.StartsWith("#", StringComparison.Ordinal) ? text : "#" + text;
        }

        public static string TarpColourOf(string choice, string code)
        {
            int colour = TarpSailColour(choice);
            if (colour == -1) return "";
            if (colour == -2) return TarpCodeText(code).ToUpperInvariant();
            return (colour + 1).ToString(CultureInfo.InvariantCulture);
        }

        public static string NextTarpColour(string colour, string choice, string code, out string nextChoice)
        {
            nextChoice = TarpChoice(choice);
            string current = TarpColourOf(nextChoice, code);
            if (colour != current) return current;
            nextChoice = TarpColourChoices[(Array.IndexOf(TarpColourChoices, nextChoice) + 1) % TarpColourChoices.Length];
            return TarpColourOf(nextChoice, code);
        }

        public static int TearSeed(float[] sides)
        {
            int seed = 17;
            foreach (int side in sides.Select(x => (int)Math.Round((double)(x * 10f))).OrderBy(x => x))
                seed = seed * 31 + side;
            return seed;
        }

        public static int TarpClaim(IList<(float, bool, float)> c)
        {
            if (c == null || c.Count == 0) return -1;
            float top = c.Max(x => x.Item1);
            int best = -1;
            for (int i = 0; i < c.Count; i++)
            {
                if (c[i].Item1 < top - TarpTie) continue;
                if (best < 0 || c[i].Item2 && !c[best].Item2 || c[i].Item2 == c[best].Item2 && c[i].Item3 < c[best].Item3) best = i;
            }
            return best;
        }

        public static int WaterHintPercent(float health)
        {
            return Mathf.RoundToInt(TarpFullHealth - Mathf.Clamp(health, 0f, TarpFullHealth));
        }

        public static bool FragileGood(int good)
        {
            return Content.Good(good)?.Fragile == true;
        }

        public static float FragileDamage(float impact, float hullAdded)
        {
            return Math.Min(100f, Math.Max(0f, impact) + Math.Max(0f, hullAdded) * 250f);
        }

        public static int DamagePercent(float impact)
        {
            return Mathf.RoundToInt(Mathf.Clamp(impact, 0f, 100f));
        }

        public static float IntactFactor(float impact)
        {
            return (100f - Mathf.Clamp(impact, 0f, 100f)) / 100f;
        }

        public static int PlanksPerPercent(int boatPrice, double capacity, double lumberValue)
        {
            double planks = boatPrice > 0 && lumberValue > 0
                ? boatPrice * 3.5 * 0.01 * capacity * 0.1 / (lumberValue / 128)
                : capacity / 120;
            if (double.IsNaN(planks) || planks < 1.5) return 1;
            return (int)Math.Min(1e6, Math.Round(planks, MidpointRounding.AwayFromZero));
        }

        public static double PlankRepairPercent(double percent)
        {
            if (double.IsNaN(percent)) return PlankRepairLeast;
            return Math.Max(PlankRepairLeast, Math.Min(PlankRepairMost, Math.Round(percent / PlankRepairStep, MidpointRounding.AwayFromZero) * PlankRepairStep));
        }

        public static string PercentText(double percent)
        {
            return percent.ToString("0.#", CultureInfo.InvariantCulture);
        }

        public static string HullHintFixed(double progress, double damage, double percent)
        {
            string[] lines = HullHint(progress, damage, 1).Split('\n');
            return lines[0] + "\n" + lines[1] + "\nHull repaired per plank: " + PercentText(PlankRepairPercent(percent)) + "%";
        }

        public static bool Caulked(double oakum, double damage, double capacity)
        {
            return capacity > 0 && damage > 0 && oakum + 0.01 >= Math.Min(0.01, damage) * capacity;
        }

        public static string HullHint(double progress, double damage, int planks)
        {
            int done = progress >= 1 ? 100 : progress > 0 ? Math.Min(99, (int)Math.Floor(progress * 100 + 0.0001)) : 0;
            return done + "%\nShip hull damage: " + (damage * 100).ToString("0.00", CultureInfo.InvariantCulture) + "%\nPlanks required to fix 1%: " + planks;
        }

        public static int PlankLook(bool lumber, int i, int k, int j)
        {
            return lumber ? 8 + 4 * i + j : 4 * i + 2 * k + j;
        }

        public static bool PlankTable(bool sold, bool nailed, bool placement, bool wallItemHeld)
        {
            return sold && nailed && placement && !wallItemHeld;
        }

        public static float PlankCode(PlankShape s)
        {
            int grid = Clamp(s.grid, 0, PlankGridSizes);
            int width = grid > 0 ? 0 : (Clamp(s.width, PlankMinWidthSteps, PlankMaxWidthSteps) + PlankWidthCodes) % PlankWidthCodes;
            return Clamp(s.look, 0, PlankLooks - 1)
                + PlankLooks * (Clamp(s.length, 0, PlankLengthCodes - 1) + PlankLengthCodes * (width + PlankWidthCodes * (s.end ? 1 : 0)))
                + (float)PlankCodeSpan * (Clamp(s.thick, 0, PlankMaxThickSteps) + PlankGridCodes * grid);
        }

        public static PlankShape PlankDecode(double health)
        {
            if (double.IsNaN(health) || double.IsInfinity(health) || health < 0 || health > PlankTopCode) return default(PlankShape);
            int code = (int)Math.Round(health);
            int look = code % PlankLooks;
            code /= PlankLooks;
            int length = code % PlankLengthCodes;
            code /= PlankLengthCodes;
            int width = code % PlankWidthCodes;
            code /= PlankWidthCodes;
            int rest = code / 2;
            int grid = rest / PlankGridCodes;
            return new PlankShape
            {
                look = look,
                length = length,
                width = grid > 0 ? 0 : width <= PlankMaxWidthSteps ? width : width - PlankWidthCodes,
                grid = grid,
                end = code % 2 == 1,
                thick = rest % PlankGridCodes
            };
        }

        private static int Clamp(int x, int lo, int hi)
        {
            return x < lo ? lo : x > hi ? hi : x;
        }

        public static float PlankLength(int code)
        {
            if (code > 0 && code < PlankLengthCodes) return (float)Math.Round((double)(PlankMinLength + (code - 1) * PlankLengthStep), 1);
            return PlankLength0;
        }

        public static int PlankLengthStepped(int code, int step)
        {
            if (step == 0) return code;
            if (code <= 0 || code >= PlankLengthCodes)
                return (int)Math.Round(((step > 0 ? Math.Ceiling(PlankLength0 * 10 + 1e-6) : Math.Floor(PlankLength0 * 10 - 1e-6)) / 10d - PlankMinLength) / PlankLengthStep) + 1;
            return Clamp(code + step, 1, PlankLengthCodes - 1);
        }

        public static float PlankWidth(int steps)
        {
            return PlankWidth0 * (1f + PlankWidthStep * Clamp(steps, PlankMinWidthSteps, PlankMaxWidthSteps));
        }

        public static float PlankGrid(int size)
        {
            return PlankGridStep * Clamp(size, 1, PlankGridSizes);
        }

        public static float PlankWidth(PlankShape s)
        {
            return s.grid > 0 ? PlankGrid(s.grid) : PlankWidth(s.width);
        }

        public static float PlankThick(int thick)
        {
            return thick > 0 ? PlankGrid(thick) : PlankThickness;
        }

        public static float PlankThickScale(int thick)
        {
            return PlankThick(thick) / PlankThickness;
        }

        public static PlankShape PlankWider(PlankShape s, int step)
        {
            if (step == 0) return s;
            double cells = PlankWidth(s) / (double)PlankGridStep;
            int size = step > 0 ? (int)Math.Floor(cells + 0.0001) + 1 : (int)Math.Ceiling(cells - 0.0001) - 1;
            s.grid = Clamp(size, 1, PlankGridSizes);
            s.width = 0;
            return s;
        }

        public static float PlankMass(PlankShape s)
        {
            return PlankMass0 * PlankLength(s.length) * PlankWidth(s) / 0.132544f * PlankThickScale(s.thick);
        }

        public static bool PlankPlain(PlankShape s)
        {
            return s.length == 0 && s.width == 0 && s.grid == 0 && s.thick == 0 && !s.end;
        }

        public static string WeightText(float lb)
        {
            var ic = CultureInfo.InvariantCulture;
            return ", " + (lb < 99.95f ? lb.ToString("F1", ic) : Math.Round((double)lb).ToString("F0", ic)) + " lb";
        }

        public static float RestLift(float side, float up, float halfSide, float halfUp, bool round)
        {
            return round ? halfSide * (float)Math.Sqrt((double)(side * side + up * up)) : halfSide * Math.Abs(side) + halfUp * Math.Abs(up);
        }

        public static double PoleGrain(double d)
        {
            return Mirrored(d, PoleStrip);
        }

        public static double Mirrored(double d, double strip)
        {
            double period = 2 * strip;
            double at = (d % period + period) % period;
            return at <= strip ? at : period - at;
        }

        public static double Eased(double t)
        {
            t = Clamp(t, 0, 1);
            return t * t * (3 - 2 * t);
        }

        public static float PoleBundleMass => PoleMass(PoleShopLength) * PoleBundleCount;

        public static int PoleTenths(double metres)
        {
            if (double.IsNaN(metres) || double.IsInfinity(metres)) return (int)Math.Round(PoleShopLength * 10d);
            return (int)Math.Round(Clamp(metres, PoleMin, PoleMax) * 10);
        }

        public static float PoleLength(double metres)
        {
            return PoleTenths(metres) / 10f;
        }

        public static float PoleMass(double metres)
        {
            return PoleLength(metres) * PoleLbPerMetre;
        }

        public static int PoleDiameterSteps(double health)
        {
            if (double.IsNaN(health) || double.IsInfinity(health) || health < PoleCodeSpan) return 0;
            return Clamp((int)Math.Floor(health / PoleCodeSpan), 0, PoleMaxDiameterSteps);
        }

        public static float PoleLengthOf(double health)
        {
            return PoleLength(health - PoleCodeSpan * PoleDiameterSteps(health));
        }

        public static float PoleCode(double metres, int steps)
        {
            return PoleLength(metres) + PoleCodeSpan * Clamp(steps, 0, PoleMaxDiameterSteps);
        }

        public static float PoleDiameterScale(int steps)
        {
            return 1f + PoleDiameterStep * Clamp(steps, 0, PoleMaxDiameterSteps);
        }

        public static float PoleMass(double metres, int steps)
        {
            float scale = PoleDiameterScale(steps);
            return PoleMass(metres) * scale * scale;
        }

        public static int WoodHundredths(bool pallet, int port)
        {
            if (pallet) return port == KiciaPort ? PalletHundredthsKicia : PalletHundredthsElsewhere;
            return port == KiciaPort ? BundleHundredthsKicia : BundleHundredthsElsewhere;
        }

        public static int WoodShare(int lumber, int hundredths)
        {
            return (int)Math.Ceiling((long)lumber * hundredths / 100d);
        }

        public static bool IsHalfMark(float health)
        {
            return health == HalfMark;
        }

        public static List<(string, string)> RodHintLines(bool pole, bool endMode, bool sizeFixed, string brace,
                                                          string length = "Q/E", string width = "O/L", string thick = "I/K")
        {
            var lines = new List<(string, string)>();
            if (pole || endMode)
            {
                if (!sizeFixed) lines.AddRange(RodSizeLines(pole, length, width, thick));
                lines.Add((brace, pole ? "brace" : "repair mode"));
            }
            else lines.Add((brace, "placement mode"));
            return lines;
        }

        public static List<(string, string)> RodSizeLines(bool pole, string length = "Q/E", string width = "O/L", string thick = "I/K")
        {
            var lines = new List<(string, string)> { (length, "length"), (width, pole ? "diameter" : "width") };
            if (!pole) lines.Add((thick, "thickness"));
            return lines;
        }

        public static List<string> PointedControlLines(string game, List<(string, string)> sizes, out int sizeLines)
        {
            string[] gameLines = (game ?? "").Split('\n');
            List<string> lines = sizes.Select(s => s.Item2).ToList();
            sizeLines = lines.Count;
            int first = gameLines.Length < 2 || gameLines[0].Length != 0 ? 0 : 1;
            for (int i = first; i < gameLines.Length; i++) lines.Add(gameLines[i]);
            return lines;
        }

        public static bool Roped(int slots, int loaded, int nailed)
        {
            return slots > 0 && loaded == slots && nailed == slots;
        }

        public static (Vector3, Vector3) LoadBox(PalletLoad load, bool half = false)
        {
            Vector3 size = LoadSize(load, half);
            Vector3 low = Vector3.positiveInfinity;
            Vector3 high = Vector3.negativeInfinity;
            foreach (Vector3 slot in LoadSlots(load, half))
            {
                Vector3 centre = slot + new Vector3(0f, PalletHeight + size.y / 2f, 0f);
                low = Vector3.Min(low, centre - size / 2f);
                high = Vector3.Max(high, centre + size / 2f);
            }
            return (low, high);
        }

        public static List<Vector3[]> RopeLoops(PalletLoad load, bool half = false)
        {
            var loops = new List<Vector3[]>();
            if (LoadSlots(load, half).Length == 0) return loops;
            (Vector3 low, Vector3 high) = LoadBox(load, half);
            float r = RopeHalf;
            float side = Math.Max(Math.Max(-low.x, high.x), PalletWidth / 2f) + r;
            float top = high.y + r;
            float under = PalletHeight - PalletTopBoards - r;
            foreach (float z in half ? new[] { HalfRopeOpening } : new[] { -RopeOpening, RopeOpening })
                loops.Add(new[] { new Vector3(-side, under, z), new Vector3(-side, top, z), new Vector3(side, top, z), new Vector3(side, under, z) });
            float band = PalletHeight + (high.y - PalletHeight) * RopeBand;
            float bx = Math.Max(-low.x, high.x) + r;
            float bz = Math.Max(-low.z, high.z) + r;
            loops.Add(new[] { new Vector3(-bx, band, -bz), new Vector3(-bx, band, bz), new Vector3(bx, band, bz), new Vector3(bx, band, -bz) });
            return loops;
        }

        public static PalletLoad LoadOf(string sizeDescription)
        {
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

        public static Vector3 LoadSize(PalletLoad load, bool half = false)
        {
            if (half && load == PalletLoad.StandardCrate) return new Vector3(1.27f, 1.029f, 0.71f);
            if (half && load == PalletLoad.MediumPackage) return new Vector3(1.216f, 1.016f, 0.698f);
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

        public static Vector3[] LoadSlots(PalletLoad load, bool half)
        {
            if (!half) return LoadSlots(load);
            switch (load)
            {
                case PalletLoad.StandardCrate:
                case PalletLoad.MediumPackage:
                case PalletLoad.StandardPackage:
                case PalletLoad.SmallPackage:
                    return new[] { Vector3.zero };
                case PalletLoad.SmallCrate:
                    return new[] { new Vector3(-0.478f, 0f, 0f), Vector3.zero, new Vector3(0.478f, 0f, 0f) };
                default:
                    return new Vector3[0];
            }
        }

        public static Vector3[] LoadSlots(PalletLoad load)
        {
            switch (load)
            {
                case PalletLoad.LargeCrate:
                case PalletLoad.LargePackage:
                    return new[] { Vector3.zero };
                case PalletLoad.StandardCrate:
                    return new[] { new Vector3(-0.36f, 0f, 0f), new Vector3(0.36f, 0f, 0f) };
                case PalletLoad.SmallCrate:
                    return new[] { -0.478f, 0f, 0.478f }.SelectMany(x => new[] { new Vector3(x, 0f, -0.32f), new Vector3(x, 0f, 0.32f) }).ToArray();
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

        public static (int, int) LoadAxes(Vector3 size, Vector3 want)
        {
            int[] best = null;
            float bestMiss = float.MaxValue;
            foreach (int[] order in new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 } })
            {
                float miss = Math.Abs(size[order[0]] - want.x) + Math.Abs(size[order[1]] - want.y) + Math.Abs(size[order[2]] - want.z);
                if (miss < bestMiss)
                {
                    bestMiss = miss;
                    best = order;
                }
            }
            return (Array.IndexOf(best, 2), Array.IndexOf(best, 1));
        }

        public static int PoleBundlesAt(bool shared)
        {
            return shared ? KiciaPoleBundles : VendorPoleBundles;
        }

        public static int PoleColumnsAt(bool shared)
        {
            return 3;
        }

        internal static double[] MastAt(double[] m, double y)
        {
            double t = (y - m[1]) / m[4];
            return new[] { m[0] + m[3] * t, y, m[2] + m[5] * t };
        }

        internal static double MastDistance(double[] m, double[] p)
        {
            double[] on = MastAt(m, p[1]);
            return Math.Sqrt((on[0] - p[0]) * (on[0] - p[0]) + (on[2] - p[2]) * (on[2] - p[2]));
        }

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
        private static readonly double[] InterestByLevel = { 0.7, 0.7, 0.6, 0.5, 0.4, 0.3, 0.25, 0.2, 0.15, 0.1, 0.05 };
        public static readonly double ClerkSalaryValue = 1d / MarketEntry.FxRules.Gold;
        internal static readonly string[] WharfFreeLines =
            { "hull cleaning", "hull repair", "sail repair", "shipyard fee", "paint frame", "paint hull", "paint cabin", "paint roof", "paint masts" };
        public static readonly float[] OasisPathLine =
        {
            -26.628f, -93.229f, -21f, -101f, -20f, -127f, -6f, -157f, -6f, -191f, 18f, -230f,
            29f, -241f, 41f, -262f, 43f, -266f, 43f, -274f, 47f, -284f, 66.4647f, -320.456f
        };
        public static readonly string[] OutfitNames = { "Al'Ankh", "Emerald", "Aestrin", "Lagoon", "Senna", "generic" };
        public static readonly string[] RegionNames = Content.Lanes();
        private static readonly double[] TraderCourseFactor = { 1.1, 1.2, 1, 0.86, 0.8 };
        private static readonly double[] stairZ = { 6.62, 6.8, 7.2, 7.6, 8, 8.4 };
        private static readonly double[] stairY = { 0.85, 1.04, 1.28, 1.47, 1.69, 1.93 };
        private static readonly double[] frontDeckHalf = { 1.8, 1.6, 1.8, 1.6, 1.6, 1.6, 1.4, 1.4, 1.4, 1.2, 1.2, 1, 1, 0.8 };
        private static readonly Dictionary<int, int> mainCount = new Dictionary<int, int>();
        private static readonly float[] CrackCuts = { 0.8471f, 0.5725f, 0.4824f, 0.3804f, 0.2941f, 0.2275f, 0.1647f, 0.1098f, 0.0745f, 0.0471f, 0.0353f };
        public static readonly double[] WaterDamageSpeeds = { 0.25, 0.5, 0.75, 1 };
        public static readonly double[] DryingSpeeds = { 0, 1, 1.5, 2, 2.5, 3 };
        public static readonly Color WetOutlineColor = new Color(0.05f, 0.15f, 0.75f);
        public static readonly Color DryingOutlineColor = new Color(1f, 0.75f, 0.1f);
        public static readonly string[] SailColourNames =
        {
            "Grey", "Brick red", "Terracotta", "Umber", "Plum", "Dark red", "Ochre", "Sand", "Light blue", "Blue", "Navy", "Light grey",
            "Pale rose", "Sage", "Slate", "Dusty brown", "Charcoal", "White", "Grey teal", "Sky blue", "Turquoise", "Green", "Pink", "Lavender"
        };
        public static readonly string[] TarpColourChoices = new[] { TarpDefault }
            .Concat(SailColourNames.Select((n, i) => "Sail colour " + (i + 1) + ": " + n))
            .Concat(new[] { TarpCustom }).ToArray();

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

        public struct PlankShape
        {
            public int look;
            public int length;
            public int width;
            public int grid;
            public int thick;
            public bool end;
        }

        public struct SailHoles
        {
            public float Price;
            public float Hole;
            public float Area;
            public float Full;
        }
    }
}
