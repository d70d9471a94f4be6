using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace LinkTV
{
    // Runs FFmpeg as a private low-latency H.264 decoder. Recovery is
    // generation-bound. Access units enter a bounded queue; a full queue is
    // discarded, Annex-B order is otherwise preserved, and decoding resumes at
    // the next keyframe.
    internal sealed class H264Preview : IDisposable
    {
        /// <summary>
        /// Caps the queue at eight access units or 2 MiB (2097152 bytes), whichever is reached
        /// first; crossing either discards the whole queue rather than dropping single units.
        /// </summary>
        const int QueueFrames = 8;
        const int QueueBytes = 2097152;

        readonly object gate = new object();
        readonly AutoResetEvent work = new AutoResetEvent(false);
        readonly Queue<byte[]> pending = new Queue<byte[]>();
        readonly string executable;
        readonly int width, height;
        readonly Action<Bitmap> display;
        int pendingBytes, generation;
        bool waitingForKey = true, disposed;
        Process child;

        public H264Preview(string executable, int width, int height, Action<Bitmap> display)
        {
            this.executable = executable;
            this.width = width;
            this.height = height;
            this.display = display;
            new Thread(Decode) { IsBackground = true, Name = "LinkTV H.264 input" }.Start();
        }

        /// <summary>
        /// Called from the receiving side; it never blocks on FFmpeg, only on the gate, and kills a
        /// stalled child after the gate is released.
        /// </summary>
        public void Enqueue(bool keyFrame, byte[] accessUnit)
        {
            Process stalled = null;
            lock (gate)
            {
                if (disposed) return;
                // Overflow discards everything queued and bumps the generation, so the unit that
                // caused it is only accepted if it is itself a keyframe.
                if (pending.Count >= QueueFrames || pendingBytes + accessUnit.Length > QueueBytes)
                {
                    // A stalled child is killed; the decoder then starts a
                    // keyframe-only replacement under the next generation.
                    ResetQueue();
                    stalled = child;
                }

                // After any reset only a keyframe may start a stream; a non-keyframe is dropped,
                // but a child found stalled above is still killed.
                if (waitingForKey && !keyFrame)
                {
                    FfmpegVideo.Kill(stalled);
                    return;
                }

                waitingForKey = false;
                pending.Enqueue(accessUnit);
                pendingBytes += accessUnit.Length;
                work.Set();
            }
            FfmpegVideo.Kill(stalled);
        }

        public void Dispose()
        {
            Process current;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                ResetQueue();
                current = child;
                work.Set();
            }
            FfmpegVideo.Kill(current);
        }

        /// <summary>
        /// Must be called under the gate; incrementing the generation tells both worker threads
        /// that their current decoder is obsolete.
        /// </summary>
        void ResetQueue()
        {
            pending.Clear();
            pendingBytes = 0;
            waitingForKey = true;
            generation++;
        }

        /// <summary>
        /// Single writer thread. It owns the FFmpeg process and its stdin, and starts one reader
        /// thread per generation.
        /// </summary>
        void Decode()
        {
            Process active = null;
            Thread output = null;
            int outputGeneration = -1;
            try
            {
                while (true)
                {
                    byte[] accessUnit = null;
                    int expected;
                    lock (gate)
                    {
                        if (disposed) return;
                        // The generation is captured under the gate so that a process started
                        // below can be checked against it afterwards.
                        expected = generation;
                        if (pending.Count > 0)
                        {
                            accessUnit = pending.Dequeue();
                            pendingBytes -= accessUnit.Length;
                        }
                    }

                    // A new generation gets a fresh private decoder before
                    // its keyframe is passed on.
                    if (outputGeneration != expected && active != null)
                    {
                        FinishProcess(active, output);
                        active = null;
                        output = null;
                    }

                    // Nothing queued: the thread sleeps until Enqueue, Recover or Dispose signals
                    // it, then rechecks disposal and the generation.
                    if (accessUnit == null) { work.WaitOne(); continue; }
                    try
                    {
                        if (active == null)
                        {
                            // FFmpeg scales to the preview size, so every output frame is exactly
                            // width*height*3 bytes of BGR24, which is what ReadFrames expects.
                            string scale = "scale=" + width + ":" + height + ":flags=fast_bilinear";
                            string args = "-probesize 32 -analyzeduration 1 -threads 2 -flags low_delay -f h264 -i pipe:0 " +
                                          "-an -sn -dn -vf " + scale + " -fps_mode passthrough -threads:v 1 " +
                                          "-c:v rawvideo -pix_fmt bgr24 -flush_packets 1 -f rawvideo pipe:1";
                            active = FfmpegVideo.Start(executable, args, true);
                            bool usable;
                            // A reset or Dispose may have happened while FFmpeg was starting;
                            // publishing the child first lets those paths kill it, and the check
                            // discards a stale start.
                            lock (gate) { child = active; usable = !disposed && generation == expected; }
                            if (!usable)
                            {
                                FinishProcess(active, null);
                                active = null;
                                continue;
                            }
                            int currentGeneration = expected;
                            Process reading = active;
                            // The reader gets its own copies of the process and generation, so a
                            // later replacement cannot change what this closure sees.
                            output = new Thread(delegate() { ReadFrames(reading, currentGeneration); })
                            { IsBackground = true, Name = "LinkTV H.264 output" };
                            outputGeneration = expected;
                            output.Start();
                        }

                        Stream pipe = active.StandardInput.BaseStream;
                        pipe.Write(accessUnit, 0, accessUnit.Length);
                        pipe.Flush();
                    }
                    catch (IOException error) { Recover(expected, error); }
                    catch (Win32Exception error) { Recover(expected, error); }
                    catch (InvalidOperationException error) { Recover(expected, error); }
                }
            }
            finally
            {
                if (active != null) FinishProcess(active, output);
                work.Dispose();
            }
        }

        /// <summary>
        /// Called from both the writer and the reader; only a failure of the current generation
        /// resets the queue and kills the child.
        /// </summary>
        void Recover(int expected, Exception error)
        {
            Process stalled = null;
            lock (gate)
            {
                // A decoder from a prior generation may report its end late;
                // never invalidate the replacement's stream here.
                if (!disposed && generation == expected)
                {
                    ResetQueue();
                    stalled = child;
                    work.Set();
                }
            }
            FfmpegVideo.Kill(stalled);
        }

        void ReadFrames(Process process, int sourceGeneration)
        {
            try
            {
                Stream pipe = process.StandardOutput.BaseStream;
                // Rows are packed with no padding, e.g. 1280 wide gives a stride of 3840 and a
                // 720-row frame of 2764800 bytes.
                int stride = width * 3;
                byte[] frame = new byte[stride * height];

                while (ReadFrame(pipe, frame))
                {
                    // Frames from a superseded decoder are dropped before a Bitmap is allocated.
                    lock (gate) { if (disposed || generation != sourceGeneration) return; }
                    Bitmap image = new Bitmap(width, height, PixelFormat.Format24bppRgb);
                    try
                    {
                        BitmapData data = image.LockBits(new Rectangle(0, 0, width, height),
                                                         ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                        try
                        {
                            // GDI+ pads rows to a multiple of 4 bytes, so a width such as 641
                            // (1923 bytes) needs a copy row by row.
                            if (data.Stride == stride) Marshal.Copy(frame, 0, data.Scan0, frame.Length);
                            else for (int row = 0; row < height; row++)
                            {
                                Marshal.Copy(frame, row * stride, IntPtr.Add(data.Scan0, row * data.Stride), stride);
                            }
                        }
                        finally { image.UnlockBits(data); }
                        // Ownership of the bitmap passes to the display callback; clearing the
                        // local keeps the finally block from disposing it.
                        display(image);
                        image = null;
                    }
                    finally { if (image != null) image.Dispose(); }
                }
                // A clean end of stdout also counts as a failure, so the writer starts again at
                // the next keyframe.
                Recover(sourceGeneration, new IOException("FFmpeg preview stream ended."));
            }
            catch (IOException error) { Recover(sourceGeneration, error); }
            catch (InvalidOperationException error) { Recover(sourceGeneration, error); }
            catch (ExternalException error) { Recover(sourceGeneration, error); }
        }

        /// <summary>
        /// Returns false only on end of stream; a partial frame at the end is discarded.
        /// </summary>
        internal static bool ReadFrame(Stream pipe, byte[] buffer)
        {
            int filled = 0;
            while (filled < buffer.Length)
            {
                int read = pipe.Read(buffer, filled, buffer.Length - filled);
                if (read == 0) return false;
                filled += read;
            }
            return true;
        }

        /// <summary>
        /// Clears child only if it still points at this process, so a newer child is never lost;
        /// each wait is bounded at 750 ms.
        /// </summary>
        void FinishProcess(Process process, Thread output)
        {
            lock (gate) { if (child == process) child = null; }
            FfmpegVideo.Kill(process);
            process.WaitForExit(750);
            if (output != null) output.Join(750);
            process.Dispose();
        }
    }
}
