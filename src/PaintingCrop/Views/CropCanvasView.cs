using PaintingCrop.Core;
using SkiaSharp;
using SkiaSharp.Views.Maui;
using SkiaSharp.Views.Maui.Controls;

namespace PaintingCrop.Views;

/// <summary>
/// The editing canvas: the preview fitted in the view and turned by the document's rotation, with
/// the frame handles (gold outer, cyan inner) or the silhouette tint over it, and the pointer edits
/// on them. All lengths here are view pixels unless they say otherwise.
/// </summary>
public class CropCanvasView : SKCanvasView
{
	// How near a press must land to take a handle, how far a press may wander and still be a tap,
	// and the brush radius, all on screen so they do not change with the photo's size or the zoom.
	private const float HandleReach = 16;
	private const float TapSlop = 4;
	private const float BrushRadius = 12;

	private static readonly SKColor Gold = new(0xD4, 0xA5, 0x37);
	private static readonly SKColor Cyan = new(0x3C, 0xD0, 0xE0);

	private CropDocument? _doc;
	private SKBitmap? _preview;
	private double _scale = 1;
	private float _zoom = 1;
	private SKPoint _pan;
	private SKSize _viewSize;
	private (bool Inner, int Corner)? _selected;
	private bool _pressed;
	private bool _dragging;
	private SKPoint _pressAt;
	private SKPoint _last;
	private SKMouseButton _button;

	/// <summary>Raised after an edit ends: a handle released, a nudge, a seed or a stroke.</summary>
	public event Action? OverlayChanged;

	public CropCanvasView()
	{
		EnableTouchEvents = true;
	}

	/// <summary>The preview is preview-size = full-size x scale; the canvas owns it from here on.</summary>
	public void SetDocument(CropDocument doc, SKBitmap preview, double scale)
	{
		_preview?.Dispose();
		_doc = doc;
		_preview = preview;
		_scale = scale;
		_selected = null;
		Fit();
	}

	public void Fit()
	{
		_zoom = 1;
		_pan = SKPoint.Empty;
		InvalidateSurface();
	}

	/// <summary>Moves the selected corner by whole full-image pixels, one undo step each time.</summary>
	public void NudgeSelected(int dx, int dy)
	{
		if (_doc is null || _selected is not { } s || QuadOf(s.Inner) is not { } quad)
			return;
		_doc.PushUndo();
		MoveCorner(s, quad.Corners[s.Corner] + new PointD(dx, dy));
		OverlayChanged?.Invoke();
		InvalidateSurface();
	}

	protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
	{
		var canvas = e.Surface.Canvas;
		canvas.Clear(new SKColor(0x0E, 0x0C, 0x0A));
		_viewSize = new SKSize(e.Info.Width, e.Info.Height);
		if (_doc is not null && _preview is not null)
		{
			canvas.Save();
			canvas.SetMatrix(PreviewToView());
			canvas.DrawBitmap(_preview, 0, 0);
			if (_doc.Mode == CropMode.OddShape && _doc.Mask is { } mask)
			{
				using var tint = Tint(mask);
				canvas.DrawBitmap(tint, 0, 0);
			}
			canvas.Restore();
			if (_doc.Mode == CropMode.Rectangular)
			{
				DrawQuad(canvas, _doc.Outer, Gold, inner: false);
				DrawQuad(canvas, _doc.Inner, Cyan, inner: true);
			}
		}
		base.OnPaintSurface(e);
	}

	protected override void OnTouch(SKTouchEventArgs e)
	{
		base.OnTouch(e);
		if (_doc is null || _preview is null)
			return;
		e.Handled = true;
		var p = e.Location;
		switch (e.ActionType)
		{
			case SKTouchAction.Pressed:
				(_pressed, _dragging, _pressAt, _last, _button) = (true, false, p, p, e.MouseButton);
				if (_doc.Mode == CropMode.Rectangular)
				{
					_selected = HandleAt(p);
					// One undo step for the whole handle drag, taken before the corner moves.
					if (_selected is not null)
						_doc.PushUndo();
					InvalidateSurface();
				}
				break;
			case SKTouchAction.Moved when _pressed:
				if (_dragging || SKPoint.Distance(p, _pressAt) >= TapSlop)
				{
					DragTo(p);
					InvalidateSurface();
				}
				break;
			case SKTouchAction.Released when _pressed:
				_pressed = false;
				if (_dragging)
					DragTo(p);
				else if (_doc.Mode == CropMode.OddShape)
				{
					var seed = ToFull(p);
					_doc.SeedMask((int)seed.X, (int)seed.Y);
				}
				OverlayChanged?.Invoke();
				InvalidateSurface();
				break;
			case SKTouchAction.Cancelled:
				_pressed = false;
				break;
			case SKTouchAction.WheelChanged:
				ZoomAt(p, e.WheelDelta > 0 ? 1.25f : 0.8f);
				break;
		}
	}

	private void DragTo(SKPoint p)
	{
		if (_doc!.Mode == CropMode.Rectangular)
		{
			if (_selected is { } s)
				MoveCorner(s, ToFull(p));
		}
		else
		{
			// A stroke is one undo step. The right button paints the silhouette, the left erases.
			if (!_dragging)
				_doc.PushUndo();
			BrushAlong(ToFull(_last), ToFull(p), _button == SKMouseButton.Right);
		}
		_dragging = true;
		_last = p;
	}

