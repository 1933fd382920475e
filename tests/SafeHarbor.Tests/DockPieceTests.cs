/*
 * Tests how the dock pieces are registered and placed. Each dock is cloned from the base piece
 * that the plugin's ScorePiece ranks highest, added to the Hammer's table with its costs, and
 * built with deck, pilings, berths and lamps shaped by the cfg. Each Game writes its own cfg, so
 * settings such as Berths, DeckMaterial and SmallDock Enabled hold from start. Private plugin
 * members are reached through Game.Call and Game.Field.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class DockPieceTests
    {
        /// <summary>
        /// The Hammer's build table, read from its item prefab.
        /// </summary>
        private static PieceTable Hammer => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// Lists requirements as 'Item amount' in their stored order, for exact comparison.
        /// </summary>
        private static string Costs(Piece piece) => string.Join(", ", piece.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));

        [Fact]
        public void DockPiecesJoinTheHammerAndPlaceAsTheBuiltInPlatform()
        {
            using (var game = new Game())
            {
                // The winning base piece is logged with its score, the same 16204 asserted in the
                // scoring test.
                Assert.Contains("using base piece 'piece_woodfloor2x2'. Top: piece_woodfloor2x2(16204)", game.Log);
                Assert.Contains("registered 'SafeHarborDock' cloned from 'piece_woodfloor2x2' (1 lamps).", game.Log);
                Assert.Contains("added 'Safe Harbor Skiff Dock' to the Hammer DFG tab.", game.Log);
                Assert.Contains("dock pieces unlocked in the Hammer DFG tab.", game.Log);

                Piece dock = Hammer.m_pieces.Single(p => p.name == "SafeHarborDock").GetComponent<Piece>();
                Piece skiff = Hammer.m_pieces.Single(p => p.name == "SafeHarborSmallDock").GetComponent<Piece>();
                Assert.Equal("Safe Harbor Dock", dock.m_name);
                Assert.Equal(Piece.PieceCategory.Max, dock.m_category);
                Assert.Equal("Wood 40, FineWood 20, Iron 10", Costs(dock));
                Assert.Equal("Wood 20, FineWood 8, Iron 3", Costs(skiff));
                Assert.Equal(64, dock.m_icon.texture.width);
                WearNTear wear = dock.GetComponent<WearNTear>();
                Assert.Equal(1000000f, wear.m_health);
                Assert.Equal(HitData.DamageModifier.Immune, wear.m_damages.m_pickaxe);
                Assert.Contains("hammer SafeHarborDock, SafeHarborSmallDock", game.State());

                string state = game.Run("build SafeHarborDock 0 30 0", "wait 0.5", "state");
                Assert.Single(Regex.Matches(state, "^dock ", RegexOptions.Multiline));
                Assert.Contains("kind built-in zdo 1:1", state);
                Assert.Contains("deck 9.00 x 18.00 material wood", state);
                Assert.Contains("pilings 4", state);
                Assert.Contains("berth 0 at (0.00, 30.00, 0.00) ship none", state);
                Assert.Contains("lamp berth 0 at (0.00, 30.50, -8.00) base (0.00, 0.00, -8.00) green", state);
            }
        }

        [Fact]
        public void ThreeBerthsStandInARowWithALampEach()
        {
            using (var game = new Game(Game.NoWeb + "[Dock]\nBerths = 3\n"))
            {
                string state = game.Run("build SafeHarborDock 0 30 0", "wait 0.5", "state");
                // Three berths widen the deck to three times 9.00. The berths sit 9 apart around
                // the dock centre, at x -9, 0 and 9, each lamp at z -8.
                Assert.Contains("deck 27.00 x 18.00", state);
                foreach (string x in new[] { "-9.00", "0.00", "9.00" })
                {
                    Assert.Contains("berth " + (x == "-9.00" ? 0 : x == "0.00" ? 1 : 2) + " at (" + x + ", 30.00, 0.00)", state);
                    Assert.Contains("at (" + x + ", 30.50, -8.00) base (" + x + ", 0.00, -8.00) green", state);
                }
            }
        }

        [Fact]
        public void DeckMaterialRepaintsTheDeckOrIsReportedMissing()
        {
            using (var game = new Game(Game.NoWeb + "[General]\nDeckMaterial = darkwood\n"))
            {
                Assert.Contains("deck 9.00 x 18.00 material darkwood", game.Run("build SafeHarborDock 0 30 0", "state"));
            }
            // An unknown material is logged, and the deck stays wood.
            using (var game = new Game(Game.NoWeb + "[General]\nDeckMaterial = gold\n"))
            {
                Assert.Contains("deck material 'gold' not found.", game.Log);
                Assert.Contains("deck 9.00 x 18.00 material wood", game.Run("build SafeHarborDock 0 30 0", "state"));
            }
        }

        [Fact]
        public void SkiffDockCanBeLeftOut()
        {
            using (var game = new Game(Game.NoWeb + "[SmallDock]\nEnabled = false\n"))
            {
                // With the skiff dock disabled, only the large dock joins the Hammer, and the
                // skiff's name appears nowhere in the log.
                Assert.Equal(new[] { "SafeHarborDock" }, Hammer.m_pieces.Where(p => p.name.StartsWith("SafeHarbor")).Select(p => p.name));
                Assert.DoesNotContain("SafeHarborSmallDock", game.Log);
            }
        }

        [Fact]
        public void ScorePieceTurnsDownStoneWallsShipsAndNarrowPieces()
        {
            using (var game = new Game())
            {
                float Score(GameObject go) => (float)game.Call("SafeHarborPlugin", "ScorePiece", null, go);
                // Stone, wall and the narrow pole all get the same -100000 score.
                Assert.Equal(16204f, Score(ZNetScene.instance.GetPrefab("piece_woodfloor2x2")));
                Assert.Equal(-100000f, Score(ZNetScene.instance.GetPrefab("piece_stonefloor2x2")));
                Assert.Equal(-100000f, Score(ZNetScene.instance.GetPrefab("piece_woodwall")));
                Assert.Equal(-100000f, Score(ZNetScene.instance.GetPrefab("wood_pole2")));
                GameObject hull = Object.Instantiate(ZNetScene.instance.GetPrefab("piece_woodfloor2x2"));
                hull.name = "floating_floor";
                // A renamed clone of the same floor scores differently. Adding a Ship component
                // drops it to the reject value.
                Assert.Equal(6000f + 4f, Score(hull));
                hull.AddComponent<Ship>();
                Assert.Equal(-100000f, Score(hull));
            }
        }

        [Fact]
        public void RequirementWhoseItemIsMissingIsLeftOff()
        {
            using (var game = new Game())
            {
                // Iron is removed, then the first variant, the large dock, is finalized again so
                // its requirements are rebuilt without it, the rest keeping their order.
                Object.DestroyImmediate(ObjectDB.instance.GetItemPrefab("Iron"));
                var variants = (System.Collections.IList)game.Field("SafeHarborPlugin", "m_variants", game.Plugin);
                game.Call("SafeHarborPlugin", "FinalizeDockPiece", game.Plugin, variants[0]);
                Assert.Contains("build requirement 'Iron' was not a real item, so it was left off the dock.", game.Log);
                Assert.Equal("Wood 40, FineWood 20", Costs(Hammer.m_pieces.Single(p => p.name == "SafeHarborDock").GetComponent<Piece>()));
            }
        }
    }
}
