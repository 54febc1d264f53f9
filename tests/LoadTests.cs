/*
 * Runs the game end to end through Play.Run, which takes a newline-separated script of commands
 * such as goto, click, type, key, wait, sleep, save and screen. It returns the folder it ran in,
 * the plug-in log, everything printed as output, and one text capture per screen command, in
 * order. Each test asserts on those texts. Passing root reuses a folder, so a second run reads the
 * settings file and the save written by the first.
 */
using System.IO;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Object path of the ship name field on the Shipwright page; clicking it starts typing a
        /// name.
        /// </summary>
        private const string NameField = "mission board/Shipwright board/mission_details_UI_bg/details UI/Shipwright page/shipwright name field/bg+trigger(Clone)";

        // The loader starts the plug-in: its settings file, log, plate bundle, patches and hull templates.
        [Fact]
        public void LoaderStartsThePlugIn()
        {
            var play = Play.Run("screen\n");
            // The first run writes the settings file with a cargo fee percent of 1; the fee test
            // below rewrites this same line.
            Assert.Contains("Cargo fee percent = 1", File.ReadAllText(Path.Combine(play.Root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg")));
            Assert.Contains("Shipwright and Transport 0.2.2 loaded", play.Log);
            Assert.Contains("Plates: bundle loaded", play.Log);
            Assert.Contains("Copies: 8 of 8 hull templates captured.", play.Log);
            // A line containing the word failed from any step fails the test, not only from the
            // steps checked above.
            Assert.DoesNotContain("failed", play.Log);
        }

        // Ctrl+F6 writes the status report to the log and says so on screen.
        [Fact]
        public void StatusKeyWritesTheReport()
        {
            // LeftControl+F6 presses both keys in one key command; the single screen capture then
            // shows the notice.
            var play = Play.Run("key LeftControl+F6\nscreen\n");
            Assert.Contains("[notification] Shipwright status / written to the log.", play.Screens[0]);
            Assert.Contains("Shipwright status, day 0", play.Log);
            Assert.Contains("shipyard Gold Rock City, Al'Ankh Lions: loaded, in its area: Dhow #1", play.Log);
        }

        // The name is typed on the board (Enter saves, Esc cancels); the game gets none of the keys.
        [Fact]
        public void NamingKeepsTheKeysFromTheGame()
        {
            // In the type command, \n stands for Enter and \e for Esc; the C# source doubles the
            // backslash so the script holds the two characters. The field is clicked again before
            // the second typing because Enter ended the first.
            var play = Play.Run(
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "click " + NameField + "\n" +
                "type Sea3\\n\n" +
                "screen\n" +
                "click " + NameField + "\n" +
                "type Xy\\e\n" +
                "screen\n");
            Assert.Contains("Sea3  -  at sea", play.Screens[0]);
            // After Esc the earlier name stands, and the cancelled text appears nowhere on the
            // screen.
            Assert.Contains("Sea3  -  at sea", play.Screens[1]);
            Assert.DoesNotContain("Xy", play.Screens[1]);
            // The digit 3 and Esc are both typed, and there is no hotbar or pause-menu output
            // anywhere in the run, so neither key reached the game's own handlers.
            Assert.DoesNotContain("[hotbar slot", play.Output);
            Assert.DoesNotContain("[pause menu", play.Output);
        }

        // The cargo fee percent counts at once, for a ship already stored too (526 Crowns a day at 1%, 525 at 0%).
        [Fact]
        public void CargoFeePercentChangesTheStorageFee()
        {
            // Play.StoreDhow stores the Dhow first. The transport is then booked, sleep and wait
            // let the crossing finish, and save writes the state that the second run loads from
            // the same folder.
            var play = Play.Run(
                Play.StoreDhow +
                "click shifting world/Gold Rock City/shipyard/documents\n" +
                "click Transport\n" +
                "click to Fort Aestrin\n" +
                "click Send\n" +
                "click Confirm\n" +
                "sleep 300\n" +
                "wait 2.1\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "screen\n" +
                "save\n");
            // At 1% the fee is one Crown above the 0% figure checked below, so the cargo share
            // here comes to a single Crown.
            Assert.Contains("526 Crowns a day", play.Screens[0]);
            string cfg = Path.Combine(play.Root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg");
            // The settings file is edited between runs, not during one, so the second run reads 0
            // from the start.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Cargo fee percent = 1", "Cargo fee percent = 0"));
            // There is no new store or transport step: the ship stored in the first run is priced
            // again under the new percent, so its fee is not fixed at the time of storing.
            play = Play.Run(
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "screen\n", root: play.Root);
            Assert.Contains("525 Crowns a day", play.Screens[0]);
        }
    }
}
