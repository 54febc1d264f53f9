/*
 * Clips map lines to a rectangle in x and y, ignoring z. Contains tests one point, and Inside cuts
 * a polyline into the pieces lying within, with Edge narrowing each segment's range [t0, t1].
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    internal static class MapClip
    {
        internal static bool Contains(Vector3 p, Vector2 min, Vector2 max)
        {
            return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y;
        }

        // Liang-Barsky per segment: a span starts where it enters the map, so a
        // line passing in and out of the map breaks into one polyline per run inside.
        internal static List<List<Vector3>> Inside(IList<Vector3> points, Vector2 min, Vector2 max)
        {
            var runs = new List<List<Vector3>>();
            List<Vector3> run = null;
            // Fewer than two points give no segments and an empty list.
            for (int i = 0; i + 1 < points.Count; i++)
            {
                Vector3 a = points[i], b = points[i + 1];
                double t0 = 0, t1 = 1, dx = b.x - a.x, dy = b.y - a.y;
                // Each Edge call tests one side of the box; t1 > t0 drops a segment that only
                // touches the box at a single point.
                bool visible = Edge(-dx, a.x - min.x, ref t0, ref t1) && Edge(dx, max.x - a.x, ref t0, ref t1)
                    && Edge(-dy, a.y - min.y, ref t0, ref t1) && Edge(dy, max.y - a.y, ref t0, ref t1) && t1 > t0;
                if (!visible) { run = null; continue; }
                // A run starts after a hidden segment or where this one enters partway; otherwise
                // its start is already the previous segment's end.
                if (run == null || t0 > 0) { run = new List<Vector3> { Vector3.Lerp(a, b, (float)t0) }; runs.Add(run); }
                run.Add(Vector3.Lerp(a, b, (float)t1));
                // Leaving before the segment's end closes the run.
                if (t1 < 1) run = null;
            }
            return runs;
        }

        private static bool Edge(double delta, double limit, ref double t0, ref double t1)
        {
            if (delta == 0) return limit >= 0;
            double t = limit / delta;
            // For example, a from x -1 to 1 against min.x 0 gives Edge(-2, -1): t = 0.5, so t0 =
            // 0.5.
            if (delta < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }
    }
}
