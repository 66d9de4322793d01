/*
 * Cropping modes; Rectangular is the zero default and the one the batch sets.
 */
namespace PaintingCrop.Core;

public enum CropMode
{
    Rectangular,
    OddShape
}
