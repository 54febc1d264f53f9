using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace ShipwrightAndTransport.Compat
{
    // Discovery of other mods by their plugin id, and of types by their full name.
    internal static class Mods
    {
        internal const string OldChronianGuid = "com.chronianauthor.OldChronian";
        internal const string EconomyOverhaulGuid = "economyauthor.EconomyOverhaul";
        internal const string DinghiesGuid = "dinghyauthor.dinghies";

        /// <summary>
        /// Only plugins the BepInEx chainloader has loaded are found. The id must match exactly.
        /// </summary>
        internal static bool Installed(string guid) => Chainloader.PluginInfos.ContainsKey(guid);

        internal static bool OldChronian => Installed(OldChronianGuid);

        private static Dictionary<string, Assembly> assemblies;
        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        private static Dictionary<string, Type> allTypes;

        // Counts the assembly loads that may bring new types, so a name cached as
        // absent is looked up again once another such assembly has loaded.
        private static int loads;
        /// <summary>
        /// Starts at -1 so the first lookup always scans, since loads starts at 0.
        /// </summary>
        private static int loadsSeen = -1;

        static Mods()
        {
            // Can fire on whatever thread loads an assembly, hence the Interlocked counter.
            AppDomain.CurrentDomain.AssemblyLoad += delegate (object sender, AssemblyLoadEventArgs e)
            {
                try
                {
                    if (MayHoldModTypes(e.LoadedAssembly.IsDynamic, e.LoadedAssembly.GetName().Name))
                        Interlocked.Increment(ref loads);
                }
                catch (Exception) { Interlocked.Increment(ref loads); }
            };
        }

        // Dynamic assemblies and the DMDASM. ones are not counted as holding mod types.
        internal static bool MayHoldModTypes(bool dynamic, string name)
        {
            // An assembly with no name is counted.
            return !dynamic && (name == null || !name.StartsWith("DMDASM.", StringComparison.Ordinal));
        }

        internal static Type TypeNamed(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            // The cache also stores nulls for names that were looked up and missed.
            Type known; bool have = types.TryGetValue(fullName, out known);
            if (have && known != null) return known;
            int observed = Volatile.Read(ref loads);
            // A miss with no new assembly since the last scan returns without scanning again.
            if (have && observed == loadsSeen) return null;
            if (observed != loadsSeen)
            {
                loadsSeen = observed;
                allTypes = null;
                assemblies = new Dictionary<string, Assembly>();
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var name = assembly.GetName().Name;
                    // Only the first assembly with each simple name is kept.
                    if (!assemblies.ContainsKey(name)) assemblies[name] = assembly;
                }
            }
            Type found = null;
            int dot = fullName.IndexOf('.');
            Assembly owner;
            // Fast path: the text before the first dot is tried as the assembly name.
            if (dot > 0 && assemblies.TryGetValue(fullName.Substring(0, dot), out owner))
                try { found = owner.GetType(fullName, false); } catch (Exception) { found = null; }
            if (found == null)
            {
                // the name's first part is not always its assembly's; every type loaded now
                if (allTypes == null)
                {
                    // Built at most once per load count. It is cleared whenever new assemblies
                    // have loaded.
                    allTypes = new Dictionary<string, Type>();
                    foreach (var type in AccessTools.AllTypes())
                        if (type != null && type.FullName != null && !allTypes.ContainsKey(type.FullName))
                            allTypes[type.FullName] = type;
                }
                allTypes.TryGetValue(fullName, out found);
            }
            types[fullName] = found;                 // a late-added assembly can still supply it
            return found;
        }

        // A public static method taking an int and returning bool, as a delegate;
        // null where it is absent or of another shape.
        internal static System.Func<int, bool> StaticBool(string typeName, string methodName)
        {
            var type = TypeNamed(typeName);
            var method = type != null ? AccessTools.Method(type, methodName, new[] { typeof(int) }) : null;
            // The shape is checked here because CreateDelegate below would throw on a mismatch.
            if (method == null || !method.IsStatic || method.ReturnType != typeof(bool)) return null;
            return (System.Func<int, bool>)Delegate.CreateDelegate(typeof(System.Func<int, bool>), method);
        }

        // a public static method as a delegate; null where absent or where the
        // return types disagree.
        internal static T Static<T>(Type type, string methodName, params Type[] parameters) where T : Delegate
        {
            var method = type != null ? AccessTools.Method(type, methodName, parameters) : null;
            if (method == null || !method.IsStatic || method.ReturnType != typeof(T).GetMethod("Invoke").ReturnType)
                return null;
            // Passing false makes a parameter mismatch return null instead of throwing.
            return Delegate.CreateDelegate(typeof(T), method, false) as T;
        }

        internal static void ApplyLatePatches(Harmony harmony)
        {
            EconomyOverhaul.PatchOwnShips(harmony);
            VirtualCrew.Apply(harmony);
            Sailing.SailingPatches.HoldCustomIslandUnload(harmony);
            Sailing.CompatibilityGate.Settle();
        }
    }
}
