/*
 * Runs automatic detection on a downscaled preview. Rectangular turns a border-flood foreground
 * into a silhouette, a convex hull and a fitted quad, then searches an inner quad inside it. It
 * maps both quads to full size and scores them to decide whether the user must draw corners.
 * OddShape builds a free-form mask on the preview, upscales it and peels a frame off it.
 * PreviewScaler.Make always clones, so disposing the preview in finally leaves the caller's image
 * intact.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core.Detect;

/// <summary>
/// Rectangular sets the quads, the perspective flag and the deskew, and OddShape sets the masks;
/// each sets the NeedsUser flag for its own kind of manual input.
/// </summary>
public sealed class DetectResult
{
    public Quad? Outer { get; init; }
    public Quad? Inner { get; init; }
    public Mask2D? Mask { get; init; }
    public Mask2D? InnerMask { get; init; }
    public double Confidence { get; init; }
    public string Message { get; init; } = "";
    public bool NeedsUserQuad { get; init; }
    public bool NeedsUserMask { get; init; }
    public bool StrongPerspective { get; init; }
    public double SuggestedDeskew { get; init; }
}

/// <summary>Auto detection. Always returns Core DTOs, no WinForms.</summary>
public static class Detector
{
    /// <summary>Frame detection: silhouette, flood, inner quad suggestion.</summary>
    public static DetectResult Rectangular(Image<Rgba32> full, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var preview = PreviewScaler.Make(full);
        try
        {
            return RectangularOn(preview, ct);
        }
        finally
        {
            preview.Image.Dispose();
        }
    }

    /// <summary>Odd-shape detection. Downscales then maps results back to full-size masks.</summary>
    public static DetectResult OddShape(Image<Rgba32> full, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        var preview = PreviewScaler.Make(full);
        try
        {
            var prevMask = ShapeMasker.Auto(preview.Image);
            var bounds = prevMask.Bounds();
            // Mask bounds covering under 2% of the preview count as no detection; the bounds area
            // is compared, not the mask pixel count.
            if (bounds.IsEmpty || bounds.Area < preview.Image.Width * preview.Image.Height * 0.02)
            {
                return new DetectResult
                {
                    NeedsUserMask = true,
                    Confidence = 0.1,
                    Message = "Could not find the painting. Tap the artwork, then brush to refine.",
                };
            }
            // At Scale 1 the preview already has full size, so the preview mask is used as is.
            var fullMask = preview.Scale >= 1
                ? prevMask
                : ShapeMasker.UpscaleNearest(prevMask, full.Width, full.Height);
            var areaRatio = (double)bounds.Area / (preview.Image.Width * preview.Image.Height);
            // Confidence is only ever 0.8 or 0.4: bounds covering between 5% and 85% of the
            // preview count as plausible, and 0.4 also sets NeedsUserMask.
            var confidence = areaRatio > 0.05 && areaRatio < 0.85 ? 0.8 : 0.4;
            var innerPrev = ShapeMasker.PeelFrame(preview.Image, prevMask);
            Mask2D? inner = null;
            // The peeled inner mask is kept only when it is non-empty and under 97% of the outer
            // mask's pixels; otherwise InnerMask falls back to the outer mask.
            if (innerPrev.CountOn() > 0 && innerPrev.CountOn() < prevMask.CountOn() * 0.97)
            {
                inner = preview.Scale >= 1
                    ? innerPrev
                    : ShapeMasker.UpscaleNearest(innerPrev, full.Width, full.Height);
            }
            return new DetectResult
            {
                Mask = fullMask, InnerMask = inner ?? fullMask,
                Confidence = confidence,
                NeedsUserMask = confidence < 0.5,
                Message = confidence < 0.5
                    ? "Low confidence. Brush the painting, or tap a seed on the artwork."
                    : "Odd-shape region found. Brush to refine if needed.",
            };
        }
        finally
        {
            preview.Image.Dispose();
        }
    }

    private static DetectResult RectangularOn(Preview preview, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fg = BorderFlood.BestForeground(preview.Image);
        var candBounds = fg.Bounds();
        var candArea = candBounds.Area / (double)(preview.Image.Width * preview.Image.Height);
        // When the foreground bounds cover over 85% of the preview, the foreground goes through
        // PeelOuterShell before dilation.
        if (candArea > 0.85) fg = BorderFlood.PeelOuterShell(preview.Image, fg, 5184);
        fg.Dilate(1);
        var silhouette = BorderFlood.Silhouette(fg);
        if (silhouette.Count < 16)
        {
            return new DetectResult
            {
                NeedsUserQuad = true, Confidence = 0.05,
                Message = "Could not find a frame. Draw the four corners.",
            };
        }
        var hull = Hull.Convex(silhouette);
        Quad outerPrev;
        try
        {
            // A hull with fewer than 4 points falls back to the raw silhouette, and an
            // ArgumentException from the fit turns into a request for manual corners.
            outerPrev = Hull.MinAreaQuad(hull.Count >= 4 ? hull : silhouette, 12);
        }
        catch (ArgumentException)
        {
            return new DetectResult
            {
                NeedsUserQuad = true, Confidence = 0.15,
                Message = "Could not fit a rectangle. Draw the four corners.",
            };
        }
        var innerPrev = InnerQuadDetector.Find(preview.Image, outerPrev, fg);
        var outer = preview.ToFull(outerPrev);
        var inner = preview.ToFull(innerPrev);
        var fullArea = (double)preview.FullWidth * preview.FullHeight;
        var areaRatio = outer.Area / fullArea;
        var nearRect = outer.IsNearRectangle(1.04, 4);
        var strong = outer.HasStrongPerspective(1.08, 8);
        var centered = IsNearCenter(outer, preview.FullWidth, preview.FullHeight);
        // Worked score: an area ratio of 0.5 on a near-rectangular, centered quad without strong
        // perspective gives 0.2+0.25+0.3+0.15+0.1 = 1.0. The same quad covering 95% loses the area
        // bonus and takes −0.4, giving 0.35, which is below 0.45.
        var confidence = 0.2;
        if (areaRatio > 0.08 && areaRatio < 0.9) confidence += 0.25;
        if (nearRect) confidence += 0.3;
        if (centered) confidence += 0.15;
        if (!strong) confidence += 0.1;
        if (areaRatio > 0.9 || areaRatio < 0.04) confidence -= 0.4;
        confidence = Math.Clamp(confidence, 0, 1);
        // Area extremes force manual corners whatever the score.
        var needsUser = confidence < 0.45 || areaRatio < 0.04 || areaRatio > 0.92;
        double deskew;
        // Deskew is suggested only under the looser IsNearRectangle(1.08, 8) test, and angles
        // beyond 8 degrees are reset to 0.
        if (outer.IsNearRectangle(1.08, 8))
        {
            deskew = outer.DeskewDegrees();
            if (Math.Abs(deskew) > 8) deskew = 0;
        }
        else
        {
            deskew = 0;
        }
        return new DetectResult
        {
            Outer = outer, Inner = inner,
            Confidence = confidence,
            NeedsUserQuad = needsUser,
            StrongPerspective = strong,
            SuggestedDeskew = deskew,
            Message = needsUser
                ? "Low confidence. Draw the four corners of the frame."
                : strong ? "This shot looks off-angle. Crop only (default) or perspective flatten (resamples)."
                : "Frame detected. Drag corners if needed.",
        };
    }

    /// <summary>
    /// True when the quad center lies within a quarter of the image diagonal of the image center; a
    /// 1600x1200 image has diagonal 2000, so the centers must be under 500 pixels apart.
    /// </summary>
    private static bool IsNearCenter(Quad q, int w, int h)
    {
        var c = q.Center;
        var dx = c.X - w / 2.0;
        var dy = c.Y - h / 2.0;
        var dist = Math.Sqrt(dx * dx + dy * dy);
        var diag = Math.Sqrt(w * w + h * h);
        return dist < diag * 0.25;
    }
}
