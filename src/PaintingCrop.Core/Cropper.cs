using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PaintingCrop.Core;

/// <summary>Crop geometry: axis-aligned bbox of a quad, perspective flatten.</summary>
public static class Cropper
{
    /// <summary>
    /// Axis-aligned bounding-box crop of a quad, limited to the image.
    /// </summary>
    public static Image<Rgba32> CropAxisAligned(Image<Rgba32> source, Quad quad)
    {
        // The bounds are limited to the image, so an empty result means the quad lies entirely
        // outside it.
        var bounds = quad.AxisAlignedBounds(source.Width, source.Height);
        if (bounds.IsEmpty)
            throw new InvalidOperationException("Quad is outside the image.");

        return PixelCopy.Blit(source, bounds);
    }

    /// <summary>Same as <see cref="CropAxisAligned(Image{Rgba32}, Quad)"/> for an already-known rectangle.</summary>
    public static Image<Rgba32> CropAxisAligned(Image<Rgba32> source, IntRect bounds)
    {
        var clamped = bounds.ClampTo(source.Width, source.Height);
        if (clamped.IsEmpty)
            throw new InvalidOperationException("Crop rectangle is empty.");

        return PixelCopy.Blit(source, clamped);
    }

    /// <summary>
    /// Full perspective flatten of a keystoned quad to an axis-aligned rectangle.
    /// Output width is the mean of edges 0 and 2, height the mean of edges 1 and 3,
    /// both clamped to the source size. Each destination pixel center is inverse-warped
    /// into source space and bicubically sampled.
    /// </summary>
    public static Image<Rgba32> PerspectiveFlatten(Image<Rgba32> source, Quad quad)
    {
        // Average each opposite edge pair.
        int outW = (int)Math.Round((quad.EdgeLength(0) + quad.EdgeLength(2)) * 0.5);
        int outH = (int)Math.Round((quad.EdgeLength(1) + quad.EdgeLength(3)) * 0.5);
        // The lower bound of 1 keeps the output buffer from being empty for a degenerate quad. The
        // upper bound stops a quad extending past the image from producing output larger than the
        // source.
        outW = Math.Clamp(outW, 1, source.Width);
        outH = Math.Clamp(outH, 1, source.Height);

        // Destination rect (top-left origin, clockwise).
        var to = new[]
        {
            new PointD(0, 0), new PointD(outW, 0),
            new PointD(outW, outH), new PointD(0, outH)
        };
        var h = Homography.Compute(quad.Corners, to);
        // The inverse homography maps each output pixel back to a source point, so no output pixel
        // is left unwritten.
        var inv = Homography.Invert(h);

        var src = new Rgba32[source.Width * source.Height];
        source.CopyPixelDataTo(src);
        int W = source.Width, H = source.Height;
        var dst = new Rgba32[outW * outH];

        for (int y = 0; y < outH; y++)
        {
            int row = y * outW;
            for (int x = 0; x < outW; x++)
            {
                // Points that fall outside the source are not rejected; SampleCubic clamps them to
                // edge pixels, which then repeat.
                var p = Homography.Apply(inv, new PointD(x + 0.5, y + 0.5));
                dst[row + x] = SampleCubic(src, W, H, p);
            }
        }

        return Image.LoadPixelData<Rgba32>(dst, outW, outH);
    }

    /// <summary>
    /// Bicubic sample over a 4×4 neighborhood of <paramref name="pixels"/>, with
    /// edge-clamped indices. Straight alpha; no premultiplication is applied.
    /// </summary>
    private static Rgba32 SampleCubic(Rgba32[] pixels, int width, int height, PointD p)
    {
        // p is center-based: continuous-space sample coordinates -> 4-tap kernel.
        double sx = p.X - 0.5, sy = p.Y - 0.5;
        int isx = (int)Math.Floor(sx), isy = (int)Math.Floor(sy);
        double tx = sx - isx, ty = sy - isy;

        // Separable cubic weights for x and y.
        Span<float> wx = stackalloc float[4], wy = stackalloc float[4];
        CubicWeights(tx, wx);
        CubicWeights(ty, wy);

        float r = 0, g = 0, b = 0, a = 0;
        for (int j = 0; j < 4; j++)
        {
            int yy = Math.Clamp(isy + j - 1, 0, height - 1);
            int yRow = yy * width;
            for (int i = 0; i < 4; i++)
            {
                int xx = Math.Clamp(isx + i - 1, 0, width - 1);
                float w = wx[i] * wy[j];
                var px = pixels[yRow + xx];
                r += px.R * w;
                g += px.G * w;
                b += px.B * w;
                a += px.A * w;
            }
        }

        return new Rgba32(
            (byte)Math.Clamp((int)Math.Round(r), 0, 255),
            (byte)Math.Clamp((int)Math.Round(g), 0, 255),
            (byte)Math.Clamp((int)Math.Round(b), 0, 255),
            (byte)Math.Clamp((int)Math.Round(a), 0, 255));
    }

    private static void CubicWeights(double t, Span<float> w)
    {
        static float K(double x)
        {
            x = Math.Abs(x);
            // This is the Catmull-Rom kernel (a = -0.5). It can go negative, which may overshoot
            // past 0..255, so the channels are clamped afterwards.
            if (x <= 1.0) return (float)((1.5 * x - 2.5) * x * x + 1.0);
            if (x < 2.0) return (float)(((-0.5 * x + 2.5) * x - 4.0) * x + 2.0);
            return 0f;
        }

        // Kernel order: taps sample at offsets -1, 0, +1, +2 around sx.
        w[0] = K(t + 1);
        w[1] = K(t);
        w[2] = K(t - 1);
        w[3] = K(t - 2);

        // Normalize so brightness is preserved (bicubic is unity-gain in theory).
        float sum = w[0] + w[1] + w[2] + w[3];
        // The weights normally sum to 1 already. The guard only prevents division by zero when the
        // sum vanishes.
        if (Math.Abs(sum) > 1e-8)
        {
            w[0] /= sum; w[1] /= sum; w[2] /= sum; w[3] /= sum;
        }
    }
}
