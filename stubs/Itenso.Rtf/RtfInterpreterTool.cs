// Stand-in for the Itenso.Rtf library (not served by NuGet): only the members EULAView.xaml.cs calls.
// Reads RTF text into a flat list of visuals: formatted text runs, special characters and breaks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Itenso.Rtf
{
    /// <summary>
    /// An interpreted RTF document; RtfXmlConverter writes its visuals out.
    /// </summary>
    public interface IRtfDocument
    {
    }
}

namespace Itenso.Rtf.Support
{
    public static class RtfInterpreterTool
    {
        /// <summary>
        /// Interprets RTF text; throws FormatException when the text is not RTF.
        /// </summary>
        public static IRtfDocument BuildDoc(string rtfText)
        {
            return new RtfInterpreter(rtfText).Run();
        }
    }

    /// <summary>
    /// No kind exists for pictures, unlike the library's visual kinds, which include one for
    /// images.
    /// </summary>
    internal enum RtfVisualKind
    {
        Text,
        SpecialChar,
        Break
    }

    /// <summary>
    /// A text run with its format, or a special character or break whose kind is in Text.
    /// </summary>
    internal sealed record RtfVisual(RtfVisualKind Kind, string Text, RtfTextFormat? Format);

    /// <summary>
    /// Colours are 0xRRGGBB; FontSize is in half points as RTF gives it (\fs24 = 12 pt).
    /// </summary>
    internal sealed record RtfTextFormat(string? FontName, int FontSize, int ForegroundColor, int BackgroundColor,
        string Alignment, bool IsBold, bool IsItalic, bool IsUnderline);

    /// <summary>
    /// Only the visuals are kept, with fonts and colours already resolved into each run's format,
    /// unlike the library's document, which also exposes the font table, the colour table and
    /// document information.
    /// </summary>
    internal sealed class RtfDocument : IRtfDocument
    {
        public readonly List<RtfVisual> Visuals = new List<RtfVisual>();
    }

    internal sealed class RtfInterpreter
    {
        enum Destination
        {
            Body,
            FontTable,
            ColorTable,
            Skip
        }

        // Group-scoped state: restored when a group closes. Font -1 = the \deff font, colour index 0 = auto.
        record struct State(Destination Dest, int Font, int FontSize, int Fore, int Back, string Alignment,
            bool Bold, bool Italic, bool Underline, int UnicodeSkip);

        // Destinations whose content is never shown (any group opened with \* is skipped as well).
        static readonly HashSet<string> SkippedDestinations = new HashSet<string>
        {
            "info", "stylesheet", "pict", "object", "fldinst", "header", "headerl", "headerr", "headerf",
            "footer", "footerl", "footerr", "footerf", "footnote", "annotation", "themedata",
            "colorschememapping", "latentstyles", "datastore", "listtable", "listoverridetable", "rsidtbl",
            "xmlnstbl", "generator", "filetbl", "revtbl", "pgdsctbl", "pn", "nonshppict", "shp", "mmathPr"
        };

        static RtfInterpreter()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        readonly string _rtf;
        readonly RtfDocument _document = new RtfDocument();
        readonly Stack<State> _groups = new Stack<State>();
        readonly Dictionary<int, string> _fonts = new Dictionary<int, string>();
        readonly List<int> _colors = new List<int>();
        readonly List<byte> _pendingBytes = new List<byte>();
        readonly StringBuilder _runText = new StringBuilder();
        readonly StringBuilder _fontName = new StringBuilder();
        State _state = new State(Destination.Body, -1, 24, 0, 0, "Left", false, false, false, 1);
        State _runState;
        Encoding _encoding = Encoding.GetEncoding(1252);
        int _defaultFont;
        int _pos;
        int _fallbackToSkip;
        int _tableFont;
        int _red, _green, _blue;
        bool _colorGiven;

        public RtfInterpreter(string rtf)
        {
            _rtf = rtf ?? string.Empty;
        }

        public RtfDocument Run()
        {
            if (!_rtf.TrimStart().StartsWith("{\\rtf", StringComparison.Ordinal))
                throw new FormatException("Not RTF text.");

            while (_pos < _rtf.Length)
            {
                char c = _rtf[_pos++];
                if (c == '\\')
                {
                    ReadControl();
                    continue;
                }

                FlushBytes();
                if (c == '{')
                {
                    _groups.Push(_state);
                    _fallbackToSkip = 0;
                }
                else if (c == '}')
                {
                    _fallbackToSkip = 0;
                    if (_state.Dest == Destination.FontTable)
                        EndFont();
                    if (_groups.Count == 0)
                        break;
                    _state = _groups.Pop();
                    // The outermost group has closed: the document ends here.
                    if (_groups.Count == 0)
                        break;
                }
                else if (c != '\r' && c != '\n')
                {
                    AddText(c.ToString(), true);
                }
            }

            FlushBytes();
            FlushRun();
            return _document;
        }

