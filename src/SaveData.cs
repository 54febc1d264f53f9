using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace ShipwrightAndTransport
{
    // The data Shipwright saves into the game's own save file under its own key.
    //
    // Absence of this key means "a fresh save this mod has never seen". An unreadable value, or one
    // made by a newer build than this one, is kept untouched and the mod does nothing for that save,
    // rather than guessing or overwriting it.

    /// <summary>Typed names: the number counters, and names a player typed in place of the class name.</summary>
    [Serializable] public sealed class ShipwrightSave
    {
        /// <summary>Which parking spot your own ships take on a wharf: 0 for the spot a boat of that
        /// size would take anyway, 1 for the visitor's spot.</summary>
        public int parkingField = 0;
        /// <summary>Remembered between game sessions. One bit per region, 0, 1 and 2; bits past 2 are
        /// dropped, and old data without this key means none yet.</summary>
        public int visitedRegions = 0;
        /// <summary>Set once the shell cache frame keys have been gathered into this file, whether or
        /// not any were found: false means a save from before they had a file, whose old data still
        /// holds the keys and is read once; true means the file is the whole answer.</summary>
        public bool cacheFramesKept = false;
        /// <summary>
        /// Matches CurrentVersion; always set to it again just before saving.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// Normalize raises this above every kept copy's k and never lets it fall below 1.
        /// </summary>
        public int nextCopy = 1;
        public List<TypeCounter> typeNumbers = new List<TypeCounter>();
        public List<ShipName> names = new List<ShipName>();
        public List<StoredShip> stored = new List<StoredShip>();
        /// <summary>Ships and cargo in transport between shipyards.</summary>
        public List<TransportRecord> transports = new List<TransportRecord>();
        /// <summary>Copies the game has not yet finished realising; dropped when the copy is done.</summary>
        public List<CopyRecord> copies = new List<CopyRecord>();
        /// <summary>Commissions in hand: a ship not yet built, where it waits, what part of it has been
        /// delivered, and when it will be ready.</summary>
        public List<OrderRecord> orders = new List<OrderRecord>();
        /// <summary>
        /// Kept unique by a non-zero instanceId; a later duplicate replaces an earlier one.
        /// </summary>
        public List<PlateRecord> plates = new List<PlateRecord>();
        /// <summary>How a ship turns, kept per hull.</summary>
        public List<TurnCircleRecord> turnCircles = new List<TurnCircleRecord>();
        // Per-ship shell cache frames, keyed by save index.
        public List<CacheFrame> cacheFrames = new List<CacheFrame>();
    }

    /// <summary>A ship's cache frame, or known is false for a ship with none.</summary>
    [Serializable] public sealed class CacheFrame
    {
        public int saveIndex = 0;
        public bool known = false;
        public float x = 0f;
        public float y = 0f;
        public float z = 0f;
        /// <summary>
        /// With x, y and z at 0, w of 1 makes an unset frame the identity rotation rather than an
        /// all-zero one.
        /// </summary>
        public float w = 1f;
    }

    /// <summary>A hull type's measured turning, toward and away.</summary>
    [Serializable] public sealed class TurnCircleRecord
    {
        public string hull = "";
        public float[] toward = new float[0];
        public float[] away = new float[0];
    }

    [Serializable] public sealed class TypeCounter
    {
        public string type = "";
        /// <summary>
        /// A last below 1 is lifted to 1 before use, so the first number handed out is 2.
        /// </summary>
        public int last = 0;
    }

    [Serializable] public sealed class ShipName
    {
        public int saveIndex = 0;    // BoatItem.saveIndex: the key that survives a rename
        public string typed = "";
    }

    /// <summary>A ship and its cargo the player has put in storage.</summary>
    [Serializable] public sealed class StoredShip
    {
        public int saveIndex = 0;
        public string shipyard = "";    // placename of the shipyard that keeps it
        public int dayStored = 0;
        public int slot = -1;   // the parking spot on that shipyard's quay
        public float lengthM = 0f;
        public int feeUnits = 0;
        public int cargoUnits = 0;
        public float massLb = 0f;
        public float cargoLb = 0f;
        public int fleetTrader = 0;  // the trader it trades as in EconomyOverhaul's fleet
    }

    /// <summary>A ship and its crates in transport between shipyards.</summary>
    [Serializable] public sealed class TransportRecord
    {
        public int saveIndex = 0;
        public string from = "";
        public string to = "";
        /// <summary>
        /// Normalize sets mode to 0 and drops the job unless mode is 1 and a job is present.
        /// </summary>
        public int mode = 0;          // 1 only while it has a sailing job
        /// <summary>
        /// Outside 0 to 2, Normalize puts the phase back to 0.
        /// </summary>
        public int phase = 0;         // 0 to 2
        public string orderedAt = "";  // the wharf you ordered it at
        public double bookedHour = 0d;
        public double departHour = 0d;
        public double arriveHour = 0d;
        public bool tow = false;
        public int currency = 0;
        public int tugMiles = 0;
        public int towMiles = 0;
        public int tugFee = 0;
        public int towFee = 0;
        public int cargoUnits = 0;
        public float lengthM = 0f;
        public float atX = 0f;
        public float atZ = 0f;
        public float massLb = 0f;
        public float cargoLb = 0f;
        public double reachHour = 0d;
        public bool reachedTold = false;
        public bool cratesTold = false;
        public int cratesTaken = 0;
        public int feeUnits = 0;

        public double pickupHour = -1d;
        public double nearHour = -1d;
        public double storeHour = -1d;
        public double goingOnHour = -1d;
        public double paperHour = -1d;
        public SailingJob job = null;
    }

    /// <summary>A voyage's state, captured when the game saves so it carries on after a reload.</summary>
    [Serializable] public sealed class SailingJob
    {
        /// <summary>
        /// No initializer, so 0 when absent from the data.
        /// </summary>
        public int tack;
        public int dockingPhase = 0;
        public int revision = 0;
        public bool departureComplete = false;
        public double[] progressState;
        public double done = 0d;
        public double clockHour = 0d;
        public double speed = 0d;
        public double length = 0d;
        public float savedSpeed = 0f;
        public float referenceWind = 0f;
        public string[] bodyPaths;
        public bool[] bodyKinematic;
        public bool unberthing = false;
        public bool toBerth = false;
        public float destinationX = 0f;
        public float destinationZ = 0f;
        public float dockHeading = 0f;
        public bool berthKnown = false;
        public bool onPaper = false;
        public bool leftOrigin = false;
        public bool towedOut = false;
        public bool anchorKnown = false;
        public float anchorX = 0f;
        public float anchorZ = 0f;
        public int anchorStage = 0;
        public string jobId = "";
        public string vesselName = "";
        public string rig = "";
        public float[] routeX = new float[0];
        public float[] routeZ = new float[0];
        public int waypoint = 1;
        public float deployment = 1f;
    }

    /// <summary>A copy whose hull is still being realised, kept so it carries on at the next load.</summary>
    [Serializable] public sealed class CopyRecord
    {
        public int k = 0;
        public bool spawned = false;
        public int hull = 0;
        public int number = 0;
        public string objects = "";
        public string items = "";
    }

    /// <summary>One of your ships ordered from a shipyard, keyed by the shipyard it is at: the
    /// sort of ship, where it is being built, when it is ready, and how much of it has been delivered.</summary>
    [Serializable] public sealed class OrderRecord
    {
        public int hull = 0;
        public string shipyard = "";   // placename of the shipyard it waits with
        public int orderedDay = 0;
        public int feePaid = 0;
        public int currency = 0;
        public string typed = "";     // a name you typed for it
        /// <summary>
        /// Always six entries after Normalize; shorter arrays are padded with zeros, longer ones
        /// cut.
        /// </summary>
        public int[] delivered = new int[6];
        public double readyHour = -1d;
    }

    /// <summary>A ship's nameplate: its style, text, font and size.</summary>
    [Serializable] public sealed class PlateRecord
    {
        public int instanceId = 0;
        public int shipIndex;
        public string style = "";
        public string name = "";
        public string font = "";
        public int size = 10;
        public float scale = 1f;
    }

    internal static class SaveCodec
    {
        internal enum Kind { None, Readable, Newer, Unreadable }

        internal const int CurrentVersion = 1;

        /// <summary>
        /// Reads the version without a full parse, so newer or broken data is classed before it is
        /// deserialised. The first "version" key in the text is the one taken.
        /// </summary>
        private static readonly Regex VersionField = new Regex("\"version\"\\s*:\\s*(-?\\d+)");

        internal static int PeekVersion(string json)
        {
            if (string.IsNullOrEmpty(json)) return -1;
            Match match = VersionField.Match(json);
            int version;
            // -1 when the key is missing or the number doesn't fit an int.
            return match.Success && int.TryParse(match.Groups[1].Value, out version) ? version : -1;
        }

        internal static Kind Classify(string json)
        {
            if (string.IsNullOrEmpty(json)) return Kind.None;
            int version = PeekVersion(json);
            // With CurrentVersion 1: version 2 is Newer; 0, negative or missing is Unreadable; 1
            // is Readable.
            if (version > CurrentVersion) return Kind.Newer;
            if (version < 1) return Kind.Unreadable;
            return Kind.Readable;
        }

        /// <summary>
        /// Structural repair only: unique keys, non-null lists, and counters and modes kept in range.
        /// </summary>
        internal static ShipwrightSave Normalize(ShipwrightSave save)
        {
            if (save == null) return new ShipwrightSave();

            List<ShipName> names = new List<ShipName>();
            foreach (ShipName name in save.names ?? new List<ShipName>())
            {
                // Entries with no positive index or an empty name are dropped; for a repeated
                // index the later entry wins.
                if (name == null || name.saveIndex <= 0 || string.IsNullOrEmpty(name.typed)) continue;
                names.RemoveAll(n => n.saveIndex == name.saveIndex);
                names.Add(name);
            }
            save.names = names;

            List<TypeCounter> counters = new List<TypeCounter>();
            foreach (TypeCounter counter in save.typeNumbers ?? new List<TypeCounter>())
            {
                if (counter == null || string.IsNullOrEmpty(counter.type)) continue;
                TypeCounter existing = counters.Find(c => c.type == counter.type);
                // Duplicate counters merge keeping the higher last, so no number is handed out
                // twice: lasts of 3 and 5 become 5.
                if (existing == null) counters.Add(counter);
                else existing.last = Math.Max(existing.last, counter.last);
            }
            save.typeNumbers = counters;

            // Unique keeps only the last valid entry for each key.
            save.stored = Unique(save.stored, s => s != null && s.saveIndex > 0 && !string.IsNullOrEmpty(s.shipyard), s => s.saveIndex);
            save.transports = Unique(save.transports, t => t != null && t.saveIndex > 0 && !string.IsNullOrEmpty(t.to), t => t.saveIndex);
            save.copies = Unique(save.copies, c => c != null && c.k > 0, c => c.k);
            // Keyed by shipyard, so at most one order waits at each shipyard.
            save.orders = Unique(save.orders, o => o != null && !string.IsNullOrEmpty(o.shipyard) && o.hull > 0, o => o.shipyard);
            save.plates = Unique(save.plates, p => p != null && p.instanceId != 0, p => p.instanceId);

            foreach (OrderRecord order in save.orders)
                if (order.delivered == null || order.delivered.Length != 6)
                    order.delivered = Resize(order.delivered, 6);

            foreach (CopyRecord copy in save.copies)
                if (copy.k >= save.nextCopy) save.nextCopy = copy.k + 1;
            if (save.nextCopy < 1) save.nextCopy = 1;
            if (save.parkingField != 0 && save.parkingField != 1) save.parkingField = 0;
            // Keeps bits 0 to 2 only: 13 becomes 5.
            save.visitedRegions &= PlateRegions.AllRegions;

            foreach (TransportRecord transport in save.transports)
            {
                // A transport is reset unless it has both mode 1 and a job; one that has both only
                // gets an out-of-range phase put back to 0.
                if (transport.mode != 1 || transport.job == null) { transport.mode = 0; transport.job = null; transport.phase = 0; }
                else if (transport.phase < 0 || transport.phase > 2) transport.phase = 0;
            }

            save.turnCircles = Unique(save.turnCircles, c => c != null && !string.IsNullOrEmpty(c.hull), c => c.hull);
            foreach (TurnCircleRecord circle in save.turnCircles)
            {
                circle.toward = circle.toward ?? new float[0];
                circle.away = circle.away ?? new float[0];
            }
            save.cacheFrames = Unique(save.cacheFrames, f => f != null && f.saveIndex > 0, f => f.saveIndex);
            return save;
        }

        private static List<T> Unique<T, TKey>(List<T> list, Predicate<T> valid, Func<T, TKey> key)
        {
            List<T> kept = new List<T>();
            if (list == null) return kept;
            foreach (T item in list)
            {
                if (!valid(item)) continue;
                TKey id = key(item);
                // Removing before adding means a later duplicate replaces the earlier one and
                // takes its place at the end.
                kept.RemoveAll(x => EqualityComparer<TKey>.Default.Equals(key(x), id));
                kept.Add(item);
            }
            return kept;
        }

        private static int[] Resize(int[] values, int length)
        {
            int[] resized = new int[length];
            if (values != null) Array.Copy(values, resized, Math.Min(values.Length, length));
            return resized;
        }
    }

    internal static class State
    {
        internal static ShipwrightSave Save = new ShipwrightSave();

        /// <summary>True when this save's data is in a format this build does not read. The save is
        /// then left alone for the whole session: its data is written back unchanged on save.</summary>
        internal static bool Off { get; private set; }
        internal static string Kept { get; private set; }

        /// <summary>
        /// The modData key: changing it leaves existing saves' data unread.
        /// </summary>
        internal const string Key = "BriviLin.ShipwrightTransport";

        internal static void Reset()
        {
            Save = new ShipwrightSave();
            Off = false;
            Kept = null;
        }

        internal static void TurnOff(string json, string why)
        {
            Save = new ShipwrightSave();
            Off = true;
            // The raw text is kept so SaveModDataPatch can write it back unchanged.
            Kept = json;
            Log.Error(why + " Shipwright is off for this save, and keeps its data as it is.");
        }
    }

    [HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
    internal static class SaveModDataPatch
    {
        internal static void Postfix()
        {
            try
            {
                if (State.Off)
                {
                    // Never written by this build. The copy goes back untouched, so a later, newer
                    // build reads it all, not just what this one does.
                    if (State.Kept != null) GameState.modData[State.Key] = State.Kept;
                    return;
                }
                // Setting the version and cacheFramesKept here means a reload reads the data as
                // Readable and doesn't merge older cache frames again.
                State.Save.version = SaveCodec.CurrentVersion;
                State.Save.cacheFramesKept = true;
                // The captures run before the write so the text holds the current voyages, turning
                // circles and copies. A throw anywhere here is logged and leaves modData as it
                // was.
                Sailing.Voyages.CaptureForSave();
                State.Save.turnCircles = Sailing.TurnCircle.Capture();
                CopyEngine.CaptureForSave();
                GameState.modData[State.Key] = SaveJson.Write(State.Save);
                Log.Debug("saved (data version " + State.Save.version + ", " + State.Save.names.Count + " typed names)");
            }
            catch (Exception e) { Log.Error("Saving Shipwright's data failed: " + e); }
        }
    }

    /// <summary>Before a save is loaded, nothing of the previous one is kept.</summary>
    [HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
    internal static class LoadGamePatch
    {
        internal static void Prefix()
        {
            Sailing.Voyages.Reset();
            State.Reset();
            Sailing.TurnCircle.Reset();
            // Removing the key means a loaded save without Shipwright data reads as None, not as
            // the previous save's data.
            GameState.modData?.Remove(State.Key);
        }
    }

    /// <summary>
    /// Reads Shipwright's data once the game loads mod data, then finishes what the save left in
    /// hand: copies, transports, orders, voyages and the trade fleet.
    /// </summary>
    [HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
    internal static class LoadModDataPatch
    {
        internal static void Postfix()
        {
            // Each step runs in Run, so one that throws is logged and the rest still run. None of
            // them runs for a fresh save or one that is off.
            if (!Read()) return;
            Run("restoring copies", CopyEngine.RestoreAll);
            Run("transport arrivals", () => Transport.Tick(true));
            Run("order completions", () => Orders.Tick(true));
            Run("sailing voyages", Sailing.Voyages.AfterLoad);
            Run("trade fleet originals", FleetKeeping.Check);
            if (Log.Verbose) Run("crate check", () => Plugin.Instance.StartCoroutine(Storage.LogCratesAfterLoad()));
        }

        private static bool Read()
        {
            // Resetting first means every early return leaves empty data.
            State.Reset();
            string json = null;
            GameState.modData?.TryGetValue(State.Key, out json);

            SaveCodec.Kind kind = SaveCodec.Classify(json);
            if (kind == SaveCodec.Kind.None)
            {
                Log.Info("loaded: this save has no Shipwright data yet");
                return false;
            }
            if (kind == SaveCodec.Kind.Newer)
            {
                State.TurnOff(json, "This save's Shipwright data is version " + SaveCodec.PeekVersion(json)
                    + ", made by a newer build; this build reads up to version " + SaveCodec.CurrentVersion + ".");
                return false;
            }
            if (kind == SaveCodec.Kind.Unreadable)
            {
                State.TurnOff(json, "This save's Shipwright data has no version.");
                return false;
            }

            try
            {
                ShipwrightSave parsed = SaveJson.Read<ShipwrightSave>(json);
                // A null parse turns the mod off and keeps the text, as a newer or unversioned one
                // does.
                if (parsed == null) { State.TurnOff(json, "This save's Shipwright data could not be read."); return false; }
                State.Save = SaveCodec.Normalize(parsed);
                if (!State.Save.cacheFramesKept)
                {
                    int merged = CacheFrames.FromOlderSave();
                    State.Save.cacheFramesKept = true;   // kept for good, even at zero: a save from here on never reads other mods' keys back
                    if (merged > 0) Log.Info("Packed items: this save is from before their rotation was kept; " + merged + " packed ship(s) bring their items back as before.");
                }
                Sailing.TurnCircle.Restore(State.Save.turnCircles);
                Log.Info("loaded (data version " + SaveCodec.PeekVersion(json)
                    + ": " + State.Save.stored.Count + " stored, " + State.Save.transports.Count + " in transport, "
                    + State.Save.copies.Count + " copies, " + State.Save.orders.Count + " orders, " + State.Save.plates.Count + " plates, "
                    + State.Save.names.Count + " typed names, " + State.Save.turnCircles.Count + " turning circles)");
                return true;
            }
            catch (Exception e) { State.TurnOff(json, "This save's Shipwright data could not be read (" + e.Message + ")."); return false; }
        }

        private static void Run(string what, Action step)
        {
            try { step(); }
            catch (Exception e) { Log.Error("After loading, " + what + " failed: " + e); }
        }
    }

    [HarmonyPatch(typeof(StartMenu), "StartNewGame")]
    internal static class NewGamePatch
    {
        internal static void Postfix()
        {
            Sailing.Voyages.Reset();
            State.Reset();
            Sailing.TurnCircle.Reset();
            GameState.modData?.Remove(State.Key); // a fresh save this mod has never seen
            Log.Info("new game: reset");
        }
    }
}
