using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Formats.Tiff;
using SixLabors.ImageSharp.Metadata.Profiles.Icc;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace PaintingCrop.Core;

/// <summary>The opened photo at full resolution, upright, with the colour profile it carried.</summary>
public sealed class SourceImage : IDisposable
{
    public Image<Rgba32> Pixels { get; }

    /// <summary>The file the image came from, or null when it has none.</summary>
    public string? Path { get; }

    public int Width => Pixels.Width;
    public int Height => Pixels.Height;

    /// <summary>File name without extension, the start of every export name.</summary>
    public string Stem => Path is null ? "image" : System.IO.Path.GetFileNameWithoutExtension(Path);

    public IccProfile? IccProfile => Pixels.Metadata.IccProfile;

    public SourceImage(Image<Rgba32> pixels, string? path)
    {
        Pixels = pixels;
        Path = path;
    }

    /// <summary>Reads JPEG, PNG, TIFF, WebP and BMP, turned upright by its EXIF orientation.</summary>
    public static SourceImage Load(string path)
    {
        var image = Image.Load<Rgba32>(path);
        image.Mutate(c => c.AutoOrient());
        return new SourceImage(image, path);
    }

    /// <summary>
    /// PNG keeps alpha; JPEG is quality 95 with full 4:4:4 chroma; TIFF is lossless. The profile is
    /// embedded when one is given.
    /// </summary>
    public static void Save(Image image, string path, ExportFormat format, IccProfile? profile = null)
    {
        image.Metadata.IccProfile = profile;
        switch (format)
        {
            case ExportFormat.Jpeg:
                image.Save(path, new JpegEncoder { Quality = 95, ColorType = JpegColorType.YCbCrRatio444 });
                break;
            case ExportFormat.Tiff:
                image.Save(path, new TiffEncoder { Compression = SixLabors.ImageSharp.Formats.Tiff.Constants.TiffCompression.Deflate, BitsPerPixel = TiffBitsPerPixel.Bit24 });
                break;
            default:
                using (var png = new MemoryStream())
                {
                    image.Save(png, new PngEncoder { ColorType = PngColorType.RgbWithAlpha, BitDepth = PngBitDepth.Bit8 });
                    File.WriteAllBytes(path, profile is null ? png.ToArray() : WithIccChunk(png.ToArray(), profile));
                }
                break;
        }
    }

    /// <summary>
    /// ImageSharp 2 writes no iCCP chunk, so the profile goes in right after IHDR (the 8-byte
    /// signature and the 25-byte IHDR chunk): a name, a zero, compression method 0, then the
    /// zlib-compressed profile.
    /// </summary>
    private static byte[] WithIccChunk(byte[] png, IccProfile profile)
    {
        using var body = new MemoryStream();
        body.Write("ICC Profile\0\0"u8);
        using (var zlib = new ZLibStream(body, CompressionLevel.Optimal, leaveOpen: true))
            zlib.Write(profile.ToByteArray());
        var chunk = new byte[body.Length + 12];
        BinaryPrimitives.WriteInt32BigEndian(chunk, (int)body.Length);
        "iCCP"u8.CopyTo(chunk.AsSpan(4));
        body.ToArray().CopyTo(chunk, 8);
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(chunk.Length - 4), Crc32.HashToUInt32(chunk.AsSpan(4, chunk.Length - 8)));
        return [.. png[..33], .. chunk, .. png[33..]];
    }

    public void Dispose() => Pixels.Dispose();
}
