using System.IO;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class ModTests
    {
        const string OrderAtAestrin = "goto shifting world/Fort Aestrin/shipyard/documents\nclick shifting world/Fort Aestrin/shipyard/documents\nclick order\n";
        const string Days = "goto 0 1 -100\nsleep 24\nwait 2.1\nsleep 24\nwait 2.1\nsleep 24\nwait 2.1\nsleep 24\nwait 2.1\n";

        // A stored game ship (the Sanbuq, towed in empty) joins EconomyOverhaul's trade fleet for its fee,
        // is off the ship list while it trades, and is back when its trader is dismissed.
        [Fact]
        public void AStoredShipTradesInTheFleetAndComesBackWhenDismissed()
        {
            var play = Play.Run(Play.StoreDhow +
                "click shifting world/Gold Rock City/shipyard/documents\nclick Sanbuq #1  -  at sea\nclick Transport\n" +
                "click to Gold Rock City\nclick Send\nclick Confirm\n" + Days +
                "goto 0 1 28\nclick shifting world/Gold Rock City/shipyard/documents\nclick Sanbuq #1\n" +
                "click Add to trade fleet\nclick Add\nclick Confirm\nscreen\n" +
                "goto 0 1 -100\nmod EconomyOverhaul.OfficeFleetApi.Dismiss 1\n" +
                "goto 0 1 28\nclick shifting world/Gold Rock City/shipyard/documents\nscreen\n", "EconomyOverhaul");
            Assert.Contains("joined the trade fleet from Gold Rock City as EconomyOverhaul's trader 1", play.Log);
            Assert.DoesNotContain("text: Sanbuq", play.Screens[0]);
            Assert.Contains("[purse] 48560,", play.Screens[0]);
            Assert.Contains("Left the trade fleet, back on the ship list: Sanbuq #1", play.Log);
            Assert.Contains("mission button (1)/text: Sanbuq #1", play.Screens[1]);
        }

        // An office wharf stores for free; when its house is sold, its ships move to its main shipyard.
        [Fact]
        public void AWharfStoresFreeAndItsShipsMoveOnWhenItGoes()
        {
            var play = Play.Run(Play.StoreDhow +
                "click shifting world/Gold Rock City/shipyard/documents\nclick Dhow #1\nclick Transport\n" +
                "click to Oasis\nclick Send\nclick Confirm\n" + Days +
                "goto shifting world/Oasis/office wharf/documents\nclick shifting world/Oasis/office wharf/documents\nclick Dhow #1\nscreen\n" +
                "mod EconomyOverhaul.OfficeWharfApi.Close Oasis\nwait 125\n" +
                "goto 0 1 28\nclick shifting world/Gold Rock City/shipyard/documents\nscreen\n", "EconomyOverhaul");
            Assert.Contains("Storage fee:\n  mission board/Shipwright board/mission_details_UI_bg/details UI/Shipwright page/text (destination)(Clone): Free", play.Screens[0].Replace("\r", ""));
            Assert.Contains("The wharf at Oasis is gone: Dhow #1 moved to Gold Rock City", play.Log);
            Assert.Contains("mission button/text: Dhow #1\n", play.Screens[1]);
            Assert.Contains("Take out", play.Screens[1]);
        }

        // The sail maker open hides Store ship; a stowed dinghy refuses the store; Chronos is served only
        // with OldChronian loaded.
        [Fact]
        public void OtherModsShapeStoringAndServing()
        {
            var play = Play.Run("mod SwappableStaysail.SailmakerSession.set_Active true\n" +
                "click shifting world/Gold Rock City/shipyard/documents\nwait 2\nscreen\n" +
                "mod SwappableStaysail.SailmakerSession.set_Active false\n" +
                "mod DinghiesScripts.Davits.Stow shifting world/BOAT Dhow, shifting world/BOAT Sanbuq\nwait 1\nclick Store\\nship\nscreen\n" +
                "goto shifting world/Chronos/shipyard/documents\nclick shifting world/Chronos/shipyard/documents\nscreen\n",
                "Dinghies,SwappableStaysail,OldChronian");
            Assert.DoesNotContain("Store / ship", play.Screens[0]);
            Assert.Contains("Unhook the cutter first.", play.Screens[1]);
            Assert.DoesNotContain("Stored Dhow", play.Log);
            Assert.Contains("[board]", play.Screens[2]);
            var without = Play.Run("goto shifting world/Chronos/shipyard/documents\nclick shifting world/Chronos/shipyard/documents\nscreen\n", "Dinghies");
            Assert.DoesNotContain("[board]", without.Screens[0]);
        }

        // Transport and tow with EconomyOverhaul's wharves and Chronos: eight yards, so the tow's destinations page, and
        // Chronos, past the fifth, is reached through the page arrow and booked.
        [Fact]
        public void DestinationsPastTheFifthAreReachedThroughThePageArrow()
        {
            var play = Play.Run("goto shifting world/Fort Aestrin/shipyard/documents\nclick shifting world/Fort Aestrin/shipyard/documents\n" +
                "click Sanbuq #1  -  at sea\nclick Transport\nscreen\nclick >\nclick to Chronos\nclick Send\nclick Confirm\nscreen\n",
                "EconomyOverhaul,OldChronian");
            Assert.Contains("(page count): 1 / 2", play.Screens[0]);
            Assert.DoesNotContain("to Chronos", play.Screens[0]);
            Assert.Contains("text: Sanbuq #1  -  tow to Chronos", play.Screens[1]);
        }

        // A root whose settings build ordered ships at once.
        static string InstantShips()
        {
            string root = Directory.CreateTempSubdirectory("shipwright-").FullName;
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg"), "[Building]\nInstant ships = true\n");
            return root;
        }

        // Seized ships are not the player's after the next load: the game's Sanbuq as EconomyOverhaul
        // hands it back, a copy (an instant Cog, save index 1010) as the plug-in hands it back for it.
        [Fact]
        public void SeizedShipsAreHandedBackAfterALoad()
        {
            var play = Play.Run(OrderAtAestrin + "click Order\nclick Take out\nwait 5\nclick shipyard UI/UI/shipyard ui button exit\nwait 3\n" +
                "mod EconomyOverhaul.Bottomry.Seize 20\nmod EconomyOverhaul.Bottomry.Seize 1010\nsave\nload\nwait 1\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\nclick shifting world/Fort Aestrin/shipyard/documents\nscreen\n",
                "EconomyOverhaul", InstantShips());
            Assert.Contains("Cog #2 was seized by EconomyOverhaul's bottomry", play.Log);
            Assert.Contains("EconomyOverhaul: BOAT Cog(Clone) is for sale again.", play.Output);
            Assert.Contains("EconomyOverhaul: BOAT Sanbuq is for sale again.", play.Output);
            Assert.Contains("text: Dhow #1", play.Screens[0]);
            Assert.DoesNotContain("Cog #2", play.Screens[0]);
            Assert.DoesNotContain("Sanbuq", play.Screens[0]);
        }

        // A copy of a Brig carrying the other mods' parts is built from a template without the parts
        // the plug-in strips, and is admitted at the shipyard.
        [Fact]
        public void ACopyOfAHullWithOtherModsPartsIsBuiltWithoutThem()
        {
            const string brig = "shifting world/BOAT Brig";
            var play = Play.Run(OrderAtAestrin + "click Brig\nclick Order\nclick Take out\nwait 5\nscreen\n", "all", InstantShips(),
                new[] { "--on-load", $"TowableBoats.TowingSet.Fit {brig}; MoreSailwindSails.Stays.FishermansStay.FishermansStayRegistry.Fit {brig}; " +
                    $"ShipyardExpansion.Plugin.AddParts {brig}; NANDFixes.RegisterClipSurfaceInput.Fit {brig}" });
            Assert.Contains("NANDFixes: the BOAT Brig template's clipping mask lost the interior trigger", play.Log);
            Assert.Contains("MoreSailwindSails: the BOAT Brig template lost the Fisherman's Stays its original got (1 parts, 3 objects)", play.Log);
            Assert.Contains("Copies: built Brig #2 (copy 1, hull 50).", play.Log);
            Assert.Contains("Shipyard: BOAT Brig(Clone) admitted.", play.Output);
            Assert.Contains("= Store\\nship", play.Screens[0]);
        }
    }
}
