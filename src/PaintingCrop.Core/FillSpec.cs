/*
 * Picks the color used to fill canvas areas that rotation exposes: one of three fixed kinds, or a
 * custom RGBA color parsed from hex. It also gives a short token for export filenames.
 */
using SixLabors.ImageSharp.PixelFormats;

namespace PaintingCrop.Core;

/// <summary>
/// Fill spec used when rotation expands the canvas beyond the original.
/// </summary>
public readonly record struct FillSpec(FillKind Kind, Rgba32 Custom = default)
{
    public static FillSpec Transparent { get; } = new(FillKind.Transparent, default);
    public static FillSpec Black { get; } = new(FillKind.Black, new Rgba32(0, 0, 0, 255));
    public static FillSpec White { get; } = new(FillKind.White, new Rgba32(255, 255, 255, 255));

    /// <summary>
    /// Surrounding whitespace and a leading '#' are ignored. Six digits give full alpha 255, so
    /// "#FF8000" yields (255,128,0,255). Non-hex digits make Convert.ToByte throw FormatException.
    /// </summary>
    public static FillSpec FromHex(string hex)
    {
        string h = hex.Trim().TrimStart('#');
        if (h.Length is not (6 or 8)) throw new ArgumentException("Custom fill must be RRGGBB or RRGGBBAA hex.");
        byte r = Convert.ToByte(h.Substring(0, 2), 16);
        byte g = Convert.ToByte(h.Substring(2, 2), 16);
        byte b = Convert.ToByte(h.Substring(4, 2), 16);
        byte a = h.Length == 8 ? Convert.ToByte(h.Substring(6, 2), 16) : (byte)255;
        return new FillSpec(FillKind.Custom, new Rgba32(r, g, b, a));
    }

    /// <summary>
    /// For the fixed kinds the color comes from Kind alone, so a value with Kind Black and some
    /// other Custom still paints black. Unknown enum values fall back to transparent.
    /// </summary>
    public Rgba32 Pixel => Kind switch
    {
        FillKind.Transparent => new Rgba32(0, 0, 0, 0),
        FillKind.Black => new Rgba32(0, 0, 0, 255),
        FillKind.White => new Rgba32(255, 255, 255, 255),
        FillKind.Custom => Custom,
        _ => new Rgba32(0, 0, 0, 0),
    };

    /// <summary>Filename token used by the export workflow.</summary>
    public string FileToken => Kind switch
    {
        FillKind.Transparent => "transparent",
        FillKind.Black => "black",
        FillKind.White => "white",
        FillKind.Custom => $"{Custom.R:X2}{Custom.G:X2}{Custom.B:X2}",
        _ => "transparent",
    };

    /// <summary>True when the pixel uses alpha (i.e. transparent fill).</summary>
    public bool HasAlpha => Pixel.A < 255;
}
