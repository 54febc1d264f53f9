using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class BoardTests
    {
        // A served shipyard's documents, clicked with no ship in its area, open the ship list;
        // walking away closes it.
        [Fact]
        public void DocumentsOpenTheShipListAndWalkingAwayClosesIt()
        {
            var play = Play.Run(
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "screen\n" +
                "goto 0 1 28\n" +
                "screen\n");
            Assert.Contains("[board]", play.Screens[0]);
            Assert.Contains("Dhow #1  -  at sea", play.Screens[0]);
            Assert.Contains("Sanbuq #1  -  at sea", play.Screens[0]);
            Assert.Contains("1 / 1", play.Screens[0]);
            Assert.DoesNotContain("[board]", play.Screens[1]);
        }
    }
}
