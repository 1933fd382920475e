/*
 * Tests startup: a first start writes the config file with every default and its description, and
 * a second start reads an edited file back. It also checks that the web tuner listens on its
 * configured port until the game quits.
 */
using System.IO;
using System.Net.Http;
using Xunit;

namespace SafeHarbor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesEveryDefaultAndUsesTheFileOnTheNextStart()
        {
            string cfg;
            // With cfg null, no config file exists, so startup writes one with every default.
            using (var game = new Game(cfg: null))
            {
                Assert.Contains("[Info   :Safe Harbor] Safe Harbor 1.0.29 loading...", game.Log);
                cfg = File.ReadAllText(game.CfgPath);
                Assert.Contains("WebPort = 8781", cfg);
                Assert.Contains("GuiKey = L + LeftAlt", cfg);
                // Line endings are normalised, so the check holds whether the file uses CRLF or
                // LF.
                Assert.Contains("# Default value: 1\nBerths = 1", cfg.Replace("\r", ""));
                Assert.Contains("## How many ships one large dock can hold.", cfg);
            }

            using (var game = new Game(cfg.Replace("Berths = 1", "Berths = 9").Replace("WebTuner = true", "WebTuner = false")))
            {
                // A Berths value of 9 is rewritten as 6 in the file.
                Assert.Contains("Berths = 6", File.ReadAllText(game.CfgPath));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task WebTunerAnswersOnItsPortUntilTheGameQuits()
        {
            using (var game = new Game("[Blueprint]\nWebPort = 18791\n"))
            using (var http = new HttpClient())
            {
                string page = await http.GetStringAsync("http://127.0.0.1:18791/");
                Assert.Contains("Safe Harbor Tuner", page);
                game.Run("quit");
                // After quit, the listener has stopped, so the same request must fail.
                await Assert.ThrowsAnyAsync<System.Exception>(() => http.GetStringAsync("http://127.0.0.1:18791/"));
            }
        }
    }
}
