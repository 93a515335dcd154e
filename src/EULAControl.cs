using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Rendering;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Platform;
using SkiaSharp;
using RichTextKit;

namespace PelreRel
{
  public class EULAControl : Control
  {
    public RichTextDriver RichTextDriver;
    public string         xml = string.Empty;

    public EULAControl()
    {
      // Keeps drawing inside the control's bounds so the rich text cannot paint past its edges.
      ClipToBounds = true;
    }
  }
}
