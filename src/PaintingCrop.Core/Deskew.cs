using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PaintingCrop.Core;

/// <summary>
/// Rotation + rotated bounding box helpers built on ImageSharp.
/// </summary>
public static class Deskew
{
    /// <summary>
    /// Rotate the image while preserving all of the original pixels by
    /// expanding the output canvas to contain the rotated original.
    /// The area outside the rotated quad is transparent.
    /// </summary>
    /// <param name="source">Source image (will not be modified).</param>
    /// <param name="degrees">Rotation in degrees.</param>
    /// <param name="map">Resulting source/dest affine mapping.</param>
    public static Image<Rgba32> Rotate(Image<Rgba32> source, double degrees, out RotateMap map)
    {
        // This threshold is looser than the 1e-12 in RotateMap.Map. Angles between the two still
        // clone the image with an identity map.
        if (Math.Abs(degrees) < 1e-9)
        {
            map = RotateMap.Identity(source.Width, source.Height);
            return source.Clone();
        }

        int srcW = source.Width;
        int srcH = source.Height;
        double srcCx = srcW / 2.0;
        double srcCy = srcH / 2.0;

        // Compute the rotated bounding box of the source.
        var corners = new[]
        {
            new PointD(0, 0),
            new PointD(srcW, 0),
            new PointD(srcW, srcH),
            new PointD(0, srcH),
        };

        // The same centre-relative rotation as RotateMap.Map, applied to the four corners to find
        // the extent of the rotated image.
        double rad = degrees * Math.PI / 180.0;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);

        double minX = double.MaxValue, minY = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue;

        foreach (var c in corners)
        {
            double dx = c.X - srcCx;
            double dy = c.Y - srcCy;
            double rx = dx * cos - dy * sin;
            double ry = dx * sin + dy * cos;
            minX = Math.Min(minX, rx);
            maxX = Math.Max(maxX, rx);
            minY = Math.Min(minY, ry);
            maxY = Math.Max(maxY, ry);
        }

        // For example, a 100x50 image at 90° gives a box of about 50x100. Floating-point error in
        // cos and sin can push Ceiling up by one pixel.
        int dstW = (int)Math.Ceiling(maxX - minX);
        int dstH = (int)Math.Ceiling(maxY - minY);
        // Keeps the canvas at least 1x1 for degenerate sizes.
        dstW = Math.Max(1, dstW);
        dstH = Math.Max(1, dstH);

        double dstCx = dstW / 2.0;
        double dstCy = dstH / 2.0;

        // This map is provisional. The block below replaces the size and centre when ImageSharp's
        // canvas differs.
        map = new RotateMap(degrees, srcCx, srcCy, dstCx, dstCy, srcW, srcH, dstW, dstH);

        // Rotate the image with transparent padding and bicubic resampling.
        var clone = source.Clone();
        // ImageSharp takes the angle as a float, so extreme precision in degrees is lost here.
        clone.Mutate(c => c.Rotate((float)degrees, KnownResamplers.Bicubic));

        // ImageSharp may produce a slightly different canvas size than we
        // computed (e.g. due to integer rounding). Updated the dst dims to
        // match the actual output so the affine inverse is exact.
        if (clone.Width != dstW || clone.Height != dstH)
        {
            // The centres are recomputed from the actual canvas so that Map places points in the
            // image that is returned.
            map = map with
            {
                DstWidth = clone.Width,
                DstHeight = clone.Height,
                DstCx = clone.Width / 2.0,
                DstCy = clone.Height / 2.0,
            };
        }

        return clone;
    }
}
