namespace PaintingCrop.Core;

/// <summary>
/// Affine mapping that was applied to produce a rotated/deskewed image.
/// </summary>
public readonly record struct RotateMap(
    double Degrees,
    double SrcCx,
    double SrcCy,
    double DstCx,
    double DstCy,
    int SrcWidth,
    int SrcHeight,
    int DstWidth,
    int DstHeight)
{
    /// <summary>
    /// Both centres sit at half size, so Map with zero degrees returns points unchanged.
    /// </summary>
    public static RotateMap Identity(int width, int height) =>
        new(0.0, width / 2.0, height / 2.0, width / 2.0, height / 2.0, width, height, width, height);

    /// <summary>
    /// Map a point from source coordinates to deskewed (output) coordinates.
    /// p' = R(θ) * (p − SrcCenter) + DstCenter   (rotating by +Degrees CCW
    /// in standard math coords; in image coords with y-down the visual effect
    /// matches the slider direction the user sees).
    /// </summary>
    public PointD Map(PointD p)
    {
        // A near-zero angle returns p as is, even if the source and destination centres differ.
        if (Math.Abs(Degrees) < 1e-12) return p;
        double rad = Degrees * Math.PI / 180.0;
        double ca = Math.Cos(rad);
        double sa = Math.Sin(rad);
        double dx = p.X - SrcCx;
        double dy = p.Y - SrcCy;
        // Standard rotation about the source centre. For example, at 90° an offset of (10, 0)
        // becomes about (0, 10) before the destination centre is added.
        double rx = dx * ca - dy * sa;
        double ry = dx * sa + dy * ca;
        return new PointD(rx + DstCx, ry + DstCy);
    }
}
