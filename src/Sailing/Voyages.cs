/*
 * Keeps sailing transport switched off. The Voyages entry points for setup, frame updates, save
 * capture, reset and load do nothing, the queries answer null or the Off text, and planning yields
 * no job. Voyage, VoyageJob and TurnCircle keep the shapes other code uses, and the hooks called
 * during late patching are empty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Crest;
using Object = UnityEngine.Object;

namespace ShipwrightAndTransport.Sailing
{
    // Sailing transport, switched off: every entry point does nothing, and where
    // asked why, says that it is off.
    internal static class Voyages
    {
        /// <summary>
        /// The reason returned by WhyCarried and passed out through PlanJob's why.
        /// </summary>
        internal const string Off = "Sailing transport is off.";

        internal static void Init(ConfigFile config, Harmony harmony)
        {
        }

        internal static void Update()
        {
        }

        internal static void FixedUpdate()
        {
        }

        internal static void CaptureForSave()
        {
        }

        internal static void Reset()
        {
        }

        internal static void AfterLoad()
        {
        }

        /// <summary>
        /// No save index has a voyage, so callers always get null.
        /// </summary>
        internal static Voyage Of(int saveIndex)
        {
            return null;
        }

        internal static string WhyCarried(StoredShip stored)
        {
            return Off;
        }

        internal static string WhyNoServiceBerth(string from)
        {
            return null;
        }

        internal static string BerthRefusal(StoredShip stored, ShipyardInfo info)
        {
            return null;
        }

        internal static string ReleaseRefusal(ShipyardInfo info)
        {
            return null;
        }

        internal static VoyageJob PlanJob(StoredShip stored, Transport.Quote quote, Shipyard yard, out string why)
        {
            // Callers must handle the null job, with Off as the reason.
            why = Off;
            return null;
        }

        internal static IEnumerator Board(TransportRecord record, StoredShip stored, Shipyard yard)
        {
            // The iterator ends on its first MoveNext, so a coroutine started on it finishes at
            // once.
            yield break;
        }
    }

    internal sealed class Voyage
    {
        internal VoyageJob Job;
    }

    internal sealed class VoyageJob
    {
        internal double done;
        internal double clockHour;
        internal double speed;
        internal double length;

        internal SailingJob ToRecord()
        {
            return null;
        }
    }

    internal static class TurnCircle
    {
        internal static List<TurnCircleRecord> Capture()
        {
            // Returns the save's own list instance, or a new empty list when none is stored, so
            // the result is never null; Restore ignores what it is given.
            return State.Save.turnCircles ?? new List<TurnCircleRecord>();
        }

        internal static void Restore(IEnumerable<TurnCircleRecord> records)
        {
        }

        internal static void Reset()
        {
        }
    }

    internal static class SailingPatches
    {
        internal static void HoldCustomIslandUnload(Harmony harmony)
        {
        }
    }

    internal static class CompatibilityGate
    {
        internal static void Settle()
        {
        }
    }
}
