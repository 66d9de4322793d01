using Microsoft.Maui.Dispatching;

namespace PaintingCrop.Tests.App;

/// <summary>
/// There is no platform loop here: a dispatcher that runs work at once lets bound values change,
/// and the app's resources are loaded once, as the app does at start.
/// </summary>
internal static class AppHost
{
    private static readonly Lazy<PaintingCrop.App> Instance = new(() =>
    {
        DispatcherProvider.SetCurrent(new InlineProvider());
        return new PaintingCrop.App();
    });

    public static PaintingCrop.App Start() => Instance.Value;

    private sealed class InlineProvider : IDispatcherProvider
    {
        private readonly InlineDispatcher _dispatcher = new();

        public IDispatcher GetForCurrentThread() => _dispatcher;
    }

    private sealed class InlineDispatcher : IDispatcher
    {
        public bool IsDispatchRequired => false;

        public bool Dispatch(Action action)
        {
            action();
            return true;
        }

        public bool DispatchDelayed(TimeSpan delay, Action action) => Dispatch(action);

        public IDispatcherTimer CreateTimer() => throw new NotSupportedException();
    }
}
