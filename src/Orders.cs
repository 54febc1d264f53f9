using System;
using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// Building to order: a shipyard takes one order at a time, against a fixed list of raw
    /// goods the player brings to it. Delivered goods the order still needs are used up.
    /// </summary>
    internal static class Orders
    {
        private static float nextCheck;

        /// <summary>What each hull is ordered with, in the order of <see cref="Goods"/>,
        /// and how long the build takes once all of it is there.</summary>
        internal struct Bill
        {
            /// <summary>
            /// Indexed like Goods, so Amounts[2] is nails.
            /// </summary>
            internal int[] Amounts;
            internal int Hours;
            internal int Total { get { int n = 0; foreach (int a in Amounts) { n += a; } return n; } }
        }

        internal static Bill BillFor(int hull)
        {
            switch (hull)
            {
                // An unlisted hull gets an all-zero bill with 0 hours. Hull 40, for example, needs
                // 1+2+3+1+1+0 = 8 goods and builds for 84 hours.
                case 10: case 90: return new Bill { Amounts = new int[] { 1, 1, 2, 1, 1, 0 }, Hours = 72 };
                case 40: return new Bill { Amounts = new int[] { 1, 2, 3, 1, 1, 0 }, Hours = 84 };
                case 20: case 80: return new Bill { Amounts = new int[] { 2, 4, 5, 2, 2, 1 }, Hours = 168 };
                case 50: return new Bill { Amounts = new int[] { 3, 5, 6, 2, 2, 2 }, Hours = 240 };
                case 30: return new Bill { Amounts = new int[] { 3, 6, 8, 3, 3, 2 }, Hours = 312 };
                case 70: return new Bill { Amounts = new int[] { 3, 7, 10, 4, 4, 2 }, Hours = 360 };
                default: return new Bill { Amounts = new int[6], Hours = 0 };
            }
        }

        /// <summary>
        /// Matched exactly against the arriving item's name.
        /// </summary>
        internal static readonly string[] Goods = { "logs", "lumber", "nails", "wool", "copper", "iron" };
        /// <summary>
        /// Instance ids of goods already counted. It lives for the session only and is never saved.
        /// </summary>
        private static readonly OnceEach taken = new OnceEach();

        internal static OrderRecord OrderAt(string shipyard)
        {
            // One order per shipyard is kept by RefusalToOrder, so the first match is the only
            // one.
            return State.Save.orders.Find(o => o.shipyard == shipyard);
        }

        /// <summary>A hull's price, built copy or original.</summary>
        internal static int Price(int hull)
        {
            HullTemplate template = CopyEngine.Template(hull);
            if (template != null)
            {
                return template.Price;
            }
            PurchasableBoat boat = Ships.OriginalBoat(hull);
            return boat ? boat.price : 0;
        }

        internal static int Missing(OrderRecord order)
        {
            Bill bill = BillFor(order.hull);
            int left = 0;
            for (int i = 0; i < Goods.Length; i++)
            {
                // Over-delivery is clamped. Bill {1,2,3,1,1,0} with {1,1,3,0,1,0} delivered leaves
                // 0+1+0+1+0+0 = 2.
                left += Math.Max(0, bill.Amounts[i] - order.delivered[i]);
            }
            return left;
        }

        internal static bool Building(OrderRecord order)
        {
            // A negative ready hour marks an order still waiting for goods.
            return order.readyHour >= 0.0;
        }

        /// <summary>Whether ordering completes on the spot: a config setting.</summary>
        internal static bool Instant
        {
            get { return Plugin.InstantShips != null && Plugin.InstantShips.Value; }
        }

        /// <summary>
        /// With instant ships, an order still waiting for goods or not yet due is ready now;
        /// otherwise the ready hour stays as it is.
        /// </summary>
        internal static double ReadyHour(double readyHour, double now, bool instant)
        {
            // Instant at hour 500: -1 and 520 both become 500, and 480 stays. Turning Instant on
            // therefore also finishes orders still missing goods.
            return instant && (readyHour < 0.0 || readyHour > now) ? now : readyHour;
        }

        /// <summary>Why a hull can't be ordered at this shipyard, or null when it can.</summary>
        internal static string RefusalToOrder(ShipyardInfo info, int hull)
        {
            if (OrderAt(info.Name) != null)
            {
                return "One order at a time.";
            }
            if (CopyEngine.Template(hull) == null)
            {
                return "This ship can't be\nbuilt right now.";
            }
            if (!CopyNumberLeft(State.Save.nextCopy, State.Save.orders.Count))
            {
                return "The shipyards can't build\nany more ships.";
            }
            return null;
        }

        /// <summary>Whether an order being accepted would leave the game a copy number to name the ship with.</summary>
        internal static bool CopyNumberLeft(int nextCopy, int openOrders)
        {
            // Every open order takes a number when it completes, so they are counted too. At
            // nextCopy 100, three open orders pass (103) and four are refused.
            return nextCopy + openOrders <= CopyEngine.MaxCopies;
        }

        internal static bool Place(Shipyard yard, ShipyardInfo info, int hull, string typed, out int built)
        {
            built = -1;
            // Refusals come before payment, so no fee is taken for them.
            string refusal = RefusalToOrder(info, hull);
            if (refusal != null)
            {
                Notify.Show(refusal);
                return false;
            }
            int currency = yard.region;
            int fee = Fees.BuildingFee(Price(hull), Money.Rate(currency));
            /* Refused when the player cannot pay it. */
            if (!Money.Pay(currency, fee))
            {
                return false;
            }
            OrderRecord order = new OrderRecord
            {
                shipyard = info.Name, hull = hull, typed = ShipNames.Clean(typed),
                orderedDay = GameClock.Day, feePaid = fee, currency = currency,
            };
            // Added before Complete, which removes it again. If no copy number is left, the order
            // stays, due now, for Tick to retry.
            State.Save.orders.Add(order);
            Log.Info("Ordered a " + ShipTypes.Name(hull) + " at " + info.Name + " for " + fee + " " + Money.Short[currency]
                + (Instant ? ", built at once (Instant ships)." : "."));
            /* Instant ships complete the order on the spot. */
            if (Instant)
            {
                order.readyHour = GameClock.Hours;
                built = Complete(order);
            }
            DropAreas.Refresh();
            return true;
        }

        internal static void Cancel(ShipyardInfo info)
        {
            OrderRecord order = OrderAt(info.Name);
            if (order == null)
            {
                return;
            }
            /* The fee is not refunded; what has arrived is simply no longer wanted. */
            State.Save.orders.Remove(order);
            Log.Info("Cancelled the order at " + info.Name + ".");
            DropAreas.Refresh();
        }

        /// <summary>Accepts one arrived good if it still fits what the open order is missing.</summary>
        internal static void Offer(string shipyard, Good good)
        {
            if (!good || State.Off)
            {
                return;
            }
            ShipItem item = good.GetComponent<ShipItem>();
            /* Only sold goods outside any inventory slot, and each good only once. */
            if (!item || !item.sold || item.GetCurrentInventorySlot() >= 0
                || taken.Seen(item.gameObject.GetInstanceID()))
            {
                return;
            }
            OrderRecord order = OrderAt(shipyard);
            if (order == null)
            {
                Notify.Show("No order at this shipyard.");
                return;
            }
            /* Mission cargo is spoken for, and financed cargo is paying off a loan. */
            if (good.GetAssignedMission() != null)
            {
                Notify.Show("That is mission cargo.");
                return;
            }
            SaveablePrefab saved = item.GetComponent<SaveablePrefab>();
            if (saved && Compat.EconomyOverhaul.IsFinanced(saved.instanceId))
            {
                Notify.Show("That is financed cargo.");
                return;
            }
            int which = Array.IndexOf(Goods, item.name);
            Bill bill = BillFor(order.hull);
            // A build already running takes nothing more, as does a good whose line is full.
            if (Building(order) || which < 0 || order.delivered[which] >= bill.Amounts[which])
            {
                Notify.Show("Not needed for this ship.");
                return;
            }
            order.delivered[which]++;
            // Recorded before the item is destroyed. A second trigger enter by the same good
            // cannot count twice.
            taken.Add(item.gameObject.GetInstanceID());
            /* Each delivered good is used up. */
            item.DestroyItem();
            if (Missing(order) > 0)
            {
                Notify.Show("Delivered " + Goods[which] + "\n( " + order.delivered[which] + " / " + bill.Amounts[which] + " )");
                return;
            }
            // The build clock starts at the last delivery. At hour 1000 with 168 hours it is ready
            // at 1168.
            order.readyHour = GameClock.Hours + bill.Hours;
            Notify.Show("All materials delivered.\nReady in " + Fees.Remaining(bill.Hours) + ".", 5f);
            Log.Info("All materials delivered at " + shipyard + "; ready on day " + GameClock.DayOf(order.readyHour) + ".");
        }

        /// <summary>Completes the orders whose build time has passed; checked every two seconds unless forced.</summary>
        internal static void Tick(bool now = false)
        {
            // Only State.Off stops a forced check. The two-second wait applies only when not
            // forced.
            if (State.Off || !now && Time.time < nextCheck)
            {
                return;
            }
            // Rescheduled before the Sun check, so a missing sun is retried two seconds later.
            nextCheck = Time.time + 2f;
            if (!Sun.sun)
            {
                return;
            }
            double hour = GameClock.Hours;
            bool instant = Instant;
            // Copied, because Complete removes orders from the list.
            foreach (OrderRecord order in State.Save.orders.ToArray())
            {
                order.readyHour = ReadyHour(order.readyHour, hour, instant);
                if (Building(order) && hour >= order.readyHour)
                {
                    Complete(order);
                }
            }
        }

        /// <summary>
        /// Turns a finished order into a ship stored at its shipyard. Returns the ship's save
        /// index, or -1 when no copy number is left.
        /// </summary>
        private static int Complete(OrderRecord order)
        {
            CopyRecord copy = CopyEngine.NewRecord(order.hull);
            if (copy == null)
            {
                // The order is kept as is and retried on every check.
                Log.Error("Orders: no copy number is left; the order at " + order.shipyard + " waits.");
                return -1;
            }
            /* The next free number within its type. */
            string type = ShipTypes.Name(order.hull);
            copy.number = ShipNames.NextNumber(State.Save, type);
            int index = CopyEngine.IndexOf(copy.k);
            if (!string.IsNullOrEmpty(order.typed))
            {
                ShipNames.SetTyped(State.Save, index, order.typed);
            }
            HullTemplate template = CopyEngine.Template(order.hull);
            State.Save.stored.Add(new StoredShip
            {
                saveIndex = index, shipyard = order.shipyard, slot = -1, dayStored = GameClock.DayOf(order.readyHour),
                lengthM = template != null ? template.Length : 10f,
                feeUnits = Fees.DailyUnits(Price(order.hull)),
            });
            // The order is removed only after the ship is stored.
            State.Save.orders.Remove(order);
            DropAreas.Refresh();
            string name = Ships.NameOf(index);
            Log.Info(name + " (copy " + copy.k + ") is ready in " + order.shipyard + ".");
            Notify.Show(name + " is ready in\n" + order.shipyard + " shipyard.", 5f);
            return index;
        }
    }

    /// <summary>Which goods have already reached an order; delivered once each, ever.</summary>
    internal sealed class OnceEach
    {
        private readonly HashSet<int> seen = new HashSet<int>();

        internal bool Seen(int key) { return seen.Contains(key); }
        internal void Add(int key) { seen.Add(key); }
    }

    /// <summary>
    /// Hands the goods that enter a shipyard's order area to that shipyard's order.
    /// </summary>
    internal sealed class DropArea : MonoBehaviour
    {
        internal string Shipyard;

        private void OnTriggerEnter(Collider other)
        {
            // Only objects tagged "Good" count, and the player is never one.
            if (!other || other.CompareTag("Player") || !other.CompareTag("Good"))
            {
                return;
            }
            try
            {
                Orders.Offer(Shipyard, other.GetComponent<Good>());
            }
            catch (Exception ex)
            {
                // A failing offer is logged, so one bad good does not break the trigger callback.
                Log.Error("Drop area: " + ex);
            }
        }
    }
}
