/*
 * Builds binary masks of a painting from an RGBA image, with 0 for off and 255 for on. Auto
 * chooses a foreground region, PeelFrame erodes inward to find artwork inside a frame, SeedFlood
 * grows a region from a chosen point, and UpscaleNearest maps a preview mask to full size. Auto
 * and SeedFlood replace the raw region with its filled convex hull only when the hull's area stays
 * close to the raw area. PeelFrame judges each candidate by comparing the band between outer and
 * inner masks with the inner region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

/// <summary>Builds outer/inner masks for rectangular and odd-shaped paintings.</summary>
public static class ShapeMasker
{
    public static Mask2D Auto(Image<Rgba32> image)
    {
        var fg = BorderFlood.BestForeground(image);

        fg = PreferPaintingNotWall(image, fg);

        // When the foreground's bounding box covers over 82% of the frame, it is likely the wall
        // rectangle, so the outer shell is peeled; for a 1000x800 image that means a box area over
        // 656000.
        if (fg.Bounds().Area / (double)(image.Width * image.Height) > 0.82)
            fg = BorderFlood.PeelOuterShell(image, fg);

        fg = BorderFlood.PickCentered(fg, image);
        fg.Close(2);
        fg = fg.LargestCenteredComponent();

        // Below 4% of the frame (32000 pixels at 1000x800) the refined mask is discarded and a
        // fresh foreground is used without the wall and centring steps.
        if (fg.CountOn() < image.Width * image.Height * 0.04)
            fg = BorderFlood.BestForeground(image).LargestCenteredComponent();

        var outline = BorderFlood.Silhouette(fg);
        if (outline.Count < 12)
            return fg;

        var poly = Hull.Convex(outline);
        if (poly.Count < 3)
            return fg;

        var filled = Mask2D.FillConvex(image.Width, image.Height, poly);
        var area = fg.CountOn();
        var filledArea = filled.CountOn();
        var frameArea = image.Width * (double)image.Height;
        if (filledArea <= 0)
            return fg;

        // The hull is kept only if it is at most 1.28 times the raw area, at most 72% of the
        // frame, and covers the image centre; a raw area of 100000 allows a hull up to 128000.
        if (filledArea > area * 1.28)
            return fg;
        if (filledArea > frameArea * 0.72)
            return fg;

        if (!filled.IsOn(image.Width / 2, image.Height / 2))
            return fg;

        return filled;
    }

    /// <summary>
    /// After non-rectangular silhouette detection, erode only if the inner region still looks like artwork.
    /// Stops at plain wall/shadow so the readable crop uses the full artwork area.
    /// </summary>
    public static Mask2D PeelFrame(Image<Rgba32> image, Mask2D outer)
    {
        var b = outer.Bounds();
        if (b.IsEmpty)
            return outer;

        // Maximum erosion is one fourteenth of the shorter bounding side, clamped to 4..48; bounds
        // of 700x500 give 35, so steps 3, 5, ... 35 are tried.
        var maxPx = Math.Clamp(Math.Min(b.Width, b.Height) / 14, 4, 48);
        Mask2D? best = null;
        var bestScore = 0d;

        for (var step = 3; step <= maxPx; step += 2)
        {
            var inner = outer.Clone();
            inner.Erode(step);
            var innerCount = inner.CountOn();
            var outerCount = outer.CountOn();
            // Once erosion leaves under 55% of the outer mask or under 4% of the frame, the search
            // stops.
            if (innerCount < outerCount * 0.55 || innerCount < image.Width * image.Height * 0.04)
                break;
            // Steps that remove under 2% of the outer area form too thin a band to judge, so they
            // are passed over.
            if (outerCount - innerCount < outerCount * 0.02)
                continue;

            var variance = MaskColorVariance(image, outer, inner);
            var innerMedian = ColorMath.MedianOfMask(image, inner);
            var band = MaskMedian(image, outer, inner);
            var medianGap = Math.Sqrt(ColorMath.Dist2(innerMedian, band));

            // A frame band must be fairly uniform (luminance spread at most 38) and its median
            // colour at least 18 away from the inner median.
            if (variance > 38)
                continue;
            if (medianGap < 18)
                continue;

            // Score favours a large colour gap and a flat band: gap 40 with spread 9 gives 4.0. If
            // no step passes, the outer mask is returned unchanged.
            var score = medianGap / (1 + variance);
            if (score > bestScore)
            {
                bestScore = score;
                best = inner;
            }
        }

        return best ?? outer;
    }

    /// <summary>
    /// Standard deviation of luminance over band pixels (on in outer, off in inner), sampled every
    /// second pixel in x and y. Fewer than 8 samples returns 999, which always fails the 38 limit.
    /// </summary>
    private static double MaskColorVariance(Image<Rgba32> image, Mask2D outer, Mask2D inner)
    {
        var lums = new List<int>();
        var px = new Rgba32[image.Width * image.Height];
        image.CopyPixelDataTo(px);
        var w = image.Width;
        for (var y = 0; y < outer.Height; y += 2)
        for (var x = 0; x < outer.Width; x += 2)
        {
            if (outer[x, y] == 0 || inner[x, y] != 0)
                continue;
            var p = px[y * w + x];
            lums.Add((p.R * 299 + p.G * 587 + p.B * 114) / 1000);
        }

        if (lums.Count < 8)
            return 999;

        var mean = lums.Average();
        return Math.Sqrt(lums.Sum(v => (v - mean) * (v - mean)) / lums.Count);
    }

    /// <summary>
    /// Takes each channel's median separately, so the result need not be an actual pixel; with an
    /// even count it is the upper median. An empty band gives opaque black.
    /// </summary>
    private static Rgba32 MaskMedian(Image<Rgba32> image, Mask2D outer, Mask2D inner)
    {
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        var px = new Rgba32[image.Width * image.Height];
        image.CopyPixelDataTo(px);
        var w = image.Width;
        for (var y = 0; y < outer.Height; y += 2)
        for (var x = 0; x < outer.Width; x += 2)
        {
            if (outer[x, y] == 0 || inner[x, y] != 0)
                continue;
            var p = px[y * w + x];
            rs.Add(p.R);
            gs.Add(p.G);
            bs.Add(p.B);
        }

        if (rs.Count == 0)
            return new Rgba32(0, 0, 0, 255);

        rs.Sort();
        gs.Sort();
        bs.Sort();
        var m = rs.Count / 2;
        return new Rgba32(rs[m], gs[m], bs[m], 255);
    }

    /// <summary>
    /// Against the generic wall, the background flood often wins and returns the wall rectangle.
    /// Prefer mid-sized mass near image center that differs from border wall color.
    /// </summary>
    private static Mask2D PreferPaintingNotWall(Image<Rgba32> image, Mask2D fg)
    {
        // A foreground that fills over 55% of its bounding box and covers 5–50% of the frame is
        // trusted as is.
        var frame = (double)image.Width * image.Height;
        var fgBounds = fg.Bounds();
        var fillRatio = fgBounds.IsEmpty ? 0 : fg.CountOn() / (double)Math.Max(1, fgBounds.Area);
        var fgFrac = fg.CountOn() / frame;
        if (fillRatio > 0.55 && fgFrac is > 0.05 and < 0.5)
            return fg;

        // Inverts the foreground and takes its largest centred part, used when it is 8–60% of the
        // frame and smaller than the foreground.
        var bg = new Mask2D(fg.Width, fg.Height);
        for (var i = 0; i < fg.Data.Length; i++)
            bg.Data[i] = fg.Data[i] == 0 ? (byte)255 : (byte)0;
        var bgCenter = bg.LargestCenteredComponent();
        var bgCount = bgCenter.CountOn();
        var bgFrac = bgCount / frame;

        if (bgFrac is > 0.08 and < 0.6 && bgCount > 0 && bgFrac < fgFrac)
            return bgCenter;

        // Squared colour distance at most 1764 (distance 42) to the corner median marks the
        // foreground as wall; the inverse, with a 4% margin cleared, is then tried.
        if (ColorLooksLikeWall(image, fg))
        {
            var alt = new Mask2D(fg.Width, fg.Height);
            for (var i = 0; i < fg.Data.Length; i++)
                alt.Data[i] = fg.Data[i] == 0 ? (byte)255 : (byte)0;
            alt.ClearMargin(0.04);
            alt = alt.LargestCenteredComponent();
            if (alt.CountOn() > frame * 0.08)
                return alt;
        }

        return fg;
    }

    private static bool ColorLooksLikeWall(Image<Rgba32> image, Mask2D fg)
    {
        var border = ColorMath.MedianCorners((x, y) => image[x, y], image.Width, image.Height);
        var fgMed = ColorMath.MedianOfMask(image, fg);
        return ColorMath.Dist2(fgMed, border) <= 42 * 42;
    }

    /// <summary>
    /// Four-connected flood from the clamped seed: a pixel joins if its squared colour distance to
    /// the seed colour is at most colorDist2, so the default 1600 means distance 40. Pixels are
    /// marked seen when pushed, so each is visited once, and rejected pixels do not spread.
    /// </summary>
    public static Mask2D SeedFlood(Image<Rgba32> image, int seedX, int seedY, int colorDist2 = 1600)
    {
        int w = image.Width, h = image.Height;
        seedX = Math.Clamp(seedX, 0, w - 1);
        seedY = Math.Clamp(seedY, 0, h - 1);

        var px = new Rgba32[w * h];
        image.CopyPixelDataTo(px);
        var target = px[seedY * w + seedX];

        var mask = new Mask2D(w, h);
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        void Try(int x, int y)
        {
            // The unsigned cast also rejects negative coordinates in one comparison.
            if ((uint)x >= (uint)w || (uint)y >= (uint)h)
                return;
            var i = y * w + x;
            if (seen[i])
                return;
            seen[i] = true;
            stack.Push(i);
        }

        var start = seedY * w + seedX;
        stack.Push(start);
        seen[start] = true;

        while (stack.Count > 0)
        {
            var i = stack.Pop();
            if (ColorMath.Dist2(px[i], target) > colorDist2)
                continue;
            mask.Data[i] = 255;
            var x = i % w;
            var y = i / w;
            Try(x - 1, y);
            Try(x + 1, y);
            Try(x, y - 1);
            Try(x, y + 1);
        }

        mask.Close(1);
        var best = mask.LargestComponent();
        var outline = BorderFlood.Silhouette(best);
        if (outline.Count >= 12)
        {
            var poly = Hull.Convex(outline);
            var filled = Mask2D.FillConvex(w, h, poly);
            // The hull replaces the region only when it is under 1.6 times the largest component's
            // area.
            if (filled.CountOn() is > 0 && filled.CountOn() < best.CountOn() * 1.6)
                return filled;
        }

        return best;
    }

    /// <summary>
    /// Each full-size pixel copies the preview pixel at the floored scaled position: with preview
    /// width 200 and full width 1000, x = 7 maps to 1.
    /// </summary>
    public static Mask2D UpscaleNearest(Mask2D preview, int fullWidth, int fullHeight)
    {
        var full = new Mask2D(fullWidth, fullHeight);
        var sx = preview.Width / (double)fullWidth;
        var sy = preview.Height / (double)fullHeight;
        for (var y = 0; y < fullHeight; y++)
        {
            var py = Math.Clamp((int)(y * sy), 0, preview.Height - 1);
            for (var x = 0; x < fullWidth; x++)
            {
                var px = Math.Clamp((int)(x * sx), 0, preview.Width - 1);
                full[x, y] = preview[px, py];
            }
        }

        return full;
    }
}
