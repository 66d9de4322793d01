namespace PaintingCrop.Core;

/// <summary>
/// Point or vector in image coordinates (x right, y down), in pixels.
/// </summary>
public readonly record struct PointD(double X, double Y)
{
    public static PointD operator +(PointD a, PointD b) => new(a.X + b.X, a.Y + b.Y);
    public static PointD operator -(PointD a, PointD b) => new(a.X - b.X, a.Y - b.Y);
    public static PointD operator *(PointD a, double k) => new(a.X * k, a.Y * k);
    public static PointD operator /(PointD a, double k) => new(a.X / k, a.Y / k);

    public double Length => Math.Sqrt(X * X + Y * Y);

    /// <summary>Unit vector in the same direction; the zero vector stays zero.</summary>
    public PointD Normalized()
    {
        double len = Length;
        return len > 0 ? this / len : this;
    }

    /// <summary>Z component of the 3D cross product; its sign tells which side other lies on.</summary>
    public double Cross(PointD other) => X * other.Y - Y * other.X;
}
