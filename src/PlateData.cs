/*
 * Holds the fixed catalogue behind name plates: lettering sizes, the plate scale table, the six
 * styles and the fonts. Saved records keep only a style key, a font asset name and a float scale,
 * and the lookups here turn those back into catalogue entries. Unknown keys and fonts fall back to
 * the first entry, and odd scales snap to the nearest table value, so a bad saved value still
 * gives a usable plate. StyleOfPrefab alone returns null, which lets the bundle loader skip
 * prefabs that aren't plates.
 */
using System;
using System.Globalization;

namespace ShipwrightAndTransport
{
    // One lettering a plate can be engraved in.
    internal sealed class PlateFont
    {
        internal string Button;       // the name on the button
        internal string Asset;        // the bundled font, no extension
        internal float StrokeWeight;  // applied when the font is painted
        internal float LabelScale = 1f; // how big this font renders on a label versus the default
    }

    internal static class PlateData
    {
        /// <summary>
        /// Range and default of the lettering size a record carries; this is separate from the
        /// plate's own scale below.
        /// </summary>
        internal const int MinSize = 1;
        internal const int MaxSize = 24;
        internal const int DefaultSize = 10;

        // The plate sizes, smallest to largest.
        internal static readonly float[] Scales = { 0.8f, 0.9f, 1f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 2f, 2.5f, 3f, 3.5f, 4f, 4.5f, 5f };
        /// <summary>
        /// Also the fallback ScaleStep returns for NaN, zero or negative input, and the first
        /// candidate it compares against.
        /// </summary>
        internal const int DefaultScaleStep = 2; // scale 1

        internal static int ScaleStep(float scale)
        {
            // NaN would fail every comparison below, so it is caught here along with non-positive
            // values.
            if (float.IsNaN(scale) || scale <= 0f) return DefaultScaleStep;
            int nearest = DefaultScaleStep;
            for (int i = 0; i < Scales.Length; i++)
                if (Math.Abs(Scales[i] - scale) < Math.Abs(Scales[nearest] - scale)) nearest = i;
            return nearest;
        }

        // nearest value, so a non-catalogue scale rounds to the closest catalogue value
        internal static float CleanScale(float scale) => Scales[ScaleStep(scale)];

        /// <summary>
        /// The format drops a trailing zero, so 2 prints as "2" and 1.5 as "1.5".
        /// </summary>
        internal static string ScaleText(float scale)
            => CleanScale(scale).ToString("0.#", CultureInfo.InvariantCulture);

        internal static string SizeText(PlateStyle style, float scale, string times = " × ")
        {
            float clean = CleanScale(scale);
            // Uses the snapped scale, so the text matches the plate that is built. For example,
            // Aestrin Brass Anchor at scale 2 reads "1.85 × 0.68 m".
            return (style.Width * clean).ToString("0.00", CultureInfo.InvariantCulture) + times
                   + (style.Height * clean).ToString("0.00", CultureInfo.InvariantCulture) + " m";
        }

