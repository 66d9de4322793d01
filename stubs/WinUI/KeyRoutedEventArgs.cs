// Stand-in for WinUI's key event data and handler, which do not exist off Windows.
namespace Microsoft.UI.Xaml.Input;

public delegate void KeyEventHandler(object sender, KeyRoutedEventArgs e);

public class KeyRoutedEventArgs
{
    public Windows.System.VirtualKey Key { get; init; }
    public bool Handled { get; set; }
}
