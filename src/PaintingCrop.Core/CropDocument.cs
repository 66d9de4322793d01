using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using PaintingCrop.Core.Detect;

namespace PaintingCrop.Core;

/// <summary>
/// Orchestrates one open image: runs the right detector for the mode, applies ±5° fine
/// rotation on top of the suggested deskew, undo, and produces the export files.
/// </summary>
public sealed class CropDocument : IDisposable
{
    public SourceImage Source { get; }
    public CropMode Mode { get; set; }

    public double DetectedDeskew { get; private set; }
    public double FineTune { get; private set; }

    /// <summary>Total rotation applied to every exported file (degrees).</summary>
    public double Rotation => DetectedDeskew + FineTune;

    public Quad? Outer { get; set; }
    public Quad? Inner { get; set; }
    public Mask2D? Mask { get; set; }
    public Mask2D? InnerMask { get; set; }

    public bool StrongPerspective { get; private set; }

    /// <summary>
    /// When true the rectangular export uses a perspective flatten over the full
    /// quad instead of the axis-aligned bounding-box crop. Default is false.
    /// </summary>
    public bool UsePerspectiveFlatten { get; set; }

    public bool TrueRectangleStretch { get; set; }

    /// <summary>0 sure, 1 confused.</summary>
    public double Confidence { get; private set; }

    /// <summary>Frame not found: the host asks the user to place the four corners.</summary>
    public bool NeedsUserQuad { get; private set; }

    /// <summary>Silhouette not found: the host asks the user to brush or seed.</summary>
    public bool NeedsUserMask { get; private set; }

    public string Status { get; private set; } = "";

    public bool HardMask { get; set; } = true;
    public FillSpec Fill { get; set; } = FillSpec.Transparent;
    public ExportFormat Format { get; set; } = ExportFormat.Png;

    private readonly Stack<Snapshot> _undo = new();

    public CropDocument(SourceImage source)
    {
        Source = source;
    }

    public static CropDocument Open(string path)
    {
        var source = SourceImage.Load(path);
        return new CropDocument(source);
    }

    public void Detect(CancellationToken ct = default)
    {
        if (Mode == CropMode.Rectangular)
        {
            var r = Detector.Rectangular(Source.Pixels, ct);
            Outer = r.Outer;
            Inner = r.Inner;
            StrongPerspective = r.StrongPerspective;
            DetectedDeskew = r.SuggestedDeskew;
            FineTune = 0;
            Confidence = r.Confidence;
            NeedsUserQuad = r.NeedsUserQuad;
            NeedsUserMask = false;
            Status = r.Message;
            // A new detection always turns perspective flatten off, even if the host set it
            // earlier.
            UsePerspectiveFlatten = false;

            // Provide sensible default quads so the UI always has something to drag.
            Outer ??= DefaultInsetQuad(0.08);
            Inner ??= DefaultInsetQuad(0.18);
        }
        else
        {
            var r = Detector.OddShape(Source.Pixels, ct);
            Mask = r.Mask;
            // A missing inner mask falls back to the outer mask, so painting-only export then
            // matches the framed silhouette.
            InnerMask = r.InnerMask ?? r.Mask;
            Confidence = r.Confidence;
            NeedsUserMask = r.NeedsUserMask;
            NeedsUserQuad = false;
            StrongPerspective = false;
            DetectedDeskew = 0;
            FineTune = 0;
            Status = r.Message;
            // Detection may return no mask; an empty full-size mask keeps brushing usable, and the
            // export checks then reject it as having no silhouette.
            Mask ??= new Mask2D(Source.Width, Source.Height);
            InnerMask ??= Mask;
        }
        // Snapshots taken before detection hold quads and masks from the previous result, so they
        // are dropped.
        ClearUndo();
    }

    private Quad DefaultInsetQuad(double frac)
    {
        double fx = Source.Width * frac, fy = Source.Height * frac;
        double x2 = Source.Width * (1 - frac), y2 = Source.Height * (1 - frac);
        return new Quad(new PointD(fx, fy), new PointD(x2, fy), new PointD(x2, y2), new PointD(fx, y2));
    }

    /// <summary>±5° fine tune over the detected deskew.</summary>
    public void SetFineTune(double degrees)
    {
        // The clamp applies only to the user part; the total rotation can go past ±5° when the
        // detected deskew is nonzero.
        // A change is undoable; the slider's echo of an unchanged value adds no step.
        if (Math.Clamp(degrees, -5, 5) != FineTune) PushUndo();
        FineTune = Math.Clamp(degrees, -5, 5);
    }

    public void ResetRotation()
    {
        if (Rotation != 0) PushUndo();
        DetectedDeskew = 0;
        FineTune = 0;
    }

