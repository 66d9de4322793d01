/*
 * Shows a fixed, read-only user guide. The constructor fills a label with text covering framed and
 * odd-shape cropping, rotation, batch export and output quality, and the back button returns to
 * the previous page.
 */
namespace PaintingCrop;

public partial class UserGuidePage : ContentPage
{
	public UserGuidePage()
	{
		InitializeComponent();
		// This is a raw string literal: the indentation of the closing quotes is stripped from
		// every line, so the tab-indented text shows flush left and blank lines remain paragraph
		// breaks.
		GuideLabel.Text = """
			PaintingCrop

			Photograph a painting. The app crops it for print without stretching, warping, or color grading. Pixels inside the art stay identical to the photo (after an optional small deskew rotate).

			Rectangular framed
			Open a photo. Gold handles are the outside of the frame. Cyan handles are the painted surface inside the mat. Drag corners. Arrow keys nudge 1 pixel (Shift = 10). Export with frame, then Export painting only.

			If the shot is too off-angle to crop cleanly, you will be asked:
			• Crop only (no warp) — default. May leave thin slivers of wall.
			• Perspective flatten — optional. This resamples the painting.

			Odd shape
			For diamonds, tondos, irregular silhouettes. Tap the painting to seed a mask, then brush (drag) to paint or erase. Export shaped with Transparent (default), Black, White, or a custom hex fill. A binary mask PNG is written next to it. Hard mask (on by default) keeps edges fully opaque for print shops.

			Rotation
			Detection may apply a small deskew. The slider is ±5° fine tune. Reset rotation goes back to 0°.

			Batch
			Pick several rectangular photos. High-confidence frames export both PNGs automatically. Low-confidence or junk files are skipped so you can open them one by one. Perspective flatten is never used in batch.

			Quality
			No upscaling. No auto color, contrast, or sharpen. Work stays at the photo's resolution. PNG for transparency; JPEG is quality 95, 4:4:4; TIFF is lossless.

			Files land next to the original on Windows, or in Pictures/PaintingCrop on Android.
			""";
	}

	/// <summary>
	/// The handler is async void because event handlers must return void; ".." is Shell's relative
	/// route for going back one level, to whichever page navigated here.
	/// </summary>
	private async void OnBackClicked(object? sender, EventArgs e)
	{
		await Shell.Current.GoToAsync("..");
	}
}
