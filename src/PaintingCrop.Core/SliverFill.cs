/*
 * Repaints the margin of a crop with colours sampled just inside its shape, so wall colour left at
 * the edge is overwritten. SealQuad samples one interior colour per quad edge and a wall colour
 * from the crop corners. It then overwrites everything outside or near the quad with the nearest
 * edge's colour, and sweeps a border frame for pixels still closer to the wall. SealMaskFringe
 * does the same along a mask's fringe, writing into a buffer offset by bounds. All colours are
 * per-channel medians compared by squared RGB distance.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core;

/// <summary>
/// Removes warp double lines: any pixel in/near the quad samples the interior,
/// never the wall color pasted on the background edge.
/// </summary>
public static class SliverFill
{
    public const int DefaultFringe = 2;

    public static void SealQuad(Image<Rgba32> crop, Quad localQuad, int fringe = DefaultFringe)
    {
        int w = crop.Width;
        int h = crop.Height;
        var buf = new Rgba32[w * h];
        crop.CopyPixelDataTo(buf);

        var edgeFix = new Rgba32[4];
        for (int e = 0; e < 4; e++)
            edgeFix[e] = SampleInsideEdge(buf, w, h, localQuad, e);
        // The wall is sampled before the first pass too, while the corner patches still show it.
        var wall = SampleCorners(buf, w, h);

        // band is at least 1, so a fringe of 0 still repaints pixels within one pixel of an edge,
        // along with everything outside the quad.
        int band = Math.Max(1, fringe);
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                var p = new PointD(x + 0.5, y + 0.5);
                bool inside = localQuad.Contains(p);
                double de = localQuad.DistanceToNearestEdge(p, out int edge);
                if (inside && de >= band) continue;
                buf[row + x] = edgeFix[edge];
            }
        }

        // The corner frame is at least fringe+6 wide and grows with size: fringe 2 on a 1200x800
        // crop gives max(8, 20) = 20.
        int cornerMax = Math.Max(fringe + 6, Math.Min(w, h) / 40);
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            for (int x = 0; x < w; x++)
            {
                if (x >= cornerMax && y >= cornerMax && x < w - cornerMax && y < h - cornerMax) continue;
                var p = new PointD(x + 0.5, y + 0.5);
                _ = localQuad.DistanceToNearestEdge(p, out int edge);
                var fix = edgeFix[edge];
                // Pixels deeper than band inside the quad can still show wall colour near the
                // frame. They are replaced when closer to the wall than to their edge colour.
                if (CloserTo(buf[row + x], wall, fix))
                    buf[row + x] = fix;
            }
        }

        crop.ProcessPixelRows(acc =>
        {
            for (int y = 0; y < h; y++)
            {
                var row = acc.GetRowSpan(y);
                buf.AsSpan(y * w, w).CopyTo(row);
            }
        });
    }

    /// <summary>
    /// Takes up to four 6x6 corner patches, which clamp and overlap on images under 6 pixels wide
    /// or high. The fixed colour is returned only when the image has no pixels.
    /// </summary>
    private static Rgba32 SampleCorners(Rgba32[] pixels, int w, int h)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();

        void Patch(int x0, int y0)
        {
            for (int y = y0; y < y0 + 6 && y < h; y++)
                for (int x = x0; x < x0 + 6 && x < w; x++)
                {
                    var p = pixels[y * w + x];
                    rs.Add(p.R);
                    gs.Add(p.G);
                    bs.Add(p.B);
                }
        }

        Patch(0, 0);
        Patch(Math.Max(0, w - 6), 0);
        Patch(0, Math.Max(0, h - 6));
        Patch(Math.Max(0, w - 6), Math.Max(0, h - 6));
        if (rs.Count == 0) return new Rgba32(180, 178, 170, 255);
        rs.Sort();
        gs.Sort();
        bs.Sort();
        int m = rs.Count / 2;
        return new Rgba32(rs[m], gs[m], bs[m], 255);
    }

    private static bool CloserTo(Rgba32 p, Rgba32 wall, Rgba32 edge)
    {
        int dw = Dist2(p, wall);
        int de = Dist2(p, edge);
        // Returns true if p is nearer the wall by more than 120 in squared distance, or within 28
        // (784 squared) of the wall whatever the edge colour. For example, dw 700 and de 650 still
        // return true.
        return dw + 120 < de || dw < 28 * 28;
    }

    public static void SealMaskFringe(
        Rgba32[] destPixels,
        int destWidth,
        int destHeight,
        Mask2D mask,
        IntRect bounds,
        Rgba32[] srcPixels,
        int srcWidth,
        Rgba32 outsideHint,
        int fringe = DefaultFringe)
    {
        // Destination pixel (x, y) maps to source (bounds.X + x, bounds.Y + y), so the destination
        // size must fit inside the source from that offset. Only mask pixels within fringe of an
        // off pixel change, and only when their source colour beats the mask-edge colour toward
        // outsideHint by more than 80.
        var fix = SampleMaskEdge(srcPixels, srcWidth, mask, bounds);
        for (int y = 0; y < destHeight; y++)
        {
            int gy = bounds.Y + y;
            int row = y * destWidth;
            for (int x = 0; x < destWidth; x++)
            {
                int gx = bounds.X + x;
                if (!mask.IsOn(gx, gy)) continue;
                if (!IsFringe(mask, gx, gy, fringe)) continue;
                var p = srcPixels[gy * srcWidth + gx];
                if (ColorCloser(p, outsideHint, fix))
                    destPixels[row + x] = fix;
            }
        }
    }

    /// <summary>Interior smear along one edge: inset band, median.</summary>
    public static Rgba32 SampleInsideEdge(Rgba32[] pixels, int w, int h, Quad quad, int edge, double t0 = 3, double t1 = 8)
    {
        // Sampling rows run at depths t0, t0+1.5, ... up to t1 along the inward normal, e.g. 3,
        // 4.5, 6 and 7.5 by default. Each row has max(8, len/4) points, so a 400-pixel edge gives
        // 100 points. Points off the image or outside the quad are skipped, and opaque black
        // covers a degenerate edge or an empty sample.
        var (a, b) = quad.Edge(edge);
        var d = b - a;
        double len = d.Length;
        if (len < 2) return new Rgba32(0, 0, 0, 255);
        var u = d / len;
        var n = quad.InwardNormal(edge);
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        int samples = Math.Max(8, (int)(len / 4));
        for (double t = t0; t <= t1; t += 1.5)
        {
            for (int i = 0; i < samples; i++)
            {
                double s = (i + 0.5) / samples;
                var q = a + u * (s * len) + n * t;
                int px = (int)Math.Round(q.X);
                int py = (int)Math.Round(q.Y);
                if ((uint)px >= (uint)w || (uint)py >= (uint)h) continue;
                if (!quad.Contains(new PointD(px + 0.5, py + 0.5))) continue;
                var col = pixels[py * w + px];
                rs.Add(col.R);
                gs.Add(col.G);
                bs.Add(col.B);
            }
        }

        if (rs.Count == 0) return new Rgba32(0, 0, 0, 255);
        rs.Sort();
        gs.Sort();
        bs.Sort();
        int m = rs.Count / 2;
        return new Rgba32(rs[m], gs[m], bs[m], 255);
    }

    private static Rgba32 SampleMaskEdge(Rgba32[] src, int srcW, Mask2D mask, IntRect bounds)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        for (int y = bounds.Y; y < bounds.Bottom; y++)
        {
            for (int x = bounds.X; x < bounds.Right; x++)
            {
                // Samples on pixels within 3 of an off pixel that also have, within 4, a pixel
                // whose eight neighbours are all on. This keeps thin slivers with no solid
                // interior nearby out of the sample.
                if (!mask.IsOn(x, y) || !IsFringe(mask, x, y, 3)) continue;
                if (!HasInteriorNeighbor(mask, x, y, 4)) continue;
                var p = src[y * srcW + x];
                rs.Add(p.R);
                gs.Add(p.G);
                bs.Add(p.B);
            }
        }

        if (rs.Count == 0) return new Rgba32(0, 0, 0, 255);
        rs.Sort();
        gs.Sort();
        bs.Sort();
        int m = rs.Count / 2;
        return new Rgba32(rs[m], gs[m], bs[m], 255);
    }

    private static bool IsFringe(Mask2D mask, int x, int y, int radius)
    {
        // Returns true if any pixel in the (2r+1)-wide square around (x, y), other than the pixel
        // itself, is off.
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (dx == 0 && dy == 0) continue;
                if (!mask.IsOn(x + dx, y + dy)) return true;
            }

        return false;
    }

    private static bool HasInteriorNeighbor(Mask2D mask, int x, int y, int radius)
    {
        // Unlike IsFringe, this check also counts the centre pixel itself.
        for (int dy = -radius; dy <= radius; dy++)
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (!mask.IsOn(x + dx, y + dy)) continue;
                if (!IsFringe(mask, x + dx, y + dy, 1)) return true;
            }

        return false;
    }

    private static bool ColorCloser(Rgba32 p, Rgba32 wall, Rgba32 edge)
    {
        int dw = Dist2(p, wall);
        int de = Dist2(p, edge);
        // Stricter than CloserTo: it needs a margin of 80 and has no absolute closeness clause.
        return dw + 80 < de;
    }

    private static int Dist2(Rgba32 a, Rgba32 b)
    {
        // Alpha is ignored, and the largest result, 3*255*255 = 195075, fits in an int.
        int dr = a.R - b.R, dg = a.G - b.G, db = a.B - b.B;
        return dr * dr + dg * dg + db * db;
    }
}
