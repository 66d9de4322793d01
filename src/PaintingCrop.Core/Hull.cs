namespace PaintingCrop.Core;

/// <summary>Convex hulls, polygon areas and the quadrilateral fit around an outline.</summary>
public static class Hull
{
    /// <summary>Convex hull by the monotone chain; duplicate and collinear points are dropped.</summary>
    public static List<PointD> Convex(IEnumerable<PointD> points)
    {
        var pts = points.Distinct().OrderBy(p => p.X).ThenBy(p => p.Y).ToList();
        if (pts.Count < 3) return pts;
        var hull = new List<PointD>(pts.Count + 1);
        // The lower chain runs left to right, the upper one back; the second stops where the first
        // began, so neither end point is kept twice.
        for (int pass = 0; pass < 2; pass++)
        {
            int floor = pass == 0 ? 2 : hull.Count + 1;
            foreach (var p in pass == 0 ? pts : Enumerable.Reverse(pts).Skip(1))
            {
                while (hull.Count >= floor && (hull[^1] - hull[^2]).Cross(p - hull[^1]) <= 0)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
        }
        hull.RemoveAt(hull.Count - 1);
        return hull;
    }

    public static double PolygonArea(IReadOnlyList<PointD> points) => Math.Abs(SignedArea(points));

    /// <summary>
    /// Smallest quadrilateral found around the points' hull, corners in Quad order. The hull is
    /// first cut down to candidateEdges edges by collapsing, again and again, the edge whose
    /// removal adds the least area; then every choice of four of those edge lines is tried and
    /// the smallest closed quadrilateral wins, so a keystoned outline keeps its keystone.
    /// </summary>
    public static Quad MinAreaQuad(IReadOnlyList<PointD> points, int candidateEdges)
    {
        var hull = Convex(points);
        if (hull.Count < 3)
            throw new ArgumentException("No quadrilateral fits: fewer than three points off one line.", nameof(points));
        if (hull.Count == 3)
        {
            // A triangle is its own smallest outline; the midpoint of its longest side makes the
            // fourth corner.
            int longest = Enumerable.Range(0, 3).MaxBy(i => (hull[(i + 1) % 3] - hull[i]).Length);
            hull.Insert(longest + 1, (hull[longest] + hull[(longest + 1) % 3]) / 2);
            return Ordered(hull);
        }

        double sign = Math.Sign(SignedArea(hull));
        while (hull.Count > Math.Max(4, candidateEdges))
        {
            int n = hull.Count, cheapest = -1;
            double least = double.MaxValue;
            PointD meet = default;
            for (int i = 0; i < n; i++)
            {
                var a = hull[i];
                var b = hull[(i + 1) % n];
                if (!Meet(hull[(i + n - 1) % n], a, b, hull[(i + 2) % n], sign, out var p)) continue;
                double added = Math.Abs((a - p).Cross(b - p)) / 2;
                if (added < least) (least, cheapest, meet) = (added, i, p);
            }
            hull[cheapest] = meet;
            hull.RemoveAt((cheapest + 1) % n);
        }

        PointD[]? best = null;
        double bestArea = double.MaxValue;
        int m = hull.Count;
        var chosen = new int[4];
        var corners = new PointD[4];
        for (chosen[0] = 0; chosen[0] < m; chosen[0]++)
        for (chosen[1] = chosen[0] + 1; chosen[1] < m; chosen[1]++)
        for (chosen[2] = chosen[1] + 1; chosen[2] < m; chosen[2]++)
        for (chosen[3] = chosen[2] + 1; chosen[3] < m; chosen[3]++)
        {
            bool closed = true;
            for (int k = 0; k < 4 && closed; k++)
            {
                int e = chosen[k], f = chosen[(k + 1) % 4];
                closed = Meet(hull[e], hull[(e + 1) % m], hull[f], hull[(f + 1) % m], sign, out corners[k]);
            }
            if (!closed) continue;
            double area = PolygonArea(corners);
            if (area < bestArea) (bestArea, best) = (area, (PointD[])corners.Clone());
        }
        return Ordered(best!);
    }

    /// <summary>
    /// Where the line through a1, a2 meets the line through b1, b2, when the hull turns by less
    /// than half a circle from the first to the second, so the two close a corner outside it.
    /// </summary>
    private static bool Meet(PointD a1, PointD a2, PointD b1, PointD b2, double sign, out PointD p)
    {
        var da = a2 - a1;
        var db = b2 - b1;
        double cross = da.Cross(db);
        p = default;
        if (cross * sign <= 1e-9) return false;
        p = a1 + da * ((b1 - a1).Cross(db) / cross);
        return true;
    }

    /// <summary>Clockwise on screen (y down), starting at the corner nearest the top left.</summary>
    private static Quad Ordered(IReadOnlyList<PointD> corners)
    {
        var c = corners.ToList();
        if (SignedArea(c) < 0) c.Reverse();
        int first = Enumerable.Range(0, 4).MinBy(i => c[i].X + c[i].Y);
        return new Quad(Enumerable.Range(0, 4).Select(i => c[(first + i) % 4]).ToArray());
    }

    /// <summary>Shoelace sum; with y down, positive when the points run clockwise on screen.</summary>
    internal static double SignedArea(IReadOnlyList<PointD> points)
    {
        double s = 0;
        for (int i = 0; i < points.Count; i++)
            s += points[i].Cross(points[(i + 1) % points.Count]);
        return s / 2;
    }
}
