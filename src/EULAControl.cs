/*
 * Hosts a RichTextDriver and hands its drawing to the renderer as a custom draw operation sized to
 * the control; nothing is drawn until a driver is assigned.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Platform;
using SkiaSharp;

namespace PelreRel
{
  public class EULAControl : Control
  {
    public RichTextDriver RichTextDriver;
    public string         xml = string.Empty;

    public EULAControl()
    {
      // Keeps the driver's canvas clear and text painting inside the control's area.
      ClipToBounds = true;
    }

    public override void Render(DrawingContext context)
    {
      // The driver assigned by EULAView draws the agreement across the control's current width.
      if (RichTextDriver != null)
      {
        // Bounds are refreshed on every render, so the driver's next layout uses the control's
        // size at that moment.
        RichTextDriver.Bounds = new Rect(0, 0, Bounds.Width, Bounds.Height);
        context.Custom(RichTextDriver);
      }
    }
  }
}
