using System.Collections.Generic;
using UnityEngine;

namespace ShipwrightAndTransport
{
    // Every line Shipwright shows the player: at most MaxLines lines of at most MaxLineLength characters.
    internal static class Notify
    {
        internal const int MaxLineLength = 29;
        internal const int MaxLines = 3;
        internal static bool Fits(string text)
        {
            // Null or empty text counts as fitting.
            if (string.IsNullOrEmpty(text)) return true;
            string[] lines = text.Split('\n');
            if (lines.Length > MaxLines) return false;
            foreach (string line in lines) if (line.Length > MaxLineLength) return false;
            return true;
        }

        // Word wrap: lines of at most MaxLineLength; after two breaks the rest stays on the last line.
        // Text that already holds a line break is left as it is.
        internal static string Wrap(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('\n') >= 0) return text;
            var lines = new List<string>();
            string current = "";
            foreach (string word in text.Split(' '))
            {
                // Repeated spaces give empty words, which are skipped.
                if (word.Length == 0) continue;
                // Breaks happen only while fewer than two lines are done, so the third line takes
                // all the rest and may pass MaxLineLength. A single word longer than the limit
                // also keeps its full length.
                if (current.Length > 0 && current.Length + 1 + word.Length > MaxLineLength && lines.Count < 2)
                { lines.Add(current); current = word; }
                else current = current.Length == 0 ? word : current + " " + word;
            }
            lines.Add(current);
            return string.Join("\n", lines.ToArray());
        }

        // seconds at or below 0 keeps the game's own duration (one scroll).
        internal static void Show(string text, float seconds = 0f)
        {
            // Text that does not fit is still shown, and is only logged.
            if (!Fits(text)) Log.Warn("Notification too long for the scroll: \"" + text.Replace("\n", " / ") + "\"");
            // With no notification UI the text is dropped, whether it came from the queue or not.
            if (!NotificationUi.instance) return;
            if (seconds > 0f) NotificationUi.instance.ShowNotification(text, seconds);
            else NotificationUi.instance.ShowNotification(text);
        }

        // Queued notices show one at a time, Seconds apart. Tick runs from the mod's Update.
        internal const float Seconds = 3f;
        private static readonly Queue<string> waiting = new Queue<string>();
        private static float nextAt;

        internal static void Later(string text) { waiting.Enqueue(text); Tick(); }

        internal static void Tick()
        {
            // nextAt starts at 0, so the first notice shows at once.
            if (waiting.Count == 0 || Time.time < nextAt) return;
            Show(waiting.Dequeue());
            nextAt = Time.time + Seconds;
        }
    }
}
