/*
 * Lays out and paints agreement text from an XML document using RichTextKit on a Skia canvas
 * leased from Avalonia. Render clears the area to a dark colour and calls Parse, which resets the
 * TextBlock to the current Bounds width and rebuilds it through DoParseXml, then paints it offset
 * by 10 pixels. DoParseXml walks the siblings under the first rtfVisuals element in document
 * order, adding styled text runs, substituted special characters and paragraph breaks.
 * MeasuredHeight keeps the height of the last layout.
 */
using Avalonia;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Platform;
using Avalonia.Skia;
using SkiaSharp;
using RichTextKit;
using System.Runtime.InteropServices;
using System.Xml;

namespace PelreRel
{
  public class RichTextDriver : ICustomDrawOperation
  {
    /// <summary>
    /// Scale multiplies only the default 18-point size used for special characters and breaks;
    /// styled text runs are not scaled.
    /// </summary>
    public float Scale = 1f;
    public TextDirection BaseDirection;
    public TextAlignment TextAlignment;
    float _measuredHeight;

    string _xml = string.Empty;
    TextBlock _textBlock = new TextBlock();
    public Rect Bounds { get; set; }
    public float MeasuredHeight { get { return _measuredHeight; } }

    public RichTextDriver(string xml, Rect bounds)
    {
      _xml = xml;
      Bounds = bounds;
    }

    public void Parse()
    {
      // Reserves 10 pixels each side to match the paint offset: a 600-wide control wraps at 580
      // and text spans x 10 to 590.
      float?   maxWidth = (float)Bounds.Width - 20;

      _textBlock.Clear();
      _textBlock.MaxWidth = maxWidth;
      // No height limit, so the whole text is laid out and MeasuredHeight reports its full height.
      _textBlock.MaxHeight = null;
      _textBlock.BaseDirection = BaseDirection;
      _textBlock.Alignment = TextAlignment;

      DoParseXml(_xml);
      _measuredHeight = _textBlock.MeasuredHeight;
    }

    public void Dispose()
    {
      // No-op
    }

    public bool Equals(ICustomDrawOperation? other)
    {
      return false;
    }

    public bool HitTest(Point p)
    {
      return false;
    }

    public void Render(Avalonia.Media.ImmediateDrawingContext context)
    {
      var leaseFeature = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();

      // Without a Skia lease nothing is drawn, and no layout happens either.
      if (leaseFeature != null)
      {
        using var lease = leaseFeature.Lease();
        var canvas = lease.SkCanvas;

        canvas.Save();
        canvas.Clear(new SKColor(27, 29, 35, 255));


        // Layout is rebuilt on every frame, which re-reads the XML and picks up any width change.
        Parse();

        _textBlock.Paint(canvas, new SKPoint(10, 10));
        canvas.Restore();
      }
    }

    void DoParseXml(string xml)
    {
      XmlDocument doc = new XmlDocument();

      doc.LoadXml(xml);
      XmlNodeList rtf = doc.GetElementsByTagName("rtfVisuals");
      // An XML document with no rtfVisuals element leaves the block empty, giving a measured
      // height for empty content.
      if (rtf.Count == 0) return;
      XmlNode node = rtf.Item(0).FirstChild;

      string defaultFont = "Segoe UI";
      // macOS uses a different default family; every other platform uses Segoe UI.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) defaultFont = "Helvetica Neue";

      Style normalTextStyle = new RichTextKit.Style
      {
        FontFamily = defaultFont,
        FontSize = 18 * Scale,
        LineHeight = 1f
      };

      while (node != null)
      {
        if (node.Name == "rtfVisualText")
        {

          string stringText = ""; 
          // Each run starts from a fresh style rather than normalTextStyle, so anything the format
          // omits falls back to RichTextKit defaults.
          Style runStyle = new();

          var text = node.SelectSingleNode(".//text");
          if (text != null)
          {
            stringText += text.InnerText;
            var format = node.SelectSingleNode(".//format");
            if (format != null)
            {
              var fontSizeNode = format.SelectSingleNode(".//fontSize");
              // Each size is reduced by 4, so 22 becomes 18; a format without a fontSize child
              // throws here.
              runStyle.FontSize = float.Parse(fontSizeNode.InnerText) - 4;


              var bcnode = format.SelectSingleNode(".//backgroundColor");
              if (bcnode != null)
              {
                var red = bcnode.SelectSingleNode(".//red").InnerText;
                var green = bcnode.SelectSingleNode(".//green").InnerText;
                var blue = bcnode.SelectSingleNode(".//blue").InnerText;
              }

              var fcnode = format.SelectSingleNode(".//foregroundColor");
              if (fcnode != null)
              {
                var red = fcnode.SelectSingleNode(".//red").InnerText;
                var green = fcnode.SelectSingleNode(".//green").InnerText;
                var blue = fcnode.SelectSingleNode(".//blue").InnerText;

                runStyle.TextColor = new(byte.Parse(red), byte.Parse(green), byte.Parse(blue));
                runStyle.TextColor = new((uint)SKColors.White);
              }

              var alignment = format.SelectSingleNode(".//alignment").InnerText;


              // Flags are compared with the exact string "True"; any other text, such as "true",
              // leaves the default.
              if (format.SelectSingleNode(".//isBold").InnerText == "True") runStyle.FontWeight = 700;
              if (format.SelectSingleNode(".//isItalic").InnerText == "True") runStyle.FontItalic = true;
              if (format.SelectSingleNode(".//isUnderline").InnerText == "True") runStyle.Underline = UnderlineStyle.Solid;
            }

            var fontnode = node.SelectSingleNode(".//font");
            if (fontnode != null)
            {
              runStyle.FontFamily = fontnode.SelectSingleNode(".//name").InnerText;
            }

            _textBlock.AddText(stringText, runStyle);
          }
        }
        else if (node.Name == "rtfVisualSpecialChar")
        {
          var kind = node.SelectSingleNode(".//charKind");
          if (kind != null)
          {
            // Typographic quotes are reduced to plain ASCII quotes, and a tab becomes four spaces;
            // other kinds add nothing.
            if ((kind.InnerText == "LeftDoubleQuote") || (kind.InnerText == "RightDoubleQuote"))
              _textBlock.AddText("\"", normalTextStyle);
            else if (kind.InnerText == "RightSingleQuote")
              _textBlock.AddText("'", normalTextStyle);
            else if (kind.InnerText == "Tabulator") 
              _textBlock.AddText("    ", normalTextStyle);
          }
        }
        else if (node.Name == "rtfVisualBreak")
        {
          var breakKind = node.SelectSingleNode(".//breakKind");
          // Only paragraph breaks produce a newline; other break kinds are ignored.
          if (breakKind != null && breakKind.InnerText == "Paragraph")
            _textBlock.AddText("\n", normalTextStyle);
        }
        node = node.NextSibling;
      }
    }
  }
}