        void ReadControl()
        {
            if (_pos >= _rtf.Length)
                return;

            char c = _rtf[_pos];
            if (!char.IsAsciiLetter(c))
            {
                _pos++;
                ReadControlSymbol(c);
                return;
            }

            int start = _pos;
            while (_pos < _rtf.Length && char.IsAsciiLetter(_rtf[_pos]))
                _pos++;
            string word = _rtf.Substring(start, _pos - start);

            int? param = null;
            int paramStart = _pos;
            if (_pos < _rtf.Length && _rtf[_pos] == '-')
                _pos++;
            while (_pos < _rtf.Length && char.IsAsciiDigit(_rtf[_pos]))
                _pos++;
            if (_pos > paramStart && int.TryParse(_rtf.AsSpan(paramStart, _pos - paramStart), out int value))
                param = value;
            else
                _pos = paramStart;

            // One space after a control word is its delimiter, not text.
            if (_pos < _rtf.Length && _rtf[_pos] == ' ')
                _pos++;

            FlushBytes();
            ApplyControlWord(word, param);
        }

        void ReadControlSymbol(char c)
        {
            if (c == '\'')
            {
                if (_pos + 2 <= _rtf.Length && byte.TryParse(_rtf.AsSpan(_pos, 2), NumberStyles.HexNumber, null, out byte b))
                {
                    _pos += 2;
                    if (_fallbackToSkip > 0)
                        _fallbackToSkip--;
                    else
                        _pendingBytes.Add(b);
                }
                return;
            }

            FlushBytes();
            switch (c)
            {
                case '\\':
                case '{':
                case '}':
                    AddText(c.ToString(), true);
                    break;
                case '~':
                    AddText("\u00A0", true);
                    break;
                case '_':
                    AddText("\u2011", true);
                    break;
                case '*':
                    _state.Dest = Destination.Skip;
                    break;
                case '\r':
                case '\n':
                    ApplyControlWord("par", null);
                    break;
            }
        }

        void ApplyControlWord(string word, int? param)
        {
            if (word == "bin")
            {
                // Binary data follows: step over it whatever the destination.
                _pos = Math.Min(_rtf.Length, _pos + Math.Max(0, param ?? 0));
                return;
            }

            if (_state.Dest == Destination.Skip)
                return;

            // Pictures (pict) are dropped along with the other listed destinations, unlike the
            // library, which turns them into image visuals.
            if (SkippedDestinations.Contains(word))
            {
                _state.Dest = Destination.Skip;
                return;
            }

            int p = param ?? 0;
            bool on = param != 0;
            // Strike-through, hidden text and superscript or subscript are not tracked here,
            // unlike the library's text format, which records them.
            switch (word)
            {
                case "fonttbl":
                    _state.Dest = Destination.FontTable;
                    break;
                case "colortbl":
                    _state.Dest = Destination.ColorTable;
                    break;
                case "red":
                    _red = p;
                    _colorGiven = true;
                    break;
                case "green":
                    _green = p;
                    _colorGiven = true;
                    break;
                case "blue":
                    _blue = p;
                    _colorGiven = true;
                    break;
                case "ansi":
                    SetCodePage(1252);
                    break;
                case "mac":
                    SetCodePage(10000);
                    break;
                case "pc":
                    SetCodePage(437);
                    break;
                case "pca":
                    SetCodePage(850);
                    break;
                case "ansicpg":
                    SetCodePage(p);
                    break;
                case "deff":
                    _defaultFont = p;
                    break;
                case "f":
                    if (_state.Dest == Destination.FontTable)
                    {
                        EndFont();
                        _tableFont = p;
                    }
                    else
                    {
                        _state.Font = p;
                    }
                    break;
                case "fs":
                    _state.FontSize = param ?? 24;
                    break;
                case "plain":
                    _state = _state with { Font = -1, FontSize = 24, Fore = 0, Back = 0, Bold = false, Italic = false, Underline = false };
                    break;
                case "pard":
                    _state.Alignment = "Left";
                    break;
                case "ql":
                    _state.Alignment = "Left";
                    break;
                case "qc":
                    _state.Alignment = "Center";
                    break;
                case "qr":
                    _state.Alignment = "Right";
                    break;
                case "qj":
                    _state.Alignment = "Justify";
                    break;
                case "b":
                    _state.Bold = on;
                    break;
                case "i":
                    _state.Italic = on;
                    break;
                case "ul":
                case "uld":
                case "uldb":
                case "ulw":
                case "ulth":
                case "uldash":
                case "ulwave":
                    _state.Underline = on;
                    break;
                case "ulnone":
                    _state.Underline = false;
                    break;
                case "cf":
                    _state.Fore = p;
                    break;
                case "cb":
                case "highlight":
                    _state.Back = p;
                    break;
                case "uc":
                    _state.UnicodeSkip = Math.Max(0, p);
                    break;
                case "u":
                    AddText(((char)(p < 0 ? p + 65536 : p)).ToString(), false);
                    _fallbackToSkip = _state.UnicodeSkip;
                    break;
                case "par":
                case "row":
                    AddVisual(RtfVisualKind.Break, "Paragraph");
                    break;
                case "line":
                    AddVisual(RtfVisualKind.Break, "Line");
                    break;
                case "page":
                    AddVisual(RtfVisualKind.Break, "Page");
                    break;
                case "sect":
                    AddVisual(RtfVisualKind.Break, "Section");
                    break;
                case "tab":
                case "cell":
                    AddVisual(RtfVisualKind.SpecialChar, "Tabulator");
                    break;
                case "lquote":
                    AddVisual(RtfVisualKind.SpecialChar, "LeftSingleQuote");
                    break;
                case "rquote":
                    AddVisual(RtfVisualKind.SpecialChar, "RightSingleQuote");
                    break;
                case "ldblquote":
                    AddVisual(RtfVisualKind.SpecialChar, "LeftDoubleQuote");
                    break;
                case "rdblquote":
                    AddVisual(RtfVisualKind.SpecialChar, "RightDoubleQuote");
                    break;
                // Bullets, dashes and the wide spaces become ordinary text here, whereas the
                // library reports them as special-character visuals of their own kinds.
                case "bullet":
                    AddText("\u2022", false);
                    break;
                case "emdash":
                    AddText("\u2014", false);
                    break;
                case "endash":
                    AddText("\u2013", false);
                    break;
                case "emspace":
                case "enspace":
                case "qmspace":
                    AddText(" ", false);
                    break;
            }
        }

