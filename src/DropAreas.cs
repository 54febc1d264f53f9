/*
 * Keeps at most one drop area per shipyard, for yards that have an order and a pose. Tick limits
 * how often Refresh runs. Refresh first removes areas whose object is gone or whose yard has no
 * order, and removes every area when State.Off holds. It then builds the missing areas for loaded
 * yards. Build parents a new root beside the yard's documents object, places it with FloorPoint,
 * adds a kinematic trigger box carrying DropArea, and hangs a Sign on it. The areas dictionary is
 * the shared state: a key marks a yard as done, so removing a key is what lets a later Refresh
 * rebuild that area.
 */
using System;
using System.Collections.Generic;
using Crest;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Where a hauler's load ends up: an area of the yard, placed at a fixed
    // offset from the yard's documents and marked with a sign.
    //
    // It is inert at yards without an order, and off in settings.
    internal static class DropAreas
    {
        /// <summary>
        /// An offset from the documents along world X and Z, a Y rotation in degrees, and Floor as
        /// the height offset.
        /// </summary>
        private struct Pose
        {
            internal float X, Z, Yaw, Floor;

            internal Pose(float x, float z, float yaw, float floor)
            {
                X = x;
                Z = z;
                Yaw = yaw;
                Floor = floor;
            }
        }

        // Keyed by shipyard name; the offset is added to the documents'
        // position, and Floor is the height relative to them.
        private static readonly Dictionary<string, Pose> Poses = new Dictionary<string, Pose>
        {
            { "Gold Rock City", new Pose(5.5f, 3.5f, 30f, -0.77f) },
            { "Fort Aestrin", new Pose(-5.5f, -2.5f, 23f, -0.735f) },
            { "Dragon Cliffs", new Pose(5f, -1.8f, 30f, -0.59f) },
            { "Kicia Bay", new Pose(5f, -2.5f, 21f, -0.65f) },
        };

        /// <summary>
        /// Time.time at which the next Refresh may run; it starts at zero, so the first Tick
        /// refreshes at once.
        /// </summary>
        private static float nextCheck;

        /// <summary>
        /// Meant to be called every frame; it runs Refresh at most once per three seconds of game
        /// time.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 3.0f;
            Refresh();
        }

        internal static void Refresh()
        {
            // destroy the areas whose shipyards lost their order - or went off
            foreach (string key in new List<string>(areas.Keys))
            {
                // The keys are copied into a list because removing from a dictionary while
                // enumerating it throws. Unity's == reports destroyed objects as null, so an area
                // destroyed elsewhere is dropped here and rebuilt by a later pass.
                if (areas[key] == null || State.Off || Orders.OrderAt(key) == null)
                {
                    if (areas[key] != null) UnityEngine.Object.Destroy(areas[key]);
                    areas.Remove(key);
                }
            }

            // When off, the loop above has already removed every area, so there is nothing left to
            // do.
            if (State.Off || State.Save.orders.Count == 0) return;

            // each loaded yard's documents object places the area, once
            foreach (Shipyard sy in Shipyards.Loaded())
            {
                ShipyardInfo info = Shipyards.InfoOf(sy);
                // Skipping yards that already have a key is what keeps each area built only once.
                if (info == null || areas.ContainsKey(info.Name)) continue;
                if (Orders.OrderAt(info.Name) == null || !Poses.ContainsKey(info.Name)) continue;
                ShipyardDocuments docs = Shipyards.Documents(sy);
                if (docs == null) continue;
                // n counts every documents object pointing at this yard; it is used only in
                // Build's log line.
                int n = 0;
                foreach (ShipyardDocuments d in
                    UnityEngine.Object.FindObjectsOfType<ShipyardDocuments>())
                {
                    if (d.shipyard == sy) n++;
                }
                // If Build throws, no key is stored, so this yard is tried again on the next
                // Refresh.
                try
                {
                    areas[info.Name] = Build(info.Name, docs.transform, Poses[info.Name],
                        n);
                }
                catch (Exception e)
                {
                    Log.Error("Drop area at " + info.Name + " failed: " + e);
                }
            }
        }

        /// <summary>
        /// Example: documents at (100, 10, 50) with the Gold Rock City pose give (105.5, 9.23,
        /// 53.5).
        /// </summary>
        private static Vector3 FloorPoint(Transform documents, Pose pose)
        {
            return documents.position +
                new Vector3(pose.X, pose.Floor, pose.Z);
        }

        private static readonly Dictionary<string, GameObject> areas =
            new Dictionary<string, GameObject>();

        /// <summary>
        /// Joins names from the topmost parent down with slashes: an object docs under Yard/Office
        /// gives "Yard/Office/docs". A null transform gives an empty string.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string s = t != null ? t.name : "";
            for (Transform p = t != null ? t.parent : null; p != null; p = p.parent)
                s = p.name + "/" + s;
            return s;
        }

        private static GameObject Build(string shipyard, Transform documents,
            Pose pose, int documentsFound)
        {
            GameObject root = new GameObject("Shipwright drop area " + shipyard);
            // The true argument keeps the world position; the position is then set in world space
            // just below.
            root.transform.SetParent(documents.parent, true);

            root.transform.position = FloorPoint(documents, pose);
            // The root faces the documents horizontally, and y is zeroed so it does not tilt.
            // Below a horizontal distance of 0.1 the look direction is unreliable, so the pose's
            // yaw is used instead.
            Vector3 toDocs = documents.position - root.transform.position;
            toDocs.y = 0f;
            root.transform.rotation = toDocs.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(toDocs)
                : Quaternion.Euler(0f, pose.Yaw, 0f);

            GameObject trigger = new GameObject("trigger");
            trigger.transform.SetParent(root.transform, false);
            // This cancels the root's rotation, so the trigger's world rotation is root ×
            // inverse(root) × yaw, which is exactly the pose's yaw whichever way the root faces.
            trigger.transform.localRotation =
                Quaternion.Inverse(root.transform.rotation) *
                Quaternion.Euler(0f, pose.Yaw, 0f);
            BoxCollider box = trigger.AddComponent<BoxCollider>();
            box.isTrigger = true;
            box.size = new Vector3(2.5f, 1.6f, 2.5f);
            // The centre is raised by half the 1.6 height, so the box spans from the floor point
            // up to 1.6.
            box.center = new Vector3(0f, 0.8f, 0f);
            // A kinematic rigidbody is what makes the trigger's callbacks run
            // for a moving collider.
            Rigidbody body = trigger.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;
            trigger.AddComponent<DropArea>().Shipyard = shipyard;
            Sign.Build(root.transform);
            // Records the offset actually used, the documents' path and the active state of both
            // objects, to help check poses.
            Vector3 offset = root.transform.position - documents.position;
            Log.Info("Drop area built at " + shipyard + ": " + offset.ToString("F2") +
                " from the documents '" + PathOf(documents) + "' (" +
                documentsFound + " documents object(s) for this shipyard, " +
                "active " + documents.gameObject.activeInHierarchy + "); " +
                "parent '" + PathOf(root.transform.parent) + "', active " +
                root.activeInHierarchy + ".");
            return root;
        }
    }
}
