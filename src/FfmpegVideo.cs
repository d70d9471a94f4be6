/*
 * Finds an ffmpeg executable that supports H.264, runs it to capture the primary desktop as
 * NVENC-encoded H.264, and splits its Annex B output into per-picture frames for the caller.
 * FindInstallation probes candidate executables with "-codecs" and keeps the first usable one.
 * CaptureDesktop picks a target size and tries up to three capture pipelines in order, stopping at
 * the first that delivered a key frame. StreamDesktop runs one pipeline and feeds each pipe read
 * into AnnexBReader, which carries partial NAL units across reads, groups them into pictures, and
 * inserts the latest SPS and PPS into key frames. Both a watchdog timer and the cancellation token
 * kill ffmpeg, which ends the read loop.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LinkTV {
    internal static class FfmpegVideo {
        /// <summary>
        /// Serves as both the capture frame rate passed to ffmpeg and the time base for frame
        /// timestamps.
        /// </summary>
        public const int DesktopFps = 60;
        /// <summary>
        /// Upper bound on a partial NAL unit held between reads, on one buffered picture, and on a
        /// key frame with its parameter sets. Exceeding it throws InvalidDataException, which ends
        /// the current pipeline.
        /// </summary>
        public const int MaxAccessUnitBytes = 2_097_093;

        /// <summary>
        /// Result of probing one executable. CanDecode comes from the H.264 decode flag, and
        /// HasNvenc requires both the encode flag and an h264_nvenc encoder.
        /// </summary>
        internal sealed class Installation {
            public readonly string Path;
            public readonly bool CanDecode;
            public readonly bool HasNvenc;

            public Installation(string path, bool canDecode, bool hasNvenc) {
                Path = path;
                CanDecode = canDecode;
                HasNvenc = hasNvenc;
            }
        }

        /// <summary>
        /// Full paths are deduplicated case-insensitively, so one file reached through several
        /// entries is probed only once. The method returns the first candidate that Inspect
        /// accepts, or null if none qualifies.
        /// </summary>
        public static Installation FindInstallation() {
            HashSet<string> seen = new HashSet<string>(
                StringComparer.OrdinalIgnoreCase);
            foreach (string rawCandidate in Candidates()) {
                if (!File.Exists(rawCandidate)) {
                    continue;
                }
                string candidate = Path.GetFullPath(rawCandidate);
                if (!seen.Add(candidate)) {
                    continue;
                }
                Installation installation = Inspect(candidate);
                if (installation != null) {
                    return installation;
                }
            }
            return null;
        }

        /// <summary>
        /// Yields candidates lazily in priority order: the LINKTV_FFMPEG variable with whitespace
        /// and quotes trimmed, then ffmpeg.exe beside the application, then each PATH directory.
        /// Probing therefore stops at the first usable candidate.
        /// </summary>
        private static IEnumerable<string> Candidates() {
            string configured = Environment.GetEnvironmentVariable("LINKTV_FFMPEG");
            if (!String.IsNullOrWhiteSpace(configured)) {
                yield return configured.Trim().Trim('"');
            }
            yield return Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "ffmpeg.exe");
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string rawDirectory in path.Split(Path.PathSeparator)) {
                string directory = rawDirectory.Trim().Trim('"');
                if (directory.Length == 0) {
                    continue;
                }
                string candidate;
                try {
                    candidate = Path.Combine(directory, "ffmpeg.exe");
                } catch (ArgumentException) {
                    continue;
                }
                yield return candidate;
            }
        }

        /// <summary>
        /// Runs "ffmpeg -codecs" and reads stdout asynchronously, so a full output pipe cannot
        /// block the exit wait. The run gets 2.2 s before it is killed; a nonzero exit, or output
        /// not complete within another 0.5 s, rejects the executable.
        /// </summary>
        private static Installation Inspect(string executable) {
            try {
                using (Process process = Start(executable, "-codecs", false)) {
                    Task<string> codecs = process.StandardOutput.ReadToEndAsync();
                    if (!process.WaitForExit(2200)) {
                        Kill(process);
                        return null;
                    }
                    if (process.ExitCode != 0 || !codecs.Wait(500)) {
                        return null;
                    }
                    using (StringReader reader = new StringReader(codecs.Result)) {
                        string line;
                        while ((line = reader.ReadLine()) != null) {
                            // Splits into flags, codec name and the rest of the line. For example,
                            // " DEV.LS h264 H.264 ... (encoders: libx264 h264_nvenc)" gives flags
                            // "DEV.LS": position 0 is 'D' for decode and position 1 is 'E' for
                            // encode.
                            string[] fields = line.Trim().Split(
                                new char[] { ' ' },
                                3,
                                StringSplitOptions.RemoveEmptyEntries);
                            if (fields.Length < 3 || fields[0].Length != 6
                                || fields[1] != "h264") {
                                continue;
                            }
                            bool canDecode = fields[0][0] == 'D';
                            bool hasNvenc = fields[0][1] == 'E' &&
                                fields[2].Contains(" h264_nvenc");
                            // Only the first h264 line is examined; if it shows neither
                            // capability, the executable is rejected.
                            return canDecode || hasNvenc
                                ? new Installation(executable, canDecode, hasNvenc)
                                : null;
                        }
                    }
                }
            } catch (Win32Exception) {
            } catch (InvalidOperationException) {
            } catch (AggregateException) {
            }
            return null;
        }

        public static void CaptureDesktop(
            string executable,
            CancellationToken stop,
            Action<int, int, int> begin,
            Action<long, bool, byte[]> send) {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            // Fits the screen within 1920x1080, or 1080x1920 for portrait, without upscaling.
            bool landscape = bounds.Width >= bounds.Height;
            double ratio = Math.Min(
                1d,
                Math.Min(
                    (landscape ? 1920d : 1080d) / bounds.Width,
                    (landscape ? 1080d : 1920d) / bounds.Height));
            // Truncates, then clears the low bit, because NV12 needs even dimensions; Max keeps at
            // least 2. A 2560x1600 screen gives a ratio of 0.675 and a 1728x1080 output, while a
            // 1365-wide screen becomes 1364 and takes the scaling path.
            int width = Math.Max(2, ((int)(bounds.Width * ratio)) & ~1);
            int height = Math.Max(2, ((int)(bounds.Height * ratio)) & ~1);
            string size = width.ToString(CultureInfo.InvariantCulture) + ":"
                + height.ToString(CultureInfo.InvariantCulture);
            // DXGI lists the output that shows the primary desktop first, so the primary screen is
            // output 0 whatever its display number, e.g. \\.\DISPLAY2.
            int outputIndex = 0;
            string gpuCapture = "-f lavfi -i ddagrab=output_idx="
                + outputIndex
                + ":framerate=" + DesktopFps + ":draw_mouse=1:dup_frames=1 ";
            // Copies the GPU frames into system memory as BGRA, scales them on the CPU, and
            // converts them to NV12 for the encoder.
            string gpuSize = "-vf hwdownload,format=bgra,scale=" + size
                + ":flags=fast_bilinear,format=nv12 ";
            // gdigrab captures the primary screen's rectangle within the virtual desktop and
            // always scales on the CPU.
            string gdiCapture = "-f gdigrab -framerate " + DesktopFps + " -draw_mouse 1 "
                + "-offset_x " + bounds.X
                + " -offset_y " + bounds.Y
                + " -video_size " + bounds.Width + "x" + bounds.Height
                + " -i desktop -vf scale=" + size + ":flags=fast_bilinear,format=nv12 ";
            // When no scaling is needed, the first pipeline sends ddagrab frames to the encoder
            // unfiltered. Otherwise, CPU scaling is tried before D3D11 scaling. gdigrab is the
            // last fallback in both cases.
            string[] inputs = bounds.Width == width && bounds.Height == height
                ? new string[] {
                    gpuCapture,
                    gpuCapture + gpuSize,
                    gdiCapture
                }
                : new string[] {
                    gpuCapture + gpuSize,
                    gpuCapture + "-vf scale_d3d11=width=" + width + ":height=" + height
                        + ":format=nv12 ",
                    gdiCapture
                };
            foreach (string input in inputs) {
                if (stop.IsCancellationRequested) {
                    break;
                }
                // A true result means frames reached the caller, so no further pipeline is tried.
                if (StreamDesktop(
                    executable,
                    input,
                    width,
                    height,
                    stop,
                    begin,
                    send)) {
                    break;
                }
            }
        }

        private static bool StreamDesktop(
            string executable,
            string input,
            int width,
            int height,
            CancellationToken stop,
            Action<int, int, int> begin,
            Action<long, bool, byte[]> send) {
            Process process;
            try {
                // Low-latency CBR NVENC output with no B-frames, so output order matches capture
                // order. With -g 60 there is one key frame per second at 60 fps. The inserted
                // access unit delimiters mark where each picture starts for AnnexBReader, and
                // dump_extra repeats the SPS and PPS before each key frame.
                process = Start(
                    executable,
                    "-filter_threads 4 " + input
                    + "-map 0:v:0 -an -fps_mode passthrough -c:v h264_nvenc "
                    + "-preset p1 -tune ull "
                    + "-profile:v high -level:v 4.2 -rc cbr "
                    + "-b:v 12M -maxrate:v 12M -bufsize:v 1200k "
                    + "-g 60 -bf 0 -zerolatency 1 -rc-lookahead 0 "
                    + "-forced-idr 1 -aud 1 "
                    + "-bsf:v h264_metadata=aud=insert,dump_extra=freq=keyframe "
                    + "-f h264 pipe:1",
                    false);
            } catch (Win32Exception) {
                return false;
            } catch (InvalidOperationException) {
                return false;
            }
            using (process) {
                // Killing ffmpeg on stop or on watchdog expiry closes the pipe, so the blocking
                // read returns 0 and the loop ends.
                using (stop.Register(delegate { Kill(process); })) {
                // Gives 5.5 s for the first frame. Every published frame pushes the deadline to 8
                // s from then, so a stalled pipeline is killed.
                using (System.Threading.Timer watchdog = new System.Threading.Timer(
                    delegate { Kill(process); },
                    null,
                    5500,
                    Timeout.Infinite)) {
                try {
                    AnnexBReader reader = new AnnexBReader();
                    byte[] buffer = new byte[64 * 1024];
                    int count;
                    long frameIndex = 0;
                    bool begun = false;
                    // Runs synchronously inside reader.Read on this thread. Frames before the
                    // first key frame are dropped so the caller starts on a decodable frame, and
                    // begin is called exactly once before that frame.
                    Action<bool, byte[]> publish = delegate(bool key, byte[] frame) {
                        if (stop.IsCancellationRequested) {
                            return;
                        }
                        if (!begun) {
                            if (!key) {
                                return;
                            }
                            begin(width, height, DesktopFps);
                            begun = true;
                        }
                        watchdog.Change(8000, Timeout.Infinite);
                        // Timestamps, in microseconds, come from the count of published frames at
                        // 60 fps, not from capture time. For example, frame 3 gets 3 * 1,000,000 /
                        // 60 = 50,000.
                        send(frameIndex * 1000000L / DesktopFps, key, frame);
                        frameIndex++;
                    };
                    Stream pipe = process.StandardOutput.BaseStream;
                    try {
                        while (!stop.IsCancellationRequested && (count = ReadPipe(pipe, buffer)) > 0) {
                            reader.Read(buffer, count, false, publish);
                        }
                        if (!stop.IsCancellationRequested) {
                            // The final flush emits the last NAL unit and any buffered picture,
                            // but only when not stopping.
                            reader.Read(buffer, 0, true, publish);
                        }
                    } catch (InvalidDataException) {
                    }
                    // Even if oversize output ended this pipeline, a pipeline that already
                    // delivered a key frame reports success.
                    return begun;
                } finally {
                    // Kills ffmpeg before the timer and the cancellation registration are
                    // disposed, then waits up to 1 s for it to exit.
                    Kill(process);
                    process.WaitForExit(1000);
                }
                }
                }
            }
        }

        /// <summary>
        /// Maps pipe errors, including those caused when the process is killed, to 0 so that
        /// callers treat them as end of stream.
        /// </summary>
        internal static int ReadPipe(Stream pipe, byte[] buffer) {
            try {
                return pipe.Read(buffer, 0, buffer.Length);
            } catch (IOException) {
                return 0;
            } catch (ObjectDisposedException) {
                return 0;
            }
        }

        /// <summary>
        /// pending holds unparsed bytes carried between reads. picture collects the NAL units of
        /// the current access unit, start codes included. The two arrays keep the most recent SPS
        /// (type 7) and PPS (type 8). hasPicture is set once a slice (types 1 to 5) is appended,
        /// and keyFrame once an IDR slice (type 5) is appended.
        /// </summary>
        internal sealed class AnnexBReader {
            private readonly MemoryStream pending = new MemoryStream();
            private readonly MemoryStream picture = new MemoryStream();
            private byte[] sequenceParameters;
            private byte[] pictureParameters;
            private bool hasPicture;
            private bool keyFrame;

            /// <summary>
            /// A NAL unit counts as complete only once the next start code is seen, or when final
            /// is true. For example, with "00 00 00 01 09 F0 00 00 01 67..." the first unit spans
            /// bytes 0 to 5 and the second start code begins at 6. The loop condition ensures the
            /// NAL header byte has already arrived.
            /// </summary>
            public void Read(
                byte[] chunk,
                int count,
                bool final,
                Action<bool, byte[]> publish) {
                pending.Write(chunk, 0, count);
                int length = (int)pending.Length;
                byte[] data = pending.GetBuffer();
                int nalHeader;
                int marker = FindStart(data, 0, length, out nalHeader);
                while (marker >= 0 && nalHeader < length) {
                    int next = FindStart(data, nalHeader + 1, length, out int nextHeader);
                    if (next < 0 && !final) {
                        break;
                    }
                    Accept(data, marker, nalHeader, next < 0 ? length : next, publish);
                    marker = next;
                    nalHeader = nextHeader;
                }
                if (final && hasPicture) {
                    Publish(publish);
                }

                // Keeps the bytes from the last incomplete start code onward. If no start code was
                // found, the last 3 bytes are kept, because a start code may be split across
                // chunks; nothing is kept after the final read.
                int retained = marker >= 0
                    ? length - marker
                    : final ? 0 : Math.Min(3, length);
                if (retained > FfmpegVideo.MaxAccessUnitBytes) {
                    throw new InvalidDataException(
                        "FFmpeg H.264 NAL exceeded the LinkTV frame bound.");
                }
                if (retained > 0) {
                    // Moves the retained tail to the front of the same buffer, and sets the length
                    // and position so the next Write appends after it.
                    Buffer.BlockCopy(
                        data,
                        length - retained,
                        data,
                        0,
                        retained);
                }
                pending.SetLength(retained);
                pending.Position = retained;
            }

            private void Accept(
                byte[] data,
                int marker,
                int header,
                int end,
                Action<bool, byte[]> publish) {
                // The low 5 bits of the header byte give the NAL unit type. An SPS, PPS or
                // delimiter while a slice is buffered closes that picture.
                int type = data[header] & 0x1f;
                if (hasPicture && (type == 7 || type == 8 || type == 9)) {
                    Publish(publish);
                }
                if (type == 7 || type == 8) {
                    // Parameter sets are stored with their start code and kept out of picture;
                    // Publish inserts them into key frames.
                    byte[] nal = new byte[end - marker];
                    Buffer.BlockCopy(data, marker, nal, 0, nal.Length);
                    if (type == 7) {
                        sequenceParameters = nal;
                    } else {
                        pictureParameters = nal;
                    }
                    return;
                }
                if (picture.Length + end - marker > FfmpegVideo.MaxAccessUnitBytes) {
                    throw new InvalidDataException(
                        "FFmpeg H.264 picture exceeded the LinkTV frame bound.");
                }
                picture.Write(data, marker, end - marker);
                hasPicture = hasPicture || (type >= 1 && type <= 5);
                keyFrame = keyFrame || type == 5;
            }

            /// <summary>
            /// A key frame is emitted only once both an SPS and a PPS are known; otherwise it is
            /// dropped. Frames that are not key frames are emitted as collected. The order becomes
            /// delimiter, SPS, PPS, remaining units. For example, a 6-byte delimiter, 20-byte SPS,
            /// 8-byte PPS and 1000-byte slice give 1034 bytes, with the SPS at offset 6 and the
            /// slice at offset 34.
            /// </summary>
            private void Publish(Action<bool, byte[]> publish) {
                if (keyFrame && sequenceParameters != null && pictureParameters != null) {
                    byte[] key = new byte[
                        picture.Length + sequenceParameters.Length + pictureParameters.Length];
                    if (key.Length > FfmpegVideo.MaxAccessUnitBytes) {
                        throw new InvalidDataException(
                            "FFmpeg H.264 key frame exceeded the LinkTV frame bound.");
                    }
                    byte[] data = picture.GetBuffer();
                    int header;
                    FindStart(data, 0, (int)picture.Length, out header);
                    int prefix = 0;
                    if (header >= 0 && (data[header] & 0x1f) == 9) {
                        int ignored;
                        // Takes the offset of the unit after the leading delimiter. If there is
                        // none, prefix becomes 0 and the parameter sets go first.
                        prefix = FindStart(data, header + 1, (int)picture.Length, out ignored);
                        prefix = Math.Max(0, prefix);
                    }
                    Buffer.BlockCopy(data, 0, key, 0, prefix);
                    Buffer.BlockCopy(sequenceParameters, 0, key, prefix, sequenceParameters.Length);
                    Buffer.BlockCopy(
                        pictureParameters,
                        0,
                        key,
                        prefix + sequenceParameters.Length,
                        pictureParameters.Length);
                    Buffer.BlockCopy(
                        data,
                        prefix,
                        key,
                        prefix + sequenceParameters.Length + pictureParameters.Length,
                        (int)picture.Length - prefix);
                    publish(true, key);
                } else if (!keyFrame) {
                    publish(false, picture.ToArray());
                }
                // Clears the buffered picture and its flags so the next access unit starts empty,
                // whether it was emitted or dropped.
                picture.SetLength(0);
                picture.Position = 0;
                hasPicture = false;
                keyFrame = false;
            }

            /// <summary>
            /// Finds the first 00 00 01 pattern at or after first that lies fully within length,
            /// and sets header to the byte after it. It returns the index of a preceding zero byte
            /// when there is one, so 4-byte start codes are consumed whole. It returns -1 when no
            /// pattern is found.
            /// </summary>
            private static int FindStart(byte[] data, int first, int length, out int header) {
                for (int index = first; index + 2 < length; index++) {
                    if (data[index] != 0 || data[index + 1] != 0 || data[index + 2] != 1) {
                        continue;
                    }
                    header = index + 3;
                    return index > 0 && data[index - 1] == 0 ? index - 1 : index;
                }
                header = -1;
                return -1;
            }
        }

        /// <summary>
        /// Every run gets quiet, non-interactive flags and redirected stdout. stderr is drained by
        /// an empty handler so a full error pipe cannot stall ffmpeg. If starting fails, the
        /// process object is cleaned up and the exception rethrown.
        /// </summary>
        internal static Process Start(
            string executable,
            string arguments,
            bool redirectInput) {
            Process process = new Process();
            process.StartInfo = new ProcessStartInfo(
                executable,
                "-hide_banner -nostdin -loglevel error " + arguments) {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = redirectInput,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            process.ErrorDataReceived += delegate(
                object sender,
                DataReceivedEventArgs e) {
            };
            try {
                process.Start();
                process.BeginErrorReadLine();
                return process;
            } catch {
                Kill(process);
                process.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Ignores null and already-exited processes and swallows the errors raised for processes
        /// that are gone or cannot be terminated. This lets it be called repeatedly, including from
        /// the stop and watchdog callbacks.
        /// </summary>
        internal static void Kill(Process process) {
            if (process == null) {
                return;
            }
            try {
                if (!process.HasExited) {
                    process.Kill();
                }
            } catch (InvalidOperationException) {
            } catch (Win32Exception) {
            }
        }
    }
}