    public void PushUndo()
    {
        // The mask is cloned because brushing changes it in place; without the copy, undo would
        // restore the edited mask. Quads are stored as they are. Inner masks, confidence and
        // status are not snapshotted and so are not undone.
        _undo.Push(new Snapshot(Outer, Inner, Mask?.Clone(), DetectedDeskew, FineTune, Mode));
        // Beyond 40 entries the oldest is removed by turning the stack over twice. This costs time
        // in proportion to the depth, but it runs once per push.
        while (_undo.Count > 40)
        {
            // Keep only the most recent 40.
            var keep = new Stack<Snapshot>();
            // Cheap rebuild: drop the bottom.
            while (_undo.Count > 0) keep.Push(_undo.Pop());
            // After the first reversal the oldest snapshot is on top, so this pop discards it.
            keep.Pop();
            while (keep.Count > 0) _undo.Push(keep.Pop());
        }
    }

    public bool Undo()
    {
        if (_undo.Count == 0) return false;
        var s = _undo.Pop();
        Outer = s.Outer;
        Inner = s.Inner;
        Mask = s.Mask;
        DetectedDeskew = s.DetectedDeskew;
        FineTune = s.FineTune;
        // Undo can switch the mode back, but the detection flags and inner mask of that mode stay
        // as they are.
        Mode = s.Mode;
        return true;
    }

    /// <summary>Seed the silhouette mask with a flood fill from a tap.</summary>
    public void SeedMask(int x, int y)
    {
        // The snapshot is taken before the mask is replaced so one undo restores the previous
        // mask. Brush takes no snapshot, so the host must call PushUndo before a stroke.
        PushUndo();
        Mask = ShapeMasker.SeedFlood(Source.Pixels, x, y, 1600);
        // An empty result means the flood fill selected nothing, so the host keeps asking for a
        // seed.
        NeedsUserMask = Mask.Bounds().IsEmpty;
        Status = NeedsUserMask
            ? "Seed missed the painting. Tap again."
            : "Mask from seed. Brush to refine.";
    }

    /// <summary>Brush add/remove stroke on the mask.</summary>
    public void Brush(int x, int y, int radius, bool paint)
    {
        Mask ??= new Mask2D(Source.Width, Source.Height);
        Mask.SetCircle(x, y, radius, paint ? (byte)255 : (byte)0);
    }

    public ExportFiles ExportWithFrame(string? outputDirectory = null)
    {
        if (Mode == CropMode.OddShape)
            return ExportOdd(Mask, Naming.WithFrame(Source.Stem, EffectiveFormat(needsAlpha: false)), outputDirectory);

        if (Outer is null) throw new InvalidOperationException("No frame quad. Draw the four corners first.");

        var fmt = EffectiveFormat(needsAlpha: false);
        return ExportQuad(Outer, Naming.WithFrame(Source.Stem, fmt), outputDirectory);
    }

    public ExportFiles ExportPaintingOnly(string? outputDirectory = null)
    {
        if (Mode == CropMode.OddShape)
            return ExportOdd(InnerMask ?? Mask, Naming.PaintingOnly(Source.Stem, EffectiveFormat(needsAlpha: false)), outputDirectory);

        if (Inner is null) throw new InvalidOperationException("No inner quad. Drag the painting corners first.");

        var fmt = EffectiveFormat(needsAlpha: false);
        return ExportQuad(Inner, Naming.PaintingOnly(Source.Stem, fmt), outputDirectory);
    }

    public ExportFiles ExportShaped(string? outputDirectory = null)
    {
        if (Mask is null || Mask.Bounds().IsEmpty)
            throw new InvalidOperationException("No silhouette. Tap the painting or brush it.");

        // A fill with alpha forces PNG, because the chosen format might not be able to store
        // transparency.
        return ExportOdd(Mask, Naming.Shaped(Source.Stem, Fill, EffectiveFormat(Fill.HasAlpha)),
            outputDirectory, Fill);
    }

