/*
 * Tests script the mod through Play.Run command strings, reading back one snapshot in play.Screens
 * per "screen" command, in order, plus the run log and the raw save file. Each command ends with a
 * single \n, while the doubled backslash puts a literal backslash-n into the typed text. The
 * second test rewrites a save between two runs that share one root folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using Xunit;

namespace ShipwrightAndTransport.Tests
{
    public class SaveTests
    {
        private const string NameField = "mission board/Shipwright board/mission_details_UI_bg/details UI/Shipwright page/shipwright name field/bg+trigger(Clone)";
        /// <summary>
        /// Key of the mod's entry in the save's modData dictionary.
        /// </summary>
        private const string Key = "BriviLin.ShipwrightTransport";

        // A stored ship, its typed name and a named order come back after a save and load; a new game starts empty.
        [Fact]
        public void SaveAndLoadKeepTheModsData()
        {
            var play = Play.Run(
                Play.StoreDhow +
                "click shifting world/Gold Rock City/shipyard/documents\n" +
                "click " + NameField + "\n" +
                "type Gull\\n\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "click order\n" +
                "click " + NameField + "\n" +
                "type Swift\\n\n" +
                "click Order\n" +
                "save\n" +
                "load\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "screen\n" +
                "click order\n" +
                "screen\n" +
                "newgame\n" +
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "click order\n" +
                "screen\n");
            // This snapshot is taken after load at Fort Aestrin, yet it must still list the ship
            // stored at Gold Rock City.
            Assert.Contains("Gull  -  stored at Gold Rock City", play.Screens[0]);
            Assert.Contains("Cog  -  ordered", play.Screens[1]);
            Assert.Contains("text name(Clone): Swift", play.Screens[1]);
            // Screens[2] follows newgame, so the order and the typed name must not carry over.
            Assert.DoesNotContain("ordered", play.Screens[2]);
            Assert.DoesNotContain("Swift", play.Screens[2]);
        }

        // Data of a newer version turns the mod off for that save and is written back unchanged.
        [Fact]
        public void NewerDataTurnsTheModOffAndIsKept()
        {
            var play = Play.Run("save\n");
            string save = Path.Combine(play.Root, "saves", "slot0.save");
            var file = (SaveFileData)new BinaryFormatter().Deserialize(new MemoryStream(File.ReadAllBytes(save)));
            // Only the version number inside the stored text is raised, so every other part of the
            // entry stays as saved.
            string newer = file.modData[Key].Replace("\"version\":1", "\"version\":2");
            file.modData[Key] = newer;
            using (var stream = File.Create(save)) new BinaryFormatter().Serialize(stream, file);

            // Passing the same root makes this run load the rewritten slot0.save.
            play = Play.Run(
                "goto shifting world/Fort Aestrin/shipyard/documents\n" +
                "click shifting world/Fort Aestrin/shipyard/documents\n" +
                "screen\n" +
                "save\n", root: play.Root);
            Assert.Contains("[notification] Shipwright is off / for this save.", play.Screens[0]);
            Assert.DoesNotContain("[board]", play.Screens[0]);
            Assert.Contains("version 2, made by a newer build", play.Log);
            file = (SaveFileData)new BinaryFormatter().Deserialize(new MemoryStream(File.ReadAllBytes(save)));
            // The final save must write the rewritten entry back exactly.
            Assert.Equal(newer, file.modData[Key]);
        }
    }
}
