using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class ModelDockTests
    {
        [Fact]
        public void ModelDockHasLeverLampsPilingsAndAGhostOnTheWater()
        {
            using (var game = new Game(withModel: true))
            {
                Assert.Contains("lever tripo_part_139 drives gear tripo_part_13.", game.Log);
                Assert.Contains("added 8 pilings, 20m long.", game.Log);
                Assert.Contains("dock model built with 3 status lights. Deck span 18.0m.", game.Log);

                string ghost = game.Run("ghost SafeHarborDock 10 20 10", "state");
                Assert.Contains("kind model zdo none", ghost);
                Assert.Contains("ghost at (10.00, 31.11, 10.00)", ghost);
                Assert.Contains("ghost at (10.00, 36.11, 10.00)", game.Run("ghost SafeHarborDock 10 35 10", "state"));
                game.Run("ghost");

                string state = game.Run("build SafeHarborDock 15 30 0", "wait 0.5", "state");
                Assert.Contains("model at (0.00, 0.00, 0.00) scale 18.55", state);
                Assert.Contains("pilings 8", state);
                Assert.Equal(3, Regex.Matches(state, @"lamp berth 0 at .* green").Count);
                Assert.Contains("lamp berth 0 at (10.92, 30.93, 8.35) base (-0.22, 0.05, 0.45) green", state);
                Transform piling = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "SafeHarborPiling0" && t.gameObject.activeInHierarchy);
                Assert.Equal(20f, piling.GetComponent<Renderer>().bounds.size.y, 3);
                Transform deck = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "deck_p0" && t.gameObject.activeInHierarchy);
                Assert.Equal("Dry dock", deck.GetComponent<Hoverable>().GetHoverName());

                string use = game.Run("use", "wait 0.5", "screen", "state");
                Assert.Contains("Lever: [<color=yellow><b>E</b></color>] Dock controls", use);
                Assert.Contains("Dry dock", use);
                Assert.Contains("tripo_part_13 rotation (0.00, 0.00, 315.00)", use);

                string closed = game.Run("use", "wait 0.5", "screen", "state");
                Assert.DoesNotContain("Dry dock", closed);
                Assert.Contains("tripo_part_13 rotation (0.00, 0.00, 0.00)", closed);
            }
        }

        [Fact]
        public void AFileThatIsNoModelLeavesTheBuiltInDock()
        {
            using (var game = new Game(prepare: host => File.WriteAllText(Path.Combine(host.PluginDir, "dock.glb"), "this is a text file, not a binary glTF model")))
            {
                Assert.Contains("is not a GLB file (bad magic).", game.Log);
                Assert.Contains("dock.glb failed to load; using the built-in dock.", game.Log);
                Assert.Contains("kind built-in", game.Run("build SafeHarborDock 0 30 0", "state"));
            }
        }
    }
}
