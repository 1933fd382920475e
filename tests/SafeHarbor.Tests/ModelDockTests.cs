/*
 * Tests that the dock built from a binary glTF model reports its lever, gear, pilings and lamps in
 * the log, and that its ghost, placed dock, lever menu and gear behave as those parts say. Each
 * test starts a Game, drives it with text commands through Run, and checks the returned text and
 * the live scene objects. One test removes the normals from the model file before start. Another
 * puts a text file in its place, and the built-in dock is used instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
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
            // withModel loads the dock model, so the lever, gear, piling and lamp lines are
            // already in the log when the Game is constructed.
            using (var game = new Game(withModel: true))
            {
                Assert.Contains("lever tripo_part_139 drives gear tripo_part_13.", game.Log);
                Assert.Contains("added 8 pilings, 20m long.", game.Log);
                Assert.Contains("dock model built with 3 status lights. Deck span 18.0m.", game.Log);

                // Asked for height 20, the ghost sits at 31.11. Asked for 35, it follows the
                // request at 1.11 above it. The ghost is not yet networked, so its state reads zdo
                // none.
                string ghost = game.Run("ghost SafeHarborDock 10 20 10", "state");
                Assert.Contains("kind model zdo none", ghost);
                Assert.Contains("ghost at (10.00, 31.11, 10.00)", ghost);
                Assert.Contains("ghost at (10.00, 36.11, 10.00)", game.Run("ghost SafeHarborDock 10 35 10", "state"));
                game.Run("ghost");

                // The half-second wait lets the placed dock finish building before state reports
                // its model transform, pilings and lamps.
                string state = game.Run("build SafeHarborDock 15 30 0", "wait 0.5", "state");
                Assert.Contains("model at (0.00, 0.00, 0.00) scale 18.55", state);
                Assert.Contains("pilings 8", state);
                // The dock has 3 status lights, and with no ship docked, all three read green.
                Assert.Equal(3, Regex.Matches(state, @"lamp berth 0 at .* green").Count);
                Assert.Contains("lamp berth 0 at (10.92, 30.93, 8.35) base (-0.22, 0.05, 0.45) green", state);
                Transform piling = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "SafeHarborPiling0" && t.gameObject.activeInHierarchy);
                // Each piling's renderer bounds must be 20m tall, matching the length in the log.
                Assert.Equal(20f, piling.GetComponent<Renderer>().bounds.size.y, 3);
                Transform deck = Resources.FindObjectsOfTypeAll<Transform>().First(t => t.name == "deck_p0" && t.gameObject.activeInHierarchy);
                Assert.Equal("Dry dock", deck.GetComponent<Hoverable>().GetHoverName());

                Renderer gear = Resources.FindObjectsOfTypeAll<Renderer>().First(r => r.name == "tripo_part_13_p0" && r.gameObject.activeInHierarchy);
                Vector3 gearCentre = gear.bounds.center;
                // The first use opens the dock controls menu. It also turns the gear 315 degrees
                // about Z, measured before and after the turn.
                string use = game.Run("use", "wait 0.5", "screen", "state");
                Assert.Contains("Lever: [<color=yellow><b>E</b></color>] Dock controls", use);
                Assert.Contains("Dry dock", use);
                Assert.Contains("tripo_part_13 rotation (0.00, 0.00, 315.00)", use);
                // The gear turns about its own centre.
                Assert.True(Vector3.Distance(gearCentre, gear.bounds.center) < 0.001f, gear.bounds.center.ToString());

                // A second use closes the menu, so "Dry dock" leaves the screen text, and the gear
                // returns to rotation 0.
                string closed = game.Run("use", "wait 0.5", "screen", "state");
                Assert.DoesNotContain("Dry dock", closed);
                Assert.Contains("tripo_part_13 rotation (0.00, 0.00, 0.00)", closed);
            }
        }

        [Fact]
        public void AModelWithoutNormalsGetsThemFromItsTriangles()
        {
            // prepare runs before the game starts, so the rewritten dock.glb is the file that gets
            // loaded.
            using (var game = new Game(withModel: true, prepare: host => File.WriteAllBytes(Path.Combine(host.PluginDir, "dock.glb"), WithoutNormals(File.ReadAllBytes(Path.Combine(host.PluginDir, "dock.glb"))))))
            {
                Assert.Contains("lever tripo_part_139 drives gear tripo_part_13.", game.Log);
                Mesh deck = Resources.FindObjectsOfTypeAll<MeshFilter>().First(f => f.name == "deck_p0").sharedMesh;
                Assert.NotEmpty(deck.normals);
                // Every recomputed normal must be unit length, to three decimal places.
                Assert.All(deck.normals, n => Assert.Equal(1f, n.magnitude, 3));
            }
        }

        // The same model with the NORMAL attributes taken out of its JSON chunk.
        private static byte[] WithoutNormals(byte[] glb)
        {
            // In a GLB, the 12-byte header is followed by the first chunk's length at offset 12
            // and its type at offset 16. The JSON text starts at offset 20.
            int jsonLength = BitConverter.ToInt32(glb, 12);
            // The pattern also takes the comma before each NORMAL entry, so the attributes object
            // stays valid JSON.
            string json = Regex.Replace(Encoding.UTF8.GetString(glb, 20, jsonLength), @",\s*""NORMAL""\s*:\s*\d+", "");
            // Chunks must be a multiple of 4 bytes long, so the JSON is padded with spaces. For
            // example, a length of 1001 becomes (1001 + 3) & ~3 = 1004.
            byte[] chunk = Encoding.UTF8.GetBytes(json.PadRight((json.Length + 3) & ~3));
            // Everything after the JSON chunk, including the binary buffer chunk, is copied
            // unchanged.
            byte[] rest = glb.Skip(20 + jsonLength).ToArray();
            var result = new MemoryStream();
            var writer = new BinaryWriter(result);
            // The first 8 bytes hold the magic and the version. The new total length is the 20
            // bytes of headers plus the padded JSON plus the rest.
            writer.Write(glb, 0, 8);
            writer.Write(20 + chunk.Length + rest.Length);
            writer.Write(chunk.Length);
            // The original chunk type bytes are reused, so the chunk is still marked as JSON.
            writer.Write(glb, 16, 4);
            writer.Write(chunk);
            writer.Write(rest);
            return result.ToArray();
        }

        [Fact]
        public void AFileThatIsNoModelLeavesTheBuiltInDock()
        {
            using (var game = new Game(prepare: host => File.WriteAllText(Path.Combine(host.PluginDir, "dock.glb"), "this is a text file, not a binary glTF model")))
            {
                // The text file fails the GLB magic check, so loading stops and the log names the
                // fallback.
                Assert.Contains("is not a GLB file (bad magic).", game.Log);
                Assert.Contains("dock.glb failed to load; using the built-in dock.", game.Log);
                Assert.Contains("kind built-in", game.Run("build SafeHarborDock 0 30 0", "state"));
            }
        }
    }
}