	/// <summary>Dabs along the segment at half the radius apart, so a fast drag leaves no gaps.</summary>
	private void BrushAlong(PointD from, PointD to, bool paint)
	{
		int radius = Math.Max(1, (int)Math.Round(BrushRadius / (ViewScale * _scale)));
		int steps = Math.Max(1, (int)Math.Ceiling((to - from).Length / Math.Max(1, radius / 2.0)));
		for (int i = 0; i <= steps; i++)
		{
			var q = from + (to - from) * (i / (double)steps);
			_doc!.Brush((int)Math.Round(q.X), (int)Math.Round(q.Y), radius, paint);
		}
	}

	/// <summary>Keeps the picture point under the pointer where it is while the zoom changes.</summary>
	private void ZoomAt(SKPoint p, float factor)
	{
		float zoom = Math.Clamp(_zoom * factor, 0.25f, 32f);
		float k = zoom / _zoom;
		float cx = _viewSize.Width / 2 + _pan.X, cy = _viewSize.Height / 2 + _pan.Y;
		_pan = new SKPoint(p.X + (cx - p.X) * k - _viewSize.Width / 2, p.Y + (cy - p.Y) * k - _viewSize.Height / 2);
		_zoom = zoom;
		InvalidateSurface();
	}

	/// <summary>View pixels per preview pixel.</summary>
	private float ViewScale => Math.Min(_viewSize.Width / _preview!.Width, _viewSize.Height / _preview.Height) * _zoom;

	/// <summary>The preview's centre goes to the view's centre (plus pan), turned by the document's rotation.</summary>
	private SKMatrix PreviewToView() =>
		SKMatrix.CreateTranslation(-_preview!.Width / 2f, -_preview.Height / 2f)
			.PostConcat(SKMatrix.CreateRotationDegrees((float)_doc!.Rotation))
			.PostConcat(SKMatrix.CreateScale(ViewScale, ViewScale))
			.PostConcat(SKMatrix.CreateTranslation(_viewSize.Width / 2 + _pan.X, _viewSize.Height / 2 + _pan.Y));

	private SKMatrix FullToView() => SKMatrix.CreateScale((float)_scale, (float)_scale).PostConcat(PreviewToView());

	private PointD ToFull(SKPoint p)
	{
		FullToView().TryInvert(out var inverse);
		var f = inverse.MapPoint(p);
		return new PointD(f.X, f.Y);
	}

	private Quad? QuadOf(bool inner) => inner ? _doc?.Inner : _doc?.Outer;

	private void MoveCorner((bool Inner, int Corner) handle, PointD to)
	{
		var corners = QuadOf(handle.Inner)!.Corners.ToArray();
		corners[handle.Corner] = to;
		// Quads never change in place, so undo snapshots keep the corners they were taken with.
		if (handle.Inner)
			_doc!.Inner = new Quad(corners);
		else
			_doc!.Outer = new Quad(corners);
	}

	/// <summary>The nearest corner of either quad within reach of the press, or none.</summary>
	private (bool Inner, int Corner)? HandleAt(SKPoint p)
	{
		var m = FullToView();
		(bool Inner, int Corner)? best = null;
		float reach = HandleReach;
		foreach (var inner in new[] { false, true })
		{
			if (QuadOf(inner) is not { } quad)
				continue;
			for (int i = 0; i < 4; i++)
			{
				float d = SKPoint.Distance(m.MapPoint((float)quad.Corners[i].X, (float)quad.Corners[i].Y), p);
				if (d <= reach)
					(reach, best) = (d, (inner, i));
			}
		}
		return best;
	}

	private void DrawQuad(SKCanvas canvas, Quad? quad, SKColor color, bool inner)
	{
		if (quad is null)
			return;
		var m = FullToView();
		var points = quad.Corners.Select(c => m.MapPoint((float)c.X, (float)c.Y)).ToArray();
		using var line = new SKPaint { Color = color, StrokeWidth = 2, IsStroke = true, IsAntialias = true };
		using var fill = new SKPaint { Color = color, IsAntialias = true };
		using var path = new SKPath();
		path.AddPoly(points, close: true);
		canvas.DrawPath(path, line);
		for (int i = 0; i < 4; i++)
		{
			bool selected = _selected == (inner, i);
			canvas.DrawCircle(points[i], selected ? 9 : 6, selected ? fill : line);
		}
	}

	/// <summary>The mask at preview size as a translucent cyan layer.</summary>
	private SKBitmap Tint(Mask2D mask)
	{
		var tint = new SKBitmap(_preview!.Width, _preview.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
		tint.Erase(SKColors.Transparent);
		var pixels = tint.GetPixelSpan();
		for (int y = 0; y < tint.Height; y++)
		{
			int my = Math.Min(mask.Height - 1, (int)(y / _scale));
			for (int x = 0; x < tint.Width; x++)
			{
				if (!mask.IsOn(Math.Min(mask.Width - 1, (int)(x / _scale)), my))
					continue;
				int i = y * tint.RowBytes + x * 4;
				(pixels[i], pixels[i + 1], pixels[i + 2], pixels[i + 3]) = (Cyan.Red, Cyan.Green, Cyan.Blue, (byte)96);
			}
		}
		return tint;
	}
}
