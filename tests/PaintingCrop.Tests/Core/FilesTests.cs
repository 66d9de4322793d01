/*
 * Checks the file side of cropping: a rectangular batch over mixed inputs, and single exports in
 * JPEG, PNG and TIFF. The batch test follows results, skips, errors, progress and cancellation;
 * the export test attaches an ICC profile to a source photo and checks which written files carry
 * it and with which encoder settings.
 */
using PaintingCrop.Core;
using PaintingCrop.Core.Batch;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Formats.Tiff.Constants;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Tests.Core;

public class FilesTests
{
    [Fact]
    public void Batch_exports_confident_frames_and_skips_a_plain_picture_and_a_file_that_is_no_image()
    {
        // The junk file has an image extension but text content, so it reaches the decoder and
        // fails there rather than being filtered by name.
        var dir = Scenes.TempDir();
        var junk = Path.Combine(dir, "notes.jpg");
        File.WriteAllText(junk, "not an image");
        string[] paths =
        [
            Scenes.Save(Scenes.Framed(), dir, "a.png"),
            Scenes.Save(new Image<Rgba32>(300, 200, new Rgba32(128, 128, 128)), dir, "grey.png"),
            Scenes.Save(Scenes.Framed(3), dir, "b.png"),
            junk,
        ];
        var progress = new List<BatchProgress>();
        var result = RectangularBatch.Run(paths, Path.Combine(dir, "out"), progress: new SyncProgress(progress));

        // The four exported files come from the two framed photos; the grey picture and the junk
        // file export nothing.
        Assert.Equal(4, result.ExportedCount);
        Assert.All(result.Exported, p => Assert.True(File.Exists(p)));
        // Skips are listed in input order.
        Assert.Equal(new[] { paths[1], junk }, result.Skipped);
        // The failure is reported once, prefixed with the bad file's name.
        Assert.StartsWith("notes.jpg:", Assert.Single(result.Errors));
        // Progress reports carry the total of all four inputs, including the ones that are
        // skipped.
        Assert.Contains(progress, p => p.Index == 3 && p.Total == 4);

        using var cts = new CancellationTokenSource();
        cts.Cancel();
        // The token is already cancelled before Run starts, so it throws instead of returning a
        // result.
        Assert.Throws<OperationCanceledException>(() => RectangularBatch.Run(paths, dir, ct: cts.Token));
    }

    [Fact]
    public void Jpeg_and_tiff_exports_carry_their_settings_and_the_photos_profile_but_the_mask_does_not()
    {
        var dir = Scenes.TempDir();
        var photo = Scenes.Framed();
        // A profile with only its colour spaces set is enough for it to be read back from the JPEG
        // as the source's profile.
        var icc = new IccProfile();
        icc.Header.DataColorSpace = IccColorSpaceType.Rgb;
        icc.Header.ProfileConnectionSpace = IccColorSpaceType.CieXyz;
        photo.Metadata.IccProfile = icc;
        var path = Path.Combine(dir, "tagged.jpg");
        photo.SaveAsJpeg(path, new JpegEncoder { Quality = 100 });
        using var doc = CropDocument.Open(path);
        Assert.NotNull(doc.Source.IccProfile);
        doc.Detect();

        doc.Format = ExportFormat.Jpeg;
        var jpegPath = doc.ExportWithFrame().ImagePath;
        Assert.EndsWith(".jpg", jpegPath);
        using (var jpeg = Image.Load(jpegPath))
        {
            // The export writes quality 95 and 4:4:4 chroma, whatever the source JPEG was saved
            // with.
            Assert.Equal(95, jpeg.Metadata.GetJpegMetadata().Quality);
            Assert.Equal(JpegColorType.YCbCrRatio444, jpeg.Metadata.GetJpegMetadata().ColorType);
            Assert.NotNull(jpeg.Metadata.IccProfile);
        }

        doc.Format = ExportFormat.Png;
        var pngPath = doc.ExportPaintingOnly().ImagePath;
        doc.Format = ExportFormat.Tiff;
        var tiffPath = doc.ExportPaintingOnly().ImagePath;
        // Changing only the format gives a new path, so the TIFF does not overwrite the PNG.
        Assert.NotEqual(pngPath, tiffPath);
        using (var tiff = Image.Load<Rgba32>(tiffPath))
        using (var png = Image.Load<Rgba32>(pngPath))
        {
            Assert.Equal(TiffCompression.Deflate, tiff.Frames.RootFrame.Metadata.GetTiffMetadata().Compression);
            Assert.NotNull(tiff.Frames.RootFrame.Metadata.IccProfile);
            Assert.Equal((png.Width, png.Height), (tiff.Width, tiff.Height));
            // Every pixel matches, so the deflate TIFF and the PNG hold the same image.
            for (int y = 0; y < png.Height; y++)
                for (int x = 0; x < png.Width; x++)
                    Assert.Equal(png[x, y], tiff[x, y]);
        }
        // ImageSharp 2 reads no iCCP chunk back, so the PNG files are searched for it.
        Assert.Contains("iCCP", File.ReadAllText(pngPath, System.Text.Encoding.Latin1));

        // In odd-shape mode the framed export names its file after the format it writes.
        doc.Mode = CropMode.OddShape;
        doc.Detect();
        doc.Format = ExportFormat.Jpeg;
        var odd = doc.ExportWithFrame();
        Assert.EndsWith(".jpg", odd.ImagePath);
        Assert.Equal("JPEG", Image.DetectFormat(odd.ImagePath)!.Name);
        // The mask file is checked the same way and has no profile chunk.
        Assert.DoesNotContain("iCCP", File.ReadAllText(odd.MaskPath!, System.Text.Encoding.Latin1));
    }

    /// <summary>Progress&lt;T&gt; reports on the thread pool; this one records at once.</summary>
    private sealed class SyncProgress(List<BatchProgress> seen) : IProgress<BatchProgress>
    {
        /// <summary>
        /// Adds on the calling thread in report order, so the list is complete when Run returns.
        /// </summary>
        public void Report(BatchProgress value) => seen.Add(value);
    }
}
