using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class PlateTests
    {
        const string Plate = "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                             "click shifting world/Fort Aestrin/shipyard/documents\n" +
                             "click Sanbuq #1  -  at sea\n" +
                             "click Name plate\n";

        // The plate page shows a size, a price and the picture; the scale's ">" (the second ">", by its number)
        // makes the plate 1.1 and its price 1.1 times; the life-size plate stands by the documents until they are
        // clicked; buying takes the price and lays a plate of that scale whose face is inked inside the style's text
        // box, and it is still inked after a save and load.
        [Fact]
        public void BuyingAPlateLaysItInkedOnTheDocumentsAndItKeepsItsName()
        {
            var play = Play.Run(Plate + "wait 1\nscreen\n" +
                "click #15\n" +
                "click Preview size\nscreen\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\nscreen\n" +
                "click Buy\nwait 1\nscreen\n" +
                "save\nload\nwait 1\nscreen\n");
            var s = play.Screens;
            Assert.Contains("Font size", s[0]);
            Assert.Contains("(destination)(Clone): 10", s[0]);
            Assert.Contains("(total gold)(Clone): 1250", s[0]);
            Assert.Contains("[picture] ", s[0]);
            Assert.Contains("[click] #15 mission board/Shipwright board/mission_details_UI_bg/details UI/Shipwright page/shipwright arrow/mission button (next(Clone)/bg+trigger  = >", s[0]);
            Assert.Contains("[plate] shifting world/Shipwright plate preview: face inked", s[1]);
            Assert.DoesNotContain("Buy", s[1]);
            Assert.DoesNotContain("Shipwright plate preview", s[2]);
            Assert.Contains("= Buy", s[2]);
            Assert.Contains("(destination)(Clone): 10\n", s[2]);
            Assert.Contains("(destination)(Clone): 1.1\n", s[2]);
            Assert.Contains("(total gold)(Clone): 1375", s[2]);
            Assert.Contains("plate size 1.1, 1375 Crowns", play.Log);
            Assert.Contains("[purse] 50000, 200000, 298625, 5000000", s[3]);
            foreach (var screen in new[] { s[3], s[4] })
            {
                // Aestrin Brass Anchor's text box: x 77.9 to 1850.2, y 260.1 to 620.1 of 1928 x 711.
                var ink = Regex.Match(screen, @"\[plate\] shifting world/aestrin name plate.*: face inked at x (\d+)\.\.(\d+), y (\d+)\.\.(\d+) of 1928x711");
                Assert.True(ink.Success, screen);
                int[] v = Enumerable.Range(1, 4).Select(i => int.Parse(ink.Groups[i].Value)).ToArray();
                Assert.True(v[0] >= 78 && v[1] <= 1850 && v[2] >= 260 && v[3] <= 620 && v[1] - v[0] > 500, ink.Value);
            }
        }

        // With "Unlock visited regions" on, a visited region's plates are sold at another region's shipyard too.
        [Fact]
        public void UnlockVisitedRegionsSellsTheirPlatesElsewhere()
        {
            var root = Directory.CreateTempSubdirectory("shipwright-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg"), "[Plates]\nUnlock visited regions = true\n");
            var play = Play.Run("goto shifting world/Dragon Cliffs/shipyard/documents\n" +
                "click shifting world/Dragon Cliffs/shipyard/documents\n" + Plate + "screen\n", root: root);
            Assert.Contains("Aestrin Brass Anchor", play.Screens[0]);
            Assert.Contains("Emerald Torii", play.Screens[0]);
            Assert.DoesNotContain("Al'Ankh", play.Screens[0]);
        }
    }
}
