/*
 * Drives ordering at the Fort Aestrin shipyard through Play.Run scripts: placing an order,
 * delivering goods, cancelling, and the Instant ships setting with a save and load in between.
 * Every script starts with OpenOrders to reach the order page. Assertions read the screen captures
 * in order, the run's output and the plug-in log.
 */
using System.IO;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// Walks to the Fort Aestrin documents, opens them and switches to the order page; each
        /// test appends its own steps.
        /// </summary>
        private const string OpenOrders =
            "goto shifting world/Fort Aestrin/shipyard/documents\n" +
            "click shifting world/Fort Aestrin/shipyard/documents\nclick order\n";

        // A Cog ordered at Fort Aestrin is built from the goods dropped at its sign and waits in storage.
        [Fact]
        public void OrderedHullIsBuiltFromDeliveredGoods()
        {
            // Nine give commands each drop one good at the same world point; lumber is given twice
            // and nails three times, so the counts can fill.
            string goods = "";
            foreach (var good in new[] { "logs", "lumber", "lumber", "nails", "nails", "nails", "wool", "copper", "iron" })
                goods += "give " + good + " 24398.5 1 -93499.5\n";
            // Screen 0 is captured right after ordering, screen 1 after clicking the ordered entry
            // once all goods are in, and screen 2 after sleeping and waiting through the build and
            // reopening the documents.
            var play = Play.Run(OpenOrders + "click Order\nscreen\n" + goods + "click Cog  -  ordered\nscreen\nsleep 90\nwait 3\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\nscreen\n");
            Assert.Contains("waiting for goods", play.Screens[0]);
            Assert.Contains("[purse] 50000, 200000, 237500,", play.Screens[0]);
            Assert.Contains("[notification] Delivered lumber / ( 2 / 2 )", play.Output);
            Assert.Contains("[notification] All materials delivered. / Ready in 3 days.", play.Output);
            // At least one of the nine goods is refused, so the list both fills the order and
            // covers a spare delivery.
            Assert.Contains("[notification] Not needed for this ship.", play.Output);
            Assert.Contains("building", play.Screens[1]);
            Assert.Contains("[notification] Cog #2 is ready in / Fort Aestrin shipyard.", play.Output);
            Assert.Contains("text: Cog #2\n", play.Screens[2]);
            // The finished ship sits in storage, so the page offers Sell.
            Assert.Contains("= Sell", play.Screens[2]);
        }

        // The first click on Cancel order only asks; the second cancels.
        [Fact]
        public void CancellingAnOrderTakesTwoClicks()
        {
            // Screen 0 is captured between the two clicks, while the order still stands and a
            // Confirm button is up.
            var play = Play.Run(OpenOrders + "click Order\nclick Cancel order\nscreen\nclick Confirm\nscreen\n");
            Assert.Contains("Cog  -  ordered", play.Screens[0]);
            Assert.Contains("= Confirm", play.Screens[0]);
            // After Confirm, no text containing ordered is left at all.
            Assert.DoesNotContain("ordered", play.Screens[1]);
            Assert.Contains("Cancelled the order at Fort Aestrin.", play.Log);
        }

        // Jobs 10 and 13: with Instant ships the order is built at once; the copy, taken out, stays out of
        // the game's own save and is rebuilt from the mod's records after a load.
        [Fact]
        public void InstantCopyIsRebuiltAfterALoad()
        {
            // A fresh temporary folder gets its settings file before the run, so Instant ships is
            // on from the start.
            string root = Directory.CreateTempSubdirectory("shipwright-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg"), "[Building]\nInstant ships = true\n");
            // The script takes the copy out, leaves the shipyard UI, saves and loads; the final
            // visit checks that the copy is back at Fort Aestrin.
            var play = Play.Run(OpenOrders + "click Order\nclick Take out\nwait 5\n" +
                "click shipyard UI/UI/shipyard ui button exit\nwait 3\nsave\nload\nwait 1\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\nscreen\n", root: root);
            Assert.Contains("[notification] Cog #2 is ready in / Fort Aestrin shipyard.", play.Output);
            Assert.Contains("Shipyard: BOAT Cog(Clone) admitted.", play.Output);
            // The object count of the game's own save; the copy taken out must not be one of them.
            Assert.Contains("Game saved: 16 objects", play.Output);
            Assert.Contains("1 copies", play.Log);
            // Splitting on the build line and subtracting one counts its occurrences. There must
            // be exactly two: one when the order is built and one when the copy is rebuilt after
            // the load.
            Assert.Equal(2, play.Log.Split("Copies: built Cog #2 (copy 1, hull 40).").Length - 1);
            Assert.Contains("Cog #2  -  at Fort Aestrin", play.Screens[0]);
        }
    }
}
