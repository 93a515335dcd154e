// Stand-in for the RichTextKit library (not served by NuGet): only the members RichTextDriver.cs calls.
using SkiaSharp;

namespace RichTextKit
{
    public enum TextDirection
    {
        LTR,
        RTL
    }

    /// <summary>
    /// Auto aligns to the start side of the block's base direction.
    /// </summary>
    public enum TextAlignment
    {
        Auto,
        Left,
        Center,
        Right
    }

    public enum UnderlineStyle
    {
        None,
        Solid
    }

    /// <summary>
    /// The look of a run of text. A null FontFamily means the system's default typeface.
    /// </summary>
    public class Style
    {
        public string? FontFamily { get; set; }
        public float FontSize { get; set; } = 16;
        /// <summary>Multiplier of the font's own line spacing.</summary>
        public float LineHeight { get; set; } = 1f;
        public SKColor TextColor { get; set; } = SKColors.Black;
        public int FontWeight { get; set; } = 400;
        public bool FontItalic { get; set; }
        public UnderlineStyle Underline { get; set; }
    }
}
