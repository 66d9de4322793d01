using PaintingCrop.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Tests;

/// <summary>Photos the tests draw themselves: a plain wall, a frame, a painted surface.</summary>
internal static class Scenes
{
    public static readonly Rgba32 Wall = new(200, 198, 190);
    public static readonly Rgba32 Frame = new(92, 60, 28);
    public static readonly Rgba32 Paint = new(40, 90, 170);

    /// <summary>Frame 240x180 at (80, 60) in a 400x300 wall, painted surface 20 px inside it.</summary>
    public static Image<Rgba32> Framed(double degrees = 0) => Draw(400, 300,
        (Box(80, 60, 320, 240, degrees), Frame), (Box(100, 80, 300, 220, degrees), Paint));

    /// <summary>Frame narrower at the top, as a shot from below sees it.</summary>
    public static Image<Rgba32> Keystoned() => Draw(400, 300,
        ([new(130, 60), new(270, 60), new(330, 240), new(70, 240)], Frame),
        ([new(145, 80), new(255, 80), new(305, 220), new(95, 220)], Paint));

    /// <summary>A painted disc of radius 80 at the picture centre, no frame.</summary>
    public static Image<Rgba32> Disc() => Draw(400, 300, (Enumerable.Range(0, 64)
        .Select(i => new PointD(200 + 80 * Math.Cos(i * Math.PI / 32), 150 + 80 * Math.Sin(i * Math.PI / 32)))
        .ToArray(), Paint));

    /// <summary>Corners of the box, turned by degrees about the picture centre (200, 150).</summary>
    public static PointD[] Box(double x0, double y0, double x1, double y1, double degrees)
    {
        double rad = degrees * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
        PointD Turn(double x, double y) =>
            new(200 + (x - 200) * cos - (y - 150) * sin, 150 + (x - 200) * sin + (y - 150) * cos);
        return [Turn(x0, y0), Turn(x1, y0), Turn(x1, y1), Turn(x0, y1)];
    }

    /// <summary>Later shapes paint over earlier ones.</summary>
    public static Image<Rgba32> Draw(int w, int h, params (PointD[] Shape, Rgba32 Color)[] shapes)
    {
        var image = new Image<Rgba32>(w, h, Wall);
        foreach (var (shape, color) in shapes)
        {
            var mask = Mask2D.FillConvex(w, h, shape);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    if (mask.IsOn(x, y)) image[x, y] = color;
        }
        return image;
    }

    public static string Save(Image<Rgba32> image, string dir, string name)
    {
        var path = Path.Combine(dir, name);
        image.SaveAsPng(path);
        image.Dispose();
        return path;
    }

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "paintingcrop-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
