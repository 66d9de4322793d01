namespace PaintingCrop.Core;

/// <summary>Projective map of the plane as a 3x3 matrix, row by row in a double[9], h[8] = 1.</summary>
public static class Homography
{
    /// <summary>The map that takes each from[i] to to[i]; a degenerate quad throws.</summary>
    public static double[] Compute(IReadOnlyList<PointD> from, IReadOnlyList<PointD> to)
    {
        // Each pair gives two rows of x' (h6 x + h7 y + 1) = h0 x + h1 y + h2, and the same for y'.
        var a = new double[8, 9];
        for (int i = 0; i < 4; i++)
        {
            double x = from[i].X, y = from[i].Y, u = to[i].X, v = to[i].Y;
            double[] ru = { x, y, 1, 0, 0, 0, -x * u, -y * u, u };
            double[] rv = { 0, 0, 0, x, y, 1, -x * v, -y * v, v };
            for (int j = 0; j < 9; j++)
            {
                a[2 * i, j] = ru[j];
                a[2 * i + 1, j] = rv[j];
            }
        }

        for (int col = 0; col < 8; col++)
        {
            int pivot = col;
            for (int r = col + 1; r < 8; r++)
                if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            if (Math.Abs(a[pivot, col]) < 1e-10)
                throw new ArgumentException("Degenerate quad: three corners lie on one line.");
            for (int j = 0; j < 9; j++)
                (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
            for (int r = 0; r < 8; r++)
            {
                if (r == col) continue;
                double f = a[r, col] / a[col, col];
                for (int j = col; j < 9; j++)
                    a[r, j] -= f * a[col, j];
            }
        }

        var h = new double[9];
        for (int i = 0; i < 8; i++)
            h[i] = a[i, 8] / a[i, i];
        h[8] = 1;
        return h;
    }

    public static double[] Invert(double[] h)
    {
        double det = h[0] * (h[4] * h[8] - h[5] * h[7])
                     - h[1] * (h[3] * h[8] - h[5] * h[6])
                     + h[2] * (h[3] * h[7] - h[4] * h[6]);
        if (Math.Abs(det) < 1e-12) throw new ArgumentException("Degenerate homography.");
        return new[]
        {
            (h[4] * h[8] - h[5] * h[7]) / det, (h[2] * h[7] - h[1] * h[8]) / det, (h[1] * h[5] - h[2] * h[4]) / det,
            (h[5] * h[6] - h[3] * h[8]) / det, (h[0] * h[8] - h[2] * h[6]) / det, (h[2] * h[3] - h[0] * h[5]) / det,
            (h[3] * h[7] - h[4] * h[6]) / det, (h[1] * h[6] - h[0] * h[7]) / det, (h[0] * h[4] - h[1] * h[3]) / det,
        };
    }

    public static PointD Apply(double[] h, PointD p)
    {
        double w = h[6] * p.X + h[7] * p.Y + h[8];
        return new PointD((h[0] * p.X + h[1] * p.Y + h[2]) / w, (h[3] * p.X + h[4] * p.Y + h[5]) / w);
    }
}
