// Stand-in for the game's toast: a short message shown on screen (printed here).
using Serilog;

namespace UI.Common
{
    public enum ToastPosition
    {
        Bottom,
        Middle
    }

    public static class Toast
    {
        public static void Present(string message, ToastPosition position = ToastPosition.Bottom) =>
            Log.Information("Toast: {Message}", message);
    }
}
