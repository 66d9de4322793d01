namespace PaintingCrop;

public partial class AppShell : Shell
{
	public AppShell()
	{
		InitializeComponent();
		// The ? button on MainPage navigates to this route by name.
		Routing.RegisterRoute(nameof(UserGuidePage), typeof(UserGuidePage));
	}
}
