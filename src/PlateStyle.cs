namespace ShipwrightAndTransport
{
    // One plate style: what the prefab's face is, where the text goes, and the plate's size.
    internal sealed class PlateStyle
    {
        /// <summary>
        /// Stored in records; a key that no style has falls back to the first style.
        /// </summary>
        internal string Key;          // the style's name across the mod
        internal string Title;        // the button on the shop
        internal int Region;          // 0 Al'Ankh, 1 Emerald, 2 Aestrin
        /// <summary>
        /// Also the style's index in the game's prefab directory, so each style needs its own.
        /// </summary>
        internal int PrefabIndex;     // 650..655
        internal int FaceSlot;        // the text face's slot in the renderer's materials
        internal int CanvasWidth;
        internal int CanvasHeight;
        internal int BasePixels;

        // The text box, in the canvas's pixels from its top-left corner.
        internal float BoxX, BoxY, BoxWidth, BoxHeight;

        // Elliptic border only (0 and 0 elsewhere).
        internal float EllipseX, EllipseY;

        internal bool Ornaments;      // whether the style has an ornament mask

        // The slot and rectangle of the game's own letters, on the styles that have them.
        internal int LettersSlot = -1;
        internal int[] LettersRect;
        /// <summary>
        /// Needs both the slot and the rectangle to be set.
        /// </summary>
        internal bool BrassLetters => LettersSlot >= 0 && LettersRect != null;

        // The plate's size in metres at scale 1, and the distance and height a camera views it from.
        internal float Width, Height, CameraDistance, LookY;
    }
}
