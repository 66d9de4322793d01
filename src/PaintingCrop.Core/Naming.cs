namespace PaintingCrop.Core;

/// <summary>
/// Export file names. Each kind has its own suffix, so one photo's exports never overwrite each
/// other or the photo.
/// </summary>
public static class Naming
{
    public static string WithFrame(string stem, ExportFormat format) => $"{stem}_framed{Extension(format)}";

    public static string PaintingOnly(string stem, ExportFormat format) => $"{stem}_painting{Extension(format)}";

    public static string Shaped(string stem, FillSpec fill, ExportFormat format) =>
        $"{stem}_shaped_{fill.FileToken}{Extension(format)}";

    public static string Mask(string stem) => $"{stem}_mask.png";

    /// <summary>Joins the folder and the name, creating the folder when it is missing.</summary>
    public static string Combine(string directory, string name)
    {
        Directory.CreateDirectory(directory);
        return Path.Combine(directory, name);
    }

    private static string Extension(ExportFormat format) => format switch
    {
        ExportFormat.Jpeg => ".jpg",
        ExportFormat.Tiff => ".tif",
        _ => ".png",
    };
}
