/*
 * Drives the crop canvas the way the platform would: a photo opens as a CropDocument, its preview
 * bitmap is set on a CropCanvasView arranged at the photo's size, and pointer strokes go through
 * ISKCanvasView.OnTouch. The drag and nudge tests check that canvas gestures edit the document,
 * that each drag or nudge raises one OverlayChanged and makes one undo step. The paint test reads
 * pixels back from PaintSurface, which InvalidateSurface raises before it returns.
 */
using Microsoft.Maui.Graphics;
using PaintingCrop.Core;
using PaintingCrop.Views;
using SixLabors.ImageSharp.PixelFormats;
using SkiaSharp;
using SkiaSharp.Views.Maui;

namespace PaintingCrop.Tests.App;

public class CanvasTests
{
    /// <summary>
    /// The view is the photo's size, so with no rotation a view pixel is a photo pixel; the
    /// document and preview are joined as MainPage joins them.
    /// </summary>
    private static (CropCanvasView Canvas, CropDocument Doc) Open(SixLabors.ImageSharp.Image<Rgba32> photo, CropMode mode)
    {
        AppHost.Start();
        var doc = CropDocument.Open(Scenes.Save(photo, Scenes.TempDir(), "photo.png"));
        doc.Mode = mode;
        // Only rectangular mode detects here, so Outer and Inner exist; in odd-shape mode the mask
        // stays empty until a tap seeds it.
        if (mode == CropMode.Rectangular) doc.Detect();
        var canvas = new CropCanvasView();
        canvas.Arrange(new Rect(0, 0, 400, 300));
        // The scale PreviewBitmap returns goes to SetDocument along with the bitmap, which is how
        // the canvas maps view points back to photo pixels.
        var (bmp, scale) = PreviewBitmap.From(doc.Source.Pixels);
        canvas.SetDocument(doc, bmp, scale);
        return (canvas, doc);
    }

    private static void Drag(CropCanvasView canvas, SKMouseButton button, params SKPoint[] path)
    {
        // Going through the interface means the canvas only sees the touch if it has turned
        // EnableTouchEvents on; otherwise every drag here would do nothing.
        var view = (ISKCanvasView)canvas;
        for (int i = 0; i < path.Length; i++)
        {
            // The first point presses, the last releases and any between move, so a two-point path
            // is a press and a release with no move.
            var action = i == 0 ? SKTouchAction.Pressed : i == path.Length - 1 ? SKTouchAction.Released : SKTouchAction.Moved;
            // One pointer id for the whole stroke, in contact on every event but the release.
            view.OnTouch(new SKTouchEventArgs(1, action, button, SKTouchDeviceType.Mouse, path[i], action != SKTouchAction.Released, 0));
        }
    }

    [Fact]
    public void Dragging_a_gold_handle_moves_the_outer_corner_and_a_nudge_moves_it_again_until_undo()
    {
        var (canvas, doc) = Open(Scenes.Framed(), CropMode.Rectangular);
        int changed = 0;
        canvas.OverlayChanged += () => changed++;
        var corner = doc.Outer!.Corners[0];
        var inner = doc.Inner!.Corners[0];

        // The grab is 2 pixels up and left of the corner, still within the handle's reach.
        var grab = new SKPoint((float)corner.X - 2, (float)corner.Y - 2);
        Drag(canvas, SKMouseButton.Left, grab, new SKPoint(60, 50), new SKPoint(50, 40));
        // The corner ends exactly on the last pointer point, not offset by the 2 pixels of the
        // grab.
        Assert.Equal(new PointD(50, 40), doc.Outer!.Corners[0]);
        Assert.Equal(inner, doc.Inner!.Corners[0]);
        // One event for the whole drag, not one per move.
        Assert.Equal(1, changed);

        canvas.NudgeSelected(10, 0);
        Assert.Equal(new PointD(60, 40), doc.Outer.Corners[0]);
        Assert.True(doc.Undo());
        Assert.Equal(new PointD(50, 40), doc.Outer.Corners[0]);
        // The nudge and the drag were separate undo steps, so two undos bring back the detected
        // corner.
        Assert.True(doc.Undo());
        Assert.Equal(corner, doc.Outer.Corners[0]);

        // A press away from every handle selects nothing, so a nudge then moves nothing.
        Drag(canvas, SKMouseButton.Left, new SKPoint(200, 150), new SKPoint(200, 150));
        canvas.NudgeSelected(10, 0);
        Assert.Equal(corner, doc.Outer.Corners[0]);
        // Nothing was pushed on the undo stack by the empty press or the nudge, and the earlier
        // steps are spent.
        Assert.False(doc.Undo());
    }

