namespace PaintingCrop.WinUI;

/// <summary>
/// The WinUI start of the app: WinUI creates this class and it hands over to MauiProgram.
/// </summary>
public partial class App : MauiWinUIApplication
{
	public App()
	{
		InitializeComponent();
	}

	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
