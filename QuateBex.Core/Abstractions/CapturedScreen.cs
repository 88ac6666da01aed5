namespace QuateBex.Core.Abstractions;

// A single captured screen as a JPEG, plus its pixel size, its capture
// rectangle on the desktop and whether the cursor is on this screen.
public sealed record CapturedScreen(
    byte[] JpegBytes,
    int PixelWidth,
    int PixelHeight,
    int CaptureRectX,
    int CaptureRectY,
    int CaptureRectWidth,
    int CaptureRectHeight,
    bool IsCursorScreen);
