/*
 * Tests that a dock's berth and its ship survive a reload, and that the model config file saves
 * and reuses the ship's pose. Further tests clear stale berth links by their rules and show that
 * scene patches drop broken network views and ignore an inactive dock template. The helpers find
 * the dock component by its type name, read the ZDO behind a network view, and take the first
 * longship. The dock is driven through dynamic calls and game.Call, and its ZDO keys are set
 * directly to stage each case.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// The dock type is matched by name and returned as a Component, and callers use it through
        /// dynamic. Only active objects count, so prefab templates are skipped.
        /// </summary>
        private static Component Dock() => Resources.FindObjectsOfTypeAll<Component>().First(c => c.GetType().Name == "ShipDock" && c.gameObject.activeInHierarchy);
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        private static Ship Longship() => Ship.Instances.OfType<Ship>().First();

        [Fact]
        public void DockedShipComesBackAfterReloadAndItsPoseIsSaved()
        {
            using (var game = new Game(withModel: true))
            {
                // A save during the glide records no pose.
                game.Run("build SafeHarborDock 15 30 0", "ship VikingShip 35 30 25", "use", "click Dock ship", "key Alpha1", "wait 1", "save", "wait 2");
                // The ship is still moving into its berth two seconds after the save, so the saved
                // file holds no pose.
                Assert.Contains("\"HasShipPose\": false", File.ReadAllText(Path.Combine(game.Host.ConfigDir, "safeharbor_model.json")));
                // 0.02s after the reload, the ship has already been put back into berth 0 and
                // relocked, with the gear still at its open angle.
                string reloaded = game.Run("reload", "wait 0.02", "state");
                Assert.Contains("LoadDocked: re-cradled ship instantly into berth 0.", reloaded);
                Assert.Contains("relocked ship into berth 0 after load.", reloaded);
                Assert.Contains("tripo_part_13 rotation (0.00, 0.00, 315.00)", reloaded);
                // The reload must yield exactly one dock line in state, not a copy.
                Assert.Single(Regex.Matches(reloaded, "^dock ", RegexOptions.Multiline));
                string state = game.Run("wait 1", "state");
                // A docked ship is frozen, has no gravity, and names the docked handler.
                Assert.Contains("ship VikingShip(Clone) at (15.00, 32.06, 0.00) rotation (0.00, 0.00, 0.00) velocity (0.00, 0.00, 0.00) constraints FreezeAll gravity false handler docked", state);
                // With berth 0 taken, that berth's lamp turns red.
                Assert.Contains("base (0.22, 0.05, -0.45) red", state);

                // Once the ship rests in its berth, a save records the pose. ShipY 0.1111 is
                // stored in the same units as the model's GlobalScale.
                game.Run("save");
                string json = File.ReadAllText(Path.Combine(game.Host.ConfigDir, "safeharbor_model.json"));
                Assert.Contains("\"HasShipPose\": true", json);
                Assert.Contains("\"ShipY\": 0.1111", json);

                Assert.Contains("[Message] Ship undocked.", game.Run("use", "click Deploy ship", "wait 2"));
                // After deploy and reload, the ship stays where it was released, free and under
                // gravity, and the berth holds no ship.
                state = game.Run("reload", "wait 1", "state");
                Assert.Contains("berth 0 at (15.00, 30.26, 0.00) ship none", state);
                Assert.Contains("ship VikingShip(Clone) at (15.00, 30.00, 33.00) rotation (0.00, 0.00, 0.00) velocity (0.00, 0.00, 0.00) constraints None gravity true handler none", state);
            }
        }

        [Fact]
        public void SavedPoseIsWhereTheNextDockingEndsAndAZeroRotationMeansNone()
        {
            // With GlobalScale 10, the saved offset (0.1, 0.2, 0) becomes (1, 2, 0) in dock space.
            // The dock is turned 90 degrees, so X maps to -Z, giving the ship (15, 32, -1). The
            // all-zero rotation counts as none, so the ship takes the dock's 90-degree yaw.
            using (var game = new Game(withModel: true, prepare: host => File.WriteAllText(Path.Combine(host.ConfigDir, "safeharbor_model.json"),
                "{\"GlobalScale\":10,\"HasShipPose\":true,\"ShipX\":0.1,\"ShipY\":0.2,\"ShipZ\":0,\"ShipRotX\":0,\"ShipRotY\":0,\"ShipRotZ\":0,\"ShipRotW\":0}")))
            {
                string state = game.Run("build SafeHarborDock 15 30 0 90", "ship VikingShip 35 30 25", "use", "click Dock ship", "key Alpha1", "wait 3", "state");
                Assert.Contains("ship VikingShip(Clone) at (15.00, 32.00, -1.00) rotation (0.00, 90.00, 0.00)", state);
            }
        }

        [Fact]
        public void StaleBerthLinksAreClearedByTheirRules()
        {
            using (var game = new Game())
            {
                // Two docks are built, so one ship can name the other dock in the stale-link case.
                game.Run("build SafeHarborDock 0 30 0", "build SafeHarborDock 40 30 0", "ship VikingShip 20 30 20");
                dynamic dock = Dock();
                ZDO dockZdo = Zdo(dock);
                ZDO shipZdo = Zdo(Longship());

                // A released ship is forgotten at once; one that is still docked is kept.
                dockZdo.Set("SafeHarbor_ship_0", shipZdo.m_uid);
                dock.ForgetReleasedShips();
                Assert.True(dock.IsBerthOccupied(0));
                shipZdo.Set("SafeHarbor_free", 1);
                dock.ForgetReleasedShips();
                Assert.False(dock.IsBerthOccupied(0));

                // The free flag wins over a link to this very dock.
                shipZdo.Set("SafeHarbor_dock", dockZdo.m_uid);
                object[] args = { Longship(), false };
                // args[1] carries the method's out flag back. The link is reported ready, but the
                // free flag sets the flag false.
                Assert.True((bool)game.Call("ShipDock", "ShipLinkReady", dock, args));
                Assert.False((bool)args[1]);

                // A loaded ship that names another dock is a stale link.
                shipZdo.RemoveInt("SafeHarbor_free");
                Component other = Resources.FindObjectsOfTypeAll<Component>().First(c => c.GetType().Name == "ShipDock" && c.gameObject.activeInHierarchy && c != (Component)dock);
                shipZdo.Set("SafeHarbor_dock", Zdo(other).m_uid);
                dockZdo.Set("SafeHarbor_ship_0", shipZdo.m_uid);
                // The stale link is cleared on the dock's own update, so a 0.1s wait is enough to
                // see the log line.
                Assert.Contains("berth 0 held a stale ship link; clearing it.", game.Run("wait 0.1"));
                Assert.False(dock.IsBerthOccupied(0));

                // A ship whose ZDO is gone keeps its berth for 60 s.
                dockZdo.Set("SafeHarbor_ship_0", new ZDOID(1L, 999u));
                // 59 seconds is under the 60-second grace, so the berth is kept. Two more seconds
                // pass it, and the link is cleared.
                Assert.DoesNotContain("ship is gone", game.Run("wait 59"));
                Assert.True(dock.IsBerthOccupied(0));
                Assert.Contains("berth 0 ship is gone; clearing it.", game.Run("wait 2"));
                Assert.False(dock.IsBerthOccupied(0));
            }
        }

        [Fact]
        public void ScenePatchesKeepBrokenViewsAndInactiveTemplatesFromUpsettingTheScene()
        {
            using (var game = new Game())
            {
                game.Run("build SafeHarborDock 0 30 0", "build piece_woodfloor2x2 0 30 20", "build piece_woodfloor2x2 0 30 30");
                foreach (ZNetView view in Resources.FindObjectsOfTypeAll<ZNetView>().Where(v => v.name.StartsWith("piece_woodfloor2x2(Clone)")))
                {
                    // ResetZDO leaves both floors with network views that have no ZDO, and the
                    // scene patch must drop them on reload.
                    view.ResetZDO();
                }
                string log = game.Run("wait 0.1", "reload", "wait 0.1");
                // Both broken views are reported in one log line, and no error is logged.
                Assert.Single(Regex.Matches(log, "dropped 2 broken networked object"));
                Assert.DoesNotContain("[Error", log);

                // The registered dock template is deactivated. The reload must still bring back
                // exactly one dock, from the saved one.
                Jotunn.Managers.PrefabManager.Instance.GetPrefab("SafeHarborDock").SetActive(false);
                string state = game.Run("reload", "wait 0.1", "state");
                Assert.Single(Regex.Matches(state, "^dock SafeHarborDock", RegexOptions.Multiline));
            }
        }
    }
}
