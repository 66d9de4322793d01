/*
 * Output formats; Png is the zero default and the batch default.
 */
namespace PaintingCrop.Core;

public enum ExportFormat
{
    Png,
    Jpeg,
    Tiff
}
