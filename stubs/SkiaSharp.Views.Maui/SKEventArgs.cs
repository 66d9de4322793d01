// Stand-in for the event types of the SkiaSharp.Views.Maui package, which is not served for the
// Linux check build: the view's interface that the platform hands touches to, and the event data.
namespace SkiaSharp.Views.Maui;

/// <summary>What the platform side calls on the view; in tests, the test plays the platform.</summary>
public interface ISKCanvasView
{
    void OnTouch(SKTouchEventArgs e);
}

public class SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info) : EventArgs
{
    public SKSurface Surface { get; } = surface;
    public SKImageInfo Info { get; } = info;
}

public enum SKTouchAction
{
    Entered,
    Pressed,
    Moved,
    Released,
    Cancelled,
    Exited,
    WheelChanged,
}

public enum SKMouseButton
{
    Unknown,
    Left,
    Middle,
    Right,
}

public enum SKTouchDeviceType
{
    Touch,
    Mouse,
    Pen,
}

public class SKTouchEventArgs(
    long id,
    SKTouchAction type,
    SKMouseButton mouseButton,
    SKTouchDeviceType deviceType,
    SKPoint location,
    bool inContact,
    int wheelDelta) : EventArgs
{
    public long Id { get; } = id;
    public SKTouchAction ActionType { get; } = type;
    public SKMouseButton MouseButton { get; } = mouseButton;
    public SKTouchDeviceType DeviceType { get; } = deviceType;
    public SKPoint Location { get; } = location;
    public bool InContact { get; } = inContact;
    public int WheelDelta { get; } = wheelDelta;
    public bool Handled { get; set; }
}
