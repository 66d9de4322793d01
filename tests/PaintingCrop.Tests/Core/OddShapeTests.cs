/*
 * Checks odd-shape cropping of a disc photo: automatic detection, shaped export cut to the mask's
 * bounds, fill colour and soft edges, the wall flood used for detection, and seeding and brushing
 * by hand with undo. A document opened without detection has no mask until SeedMask or detection
 * sets one, and export refuses to run until there is a silhouette.
 */
using PaintingCrop.Core;
using PaintingCrop.Core.Detect;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Tests.Core;

public class OddShapeTests
{
    private static CropDocument DetectedDisc()
    {
        var doc = CropDocument.Open(Scenes.Save(Scenes.Disc(), Scenes.TempDir(), "tondo.png"));
        doc.Mode = CropMode.OddShape;
        doc.Detect();
        return doc;
    }

    [Fact]
    public void Shaped_export_cuts_the_disc_out_on_transparency_and_writes_its_binary_mask()
    {
        using var doc = DetectedDisc();
        // Detection found the disc itself, so no hand-drawn mask is asked for.
        Assert.False(doc.NeedsUserMask);
        Assert.True(doc.Mask!.IsOn(200, 150));
        Assert.False(doc.Mask.IsOn(5, 5));

        var files = doc.ExportShaped();
        Assert.EndsWith(".png", files.ImagePath);
        using var image = Image.Load<Rgba32>(files.ImagePath);
        using var mask = Image.Load<L8>(files.MaskPath!);
        Assert.Equal((image.Width, image.Height), (mask.Width, mask.Height));
        var b = doc.Mask.Bounds();
        // The export is cropped to the mask's bounding box, so image pixel (x, y) is photo pixel
        // (x + b.X, y + b.Y).
        Assert.Equal((b.Width, b.Height), (image.Width, image.Height));
        // Corners of the box lie outside the disc and are transparent.
        Assert.Equal(0, image[0, 0].A);
        Assert.Equal(0, image[image.Width - 1, image.Height - 1].A);
        Assert.Equal(doc.Source.Pixels[200, 150], image[200 - b.X, 150 - b.Y]);
        Assert.Equal(255, mask[200 - b.X, 150 - b.Y].PackedValue);
        Assert.Equal(0, mask[0, 0].PackedValue);
        // With the default hard mask every mask pixel is fully on or fully off.
        mask.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < rows.Height; y++)
                foreach (var p in rows.GetRowSpan(y))
                    Assert.True(p.PackedValue is 0 or 255);
        });
    }

    [Fact]
    public void A_hex_fill_colours_the_outside_and_a_soft_mask_has_partial_alpha_only_at_the_edge()
    {
        using var doc = DetectedDisc();
        doc.Fill = FillSpec.FromHex("#FF8800");
        using (var filled = Image.Load<Rgba32>(doc.ExportShaped().ImagePath))
            Assert.Equal(new Rgba32(255, 136, 0, 255), filled[0, 0]);

        doc.Fill = FillSpec.Transparent;
        doc.HardMask = false;
        var b = doc.Mask!.Bounds();
        using var soft = Image.Load<Rgba32>(doc.ExportShaped().ImagePath);
        int partial = 0;
        for (int y = 0; y < soft.Height; y++)
            for (int x = 0; x < soft.Width; x++)
            {
                if (soft[x, y].A is 0 or 255) continue;
                partial++;
                // A partial-alpha pixel counts as edge if any of its eight neighbours, taken back
                // in photo coordinates, is off the mask.
                bool edge = !doc.Mask.IsOn(b.X + x - 1, b.Y + y) || !doc.Mask.IsOn(b.X + x + 1, b.Y + y)
                            || !doc.Mask.IsOn(b.X + x, b.Y + y - 1) || !doc.Mask.IsOn(b.X + x, b.Y + y + 1)
                            || !doc.Mask.IsOn(b.X + x - 1, b.Y + y - 1) || !doc.Mask.IsOn(b.X + x + 1, b.Y + y + 1)
                            || !doc.Mask.IsOn(b.X + x + 1, b.Y + y - 1) || !doc.Mask.IsOn(b.X + x - 1, b.Y + y + 1);
                Assert.True(edge, $"partial alpha inside at {x},{y}");
            }
        // Without this check a soft mask with no softening at all would pass.
        Assert.True(partial > 0);
    }

    [Fact]
    public void Lab_flood_finds_the_wall_when_other_colours_line_two_edges()
    {
        // An orange strip along the top and a dark one along the bottom outnumber neither the wall
        // nor each other, so only whole border pixels give the wall colour back.
        using var photo = Scenes.Draw(400, 300, (Scenes.Box(0, 0, 400, 4, 0), new Rgba32(240, 120, 60)),
            (Scenes.Box(0, 296, 400, 300, 0), new Rgba32(60, 55, 50)), (Scenes.Box(100, 80, 300, 220, 0), Scenes.Paint));
        // The box runs from 100 to 300 and 80 to 220, so the found foreground bounds are 200 wide
        // and 140 high.
        Assert.Equal(new IntRect(100, 80, 200, 140), BorderFlood.LabForeground(photo, 16).Bounds());
    }

    [Fact]
    public void Seed_and_brush_edit_the_mask_and_undo_restores_it()
    {
        using var doc = CropDocument.Open(Scenes.Save(Scenes.Disc(), Scenes.TempDir(), "tondo.png"));
        doc.Mode = CropMode.OddShape;
        doc.SeedMask(200, 150);
        var seeded = doc.Mask!.CountOn();
        Assert.False(doc.NeedsUserMask);
        Assert.True(doc.Mask.IsOn(200, 90) && !doc.Mask.IsOn(20, 20));

        // One push before both brush calls makes them a single undo step.
        doc.PushUndo();
        doc.Brush(20, 20, 6, paint: true);
        doc.Brush(200, 150, 6, paint: false);
        Assert.True(doc.Mask.IsOn(20, 20));
        Assert.False(doc.Mask.IsOn(200, 150));

        Assert.True(doc.Undo());
        // The first undo restores the seeded mask from before both brush calls.
        Assert.Equal(seeded, doc.Mask!.CountOn());
        Assert.True(doc.Mask.IsOn(200, 150));
        Assert.True(doc.Undo());
        // The seed itself was an undo step, back to no mask.
        Assert.Null(doc.Mask);
    }

    [Fact]
    public void Shaped_export_without_a_silhouette_and_a_short_hex_are_refused()
    {
        using var doc = CropDocument.Open(Scenes.Save(Scenes.Disc(), Scenes.TempDir(), "tondo.png"));
        doc.Mode = CropMode.OddShape;
        Assert.Throws<InvalidOperationException>(() => doc.ExportShaped());
        // Erasing with no mask still leaves no silhouette, so the export is refused again.
        doc.Brush(10, 10, 3, paint: false);
        Assert.Throws<InvalidOperationException>(() => doc.ExportShaped());
        // Five hex digits are neither a short nor a full colour and are refused.
        Assert.Throws<ArgumentException>(() => FillSpec.FromHex("12345"));
    }
}
