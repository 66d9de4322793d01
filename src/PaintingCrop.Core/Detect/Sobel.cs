/*
 * Computes a Sobel gradient magnitude of image luminance, returned as a row-major byte per pixel.
 * Luminance uses integer 299/587/114 weights divided by 1000. Border rows and columns stay 0
 * because the 3x3 kernel needs all eight neighbours. The magnitude is scaled by 0.25 and clamped:
 * a vertical step from 0 to 255 gives gx = 1020, hence 255.
 */
using System;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

internal static class Sobel
{
    public static byte[] Magnitude(Image<Rgba32> image)
    {
        var w = image.Width;
        var h = image.Height;
        var gray = new int[w * h];

        image.ProcessPixelRows(acc =>
        {
            for (var y = 0; y < h; y++)
            {
                var row = acc.GetRowSpan(y);
                var o = y * w;
                for (var x = 0; x < w; x++)
                {
                    var p = row[x];
                    gray[o + x] = (p.R * 299 + p.G * 587 + p.B * 114) / 1000;
                }
            }
        });

        var mag = new byte[w * h];
        for (var y = 1; y < h - 1; y++)
        for (var x = 1; x < w - 1; x++)
        {
            var i = y * w + x;
            var gx = -gray[i - w - 1] + gray[i - w + 1] - 2 * gray[i - 1] + 2 * gray[i + 1] - gray[i + w - 1] + gray[i + w + 1];
            var gy = -gray[i - w - 1] - 2 * gray[i - w] - gray[i - w + 1] + gray[i + w - 1] + 2 * gray[i + w] + gray[i + w + 1];
            var m = Math.Sqrt(gx * gx + gy * gy);
            mag[i] = (byte)Math.Clamp((int)(m * 0.25), 0, 255);
        }

        return mag;
    }
}
