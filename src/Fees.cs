using System;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The money side: units, coins and what moves where.
    /// </summary>
    internal static class Fees
    {
        /// <summary>
        /// The share used when no setting is bound, and when the bound value isn't one of
        /// CargoDailyPercents.
        /// </summary>
        internal const float CargoDailyPercentDefault = 1f;

        /// <summary>
        /// A transport fee counts a fifth of the carried mass.
        /// </summary>
        internal const float CargoTransportShare = 0.2f;

        /// <summary>
        /// The seller gets 80% back.
        /// </summary>
        internal const float SaleShare = 0.8f;

        /// <summary>
        /// Units per metre of length per mile; TransportUnits multiplies it by both.
        /// </summary>
        internal const float NormalPerMetre = 0.6f;

        internal const float OtherYardPerMetre = 0.8f;

        /// <summary>
        /// Towing uses this rate: the tug's leg through TugFee, with no cargo share added, and the
        /// tow leg through TransportFee.
        /// </summary>
        internal const float TowPerMetre = 1f;

        internal const float FeetPerMetre = 3.28084f;

        /// <summary>
        /// Below this the ship sails at a fixed speed, unslowed by its load.
        /// </summary>
        internal const float CarriedBelowMetres = 9.75f;

        /// <summary>
        /// The slowest a load can slow the transport.
        /// </summary>
        internal const float SlowestLoadFactor = 0.5f;

        /// <summary>
        /// (ship mass / (ship mass + carried mass)) ^ this is the share of the ship's own speed the transport gets.
        /// </summary>
        internal const double LoadExponent = 0.37;

        /// <summary>
        /// The only settings accepted. The match is exact float equality, so a hand-edited 0.3
        /// falls back to the default.
        /// </summary>
        internal static readonly float[] CargoDailyPercents = { 1f, 0.75f, 0.5f, 0.25f, 0f };

        /// <summary>
        /// Indexed by currency, 0 to 3 as in Money; any other index throws in PlatePriceAt.
        /// </summary>
        internal static readonly int[] PlatePrice = { 550, 4750, 1250, 15 };

        /// <summary>
        /// Math.Round sends halves to the even neighbour: 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        internal static int Round(float value) => (int)Math.Round(value);

        /// <summary>
        /// 3.5 times the purchase price, in abstract units.
        /// </summary>
        internal static int DailyUnits(int price) => Round(price * 3.5f);

        /// <summary>
        /// Units into whole coins by the yard's own currency.
        /// </summary>
        internal static int Coins(int units, float rate) => Round(units * rate);

        /// <summary>
        /// Rounded twice, first to units and then to coins. Price 100 gives 350 units, which at
        /// rate 0.22 is 77 coins.
        /// </summary>
        internal static int DailyStorage(int price, float rate) => Coins(DailyUnits(price), rate);

        /// <summary>
        /// The carried mass's daily fee share. A hand-edited file's value that isn't one of the steps
        /// falls back to the default.
        /// </summary>
        internal static float CargoDailyPercent
        {
            get
            {
                float value = Plugin.CargoFeePercent != null ? Plugin.CargoFeePercent.Value : CargoDailyPercentDefault;

                // Array.IndexOf compares exactly, so only the listed steps pass.
                return Array.IndexOf(CargoDailyPercents, value) < 0 ? CargoDailyPercentDefault : value;
            }
        }

        /// <summary>
        /// Carried mass into the same units as the ship, at the configured share.
        /// </summary>
        internal static int CargoDailyUnits(int cargoUnits) => CargoDailyUnits(cargoUnits, CargoDailyPercent);

        /// <summary>
        /// The same, with the chosen share instead of the configured one.
        /// </summary>
        internal static int CargoDailyUnits(int cargoUnits, float percent) =>
            Round(Math.Max(0, cargoUnits) * (percent * 0.01f));

        /// <summary>
        /// The carried mass's part of a transport fee.
        /// </summary>
        internal static int CargoTransportUnits(int cargoUnits) =>
            Round(Math.Max(0, cargoUnits) * CargoTransportShare);

        /// <summary>
        /// Only the cargo is scaled and clamped at zero; ship units are added as given.
        /// </summary>
        internal static int StorageUnits(int shipUnits, int cargoUnits) =>
            shipUnits + CargoDailyUnits(cargoUnits);

        /// <summary>
        /// Whether a shipyard stores free: wharves do.
        /// </summary>
        internal static bool FreeStorage(ShipyardInfo info) => info != null && info.Wharf;

        /// <summary>
        /// An unknown name finds no entry and so is never free.
        /// </summary>
        internal static bool FreeStorage(string shipyard) => FreeStorage(Shipyards.ByName(shipyard));

        /// <summary>
        /// Days owed: max(0, today - dayStored).
        /// </summary>
        internal static int StorageDays(int today, int dayStored) => Math.Max(0, today - dayStored);

        /// <summary>
        /// Multiplied in long and clamped to 0..int.MaxValue, so a long stay can't wrap negative
        /// and negative days owe nothing.
        /// </summary>
        internal static int StorageDue(int days, int daily) =>
            (int)Math.Min(int.MaxValue, Math.Max(0L, (long)days * daily));

        /// <summary>
        /// 50% of the price of building elsewhere.
        /// </summary>
        internal static int BuildingFee(int price, float rate) => Round(price * 0.5f * rate / 0.006f);

        /// <summary>
        /// 80% of the sale, in the selling port's currency.
        /// </summary>
        internal static int SaleShip(int price, float rate) =>
            Round(SaleShare * (Math.Max(0, price) / 0.006f) * rate);

        /// <summary>
        /// Cargo units are sold at 80% without the ship's 0.006 divisor. 500 units at rate 0.5
        /// gives 200.
        /// </summary>
        internal static int SaleCargo(int cargoUnits, float rate) =>
            Round(SaleShare * Math.Max(0, cargoUnits) * rate);

        /// <summary>
        /// Net sale: ship + cargo - storage fee due.
        /// </summary>
        internal static int SaleNet(int ship, int cargo, int due) =>
            (int)Math.Max(int.MinValue, Math.Min(int.MaxValue, (long)ship + cargo - due));

        /// <summary>
        /// 10 m over 50 miles at 0.6 gives 300 units.
        /// </summary>
        internal static int TransportUnits(float lengthM, int miles, float perMetre)
        {
            return Round(perMetre * lengthM * miles);
        }

        internal static int TransportFee(float lengthM, int miles, int cargoUnits, float rate, float perMetre)
        {
            // Ship and cargo units are summed before one conversion to coins. 300 units plus 100
            // cargo units (20) at rate 0.5 gives 160.
            return Coins(TransportUnits(lengthM, miles, perMetre) + CargoTransportUnits(cargoUnits), rate);
        }

        /// <summary>
        /// Towing, charged per metre like a normal transport.
        /// </summary>
        internal static int TugFee(float lengthM, int miles, float rate) => Coins(TransportUnits(lengthM, miles, TowPerMetre), rate);

        /// <summary>
        /// The price in that currency times its scale rounded to a tenth, then to a whole unit, at least 1.
        /// </summary>
        internal static int PlatePriceAt(int currency, float scale) =>
            Math.Max(1, (int)Math.Round((decimal)PlatePrice[currency] * Math.Round((decimal)PlateData.CleanScale(scale), 1), MidpointRounding.AwayFromZero));

        /// <summary>
        /// The speed the ship sails at: 0.938 times the square root of its length in feet.
        /// </summary>
        internal static float TransportKnots(float lengthM)
        {
            // Anything under 9.75 m sails as if 100 ft long, at 9.38 knots. A 20 m ship is 65.6
            // ft, about 7.6 knots.
            float lengthFt = lengthM < CarriedBelowMetres ? 100f : lengthM * FeetPerMetre;
            return 0.938f * (float)Math.Sqrt(lengthFt);
        }

        /// <summary>
        /// The share of its own speed a loaded ship keeps.
        /// Nothing carried, or an unknown mass, keeps its speed.
        /// </summary>
        internal static float LoadFactor(float massLb, float cargoLb)
        {
            // A zero or negative mass also returns 1 here, so a bad mass never slows the ship or
            // divides by zero.
            if (massLb <= 0f || cargoLb <= 0f) return 1f;
            // Equal ship and cargo mass gives 0.5^0.37, about 0.77. The 0.5 floor is reached once
            // cargo is about 5.5 times the ship's mass.
            return Math.Max(SlowestLoadFactor, (float)Math.Pow(massLb / (massLb + cargoLb), LoadExponent));
        }

        /// <summary>
        /// Carried ships keep their own speed; the rest slow by their load.
        /// </summary>
        internal static float TransportKnots(float lengthM, float massLb, float cargoLb)
        {
            // Under 9.75 m the load is ignored, matching the fixed 100 ft speed.
            return TransportKnots(lengthM) * (lengthM < CarriedBelowMetres ? 1f : LoadFactor(massLb, cargoLb));
        }

        /// <summary>
        /// The crossing in hours. Zero when the speed is unknown.
        /// </summary>
        internal static double SeaHours(int miles, float knots) => knots > 0f ? (double)miles / knots : 0d;

        /// <summary>
        /// The crossing the interface shows: hours under a day, days from a day up.
        /// </summary>
        internal static string AtSea(double hours)
        {
            if (hours < 24d)
            {
                // Under a day the hours are rounded, not floored, so 23.6 shows "24 hours" rather
                // than "1 day". Anything shorter than an hour shows 1.
                int h = Math.Max(1, (int)Math.Round(hours));

                return h + (h == 1 ? " hour at sea" : " hours at sea");
            }

            // Halves round to even: 36 hours shows 2 days, and 60 hours also shows 2.
            int days = Round((float)(hours / 24d));

            return days + (days == 1 ? " day at sea" : " days at sea");
        }

        /// <summary>
        /// What's left of the crossing: hours rounded up under a day, at least 1; whole days past a day.
        /// </summary>
        internal static string Remaining(double hours)
        {
            if (hours < 24d)
            {
                // Rounded up so a remainder never reads 0: 0.2 hours shows 1 hour.
                int h = Math.Max(1, (int)Math.Ceiling(hours));
                return h + (h == 1 ? " hour" : " hours");
            }

            // Floored, so 47 hours left shows 1 day.
            int days = (int)Math.Floor(hours / 24d);
            return days + (days == 1 ? " day" : " days");
        }
    }
}
