/*
 * After SaveLoadManager.Awake, grows the currentObjects array to CopyEngine.RegistrySize, keeping
 * existing entries at the same indices.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace ShipwrightAndTransport
{
    [HarmonyPatch(typeof(SaveLoadManager), "Awake")]
    internal static class RegistrySizePatch
    {
        private static readonly FieldInfo Objects = AccessTools.Field(typeof(SaveLoadManager), "currentObjects");

        private static void Postfix(SaveLoadManager __instance)
        {
            var registry = (SaveableObject[])Objects.GetValue(__instance);
            // A null array or one already at least that long is left as is, so the array never
            // shrinks.
            if (registry == null || registry.Length >= CopyEngine.RegistrySize) return;
            var bigger = new SaveableObject[CopyEngine.RegistrySize];
            registry.CopyTo(bigger, 0);
            Objects.SetValue(__instance, bigger);
        }
    }
}
