using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class StorageTests
    {
        private const string Documents = "click shifting world/Gold Rock City/shipyard/documents\n";
        private const string StoreDhow = Documents + "wait 3\nclick Store\\nship\nscreen\nclick Store\nwait 5\n";

        // Puts the Dhow's nails into its crate in the save file, as a crate filled aboard would be:
        // among the items in the world, or among the stored ship's packed ones.
        private static void NailsIntoCrate(string root, bool packed)
        {
            string path = Path.Combine(root, "saves", "slot0.save");
            SaveFileData file;
            using (var stream = File.OpenRead(path)) file = (SaveFileData)new BinaryFormatter().Deserialize(stream);
            var items = packed ? file.cachedItems[10] : file.prefabs;
            items.Single(i => i.prefabIndex == 2).crateId = items.Single(i => i.prefabIndex == 6).instanceId;
            using (var stream = File.Create(path)) new BinaryFormatter().Serialize(stream, file);
        }

        // An admitted ship is stored from the menu's card: cargo packed, parked, a record with its fee.
        [Fact]
        public void StoreShipPacksTheCargoAndFilesTheShipWithItsFee()
        {
            var play = Play.Run(StoreDhow + Documents + "screen\n");
            Assert.Contains("Store Dhow #1 at / Gold Rock City? /  / 231 Al'Ankh Lions a day", play.Screens[0]);
            Assert.Contains("Stored Dhow #1 (save index 10) at Gold Rock City, slot 0, cargo worth 68 units", play.Log);
            Assert.Contains("Stored since:", play.Screens[1]);
            Assert.Contains("231 Lions a day", play.Screens[1]);
            Assert.Contains("Take out", play.Screens[1]);
        }

        // A crate aboard still holding items keeps the ship out of storage.
        [Fact]
        public void AFilledCrateAboardIsRefused()
        {
            var first = Play.Run("save\n");
            NailsIntoCrate(first.Root, false);
            var play = Play.Run(StoreDhow, root: first.Root);
            Assert.Contains("[notification] Take the items out of / the crate first.", play.Output);
            Assert.DoesNotContain("Stored Dhow", play.Log);
        }

        // A stored game ship is taken out for its fee and admitted; the items
        // packed in its crate go back into that crate at once.
        [Fact]
        public void TakeOutChargesTheFeeAndPutsCratedItemsBack()
        {
            var first = Play.Run(StoreDhow + "save\n");
            NailsIntoCrate(first.Root, true);
            string cfg = Path.Combine(first.Root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Log = false", "Log = true"));
            var play = Play.Run("sleep 30\n" + Documents + "click Take out\nwait 8\nscreen\n", root: first.Root);
            Assert.Contains("[purse] 49769,", play.Screens[0]);
            Assert.Contains("[shipyard menu]", play.Screens[0]);
            Assert.Contains("Took out Dhow #1 at Gold Rock City.", play.Log);
            Assert.Contains("Crate contents: 1 put back into their crates at once", play.Log);
            Assert.Contains("Crate check (take-out, Dhow #1): 1 item(s) in 1 crate(s): nails in", play.Log);
        }

        // A stored shipyard-built ship is sold, net of the storage fee due.
        [Fact]
        public void SellingABuiltShipPaysNetOfTheFeeDue()
        {
            var first = Play.Run("");
            string cfg = Path.Combine(first.Root, "BepInEx", "config", "BriviLin.ShipwrightTransport.cfg");
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Instant ships = false", "Instant ships = true"));
            var play = Play.Run(Documents + "wait 2\nclick shipyard UI/UI/shipyard ui button exit\nwait 3\n" + Documents +
                "click order\nclick Order\nsleep 48\n" + Documents + "click Sell\nclick Sell\nscreen\nclick Confirm\nscreen\n", root: first.Root);
            Assert.Contains("Sell for 8338?", play.Screens[0]);
            Assert.Contains("[purse] 44500,", play.Screens[0]);
            Assert.Contains("[notification] Sold Dhow #2.", play.Screens[1]);
            Assert.Contains("[purse] 52838,", play.Screens[1]);
            Assert.DoesNotContain("Dhow #2", play.Screens[1].Replace("[notification] Sold Dhow #2.", ""));
        }

        // The player coming near the parking field sends the stored ships to the other one.
        [Fact]
        public void StoredShipsMoveToTheOtherFieldWhenThePlayerComesNear()
        {
            var play = Play.Run(StoreDhow + "goto -99000 1 81500\nwait 4\n");
            Assert.Contains("The player came near the parking field: stored ships move to the backup field.", play.Log);
        }

        // The game's rescue passes over a stored ship even when it is the closest.
        [Fact]
        public void RescueNeverSendsThePlayerToAStoredShip()
        {
            var play = Play.Run(StoreDhow + "goto -93000 1 81000\nwait 4\nrescue\nwait 4\n");
            Assert.Contains("[notification] You were rescued / to your boat.", play.Output);
            Assert.DoesNotContain("came near the parking field", play.Log);
        }
    }
}
