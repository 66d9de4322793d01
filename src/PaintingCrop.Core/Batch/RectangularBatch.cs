/*
 * Runs rectangular crop detection over a list of image paths and writes two exports for each
 * accepted file into one output directory, collecting the outcome in a BatchResult. Each path is
 * opened as a CropDocument, given the requested format and rectangular mode, and detected. It is
 * then either skipped or exported twice, framed and painting-only. Progress is reported before
 * detection and again before export, with a zero-based Index. Cancellation is checked before each
 * file and rethrown, while any other exception is recorded so one failing file does not stop the
 * batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PaintingCrop.Core.Batch;

public sealed class BatchProgress
{
    public int Index { get; init; }
    public int Total { get; init; }
    public string FileName { get; init; } = "";
    public string Message { get; init; } = "";
}

public sealed class BatchResult
{
    public List<string> Exported { get; } = new();
    public List<string> Skipped { get; } = new();
    public List<string> Errors { get; } = new();
    /// <summary>
    /// Counts output image paths, not source files: each accepted input adds two entries.
    /// </summary>
    public int ExportedCount => Exported.Count;
}

public static class RectangularBatch
{
    /// <summary>
    /// The test is strict less-than, so a confidence of exactly 0.70 is accepted.
    /// </summary>
    public const double MinConfidence = 0.70;

    /// <summary>
    /// Headless rectangular batch: detect → export framed + clean per file.
    /// Skips low-confidence or quad-required detections.
    /// </summary>
    public static BatchResult Run(
        IReadOnlyList<string> paths,
        string outputDirectory,
        ExportFormat format = ExportFormat.Png,
        IProgress<BatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = new BatchResult();
        var total = paths.Count;

        // The same BatchResult collects every file, so a path ends up in Exported, Skipped or both
        // Errors and Skipped.
        for (var i = 0; i < paths.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var path = paths[i];
            var name = Path.GetFileName(path);
            progress?.Report(new BatchProgress
            {
                Index = i,
                Total = total,
                FileName = name,
                Message = $"Detecting {name}…",
            });

            try
            {
                using var doc = CropDocument.Open(path);
                doc.Format = format;
                doc.Mode = CropMode.Rectangular;
                doc.Detect(ct);

                // A file is skipped without an error entry when detection asks for a user quad,
                // scores low, or leaves either rectangle null.
                if (doc.NeedsUserQuad || doc.Confidence < MinConfidence || doc.Outer == null || doc.Inner == null)
                {
                    result.Skipped.Add(path);
                    continue;
                }

                // Flattening is switched off on documents reporting strong perspective; otherwise
                // the document's existing setting is kept.
                if (doc.StrongPerspective)
                    doc.UsePerspectiveFlatten = false;

                progress?.Report(new BatchProgress
                {
                    Index = i,
                    Total = total,
                    FileName = name,
                    Message = $"Exporting {name}…",
                });

                var framed = doc.ExportWithFrame(outputDirectory);
                var clean = doc.ExportPaintingOnly(outputDirectory);
                // Paths are added only after both exports return, so a failure in the second
                // export lists neither.
                result.Exported.Add(framed.ImagePath);
                result.Exported.Add(clean.ImagePath);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so cancellation ends the whole run instead of being logged by the
                // general catch below.
                throw;
            }
            catch (Exception ex)
            {
                result.Errors.Add($"{name}: {ex.Message}");
                // A failing file is listed in both Errors, with its name and message, and Skipped.
                result.Skipped.Add(path);
            }
        }

        return result;
    }
}
