using Avalonia.Controls;

namespace Burgbote.Views;

public static class WindowHelpers
{
    /// <summary>Verkleinert ein Fenster, das größer als der Arbeitsbereich des Bildschirms ist.</summary>
    public static void FitToScreen(Window window)
    {
        var screen = window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary;
        if (screen == null) return;
        var area = screen.WorkingArea.Size.ToSize(screen.Scaling);
        if (window.Width > area.Width) window.Width = area.Width;
        if (window.Height > area.Height) window.Height = area.Height;
    }
}
