/*
 * Returns stored ships from the trade fleet to ordinary storage once the fleet reports zero for
 * them. Tick runs Check at most once a minute. Check hands the save, the fleet query and today's
 * day to Free, which clears each such ship. Check then logs the names, queues one notice and
 * refreshes the board if it is open.
 */
using System.Collections.Generic;

namespace ShipwrightAndTransport
{
    // Puts stored ships back in plain storage once EconomyOverhaul's trade fleet no longer keeps them.
    internal static class FleetKeeping
    {
        /// <summary>
        /// Seconds of unscaled time between checks, so pausing or slowing the game does not hold
        /// the check back.
        /// </summary>
        private const float CheckEvery = 60f;

        /// <summary>
        /// Starts at zero, so the first Tick checks at once.
        /// </summary>
        private static float nextCheck;

        internal static void Tick()
        {
            if (UnityEngine.Time.unscaledTime < nextCheck)
            {
                return;
            }
            nextCheck = UnityEngine.Time.unscaledTime + CheckEvery;
            Check();
        }

        internal static void Check()
        {
            // A quick way out when no stored ship is trading, which skips the fleet query
            // entirely.
            if (State.Off || !State.Save.stored.Exists(Storage.Trading))
            {
                return;
            }
            List<int> freed = Free(State.Save, Compat.EconomyOverhaul.FleetKept, GameClock.Day);
            if (freed.Count == 0)
            {
                return;
            }
            // Only the first ship's shipyard is read, because the notice names a yard only when a
            // single ship was freed.
            StoredShip first = State.Save.stored.Find(s => s.saveIndex == freed[0]);
            List<string> names = freed.ConvertAll<string>(Ships.NameOf);
            Log.Info("Left the trade fleet, back on the ship list: " + string.Join(", ", names.ToArray())
                + " (EconomyOverhaul's fleet no longer keeps " + (freed.Count == 1 ? "it" : "them")
                + "; nothing paid, storage fee from day " + GameClock.Day + ").");
            Notify.Later(Freed(names[0], freed.Count, first != null ? first.shipyard : ""));
            if (Board.IsOpen)
            {
                Board.Instance.Refresh();
            }
        }

        internal static List<int> Free(ShipwrightSave save, System.Func<int, int> kept, int today)
        {
            List<int> freed = new List<int>();
            foreach (StoredShip ship in save.stored)
            {
                // A zero from kept means the fleet no longer holds this ship.
                if (Storage.Trading(ship) && kept(ship.saveIndex) == 0)
                {
                    ship.fleetTrader = 0;
                    // The storage day restarts today, so the fee counts from the day the ship
                    // leaves the fleet, as the log says.
                    ship.dayStored = today;
                    freed.Add(ship.saveIndex);
                }
            }
            return freed;
        }

        internal static string Freed(string ship, int count, string yard)
        {
            // For one ship this gives "Swift left the\ntrade fleet: stored\nat Harbor.". For three
            // ships it gives "3 ships left the\ntrade fleet: back\nin storage.".
            return count == 1 ? ship + " left the\ntrade fleet: stored\nat " + yard + "."
                : count + " ships left the\ntrade fleet: back\nin storage.";
        }
    }
}
