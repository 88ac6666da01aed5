/*
 * The App's overlay: a transparent, topmost, click-through window over the whole virtual screen.
 * PresentCue paints the frames OverlayShapeBuilder builds for a turn's cue (box, polygon, point,
 * drag arrow, each with a label chip at its anchor). A sequence plays frame by frame, each held for
 * its HoldDurationMs and kept into the next frame when it persists; a single-cue frame stays until
 * ClearAnnotations wipes it. Shapes arrive in screen pixels and are converted to WPF units.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using QuateBex.Core.Abstractions;
using QuateBex.Core.Protocol;

namespace QuateBex.App.Overlay;

internal sealed class OverlayWindow : Window, IOverlayPresenter
{
    private const int GwlExStyle = -20;
    private const int WsExTransparent = 0x20;
    private const int WsExToolWindow = 0x80;
    private const int WsExLayered = 0x80000;
    private const int WsExNoActivate = 0x8000000;
    private const double PointRadius = 14;
    private const double ArrowHeadLength = 16;

    private static readonly Brush CueBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xA3, 0x3D));
    private static readonly Brush CueFillBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xE8, 0xA3, 0x3D));
    private static readonly Brush ChipBackground = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x22));
    private static readonly Brush ChipForeground = new SolidColorBrush(Color.FromRgb(0xEC, 0xEA, 0xE6));

    private readonly Canvas _canvas = new();

    // Bumped by every new cue and every clear, so a sequence still playing stops at its next frame. UI thread only.
    private long _presentationGeneration;

    public OverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Left = SystemParameters.VirtualScreenLeft;
        Top = SystemParameters.VirtualScreenTop;
        Width = SystemParameters.VirtualScreenWidth;
        Height = SystemParameters.VirtualScreenHeight;
        Content = _canvas;
        SourceInitialized += (_, _) => MakeClickThrough();
    }

    public void PresentCue(TurnResponse response, IReadOnlyList<PointCandidate> turnCandidates, CapturedScreen capturedScreen)
    {
        IReadOnlyList<OverlayFrame> frames = OverlayShapeBuilder.BuildFrames(response, turnCandidates, capturedScreen);
        Dispatcher.InvokeAsync(() => PlayFramesAsync(frames));
    }

    public void ClearAnnotations() => Dispatcher.Invoke(() =>
    {
        _presentationGeneration++;
        _canvas.Children.Clear();
    });

    private async Task PlayFramesAsync(IReadOnlyList<OverlayFrame> frames)
    {
        long generation = ++_presentationGeneration;
        _canvas.Children.Clear();
        foreach (OverlayFrame frame in frames)
        {
            foreach (OverlayShape shape in frame.Shapes)
            {
                Paint(shape);
            }

            if (frame.HoldDurationMs <= 0)
            {
                continue;
            }

            await Task.Delay(frame.HoldDurationMs);
            if (generation != _presentationGeneration)
            {
                return;
            }

            if (!frame.Persist)
            {
                _canvas.Children.Clear();
            }
        }
    }

    private void Paint(OverlayShape shape)
    {
        switch (shape)
        {
            case OverlayPointShape:
                Point center = ToCanvas(shape.AnchorScreenPoint);
                AddAt(new Ellipse { Width = PointRadius * 2, Height = PointRadius * 2, Stroke = CueBrush, StrokeThickness = 3, Fill = CueFillBrush },
                    center.X - PointRadius, center.Y - PointRadius);
                break;
            case OverlayPolygonShape polygon:
                _canvas.Children.Add(new Polygon
                {
                    Points = new PointCollection(polygon.ScreenPoints.Select(ToCanvas)),
                    Stroke = CueBrush,
                    StrokeThickness = 3,
                    Fill = CueFillBrush,
                });
                break;
            case OverlayDragShape drag:
                Point origin = ToCanvas((drag.OriginScreenX, drag.OriginScreenY));
                Point destination = ToCanvas((drag.DestinationScreenX, drag.DestinationScreenY));
                _canvas.Children.Add(new Line { X1 = origin.X, Y1 = origin.Y, X2 = destination.X, Y2 = destination.Y, Stroke = CueBrush, StrokeThickness = 4 });
                Vector back = origin - destination;
                back.Normalize();
                back *= ArrowHeadLength;
                var side = new Vector(-back.Y / 2, back.X / 2);
                _canvas.Children.Add(new Polygon { Points = [destination, destination + back + side, destination + back - side], Fill = CueBrush });
                break;
            default:
                (double left, double top, double right, double bottom) = shape.ScreenBounds;
                Point topLeft = ToCanvas((left, top));
                Point bottomRight = ToCanvas((right, bottom));
                AddAt(new Rectangle
                {
                    Width = Math.Max(0, bottomRight.X - topLeft.X),
                    Height = Math.Max(0, bottomRight.Y - topLeft.Y),
                    Stroke = CueBrush,
                    StrokeThickness = 3,
                    RadiusX = 4,
                    RadiusY = 4,
                    Fill = CueFillBrush,
                }, topLeft.X, topLeft.Y);
                break;
        }

        if (!string.IsNullOrWhiteSpace(shape.LabelChipText))
        {
            Point anchor = ToCanvas(shape.AnchorScreenPoint);
            var chip = new Border
            {
                Background = ChipBackground,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 3, 8, 3),
                Child = new TextBlock { Text = shape.LabelChipText, Foreground = ChipForeground, FontSize = 12 },
            };
            AddAt(chip, anchor.X + PointRadius, anchor.Y + PointRadius);
        }
    }

    private void AddAt(UIElement element, double left, double top)
    {
        Canvas.SetLeft(element, left);
        Canvas.SetTop(element, top);
        _canvas.Children.Add(element);
    }

    // Screen pixels to this window's WPF units (device-independent, relative to the virtual screen's corner).
    private Point ToCanvas((double X, double Y) screenPoint) => PointFromScreen(new Point(screenPoint.X, screenPoint.Y));

    private void MakeClickThrough()
    {
        IntPtr windowHandle = new WindowInteropHelper(this).Handle;
        int extendedStyle = GetWindowLong(windowHandle, GwlExStyle);
        SetWindowLong(windowHandle, GwlExStyle, extendedStyle | WsExTransparent | WsExLayered | WsExToolWindow | WsExNoActivate);
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    private static extern int GetWindowLong(IntPtr windowHandle, int index);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
    private static extern int SetWindowLong(IntPtr windowHandle, int index, int newLong);
}
