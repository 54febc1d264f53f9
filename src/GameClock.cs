using System;

namespace ShipwrightAndTransport
{
    // Game time in hours: GameState.day plus the sun's globalTime.
    internal static class GameClock
    {
        internal static int Day { get { return GameState.day; } }
        /// <summary>
        /// With no sun, the time counts from the start of the day. Day 2 with globalTime 6.5 gives
        /// 54.5, and DayOf(54.5) is 2.
        /// </summary>
        internal static double Hours { get { return GameState.day * 24.0 + (Sun.sun ? Sun.sun.globalTime : 0f); } }
        internal static int DayOf(double hours) { return (int)Math.Floor(hours / 24.0); }
    }
}