        void SetCodePage(int codePage)
        {
            try
            {
                _encoding = Encoding.GetEncoding(codePage);
            }
            catch (Exception)
            {
                // Unknown code pages keep the current encoding.
            }
        }

        /// <summary>
        /// Adds text to the current destination; fallback characters of a preceding \u are dropped
        /// when the text comes straight from the RTF.
        /// </summary>
        void AddText(string text, bool countsAsFallback)
        {
            if (countsAsFallback && _fallbackToSkip > 0)
            {
                _fallbackToSkip--;
                return;
            }

            switch (_state.Dest)
            {
                case Destination.FontTable:
                    if (text == ";")
                        EndFont();
                    else
                        _fontName.Append(text);
                    break;
                case Destination.ColorTable:
                    if (text == ";")
                    {
                        _colors.Add(_colorGiven ? (_red << 16) | (_green << 8) | _blue : -1);
                        _red = _green = _blue = 0;
                        _colorGiven = false;
                    }
                    break;
                case Destination.Body:
                    // A run holds text of one format only.
                    if (_runText.Length > 0 && _runState != _state)
                        FlushRun();
                    if (_runText.Length == 0)
                        _runState = _state;
                    _runText.Append(text);
                    break;
            }
        }

        void FlushBytes()
        {
            if (_pendingBytes.Count == 0)
                return;

            // Decoded together so that double-byte code pages keep their lead and trail bytes paired.
            string text = _encoding.GetString(_pendingBytes.ToArray());
            _pendingBytes.Clear();
            AddText(text, false);
        }

        void EndFont()
        {
            string name = _fontName.ToString().Trim();
            _fontName.Clear();
            if (name.Length > 0)
                _fonts[_tableFont] = name;
        }

        void AddVisual(RtfVisualKind kind, string name)
        {
            if (_state.Dest != Destination.Body)
                return;

            FlushRun();
            _document.Visuals.Add(new RtfVisual(kind, name, null));
        }

        void FlushRun()
        {
            if (_runText.Length == 0)
                return;

            State s = _runState;
            _fonts.TryGetValue(s.Font < 0 ? _defaultFont : s.Font, out string? fontName);
            var format = new RtfTextFormat(fontName, s.FontSize, ColorAt(s.Fore, 0x000000), ColorAt(s.Back, 0xFFFFFF),
                s.Alignment, s.Bold, s.Italic, s.Underline);
            _document.Visuals.Add(new RtfVisual(RtfVisualKind.Text, _runText.ToString(), format));
            _runText.Clear();
        }

        int ColorAt(int index, int auto)
        {
            return index > 0 && index < _colors.Count && _colors[index] >= 0 ? _colors[index] : auto;
        }
    }
}
