/*
 * Color helpers for detection: squared RGB and CIELAB distances, sRGB to CIELAB conversion, and
 * per-channel medians over the image border, corner patches or masked pixels. Each median sorts
 * the channels separately and takes the element at Count/2. The result can therefore mix channels
 * from different pixels, and for even counts it is the upper middle value.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

internal static class ColorMath
{
    /// <summary>
    /// Squared RGB distance with alpha ignored. The largest value is 3 × 255² = 195075, so int is
    /// enough; InnerQuadDetector takes the square root before averaging.
    /// </summary>
    public static int Dist2(Rgba32 a, Rgba32 b)
    {
        var dr = a.R - b.R;
        var dg = a.G - b.G;
        var db = a.B - b.B;
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>Per channel median along the outer border.</summary>
    public static Rgba32 MedianBorder(Func<int, int, Rgba32> at, int width, int height, int band = 6)
    {
        // Band is at least 1 and at most a quarter of the shorter side: a 100x40 image keeps 6, a
        // 20x12 image gets 3.
        band = Math.Max(1, Math.Min(band, Math.Min(width, height) / 4));
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        void Add(int x, int y)
        {
            var p = at(x, y);
            rs.Add(p.R); gs.Add(p.G); bs.Add(p.B);
        }
        for (var x = 0; x < width; x++)
        {
            for (var k = 0; k < band; k++) { Add(x, k); Add(x, height - 1 - k); }
        }
        // Side columns skip the top and bottom band rows already sampled, so no pixel is counted
        // twice.
        for (var y = band; y < height - band; y++)
        {
            for (var k = 0; k < band; k++) { Add(k, y); Add(width - 1 - k, y); }
        }
        rs.Sort(); gs.Sort(); bs.Sort();
        var mid = rs.Count / 2;
        return new Rgba32(rs[mid], gs[mid], bs[mid]);
    }

    /// <summary>Per channel median over a small square patch at each image corner.</summary>
    public static Rgba32 MedianCorners(Func<int, int, Rgba32> at, int width, int height, int patch = 18)
    {
        // Patch is at least 4 and otherwise capped at a sixth of the shorter side: a 120x90 image
        // gives min(18, 15) = 15.
        patch = Math.Max(4, Math.Min(patch, Math.Min(width, height) / 6));
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        void Patch(int x0, int y0)
        {
            for (var y = y0; y < y0 + patch && y < height; y++)
            {
                for (var x = x0; x < x0 + patch && x < width; x++)
                {
                    var p = at(x, y);
                    rs.Add(p.R); gs.Add(p.G); bs.Add(p.B);
                }
            }
        }
        Patch(0, 0);
        Patch(width - patch, 0);
        Patch(0, height - patch);
        Patch(width - patch, height - patch);
        rs.Sort(); gs.Sort(); bs.Sort();
        var mid = rs.Count / 2;
        return new Rgba32(rs[mid], gs[mid], bs[mid]);
    }

    /// <summary>sRGB to CIELAB.</summary>
    public static (float L, float A, float B) ToLab(Rgba32 p)
    {
        static float Lin(float c)
        {
            c /= 255f;
            return c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
        // CIELAB f(t): cube root above the threshold, a linear segment below it.
        static float Fn(float t) => t > 0.008856452f ? MathF.Pow(t, 1f / 3f) : (903.2963f * t + 16f) / 116f;

        var r = Lin(p.R);
        var g = Lin(p.G);
        var b = Lin(p.B);
        // Linear RGB to XYZ, with X and Z divided by the D65 reference white.
        var x = (r * 0.4124564f + g * 0.3575761f + b * 0.1804375f) / 0.95047f;
        var y = (r * 0.2126729f + g * 0.7151522f + b * 0.072175f);
        var z = (r * 0.0193339f + g * 0.119192f + b * 0.9503041f) / 1.08883f;
        var fx = Fn(x);
        var fy = Fn(y);
        var fz = Fn(z);
        return (116f * fy - 16f, 500f * (fx - fy), 200f * (fy - fz));
    }

    /// <summary>DeltaE76 distance squared. Plenty for similarity thresholds.</summary>
    public static float De2((float L, float A, float B) p, (float L, float A, float B) q)
    {
        // Kept squared so callers compare against squared thresholds.
        var dl = p.L - q.L; var da = p.A - q.A; var db = p.B - q.B;
        return dl * dl + da * da + db * db;
    }

    /// <summary>Median of pixels where mask is nonzero.</summary>
    public static Rgba32 MedianOfMask(Image<Rgba32> image, Mask2D mask, int stride = 3)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        // Mask coordinates index this flat copy with the image width, so the mask is expected to
        // have the image's size.
        var buf = new Rgba32[image.Width * image.Height];
        image.CopyPixelDataTo(buf);
        for (var y = 0; y < mask.Height; y += stride)
        {
            for (var x = 0; x < mask.Width; x += stride)
            {
                if (mask[x, y] == 0) continue;
                var p = buf[y * image.Width + x];
                rs.Add(p.R); gs.Add(p.G); bs.Add(p.B);
            }
        }
        // An empty mask yields black instead of indexing an empty list.
        if (rs.Count == 0) return new Rgba32(0, 0, 0);
        rs.Sort(); gs.Sort(); bs.Sort();
        var mid = rs.Count / 2;
        return new Rgba32(rs[mid], gs[mid], bs[mid]);
    }
}
