using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using QuateBex.Core.Abstractions;
using QuateBex.Core.Imaging;

namespace QuateBex.Capture;

public sealed class GdiScreenCapturer : IScreenCapturer
{
    /// <summary>
    /// The longest edge of the per-turn screenshot.
    /// </summary>
    private const int TurnScreenshotMaxLongEdgeInPixels = 1120;

    /// <summary>
    /// The escalation's higher-detail look level, used on the fallback path only.
    /// </summary>
    private const int HiResFallbackMaxLongEdgeInPixels = 2048;

    /// <summary>
    /// A foreground Resolve window covering at least this fraction of the
    /// monitor's area counts as fullscreen, so the whole monitor is captured.
    /// </summary>
    private const double ResolveWindowFullscreenCoverageFraction = 0.92;

    /// <summary>
    /// Foreground windows not larger than this along either edge are ignored
    /// and the whole monitor is captured instead.
    /// </summary>
    private const int MinimumResolveWindowEdgeInPixels = 200;

    public Task<CapturedScreen> CaptureTurnScreenshotAsync(CancellationToken cancellationToken)
    {
        return Task.Run(
            () => CaptureAndEncode(TurnScreenshotMaxLongEdgeInPixels),
            cancellationToken);
    }

    public Task<CapturedScreen> CaptureHiResFallbackScreenshotAsync(CancellationToken cancellationToken)
    {
        return Task.Run(
            () => CaptureAndEncode(HiResFallbackMaxLongEdgeInPixels),
            cancellationToken);
    }

    private static CapturedScreen CaptureAndEncode(int maxLongEdgeInPixels)
    {
        var captureRectangle = DetermineCaptureRect();

        using var screenSizedBitmap = new Bitmap(captureRectangle.Width, captureRectangle.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(screenSizedBitmap))
        {
            graphics.CopyFromScreen(
                captureRectangle.X,
                captureRectangle.Y,
                0,
                0,
                new Size(captureRectangle.Width, captureRectangle.Height));
        }

        var sourceBgraBytes = ExtractTightlyPackedBgraBytes(screenSizedBitmap);
        var (jpegBytes, scaledWidth, scaledHeight) = ScreenshotScaler.ScaleToJpeg(
            sourceBgraBytes,
            captureRectangle.Width,
            captureRectangle.Height,
            maxLongEdgeInPixels,
            ScreenshotScaler.DefaultJpegQuality);

        return new CapturedScreen(
            jpegBytes,
            scaledWidth,
            scaledHeight,
            captureRectangle.X,
            captureRectangle.Y,
            captureRectangle.Width,
            captureRectangle.Height,
            true);
    }

    /// <summary>
    /// The monitor containing the mouse cursor is captured unless the foreground
    /// window is Resolve's and covers less than the fullscreen-coverage fraction
    /// of that monitor. Falls back to the monitor on every uncertain path (no
    /// foreground window, another process, a tiny window).
    /// </summary>
    private static Rectangle DetermineCaptureRect()
    {
        var monitorRect = FindMonitorRectContainingCursor();

        var resolveFrameRect = TryGetForegroundResolveWindowFrameRect();
        if (resolveFrameRect is { Width: > MinimumResolveWindowEdgeInPixels, Height: > MinimumResolveWindowEdgeInPixels })
        {
            var monitorArea = (double)monitorRect.Width * monitorRect.Height;
            var windowArea = (double)resolveFrameRect.Value.Width * resolveFrameRect.Value.Height;
            if (monitorArea > 0 && windowArea / monitorArea < ResolveWindowFullscreenCoverageFraction)
                return resolveFrameRect.Value;
        }

        return monitorRect;
    }

    /// <summary>
    /// The screen rectangle of the monitor containing the mouse cursor.
    /// </summary>
    private static Rectangle FindMonitorRectContainingCursor()
    {
        var monitorRects = new List<Rectangle>();

        bool EnumerateMonitorCallback(IntPtr monitorHandle, IntPtr deviceContext, ref NativeMethods.Win32Rect monitorRect, IntPtr callbackData)
        {
            monitorRects.Add(Rectangle.FromLTRB(monitorRect.Left, monitorRect.Top, monitorRect.Right, monitorRect.Bottom));
            return true;
        }

        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, EnumerateMonitorCallback, IntPtr.Zero);

