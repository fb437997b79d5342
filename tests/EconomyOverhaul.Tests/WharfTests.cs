using System.Linq;
using EconomyOverhaul;
using UnityEngine;
using Xunit;

namespace EconomyOverhaul.Tests
{
    /// <summary>The office wharf and its sail yard at the Harbour House (wharves.csv: a pier).</summary>
    public class WharfTests : System.IDisposable
    {
        const int House = 3;

        public void Dispose() => OfficeTests.LeaveHouse();

        /// <summary>The office with its wharf, built by the frames' poll with the island's scene loaded.</summary>
        internal static OfficeWharves.Wharf Wharf()
        {
            OfficeTests.OfficeWith(OfficeUpgrade.Treasury, OfficeUpgrade.Clerk, OfficeUpgrade.Cooperation, OfficeUpgrade.Wharf);
            PluginHost.Frames(70);
            return OfficeWharves.wharves[House];
        }

        [Fact]
        public void TheWharfIsBuiltByTheOfficeWithCleatsAndDeliversTheBooksGoods()
        {
            var w = Wharf();
            Assert.Contains(House, OfficeWharfApi.Standing());
            Assert.True(w.Built);
            Assert.True(w.Cleats.Length > 0 && w.Cleats.All(c => c));
            Assert.True(WharfGoods.Delivers(House));
            Assert.Empty(EngineLoop.Errors);
        }

        /// <summary>The wharf's lamp joins the island's lamps: out by day and lit at night, by the sun's clock.</summary>
        [Fact]
        public void TheWharfsLampFollowsTheIslandsLampsByTheSunsClock()
        {
            var lamp = Wharf().Lamps[0].GetComponentInChildren<IslandStreetlight>();
            float time = Sun.sun.localTime;
            try
            {
                Sun.sun.localTime = 12;
                PluginHost.Frames(1);
                Assert.Equal(lamp.offMat, lamp.GetComponent<Renderer>().sharedMaterial);
                Sun.sun.localTime = 22;
                PluginHost.Frames(1);
                Assert.Equal(HarmonyLib.Traverse.Create(lamp).Field("onMat").GetValue<Material>(), lamp.GetComponent<Renderer>().sharedMaterial);
            }
            finally { Sun.sun.localTime = time; }
        }

        [Fact]
        public void AShipMooredAtTheWharfIsLetGoWithANoticeWhenTheWharfIsGone()
        {
            var w = Wharf();
            var notice = MoneyTests.Notices();
            // A ship's rope taken from her berth's cleat to the wharf's.
            var ship = Pledges.All().First(b => !b.isHouse);
            var rope = ship.GetComponent<BoatMooringRopes>().ropes[0];
            CargoTests.Pointer().PickUpItem(rope);
            w.Cleats[0].GetComponent<GPButtonDockMooring>().OnActivate();

            // The house is no longer the player's, and the office's wharf goes with it.
            Pledges.Find(House).GetComponent<SaveableObject>().extraSetting = false;
            PluginHost.Frames(70);

            Assert.Contains("is gone. Let go from it: " + Pledges.Name(Pledges.Index(ship)), notice.text);
            Assert.False(rope.IsMoored());
            Pledges.TieHome(ship);
        }

        [Fact]
        public void TheWharfStopsDeliveringAndLosesItsYardWhileNoClerkIsHired()
        {
            var w = Wharf();
            Assert.True(w.YardRoot);
            Office.Quit(House);
            PluginHost.Frames(70);
            Assert.False(WharfGoods.Delivers(House));
            Assert.False(w.YardRoot);
            Assert.True(w.Built);
        }

        // The region's yard mends a holed hull for its price, and keeps her while the wallet can't pay it.
        [Fact]
        public void TheRegionsYardMendsTheHullOnceItsOrderIsPaid()
        {
            PluginHost.NewGame();
            var ship = Pledges.All().First(b => !b.isHouse);
            var hull = ship.GetComponent<BoatDamage>();
            var yard = Object.FindObjectsOfType<Shipyard>().First(y => y.region == 0 && !OfficeWharves.IsYard(y));
            hull.hullDamage = 0.2f;
            yard.ReceiveBoat(ship.gameObject);
            yard.SetOrder(true, true);
            int total = HarmonyLib.Traverse.Create(yard).Field("currentOrderTotal").GetValue<int>();
            PlayerGold.currency[0] = total - 1;
            yard.DischargeShip();
            Assert.Equal(total - 1, PlayerGold.currency[0]);
            Assert.Equal(0.2f, hull.hullDamage);
            PlayerGold.currency[0] = total;
            yard.DischargeShip();
            Assert.Equal(0, PlayerGold.currency[0]);
            Assert.Equal(0f, hull.hullDamage);
        }

        [Fact]
        public void TheWharfYardMakesHullCleaningAndRepairFree()
        {
            var w = Wharf();
            var ship = Pledges.All().First(b => !b.isHouse).transform;
            var (at, turn) = (ship.position, ship.rotation);
            int Order(Shipyard yard)
            {
                yard.ReceiveBoat(ship.gameObject);
                yard.SetOrder(true, true);
                int total = HarmonyLib.Traverse.Create(yard).Field("currentOrderTotal").GetValue<int>();
                yard.DischargeShip();
                return total;
            }
            try
            {
                // The region's own yard charges for her cleaning; the wharf's does not.
                Assert.True(Order(Object.FindObjectsOfType<Shipyard>().Single(y => y.region == w.Yard.region && y != w.Yard)) > 0);
                Assert.Equal(0, Order(w.Yard));
            }
            finally { ship.SetPositionAndRotation(at, turn); }
        }
    }
}
