/*
 * Checks the geometry helpers the detectors build on: mask morphology and connected components,
 * the four-corner fit around an outline, and the homography between two quads, including the
 * inputs each one refuses.
 */
using PaintingCrop.Core;

namespace PaintingCrop.Tests.Core;

public class GeometryTests
{
    [Fact]
    public void Morphology_treats_the_outside_as_off_and_keeps_square_windows_at_any_radius()
    {
        var full = new Mask2D(10, 10);
        Array.Fill(full.Data, (byte)255);
        full.Erode(2);
        // Pixels beyond the edge count as off, so erosion by 2 eats two rings of a 10 by 10 mask,
        // leaving 6 by 6 = 36 pixels from (2, 2).
        Assert.Equal(36, full.CountOn());
        Assert.Equal(new IntRect(2, 2, 6, 6), full.Bounds());

        var dot = new Mask2D(101, 101);
        dot[50, 50] = 255;
        dot.Dilate(30);
        // A radius of 30 grows one pixel into a square window 2 × 30 + 1 = 61 wide, not a disc.
        Assert.Equal(61 * 61, dot.CountOn());
        dot.Erode(30);
        Assert.Equal(1, dot.CountOn());

        // Closing bridges a one-pixel gap without growing the outline.
        var split = Mask2D.FillConvex(20, 20, [new(4, 4), new(16, 4), new(16, 16), new(4, 16)]);
        for (int y = 0; y < 20; y++) split[10, y] = 0;
        split.Close(1);
        // Closing fills the cleared column back in and brings the count back to its value before
        // the column was cut, so nothing is added outside.
        Assert.Equal(144, split.CountOn());
    }

    [Fact]
    public void Component_picking_prefers_the_one_around_the_centre_and_is_four_connected()
    {
        var m = new Mask2D(100, 100);
        m.SetCircle(50, 50, 10, 255);
        for (int y = 0; y < 100; y++)
            for (int x = 0; x < 30; x++)
                m[x, y] = 255;
        // The band x < 30 holds 3000 pixels and is kept apart from the disc at x 40 to 60, so it
        // is the largest component.
        Assert.True(m.LargestComponent().IsOn(0, 0));
        var centred = m.LargestCenteredComponent();
        Assert.True(centred.IsOn(50, 50));
        Assert.False(centred.IsOn(0, 0));

        var diagonal = new Mask2D(4, 4);
        diagonal[0, 0] = diagonal[1, 1] = diagonal[2, 1] = 255;
        // (0, 0) touches (1, 1) only at a corner, so it stays a separate component; the largest is
        // the two side-by-side pixels.
        Assert.Equal(2, diagonal.LargestComponent().CountOn());
        // An empty mask gives an empty component with empty bounds instead of throwing.
        Assert.True(new Mask2D(4, 4).LargestComponent().Bounds().IsEmpty);
    }

    [Fact]
    public void Quad_fit_returns_a_tilted_rectangle_in_corner_order_and_refuses_a_line()
    {
        var rect = Scenes.Box(100, 80, 300, 220, 5);
        var outline = new List<PointD>();
        for (int i = 0; i < 4; i++)
            for (int k = 0; k < 20; k++)
                outline.Add(rect[i] + (rect[(i + 1) % 4] - rect[i]) * (k / 20.0));
        // Sorting by Y scrambles the outline order, so the fit must find the corner order itself.
        var quad = Hull.MinAreaQuad(outline.OrderBy(p => p.Y).ToList(), 12);
        for (int i = 0; i < 4; i++)
            Assert.True((quad.Corners[i] - rect[i]).Length < 1e-6, $"corner {i}: {quad.Corners[i]}");
        // The box is built with a 5-degree tilt; deskew reports the turn back, -5, to six
        // decimals.
        Assert.Equal(-5, quad.DeskewDegrees(), 6);
        Assert.True(quad.IsNearRectangle(1.01, 0.5));

        PointD[] line = [new(0, 0), new(5, 5), new(10, 10), new(20, 20)];
        // Collinear points span no area, so no quad can be fitted.
        Assert.Throws<ArgumentException>(() => Hull.MinAreaQuad(line, 12));
    }

    [Fact]
    public void Homography_maps_the_corners_inverts_and_refuses_a_degenerate_quad()
    {
        PointD[] from = [new(10, 20), new(200, 5), new(230, 180), new(0, 150)];
        PointD[] to = [new(0, 0), new(100, 0), new(100, 80), new(0, 80)];
        var h = Homography.Compute(from, to);
        var inv = Homography.Invert(h);
        for (int i = 0; i < 4; i++)
        {
            // Both the forward map and its inverse must land each corner within 1e-6.
            Assert.True((Homography.Apply(h, from[i]) - to[i]).Length < 1e-6);
            Assert.True((Homography.Apply(inv, to[i]) - from[i]).Length < 1e-6);
        }

        PointD[] flat = [new(0, 0), new(50, 0), new(100, 0), new(0, 80)];
        // Three of the source corners lie on y = 0, so no homography exists.
        Assert.Throws<ArgumentException>(() => Homography.Compute(flat, to));
    }
}