    [Fact]
    public void In_odd_shape_mode_a_tap_seeds_a_right_drag_paints_and_a_left_drag_erases()
    {
        var (canvas, doc) = Open(Scenes.Disc(), CropMode.OddShape);
        int changed = 0;
        canvas.OverlayChanged += () => changed++;

        // A left press and release one pixel apart counts as a tap, which seeds the mask from the
        // disc centre.
        Drag(canvas, SKMouseButton.Left, new SKPoint(200, 150), new SKPoint(201, 150));
        Assert.True(doc.Mask!.IsOn(200, 150));
        Assert.False(doc.Mask.IsOn(30, 30));
        int seeded = doc.Mask.CountOn();

        Drag(canvas, SKMouseButton.Right, new SKPoint(30, 30), new SKPoint(60, 30), new SKPoint(90, 30));
        // The point at 75 lies between the sampled 60 and 90, so the brush fills along the stroke,
        // not just at each event.
        Assert.True(doc.Mask.IsOn(30, 30) && doc.Mask.IsOn(75, 30) && doc.Mask.IsOn(90, 30));
        Assert.True(doc.Mask.CountOn() > seeded);

        Drag(canvas, SKMouseButton.Left, new SKPoint(150, 150), new SKPoint(200, 150), new SKPoint(250, 150));
        Assert.False(doc.Mask.IsOn(200, 150));
        // Tap, paint and erase each raised one event.
        Assert.Equal(3, changed);

        // Each stroke is one undo step, back to the seeded mask.
        Assert.True(doc.Undo());
        Assert.True(doc.Undo());
        Assert.Equal(seeded, doc.Mask!.CountOn());
    }

    [Fact]
    public void Invalidate_draws_the_preview_turned_by_the_documents_rotation()
    {
        var (canvas, doc) = Open(Scenes.Framed(), CropMode.Rectangular);
        SKColor centre = default, wallCorner = default, frameEdge = default;
        canvas.PaintSurface += (_, e) =>
        {
            // Pixels are read inside the handler because the surface is disposed once
            // InvalidateSurface returns; each draw overwrites all three colours.
            using var snapshot = e.Surface.Snapshot();
            using var pixels = SKBitmap.FromImage(snapshot);
            (centre, wallCorner, frameEdge) = (pixels.GetPixel(200, 150), pixels.GetPixel(5, 5), pixels.GetPixel(316, 62));
        };

        canvas.InvalidateSurface();
        Assert.Equal(new SKColor(Scenes.Paint.R, Scenes.Paint.G, Scenes.Paint.B), centre);
        Assert.Equal(new SKColor(Scenes.Wall.R, Scenes.Wall.G, Scenes.Wall.B), wallCorner);
        Assert.Equal(new SKColor(Scenes.Frame.R, Scenes.Frame.G, Scenes.Frame.B), frameEdge);

        // Turned 5 degrees clockwise about the centre, the view point just inside the frame's
        // top-right corner shows the photo at about (308, 52): wall above the frame.
        doc.SetFineTune(5);
        // The canvas reads the rotation when it draws, so only a new draw shows the turned
        // preview.
        canvas.InvalidateSurface();
        Assert.Equal(new SKColor(Scenes.Wall.R, Scenes.Wall.G, Scenes.Wall.B), frameEdge);
    }
}