    private ExportFiles ExportOdd(Mask2D? mask, string imageName, string? outputDirectory, FillSpec? fill = null)
    {
        if (mask is null) throw new InvalidOperationException("No silhouette. Tap the painting or brush it.");

        var bounds = mask.Bounds();
        if (bounds.IsEmpty) throw new InvalidOperationException("No silhouette. Tap the painting or brush it.");

        // Rotation applies to shaped files too, so the mask turns with the pixels.
        using var deskewed = ApplyRotation(out var map);
        var shaped = ShapedExport.Export(deskewed, MapMask(mask, map, deskewed.Width, deskewed.Height),
            fill ?? FillSpec.Black, HardMask);
        try
        {
            // Files go next to the source file. If the image has no path, they go to the working
            // directory.
            var dir = outputDirectory
                      ?? (Source.Path is null ? "." : Path.GetDirectoryName(Source.Path)!);
            var maskName = Naming.Mask(Source.Stem);
            var imagePath = Naming.Combine(dir, imageName);
            var maskPath = Naming.Combine(dir, maskName);

            var fmt = EffectiveFormat((fill ?? FillSpec.Black).HasAlpha);
            SourceImage.Save(shaped.Image, imagePath, fmt, Source.IccProfile);
            // The mask is always saved as PNG and without the ICC profile.
            SourceImage.Save(shaped.Mask, maskPath, ExportFormat.Png);

            return new ExportFiles(imagePath, maskPath);
        }
        finally
        {
            // Both images are disposed even when a save throws, so a failed export does not keep
            // the buffers alive.
            shaped.Image.Dispose();
            shaped.Mask.Dispose();
        }
    }

    public void Dispose()
    {
        Source.Dispose();
    }

    private ExportFiles ExportQuad(Quad sourceSpaceQuad, string fileName, string? outputDirectory)
    {
        // TrueRectangleStretch or UsePerspectiveFlatten: rectify the full perspective quad.
        // When both are off, the axis-aligned bounding box of the deskewed quad is exported;
        // the quad is mapped through the same point transform as the rotated pixels.

        Image<Rgba32> output;
        // Both flags take the homography path, which works on the unrotated source, so Rotation
        // has no effect there. Both default to off, so the rotated bounding-box crop is the default.
        if (TrueRectangleStretch || UsePerspectiveFlatten)
        {
            // True-rectangle stretch + full perspective flatten both need the raw
            // perspective quad in source space.
            output = Cropper.PerspectiveFlatten(Source.Pixels, sourceSpaceQuad);
        }
        else
        {
            using var deskewed = ApplyRotation(out var map);
            // The quad is in source coordinates and has to pass through the same map as the
            // rotated pixels, or the crop box would be offset.
            var mapped = sourceSpaceQuad.Map(map.Map);
            output = Cropper.CropAxisAligned(deskewed, mapped);
        }

        try
        {
            var dir = outputDirectory ?? (Source.Path is null ? "." : Path.GetDirectoryName(Source.Path)!);
            var path = Naming.Combine(dir, fileName);
            var fmt = EffectiveFormat(needsAlpha: false);
            SourceImage.Save(output, path, fmt, Source.IccProfile);
            return new ExportFiles(path, null);
        }
        finally
        {
            output.Dispose();
        }
    }

    private Image<Rgba32> ApplyRotation(out RotateMap map)
    {
        return Deskew.Rotate(Source.Pixels, Rotation, out map);
    }

    private static Mask2D MapMask(Mask2D sourceMask, RotateMap map, int dstW, int dstH)
    {
        // With zero rotation the mask is copied unchanged, which assumes the destination size
        // matches the source.
        if (Math.Abs(map.Degrees) < 1e-9) return sourceMask.Clone();

        var output = new Mask2D(dstW, dstH);
        // Inverse map: for each destination pixel, find its source pixel.
        var inverse = map with
        {
            Degrees = -map.Degrees,
            SrcCx = map.DstCx,
            SrcCy = map.DstCy,
            DstCx = map.SrcCx,
            DstCy = map.SrcCy,
            SrcWidth = map.DstWidth,
            SrcHeight = map.DstHeight,
            DstWidth = map.SrcWidth,
            DstHeight = map.SrcHeight
        };

        for (int y = 0; y < dstH; y++)
        {
            for (int x = 0; x < dstW; x++)
            {
                // Pixel centers are sampled at +0.5, and Floor picks the source cell that contains
                // the point.
                var p = inverse.Map(new PointD(x + 0.5, y + 0.5));
                int sx = (int)Math.Floor(p.X), sy = (int)Math.Floor(p.Y);
                // The unsigned casts reject negative indices as well. Destination pixels that fall
                // outside the source stay 0.
                if ((uint)sx < (uint)sourceMask.Width && (uint)sy < (uint)sourceMask.Height)
                    output[x, y] = sourceMask[sx, sy];
            }
        }
        return output;
    }

    private ExportFormat EffectiveFormat(bool needsAlpha)
    {
        if (needsAlpha) return ExportFormat.Png;
        return Format;
    }

    private void ClearUndo() => _undo.Clear();

    private readonly record struct Snapshot(
        Quad? Outer,
        Quad? Inner,
        Mask2D? Mask,
        double DetectedDeskew,
        double FineTune,
        CropMode Mode);
}
