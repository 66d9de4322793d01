// Stand-in for WinUI's FrameworkElement, which does not exist off Windows: only the KeyDown event
// that MainPage hooks. Off Windows no page has a WinUI platform view, so it is never raised.
namespace Microsoft.UI.Xaml;

public class FrameworkElement
{
#pragma warning disable CS0067
    public event Input.KeyEventHandler? KeyDown;
#pragma warning restore CS0067
}
