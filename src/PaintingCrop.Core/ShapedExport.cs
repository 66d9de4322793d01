using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using PaintingCrop.Core.Detect;

namespace PaintingCrop.Core;

/// <summary>Cuts the silhouette out of the photo for the shaped export.</summary>
public static class ShapedExport
{
    /// <summary>Both images belong to the caller, who saves and disposes them.</summary>
    public readonly record struct Result(Image<Rgba32> Image, Image<L8> Mask);

    /// <summary>
    /// Crops to the mask's bounds: source pixels inside the mask, the fill outside. The edge ring
    /// is sealed against wall colour; hardMask false softens it over a pixel. The mask image is
    /// the same crop, white on and black off, always binary.
    /// </summary>
    public static Result Export(Image<Rgba32> source, Mask2D mask, FillSpec fill, bool hardMask)
    {
        var b = mask.Bounds();
        if (b.IsEmpty) throw new InvalidOperationException("No silhouette. Tap the painting or brush it.");

        int sw = source.Width;
        var src = new Rgba32[sw * source.Height];
        source.CopyPixelDataTo(src);
        var dest = new Rgba32[b.Width * b.Height];
        var maskBytes = new byte[dest.Length];
        var bg = fill.Pixel;
        for (int y = 0; y < b.Height; y++)
            for (int x = 0; x < b.Width; x++)
            {
                bool on = mask.IsOn(b.X + x, b.Y + y);
                dest[y * b.Width + x] = on ? src[(b.Y + y) * sw + b.X + x] : bg;
                maskBytes[y * b.Width + x] = on ? (byte)255 : (byte)0;
            }

        // The colour just outside the mask: the median of the off pixels that touch it.
        var ring = mask.Clone();
        ring.Dilate(1);
        for (int i = 0; i < ring.Data.Length; i++)
            if (mask.Data[i] != 0) ring.Data[i] = 0;
        var outsideHint = ColorMath.MedianOfMask(source, ring, stride: 1);
        SliverFill.SealMaskFringe(dest, b.Width, b.Height, mask, b, src, sw, outsideHint);

        if (!hardMask)
        {
            for (int y = 0; y < b.Height; y++)
                for (int x = 0; x < b.Width; x++)
                {
                    if (maskBytes[y * b.Width + x] == 0) continue;
                    // Coverage is the on share of the 3x3 around the pixel: 1 inside, less on the
                    // edge ring only.
                    int on = 0;
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dx = -1; dx <= 1; dx++)
                            if (mask.IsOn(b.X + x + dx, b.Y + y + dy)) on++;
                    if (on < 9) dest[y * b.Width + x] = Blend(dest[y * b.Width + x], bg, on / 9f);
                }
        }

        return new Result(
            Image.LoadPixelData<Rgba32>(dest, b.Width, b.Height),
            Image.LoadPixelData<L8>(maskBytes.Select(v => new L8(v)).ToArray(), b.Width, b.Height));
    }

    /// <summary>
    /// Alpha-weighted mix of pixel over fill by coverage c, so a transparent fill gives partial
    /// alpha with the pixel's own colour and an opaque one a colour blend.
    /// </summary>
    private static Rgba32 Blend(Rgba32 p, Rgba32 fill, float c)
    {
        float pa = p.A / 255f * c, fa = fill.A / 255f * (1 - c), a = pa + fa;
        if (a <= 0) return fill;
        byte Mix(byte pc, byte fc) => (byte)Math.Clamp((int)Math.Round((pc * pa + fc * fa) / a), 0, 255);
        return new Rgba32(Mix(p.R, fill.R), Mix(p.G, fill.G), Mix(p.B, fill.B), (byte)Math.Round(a * 255));
    }
}
