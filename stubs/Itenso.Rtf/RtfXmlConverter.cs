// Stand-in for the Itenso.Rtf library (not served by NuGet): only the members EULAView.xaml.cs calls.
// Writes an interpreted document as the XML that RichTextDriver.DoParseXml reads.
using System;
using System.Globalization;
using System.Text;
using System.Xml;
using Itenso.Rtf.Support;

namespace Itenso.Rtf.Converter.Xml
{
    /// <summary>
    /// Writes &lt;rtfVisuals&gt; with one child per visual, in reading order:
    /// rtfVisualText (format: font/name, fontSize in half points, backgroundColor and foregroundColor
    /// as red/green/blue, alignment, isBold, isItalic, isUnderline as True/False; then text),
    /// rtfVisualSpecialChar (charKind) and rtfVisualBreak (breakKind).
    /// </summary>
    public class RtfXmlConverter
    {
        readonly RtfDocument _document;
        readonly XmlWriter _writer;

        public RtfXmlConverter(IRtfDocument rtfDocument, XmlWriter writer)
        {
            // Any other IRtfDocument implementation is rejected here, unlike the library's
            // converter, which reads the document through the interface.
            _document = rtfDocument as RtfDocument ?? throw new ArgumentException("Not a document built by RtfInterpreterTool.", nameof(rtfDocument));
            _writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public void Convert()
        {
            _writer.WriteStartDocument();
            _writer.WriteStartElement("rtfVisuals");
            foreach (RtfVisual visual in _document.Visuals)
            {
                switch (visual.Kind)
                {
                    case RtfVisualKind.Text:
                        WriteText(visual.Text, visual.Format!);
                        break;
                    case RtfVisualKind.SpecialChar:
                        _writer.WriteStartElement("rtfVisualSpecialChar");
                        _writer.WriteElementString("charKind", visual.Text);
                        _writer.WriteEndElement();
                        break;
                    case RtfVisualKind.Break:
                        _writer.WriteStartElement("rtfVisualBreak");
                        _writer.WriteElementString("breakKind", visual.Text);
                        _writer.WriteEndElement();
                        break;
                }
            }
            _writer.WriteEndElement();
            _writer.WriteEndDocument();
        }

        void WriteText(string text, RtfTextFormat format)
        {
            _writer.WriteStartElement("rtfVisualText");
            _writer.WriteStartElement("format");
            if (format.FontName != null)
            {
                _writer.WriteStartElement("font");
                _writer.WriteElementString("name", format.FontName);
                _writer.WriteEndElement();
            }
            _writer.WriteElementString("fontSize", format.FontSize.ToString(CultureInfo.InvariantCulture));
            WriteColor("backgroundColor", format.BackgroundColor);
            WriteColor("foregroundColor", format.ForegroundColor);
            _writer.WriteElementString("alignment", format.Alignment);
            _writer.WriteElementString("isBold", format.IsBold ? "True" : "False");
            _writer.WriteElementString("isItalic", format.IsItalic ? "True" : "False");
            _writer.WriteElementString("isUnderline", format.IsUnderline ? "True" : "False");
            _writer.WriteEndElement();

            // xml:space keeps runs that are only spaces when the reader drops insignificant whitespace.
            _writer.WriteStartElement("text");
            _writer.WriteAttributeString("xml", "space", null, "preserve");
            _writer.WriteString(XmlSafe(text));
            _writer.WriteEndElement();
            _writer.WriteEndElement();
        }

        void WriteColor(string name, int rgb)
        {
            _writer.WriteStartElement(name);
            _writer.WriteElementString("red", ((rgb >> 16) & 0xFF).ToString(CultureInfo.InvariantCulture));
            _writer.WriteElementString("green", ((rgb >> 8) & 0xFF).ToString(CultureInfo.InvariantCulture));
            _writer.WriteElementString("blue", (rgb & 0xFF).ToString(CultureInfo.InvariantCulture));
            _writer.WriteEndElement();
        }

        /// <summary>
        /// Drops characters XML cannot hold (control characters, unpaired surrogates).
        /// </summary>
        static string XmlSafe(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    sb.Append(c).Append(text[++i]);
                else if (XmlConvert.IsXmlChar(c))
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
