namespace PaintingCrop.Core;

/// <summary>
/// Four corners in image coordinates, in the order top-left, top-right, bottom-right,
/// bottom-left. Edge i runs from corner i to corner i + 1, so edges 0 and 2 are the top and
/// bottom, 1 and 3 the right and left sides. A quad never changes; edits make a new one, so undo
/// snapshots can hold quads as they are.
/// </summary>
public sealed class Quad
{
    private readonly PointD[] _corners;

    public Quad(PointD topLeft, PointD topRight, PointD bottomRight, PointD bottomLeft)
        : this(new[] { topLeft, topRight, bottomRight, bottomLeft })
    {
    }

    public Quad(PointD[] corners)
    {
        if (corners.Length != 4) throw new ArgumentException("A quad has four corners.", nameof(corners));
        _corners = (PointD[])corners.Clone();
    }

    public IReadOnlyList<PointD> Corners => _corners;

    public Quad Map(Func<PointD, PointD> map) => new(_corners.Select(map).ToArray());

    public (PointD A, PointD B) Edge(int i) => (_corners[i], _corners[(i + 1) % 4]);

    public double EdgeLength(int i) => (_corners[(i + 1) % 4] - _corners[i]).Length;

    /// <summary>Unit normal of edge i pointing into the quad, whichever way the corners wind.</summary>
    public PointD InwardNormal(int i)
    {
        var (a, b) = Edge(i);
        var d = (b - a).Normalized();
        // With y down, a positive shoelace sum means the corners run clockwise on screen, and the
        // inside then lies to the right of each edge: (-dy, dx).
        return Hull.SignedArea(_corners) >= 0 ? new PointD(-d.Y, d.X) : new PointD(d.Y, -d.X);
    }

    /// <summary>Even-odd ray test, so a quad dragged into a bow tie still answers.</summary>
    public bool Contains(PointD p)
    {
        bool inside = false;
        for (int i = 0, j = 3; i < 4; j = i++)
        {
            var a = _corners[i];
            var b = _corners[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Distance to the nearest edge segment; edge is that segment's index.</summary>
    public double DistanceToNearestEdge(PointD p, out int edge)
    {
        double best = double.MaxValue;
        edge = 0;
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = Edge(i);
            var d = b - a;
            double len2 = d.X * d.X + d.Y * d.Y;
            double t = len2 > 0 ? Math.Clamp(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / len2, 0, 1) : 0;
            double dist = (p - (a + d * t)).Length;
            if (dist < best)
            {
                best = dist;
                edge = i;
            }
        }
        return best;
    }

    public double Area => Hull.PolygonArea(_corners);

    public PointD Center => new(_corners.Average(c => c.X), _corners.Average(c => c.Y));

    public IntRect AxisAlignedBounds(int imageWidth, int imageHeight)
    {
        int x0 = (int)Math.Floor(_corners.Min(c => c.X));
        int y0 = (int)Math.Floor(_corners.Min(c => c.Y));
        int x1 = (int)Math.Ceiling(_corners.Max(c => c.X));
        int y1 = (int)Math.Ceiling(_corners.Max(c => c.Y));
        return new IntRect(x0, y0, x1 - x0, y1 - y0).ClampTo(imageWidth, imageHeight);
    }

    /// <summary>
    /// Opposite edges within maxRatio of each other (longer over shorter) and every corner within
    /// maxDegrees of a right angle.
    /// </summary>
    public bool IsNearRectangle(double maxRatio, double maxDegrees)
    {
        for (int i = 0; i < 2; i++)
        {
            double a = EdgeLength(i), b = EdgeLength(i + 2);
            if (Math.Min(a, b) <= 0 || Math.Max(a, b) / Math.Min(a, b) > maxRatio) return false;
        }
        for (int i = 0; i < 4; i++)
        {
            var u = (_corners[(i + 3) % 4] - _corners[i]).Normalized();
            var v = (_corners[(i + 1) % 4] - _corners[i]).Normalized();
            double degrees = Math.Acos(Math.Clamp(u.X * v.X + u.Y * v.Y, -1, 1)) * 180 / Math.PI;
            if (Math.Abs(degrees - 90) > maxDegrees) return false;
        }
        return true;
    }

    /// <summary>Some opposite edge pair past ratio, or some corner past degrees off square.</summary>
    public bool HasStrongPerspective(double ratio, double degrees) => !IsNearRectangle(ratio, degrees);

    /// <summary>
    /// The rotation that levels the quad when passed to Deskew.Rotate: minus the mean tilt of the
    /// edges, top and bottom measured from horizontal, the sides from vertical.
    /// </summary>
    public double DeskewDegrees()
    {
        var (tl, tr, br, bl) = (_corners[0], _corners[1], _corners[2], _corners[3]);
        // RotateMap turns (1, 0) towards +y for positive degrees, so an edge that falls to the
        // right by t degrees is levelled by -t.
        double top = Math.Atan2(tr.Y - tl.Y, tr.X - tl.X);
        double bottom = Math.Atan2(br.Y - bl.Y, br.X - bl.X);
        // The same turn takes (0, 1) to (-sin t, cos t), so a side's tilt is atan2(-dx, dy).
        double right = Math.Atan2(-(br.X - tr.X), br.Y - tr.Y);
        double left = Math.Atan2(-(bl.X - tl.X), bl.Y - tl.Y);
        return -(top + bottom + right + left) / 4 * 180 / Math.PI;
    }
}
