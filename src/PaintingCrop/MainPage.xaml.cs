/*
 * Drives the main screen of a painting-crop tool. It opens an image from a file picker or the
 * camera, loads it into a CropDocument off the UI thread, runs detection, and shows the result on
 * a CropCanvasView. Picker, switch and slider handlers copy their settings into the current
 * document. The export and batch buttons hand their work to the document or to RectangularBatch on
 * a background task. Each long step runs between BeginBusy and EndBusy, which share the _busy flag
 * and a fresh CancellationTokenSource that the Cancel button trips.
 */
using PaintingCrop.Core;
using PaintingCrop.Views;
using PaintingCrop.Core.Batch;

namespace PaintingCrop;

public partial class MainPage : ContentPage
{
    /// <summary>
    /// The loaded document, or null before the first load. Handlers check it before use, and a new
    /// load disposes the previous one.
    /// </summary>
    private CropDocument? _doc;
    private CropCanvasView? _canvas;
    /// <summary>
    /// BeginBusy replaces this for each busy step, and the Cancel button cancels whichever source
    /// is current at that moment.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// BeginBusy sets this and EndBusy clears it; only LoadPathAsync reads it, to refuse a second
    /// load.
    /// </summary>
    private bool _busy;

    public MainPage()
    {
        InitializeComponent();

        // Index 0 of each picker is the default: rectangular mode, transparent fill and PNG, as
        // the switch expressions below map them.
        ModePicker.SelectedIndex = 0;
        FillPicker.SelectedIndex = 0;
        FormatPicker.SelectedIndex = 0;

        _canvas = new CropCanvasView();
        // Overlay edits on the canvas refresh the status line and banner through RefreshStatus.
        _canvas.OverlayChanged += RefreshStatus;
        CanvasHost.Content = _canvas;

        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, EventArgs e)
    {
        // Keys are hooked on the native WinUI element once the page has a handler; when the
        // platform view is not a FrameworkElement, no keys are hooked.
        if (Handler?.PlatformView is Microsoft.UI.Xaml.FrameworkElement fe)
        {
            fe.KeyDown += OnWinKeyDown;
        }
    }

