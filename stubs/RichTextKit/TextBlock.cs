// Stand-in for the RichTextKit library (not served by NuGet): only the members RichTextDriver.cs calls.
// Lays styled runs out in lines (word wrap at MaxWidth, '\n' ends a paragraph) and paints them with SkiaSharp.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace RichTextKit
{
    /// <summary>
    /// Each style's text is measured and drawn with its one typeface, with no text shaping and no
    /// fallback to other fonts for characters that typeface lacks, unlike RichTextKit, which shapes
    /// runs and falls back to other fonts.
    /// </summary>
    public class TextBlock
    {
        sealed class Paragraph
        {
            public readonly List<(string Text, Style Style)> Runs = new List<(string, Style)>();
            // Style of the '\n' that ended the paragraph; an empty paragraph takes its height from it.
            public Style? EndStyle;
        }

        // Part of a word in one style; IsSpace marks the spaces that follow the word.
        sealed record Piece(string Text, Style Style, SKFont Font, float Width, bool IsSpace);

        sealed class Word
        {
            public readonly List<Piece> Pieces = new List<Piece>();
            public float Width;
            public float SpaceWidth;
        }

        sealed class Line
        {
            public readonly List<(Piece Piece, float X)> Pieces = new List<(Piece, float)>();
            public float Width;
            public float Top;
            public float Baseline;
            public float Bottom;
        }

        // Shared by all blocks; layout may run on the UI thread and on the render thread.
        static readonly ConcurrentDictionary<(string, int, bool), SKTypeface> Typefaces = new ConcurrentDictionary<(string, int, bool), SKTypeface>();

        readonly List<Paragraph> _paragraphs = new List<Paragraph> { new Paragraph() };
        readonly List<Line> _lines = new List<Line>();
        readonly Dictionary<(string, int, bool, float), SKFont> _fonts = new Dictionary<(string, int, bool, float), SKFont>();
        float? _maxWidth;
        float? _maxHeight;
        TextDirection _baseDirection;
        TextAlignment _alignment;
        float _measuredHeight;
        float _measuredWidth;
        bool _dirty = true;

        /// <summary>Width at which lines wrap; null = no wrapping.</summary>
        public float? MaxWidth { get => _maxWidth; set { _maxWidth = value; _dirty = true; } }

        /// <summary>Lines that would end below this are left out; null = no limit.</summary>
        public float? MaxHeight { get => _maxHeight; set { _maxHeight = value; _dirty = true; } }

        /// <summary>
        /// This only picks the side that Auto aligns to; runs are never reordered, unlike
        /// RichTextKit, which lays mixed-direction text out bidirectionally.
        /// </summary>
        public TextDirection BaseDirection { get => _baseDirection; set { _baseDirection = value; _dirty = true; } }

        public TextAlignment Alignment { get => _alignment; set { _alignment = value; _dirty = true; } }

        public float MeasuredHeight
        {
            get
            {
                Layout();
                return _measuredHeight;
            }
        }

        public void Clear()
        {
            _paragraphs.Clear();
            _paragraphs.Add(new Paragraph());
            _dirty = true;
        }

        public void AddText(string text, Style style)
        {
            string[] parts = text.Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i > 0)
                {
                    _paragraphs[^1].EndStyle = style;
                    _paragraphs.Add(new Paragraph());
                }
                if (parts[i].Length > 0)
                    _paragraphs[^1].Runs.Add((parts[i], style));
            }
            _dirty = true;
        }

        /// <summary>
        /// Paints the text with its top-left corner at position.
        /// </summary>
        public void Paint(SKCanvas canvas, SKPoint position)
        {
            Layout();
            float blockWidth = _maxWidth ?? _measuredWidth;
            TextAlignment alignment = _alignment == TextAlignment.Auto
                ? (_baseDirection == TextDirection.RTL ? TextAlignment.Right : TextAlignment.Left)
                : _alignment;

            using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
            foreach (Line line in _lines)
            {
                float offset = alignment switch
                {
                    TextAlignment.Center => (blockWidth - line.Width) / 2,
                    TextAlignment.Right => blockWidth - line.Width,
                    _ => 0
                };

                for (int i = 0; i < line.Pieces.Count; i++)
                {
                    (Piece piece, float x) = line.Pieces[i];
                    // Spaces that end a line are not drawn (nor underlined).
                    if (piece.IsSpace && i == line.Pieces.Count - 1)
                        continue;

                    float left = position.X + offset + x;
                    float baseline = position.Y + line.Baseline;
                    paint.Color = piece.Style.TextColor;
                    canvas.DrawText(piece.Text, left, baseline, piece.Font, paint);

                    if (piece.Style.Underline == UnderlineStyle.Solid)
                    {
                        SKFontMetrics metrics = piece.Font.Metrics;
                        float thickness = metrics.UnderlineThickness is > 0 ? metrics.UnderlineThickness.Value : piece.Font.Size / 16;
                        float under = metrics.UnderlinePosition ?? piece.Font.Size / 10;
                        canvas.DrawRect(left, baseline + under, piece.Width, thickness, paint);
                    }
                }
            }
        }

        void Layout()
        {
            if (!_dirty)
                return;
            _dirty = false;

            foreach (SKFont font in _fonts.Values)
                font.Dispose();
            _fonts.Clear();
            _lines.Clear();

            float y = 0;
            foreach (Paragraph paragraph in _paragraphs)
            {
                if (paragraph.Runs.Count == 0)
                {
                    // An empty paragraph is one empty line; the empty text after a final '\n' adds nothing.
                    if (paragraph.EndStyle != null)
                    {
                        var empty = new Line();
                        y = FinishLine(empty, y, paragraph.EndStyle);
                        _lines.Add(empty);
                    }
                    continue;
                }

                var line = new Line();
                float x = 0;
                foreach (Word word in WrapUnits(paragraph))
                {
                    if (line.Pieces.Count > 0 && _maxWidth != null && x + word.Width > _maxWidth)
                    {
                        y = FinishLine(line, y, null);
                        _lines.Add(line);
                        line = new Line();
                        x = 0;
                    }
                    foreach (Piece piece in word.Pieces)
                    {
                        line.Pieces.Add((piece, x));
                        x += piece.Width;
                    }
                    line.Width = x - word.SpaceWidth;
                }
                y = FinishLine(line, y, null);
                _lines.Add(line);
            }

            if (_maxHeight != null)
                _lines.RemoveAll(l => l.Bottom > _maxHeight);
            _measuredHeight = _lines.Count > 0 ? _lines[^1].Bottom : 0;
            _measuredWidth = _lines.Count > 0 ? _lines.Max(l => l.Width) : 0;
        }

        /// <summary>
        /// Sets the line's vertical metrics from its fonts (or from emptyStyle for an empty line);
        /// returns the y where the next line starts.
        /// </summary>
        float FinishLine(Line line, float top, Style? emptyStyle)
        {
            float above = 0;
            float below = 0;
            IEnumerable<(SKFont Font, float LineHeight)> fonts = emptyStyle != null
                ? new[] { (GetFont(emptyStyle), emptyStyle.LineHeight) }
                : line.Pieces.Select(p => (p.Piece.Font, p.Piece.Style.LineHeight));
            foreach ((SKFont font, float lineHeight) in fonts)
            {
                SKFontMetrics metrics = font.Metrics;
                above = Math.Max(above, -metrics.Ascent * lineHeight);
                below = Math.Max(below, (metrics.Descent + metrics.Leading) * lineHeight);
            }
            line.Top = top;
            line.Baseline = top + above;
            line.Bottom = top + above + below;
            return line.Bottom;
        }

        /// <summary>
        /// Splits a paragraph into words (text up to and including the spaces after it, across
        /// style runs); a word wider than MaxWidth is split into single characters.
        /// </summary>
        IEnumerable<Word> WrapUnits(Paragraph paragraph)
        {
            var words = new List<Word>();
            Word? word = null;
            foreach ((string text, Style style) in paragraph.Runs)
            {
                SKFont font = GetFont(style);
                int i = 0;
                while (i < text.Length)
                {
                    // Break points come only from ASCII spaces, unlike RichTextKit, which follows
                    // the Unicode line-breaking rules, so text joined by hyphens or with no spaces
                    // wraps here only by falling back to single characters.
                    bool isSpace = text[i] == ' ';
                    int j = i;
                    while (j < text.Length && (text[j] == ' ') == isSpace)
                        j++;
                    if (word == null || (!isSpace && word.SpaceWidth > 0))
                    {
                        word = new Word();
                        words.Add(word);
                    }
                    var piece = new Piece(text.Substring(i, j - i), style, font, Measure(font, text.Substring(i, j - i)), isSpace);
                    word.Pieces.Add(piece);
                    if (isSpace)
                        word.SpaceWidth += piece.Width;
                    else
                        word.Width += piece.Width;
                    i = j;
                }
            }

            foreach (Word w in words)
            {
                if (_maxWidth == null || w.Width <= _maxWidth)
                {
                    yield return w;
                    continue;
                }

                Word? last = null;
                foreach (Piece piece in w.Pieces)
                {
                    if (piece.IsSpace)
                    {
                        last ??= new Word();
                        last.Pieces.Add(piece);
                        last.SpaceWidth += piece.Width;
                        continue;
                    }
                    if (last != null)
                        yield return last;
                    last = null;
                    TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(piece.Text);
                    while (elements.MoveNext())
                    {
                        if (last != null)
                            yield return last;
                        string element = elements.GetTextElement();
                        last = new Word();
                        float width = Measure(piece.Font, element);
                        last.Pieces.Add(piece with { Text = element, Width = width });
                        last.Width = width;
                    }
                }
                if (last != null)
                    yield return last;
            }
        }

        SKFont GetFont(Style style)
        {
            var key = (style.FontFamily ?? string.Empty, style.FontWeight, style.FontItalic, style.FontSize);
            if (!_fonts.TryGetValue(key, out SKFont? font))
            {
                SKTypeface typeface = Typefaces.GetOrAdd((key.Item1, key.Item2, key.Item3), k =>
                    SKTypeface.FromFamilyName(k.Item1, k.Item2, (int)SKFontStyleWidth.Normal,
                        k.Item3 ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright) ?? SKTypeface.Default);
                font = new SKFont(typeface, style.FontSize, 1f, 0f) { Subpixel = true };
                _fonts[key] = font;
            }
            return font;
        }

        static float Measure(SKFont font, string text)
        {
            var glyphs = new ushort[font.CountGlyphs(text)];
            font.GetGlyphs(text, glyphs);
            return font.MeasureText(glyphs, null);
        }
    }
}