        if (monitorRects.Count == 0)
            return new Rectangle(0, 0, 1920, 1080);

        NativeMethods.GetCursorPos(out var cursorPosition);

        foreach (var monitorRect in monitorRects)
        {
            if (monitorRect.Contains(cursorPosition.X, cursorPosition.Y))
                return monitorRect;
        }

        return monitorRects[0];
    }

    /// <summary>
    /// The frame rectangle of the foreground window when — and only when — that
    /// window belongs to Resolve. Any uncertainty (no foreground window, lookup
    /// failure, a non-Resolve process) yields null and the full monitor is
    /// captured instead.
    /// </summary>
    private static Rectangle? TryGetForegroundResolveWindowFrameRect()
    {
        try
        {
            var foregroundWindowHandle = NativeMethods.GetForegroundWindow();
            if (foregroundWindowHandle == IntPtr.Zero)
                return null;

            NativeMethods.GetWindowThreadProcessId(foregroundWindowHandle, out var processId);
            if (processId == 0)
                return null;

            using var process = Process.GetProcessById((int)processId);
            if (!process.ProcessName.Contains("resolve", StringComparison.OrdinalIgnoreCase))
                return null;

            // The DWM "extended frame bounds" are the visible window rectangle
            // without the invisible resize/shadow border that GetWindowRect
            // reports.
            var result = NativeMethods.DwmGetWindowAttribute(
                foregroundWindowHandle,
                NativeMethods.DWMWA_EXTENDED_FRAME_BOUNDS,
                out var frameRect,
                Marshal.SizeOf<NativeMethods.Win32Rect>());
            if (result != 0)
                return null;

            return Rectangle.FromLTRB(frameRect.Left, frameRect.Top, frameRect.Right, frameRect.Bottom);
        }
        catch
        {
            // No process access, the window closed between the calls, the
            // process already gone — every failure means the same fallback:
            // the whole monitor.
            return null;
        }
    }

    /// <summary>
    /// Copies a GDI+ bitmap's BGRA pixels out as one contiguous byte array,
    /// dropping any row padding the bitmap's stride may contain.
    /// </summary>
    private static byte[] ExtractTightlyPackedBgraBytes(Bitmap sourceBitmap)
    {
        var imageBounds = new Rectangle(0, 0, sourceBitmap.Width, sourceBitmap.Height);
        var bitmapData = sourceBitmap.LockBits(imageBounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var tightlyPackedRowByteCount = sourceBitmap.Width * 4;
            var totalByteCount = tightlyPackedRowByteCount * sourceBitmap.Height;
            var tightlyPacked = new byte[totalByteCount];
            for (var y = 0; y < sourceBitmap.Height; y++)
            {
                Marshal.Copy(
                    bitmapData.Scan0 + (y * bitmapData.Stride),
                    tightlyPacked,
                    y * tightlyPackedRowByteCount,
                    tightlyPackedRowByteCount);
            }

            return tightlyPacked;
        }
        finally
        {
            sourceBitmap.UnlockBits(bitmapData);
        }
    }

    private static class NativeMethods
    {
        public delegate bool MonitorEnumProc(IntPtr monitorHandle, IntPtr deviceContext, ref Win32Rect monitorRect, IntPtr callbackData);

        // DWMWA_EXTENDED_FRAME_BOUNDS from dwmapi.h.
        public const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

        [DllImport("user32.dll", EntryPoint = "EnumDisplayMonitors")]
        public static extern bool EnumDisplayMonitors(IntPtr deviceContext, IntPtr clipRect, MonitorEnumProc callback, IntPtr callbackData);

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(out Win32Point cursorPosition);

        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        public static extern uint GetWindowThreadProcessId(IntPtr windowHandle, out uint processId);

        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        public static extern int DwmGetWindowAttribute(IntPtr windowHandle, int attribute, out Win32Rect attributeValue, int attributeValueSize);

        [StructLayout(LayoutKind.Sequential)]
        public struct Win32Point
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
