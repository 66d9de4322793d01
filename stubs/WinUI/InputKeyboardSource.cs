// Stand-in for WinUI's InputKeyboardSource, which does not exist off Windows. There is no keyboard
// here, so every key reads as not down.
using Windows.System;
using Windows.UI.Core;

namespace Microsoft.UI.Input;

public static class InputKeyboardSource
{
    public static CoreVirtualKeyStates GetKeyStateForCurrentThread(VirtualKey key) => CoreVirtualKeyStates.None;
}
