// Stand-in for UseSkiaSharp of the SkiaSharp.Views.Maui.Controls package, which is not served for
// the Linux check build. There is no platform here, so there is no handler to register.
namespace SkiaSharp.Views.Maui.Controls.Hosting;

public static class AppHostBuilderExtensions
{
    public static MauiAppBuilder UseSkiaSharp(this MauiAppBuilder builder) => builder;
}
