/*
 * Builds MainPage, UserGuidePage and AppShell after AppHost.Start has loaded the app, checking
 * that both pages take their background from the app's PageBackground resource, that MainPage
 * hosts a CropCanvasView, and that the guide route resolves.
 */
namespace PaintingCrop.Tests.App;

public class PagesTests
{
    [Fact]
    public void Both_pages_build_from_the_apps_resources()
    {
        var app = AppHost.Start();
        var page = new MainPage();
        var guide = new UserGuidePage();

        Assert.Equal(app.Resources["PageBackground"], page.BackgroundColor);
        Assert.Equal(app.Resources["PageBackground"], guide.BackgroundColor);
        Assert.IsType<PaintingCrop.Views.CropCanvasView>(((ContentView)page.FindByName("CanvasHost")).Content);

        // The shell registers the route that the ? button goes to.
        _ = new AppShell();
        // The empty service provider shows the route builds the page with no registered services.
        Assert.IsType<UserGuidePage>(Routing.GetOrCreateContent("UserGuidePage", new Microsoft.Extensions.DependencyInjection.ServiceCollection().BuildServiceProvider()));
    }
}