        // The styles, in this order.
        internal static readonly PlateStyle[] Styles =
        {
            new PlateStyle
            {
                // PlateRegions.SoldAt returns positions in this array, and PlateBundle.Loaded
                // counts one prefab per entry. Each PrefabIndex must therefore be distinct and
                // present in the bundle.
                Key = "alankh", Region = 0, Title = "Al'Ankh Copper Star",
                PrefabIndex = 650, FaceSlot = 0, Ornaments = true,
                CanvasWidth = 1800, CanvasHeight = 420, BasePixels = 185,
                BoxX = 185.1f, BoxY = 43.3f, BoxWidth = 1429.8f, BoxHeight = 333.3f,
                Width = 0.8f, Height = 0.1867f, CameraDistance = 1.28f, LookY = 0f
            },
            new PlateStyle
            {
                Key = "alankh_rope", Region = 0, Title = "Al'Ankh Rope Plaque",
                PrefabIndex = 653, FaceSlot = 0, Ornaments = true,
                CanvasWidth = 1600, CanvasHeight = 800, BasePixels = 150,
                BoxX = 179.5f, BoxY = 116.7f, BoxWidth = 1240.9f, BoxHeight = 566.7f,
                EllipseX = 583.2f, EllipseY = 255f,
                Width = 0.6343f, Height = 0.3343f, CameraDistance = 1.03f, LookY = 0f
            },
            new PlateStyle
            {
                Key = "aestrin", Region = 2, Title = "Aestrin Brass Anchor",
                PrefabIndex = 651, FaceSlot = 0, Ornaments = false,
                CanvasWidth = 1928, CanvasHeight = 711, BasePixels = 200,
                BoxX = 77.9f, BoxY = 260.1f, BoxWidth = 1772.3f, BoxHeight = 360f,
                LettersSlot = 4, LettersRect = new[] { 41, 224, 1846, 433 },
                Width = 0.9273f, Height = 0.3391f, CameraDistance = 1.48f, LookY = 0f
            },
            new PlateStyle
            {
                Key = "aestrin_quarter", Region = 2, Title = "Aestrin Quarter Board",
                PrefabIndex = 654, FaceSlot = 0, Ornaments = true,
                CanvasWidth = 2200, CanvasHeight = 600, BasePixels = 150,
                BoxX = 384f, BoxY = 160f, BoxWidth = 1431.9f, BoxHeight = 280f,
                Width = 1.085f, Height = 0.226f, CameraDistance = 1.64f, LookY = 0f
            },
            new PlateStyle
            {
                Key = "emerald", Region = 1, Title = "Emerald Lacquered Red",
                PrefabIndex = 652, FaceSlot = 0, Ornaments = true,
                CanvasWidth = 1660, CanvasHeight = 388, BasePixels = 170,
                BoxX = 233.2f, BoxY = 39.9f, BoxWidth = 1193.6f, BoxHeight = 297.8f,
                LettersSlot = 3, LettersRect = new[] { 203, 10, 1254, 358 },
                Width = 0.86f, Height = 0.2752f, CameraDistance = 1.37f, LookY = 0f
            },
            new PlateStyle
            {
                Key = "emerald_torii", Region = 1, Title = "Emerald Torii",
                PrefabIndex = 655, FaceSlot = 2, Ornaments = false,
                CanvasWidth = 1100, CanvasHeight = 440, BasePixels = 130,
                BoxX = 43.6f, BoxY = 87.2f, BoxWidth = 1012.8f, BoxHeight = 244.4f,
                Width = 0.9045f, Height = 0.4277f, CameraDistance = 1.45f, LookY = 0.025f
            }
        };

        // The fonts a plate can be engraved in.
        internal static readonly PlateFont[] Fonts =
        {
            new PlateFont { Button = "Immortal",             Asset = "IMMORTAL",          StrokeWeight = 1f,   LabelScale = 1.0f },
            new PlateFont { Button = "Architects Daughter",  Asset = "ArchitectsDaughter", StrokeWeight = 0.55f, LabelScale = 0.74f },
            new PlateFont { Button = "Kaushan Script",       Asset = "KaushanScript-Regular", StrokeWeight = 0.8f, LabelScale = 0.90f },
            new PlateFont { Button = "Callimundial",         Asset = "Callimundial",      StrokeWeight = 0.8f, LabelScale = 0.95f },
            new PlateFont { Button = "Polo",                 Asset = "Polo-SemiBold",      StrokeWeight = 0.85f, LabelScale = 1.0f },
            new PlateFont { Button = "Alex Brush",           Asset = "AlexBrush-Regular", StrokeWeight = 0.4f,  LabelScale = 1.2f }
        };

        /// <summary>
        /// Falls back to the first style instead of null, so a record with an unknown key still
        /// dresses and sizes a plate.
        /// </summary>
        internal static PlateStyle Style(string key)
        {
            foreach (PlateStyle style in Styles) if (style.Key == key) return style;
            return Styles[0];
        }

        /// <summary>
        /// Null means the index isn't a plate. PlateBundle.Load skips such prefabs, and PlateItem
        /// then falls back to the record's style.
        /// </summary>
        internal static PlateStyle StyleOfPrefab(int prefabIndex)
        {
            foreach (PlateStyle style in Styles) if (style.PrefabIndex == prefabIndex) return style;
            return null;
        }

        /// <summary>
        /// Matches on the asset name saved in a record, not the button text. An unknown name gets
        /// the first font.
        /// </summary>
        internal static PlateFont Font(string asset)
        {
            foreach (PlateFont font in Fonts) if (font.Asset == asset) return font;
            return Fonts[0];
        }
    }
}
