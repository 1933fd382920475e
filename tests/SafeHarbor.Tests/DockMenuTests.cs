/*
 * Tests the dock's own menu, opened with 'use', which docks a nearby ship through a picker and
 * then offers deploy, board and hold actions. Each step is driven by host commands and checked
 * against the printed screen, messages and state.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class DockMenuTests
    {
        [Fact]
        public void DockMenuDocksDeploysBoardsAndOpensTheHold()
        {
            using (var game = new Game(withModel: true))
            {
                game.Run("build SafeHarborDock 15 30 0", "ship VikingShip 35 30 25");
                string menu = game.Run("use", "screen");
                Assert.Contains("Dry dock", menu);
                // Rows keep their slot number. A row that does not apply prints without button or
                // number, with its reason after the dash.
                Assert.Contains("[button] 1.   Dock ship", menu);
                Assert.Contains("       Deploy ship    -    no ship", menu);
                string picker = game.Run("click Dock ship", "screen");
                Assert.Contains("Select a ship", picker);
                Assert.Contains("[button] 1.   Longship   (23 m)", picker);
                Assert.Contains("[Message] Ship docked.", game.Run("key Alpha1", "wait 3"));

                menu = game.Run("use", "screen");
                Assert.Contains("       Dock ship    -    berth occupied", menu);
                Assert.Contains("[button] 2.   Deploy ship    -    Longship", menu);
                Assert.Contains("[button] 3.   Board ship    -    Longship", menu);
                Assert.Contains("[button] 4.   Dock storage    -    Longship", menu);
                Assert.Contains("container Longship storage on VikingShip(Clone)", game.Run("click Dock storage", "wait 2", "state"));

                string boarded = game.Run("use", "click Board ship", "wait 0.2", "state");
                Assert.Contains("[Message] Boarded.", boarded);
                Assert.Contains("player at (15.00, 34.56, -8.00) steering VikingShip(Clone)", boarded);

                // The hold is opened again before deploying, so the check sees deploying close it
                // and leave the ship at z 33.
                string deployed = game.Run("leave", "use", "click Dock storage", "use", "click Deploy ship", "wait 2", "state");
                Assert.Contains("[Message] Ship undocked.", deployed);
                Assert.Contains("ship VikingShip(Clone) at (15.00, 30.00, 33.00)", deployed);
                Assert.Contains("container none", deployed);
            }
        }

        [Fact]
        public void PickerLeavesOutDockedAndDistantShipsAndMeasuresBowAndStern()
        {
            using (var game = new Game(withModel: true))
            {
                game.Run("build SafeHarborDock 15 30 0");
                Assert.Contains("[Message] No ships are loaded.", game.Run("use", "click Dock ship"));
                game.Run("ship VikingShip 15 30 100");
                // 86 m is shown for a ship whose centre is 100 m away, so the distance is not
                // centre to centre. It is still past the 50 m limit.
                Assert.Contains("[Message] No ships within 50m. Nearest is 86m.", game.Run("use", "click Dock ship"));

                game.Run("build SafeHarborDock -60 30 0", "ship Karve -60 30 20", "ship VikingShip 15 30 60 180");
                // Occupy marks the Karve as docked at the second dock, so the picker must skip it.
                HelmDockingTests.Occupy(Resources.FindObjectsOfTypeAll<Component>().First(c => c.GetType().Name == "ShipDock"
                    && c.gameObject.activeInHierarchy && c.transform.position.x < 0), Ship.Instances.OfType<Ship>().First(s => s.name.StartsWith("Karve")));
                game.Run("wait 0.5", "use", "click Dock ship");
                string picker = game.Run("screen");
                // Only the turned ship at z 60 is listed, at 46 m.
                Assert.Contains("[button] 1.   Longship   (46 m)", picker);
                Assert.DoesNotContain("2.", picker);
                Assert.DoesNotContain("Karve", picker);
            }
        }
    }
}
