using System;
using System.Collections.Generic;
using System.Linq;

using HarmonyLib;

using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// One of the game's shipyards by its constants.
    /// </summary>
    internal sealed class ShipyardInfo
    {
        internal readonly string Name;

        /// <summary>
        /// An index into Money's arrays.
        /// </summary>
        internal readonly int Currency;

        /// <summary>
        /// Hull indexes, as keyed in ShipTypes.
        /// </summary>
        internal readonly int[] Builds;

        internal readonly bool OldChronian;

        /// <summary>
        /// The main shipyard a wharf transfers to; null for a main shipyard.
        /// </summary>
        internal readonly string Main;

        /// <summary>
        /// Whether it's a wharf depends only on Main being set.
        /// </summary>
        internal bool Wharf => Main != null;

        internal ShipyardInfo(string name, int currency, int[] builds, bool oldChronian, string main = null)
        {
            Name = name;
            Currency = currency;
            Builds = builds;
            OldChronian = oldChronian;
            Main = main;
        }
    }

    /// <summary>
    /// The game's shipyards and wharves as the player knows them: name, currency and what they build.
    /// Known by their name instead of their index.
    /// </summary>
    internal static class Shipyards
    {
        /// <summary>
        /// Names must equal what Port.GetPortName returns, since InfoOf finds an entry by its
        /// port's name. Each Main must name a main entry here.
        /// </summary>
        internal static readonly ShipyardInfo[] Table =
        {
            new ShipyardInfo("Gold Rock City", 0, new[] { 10, 20, 30 }, false),
            new ShipyardInfo("Fort Aestrin", 2, new[] { 40, 50 }, false),
            new ShipyardInfo("Dragon Cliffs", 1, new[] { 90, 80 }, false),
            new ShipyardInfo("Kicia Bay", 1, new[] { 70 }, false),
            new ShipyardInfo("Chronos", 2, Array.Empty<int>(), true),
            new ShipyardInfo("Oasis", 0, Array.Empty<int>(), false, "Gold Rock City"),
            new ShipyardInfo("Serpent Isle", 1, Array.Empty<int>(), false, "Dragon Cliffs"),
            new ShipyardInfo("Firefly Grotto", 2, Array.Empty<int>(), false, "Fort Aestrin")
        };

        /// <summary>
        /// Null for an unknown or null name.
        /// </summary>
        internal static ShipyardInfo ByName(string name) => Table.FirstOrDefault(yard => yard.Name == name);

        /// <summary>
        /// Whether a shipyard is there: a main one unless it needs Old Chronian, a wharf while it stands.
        /// </summary>
        internal static bool Present(ShipyardInfo info)
        {
            // A main yard that needs Old Chronian counts only while that mod is present.
            if (!info.Wharf) return !info.OldChronian || Compat.Mods.OldChronian;

            return Wharves.Stands(info);
        }

        /// <summary>
        /// The shipyards in the scene.
        /// </summary>
        internal static Shipyard[] Loaded() => UnityEngine.Object.FindObjectsOfType<Shipyard>();

        /// <summary>
        /// The documents anchored at a shipyard in the current scene.
        /// </summary>
        internal static ShipyardDocuments Documents(Shipyard yard)
        {
            // Scans the scene on every call; the first documents anchored to this yard win.
            foreach (ShipyardDocuments anchor in UnityEngine.Object.FindObjectsOfType<ShipyardDocuments>())
            {
                if (anchor.shipyard == yard) return anchor;
            }

            return null;
        }

        /// <summary>
        /// Where the yard opens: its documents, or the yard itself when it has none.
        /// </summary>
        internal static Vector3 DocumentsPosition(Shipyard yard)
        {
            ShipyardDocuments documents = Documents(yard);

            // Falls back to the yard's own position, so a yard with no documents still finds its
            // port.
            return documents ? documents.transform.position : yard.transform.position;
        }

        internal static string PortOf(Shipyard yard)
        {
            // A null yard, or no port found, gives null.
            Port port = yard ? Ports.Nearest(DocumentsPosition(yard)) : null;

            return port ? port.GetPortName() : null;
        }

        /// <summary>
        /// The table entry a loaded shipyard answers for, remembered per instance. A shipyard a mod has
        /// added is found by its clone name and isn't served.
        /// </summary>
        internal static ShipyardInfo InfoOf(Shipyard yard)
        {
            if (!yard) return null;

            int instanceId = yard.GetInstanceID();

            // Null answers are cached too, so a yard rejected once stays rejected for this
            // instance. Entries are never removed in this class.
            if (known.TryGetValue(instanceId, out ShipyardInfo info)) return info;

            // A wharf EconomyOverhaul has raised.
            info = Wharves.InfoOf(yard);

            if (info != null)
            {
                known[instanceId] = info;

                return info;
            }

            // A yard that isn't a raised wharf is known by the name of the port nearest its
            // documents.
            info = ByName(PortOf(yard));

            // A wharf whose EconomyOverhaul document isn't found: not the game's shipyard.
            if (info != null && info.Wharf) info = null;

            // A shipyard a mod has added isn't served.
            if (info != null && !info.OldChronian && IsModded(yard.transform))
            {
                Log.Info("Shipyard '" + yard.name + "' near " + info.Name + " was added by a mod; only the game's own shipyard there is served.");

                info = null;
            }

            // Only a warning: the table entry is kept, and the yard's region is reported.
            if (info != null && info.Currency != yard.region) Log.Warn("Shipyard " + info.Name + " uses currency " + yard.region + ", not " + info.Currency + "; its own is used.");

            known[instanceId] = info;

            return info;
        }

        /// <summary>
        /// Whether the yard or any of its parents carries Unity's "(Clone)" mark.
        /// </summary>
        internal static bool IsModded(Transform yard)
        {
            // Walks up to the root, so a yard nested under a cloned parent also counts.
            for (Transform transform = yard; transform; transform = transform.parent)
            {
                if (IsCloneName(transform.name)) return true;
            }

            return false;
        }

        internal static bool IsCloneName(string name) => name != null && name.EndsWith("(Clone)", StringComparison.Ordinal);

        /// <summary>
        /// The boats the shipyard's own area counts.
        /// </summary>
        internal static List<GameObject> BoatsInArea(Shipyard yard)
        {
            // The field is looked up once. If that fails it is logged once, and every later call
            // returns an empty list.
            if (!boatsInTriggerTried)
            {
                boatsInTriggerTried = true;

                try { boatsInTrigger = AccessTools.FieldRefAccess<Shipyard, List<GameObject>>("boatsInTrigger"); }
                catch (Exception error) { Log.Error("Shipyard.boatsInTrigger not found: " + error.Message); }
            }

            // When the field is found, the yard's own list comes back, so adding to it changes the
            // yard's count.
            return (yard && boatsInTrigger != null ? boatsInTrigger(yard) : null) ?? new List<GameObject>();
        }

        private static readonly Dictionary<int, ShipyardInfo> known = new Dictionary<int, ShipyardInfo>();

        private static AccessTools.FieldRef<Shipyard, List<GameObject>> boatsInTrigger;

        private static bool boatsInTriggerTried;
    }

    /// <summary>
    /// The wharves EconomyOverhaul raises, and moving ships out of one that has gone.
    /// </summary>
    internal static class Wharves
    {
        /// <summary>
        /// One that is standing now and the house it was raised for.
        /// </summary>
        internal sealed class Stood
        {
            internal ShipyardInfo Info;

            internal int House;
        }

        /// <summary>
        /// Each wharf standing among the houses, once; a house whose port isn't a known wharf is reported.
        /// </summary>
        internal static List<Stood> Match(int[] houses, Func<int, string> portName, Action<int, string> unknown = null)
        {
            // Null houses give an empty list, with no reports.
            List<Stood> stood = new List<Stood>();

            if (houses == null) return stood;

            foreach (int house in houses)
            {
                // The name may be null. ByName then finds nothing, and the house is reported as
                // unknown.
                string port = portName(house);
                ShipyardInfo info = Shipyards.ByName(port);

                if (info == null || !info.Wharf)
                {
                    if (unknown != null) unknown(house, port);

                    continue;
                }

                // When two houses answer for the same wharf, the first keeps it.
                if (!stood.Exists(existing => existing.Info == info)) stood.Add(new Stood { Info = info, House = house });
            }

            return stood;
        }

        private static readonly List<Stood> standing = new List<Stood>();

        /// <summary>
        /// Wharves answered by the ports of the houses EconomyOverhaul has added.
        /// </summary>
        internal static void Refresh()
        {
            // Rebuilt from scratch, so a wharf that has gone drops out on the next refresh.
            standing.Clear();
            standing.AddRange(Match(Compat.EconomyOverhaul.WharfHouses(), PortName, (house, name) =>
            {
                // Once per wharf, not every time it's refreshed.
                if (notKnown.Add(house + " " + name)) Log.Warn("EconomyOverhaul has a wharf at house " + house + " (" + (name ?? "no port") + "), which Shipwright doesn't know; it isn't served.");
            }));
        }

        /// <summary>
        /// Keyed by house and port name together, so a house whose port changes warns again.
        /// </summary>
        private static readonly HashSet<string> notKnown = new HashSet<string>();

        private static string PortName(int house)
        {
            int portIndex = Compat.EconomyOverhaul.WharfPort(house);
            Port[] ports = Port.ports;
            // An index out of range, or no port list, gives null instead of throwing.
            Port port = portIndex >= 0 && ports != null && portIndex < ports.Length ? ports[portIndex] : null;

            return port ? port.GetPortName() : null;
        }

        /// <summary>
        /// Whether a wharf stands now.
        /// </summary>
        internal static bool Stands(ShipyardInfo info)
        {
            foreach (Stood stood in standing) if (stood.Info == info) return true;

            return false;
        }

        /// <summary>
        /// The wharf a loaded shipyard object answers for, through the document raised at its own anchor,
        /// or null for any other loaded shipyard.
        /// </summary>
        internal static ShipyardInfo InfoOf(Shipyard yard)
        {
            // Refreshed on every call, so the answer follows the wharves standing right now.
            Refresh();

            foreach (Stood stood in standing)
            {
                GameObject documents = Compat.EconomyOverhaul.WharfDocuments(stood.House);
                ShipyardDocuments anchor = documents ? documents.GetComponent<ShipyardDocuments>() : null;

                // Matched by the document object, not by position, so a nearby shipyard isn't
                // taken for the wharf.
                if (anchor && anchor.shipyard == yard) return stood.Info;
            }

            return null;
        }

        private const float CheckEvery = 60f;

        /// <summary>
        /// A gap this long between ticks resets the timers.
        /// </summary>
        private const float TickGap = 5f;

        /// <summary>
        /// Starts at zero, so the first tick checks at once.
        /// </summary>
        private static float nextCheck;

        private static float lastTick;

        /// <summary>
        /// How long a wharf must stay gone before its ships move on.
        /// </summary>
        internal static float LostAfterSeconds = 30f;

        private static readonly Dictionary<string, float> missingSince = new Dictionary<string, float>();

        /// <summary>
        /// Every 60 seconds, a wharf that has gone with ships stored there or bound for it moves them to
        /// the main shipyard it transfers to, nothing charged.
        /// </summary>
        internal static void Tick()
        {
            // Unscaled time keeps the timers running while the game is paused.
            float now = Time.unscaledTime;

            // A gap between ticks, such as a scene load, restarts the timers.
            if (now - lastTick > TickGap) missingSince.Clear();

            lastTick = now;

            // Ticks between checks only keep lastTick current.
            if (now < nextCheck) return;

            nextCheck = now + CheckEvery;
            Refresh();

            double hours = GameClock.Hours;

            foreach (ShipyardInfo wharf in Shipyards.Table)
            {
                if (!wharf.Wharf) continue;

                // A wharf standing again, or with nothing left there, drops its timer.
                if (Stands(wharf) || !Holds(State.Save, wharf.Name, hours)) { missingSince.Remove(wharf.Name); continue; }

                // The first check that finds it gone only starts the timer. With checks 60 s apart
                // and a 30 s limit, ships move at the next check. A limit above 60 s takes more
                // checks.
                if (!missingSince.TryGetValue(wharf.Name, out float since))
                {
                    missingSince[wharf.Name] = now;

                    Log.Info("The wharf at " + wharf.Name + " isn't standing and ships are stored there or bound for it: they go to " + wharf.Main + " if it is still gone at the next check (" + CheckEvery.ToString("0") + " s).");

                    continue;
                }
                if (now - since < LostAfterSeconds) continue;

                // Cleared before moving, so a wharf still gone starts a new timer at a later
                // check.
                missingSince.Remove(wharf.Name);

                List<int> moved = MoveOut(State.Save, wharf.Name, wharf.Main, hours);

                if (moved.Count == 0) continue;

                // The first name is shown only when one ship moved.
                List<string> names = moved.ConvertAll(Ships.NameOf);

                Log.Info("The wharf at " + wharf.Name + " is gone: " + string.Join(", ", names.ToArray()) + " moved to " + wharf.Main + " (stored there, or bound there now), nothing charged.");

                Notify.Later(Moved(names[0], moved.Count, wharf.Name, wharf.Main));

                // Keeps an open board from showing the old shipyard.
                if (Board.IsOpen) Board.Instance.Refresh();
            }
        }

        /// <summary>
        /// Whether a wharf holds a ship, one bound for it, or one still waiting to leave it.
        /// </summary>
        internal static bool Holds(ShipwrightSave save, string wharf, double hours)
        {
            // The free wharf storage still counts here.
            foreach (StoredShip item in save.stored) if (item.shipyard == wharf) return true;

            foreach (TransportRecord transport in save.transports)
                if (transport.to == wharf || WaitsAt(transport, wharf, hours)) return true;

            return false;
        }

        /// <summary>
        /// A tow never waits at the wharf, and a ship already past its departure hour isn't
        /// waiting.
        /// </summary>
        private static bool WaitsAt(TransportRecord transport, string wharf, double hours) => !transport.tow && transport.from == wharf && hours < transport.departHour;

        /// <summary>
        /// Their shipyards repointed to the main one they transfer to; a voyage that no longer goes
        /// anywhere is dropped and the ship counts as stored from its departure day.
        /// </summary>
        internal static List<int> MoveOut(ShipwrightSave save, string wharf, string main, double hours)
        {
            List<int> indexes = new List<int>();
            int today = GameClock.DayOf(hours);

            foreach (StoredShip item in save.stored)
            {
                if (item.shipyard != wharf) continue;

                item.shipyard = main;
                // Never moved back. A ship stored at the free wharf on day 10 and moved on day 15
                // owes the main yard from day 15.
                item.dayStored = Math.Max(item.dayStored, today);
                indexes.Add(item.saveIndex);
            }

            // Enumerates a copy, because records are removed from the list inside the loop.
            foreach (TransportRecord transport in save.transports.ToArray())
            {
                bool waiting = WaitsAt(transport, wharf, hours);

                if (transport.to != wharf && !waiting) continue;

                if (transport.to == wharf) transport.to = main;

                // Both ends can be repointed, so a wharf-to-wharf voyage can end up going from
                // main to main.
                if (waiting) transport.from = main;

                // Added once, even when a ship is both stored and in transport.
                if (!indexes.Contains(transport.saveIndex)) indexes.Add(transport.saveIndex);

                // Not a voyage any more.
                if (!transport.tow && transport.from == transport.to && !(hours >= transport.departHour))
                {
                    // A ship that hadn't left and now starts and ends at the same yard is stored
                    // rather than sailing.
                    save.transports.Remove(transport);

                    StoredShip item = save.stored.Find(ship => ship.saveIndex == transport.saveIndex);

                    if (item != null) item.dayStored = GameClock.DayOf(transport.departHour);
                }
            }

            return indexes;
        }

        /// <summary>
        /// One ship is named; more are counted. 3 ships give "3 ships moved from".
        /// </summary>
        internal static string Moved(string ship, int count, string wharf, string main) =>
            (count == 1 ? ship : count + " ships") + " moved from\n" + wharf + " to\n" + main + " shipyard.";
    }
}
