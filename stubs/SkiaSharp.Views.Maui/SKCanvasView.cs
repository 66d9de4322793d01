// Stand-in for SKCanvasView of the SkiaSharp.Views.Maui.Controls package, which is not served for
// the Linux check build. Only the members CropCanvasView calls; the Windows build takes the real one.
using SkiaSharp.Views.Maui;

namespace SkiaSharp.Views.Maui.Controls;

public class SKCanvasView : View, ISKCanvasView
{
    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    public event EventHandler<SKTouchEventArgs>? Touch;

    public bool EnableTouchEvents { get; set; }

    /// <summary>Draws at once: a surface of the view's size in pixels, handed to PaintSurface.</summary>
    public void InvalidateSurface()
    {
        var info = new SKImageInfo(Math.Max(1, (int)Width), Math.Max(1, (int)Height));
        using var surface = SKSurface.Create(info);
        OnPaintSurface(new SKPaintSurfaceEventArgs(surface, info));
    }

    protected virtual void OnPaintSurface(SKPaintSurfaceEventArgs e) => PaintSurface?.Invoke(this, e);

    protected virtual void OnTouch(SKTouchEventArgs e) => Touch?.Invoke(this, e);

    void ISKCanvasView.OnTouch(SKTouchEventArgs e)
    {
        if (EnableTouchEvents) OnTouch(e);
    }
}
