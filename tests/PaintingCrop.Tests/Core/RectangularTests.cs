/*
 * Each test draws a synthetic photo with Scenes, saves it as a PNG in a fresh temp directory,
 * opens it with CropDocument.Open and calls Detect before checking anything. The checks cover the
 * detected quads, the deskew angle, the perspective flag, rotation and undo state, and exports
 * that are reloaded from disk and compared by pixel or sampled near their edges. The last test
 * skips the document and calls SliverFill.SealQuad on an in-memory image.
 */
using PaintingCrop.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Tests.Core;

public class RectangularTests
{
    /// <summary>
    /// Checks each axis on its own, as a square rather than a distance: with tolerance 4, expected
    /// (80, 60) accepts (83, 57).
    /// </summary>
    private static void Near(PointD expected, PointD actual, double tolerance)
    {
        Assert.True(Math.Abs(expected.X - actual.X) <= tolerance && Math.Abs(expected.Y - actual.Y) <= tolerance,
            $"expected {expected}, got {actual}");
    }

    private static void SamePixels(Image<Rgba32> photo, IntRect box, string exported)
    {
        using var image = Image.Load<Rgba32>(exported);
        // Sizes are compared first, so a wrong-sized export fails here before the loop can index
        // outside it.
        Assert.Equal((box.Width, box.Height), (image.Width, image.Height));
        for (int y = 0; y < box.Height; y++)
            for (int x = 0; x < box.Width; x++)
                Assert.Equal(photo[box.X + x, box.Y + y], image[x, y]);
    }

    [Fact]
    public void Detect_puts_outer_on_the_frame_and_inner_on_the_painting_and_crops_keep_the_pixels()
    {
        var dir = Scenes.TempDir();
        // A white motif inside the painting is a second colour edge that the inner quad must not take.
        var photo = Scenes.Draw(400, 300, (Scenes.Box(80, 60, 320, 240, 0), Scenes.Frame),
            (Scenes.Box(100, 80, 300, 220, 0), Scenes.Paint), (Scenes.Box(150, 120, 250, 180, 0), new Rgba32(255, 255, 255)));
        using var doc = CropDocument.Open(Scenes.Save(photo, dir, "wall.png"));
        doc.Detect();

        Assert.False(doc.NeedsUserQuad);
        Assert.True(doc.Confidence >= 0.70, $"confidence {doc.Confidence}");
        // Corners run top-left, top-right, bottom-right, bottom-left, the order Scenes.Box draws
        // them in, so index i pairs like corners.
        PointD[] frame = [new(80, 60), new(320, 60), new(320, 240), new(80, 240)];
        PointD[] painting = [new(100, 80), new(300, 80), new(300, 220), new(100, 220)];
        for (int i = 0; i < 4; i++)
        {
            Near(frame[i], doc.Outer!.Corners[i], 4);
            Near(painting[i], doc.Inner!.Corners[i], 4);
        }

        // Crop only is the default, so the exports hold the photo's own pixels.
        var framed = doc.ExportWithFrame();
        var clean = doc.ExportPaintingOnly();
        // Exports are written beside the source photo, and the two exports get different file
        // names.
        Assert.Equal(dir, Path.GetDirectoryName(framed.ImagePath));
        Assert.NotEqual(framed.ImagePath, clean.ImagePath);
        SamePixels(doc.Source.Pixels, doc.Outer!.AxisAlignedBounds(400, 300), framed.ImagePath);
        SamePixels(doc.Source.Pixels, doc.Inner!.AxisAlignedBounds(400, 300), clean.ImagePath);
    }

    [Fact]
    public void A_turned_frame_gets_a_levelling_deskew_and_the_crop_only_painting_shows_no_wall()
    {
        using var doc = CropDocument.Open(Scenes.Save(Scenes.Framed(3), Scenes.TempDir(), "turned.png"));
        doc.Detect();
        // Framed(3) turns the scene by +3 degrees, so a deskew near -3 undoes the turn.
        Assert.InRange(doc.DetectedDeskew, -3.5, -2.5);

        using var painting = Image.Load<Rgba32>(doc.ExportPaintingOnly().ImagePath);
        int w = painting.Width, h = painting.Height;
        // Samples the midpoint of each edge. Paint's blue is 170, so the 140 to 200 range accepts
        // the painted surface and rejects frame brown, whose blue is 28.
        foreach (var (x, y) in new[] { (w / 2, 0), (w / 2, h - 1), (0, h / 2), (w - 1, h / 2) })
            Assert.InRange(painting[x, y].B, 140, 200);
    }

