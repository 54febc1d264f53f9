/*
 * End-to-end tests for ship transport between shipyards, driving a scripted game run through
 * Play.Run and then checking its captured Screens, Output and Log. Each script is
 * newline-separated commands. The Store and BookTow constants are shared opening sequences: one
 * files the Dhow and reopens the Gold Rock City menu, the other books a tow for a ship at sea.
 */
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class VoyageTests
    {
        /// <summary>
        /// Reopens Gold Rock City's documents after storing, so the Transport click that follows
        /// lands on that shipyard's menu.
        /// </summary>
        private const string Store =
            Play.StoreDhow + "click shifting world/Gold Rock City/shipyard/documents\n";

        /// <summary>
        /// Opens Fort Aestrin's documents, picks the Sanbuq listed as at sea, then sends and
        /// confirms; the trailing screen is Screens[0] in both tests that start with it.
        /// </summary>
        private const string BookTow =
            "goto shifting world/Fort Aestrin/shipyard/documents\n" +
            "click shifting world/Fort Aestrin/shipyard/documents\n" +
            "click Sanbuq #1  -  at sea\nclick Transport\nclick Send\nclick Confirm\nscreen\n";

        // A stored ship is sent to another shipyard for the fee asked, and is filed there on arrival.
        [Fact]
        public void StoredShipIsSentAndFiledAtTheOtherShipyard()
        {
            // The long sleep lets the voyage finish before the script walks to Fort Aestrin and
            // opens its documents to find the arrived ship.
            var play = Play.Run(Store +
                "click Transport\nclick to Fort Aestrin\nclick Send\nscreen\nclick Confirm\nscreen\n" +
                "sleep 300\nwait 3\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\nscreen\n");
            Assert.Contains("Pay 2615 and send?", play.Screens[0]);
            Assert.Contains("Dhow #1  -  leaves day 1", play.Screens[1]);
            // The purse here is read after Confirm, so it already reflects the 2615 asked on
            // Screens[0].
            Assert.Contains("[purse] 47385,", play.Screens[1]);
            Assert.Contains("[notification] Dhow #1 arrived in / Fort Aestrin shipyard.", play.Output);
            Assert.Contains("text: Dhow #1\n", play.Screens[2]);
            Assert.Contains("Stored since:\n", play.Screens[2]);
            Assert.Contains("day 12\n", play.Screens[2]);
        }

        // The tug reaches the Sanbuq at sea, takes it and brings it into storage at Gold Rock City.
        [Fact]
        public void TugFetchesAShipFromOpenWater()
        {
            var play = Play.Run(BookTow +
                "sleep 250\nwait 3\nsleep 30\nwait 3\n" +
                "goto shifting world/Gold Rock City/shipyard/documents\n" +
                "click shifting world/Gold Rock City/shipyard/documents\nscreen\n");
            Assert.Contains("Sanbuq #1  -  tow to Gold Rock City", play.Screens[0]);
            Assert.Contains("[purse] 50000, 200000, 285312,", play.Screens[0]);
            Assert.Contains("[notification] The tug reached / Sanbuq #1.", play.Output);
            Assert.Contains("The tug took Sanbuq #1", play.Log);
            Assert.Contains("[notification] Sanbuq #1 arrived in / Gold Rock City shipyard.", play.Output);
            Assert.Contains("text: Sanbuq #1\n", play.Screens[1]);
            Assert.Contains("Stored since:\n", play.Screens[1]);
        }

        // A ship that sinks before the tug takes it ends the tow; only the tow leg is paid back.
        [Fact]
        public void SunkShipCancelsTheTowAndRefundsTheTowLeg()
        {
            var play = Play.Run(BookTow + "sink shifting world/BOAT Sanbuq\nwait 3\nscreen\n");
            Assert.Contains("[notification] The tug found no / Sanbuq #1: the towing / fee is paid back.", play.Output);
            // Booking the tow left the third purse value at 285312 in the other tow test; 286248
            // is 936 higher, the tow leg paid back, while the first two values are unchanged.
            Assert.Contains("[purse] 50000, 200000, 286248,", play.Screens[1]);
            Assert.Contains("is cancelled: it sank.", play.Log);
        }
    }
}
