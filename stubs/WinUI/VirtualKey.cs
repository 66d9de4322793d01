// Stand-in for the Windows key codes, which do not exist off Windows: the keys MainPage reads, with
// their Windows values.
namespace Windows.System;

public enum VirtualKey
{
    Shift = 16,
    Control = 17,
    Left = 37,
    Up = 38,
    Right = 39,
    Down = 40,
    Z = 90,
}
