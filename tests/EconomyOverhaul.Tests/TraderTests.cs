using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EconomyOverhaul;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The visible traders on the stand-in world, whose islands lie at the shipped map's places,
    /// so they sail the shipped lanes; where Scrambled Seas scatters the islands the lanes are rebuilt around them.</summary>
    public class TraderTests : System.IDisposable
    {
        /// <summary>The islands' places in the world; Scrambled Seas' start routine scatters them, and they go back
        /// after the test.</summary>
        readonly Vector3[] islandsAt;

        public TraderTests()
        {
            PluginHost.Start();
            islandsAt = Refs.islands.Select(t => t.localPosition).ToArray();
        }

        public void Dispose()
        {
            for (int i = 0; i < islandsAt.Length; i++) Refs.islands[i].localPosition = islandsAt[i];
        }

        /// <summary>The player stands there; the traders are drawn around him.</summary>
        static void Stand(Vector3 at) => Refs.charController.transform.position = at;

        /// <summary>Where trader 1 lies in port: the new game starts it at one of its ports, kilometres apart.</summary>
        static Vector3 TraderOnePort() => Port.ports[World.State.fleet.First(b => b.id == 1).origin].transform.position;

        /// <summary>Frames until the condition holds; the lanes are built off the game's thread.</summary>
        static bool Until(System.Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 20) { Thread.Sleep(5); PluginHost.Frames(1); }
            return done();
        }

        [Fact]
        public void TradersNearThePlayerAreDrawnInPortHideTheGamesBoatsAndGoWhenTurnedOff()
        {
            PluginHost.NewGame();
            // Trader 1 stays in port however long the lanes take to build.
            World.State.fleet.First(b => b.id == 1).remaining = 1e9;
            var npc = Refs.shiftingWorld.GetComponentsInChildren<NPCBoatController>(true).First().gameObject;
            float time = Sun.sun.localTime;
            Sun.sun.localTime = 22;
            try
            {
                Stand(TraderOnePort());
                Assert.True(Until(() => VisibleTraders.Of(1) != null && VisibleTraders.Of(1).Copy.Shown));

                var trader = VisibleTraders.Of(1);
                Assert.True(trader.Phase == VisibleTraders.Phase.Moored || trader.Phase == VisibleTraders.Phase.Anchored);
                Assert.True(trader.Copy.Go.activeInHierarchy);
                // At her wheel, a helmsman copied from the game's NPC boat.
                Assert.True(trader.Copy.Go.transform.Find("helmsman"));
                Assert.True(Vector3.Distance(trader.Copy.Go.transform.position, TraderOnePort()) < 3000);
                // Its lantern is lit at night.
                Assert.True(Until(() => trader.Copy.Lit));
                Assert.True(Until(() => !npc.activeSelf));

                Settings.VisibleTraders.Value = false;
                PluginHost.Frames(2);
                Assert.Empty(VisibleTraders.Shown);
                Assert.True(npc.activeSelf);
            }
            finally { Settings.VisibleTraders.Value = true; Sun.sun.localTime = time; }
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>At the start menu each sail plan of data/trader_rigs.txt is put on its world ship and taken.</summary>
        [Fact]
        public void TheTradersSailPlansAreTakenOnTheWorldsShipsAtTheStartMenu()
        {
            Assert.NotEmpty(TraderRigs.Plans);
            Assert.All(TraderRigs.Plans, p => Assert.NotNull(TraderHulls.Template(p.Name)));
        }

        [Fact]
        public void FarFromThePlayerNoTraderIsDrawn()
        {
            PluginHost.NewGame();
            Stand(Port.ports[1].transform.position + new Vector3(20000, 0, 0));
            // The map is judged the shipped one: the traders are on, on the shipped lanes.
            Assert.True(Until(() => PluginHost.Log.Contains("Info: Visible traders: on.")));
            Assert.Null(LaneMap.Scrambled);
            PluginHost.Frames(120);
            Assert.Empty(VisibleTraders.Shown);
        }

        [Fact]
        public void OnAMapScrambledSeasScattersTheLanesAreRebuiltAroundTheIslands()
        {
            PluginHost.NewGame();
            Stand(Port.ports[4].transform.position);
            StandInWorld.StartMenu.StartNewGame();
            StandInWorld.StartMenu.StartCoroutine(ScrambledSeas.Patches.StartNewGamePatch.MovePlayerToStartPos(StandInWorld.StartMenu));
            Assert.True(Until(() => LaneMap.Scrambled != null));
            Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Visible traders: the routes for this map are ready"));
            // Port 4's harbour moved with its island.
            Assert.Equal(LaneMap.VanillaHarbours[4].Approach.x + Refs.islands[4].localPosition.x - islandsAt[4].x, LaneMap.HarbourOf(4).Approach.x, 0);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>Trader 1 drawn in port beside the player.</summary>
        static VisibleTraders.Visual DrawTraderOne()
        {
            PluginHost.NewGame();
            Stand(TraderOnePort());
            Assert.True(Until(() => VisibleTraders.Of(1) != null && VisibleTraders.Of(1).Copy.Shown));
            return VisibleTraders.Of(1);
        }

        [Fact]
        public void AVisibleTraderRepaintedByCustomShipPaintsScanShowsTheGamesPaintAgain()
        {
            var hull = DrawTraderOne().Copy.Go.GetComponentsInChildren<Renderer>(true).Select(r => r.sharedMaterial).First(m => m && m.mainTexture);
            var game = hull.mainTexture;
            var paint = (CustomShipPaint.CustomShipPaintPlugin)BepInEx.Bootstrap.Chainloader.PluginInfos[CustomShipPaintCompat.Guid].Instance;

            Assert.True(paint.Scan());

            Assert.Same(game, hull.mainTexture);
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>A trader that bumps the player's ship barks at it; one of reputation 7-10 apologises.</summary>
        [Theory]
        [InlineData(2, TraderBubble.KindCollision)]
        [InlineData(8, TraderBubble.KindApology)]
        public void ABumpedTraderSpeaksByItsReputationBand(int level, int kind)
        {
            var trader = DrawTraderOne();
            // The player's ship: a bought one of the stand-in world, with its impact collider.
            var ship = Object.FindObjectsOfType<PurchasableBoat>().First(b => !b.isHouse);
            ship.GetComponent<SaveableObject>().extraSetting = true;
            var impacts = ship.GetComponentInChildren<BoatImpactSoundsCollider>();
            // Struck by her hull's side: a collider her copy keeps from the world's ship.
            var side = trader.Copy.Go.GetComponentInChildren<Collider>();
            TraderRep.TestLevel = level;
            try
            {
                HarmonyLib.AccessTools.Method(typeof(BoatImpactSoundsCollider), "OnCollisionEnter").Invoke(impacts, new object[] { new Collision { collider = side } });
                Assert.True(trader.Copy.Bubble);
                Assert.Equal(kind, trader.Copy.BubbleKind);
                string said = trader.Copy.Bubble.GetComponentsInChildren<TextMesh>().Single().text.Replace("\n", " ");
                Assert.Contains(said, TraderBubble.LinesOf(kind));
            }
            finally
            {
                TraderRep.TestLevel = -1;
                ship.GetComponent<SaveableObject>().extraSetting = false;
            }
        }

        /// <summary>On the sea lane from port 1 to port 0, the player's ship lying across the way of trader 1:
        /// one of reputation 7-10 gives way, one of 4-6 goes round, with no solid part striking her hull; each greets her as she
        /// comes near.</summary>
        [Theory]
        [InlineData(8, "gives way to the player's ship", TraderBubble.KindClose)]
        [InlineData(5, "goes round the player's ship at sea", TraderBubble.KindGreet)]
        public void ATraderAtSeaMeetsThePlayersShipByItsReputationBand(int level, string does, int greets)
        {
            var trader = TraderOneAtSea();
            var ship = ShipAhead(trader);
            TraderRep.TestLevel = level;
            var hull = ship.GetComponentInChildren<CapsuleCollider>();
            try
            {
                for (int i = 0; i < 600; i++, PluginHost.Frames(1))
                    Assert.DoesNotContain(Physics.OverlapBox(hull.transform.position, new Vector3(hull.radius, hull.radius, hull.height / 2),
                        hull.transform.rotation), c => c.transform.IsChildOf(trader.Copy.Go.transform));
                Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Trader reputation: trader 1 ") && l.Contains(does));
                Assert.True(trader.Copy.Bubble);
                Assert.Equal(greets, trader.Copy.BubbleKind);
            }
            finally
            {
                TraderRep.TestLevel = -1;
                Berth(ship);
            }
        }

        [Fact]
        public void ATraderThatGaveWayGoesOnOnceItsWayIsClearForThreeSeconds()
        {
            var trader = TraderOneAtSea();
            var ship = ShipAhead(trader);
            TraderRep.TestLevel = 8;
            try
            {
                PluginHost.Frames(120);
                Assert.True(trader.Rep.Giving);
                Berth(ship);
                PluginHost.Frames(90);
                Assert.True(trader.Rep.Giving);
                PluginHost.Frames(150);
                Assert.False(trader.Rep.Giving);
                Assert.Contains(PluginHost.Log, l => l.StartsWith("Info: Trader reputation: trader 1 ") && l.Contains("goes on, its way clear for 3 s"));
            }
            finally
            {
                TraderRep.TestLevel = -1;
                Berth(ship);
            }
        }

        /// <summary>Trader 1 drawn halfway along the sea lane from port 1 to port 0.</summary>
        static VisibleTraders.Visual TraderOneAtSea()
        {
            PluginHost.NewGame();
            // The player may start beside it in port: he goes far off first, so it is drawn afresh at sea.
            Stand(new Vector3(20000, 0, 20000));
            Assert.True(Until(() => VisibleTraders.Of(1) == null));
            var boat = World.State.fleet.First(b => b.id == 1);
            boat.origin = 1;
            boat.destination = 0;
            boat.trip = 10000;
            boat.remaining = 5000;
            // The player stands where the trader is, halfway out on the lane.
            Assert.True(VisibleTraders.PlaceOf(boat, out Vector2 at));
            Stand(new Vector3(at.x, 0, at.y));
            Assert.True(Until(() => VisibleTraders.Of(1) != null && VisibleTraders.Of(1).Copy.Shown));
            var trader = VisibleTraders.Of(1);
            Assert.Equal(VisibleTraders.Phase.Sail, trader.Phase);
            return trader;
        }

        /// <summary>The player's ship, aboard, 60 m ahead on the trader's track: the world's brig, a 20 m hull.</summary>
        static PurchasableBoat ShipAhead(VisibleTraders.Visual trader)
        {
            var ship = Pledges.All().Last(b => !b.isHouse);
            Vector2 dir = trader.Path.Direction(trader.S, 5);
            Vector2 at = trader.Path.At(trader.S + 60) + new Vector2(dir.y, -dir.x) * trader.Offset;
            ship.transform.position = new Vector3(at.x, 0, at.y);
            ship.transform.rotation = Quaternion.LookRotation(new Vector3(dir.y, 0, -dir.x));
            GameState.currentBoat = ship.transform;
            Stand(ship.transform.position);
            return ship;
        }

        /// <summary>The ship back in her berth, the player off her.</summary>
        static void Berth(PurchasableBoat ship)
        {
            GameState.currentBoat = null;
            Assert.True(Pledges.Berth(ship, out var berth, out var turn));
            ship.transform.SetPositionAndRotation(berth, turn);
        }

        /// <summary>Scrambled Seas' start routine runs on time; play waits for the economy's warm-up after it.</summary>
        [Fact]
        public void ScrambledSeasStartRunsOnTimeThenWaitsForTheWarmUp()
        {
            PluginHost.NewGame();
            Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(HarmonyLib.AccessTools.Method(typeof(ScrambledSeas.Patches.StartNewGamePatch), "MovePlayerToStartPos")).Postfixes, p => p.owner == Plugin.Guid);
            StandInWorld.StartMenu.StartNewGame();
            Assert.True(Startup.IsPreparing);
            ScrambledSeas.Patches.StartNewGamePatch.Steps = 0;
            IEnumerator start = ScrambledSeas.Patches.StartNewGamePatch.MovePlayerToStartPos(StandInWorld.StartMenu);
            Assert.True(start.MoveNext());
            Assert.True(start.MoveNext());
            Assert.Equal(2, ScrambledSeas.Patches.StartNewGamePatch.Steps);
            Assert.True(start.MoveNext());
            PluginHost.Frames(3);
            Assert.False(Startup.IsPreparing);
            Assert.False(start.MoveNext());
        }
    }
}
