/*
 * Finds the artwork's inner edge inside an outer frame quad. For each edge it takes the median
 * color just inside that edge, profiles the mean RGB distance from that color at each inward
 * depth, and picks the depth where the distance jumps. Each edge is shifted inward by its depth,
 * and neighbouring shifted lines are intersected into corners. The outer quad is returned instead
 * when too few edges show a jump, lines are parallel, or the area is implausible.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

/// <summary>Inner quad detection: sample inward from each edge, find color transition, intersect lines.</summary>
public static class InnerQuadDetector
{
    public static Quad Find(Image<Rgba32> image, Quad outer, Mask2D? foreground = null)
    {
        var w = image.Width; var h = image.Height;
        var pixels = new Rgba32[w * h];
        image.CopyPixelDataTo(pixels);
        var inset = new double[4];
        var found = 0;
        var shortEdge = Math.Min(Math.Min(outer.EdgeLength(0), outer.EdgeLength(1)),
            Math.Min(outer.EdgeLength(2), outer.EdgeLength(3)));
        // The scan reaches just under half the shortest edge and skips its first 3%: a 400-pixel
        // shortest edge gives scanLen 192 and minInset 12.
        var scanLen = Math.Max(8.0, shortEdge * 0.48);
        var minInset = Math.Max(5.0, shortEdge * 0.03);
        for (var i = 0; i < 4; i++)
        {
            var (a, b) = outer.Edge(i);
            var along = b - a;
            var alongLen = along.Length;
            // Degenerate edges and edges without a transition get inset 1, so their inner line
            // sits one pixel inside, and they do not count toward found.
            if (alongLen < 4) { inset[i] = 1; continue; }
            var dir = along / alongLen;
            var inward = outer.InwardNormal(i);
            // About one sample per 3 pixels, at least 12; sample s sits at (s + 0.5)/samples of
            // the edge length, so a 300-pixel edge gets 100 samples.
            var samples = Math.Max(12, (int)(alongLen / 3));
            // The reference color comes from insets 2, 4 and 6 pixels.
            var inColor = SampleMedian(pixels, w, h, a, dir, inward, alongLen, samples, 2, 6);
            var meanDistance = new double[(int)scanLen + 1];
            for (var d = 0; d < meanDistance.Length; d++)
            {
                var sum = 0.0;
                var cnt = 0;
                for (var s = 0; s < samples; s++)
                {
                    var tAlong = (s + 0.5) / samples;
                    var p = a + dir * (tAlong * alongLen) + inward * d;
                    var x = (int)Math.Round(p.X);
                    var y = (int)Math.Round(p.Y);
                    if ((uint)x >= (uint)w || (uint)y >= (uint)h) continue;
                    // Samples outside the image or the foreground mask are skipped, and a depth
                    // with none scores 0.
                    if (foreground != null && !foreground.IsOn(x, y)) continue;
                    sum += Math.Sqrt(ColorMath.Dist2(pixels[y * w + x], inColor));
                    cnt++;
                }
                meanDistance[d] = cnt == 0 ? 0 : sum / cnt;
            }
            double transition = -1;
            // Starting at minInset, at least 5, keeps d - 2 in range, and the upper bound keeps d
            // + 1 in range.
            for (var d = (int)minInset; d < meanDistance.Length - 2; d++)
            {
                var pre = (meanDistance[d - 2] + meanDistance[d - 1]) * 0.5;
                var post = (meanDistance[d] + meanDistance[d + 1]) * 0.5;
                // The mean RGB distance must rise by more than 14 and exceed 22. The loop keeps
                // overwriting through the first rise, so its deepest depth wins, and stops when that
                // rise ends, since later rises lie inside the artwork.
                if (post - pre > 14 && post > 22)
                {
                    transition = d;
                }
                else if (transition >= 0)
                {
                    break;
                }
            }
            if (transition < 0) { inset[i] = 1; continue; }
            found++;
            inset[i] = transition;
        }
        // At least two edges must show a transition; otherwise the outer quad is returned
        // unchanged.
        if (found < 2) return outer;
        var innerEdges = new (PointD A, PointD Dir)[4];
        for (var i = 0; i < 4; i++)
        {
            var (a, b) = outer.Edge(i);
            var dir = (b - a).Normalized();
            var inward = outer.InwardNormal(i);
            var line = a + inward * Math.Max(1, inset[i]);
            innerEdges[i] = (line, dir);
        }
        var corners = new PointD[4];
        for (var i = 0; i < 4; i++)
        {
            // Corner i is where the inner lines of edge i - 1 (wrapping to 3) and edge i meet.
            var prev = innerEdges[(i + 3) % 4];
            var next = innerEdges[i];
            if (!Intersect(prev.A, prev.Dir, next.A, next.Dir, out var hit)) return outer;
            corners[i] = hit;
        }
        var q = new Quad(corners);
        // An inner quad under 20%, or at 97% or more, of the outer area is rejected.
        if (q.Area < outer.Area * 0.2 || q.Area >= outer.Area * 0.97) return outer;
        return q;
    }

    private static bool Intersect(PointD p1, PointD d1, PointD p2, PointD d2, out PointD hit)
    {
        var cross = d1.Cross(d2);
        if (Math.Abs(cross) < 1e-9) { hit = default; return false; }
        // Solving p1 + d1·t = p2 + d2·u with 2D cross products gives t; a near-zero cross product
        // means parallel lines.
        var t = (p2 - p1).Cross(d2) / cross;
        hit = p1 + d1 * t;
        return true;
    }

    private static Rgba32 SampleMedian(Rgba32[] pixels, int w, int h,
        PointD a, PointD dir, PointD inward, double len, int samples,
        double t0, double t1)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        for (var inset = t0; inset <= t1; inset += 2.0)
        {
            for (var s = 0; s < samples; s++)
            {
                var tAlong = (s + 0.5) / samples;
                var p = a + dir * (tAlong * len) + inward * inset;
                var x = (int)Math.Round(p.X);
                var y = (int)Math.Round(p.Y);
                if ((uint)x >= (uint)w || (uint)y >= (uint)h) continue;
                var px = pixels[y * w + x];
                rs.Add(px.R); gs.Add(px.G); bs.Add(px.B);
            }
        }
        // Black is returned when every sample fell outside the image.
        if (rs.Count == 0) return new Rgba32(0, 0, 0);
        rs.Sort(); gs.Sort(); bs.Sort();
        var mid = rs.Count / 2;
        return new Rgba32(rs[mid], gs[mid], bs[mid]);
    }
}