    private void OnWinKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
    {
        if (_canvas is null)
        {
            return;
        }

        // Holding Shift makes each arrow press move ten units instead of one, so Shift+Left calls
        // NudgeSelected(-10, 0).
        int step = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift)
            .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down)
            ? 10
            : 1;
        bool handled = true;
        switch (e.Key)
        {
            case Windows.System.VirtualKey.Left:
                _canvas.NudgeSelected(-step, 0);
                break;
            case Windows.System.VirtualKey.Right:
                _canvas.NudgeSelected(step, 0);
                break;
            case Windows.System.VirtualKey.Up:
                _canvas.NudgeSelected(0, -step);
                break;
            case Windows.System.VirtualKey.Down:
                _canvas.NudgeSelected(0, step);
                break;
            // Z counts as undo only while Control is down; a plain Z falls to default and is left
            // unhandled.
            case Windows.System.VirtualKey.Z when Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Control)
                .HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down):
                OnUndoClicked(this, EventArgs.Empty);
                break;
            default:
                handled = false;
                break;
        }

        // Only the keys matched above are marked handled, so other keys keep routing to other
        // handlers.
        if (handled)
        {
            e.Handled = true;
        }
    }

    private async void OnOpenClicked(object? sender, EventArgs e)
    {
        var picked = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Open painting photo",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = [".jpg", ".jpeg", ".png", ".tif", ".tiff", ".webp", ".bmp"],
                [DevicePlatform.Android] = ["image/*"],
            }),
        });
        // A dismissed picker returns null and nothing changes.
        if (picked is null)
        {
            return;
        }

        await LoadPathAsync(picked.FullPath);
    }

    private async void OnCameraClicked(object? sender, EventArgs e)
    {
        try
        {
            var photo = await MediaPicker.Default.CapturePhotoAsync();
            if (photo is null)
            {
                return;
            }

            // LoadPathAsync works from a file path, so the captured stream is copied to a file in
            // the cache directory, and the tick count keeps captures from overwriting each other.
            var tmp = Path.Combine(FileSystem.CacheDirectory, "capture_" + DateTime.Now.Ticks + ".jpg");
            await using (var src = await photo.OpenReadAsync())
            await using (var dst = File.Create(tmp))
            {
                await src.CopyToAsync(dst);
            }
            await LoadPathAsync(tmp);
        }
        catch (Exception ex)
        {
            // Failures in capture or copy are shown as an alert instead of escaping this async
            // void handler.
            await DisplayAlertAsync("Camera", ex.Message, "OK");
        }
    }

    private async Task LoadPathAsync(string path)
    {
        // Opening while any busy step is running is silently ignored.
        if (_busy)
        {
            return;
        }

        try
        {
            BeginBusy("Loading…");
            // Opening the file and building the preview run on a worker thread. Swapping in the
            // document and preview is posted back to the main thread because it touches UI
            // elements and the fields the UI reads.
            await Task.Run(() =>
            {
                var doc = CropDocument.Open(path);
                var (bmp, scale) = PreviewBitmap.From(doc.Source.Pixels);
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    _doc?.Dispose();
                    _doc = doc;
                    _canvas?.SetDocument(doc, bmp, scale);
                    EmptyLabel.IsVisible = false;
                    // The new document takes the current picker and switch settings before
                    // detection runs on it.
                    ApplyModeFromPicker();
                });
            }, _cts!.Token);

            await RunDetectAsync();
        }
        catch (OperationCanceledException)
        {
            Status("Cancelled.");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Open failed", ex.Message, "OK");
        }
        finally
        {
            EndBusy();
        }
    }

    private async void OnDetectClicked(object? sender, EventArgs e) => await RunDetectAsync();

    private async Task RunDetectAsync()
    {
        if (_doc is null)
        {
            return;
        }

        try
        {
            BeginBusy("Detecting…");
            var doc = _doc!;
            // Detect runs off the UI thread and receives the token, so Cancel can stop it partway
            // through.
            await Task.Run(() => doc.Detect(_cts!.Token), _cts!.Token);
            // The fine-tune slider returns to zero after each detection, so later adjustments
            // start from the new result.
            FineTuneSlider.Value = 0;
            RefreshStatus();
            _canvas?.InvalidateSurface();

            // The perspective question is asked only in rectangular mode, and only when the
            // document flags strong perspective.
            if (_doc.StrongPerspective && _doc.Mode == CropMode.Rectangular)
            {
                await AskPerspectiveAsync();
            }
        }
        catch (OperationCanceledException)
        {
            Status("Cancelled.");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Detect", ex.Message, "OK");
        }
        finally
        {
            EndBusy();
        }
    }

    private async Task AskPerspectiveAsync()
    {
        if (_doc is null)
        {
            return;
        }

        var label = await DisplayActionSheetAsync(
            "This photo looks off-angle. A crop + small rotate cannot make a clean rectangle without warping.",
            "Crop only (no warp)",
            null,
            "Perspective flatten — This resamples the painting.");
        // Only the flatten button's label starts with "Perspective". Cancel, dismissing the sheet
        // (null) or "Crop only" all leave flattening off.
        _doc.UsePerspectiveFlatten = label is not null && label.StartsWith("Perspective", StringComparison.Ordinal);
        RefreshStatus();
    }

    private void OnModeChanged(object? sender, EventArgs e)
    {
        ApplyModeFromPicker();
        if (_doc is not null)
        {
            // Detection is started without awaiting it, since RunDetectAsync reports its own
            // errors and cancellation.
            _ = RunDetectAsync();
        }
    }

    private void ApplyModeFromPicker()
    {
        if (_doc is null)
        {
            return;
        }

        // Index 1 selects odd-shape mode; any other index, including -1 for no selection, means
        // rectangular.
        _doc.Mode = ModePicker.SelectedIndex == 1 ? CropMode.OddShape : CropMode.Rectangular;
        _doc.TrueRectangleStretch = StretchSwitch.IsToggled;
        _doc.HardMask = HardMaskSwitch.IsToggled;
    }

    private void OnFineTuneChanged(object? sender, ValueChangedEventArgs e)
    {
        if (_doc is null)
        {
            return;
        }

        // The document turns the slider value into its Rotation, which the label then shows.
        _doc.SetFineTune(e.NewValue);
        RotationLabel.Text = $"Rotation {_doc.Rotation:0.00}°";
        _canvas?.InvalidateSurface();
    }

    private void OnResetRotationClicked(object? sender, EventArgs e)
    {
        if (_doc is null)
        {
            return;
        }

        _doc.ResetRotation();
        // Setting the slider to 0 also raises OnFineTuneChanged when its value changed, which
        // passes 0 to SetFineTune.
        FineTuneSlider.Value = 0;
        RotationLabel.Text = "Rotation 0.00°";
        _canvas?.InvalidateSurface();
    }

    private void OnFitClicked(object? sender, EventArgs e)
    {
        _canvas?.Fit();
    }

    private void OnUndoClicked(object? sender, EventArgs e)
    {
        _doc?.Undo();
        RefreshStatus();
        _canvas?.InvalidateSurface();
    }

    private async void OnExportFrameClicked(object? sender, EventArgs e) =>
        await ExportAsync(dir => _doc!.ExportWithFrame(dir));

    private async void OnExportPaintingClicked(object? sender, EventArgs e) =>
        await ExportAsync(dir => _doc!.ExportPaintingOnly(dir));

    private async void OnExportShapedClicked(object? sender, EventArgs e)
    {
        // The shaped export pushes the fill first; ExportAsync then applies it again through
        // ApplyFormat.
        ApplyFill();
        await ExportAsync(dir => _doc!.ExportShaped(dir));
    }

    /// <summary>
    /// Wraps each export: it copies the settings, shows the busy state, runs the work on a worker,
    /// and reports the image path plus the mask path when the work returned one.
    /// </summary>
    private async Task ExportAsync(Func<string, ExportFiles> work)
    {
        if (_doc is null)
        {
            await DisplayAlertAsync("Export", "Open an image first.", "OK");
            return;
        }

        // Format, mask and fill are read from the controls right before exporting, so the format
        // picker needs no change handler of its own.
        ApplyFormat();
        try
        {
            BeginBusy("Exporting…");
            var dir = DefaultOutputDir();
            var files = await Task.Run(() => work(dir!), _cts!.Token);
            Status("Saved " + Path.GetFileName(files.ImagePath));
            await DisplayAlertAsync("Exported", files.ImagePath + (files.MaskPath is null ? "" : "\n" + files.MaskPath), "OK");
        }
        catch (OperationCanceledException)
        {
            Status("Cancelled.");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Export failed", ex.Message, "OK");
        }
        finally
        {
            EndBusy();
        }
    }

    private async void OnBatchClicked(object? sender, EventArgs e)
    {
        var files = await FilePicker.Default.PickMultipleAsync(new PickOptions
        {
            PickerTitle = "Batch rectangular paintings",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                [DevicePlatform.WinUI] = [".jpg", ".jpeg", ".png", ".tif", ".tiff", ".webp", ".bmp"],
                [DevicePlatform.Android] = ["image/*"],
            }),
        });
        if (files is null)
        {
            return;
        }

        // Entries with no path are dropped, and if none remain the batch does not start.
        var paths = new List<string>();
        foreach (var f in files)
        {
            if (f?.FullPath is { Length: > 0 } p)
            {
                paths.Add(p);
            }
        }
        if (paths.Count == 0)
        {
            return;
        }

        // When no default folder is set, output goes to the folder of the first picked file, or
        // else to the current directory.
        var outDir = DefaultOutputDir() ?? Path.GetDirectoryName(paths[0]) ?? ".";

        try
        {
            BeginBusy("Batch…");
            // Progress<T> captures the UI context here, so this callback can update controls while
            // the batch runs on a worker.
            var progress = new Progress<BatchProgress>(p =>
            {
                // The bar shows the middle of the current item: index 2 of 4 gives (2 + 0.5) / 4 =
                // 0.625. A zero total shows 0.
                Progress.Progress = p.Total == 0 ? 0 : (p.Index + 0.5) / p.Total;
                Status($"{p.Message} ({p.Index + 1}/{p.Total})");
            });
            // Uses the same index mapping as ApplyFormat, because the batch has no document to
            // carry the format.
            var format = FormatPicker.SelectedIndex switch { 1 => ExportFormat.Jpeg, 2 => ExportFormat.Tiff, _ => ExportFormat.Png };
            var result = await Task.Run(() => RectangularBatch.Run(paths, outDir, format, progress, _cts!.Token), _cts!.Token);
            // Only file names are listed for skipped inputs, while errors are shown as reported.
            var skipped = result.Skipped.Count == 0 ? "" : "\nSkipped:\n" + string.Join("\n", result.Skipped.Select(Path.GetFileName));
            var errors = result.Errors.Count == 0 ? "" : "\n" + string.Join("\n", result.Errors);
            await DisplayAlertAsync("Batch done", $"{result.ExportedCount} files written.{skipped}{errors}", "OK");
            Status($"Batch: {result.ExportedCount} exported, {result.Skipped.Count} skipped.");
        }
        catch (OperationCanceledException)
        {
            Status("Batch cancelled.");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Batch failed", ex.Message, "OK");
        }
        finally
        {
            EndBusy();
        }
    }

    private void OnFillChanged(object? sender, EventArgs e)
    {
        // Index 3 is the custom hex colour, the only choice that shows the entry.
        HexEntry.IsVisible = FillPicker.SelectedIndex == 3;
        ApplyFill();
    }

    private void OnHexCompleted(object? sender, EventArgs e) => ApplyFill();

    private void OnHardMaskToggled(object? sender, ToggledEventArgs e)
    {
        if (_doc is not null)
        {
            _doc.HardMask = e.Value;
        }
    }

    private void OnStretchToggled(object? sender, ToggledEventArgs e)
    {
        if (_doc is not null)
        {
            _doc.TrueRectangleStretch = e.Value;
        }
    }

    private void ApplyFill()
    {
        if (_doc is null)
        {
            return;
        }

        _doc.Fill = FillPicker.SelectedIndex switch
        {
            1 => FillSpec.Black,
            2 => FillSpec.White,
            3 => TryHex(HexEntry.Text),
            _ => FillSpec.Transparent,
        };
    }

    /// <summary>
    /// An empty or unparsable hex string falls back to transparent instead of throwing out of a UI
    /// handler.
    /// </summary>
    private static FillSpec TryHex(string? text)
    {
        try
        {
            return string.IsNullOrWhiteSpace(text) ? FillSpec.Transparent : FillSpec.FromHex(text);
        }
        catch
        {
            return FillSpec.Transparent;
        }
    }

    private void ApplyFormat()
    {
        if (_doc is null)
        {
            return;
        }

        _doc.Format = FormatPicker.SelectedIndex switch
        {
            1 => ExportFormat.Jpeg,
            2 => ExportFormat.Tiff,
            _ => ExportFormat.Png,
        };
        // Reads the mask switch again here, so the export uses the switch state even when no
        // document was loaded at the moment it was toggled.
        _doc.HardMask = HardMaskSwitch.IsToggled;
        ApplyFill();
    }

    private async void OnHelpClicked(object? sender, EventArgs e) =>
        await Shell.Current.GoToAsync("UserGuidePage");

    private void OnCancelClicked(object? sender, EventArgs e) => _cts?.Cancel();

    private void RefreshStatus()
    {
        if (_doc is null)
        {
            Status("Ready.");
            Banner.IsVisible = false;
            return;
        }

        RotationLabel.Text = $"Rotation {_doc.Rotation:0.00}°";
        Status(_doc.Status);

        // The banner shows one hint, chosen by priority: corners first, then mask, then
        // perspective.
        var needsUi = _doc.NeedsUserQuad || _doc.NeedsUserMask || _doc.StrongPerspective;
        Banner.IsVisible = needsUi;
        if (_doc.NeedsUserQuad)
        {
            BannerLabel.Text = "Draw the four corners of the frame. Drag the gold handles.";
        }
        else if (_doc.NeedsUserMask)
        {
            BannerLabel.Text = "Tap the painting to seed, then brush. Right-drag paints the silhouette.";
        }
        else if (_doc.StrongPerspective)
        {
            BannerLabel.Text = "Off-angle shot. Default is crop only (no warp). Flatten resamples the painting.";
        }
    }

    private static string? DefaultOutputDir()
    {
        return null;
    }

    private void Status(string text)
    {
        StatusLabel.Text = text;
    }

    private void BeginBusy(string message)
    {
        _busy = true;
        // Each busy step disposes the previous source and makes a new one, so a Cancel aimed at an
        // earlier step cannot cancel this one.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        // A mode change starts a detection on the same document, so the picker waits for the work
        // to end.
        ModePicker.IsEnabled = false;
        Progress.IsVisible = true;
        Progress.Progress = 0;
        CancelButton.IsVisible = true;
        Status(message);
    }

    private void EndBusy()
    {
        // The current token source stays in place after the step ends; the next BeginBusy disposes
        // it.
        _busy = false;
        ModePicker.IsEnabled = true;
        Progress.IsVisible = false;
        CancelButton.IsVisible = false;
    }
}
