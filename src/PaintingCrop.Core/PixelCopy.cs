using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core;

public static class PixelCopy
{
    /// <summary>A new image holding exactly the pixels of r, untouched.</summary>
    public static Image<Rgba32> Blit(Image<Rgba32> source, IntRect r)
    {
        var output = new Image<Rgba32>(r.Width, r.Height);
        source.ProcessPixelRows(output, (src, dst) =>
        {
            for (int y = 0; y < r.Height; y++)
                src.GetRowSpan(r.Y + y).Slice(r.X, r.Width).CopyTo(dst.GetRowSpan(y));
        });
        return output;
    }
}
