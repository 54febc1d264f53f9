// Stand-in for the Unity engine's fonts and TextMesh: plain metrics derived from the size.
namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's fonts and TextMesh, with glyph metrics computed from the requested size.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextAlignment { Left, Center, Right }

    public struct CharacterInfo
    {
        public int advance { get; set; }
        public int minX { get; set; }
        public int maxX { get; set; }
        public int minY { get; set; }
        public int maxY { get; set; }
        public Vector2 uvBottomLeft { get; set; }
        public Vector2 uvBottomRight { get; set; }
        public Vector2 uvTopLeft { get; set; }
        public Vector2 uvTopRight { get; set; }
    }

    public sealed class Font : Object
    {
        Material mat;
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; internal set; }
        public Material material { get => mat ? mat : mat = new Material(Shader.Find("GUI/Text Shader")) { name = "Font Material", isAsset = isAsset }; set => mat = value; }

        public bool HasCharacter(char c) => c >= ' ' && !char.IsControl(c) && !char.IsSurrogate(c);
        /// <summary>
        /// Requests do nothing here, and GetCharacterInfo answers for any printable character,
        /// whereas Unity returns false for characters not yet placed in the font texture.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size) { }
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size) => GetCharacterInfo(ch, out info, size, FontStyle.Normal);

        // Every printable character: advance 0.6 of the size, ink 0.7 high above the baseline (descenders 0.2 below).
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size, FontStyle style)
        {
            info = default;
            if (!HasCharacter(ch)) return false;
            int s = size > 0 ? size : fontSize > 0 ? fontSize : 16;
            int advance = Mathf.RoundToInt(s * (style == FontStyle.Bold || style == FontStyle.BoldAndItalic ? 0.65f : 0.6f));
            int side = Mathf.RoundToInt(s * 0.05f);
            bool blank = char.IsWhiteSpace(ch);
            info = new CharacterInfo
            {
                advance = advance,
                minX = blank ? 0 : side, maxX = blank ? 0 : advance - side,
                minY = blank || "gjpqy,;".IndexOf(ch) < 0 ? 0 : -Mathf.RoundToInt(s * 0.2f), maxY = blank ? 0 : Mathf.RoundToInt(s * 0.7f),
                uvBottomLeft = new Vector2(0, 0), uvBottomRight = new Vector2(1, 0), uvTopLeft = new Vector2(0, 1), uvTopRight = new Vector2(1, 1),
            };
            return true;
        }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; } = TextAnchor.UpperLeft;
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public FontStyle fontStyle { get; set; }
    }
}
