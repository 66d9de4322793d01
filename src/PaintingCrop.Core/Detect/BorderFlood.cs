/*
 * Builds a foreground mask for an image's main subject by making many candidate masks and keeping
 * the one with the best score. Three candidate kinds flood inward from the image border: by RGB
 * distance to a corner colour, by Lab distance to a border-band median, and through pixels not
 * walled off by Sobel edges. Whatever the flood cannot reach counts as foreground. Each candidate
 * passes through PickCentered, which weighs the mask against its inverse, and then through Score,
 * which rewards a centred, moderately filled, solid shape that covers the centre pixel.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

public static class BorderFlood
{
    /// <summary>
    /// Tries 15 candidates in a fixed order: six squared RGB thresholds (1600 up to 16384), three
    /// Lab tolerances, and six edge thresholds with one dilation pass. It falls back to a default
    /// Foreground only if no candidate scores above negative infinity, which Score returns only for
    /// an empty bounding box.
    /// </summary>
    public static Mask2D BestForeground(Image<Rgba32> image)
    {
        Mask2D? best = null;
        double bestScore = double.NegativeInfinity;

        void Consider(Mask2D raw)
        {
            var candidate = PickCentered(raw, image);
            double s = Score(candidate, image.Width, image.Height);
            // The strict comparison keeps the earlier candidate on ties, so RGB results beat
            // equally scored Lab and edge results.
            if (s > bestScore)
            {
                bestScore = s;
                best = candidate;
            }
        }

        int[] bgs = [40, 56, 72, 88, 108, 128];
        foreach (int bg in bgs)
        {
            var fg = Foreground(image, bg * bg);
            // When the mask's bounding box spans over 86% of the image, one peel removes the band
            // matching the colour along its outline, using the same threshold.
            if (fg.Bounds().Area / (double)(image.Width * image.Height) > 0.86)
                fg = PeelOuterShell(image, fg, bg * bg);
            Consider(fg);
        }

        foreach (double maxDe in new double[] { 16, 20, 24 })
            Consider(LabForeground(image, maxDe));

        // The gradient magnitude is computed once and shared by all six edge thresholds.
        var mag = Sobel.Magnitude(image);
        int[] edges = [14, 16, 18, 22, 28, 36];
        foreach (int edgeT in edges)
            Consider(EdgeBarrier(image, mag, edgeT, 1));

        return best ?? Foreground(image);
    }

    /// <summary>
    /// The flood may have captured the surround rather than the subject, so the inverse is also
    /// reduced to a centred blob. The higher score wins, and the direct mask wins ties.
    /// </summary>
    public static Mask2D PickCentered(Mask2D fg, Image<Rgba32> image)
    {
        int w = image.Width;
        int h = image.Height;
        var direct = CenteredBlob(fg, w, h);
        var invert = CenteredBlob(Invert(fg), w, h);
        return Score(invert, w, h) > Score(direct, w, h) ? invert : direct;
    }

    private static Mask2D CenteredBlob(Mask2D fg, int w, int h)
    {
        var trimmed = DropBorderConnected(fg);
        // Falls back to the untrimmed mask when removing border-touching parts leaves nothing or
        // at most 4% of the image, e.g. 19,200 pixels of an 800x600 image.
        var pool = trimmed.Bounds().IsEmpty || trimmed.CountOn() <= w * h * 0.04 ? fg : trimmed;
        var centered = pool.LargestCenteredComponent();
        // The centred component is used only if it covers the centre pixel and exceeds 4% of the
        // image. Otherwise the largest component is used, or the pool itself if that component is
        // empty.
        if (centered.IsOn(w / 2, h / 2) && centered.CountOn() > w * h * 0.04)
            return centered;
        return pool.LargestComponent() is var l && l.CountOn() > 0 ? l : pool;
    }

    private static Mask2D Invert(Mask2D m)
    {
        var o = new Mask2D(m.Width, m.Height);
        for (int i = 0; i < m.Data.Length; i++)
            o.Data[i] = m.Data[i] == 0 ? (byte)255 : (byte)0;
        return o;
    }

    /// <summary>
    /// Pixels whose magnitude is at least edgeT become walls, which are thickened by dilate passes.
    /// The border flood then runs through the remaining pixels with 4-connectivity, so foreground
    /// is every wall pixel plus every region the walls enclose. mag must be row-major with w*h
    /// entries.
    /// </summary>
    public static Mask2D EdgeBarrier(Image<Rgba32> image, byte[] mag, int edgeT, int dilate)
    {
        int w = image.Width;
        int h = image.Height;
        var blocked = new bool[w * h];
        for (int i = 0; i < mag.Length; i++)
            blocked[i] = mag[i] >= edgeT;

        for (int pass = 0; pass < dilate; pass++)
        {
            // Neighbours are read from a snapshot, so each pass grows walls by exactly one pixel.
            // The outermost rows and columns are never grown into.
            var grow = (bool[])blocked.Clone();
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = y * w + x;
                    if (grow[i]) continue;
                    if (grow[i - 1] || grow[i + 1] || grow[i - w] || grow[i + w])
                        blocked[i] = true;
                }
        }

        var bg = new bool[w * h];
        var stack = new Stack<int>(w * 8);
        void Seed(int x, int y)
        {
            int i = y * w + x;
            if (bg[i] || blocked[i]) return;
            bg[i] = true;
            stack.Push(i);
        }

        void Try(int x, int y)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (bg[i] || blocked[i]) return;
            bg[i] = true;
            stack.Push(i);
        }

        for (int x = 0; x < w; x++)
        {
            Seed(x, 0);
            Seed(x, h - 1);
        }

        for (int y = 0; y < h; y++)
        {
            Seed(0, y);
            Seed(w - 1, y);
        }

        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % w;
            int y = p / w;
            Try(x - 1, y);
            Try(x + 1, y);
            Try(x, y - 1);
            Try(x, y + 1);
        }

        var fg = new Mask2D(w, h);
        for (int i = 0; i < fg.Data.Length; i++)
            if (!bg[i]) fg.Data[i] = 255;
        return fg;
    }

    /// <summary>
    /// Estimates the background colour in Lab from a band along all four borders, then floods from
    /// the border through pixels within maxDe of that colour. band is at least 4 and grows as
    /// min(w,h)/80, e.g. 10 for a 1200x800 image.
    /// </summary>
    public static Mask2D LabForeground(Image<Rgba32> image, double maxDe)
    {
        int w = image.Width;
        int h = image.Height;
        var pixels = new Rgba32[w * h];
        image.CopyPixelDataTo(pixels);
        var lab = new (float L, float A, float B)[w * h];
        for (int i = 0; i < pixels.Length; i++)
            lab[i] = ColorMath.ToLab(pixels[i]);

        var Ls = new List<float>();
        var As = new List<float>();
        var Bs = new List<float>();
        int band = Math.Max(4, Math.Min(w, h) / 80);
        for (int x = 0; x < w; x++)
        {
            for (int d = 0; d < band; d++)
            {
                Add(d * w + x);
                Add((h - 1 - d) * w + x);
            }
        }

        // Side columns start below the top band and stop above the bottom band, so corner pixels
        // are sampled only once.
        for (int y = band; y < h - band; y++)
        {
            for (int d = 0; d < band; d++)
            {
                Add(y * w + d);
                Add(y * w + w - 1 - d);
            }
        }

        void Add(int i)
        {
            Ls.Add(lab[i].L);
            As.Add(lab[i].A);
            Bs.Add(lab[i].B);
        }

        // Medians are taken per channel from sorted copies, so the lists keep each pixel's three
        // channels at the same index for the filter below.
        var wall = (Ls.Order().ElementAt(Ls.Count / 2), As.Order().ElementAt(As.Count / 2),
            Bs.Order().ElementAt(Bs.Count / 2));

        var inL = new List<float>();
        var inA = new List<float>();
        var inB = new List<float>();
        // Border samples more than 18 units from the first median, such as objects crossing the
        // band, are dropped. The median is then recomputed, but only when more than 20 samples
        // remain. De2 is compared against a squared limit, hence 18*18.
        float innerMax = 18f * 18f;
        for (int i = 0; i < Ls.Count; i++)
        {
            var px = (Ls[i], As[i], Bs[i]);
            if (ColorMath.De2(px, wall) > innerMax) continue;
            inL.Add(Ls[i]);
            inA.Add(As[i]);
            inB.Add(Bs[i]);
        }

        if (inL.Count > 20)
        {
            inL.Sort();
            inA.Sort();
            inB.Sort();
            wall = (inL[inL.Count / 2], inA[inA.Count / 2], inB[inB.Count / 2]);
        }

        float de2 = (float)(maxDe * maxDe);
        var bg = new bool[w * h];
        var stack = new Stack<int>(w * 8);
        void SeedLab(int x, int y)
        {
            int i = y * w + x;
            if (bg[i]) return;
            // Border pixels far from the wall colour do not seed, so the flood starts only where
            // the border matches the background.
            if (ColorMath.De2(lab[i], wall) > de2) return;
            bg[i] = true;
            stack.Push(i);
        }

        void TryLab(int x, int y)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (bg[i]) return;
            if (ColorMath.De2(lab[i], wall) > de2) return;
            bg[i] = true;
            stack.Push(i);
        }

        for (int x = 0; x < w; x++)
        {
            SeedLab(x, 0);
            SeedLab(x, h - 1);
        }

        for (int y = 0; y < h; y++)
        {
            SeedLab(0, y);
            SeedLab(w - 1, y);
        }

        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % w;
            int y = p / w;
            TryLab(x - 1, y);
            TryLab(x + 1, y);
            TryLab(x, y - 1);
            TryLab(x, y + 1);
        }

        var fg = new Mask2D(w, h);
        for (int i = 0; i < fg.Data.Length; i++)
            if (!bg[i]) fg.Data[i] = 255;

        // Strips the border-touching part of the largest component, but keeps the stripped version
        // only if it is nonempty and over 4% of the image.
        var biggest = fg.LargestComponent();
        var cleaned = DropBorderConnected(biggest);
        double area = (double)w * h;
        if (!cleaned.Bounds().IsEmpty && cleaned.CountOn() > area * 0.04)
            return cleaned;
        return biggest;
    }

    /// <summary>
    /// RGB variant of the border flood: a pixel joins the background when its squared distance to
    /// the MedianCorners colour is at most colorDist2. The default 5184 is 72 squared, one of
    /// BestForeground's thresholds.
    /// </summary>
    public static Mask2D Foreground(Image<Rgba32> image, int colorDist2 = 5184)
    {
        int w = image.Width, h = image.Height;
        var bg = new bool[w * h];
        var pixels = new Rgba32[w * h];
        image.CopyPixelDataTo(pixels);
        var border = ColorMath.MedianCorners(
            (x, y) => pixels[y * w + x], w, h, 18);
        var stack = new Stack<int>();

        void Add(int x, int y)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (bg[i]) return;
            if (ColorMath.Dist2(pixels[i], border) > colorDist2) return;
            bg[i] = true;
            stack.Push(i);
        }

        for (int x = 0; x < w; x++)
        {
            Add(x, 0);
            Add(x, h - 1);
        }

        for (int y = 0; y < h; y++)
        {
            Add(0, y);
            Add(w - 1, y);
        }

        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % w, y = p / w;
            Add(x - 1, y);
            Add(x + 1, y);
            Add(x, y - 1);
            Add(x, y + 1);
        }

        var fg = new Mask2D(w, h);
        for (int i = 0; i < pixels.Length; i++)
            if (!bg[i]) fg.Data[i] = 255;

        var biggest = fg.LargestComponent();
        var cleaned = DropBorderConnected(biggest);
        double area = (double)w * h;
        if (!cleaned.Bounds().IsEmpty && cleaned.CountOn() > area * 0.04)
            return cleaned;
        return biggest;
    }

    /// <summary>
    /// Removes the on pixels that a 4-connected flood reaches from the image border, then returns
    /// the largest remaining component, so parts touching the frame never survive.
    /// </summary>
    public static Mask2D DropBorderConnected(Mask2D mask)
    {
        int w = mask.Width, h = mask.Height;
        var drop = new bool[w * h];
        var stack = new Stack<int>();
        void Try(int x, int y)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (drop[i] || mask.Data[i] == 0) return;
            drop[i] = true;
            stack.Push(i);
        }

        for (int x = 0; x < w; x++)
        {
            Try(x, 0);
            Try(x, h - 1);
        }

        for (int y = 0; y < h; y++)
        {
            Try(0, y);
            Try(w - 1, y);
        }

        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % w, y = p / w;
            Try(x - 1, y);
            Try(x + 1, y);
            Try(x, y - 1);
            Try(x, y + 1);
        }

        var o = new Mask2D(w, h);
        for (int i = 0; i < o.Data.Length; i++)
            if (mask.Data[i] != 0 && !drop[i]) o.Data[i] = 255;
        return o.LargestComponent();
    }

    /// <summary>
    /// The shell colour is the per-channel median over the mask's silhouette. The peel floods
    /// inward from the silhouette through mask pixels within colorDist2 of that colour. The mask is
    /// returned unchanged if sizes differ, if the outline has fewer than 8 points, or if the
    /// remaining box is under 15% of the old box area.
    /// </summary>
    public static Mask2D PeelOuterShell(Image<Rgba32> image, Mask2D current, int colorDist2 = 5184)
    {
        int w = image.Width, h = image.Height;
        if (current.Width != w || current.Height != h) return current;
        var pixels = new Rgba32[w * h];
        image.CopyPixelDataTo(pixels);
        var rs = new List<byte>();
        var gs = new List<byte>();
        var bs = new List<byte>();
        var outline = Silhouette(current);
        if (outline.Count < 8) return current;
        foreach (var p in outline)
        {
            int x = (int)Math.Round(p.X);
            int y = (int)Math.Round(p.Y);
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) continue;
            var c = pixels[y * w + x];
            rs.Add(c.R);
            gs.Add(c.G);
            bs.Add(c.B);
        }

        rs.Sort(); gs.Sort(); bs.Sort();
        int mid = rs.Count / 2;
        // The outline lies inside an equally sized mask, so the lists are never empty here. A
        // per-channel median may form a colour that no single pixel has.
        var shell = new Rgba32(rs[mid], gs[mid], bs[mid], 255);
        var peeled = new bool[w * h];
        var stack = new Stack<int>();

        void Try(int x, int y)
        {
            if ((uint)x >= (uint)w || (uint)y >= (uint)h) return;
            int i = y * w + x;
            if (peeled[i] || current.Data[i] == 0) return;
            if (ColorMath.Dist2(pixels[i], shell) > colorDist2) return;
            peeled[i] = true;
            stack.Push(i);
        }

        foreach (var p in outline)
            Try((int)Math.Round(p.X), (int)Math.Round(p.Y));

        while (stack.Count > 0)
        {
            int p = stack.Pop();
            int x = p % w, y = p / w;
            Try(x - 1, y);
            Try(x + 1, y);
            Try(x, y - 1);
            Try(x, y + 1);
        }

        var peeledMask = new Mask2D(w, h);
        for (int i = 0; i < peeledMask.Data.Length; i++)
            if (current.Data[i] != 0 && !peeled[i]) peeledMask.Data[i] = 255;

        var large = peeledMask.LargestComponent();
        var oldB = current.Bounds();
        var newB = large.Bounds();
        if (newB.IsEmpty || newB.Area < oldB.Area * 0.15)
            return current;
        return large;
    }

    /// <summary>
    /// Border tests come first, so the neighbour reads never leave the mask.
    /// </summary>
    public static List<PointD> Silhouette(Mask2D mask)
    {
        var pts = new List<PointD>();
        for (int y = 0; y < mask.Height; y++)
            for (int x = 0; x < mask.Width; x++)
            {
                if (mask[x, y] == 0) continue;
                bool edge = x == 0 || y == 0 || x == mask.Width - 1 || y == mask.Height - 1
                    || mask[x - 1, y] == 0 || mask[x + 1, y] == 0
                    || mask[x, y - 1] == 0 || mask[x, y + 1] == 0;
                if (edge) pts.Add(new PointD(x, y));
            }

        return pts;
    }

    /// <summary>
    /// center is 1 when the box centre meets the image centre and falls to 0 at 0.35 of the
    /// diagonal; for 1000x800 a 100-pixel offset gives about 0.78. Fill values give these
    /// covScores: 0.5 gives 1.05, 0.85 gives 0.25, and 0.9 gives 0. Worked example with fill 0.5,
    /// solidity 0.9, that center and a centre hit: 2.52+1.26+0.78+1.6 = 6.16.
    /// </summary>
    private static double Score(Mask2D fg, int w, int h)
    {
        var b = fg.Bounds();
        if (b.IsEmpty) return double.NegativeInfinity;
        double cx = b.X + b.Width / 2.0 - w / 2.0;
        double cy = b.Y + b.Height / 2.0 - h / 2.0;
        double diag = Math.Sqrt(w * (double)w + h * (double)h);
        double center = 1.0 - Math.Min(1.0, Math.Sqrt(cx * cx + cy * cy) / (diag * 0.35));
        double fill = b.Area / (double)(w * h);
        double covScore = fill switch
        {
            > 0.08 and < 0.78 => 0.55 + fill,
            > 0.05 and < 0.88 => 0.25,
            _ => 0.0,
        };

        var outline = Silhouette(fg);
        // A score of -1 is low but still above an empty mask's negative infinity, so
        // BestForeground can still choose such a mask.
        if (outline.Count < 8) return -1.0;
        var hullArea = Hull.PolygonArea(Hull.Convex(outline));
        int area = fg.CountOn();
        double solid = hullArea > 1 ? Math.Min(1.0, area / hullArea) : 0;

        int ccx = w / 2, ccy = h / 2;
        double centerHit = fg.IsOn(ccx, ccy) ? 1.6 : -2.4;
        return covScore * 2.4 + solid * 1.4 + center + centerHit;
    }
}
