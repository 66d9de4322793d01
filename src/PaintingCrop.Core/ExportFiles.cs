/*
 * Carries the paths of the files written by one export call.
 */
namespace PaintingCrop.Core;

/// <summary>
/// MaskPath stays null for quad crops and is set by silhouette exports.
/// </summary>
public readonly record struct ExportFiles(string ImagePath, string? MaskPath);
