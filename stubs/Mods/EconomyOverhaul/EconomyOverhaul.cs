// Stands in for EconomyOverhaul: rented ships, bottomry pledges and seizures, cargo loans, its trade
// fleet of traders and the office wharves it raises.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace EconomyOverhaul
{
    [BepInPlugin("economyauthor.EconomyOverhaul", "EconomyOverhaul", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // The wharves stand (again) whenever the game's scene is laid out; the lender takes the seized ships it loads.
        void Awake()
        {
            SceneManager.sceneLoaded += (scene, mode) => { OfficeWharfApi.RaiseAll(); StartCoroutine(Bottomry.HandBack()); };
            OfficeWharfApi.RaiseAll();
        }
    }

    // Ships the player rents, by save index.
    public static class Rentals
    {
        static readonly HashSet<int> rented = new HashSet<int>();
        public static void Rent(int saveIndex) => rented.Add(saveIndex);
        public static bool IsIndex(int saveIndex) => rented.Contains(saveIndex);
    }

    // Ships pledged for a bottomry loan, by save index; a seized pledge belongs to its lender.
    public static class Bottomry
    {
        public class Pledge { public int saveIndex; public bool seized; }
        static readonly Dictionary<int, Pledge> pledges = new Dictionary<int, Pledge>();

        public static void Take(int saveIndex) => pledges[saveIndex] = new Pledge { saveIndex = saveIndex };
        public static bool Pledged(int saveIndex) => pledges.TryGetValue(saveIndex, out var p) && !p.seized;
        public static Pledge Seized(int saveIndex) => pledges.TryGetValue(saveIndex, out var p) && p.seized ? p : null;

        // The lender seizes the ship; it is taken at the next load.
        public static void Seize(int saveIndex)
        {
            if (!pledges.TryGetValue(saveIndex, out var pledge)) pledges[saveIndex] = pledge = new Pledge { saveIndex = saveIndex };
            pledge.seized = true;
        }

        // The seized ships the scene holds as it loads (the game's own) are no longer the player's once the
        // save is applied, and are offered for sale again.
        internal static IEnumerator HandBack()
        {
            var manager = SaveLoadManager.instance;
            var ships = pledges.Values.Where(p => p.seized && manager).Select(p => manager.GetObject(p.saveIndex)).Where(s => s).ToList();
            while (GameState.currentlyLoading) yield return null;
            foreach (var saved in ships)
            {
                var boat = saved ? saved.GetComponent<PurchasableBoat>() : null;
                if (!boat || !saved.extraSetting) continue;
                saved.extraSetting = false;
                Pledges.ShowSale(boat);
            }
        }
    }

    // Cargo bought on a loan, by item instance id.
    public static class Loans
    {
        static readonly HashSet<int> financed = new HashSet<int>();
        public static void Finance(int itemInstanceId) => financed.Add(itemInstanceId);
        public static bool Financed(int itemInstanceId) => financed.Contains(itemInstanceId);
    }

    public static class Pledges
    {
        static readonly FieldInfo purchaseUI = typeof(PurchasableBoat).GetField("purchaseUI", BindingFlags.Instance | BindingFlags.NonPublic);

        // Puts the boat's purchase sign up again.
        public static void ShowSale(PurchasableBoat boat)
        {
            var sign = purchaseUI.GetValue(boat) as GameObject;
            if (!sign) return;
            sign.SetActive(true);
            Debug.Log("EconomyOverhaul: " + boat.name + " is for sale again.");
        }

        // The player's own ships, among which a forced move picks.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static IEnumerable<PurchasableBoat> OwnShips()
            => Object.FindObjectsOfType<PurchasableBoat>().Where(b => !b.isHouse && b.GetComponent<SaveableObject>() && b.GetComponent<SaveableObject>().extraSetting);
    }

    // The trade fleet: traders sailing a hull under a name and rig in a region, a ship kept by its save index or a copy.
    public static class OfficeFleetApi
    {
        class Trader { public int id, region, hull, saveIndex; public string name, rig; }
        static readonly List<Trader> traders = new List<Trader>();
        static int lastId;

        public static string Refusal(int region, int hull) => region < 0 || region > 2 ? "No trade office in this region." : null;

        // One line per mast set on the ship: its name and its sails.
        public static string RigOf(GameObject boat)
        {
            var refs = boat ? boat.GetComponent<BoatRefs>() : null;
            if (!refs || refs.masts == null) return null;
            return string.Concat(refs.masts.Where(m => m && m.gameObject.activeSelf).Select(m => m.name + ": " + m.sails.Length + " sails\n"));
        }

        public static string SailRefusal(GameObject boat)
        {
            var damage = boat.GetComponent<BoatDamage>();
            return damage && damage.sunk ? "It has sunk." : string.IsNullOrEmpty(RigOf(boat)) ? "It has no sails set." : null;
        }

        public static int Add(int region, int hull, string name, string rig) => AddKept(region, hull, name, rig, -1);

        public static int AddKept(int region, int hull, string name, string rig, int saveIndex)
        {
            if (Refusal(region, hull) != null) return -1;
            traders.Add(new Trader { id = ++lastId, region = region, hull = hull, name = name, rig = rig, saveIndex = saveIndex });
            return lastId;
        }

        // How many traders keep the ship with that save index.
        public static int Kept(int saveIndex) => traders.Count(t => t.saveIndex == saveIndex);

        // The player dismisses a trader; a kept ship goes back to its owner.
        public static bool Dismiss(int trader) => traders.RemoveAll(t => t.id == trader) > 0;
    }

    // The office wharves: a house in a port with a wharf (shipyard and documents) beside it.
    public static class OfficeWharfApi
    {
        static readonly (string port, int region)[] Sites = { ("Oasis", 0), ("Serpent Isle", 1), ("Firefly Grotto", 2) };
        static readonly Dictionary<int, string> houses = new Dictionary<int, string>();
        static readonly Dictionary<int, GameObject> wharves = new Dictionary<int, GameObject>();
        static bool bought;

        public static int[] Standing() => wharves.Where(w => w.Value).Select(w => w.Key).ToArray();

        public static int Port(int house)
        {
            var ports = global::Port.ports;
            if (!houses.TryGetValue(house, out var name) || ports == null) return -1;
            for (int i = 0; i < ports.Length; i++) if (ports[i] && ports[i].GetPortName() == name) return i;
            return -1;
        }

        public static GameObject Documents(int house)
        {
            var wharf = wharves.TryGetValue(house, out var w) ? w : null;
            var documents = wharf ? wharf.transform.Find("documents") : null;
            return documents ? documents.gameObject : null;
        }

        // The houses are bought once; their wharves are raised again wherever the scene lost them.
        internal static void RaiseAll()
        {
            if (!bought) for (int i = 0; i < Sites.Length; i++) houses[i + 1] = Sites[i].port;
            bought = true;
            foreach (var house in houses)
            {
                if (wharves.TryGetValue(house.Key, out var standing) && standing) continue;
                var port = global::Port.ports?.FirstOrDefault(p => p && p.GetPortName() == house.Value);
                if (port) wharves[house.Key] = World.BuildShipyard(port.transform, Sites.First(s => s.port == house.Value).region, "office wharf");
            }
        }

        // The player sells the house at that port: its wharf goes.
        public static bool Close(string port)
        {
            foreach (var house in houses.Where(h => h.Value == port).ToList())
            {
                houses.Remove(house.Key);
                if (wharves.TryGetValue(house.Key, out var wharf) && wharf) Object.Destroy(wharf);
                wharves.Remove(house.Key);
                return true;
            }
            return false;
        }
    }
}
