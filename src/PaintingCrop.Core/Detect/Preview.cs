using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PaintingCrop.Core.Detect;

/// <summary>Downscaled preview for detection. Scale maps preview coords back to full resolution.</summary>
public sealed class Preview
{
    public Image<Rgba32> Image { get; }
    /// <summary>Preview width = FullWidth x Scale. Less than 1 means downscaled.</summary>
    public double Scale { get; }
    public int FullWidth { get; }
    public int FullHeight { get; }

    public Preview(Image<Rgba32> image, double scale, int fullWidth, int fullHeight)
    {
        Image = image;
        Scale = scale;
        FullWidth = fullWidth;
        FullHeight = fullHeight;
    }

    /// <summary>
    /// Divides by Scale. At scale 0.4, the preview point (100, 50) maps to (250, 125).
    /// </summary>
    public PointD ToFull(PointD preview) => new(preview.X / Scale, preview.Y / Scale);
    public PointD ToPreview(PointD full) => new(full.X * Scale, full.Y * Scale);
    public Quad ToFull(Quad preview) => preview.Map(ToFull);

    /// <summary>Full-resolution mask made by upscaling a preview mask with nearest-neighbor sampling.</summary>
    public Mask2D ToFullMask(Mask2D previewMask)
    {
        var full = new Mask2D(FullWidth, FullHeight);
        for (var y = 0; y < FullHeight; y++)
        {
            // Clamped because rounding at the last row or column can land one past the preview
            // edge.
            var py = Math.Clamp((int)Math.Round(y * Scale), 0, previewMask.Height - 1);
            for (var x = 0; x < FullWidth; x++)
            {
                var px = Math.Clamp((int)Math.Round(x * Scale), 0, previewMask.Width - 1);
                full[x, y] = previewMask[px, py];
            }
        }
        return full;
    }
}

/// <summary>Decide whether to preview-downscale and make the preview image.</summary>
public static class PreviewScaler
{
    /// <summary>Cap the long edge so flood fill and median sampling stay fast.</summary>
    public const int DefaultLongEdge = 1600;

    public static Preview Make(Image<Rgba32> full, int longEdge = DefaultLongEdge)
    {
        var dim = Math.Max(full.Width, full.Height);
        // Cloned even when no resize is needed, so the caller's image is never owned by the
        // preview.
        if (dim <= longEdge) return new Preview(full.Clone(), 1.0, full.Width, full.Height);
        // A 4000×3000 image at long edge 1600 gets scale 0.4 and a 1600×1200 box-filtered preview.
        var scale = (double)longEdge / dim;
        // The floor of 1 keeps a very thin image from rounding to a zero size.
        var w = Math.Max(1, (int)Math.Round(full.Width * scale));
        var h = Math.Max(1, (int)Math.Round(full.Height * scale));
        var img = full.Clone(ctx => ctx.Resize(w, h, KnownResamplers.Box));
        return new Preview(img, scale, full.Width, full.Height);
    }
}
