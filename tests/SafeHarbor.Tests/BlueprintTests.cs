/*
 * Tests that dock blueprint text files are read, built from game prefabs and chosen between the
 * large and skiff docks. Each test writes its files in the Game's prepare callback, which runs
 * before the host starts, so the plugin finds them when it loads. Results are checked through the
 * startup log and the printed state. The parser is also called directly on temporary files, and
 * the saved tuning is read back by reflection.
 */
using System.IO;
using System.Linq;
using SafeHarborHost;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class BlueprintTests
    {
        /// <summary>
        /// Five pieces, the last naming no prefab, so builds report 4/5. The third piece's rotation
        /// fields give the 90-degree yaw checked for SH_BP_2, and the pole's scale fields give its
        /// y scale of 2.
        /// </summary>
        private const string Dock = "#Name:TestDock\n#Creator:tester\n#Coordinates:0,0,0\n#Pieces\n"
            + "piece_woodfloor2x2;Misc;0;0;0;0;0;0;1;;1;1;1\n"
            + "piece_woodfloor2x2;Misc;2;0;0;0;0;0;1;;1;1;1\n"
            + "piece_woodfloor2x2;Misc;4;0;2;0;0.7071068;0;0.7071068;;1;1;1\n"
            + "wood_pole2;Misc;4;-2;2;0;0;0;1;;1;2;1\n"
            + "no_such_piece;Misc;0;0;4;0;0;0;1;;1;1;1\n";

        private const string Skiff = "#Name:Skiff\n#Pieces\npiece_woodfloor2x2;Misc;0;0;0;0;0;0;1;;1;1;1\n";

        /// <summary>
        /// Creates the blueprint folder under the host's config directory and returns it, so each
        /// test can drop its files there.
        /// </summary>
        private static string Blueprints(GameHost host)
        {
            string dir = Path.Combine(host.ConfigDir, "PlanBuild", "blueprints");
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void BlueprintBuildsBothDocksOutOfVanillaPieces()
        {
            // With only safeDock.blueprint present, the skiff dock falls back to the same file, so
            // both variants log 'TestDock'.
            using (var game = new Game(prepare: host => File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), Dock)))
            {
                Assert.Contains("loaded large blueprint 'TestDock' (5 pieces).", game.Log);
                Assert.Contains("loaded skiff blueprint 'TestDock' (5 pieces).", game.Log);
                Assert.Contains("blueprint dock 'SafeHarborDock' built with 4/5 pieces.", game.Log);
                Assert.Contains("blueprint dock 'SafeHarborSmallDock' built with 4/5 pieces.", game.Log);

                string state = game.Run("build SafeHarborDock 0 30 0", "state");
                Assert.Contains("kind blueprint", state);
                Assert.Contains("deck length 6.00", state);
                // Each expected position is the file position minus the centre of all five pieces'
                // bounds, the unresolved piece included: x 0..4, y -2..0 and z 0..4 give a shift
                // of (-2, +1, -2), taking (0, 0, 0) to (-2, 1, -2).
                Assert.Contains("piece SH_BP_0 at (-2.00, 1.00, -2.00) rotation (0.00, 0.00, 0.00) scale (1.00, 1.00, 1.00)", state);
                Assert.Contains("piece SH_BP_2 at (2.00, 1.00, 0.00) rotation (0.00, 90.00, 0.00)", state);
                Assert.Contains("piece SH_BP_3 at (2.00, -1.00, 0.00) rotation (0.00, 0.00, 0.00) scale (1.00, 2.00, 1.00)", state);
                Assert.Contains("berth 0 at (0.00, 30.00, 0.00)", state);
                Assert.Contains("lamp berth 0 at (0.00, 30.50, -6.00) base (0.00, 0.00, 0.00)", state);
                // This blueprint dock has a single lamp line, at z -6 rather than the built-in
                // dock's -8.
                Assert.Single(state.Split('\n'), l => l.Contains("lamp berth"));
                Transform piece = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "SH_BP_0" && t.gameObject.activeInHierarchy);
                Assert.NotNull(piece.GetComponentInChildren<BoxCollider>(true));
            }
        }

        [Fact]
        public void SkiffFileConfiguredPathsAndTheModelChooseWhichDockUsesWhat()
        {
            // A safeSkiff.blueprint beside safeDock.blueprint takes over the skiff dock.
            using (var game = new Game(prepare: host =>
            {
                File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), Dock);
                File.WriteAllText(Path.Combine(Blueprints(host), "safeSkiff.blueprint"), Skiff);
            }))
            {
                Assert.Contains("loaded skiff blueprint 'Skiff' (1 pieces).", game.Log);
                Assert.Contains("blueprint dock 'SafeHarborSmallDock' built with 1/1 pieces.", game.Log);
            }

            // BlueprintPath points outside the blueprint folder. The name is changed to
            // 'Elsewhere' so the log shows which file was read.
            string elsewhere = Path.Combine(Path.GetTempPath(), "elsewhere-" + System.Guid.NewGuid().ToString("N") + ".blueprint");
            File.WriteAllText(elsewhere, Skiff.Replace("Skiff", "Elsewhere"));
            using (var game = new Game(Game.NoWeb + "BlueprintPath = " + elsewhere + "\n"))
            {
                Assert.Contains("loaded large blueprint 'Elsewhere' (1 pieces).", game.Log);
            }
            File.Delete(elsewhere);

            // UseBlueprint = false keeps the built-in dock although a blueprint file is present.
            using (var game = new Game(Game.NoWeb + "UseBlueprint = false\n", prepare: host => File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), Dock)))
            {
                Assert.Contains("kind built-in", game.Run("build SafeHarborDock 0 30 0", "state"));
            }

            // With dock.glb kept, the model replaces only the large dock. The skiff dock still
            // uses the blueprint.
            using (var game = new Game(withModel: true, prepare: host => File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), Dock)))
            {
                Assert.Contains("dock.glb replaces the large blueprint dock.", game.Log);
                string state = game.Run("build SafeHarborDock 0 30 0", "build SafeHarborSmallDock 40 30 0", "state");
                Assert.Contains("SafeHarborDock(Clone) at (0.00, 30.00, 0.00) yaw 0.00 kind model", state);
                Assert.Contains("SafeHarborSmallDock(Clone) at (40.00, 30.00, 0.00) yaw 0.00 kind blueprint", state);
            }
        }

        [Fact]
        public void MissingOrEmptyBlueprintsSayWhereTheyWereLookedFor()
        {
            // A Pieces section without piece lines counts as no blueprint. The log names the
            // expected path and falls back to the model.
            using (var game = new Game(prepare: host => File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), "#Name:Empty\n#Pieces\n")))
            {
                Assert.Contains("no large dock blueprint found at '" + Path.Combine(game.Host.ConfigDir, "PlanBuild", "blueprints", "safeDock.blueprint") + "'. Using the built-in model.", game.Log);
            }
        }

        [Fact]
        public void LoadReadsHeadersSectionsAndPieceFieldsByItsRules()
        {
            string path = Path.GetTempFileName();
            // Under SnapPoints, '4,5' gives Vector3.zero. Under Pieces, a short line is dropped,
            // while a bad number keeps the piece with that coordinate at 0. An unknown header ends
            // the section, so 'c' is never read.
            File.WriteAllText(path, "#Name:Rules\n#Creator:me\n#Rotation:1,2,3\n#SnapPoints\n1,2,3\n4,5\n#Pieces\n"
                + "a;x;1.5;2;3;0;0;0;1;y;2;2;2\n"
                + "too;few;fields\n"
                + "b;x;oops;2;3;0;0;0;1;y;1;1;1\n"
                + "#Unknown:header\n"
                + "c;x;9;9;9;0;0;0;1;y;1;1;1\n");
            DockBlueprint bp = DockBlueprint.Load(path);
            Assert.Equal("Rules", bp.Name);
            Assert.Equal("me", bp.Creator);
            Assert.Equal(new Vector3(1, 2, 3), bp.EulerRotation);
            Assert.Equal(new[] { new Vector3(1, 2, 3), Vector3.zero }, bp.SnapPoints);
            Assert.Equal(new[] { "a", "b" }, bp.Pieces.Select(p => p.Name));
            Assert.Equal(new Vector3(1.5f, 2, 3), bp.Pieces[0].Position);
            Assert.Equal(new Vector3(2, 2, 2), bp.Pieces[0].Scale);
            Assert.Equal(0f, bp.Pieces[1].Position.x);

            File.WriteAllText(path, "#Name:NoPieces\n#Pieces\nshort;line\n");
            // Load returns null when no piece line survives, when the file is gone and when the
            // path is empty.
            Assert.Null(DockBlueprint.Load(path));
            File.Delete(path);
            Assert.Null(DockBlueprint.Load(path));
            Assert.Null(DockBlueprint.Load(""));
        }

        [Fact]
        public void TuningFilesAreReseededOrUpgradedOnLoad()
        {
            using (var game = new Game(prepare: host =>
            {
                File.WriteAllText(Path.Combine(Blueprints(host), "safeDock.blueprint"), Dock);
                // An older tuning file. LightNudgeX/Y must come back as Light2NudgeX and
                // Light3NudgeY. Its one-piece list must be replaced by the blueprint's five
                // pieces, the first at X -2.
                File.WriteAllText(Path.Combine(host.ConfigDir, "safeharbor_dock.json"),
                    "{\"GlobalX\":3,\"LightNudgeX\":0.5,\"LightNudgeY\":-0.25,\"Pieces\":[{\"Name\":\"old\",\"X\":1}]}");
            }))
            {
                // Tuning is static, so the target is null. Its fields go through reflection
                // because the plugin's types come from the host's loaded assembly.
                object tuning = game.Field("SafeHarborPlugin", "Tuning", null);
                float F(string name) => (float)tuning.GetType().GetField(name).GetValue(tuning);
                Assert.Equal(3f, F("GlobalX"));
                Assert.Equal(0.5f, F("Light2NudgeX"));
                Assert.Equal(-0.25f, F("Light3NudgeY"));
                var pieces = (System.Collections.IList)tuning.GetType().GetField("Pieces").GetValue(tuning);
                Assert.Equal(5, pieces.Count);
                Assert.Equal(-2f, (float)pieces[0].GetType().GetField("X").GetValue(pieces[0]));
            }
        }
    }
}
