/*
 * Teleports a ship and its anchor as a coroutine in three settled steps. First it releases ropes
 * and the anchor and freezes the hull. Next it moves the hull with the anchor kept at its
 * hull-relative offset. Last it turns the hull to the target rotation and puts the anchor back
 * beside it. Settle waits between steps, and NoInterpolation keeps the hull's interpolation off
 * while the move runs. DischargePatch carries the anchor the same way when a ship leaves the
 * shipyard.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Moves a ship, with its anchor, to a new place and lets the physics settle.
    internal static class Teleporter
    {
        // How many moves are running now.
        internal static int Running;

        /// <summary>
        /// Callers can yield on this coroutine to wait until the move is done. When near is true,
        /// the horizon is refreshed and the world shift is awaited at the end.
        /// </summary>
        internal static IEnumerator Move(PurchasableBoat boat, Vector3 position, Quaternion rotation, bool near = false)
        {
            Running++;
            // Captured by NoInterpolation's lambda. The finally block clears it, which ends that
            // helper.
            bool moving = true;
            try
            {
                BoatLocalItems items = boat.GetComponent<BoatLocalItems>();
                // The cache frame is recorded against the rotation the ship has before the move.
                CacheFrames.KeepIfPacked(CacheFrames.IndexOf(items), items, boat.transform.rotation);
                BoatMooringRopes mooring = boat.GetComponent<BoatMooringRopes>();
                RopeControllerAnchor controller = mooring ? mooring.GetAnchorController() : null;
                if (mooring)
                {
                    // Ropes are let go so they cannot hold the hull at its old place.
                    mooring.UnmoorAllRopes();
                    if (mooring.anchor && GameAccess.ReleaseAnchor(mooring.anchor))
                    {
                        Log.Info(Ships.NameOf(Ships.IndexOf(boat)) + ": its anchor was set; released before the move.");
                    }
                    if (controller)
                    {
                        controller.ResetAnchor();
                    }
                }
                Rigidbody body = boat.GetComponent<Rigidbody>();
                // The hull is frozen before the first settle, so it does not drift while the ropes
                // release.
                Hold(body);
                if (body)
                {
                    // Started on the plugin as its own coroutine, so it runs beside this one.
                    Plugin.Instance.StartCoroutine(NoInterpolation(body, () => moving));
                }
                yield return Settle();
                Transform anchor = mooring && mooring.anchor ? mooring.anchor.transform : null;
                Rigidbody anchorBody = anchor ? anchor.GetComponent<Rigidbody>() : null;
                // The anchor's offset is taken in the hull's frame after the release has settled.
                Vector3 anchorLocal = anchor ? boat.transform.InverseTransformPoint(anchor.position) : Vector3.zero;
                // Hold runs again before each placement, so the body is stopped and kinematic when
                // its pose is written.
                Hold(body);
                // The anchor rides with the hull, at the same place relative to it.
                Place(boat.transform, body, position, boat.transform.rotation);
                // Only the position changes in this step; the hull keeps its current rotation. The
                // anchor's point is recomputed from the hull's new transform.
                if (anchor)
                {
                    Place(anchor, anchorBody, boat.transform.TransformPoint(anchorLocal), anchor.rotation);
                }
                yield return Settle();
                Hold(body);
                // The hull turns in place at the spot it reached. The anchor is then placed again,
                // so it swings round with the hull.
                Place(boat.transform, body, boat.transform.position, rotation);
                if (anchor)
                {
                    Place(anchor, anchorBody, boat.transform.TransformPoint(anchorLocal), anchor.rotation);
                    // Velocity is cleared only on a non-kinematic body.
                    if (anchorBody && !anchorBody.isKinematic)
                    {
                        anchorBody.velocity = Vector3.zero;
                    }
                }
                yield return Settle();
                if (controller)
                {
                    // Reset again once the hull is at rest in its final pose.
                    controller.ResetAnchor();
                }
                if (mooring && mooring.anchor && mooring.anchor.IsSet())
                {
                    Log.Warn(Ships.NameOf(Ships.IndexOf(boat)) + ": its anchor is still set after the move.");
                }
                if (anchor && controller)
                {
                    Log.Info(Ships.NameOf(Ships.IndexOf(boat)) + ": its anchor is " + Vector3.Distance(anchor.position,
                        controller.transform.position).ToString("F1") + " m from its line's fitting after the move (kinematic "
                        + (anchorBody && anchorBody.isKinematic) + ").");
                }
                if (near)
                {
                    GameAccess.RefreshHorizon(boat);
                    // Waits, at most ten seconds, for the world shift to finish.
                    float giveUpAt = Time.realtimeSinceStartup + 10f;
                    while (GameAccess.WorldShifting() && Time.realtimeSinceStartup < giveUpAt)
                    {
                        yield return null;
                    }
                    // A true result means a stale shift was undone, which is logged.
                    if (GameAccess.ClearStaleShift(boat))
                    {
                        Log.Info(Ships.NameOf(Ships.IndexOf(boat)) + ": a world shift from while it was hidden was given back (RestoreMomentum).");
                    }
                }
            }
            finally
            {
                // Runs however the move ends, so Running stays balanced and NoInterpolation stops.
                moving = false;
                Running--;
            }
        }

        // Stops the body and makes it kinematic, without interpolation.
        private static void Hold(Rigidbody body)
        {
            if (!body)
            {
                return;
            }
            // Velocities are cleared only while the body is still dynamic, before it is made
            // kinematic.
            if (!body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.isKinematic = true;
            // With interpolation off, the drawn pose jumps with the body instead of blending from
            // the old place.
            body.interpolation = RigidbodyInterpolation.None;
        }

        // Keeps interpolation off at the end of every frame while the move runs,
        // for at most thirty seconds.
        private static IEnumerator NoInterpolation(Rigidbody body, Func<bool> moving)
        {
            WaitForEndOfFrame endOfFrame = new WaitForEndOfFrame();
            float end = Time.realtimeSinceStartup + 30f;
            // Stops when the body is destroyed, the move ends, or thirty real seconds pass.
            while (body && moving() && Time.realtimeSinceStartup < end)
            {
                body.interpolation = RigidbodyInterpolation.None;
                yield return endOfFrame;
            }
        }

        // Sets the transform and, if there is one, the rigidbody to the same pose.
        private static void Place(Transform transform, Rigidbody body, Vector3 position, Quaternion rotation)
        {
            // Body and transform are both set, so the next physics step does not carry back the
            // old body pose.
            transform.SetPositionAndRotation(position, rotation);
            if (!body)
            {
                return;
            }
            body.position = position;
            body.rotation = rotation;
        }

        // Two fixed updates and two frame ends.
        private static IEnumerator Settle()
        {
            // Two physics steps let moved colliders and joints update before the frame ends are
            // awaited.
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
        }

        // When a ship leaves the shipyard, its anchor is noted before and put
        // back beside it after, released and at rest.
        [HarmonyPatch(typeof(Shipyard), "DischargeShip")]
        internal static class DischargePatch
        {
            /// <summary>
            /// Reads the shipyard's private currentShip field.
            /// </summary>
            private static readonly AccessTools.FieldRef<Shipyard, GameObject> CurrentShip =
                AccessTools.FieldRefAccess<Shipyard, GameObject>("currentShip");

            /// <summary>
            /// Passed from the prefix to the postfix as Harmony's state. The offset and rotation
            /// are stored relative to the ship.
            /// </summary>
            internal struct Carry
            {
                internal Transform Ship;
                internal Transform Anchor;
                internal Vector3 Local;
                /// <summary>
                /// Anchor rotation in the ship's frame, so ship.rotation * Turn gives the original
                /// anchor rotation back when the ship has not turned.
                /// </summary>
                internal Quaternion Turn;
            }

            private static void Prefix(Shipyard __instance, out Carry __state)
            {
                // The default state has no Ship, so the postfix returns at once when nothing was
                // noted.
                __state = default(Carry);
                try
                {
                    GameObject ship = CurrentShip(__instance);
                    BoatMooringRopes mooring = ship ? ship.GetComponent<BoatMooringRopes>() : null;
                    if (!mooring || !mooring.anchor)
                    {
                        return;
                    }
                    Transform anchor = mooring.anchor.transform;
                    __state = new Carry
                    {
                        Ship = ship.transform,
                        Anchor = anchor,
                        Local = ship.transform.InverseTransformPoint(anchor.position),
                        Turn = Quaternion.Inverse(ship.transform.rotation) * anchor.rotation
                    };
                }
                catch (Exception e)
                {
                    Log.Warn("Shipyard exit: noting the anchor failed: " + e.Message);
                }
            }

            private static void Postfix(Shipyard __instance, Carry __state)
            {
                // Skips the work if the shipyard still has a current ship after the call.
                if (!__state.Ship || !__state.Anchor || CurrentShip(__instance))
                {
                    return;
                }
                try
                {
                    Anchor anchor = __state.Anchor.GetComponent<Anchor>();
                    // The prefix only noted an anchor when the ship had BoatMooringRopes.
                    RopeControllerAnchor controller = __state.Ship.GetComponent<BoatMooringRopes>().GetAnchorController();
                    if (anchor && anchor.IsSet())
                    {
                        GameAccess.ReleaseAnchor(anchor);
                    }
                    if (controller)
                    {
                        controller.ResetAnchor();
                    }
                    Rigidbody body = __state.Anchor.GetComponent<Rigidbody>();
                    // The anchor goes back to the same spot and turn relative to the ship's new
                    // pose.
                    Place(__state.Anchor, body, __state.Ship.TransformPoint(__state.Local), __state.Ship.rotation * __state.Turn);
                    if (body && !body.isKinematic)
                    {
                        body.velocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                        // Woken with zero velocity, so physics picks it up from rest at its new
                        // place.
                        body.WakeUp();
                    }
                }
                catch (Exception e)
                {
                    Log.Warn("Shipyard exit: moving the anchor with the ship failed: " + e.Message);
                }
            }
        }
    }
}
