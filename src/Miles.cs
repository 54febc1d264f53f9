using UnityEngine;

namespace ShipwrightAndTransport
{
    // A distance in miles, not metres - the numbers a player reads after sailing, which are
    // the numbers they weigh a quote by. Where a shipyard's port is not found, the
    // shipyard-to-shipyard route table stands in.
    internal static class Miles
    {
        // The clock's speed-up used when the sun is not there to give its own.
        internal const float DefaultTimescale = 0.008f;

        // A knot in metres per second over the timescale: the metres that make one mile.
        internal static float MetresPerMile(float initialTimescale)
        {
            // 0.514444 m/s is one knot. At the default timescale a mile is 0.514444 / 0.008 ≈ 64.3
            // metres. A zero or negative timescale falls back to the default, so there is no
            // division by zero.
            return 0.514444f / (initialTimescale > 0 ? initialTimescale : DefaultTimescale);
        }

        // metres straight between two points, in whole miles
        internal static int Round(float metres, float initialTimescale)
        {
            // At the default timescale, 6430 metres comes to about 100 miles before Fees.Round.
            return Fees.Round(metres / 100f * 100f / MetresPerMile(initialTimescale));
        }

        internal static float Exact(float metres, float initialTimescale)
        {
            return metres / MetresPerMile(initialTimescale);
        }

        internal static string Text(float miles)
        {
            var rounded = Fees.Round(miles);
            // The singular is used only when the rounded value is exactly 1.
            return rounded + (rounded == 1 ? " mile" : " miles");
        }

        // The measured route between two shipyards, whichever way they are given; -1 where unmeasured.
        internal static int FromTable(string a, string b)
        {
            // Names are compared exactly and case-sensitively. Since each pair is listed once, the
            // first match is the only one.
            foreach (var route in Table)
                if (route.A == a && route.B == b || route.A == b && route.B == a) return route.Miles;
            // Callers must check for -1 before showing or pricing a distance.
            return -1;
        }

        /// <summary>
        /// Without the sun the default is used, so distances still come out in miles.
        /// </summary>
        internal static float Timescale =>
            Sun.sun ? Sun.sun.initialTimescale : DefaultTimescale;

        // metres between two points on the flat of the ocean - the height above the water
        // is not a distance between places
        internal static float Flat(Vector3 a, Vector3 b)
        {
            // y is left out, so a ship's height on a wave never changes a distance.
            var dx = a.x - b.x;
            var dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // the flat distance between two points in miles, unrounded
        internal static float ExactBetween(Vector3 a, Vector3 b)
        {
            return Exact(Flat(a, b), Timescale);
        }

        // the miles between two yards, measured between their ports; the table where
        // either port is not found
        internal static int BetweenShipyards(string a, string b)
        {
            var pa = Ports.ByName(a);
            var pb = Ports.ByName(b);
            // If either port is missing the table answers, and it can still return -1.
            if (!pa || !pb) return FromTable(a, b);
            return Round(Flat(pa.transform.position, pb.transform.position), Timescale);
        }

        private struct Route
        {
            internal string A, B;
            internal int Miles;
            internal Route(string a, string b, int miles) { A = a; B = b; Miles = miles; }
        }

        // Measured routes, each pair listed once.
        private static readonly Route[] Table =
        {
            new Route("Dragon Cliffs", "Kicia Bay", 523),
            new Route("Gold Rock City", "Kicia Bay", 1162),
            new Route("Gold Rock City", "Dragon Cliffs", 1347),
            new Route("Fort Aestrin", "Dragon Cliffs", 1385),
            new Route("Gold Rock City", "Fort Aestrin", 1503),
            new Route("Fort Aestrin", "Kicia Bay", 1740),
            new Route("Dragon Cliffs", "Chronos", 2660),
            new Route("Fort Aestrin", "Chronos", 3062),
            new Route("Kicia Bay", "Chronos", 3089),
            new Route("Gold Rock City", "Chronos", 3951),
            new Route("Firefly Grotto", "Fort Aestrin", 36),
            new Route("Serpent Isle", "Dragon Cliffs", 81),
            new Route("Oasis", "Gold Rock City", 232),
            new Route("Serpent Isle", "Kicia Bay", 556),
            new Route("Oasis", "Kicia Bay", 1290),
            new Route("Serpent Isle", "Gold Rock City", 1298),
            new Route("Serpent Isle", "Fort Aestrin", 1307),
            new Route("Serpent Isle", "Firefly Grotto", 1325),
            new Route("Oasis", "Fort Aestrin", 1329),
            new Route("Oasis", "Serpent Isle", 1333),
            new Route("Oasis", "Firefly Grotto", 1366),
            new Route("Oasis", "Dragon Cliffs", 1392),
            new Route("Firefly Grotto", "Dragon Cliffs", 1402),
            new Route("Firefly Grotto", "Gold Rock City", 1539),
            new Route("Firefly Grotto", "Kicia Bay", 1764),
            new Route("Serpent Isle", "Chronos", 2687),
            new Route("Firefly Grotto", "Chronos", 3042),
            new Route("Oasis", "Chronos", 3929),
        };
    }
}
