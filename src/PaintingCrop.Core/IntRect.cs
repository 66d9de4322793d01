namespace PaintingCrop.Core;

/// <summary>
/// Integer rectangle in image coordinates.
/// (X, Y) is the top-left corner; Width/Height are sizes.
/// </summary>
public readonly record struct IntRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;
    public int Area => Width * Height;

    public IntRect ClampTo(int imageWidth, int imageHeight)
    {
        // Math.Max stops Math.Clamp from throwing when the image size is negative.
        int cx = Math.Clamp(X, 0, Math.Max(0, imageWidth));
        int cy = Math.Clamp(Y, 0, Math.Max(0, imageHeight));
        int cr = Math.Clamp(Right, 0, imageWidth);
        int cb = Math.Clamp(Bottom, 0, imageHeight);
        // A rectangle that lies wholly outside the image ends with zero width or height, so
        // IsEmpty is true. For example, (-10, 5, 30, 20) in a 15x15 image becomes (0, 5, 15, 10).
        int w = Math.Max(0, cr - cx);
        int h = Math.Max(0, cb - cy);
        return new IntRect(cx, cy, w, h);
    }

    public bool IsEmpty => Width <= 0 || Height <= 0;
}
