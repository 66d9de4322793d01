using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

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

        SliverFill.SealMaskFringe(dest, b.Width, b.Height, mask, b, src, sw, OutsideMedian(src, sw, source.Height, mask, b));

        if (!hardMask)
        {
            var soft = (Rgba32[])dest.Clone();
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
                    if (on < 9) soft[y * b.Width + x] = Blend(dest[y * b.Width + x], bg, on / 9f);
                }
            dest = soft;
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

    /// <summary>Per-channel median of the off pixels touching the mask, the colour just outside it.</summary>
    private static Rgba32 OutsideMedian(Rgba32[] src, int w, int h, Mask2D mask, IntRect b)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        for (int y = Math.Max(0, b.Y - 1); y < Math.Min(h, b.Bottom + 1); y++)
            for (int x = Math.Max(0, b.X - 1); x < Math.Min(w, b.Right + 1); x++)
            {
                if (mask.IsOn(x, y)) continue;
                if (!mask.IsOn(x - 1, y) && !mask.IsOn(x + 1, y) && !mask.IsOn(x, y - 1) && !mask.IsOn(x, y + 1)) continue;
                var p = src[y * w + x];
                rs.Add(p.R);
                gs.Add(p.G);
                bs.Add(p.B);
            }

        if (rs.Count == 0) return new Rgba32(0, 0, 0, 255);
        rs.Sort();
        gs.Sort();
        bs.Sort();
        int m = rs.Count / 2;
        return new Rgba32(rs[m], gs[m], bs[m], 255);
    }
}
