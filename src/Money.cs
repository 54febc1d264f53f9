using UnityEngine;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// The four currencies by their index, each with its starting exchange.
    /// </summary>
    internal static class Money
    {
        /// <summary>
        /// The game's own names and shortenings, in the game's own order.
        /// </summary>
        internal static readonly string[] Names = { "Al'Ankh Lions", "Emerald Dragons", "Aestrin Crowns", "Gold Lions" };

        /// <summary>
        /// Shares its index with Names, StartingRates and Fees.PlatePrice.
        /// </summary>
        internal static readonly string[] Short = { "Lions", "Dragons", "Crowns", "Gold" };

        /// <summary>
        /// Used only when the market or its price for that index is missing. An index outside 0..3
        /// throws here.
        /// </summary>
        internal static readonly float[] StartingRates = { 0.22f, 1.9f, 0.5f, 0.006f };

        internal static float Rate(int currency)
        {
            CurrencyMarket market = CurrencyMarket.instance;

            return market != null && market.currentPrices != null && currency >= 0 && currency < market.currentPrices.Length
                ? market.currentPrices[currency]
                : StartingRates[currency];
        }

        /// <summary>
        /// A whole number in the invariant culture.
        /// </summary>
        internal static string Amount(int amount) => amount.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Takes the money, logging it as a payment. Returns false when the player can't pay.
        /// </summary>
        internal static bool Pay(int currency, int amount)
        {
            // A negative amount is refused. Zero passes and logs a zero payment.
            if (amount < 0 || PlayerGold.currency == null) return false;

            // The balance is checked first, so paying never leaves it below zero.
            if (PlayerGold.currency[currency] < amount)
            {
                Notify.Show("Not enough money.");

                return false;
            }

            PlayerGold.currency[currency] -= amount;

            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();

            // Logged negative under ShipPurchases, the same category Receive and Refund use.
            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(-amount, TransactionCategory.ShipPurchases);

            return true;
        }

        internal static void Receive(int currency, int amount)
        {
            // Zero or negative is ignored, so a failed calculation never takes money through here.
            if (amount <= 0 || PlayerGold.currency == null) return;

            PlayerGold.currency[currency] += amount;

            if (UISoundPlayer.instance) UISoundPlayer.instance.PlayGoldSound();

            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(amount, TransactionCategory.ShipPurchases);
        }

        /// <summary>
        /// Putting money back when a charge has to be undone, without the coin sound.
        /// </summary>
        internal static void Refund(int currency, int amount)
        {
            // Same guard as Receive; only the coin sound is left out.
            if (amount <= 0 || PlayerGold.currency == null) return;

            PlayerGold.currency[currency] += amount;

            if (DayLogs.instance) DayLogs.instance.dayLogs[currency].LogTransaction(amount, TransactionCategory.ShipPurchases);
        }
    }
}
