using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Where an ocean-map marker belongs, fitted from the game's own ports that
    // carry a map marker rather than read from a hand-made overview. The chart
    // is one texture over fixed world bounds, so a linear fit carries every
    // other place's marker with it; when there are too few links to fit,
    // FromPorts() yields null.
    internal sealed class MapFit
    {
        // x and y on the map from x and z in the world: mapX = a*x + b*z + c.
        internal readonly double[] X, Y;

        private const float MarkerZ = -0.0001f;

        internal MapFit(double[] x, double[] y) { X = x; Y = y; }

        // Least squares on centred coordinates, solved as 2x2 normal equations
        // by Cramer; null where there are fewer links than coefficients or the
        // links lie in a line and determine nothing.
        internal static double[] Solve(IList<double> xs, IList<double> zs, IList<double> ms)
        {
            int n = xs.Count;
            // Three coefficients need at least three links, and the three lists must pair up one
            // to one.
            if (n < 3 || zs.Count != n || ms.Count != n) return null;
            double mx = 0, mz = 0, mm = 0;
            // Centring takes c out of the equations, leaving a 2x2 system in a and b.
            for (int i = 0; i < n; i++) { mx += xs[i]; mz += zs[i]; mm += ms[i]; }
            mx /= n; mz /= n; mm /= n;
            double xx = 0, xz = 0, zz = 0, xm = 0, zm = 0;
            for (int i = 0; i < n; i++)
            {
                double dx = xs[i] - mx, dz = zs[i] - mz, dm = ms[i] - mm;
                xx += dx * dx; xz += dx * dz; zz += dz * dz;
                xm += dx * dm; zm += dz * dm;
            }
            double det = xx * zz - xz * xz;
            // The determinant is judged against xx*zz, so nearly collinear links are refused at
            // any scale. The det <= 0 test catches xx or zz being zero.
            if (det <= 1e-9 * xx * zz || det <= 0) return null;
            double a = (xm * zz - zm * xz) / det, b = (zm * xx - xm * xz) / det;
            // c is recovered from the means.
            return new[] { a, b, mm - a * mx - b * mz };
        }

        // Fitted from every Port carrying a cartographed marker of its own; null
        // where the ports have too few of those links to place anything.
        internal static MapFit FromPorts()
        {
            var xs = new List<double>(); var zs = new List<double>();
            var mxs = new List<double>(); var mys = new List<double>();
            foreach (var port in Ports.All())
                if (port.oceanMapLocation)
                {
                    // The world position passes through Tow.Real, the same form At takes. The
                    // marker's local x and y are the map coordinates.
                    Vector3 at = Tow.Real(port.transform.position), mark = port.oceanMapLocation.localPosition;
                    xs.Add(at.x); zs.Add(at.z); mxs.Add(mark.x); mys.Add(mark.y);
                }
            // Both axes share the same links, and if either fit fails the whole fit is null.
            var cx = Solve(xs, zs, mxs); var cy = Solve(xs, zs, mys);
            return cx == null || cy == null ? null : new MapFit(cx, cy);
        }

        // Where a real world point belongs on the map, by the fit.
        internal Vector3 At(Vector3 real)
        {
            return new Vector3(
                (float)(X[0] * real.x + X[1] * real.z + X[2]),
                (float)(Y[0] * real.x + Y[1] * real.z + Y[2]),
                MarkerZ);
        }

        internal Vector3 Marker(Port port)
        {
            // A port's own marker wins over the fit.
            return port.oceanMapLocation
                ? port.oceanMapLocation.localPosition
                : At(Tow.Real(port.transform.position));
        }
    }
}
