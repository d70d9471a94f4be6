/*
 * Captures the primary screen as JPEG frames and hands each encoded frame to the caller's send
 * callback until the token is cancelled. Run fits the output within 1920x1080 without upscaling,
 * then loops: while canSend allows, it grabs a frame, encodes it, and paces delivery at about 20
 * frames per second with a Stopwatch deadline. When scaling is needed, it first tries a GDI
 * halftone stretch straight into the scaled bitmap, and falls back to a full-size copy followed by
 * a GDI+ bicubic resize. The bitmaps, graphics objects, encoder settings and output stream are
 * created once and reused for every frame.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace LinkTV {
    internal static class DesktopCapture {
        private const int MaxWidth = 1920;
        private const int MaxHeight = 1080;
        private const int FramesPerSecond = 20;
        /// <summary>
        /// Ceiling division, so the interval is never shorter than 1/20 s. For example, a Frequency
        /// of 10,000,000 gives (10,000,000 + 19) / 20 = 500,000 ticks, or 50 ms.
        /// </summary>
        private static readonly long FrameIntervalTicks = (Stopwatch.Frequency + FramesPerSecond - 1) / FramesPerSecond;
        /// <summary>
        /// GDI HALFTONE stretch mode, which averages source pixels when shrinking instead of
        /// dropping them.
        /// </summary>
        private const int HalfTone = 4;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr window);
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr window, IntPtr dc);
        [DllImport("gdi32.dll")]
        private static extern int SetStretchBltMode(IntPtr dc, int mode);
        [DllImport("gdi32.dll")]
        private static extern bool SetBrushOrgEx(IntPtr dc, int x, int y, IntPtr previous);
        [DllImport("gdi32.dll")]
        private static extern bool StretchBlt(
            IntPtr destination,
            int x,
            int y,
            int width,
            int height,
            IntPtr source,
            int sourceX,
            int sourceY,
            int sourceWidth,
            int sourceHeight,
            uint operation);
        /// <summary>
        /// GDI SRCCOPY raster operation: source pixels are copied unchanged.
        /// </summary>
        private const uint SourceCopy = 0x00CC0020;

        private const long JpegQuality = 90L;
        private const long FallbackJpegQuality = 75L;
        /// <summary>
        /// An encoded frame above this size is retried at the fallback quality, and dropped if it
        /// is still too big.
        /// </summary>
        private const int MaxEncodedBytes = 2_097_088;

        public static void Run(CancellationToken cancellation, Func<bool> canSend, Action<byte[]> send) {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            // The smaller ratio fits both axes, and capping it at 1 prevents upscaling. A
            // 2560x1440 screen gives 0.75 and a 1920x1080 output; a 1280x1024 screen gives 1, so
            // no resize is done.
            double ratio = Math.Min(1d, Math.Min(
                (double)MaxWidth / bounds.Width,
                (double)MaxHeight / bounds.Height));
            // Max keeps at least one pixel even on a degenerate screen size.
            int outputWidth = Math.Max(1, (int)Math.Round(bounds.Width * ratio));
            int outputHeight = Math.Max(1, (int)Math.Round(bounds.Height * ratio));
            // When false, the resized bitmap, its Graphics and the tile attributes stay null, and
            // every frame is drawn and encoded from capture.
            bool resize = outputWidth != bounds.Width || outputHeight != bounds.Height;

            using (Bitmap capture = new Bitmap(
                bounds.Width,
                bounds.Height,
                PixelFormat.Format24bppRgb))
            using (Bitmap resized = resize ? new Bitmap(
                outputWidth,
                outputHeight,
                PixelFormat.Format24bppRgb) : null)
            using (Graphics captureGraphics = Graphics.FromImage(capture))
            using (Graphics resizedGraphics = resize ? Graphics.FromImage(resized) : null)
            using (ImageAttributes tileAttributes = resize ? new ImageAttributes() : null)
            using (EncoderParameters quality = new EncoderParameters(1))
            using (EncoderParameters fallbackQuality = new EncoderParameters(1))
            using (MemoryStream encoded = new MemoryStream()) {
                quality.Param[0] = new EncoderParameter(Encoder.Quality, JpegQuality);
                fallbackQuality.Param[0] = new EncoderParameter(
                    Encoder.Quality,
                    FallbackJpegQuality);
                // Picks the first installed GDI+ encoder whose format is JPEG. Array.Find yields
                // null if there is none.
                ImageCodecInfo codec = Array.Find(
                    ImageCodecInfo.GetImageEncoders(),
                    delegate(ImageCodecInfo candidate) {
                        return candidate.FormatID == ImageFormat.Jpeg.Guid;
                    });

                if (resize) {
                    // SourceCopy overwrites the destination instead of blending with the previous
                    // frame, and Half pixel offset aligns pixel centres for the bicubic filter.
                    resizedGraphics.CompositingMode = CompositingMode.SourceCopy;
                    resizedGraphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    resizedGraphics.PixelOffsetMode = PixelOffsetMode.Half;
                    // Mirrored tiling gives the filter real pixels to sample past the image edges,
                    // which avoids dark fringes along the borders.
                    tileAttributes.SetWrapMode(WrapMode.TileFlipXY);
                }
                Rectangle outputBounds = new Rectangle(
                    0,
                    0,
                    outputWidth,
                    outputHeight);
                Bitmap encodedImage = resized ?? capture;

                // nextFrame starts at 0, so the first encoded frame is sent without waiting.
                Stopwatch clock = Stopwatch.StartNew();
                long nextFrame = 0;
                while (!cancellation.IsCancellationRequested) {
                    // While sending is not allowed, no capture is made; the loop sleeps one
                    // interval from now and checks again.
                    if (!canSend()) {
                        WaitUntil(
                            clock,
                            clock.ElapsedTicks + FrameIntervalTicks,
                            cancellation);
                        continue;
                    }

                    // The || short-circuits, so the full-size copy runs only when no resize is
                    // needed or the GDI stretch failed. The GDI+ DrawImage resize is used only on
                    // that fallback path.
                    if (!resize || !TryScaledScreenCapture(
                        resizedGraphics,
                        bounds,
                        outputBounds)) {
                        captureGraphics.CopyFromScreen(
                            bounds.Location,
                            Point.Empty,
                            bounds.Size,
                            CopyPixelOperation.SourceCopy);
                        if (resize) {
                            resizedGraphics.DrawImage(
                                capture,
                                outputBounds,
                                0,
                                0,
                                bounds.Width,
                                bounds.Height,
                                GraphicsUnit.Pixel,
                                tileAttributes);
                        }
                    }

                    encoded.SetLength(0);
                    encodedImage.Save(encoded, codec, quality);
                    // Re-encodes at quality 75 only when the quality 90 frame exceeds the bound.
                    if (encoded.Length > MaxEncodedBytes) {
                        encoded.SetLength(0);
                        encodedImage.Save(encoded, codec, fallbackQuality);
                    }
                    // The frame is dropped: the loop waits one interval and captures a fresh
                    // frame, and nextFrame stays unchanged.
                    if (encoded.Length > MaxEncodedBytes) {
                        WaitUntil(
                            clock,
                            clock.ElapsedTicks + FrameIntervalTicks,
                            cancellation);
                        continue;
                    }

                    // The wait happens after encoding, so capture and encode time count toward the
                    // current interval. The check below is needed because WaitUntil also returns
                    // early on cancellation.
                    WaitUntil(clock, nextFrame, cancellation);
                    if (cancellation.IsCancellationRequested) {
                        break;
                    }
                    byte[] frame = encoded.ToArray();
                    // The deadline is taken before send, so time spent inside send also counts
                    // toward the next interval.
                    nextFrame = clock.ElapsedTicks + FrameIntervalTicks;
                    send(frame);
                }
            }
        }

        /// <summary>
        /// Blocks on the token's wait handle for the remaining time, rounded up to whole
        /// milliseconds, and re-checks the clock after each timeout. For example, 123,456 ticks at
        /// 10 MHz is 12.35 ms, which rounds up to 13 ms. It returns at once when the deadline has
        /// already passed, and it returns early on cancellation.
        /// </summary>
        private static void WaitUntil(
            Stopwatch clock,
            long deadline,
            CancellationToken cancellation) {
            for (;;) {
                long remainingTicks = deadline - clock.ElapsedTicks;
                if (remainingTicks <= 0) {
                    return;
                }
                int milliseconds = (int)Math.Ceiling(
                    (remainingTicks * 1000d) / Stopwatch.Frequency);
                if (cancellation.WaitHandle.WaitOne(milliseconds)) {
                    return;
                }
            }
        }

        /// <summary>
        /// Gets the device context of the whole screen. It returns false when that context cannot
        /// be obtained or an ExternalException is raised, so Run falls back to CopyFromScreen. The
        /// screen context is released in every case.
        /// </summary>
        private static bool TryScaledScreenCapture(
            Graphics output,
            Rectangle sourceArea,
            Rectangle outputArea) {
            IntPtr source = GetDC(IntPtr.Zero);
            if (source == IntPtr.Zero) {
                return false;
            }
            try {
                return TryStretchCopy(output, source, sourceArea, outputArea);
            } catch (ExternalException) {
                return false;
            } finally {
                ReleaseDC(IntPtr.Zero, source);
            }
        }

        /// <summary>
        /// Locks the Graphics object's HDC for the native stretch, and releases it in finally
        /// because the Graphics object cannot be used again while the HDC is held. The brush origin
        /// must be reset after selecting halftone mode; if either setup call fails, the method
        /// returns false without copying.
        /// </summary>
        private static bool TryStretchCopy(
            Graphics output,
            IntPtr source,
            Rectangle sourceArea,
            Rectangle outputArea) {
            IntPtr destination = output.GetHdc();
            try {
                if (SetStretchBltMode(destination, HalfTone) == 0
                    || !SetBrushOrgEx(destination, 0, 0, IntPtr.Zero)) {
                    return false;
                }
                return StretchBlt(
                    destination,
                    outputArea.X,
                    outputArea.Y,
                    outputArea.Width,
                    outputArea.Height,
                    source,
                    sourceArea.X,
                    sourceArea.Y,
                    sourceArea.Width,
                    sourceArea.Height,
                    SourceCopy);
            } finally {
                output.ReleaseHdc(destination);
            }
        }
    }
}
