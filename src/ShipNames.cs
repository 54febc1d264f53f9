using System;
using System.Text;

namespace ShipwrightAndTransport
{
    /// <summary>
    /// Typed names: rules and meaning. Pure, nothing here touches Unity or the ship list.
    ///
    /// A ship's name is the class's type name (for example "twin sail yacht") followed by a
    /// number, one counter per type, never reused. You may type a name of your own; if you do not,
    /// the type name keeps counting and another ship of the same kind cannot take the number left
    /// by one you renamed.
    ///
    /// Typed names live in their own table in Shipwright's save data, keyed by save index.
    /// </summary>
    internal static class ShipNames
    {
        /// <summary>The builder's place name is 16 characters.</summary>
        internal const int MaxLength = 16;

        internal static bool Allowed(char c)
        {
            // Only ASCII letters and digits count as letters here; an accented letter or any other
            // character is dropped by Clean.
            return c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9'
                || c == ' ' || c == '\'' || c == '-' || c == '.' || c == '&';
        }

        /// <summary>Only the characters the builder's own fields allow, at most 16, edges trimmed.</summary>
        internal static string Clean(string typed)
        {
            if (string.IsNullOrEmpty(typed)) return "";
            StringBuilder s = new StringBuilder();
            foreach (char c in typed)
                if (Allowed(c) && s.Length < MaxLength) s.Append(c);
            // Trimming comes after the cut, so the result can be shorter than 16, and a name of
            // only spaces becomes "", which SetTyped treats as clearing.
            return s.ToString().Trim();
        }

        /// <summary>The number a ship is given when you type no name of your own.</summary>
        internal static string Default(string type, int number) { return type + " #" + number.ToString(); }

        /// <summary>What you typed for a save index, or "" if you typed nothing.</summary>
        internal static string Typed(ShipwrightSave save, int index)
        {
            if (save?.names != null)
                foreach (ShipName n in save.names)
                    if (n.saveIndex == index) return n.typed ?? "";
            return "";
        }

        /// <summary>The name a player sees: what you typed, else the type and its number.</summary>
        internal static string Display(ShipwrightSave save, int index, string type, int number)
        {
            string t = Typed(save, index);
            return t.Length > 0 ? t : Default(type, number);
        }

        /// <summary>Store what you typed for a save index; empty clears it.</summary>
        internal static void SetTyped(ShipwrightSave save, int index, string typed)
        {
            string clean = Clean(typed);
            // Removing before adding keeps at most one typed name per save index.
            save.names.RemoveAll(n => n.saveIndex == index);
            if (clean.Length > 0) save.names.Add(new ShipName { saveIndex = index, typed = clean });
        }

        /// <summary>What the next build of a type would be number, without taking it.</summary>
        internal static int PeekNumber(ShipwrightSave save, string type)
        {
            TypeCounter c = save.typeNumbers.Find(x => x.type == type);
            // Agrees with NextNumber without changing the save: no counter, or a last below 1,
            // gives 2; a last of 5 gives 6.
            int last = c != null && c.last >= 1 ? c.last : 1;
            return last + 1;
        }

        /// <summary>The next number of a type. Numbers are never handed out twice.</summary>
        internal static int NextNumber(ShipwrightSave save, string type)
        {
            TypeCounter c = save.typeNumbers.Find(x => x.type == type);
            if (c == null) { c = new TypeCounter { type = type, last = 1 }; save.typeNumbers.Add(c); }
            if (c.last < 1) c.last = 1;   // old data never hands out 0 or takes a number #1 could use
            // Pre-increment, so the stored last is always the number just handed out.
            return ++c.last;
        }
    }
}
