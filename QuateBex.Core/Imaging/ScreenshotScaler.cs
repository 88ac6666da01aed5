using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace QuateBex.Core.Imaging;

/// <summary>
/// Aspect-preserving downscale of a raw BGRA screen capture into the JPEG image
/// attached to the turn request.
///
/// The output size travels to the server in
/// TurnRequest.DisplayWidthInPixels/DisplayHeightInPixels, so the provider always sees pixel
/// coordinates the response's cue targets can be converted back against.
///
/// Never upscales: a source whose long edge already fits the cap is JPEG-encoded
/// at its native size.
/// </summary>
public static class ScreenshotScaler
{
    public const int DefaultJpegQuality = 82;

    /// <summary>
    /// Scales a top-down BGRA (32bpp) bitmap so its long edge is at most
    /// <paramref name="maxLongEdgeInPixels"/>, preserving aspect ratio, and JPEG-encodes it.
    /// </summary>
    /// <param name="bgraPixels">Tightly packed top-down BGRA rows (no row padding).</param>
    /// <returns>The JPEG bytes and the encoded image's pixel size.</returns>
    public static (byte[] jpegBytes, int widthInPixels, int heightInPixels) ScaleToJpeg(
        byte[] bgraPixels,
        int sourceWidthInPixels,
        int sourceHeightInPixels,
        int maxLongEdgeInPixels,
        int jpegQuality)
    {
        ArgumentNullException.ThrowIfNull(bgraPixels);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceWidthInPixels, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(sourceHeightInPixels, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxLongEdgeInPixels, 1);

        var expectedBytes = checked(sourceWidthInPixels * sourceHeightInPixels * 4);
        if (bgraPixels.Length < expectedBytes)
            throw new ArgumentException(
                $"BGRA buffer holds {bgraPixels.Length} bytes but {sourceWidthInPixels}x{sourceHeightInPixels} needs {expectedBytes}.",
                nameof(bgraPixels));

        var (outputWidth, outputHeight) = ComputeAspectPreservingOutputSize(
            sourceWidthInPixels, sourceHeightInPixels, maxLongEdgeInPixels);

        using var source = new SKBitmap(new SKImageInfo(sourceWidthInPixels, sourceHeightInPixels, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(bgraPixels, 0, source.GetPixels(), expectedBytes);

        SKBitmap? resized = null;
        try
        {
            SKBitmap encodeSource = source;
            if (outputWidth != sourceWidthInPixels || outputHeight != sourceHeightInPixels)
            {
                var targetInfo = new SKImageInfo(outputWidth, outputHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
                resized = source.Resize(targetInfo, SKFilterQuality.Medium);
                if (resized is not null)
                {
                    encodeSource = resized;
                }
                else
                {
                    // Resize can fail for absurd destination sizes; never scale
                    // UP, so a failed downscale still sends the native frame.
                    outputWidth = sourceWidthInPixels;
                    outputHeight = sourceHeightInPixels;
                }
            }

            using var image = SKImage.FromBitmap(encodeSource);
            using var encoded = image.Encode(SKEncodedImageFormat.Jpeg, jpegQuality);
            return (encoded.ToArray(), outputWidth, outputHeight);
        }
        finally
        {
            resized?.Dispose();
        }
    }

    /// <summary>
    /// Output size for the scaled image: aspect preserved, long edge capped at
    /// <paramref name="maxLongEdgeInPixels"/>, never scaled up past the source.
    /// </summary>
    public static (int widthInPixels, int heightInPixels) ComputeAspectPreservingOutputSize(
        int sourceWidthInPixels,
        int sourceHeightInPixels,
        int maxLongEdgeInPixels)
    {
        var sourceLongEdge = Math.Max(sourceWidthInPixels, sourceHeightInPixels);
        if (sourceLongEdge <= maxLongEdgeInPixels)
            return (sourceWidthInPixels, sourceHeightInPixels);

        var scale = (double)maxLongEdgeInPixels / sourceLongEdge;
        var outputWidth = sourceWidthInPixels >= sourceHeightInPixels
            ? maxLongEdgeInPixels
            : Math.Max(1, (int)Math.Round(sourceWidthInPixels * scale));
        var outputHeight = sourceHeightInPixels > sourceWidthInPixels
            ? maxLongEdgeInPixels
            : Math.Max(1, (int)Math.Round(sourceHeightInPixels * scale));
        return (outputWidth, outputHeight);
    }
}
