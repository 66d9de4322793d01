/*
 * Produces a SkiaSharp preview bitmap from a full-size ImageSharp RGBA image. It returns the
 * factor that maps full-size coordinates to preview coordinates, and only ever shrinks the image.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SkiaSharp;

namespace PaintingCrop;

internal static class PreviewBitmap
{
	public const int LongEdge = 2048;

	public static (SKBitmap bmp, double scale) From(Image<Rgba32> full)
	{
		var longEdge = Math.Max(full.Width, full.Height);
		// For example, a 4096×3000 photo gets scale 0.5 and becomes 2048×1500, while any image
		// whose long edge is at most 2048 keeps scale 1.
		var scale = longEdge > LongEdge ? LongEdge / (double)longEdge : 1.0;
		var w = Math.Max(1, (int)Math.Round(full.Width * scale));
		var h = Math.Max(1, (int)Math.Round(full.Height * scale));

		using var temp = scale < 1.0
			? full.Clone(c => c.Resize(w, h, KnownResamplers.Box))
			: full.Clone();

		var bmp = new SKBitmap(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul);
		var ptr = bmp.GetPixels();
		if (ptr == nint.Zero)
			throw new InvalidOperationException("Could not lock preview pixels.");

		unsafe
		{
			var dest = (byte*)ptr.ToPointer();
			temp.ProcessPixelRows(acc =>
			{
				for (var y = 0; y < h; y++)
				{
					var row = acc.GetRowSpan(y);
					// RowBytes can exceed w*4, so each row is addressed by its stride; channels
					// are swapped from RGBA into Skia's BGRA order.
					var destRow = dest + y * bmp.RowBytes;
					for (var x = 0; x < w; x++)
					{
						var p = row[x];
						destRow[x * 4 + 0] = p.B;
						destRow[x * 4 + 1] = p.G;
						destRow[x * 4 + 2] = p.R;
						destRow[x * 4 + 3] = p.A;
					}
				}
			});
		}

		return (bmp, scale);
	}
}
