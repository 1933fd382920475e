/*
 * Tests the two ways to tune a dock and the shared navigation bar. The in-game tuner is opened
 * with a key chord and driven by slider and button commands. The web tuner takes GET state and
 * POST apply and save requests, picking the dock by the t query value. Edits show up in the game's
 * state output and are saved to the config or model files. One test checks that a berth lamp tints
 * its own material while the shared lantern asset keeps its colours.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using MelvoVia.Web;
using UnityEngine;
using Xunit;

namespace SafeHarbor.Tests
{
    public class TunerTests
    {
        [Fact]
        public void InGameTunerMovesLampsRepaintsDecksAndSaves()
        {
            using (var game = new Game())
            {
                // Held over two frames, the shortcut opens the tuner once.
                string screen = game.Run("build SafeHarborDock 0 30 0", "key LeftAlt+L", "key LeftAlt+L", "screen");
                Assert.Contains("== Safe Harbor Tuner ==", screen);
                // Carriage returns are removed, so the expected text uses plain newlines on any
                // platform.
                Assert.Contains("Lamp X  0.00\n  [slider 0] 0.00", screen.Replace("\r", ""));
                Assert.Contains("[button] (use base piece material)\n  [button] darkwood\n  [button] Default-Material\n  [button] iron_metal\n"
                    + "  [button] lantern_glass\n  [button] stone\n  [button] wood\n  [button] Save defaults\n  [button] Close", screen.Replace("\r", ""));

                // Slider 0 sets the lamp's X offset. With the dock at the origin, the lamp moves
                // from X 0 to 2.5 while its base stays at (0, 0, -8).
                Assert.Contains("lamp berth 0 at (2.50, 30.50, -8.00) base (0.00, 0.00, -8.00)", game.Run("slide 0 2.5", "state"));
                Assert.Contains("deck 9.00 x 18.00 material darkwood", game.Run("click darkwood", "state"));
                // Saving defaults writes the tuned offset and material to the config file, read
                // back just below.
                Assert.Contains("[Message] Safe Harbor settings saved.", game.Run("click Save defaults"));
                string cfg = File.ReadAllText(game.CfgPath);
                Assert.Contains("LampOffsetX = 2.5", cfg);
                Assert.Contains("DeckMaterial = darkwood", cfg);
                Assert.DoesNotContain("Safe Harbor Tuner", game.Run("click Close", "screen"));
            }
        }

        [Fact]
        public async Task WebTunerServesStateAndAppliesAndSavesEdits()
        {
            using (var game = new Game("[Blueprint]\nWebPort = 18792\n", withModel: true))
            using (var http = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:18792/") })
            {
                game.Run("build SafeHarborDock 15 30 0");
                // The navigation bar links Safe Harbor at port 8781 even when the tuner is served
                // on another port.
                Assert.Contains("<a class='here' href='http://127.0.0.1:8781/'>Safe Harbor</a>", await http.GetStringAsync("/"));
                string state = await http.GetStringAsync("/state?t=0");
                // t=0 selects the large dock, whose model scale is 18.55.
                Assert.Contains("\"GlobalScale\":18.55", state);
                Assert.Contains("\"LampScale\":1.0", state);

                await http.PostAsync("/apply?t=0", new StringContent("{\"GlobalX\":2}"));
                // The applied GlobalX shows up in state after a short game wait. Fields left out
                // of the payload, such as the scale, keep their values.
                Assert.Contains("model at (2.00, 0.00, 0.00) scale 18.55", game.Run("wait 0.02", "state"));
                await http.PostAsync("/save?t=0", new StringContent(""));
                game.Run("wait 0.02");
                Assert.Contains("\"GlobalX\": 2.0", File.ReadAllText(Path.Combine(game.Host.ConfigDir, "safeharbor_model.json")));
            }
        }

        [Fact]
        public async Task WebRoutesDefaultToTheLargeDockAndRefuseWhatTheyDoNotKnow()
        {
            using (var game = new Game("[Blueprint]\nWebPort = 18793\n", withModel: true))
            using (var http = new HttpClient { BaseAddress = new System.Uri("http://127.0.0.1:18793/") })
            {
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing")).StatusCode);
                // A missing or non-numeric t gives the same state as t=0. A t of 1 selects a dock
                // with scale 1.0.
                Assert.Equal(await http.GetStringAsync("/state?t=0"), await http.GetStringAsync("/state"));
                Assert.Equal(await http.GetStringAsync("/state?t=0"), await http.GetStringAsync("/state?t=x"));
                Assert.Contains("\"GlobalScale\":1.0", await http.GetStringAsync("/state?t=1"));

                string before = await http.GetStringAsync("/state");
                await http.PostAsync("/apply", new StringContent("this is not json"));
                // A payload that is not JSON is logged as bad and changes no setting.
                Assert.Contains("bad tuner payload", game.Run("wait 0.02"));
                Assert.Equal(before, await http.GetStringAsync("/state"));
            }
        }

        [Fact]
        public void BerthLampTintsItsLanternOnItsOwnMaterial()
        {
            using (var game = new Game())
            {
                game.Run("build SafeHarborDock 0 30 0", "ship Karve 100 30 100");
                Component dock = Resources.FindObjectsOfTypeAll<Component>().First(c => c.GetType().Name == "ShipDock" && c.gameObject.activeInHierarchy);
                // Occupying the berth turns its lamp to the closed red, and the wait lets the lamp
                // update.
                HelmDockingTests.Occupy(dock, Ship.Instances.OfType<Ship>().Single());
                game.Run("wait 0.3");
                Renderer glass = dock.GetComponentsInChildren<Renderer>(true).First(r => r.name == "lantern");
                Color closed = new Color(1f, 0.18f, 0.12f);
                Assert.Equal(closed, glass.sharedMaterial.color);
                // The emission is the closed colour scaled by 1.5.
                Assert.Equal(closed * 1.5f, glass.sharedMaterial.GetColor("_EmissionColor"));

                // The lantern prefab's shared material keeps white and its warm emission, so the
                // tint lives on the dock lamp's own material.
                Material asset = ZNetScene.instance.GetPrefab("item_lantern").GetComponentsInChildren<Renderer>(true).First(r => r.name == "lantern").sharedMaterial;
                Assert.Equal(Color.white, asset.color);
                Assert.Equal(new Color(1f, 0.8f, 0.5f), asset.GetColor("_EmissionColor"));
            }
        }

        [Fact]
        public void NavBarMarksOnlyTheCurrentPage()
        {
            // Html marks only the page whose key it is given. An unknown key marks none.
            string html = WebNav.Html("searoute");
            Assert.Contains("<a class='here' href='http://127.0.0.1:8778/'>SeaRoute</a>", html);
            Assert.Contains("<a class='' href='http://127.0.0.1:8781/'>Safe Harbor</a>", html);
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(html, "class='here'"));
            Assert.DoesNotContain("class='here'", WebNav.Html("nothing"));
        }
    }
}
