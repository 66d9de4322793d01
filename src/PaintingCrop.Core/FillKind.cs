/*
 * Four fill options, with Transparent as the zero default.
 */
namespace PaintingCrop.Core;

public enum FillKind
{
    Transparent,
    Black,
    White,
    Custom
}
