using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using QuateBex.App.Diagnostics;

namespace QuateBex.App.Panel;

/// <summary>
/// Owns the app's system-tray icon and its context menu. Clicking the tray icon
/// opens the panel; the menu carries Open panel / Sign in / Check for updates / Quit.
/// </summary>
public sealed class TrayIconController : IDisposable
{
    private readonly TaskbarIcon _taskbarIcon;

    public TrayIconController(
        Action openPanelAction,
        Action signInAction,
        Action checkForUpdatesAction,
        Action quitAction)
    {
        var menu = new ContextMenu();
        menu.Items.Add(CreateMenuItem("Open panel", openPanelAction));
        menu.Items.Add(CreateMenuItem("Sign in", signInAction));
        menu.Items.Add(CreateMenuItem("Check for updates", checkForUpdatesAction));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Quit", quitAction));

        _taskbarIcon = new TaskbarIcon
        {
            ToolTipText = "QuateBex",
            IconSource = CreateTrayIconImageSource(),
            ContextMenu = menu,
        };
        _taskbarIcon.TrayLeftMouseUp += (_, _) =>
        {
            try { openPanelAction(); }
            catch (Exception ex) { Logger.LogException("TrayIconController left-click", ex); }
        };

        // Create the tray icon immediately rather than waiting for it to be created lazily.
        try
        {
            _taskbarIcon.ForceCreate(false);
            Logger.Log("TrayIconController: tray icon created (ForceCreate ok)");
        }
        catch (Exception ex) { Logger.LogException("TrayIconController.ForceCreate", ex); }
    }

    private static MenuItem CreateMenuItem(string headerText, Action clickAction)
    {
        var item = new MenuItem { Header = headerText };
        item.Click += (_, _) =>
        {
            try { clickAction(); }
            catch (Exception ex) { Logger.LogException($"TrayIconController menu '{headerText}'", ex); }
        };
        return item;
    }

    /// <summary>
    /// A small vector-drawn tray icon — an amber rounded square with a dark "U" — rendered
    /// to a 32px bitmap via a DrawingVisual.
    /// </summary>
    private static ImageSource CreateTrayIconImageSource()
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var background = new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D));
            context.DrawRoundedRectangle(background, pen: null, new Rect(1, 1, 30, 30), 8, 8);

            var glyph = new FormattedText(
                "U",
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                20,
                new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22)),
                pixelsPerDip: 1);
            context.DrawText(glyph, new Point(16 - (glyph.Width / 2), 15 - (glyph.Height / 2)));
        }

        var bitmap = new RenderTargetBitmap(32, 32, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    public void Dispose()
    {
        try { _taskbarIcon.Dispose(); }
        catch (Exception ex) { Logger.LogException("TrayIconController.Dispose", ex); }
    }
}
