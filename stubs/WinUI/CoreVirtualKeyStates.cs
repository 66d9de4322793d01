// Stand-in for the Windows key states, which do not exist off Windows.
namespace Windows.UI.Core;

[Flags]
public enum CoreVirtualKeyStates
{
    None = 0,
    Down = 1,
    Locked = 2,
}
