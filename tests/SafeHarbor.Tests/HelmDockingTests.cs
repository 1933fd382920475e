/*
 * Tests docking from a ship's helm. After the player takes the helm, Shift+D lists docks or berths
 * in range, a number key picks one, and the ship is moved in, held, and later released. State is
 * checked on the objects and on the ZDO keys linking ship, dock and berth. Occupy writes those
 * keys directly, so a docked ship can be set up without sailing it in.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class HelmDockingTests
    {
        /// <summary>
        /// Matches exact x and z, which the build commands give as whole numbers.
        /// </summary>
        private static Component DockAt(float x, float z) => Resources.FindObjectsOfTypeAll<Component>()
            .First(c => c.GetType().Name == "ShipDock" && c.gameObject.activeInHierarchy && c.transform.position.x == x && c.transform.position.z == z);

        /// <summary>
        /// Matches by prefix because spawned ships carry the '(Clone)' suffix.
        /// </summary>
        private static Ship ShipNamed(string name) => Ship.Instances.OfType<Ship>().First(s => s.name.StartsWith(name));

        // Links the ship to the dock's first berth on both ZDOs, as a docking leaves them.
        internal static void Occupy(Component dock, Ship ship)
        {
            // Both ZDOs are written, so a lookup from either side finds the link.
            ZDO d = dock.GetComponent<ZNetView>().GetZDO();
            ZDO s = ship.GetComponent<ZNetView>().GetZDO();
            d.Set("SafeHarbor_ship_0", s.m_uid);
            s.Set("SafeHarbor_dock", d.m_uid);
            s.Set("SafeHarbor_berth", 0);
        }

        [Fact]
        public void ShipDocksAndUndocksFromItsHelm()
        {
            using (var game = new Game())
            {
                game.Run("build SafeHarborDock 0 30 0 90", "ship VikingShip 20 30 20 45", "helm", "wait 0.5");
                Assert.Contains("Shift+D to choose dock (1 open)", game.Run("screen"));
                string menu = game.Run("key LeftShift+D", "screen");
                Assert.Contains("Select a dock", menu);
                // 28 m is the distance between ship and dock centres, √(20² + 20²) ≈ 28.3.
                Assert.Contains("[button] 1.   Dock 1   (28 m)   -   Open", menu);
                Assert.Contains("[Message] Docking...", game.Run("key Alpha1"));

                string docked = game.Run("wait 3", "state");
                Assert.Contains("[Message] Ship docked.", docked);
                // Docked, the ship is raised to y 31.8, turned to the dock's yaw of 90, stopped
                // and frozen with gravity off. The berth's lamp turns red.
                Assert.Contains("ship VikingShip(Clone) at (0.00, 31.80, 0.00) rotation (0.00, 90.00, 0.00) velocity (0.00, 0.00, 0.00) "
                    + "constraints FreezeAll gravity false handler docked zdo 1:2 SafeHarbor_dock=1:1 SafeHarbor_berth=0", docked);
                Assert.Contains("berth 0 at (0.00, 30.00, 0.00) ship 1:2", docked);
                Assert.Contains("base (0.00, 0.00, -8.00) red", docked);
                Assert.Contains("player at (-8.00, 34.30, 0.00) steering VikingShip(Clone)", docked);

                Assert.Contains("Shift+D to undock", game.Run("screen"));
                Assert.Contains("[Message] Undocking...", game.Run("key LeftShift+D"));
                string undocked = game.Run("wait 2", "state");
                Assert.Contains("[Message] Ship undocked.", undocked);
                // Released at x = 31, the ship is carried on by its 4 m/s push.
                Assert.Equal(33.07f, ShipNamed("VikingShip").transform.position.x, 1);
                // On release the freeze and gravity are restored, and the dock keys give way to
                // SafeHarbor_free.
                Assert.Contains("rotation (0.00, 90.00, 0.00) velocity (4.00, 0.00, 0.00) "
                    + "constraints None gravity true handler idle zdo 1:2 SafeHarbor_free=1", undocked);
                Assert.Contains("berth 0 at (0.00, 30.00, 0.00) ship none", undocked);
                Assert.Contains("base (0.00, 0.00, -8.00) green", undocked);
            }
        }

        [Fact]
        public void ARemovedDockLetsItsShipGo()
        {
            using (var game = new Game())
            {
                game.Run("build SafeHarborDock 0 30 0", "ship VikingShip 20 30 20", "helm", "wait 0.5", "key LeftShift+D", "key Alpha1", "wait 3");
                // Removed as the Hammer removes a piece: its ZDO and its object.
                Component dock = DockAt(0, 0);
                // Removing both the ZDO and the object unfreezes the ship within 0.1 s.
                ZDOMan.instance.DestroyZDO(dock.GetComponent<ZNetView>().GetZDO());
                Object.Destroy(dock.gameObject);
                Assert.Contains("constraints None gravity true handler none", game.Run("wait 0.1", "state"));
            }
        }

        [Fact]
        public void DockChoicesListOpenBerthsFirstThenNearer()
        {
            using (var game = new Game())
            {
                game.Run("build SafeHarborDock 0 30 0", "build SafeHarborDock 40 30 0", "build SafeHarborDock 0 30 30",
                    "ship Karve 100 30 100", "ship VikingShip 25 30 10");
                Occupy(DockAt(0, 0), ShipNamed("Karve"));
                Player.m_localPlayer.transform.position = new Vector3(25f, 30f, 10f);
                string menu = game.Run("wait 0.5", "helm", "key LeftShift+D", "screen");
                // Open docks come first, nearest first. From (25, 10), Dock 2 at (40, 0) is √325 ≈
                // 18 m and Dock 3 at (0, 30) is √1025 ≈ 32 m. The occupied Dock 1, at 27 m, is
                // listed last without a button.
                Assert.Contains("[button] 1.   Dock 2   (18 m)   -   Open\n  [button] 2.   Dock 3   (32 m)   -   Open\n         Dock 1   (27 m)   -   Docked", menu.Replace("\r", ""));

                // Alpha2 picks the second row, Dock 3, so the ship ends at z 30.
                Assert.Contains("ship VikingShip(Clone) at (0.00, 31.80, 30.00)", game.Run("key Alpha2", "wait 3", "state"));
            }
        }

        [Fact]
        public void ShipInTheLastBerthLeavesTheOthersOpen()
        {
            using (var game = new Game(Game.NoWeb + "[Dock]\nBerths = 3\n"))
            {
                game.Run("build SafeHarborDock 0 30 0", "ship Karve 20 30 20", "helm", "wait 0.3", "key LeftShift+D", "key Alpha3", "wait 3", "leave");
                string state = game.State();
                Assert.Contains("berth 0 at (-9.00, 30.00, 0.00) ship none", state);
                Assert.Contains("berth 1 at (0.00, 30.00, 0.00) ship none", state);
                Assert.Contains("berth 2 at (9.00, 30.00, 0.00) ship 1:2", state);
                Assert.Contains("base (-9.00, 0.00, -8.00) green", state);
                Assert.Contains("base (0.00, 0.00, -8.00) green", state);

                string menu = game.Run("ship VikingShip 9 30 -5", "helm", "wait 0.5", "screen", "key LeftShift+D", "screen");
                Assert.Contains("Shift+D to choose dock (2 open)", menu);
                // Both rows show 10 m, the distance from (9, -5) to the dock centre, √(81 + 25) ≈
                // 10.3, not to each berth. Labels count from 1, so Berth 1 and 2 are berths 0 and
                // 1.
                Assert.Contains("[button] 1.   Dock 1  -  Berth 1   (10 m)   -   Open\n  [button] 2.   Dock 1  -  Berth 2   (10 m)   -   Open", menu.Replace("\r", ""));
            }
        }

        [Fact]
        public void FullOrDistantDocksSaySo()
        {
            using (var game = new Game())
            {
                game.Run("ship VikingShip 10 30 0", "helm");
                Assert.Contains("[Message] No docks in range.", game.Run("key LeftShift+D"));
                game.Run("build SafeHarborDock 0 30 30", "ship Karve 100 30 100");
                Occupy(DockAt(0, 30), ShipNamed("Karve"));
                // A dock in range with its only berth taken shows this status instead of an open
                // count.
                Assert.Contains("Safe Harbor: all berths occupied", game.Run("wait 0.5", "screen"));
            }
        }
    }
}