    [Fact]
    public void A_keystoned_frame_is_off_angle_and_flattens_to_its_mean_edge_lengths()
    {
        using var doc = CropDocument.Open(Scenes.Save(Scenes.Keystoned(), Scenes.TempDir(), "below.png"));
        doc.Detect();
        Assert.True(doc.StrongPerspective);
        Assert.False(doc.NeedsUserQuad);

        doc.UsePerspectiveFlatten = true;
        using var flat = Image.Load<Rgba32>(doc.ExportWithFrame().ImagePath);
        var q = doc.Outer!;
        // In the drawn outline the top and bottom spans are 140 and 260 px and each slanted side
        // is about 190 px. A close detection therefore flattens to roughly 200 by 190.
        Assert.Equal((int)Math.Round((q.EdgeLength(0) + q.EdgeLength(2)) / 2), flat.Width);
        Assert.Equal((int)Math.Round((q.EdgeLength(1) + q.EdgeLength(3)) / 2), flat.Height);
        // The frame's outline maps to the rectangle's edges: frame brown at the middle of each side.
        Assert.InRange(flat[flat.Width / 2, 10].R, 62, 122);
        // Frame red is 92, and the ±30 range excludes both wall (200) and paint (40).
        Assert.InRange(flat[10, flat.Height / 2].R, 62, 122);
    }

    [Fact]
    public void Rotation_fine_tune_is_clamped_to_five_degrees_over_the_deskew_undoes_and_turns_odd_shapes_too()
    {
        using var doc = CropDocument.Open(Scenes.Save(Scenes.Framed(3), Scenes.TempDir(), "turned.png"));
        doc.Detect();
        double deskew = doc.DetectedDeskew;

        // A request of 7 is clamped to 5 above the deskew.
        doc.SetFineTune(7);
        Assert.Equal(deskew + 5, doc.Rotation, 6);
        doc.ResetRotation();
        Assert.Equal(0, doc.Rotation);

        // Undo steps back through the reset, then the fine tune. The detected deskew is not an
        // undo step, so the third Undo has nothing left and returns false.
        Assert.True(doc.Undo());
        Assert.Equal(deskew + 5, doc.Rotation, 6);
        Assert.True(doc.Undo());
        Assert.Equal(deskew, doc.Rotation, 6);
        Assert.False(doc.Undo());

        // In odd-shape mode the fine tune alone levels the frame's silhouette.
        doc.Mode = CropMode.OddShape;
        doc.Detect();
        doc.SetFineTune(deskew);
        using var level = Image.Load<Rgba32>(doc.ExportShaped().ImagePath);
        // A frame turned by 3 degrees has a bounding width of about 240·cos3° + 180·sin3° ≈ 249.
        // Levelling brings the width back near the frame's 240.
        Assert.InRange(level.Width, 240, 248);
    }

    [Fact]
    public void Sealing_a_crop_takes_the_wall_colour_from_its_corners_before_filling_them()
    {
        // A turned painting in its bounding box: the corners show wall, and a few wall pixels lie
        // inside the quad, deeper than the fringe, near its top left corner.
        PointD[] corners = [new(6, 0), new(60, 6), new(54, 60), new(0, 54)];
        using var crop = Scenes.Draw(60, 60, (corners, Scenes.Paint));
        crop[10, 4] = crop[11, 4] = crop[12, 4] = Scenes.Wall;

        SliverFill.SealQuad(crop, new Quad(corners));
        // The wall pixel inside the quad, deeper than the fringe, is filled with Paint.
        Assert.Equal(Scenes.Paint, crop[11, 4]);
        // Corner (0, 0) lies outside the quad and is filled with Paint as well.
        Assert.Equal(Scenes.Paint, crop[0, 0]);
    }
}
