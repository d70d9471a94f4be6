using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace LinkTV
{
    // Windows waveform output paced by a small device-buffer queue. Mute and
    // receiving changes start a new generation and flush pending audio; only
    // the worker touches the waveform device, so callers never block on it.
    internal sealed class PcmPlayback : IDisposable
    {
        /// <summary>
        /// At 44.1 kHz stereo 16-bit (176400 bytes/s), 16384 bytes is about 93 ms and the
        /// 24576-byte device cap about 139 ms.
        /// </summary>
        private const int MaxPacketBytes = 16384;
        private const int MaxPendingBytes = 16384;
        private const int MaxDeviceBytes = 24576;
        private const int DeviceBufferCount = 6;
        private const uint WaveMapper = 0xFFFFFFFF;
        private const uint CallbackEvent = 0x00050000;
        private const int HeaderDone = 1;
        /// <summary>
        /// Header size and field offsets are taken from the marshalled layout, so they follow the
        /// 32- or 64-bit pointer width.
        /// </summary>
        private static readonly uint HeaderSize;
        private static readonly int SizeOffset;
        private static readonly int FlagsOffset;

        /// <summary>
        /// Pack = 2 matches the packed WAVEFORMATEX layout of 18 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        private struct WaveFormat
        {
            public ushort FormatTag, Channels;
            public uint SamplesPerSecond, AverageBytesPerSecond;
            public ushort BlockAlign, BitsPerSample, ExtraBytes;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WaveHeader
        {
            public IntPtr Data; public uint BufferLength, BytesRecorded;
            public UIntPtr User; public uint Flags, Loops;
            public IntPtr Next; public UIntPtr Reserved;
        }

        [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr output, uint device,
            ref WaveFormat format, IntPtr callback, UIntPtr instance, uint flags);
        [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr output,
            IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr output,
            IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr output);
        [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr output,
            IntPtr header, uint size);
        [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr output);

        static PcmPlayback()
        {
            HeaderSize = (uint)Marshal.SizeOf(typeof(WaveHeader));
            SizeOffset = Marshal.OffsetOf(typeof(WaveHeader), "BufferLength").ToInt32();
            FlagsOffset = Marshal.OffsetOf(typeof(WaveHeader), "Flags").ToInt32();
        }

        private readonly object gate = new object();
        private readonly Queue<byte[]> pending = new Queue<byte[]>();
        private readonly AutoResetEvent work = new AutoResetEvent(false);
        private int pendingBytes, generation;
        private bool receiving, muted, disposed;

        public PcmPlayback()
        {
            new Thread(Play) { IsBackground = true, Name = "LinkTV sound playback" }.Start();
        }

        public void SetReceiving(bool active)
        {
            lock (gate)
            {
                if (disposed || receiving == active) return;
                receiving = active;
                ResetOutput();
            }
        }

        public bool IsMuted { get { lock (gate) return muted; } }
        public void SetMuted(bool value)
        {
            lock (gate)
            {
                if (disposed || muted == value) return;
                muted = value;
                ResetOutput();
            }
        }

        public void Enqueue(byte[] pcm)
        {
            // Packets must be whole 4-byte stereo frames and no larger than a device buffer, since
            // each goes to one buffer unchanged.
            if (pcm == null || pcm.Length == 0 || pcm.Length > MaxPacketBytes ||
                (pcm.Length % 4) != 0) return;
            lock (gate)
            {
                if (disposed || !receiving || muted) return;
                // The oldest audio is dropped first, keeping at most 16384 bytes queued (about 93
                // ms) so latency stays bounded.
                while (pendingBytes + pcm.Length > MaxPendingBytes)
                    pendingBytes -= pending.Dequeue().Length;
                pending.Enqueue(pcm);
                pendingBytes += pcm.Length;
                work.Set();
            }
        }

        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                ClearPending();
                work.Set();
            }
        }

        private void Play()
        {
            // The no-device state is stream-specific: a queued replacement under
            // a new generation may still be valid even if an older format failed.
            WaveOutput output = null;
            int activeGeneration = -1;
            bool unavailable = false;
            try
            {
                while (true)
                {
                    int current; byte[] packet;
                    lock (gate)
                    {
                        if (disposed) return;
                        current = generation;
                        // Peek, not Dequeue: the packet stays queued until a device buffer is
                        // free.
                        packet = pending.Count == 0 ? null : pending.Peek();
                    }
                    if (current != activeGeneration)
                    {
                        // A new generation releases the previous device.
                        if (output != null) { output.Dispose(); output = null; }
                        unavailable = false; activeGeneration = current;
                    }

                    // After a device failure the worker waits for a new generation instead of
                    // retrying the same format.
                    if (packet == null || unavailable) { work.WaitOne(); continue; }
                    try
                    {
                        if (output == null) output = new WaveOutput(work);
                        WaveBuffer buffer = output.GetBuffer(packet.Length);
                        if (buffer == null) { output.WaitForProgress(); continue; }

                        // Dequeue under the gate, but perform the device call
                        // after releasing it.
                        lock (gate)
                        {
                            // A reset or overflow between the peek and this point may have removed
                            // the packet; it is then skipped instead of played.
                            if (disposed || generation != activeGeneration ||
                                pending.Count == 0 || !ReferenceEquals(pending.Peek(), packet))
                                continue;
                            pending.Dequeue(); pendingBytes -= packet.Length;
                        }
                        output.Write(buffer, packet);
                    }
                    catch (InvalidOperationException) { if (output != null) { output.Dispose(); output = null; } unavailable = true; }
                }
            }
            finally
            {
                if (output != null) output.Dispose();
                work.Dispose();
            }
        }

        private void ClearPending()
        { pending.Clear(); pendingBytes = 0; }

        private void ResetOutput()
        {
            // The worker releases prepared waveform headers on its next loop.
            generation++; ClearPending(); work.Set();
        }

        private static void Check(uint result)
        {
            if (result != 0)
                throw new InvalidOperationException("Windows waveform output returned " + result + ".");
        }

        private sealed class WaveOutput : IDisposable
        {
            private readonly WaitHandle[] signals;
            // Signalled by the device when a buffer completes; waited on
            // together with the worker's wake-up event.
            private readonly ManualResetEvent progress = new ManualResetEvent(false);
            private readonly WaveBuffer[] buffers = new WaveBuffer[DeviceBufferCount];
            private IntPtr handle;

            public WaveOutput(WaitHandle work)
            {
                signals = new WaitHandle[] { work, progress };
                WaveFormat format = new WaveFormat {
                    FormatTag = 1, Channels = 2, SamplesPerSecond = 44100u,
                    AverageBytesPerSecond = 176400u, BlockAlign = 4, BitsPerSample = 16, ExtraBytes = 0
                };
                try
                {
                    // CALLBACK_EVENT: winmm signals the progress event whenever a buffer
                    // completes.
                    Check(waveOutOpen(out handle, WaveMapper, ref format,
                        progress.SafeWaitHandle.DangerousGetHandle(), UIntPtr.Zero, CallbackEvent));
                    for (int index = 0; index < buffers.Length; index++)
                        buffers[index] = new WaveBuffer(handle);
                }
                catch { Dispose(); throw; }
            }

            public WaveBuffer GetBuffer(int nextBytes)
            {
                WaveBuffer free = null;
                int queued = 0;
                foreach (WaveBuffer buffer in buffers)
                {
                    // A set WHDR_DONE flag means the driver has returned the buffer, so its bytes
                    // no longer count as queued.
                    if (buffer.ActiveBytes > 0 &&
                        (Marshal.ReadInt32(buffer.Header, FlagsOffset) & HeaderDone) != 0)
                        buffer.ActiveBytes = 0;
                    queued += buffer.ActiveBytes;
                    if (buffer.ActiveBytes == 0 && free == null) free = buffer;
                }
                // No buffer is handed out if the new packet would push device-queued audio above
                // 24576 bytes, even when one is free.
                return queued + nextBytes <= MaxDeviceBytes ? free : null;
            }

            public void Write(WaveBuffer buffer, byte[] pcm)
            {
                Marshal.Copy(pcm, 0, buffer.Data, pcm.Length);
                Marshal.WriteInt32(buffer.Header, SizeOffset, pcm.Length);
                Check(waveOutWrite(handle, buffer.Header, HeaderSize));
                buffer.ActiveBytes = pcm.Length;
            }

            public void WaitForProgress()
            {
                // Bounded wait covers a missed signal without busy-spinning.
                WaitHandle.WaitAny(signals, 30);
                progress.Reset();
            }

            public void Dispose()
            {
                if (handle != IntPtr.Zero)
                {
                    // Reset returns every queued buffer, so the headers can be unprepared before
                    // the device is closed.
                    waveOutReset(handle);
                    foreach (WaveBuffer buffer in buffers)
                        if (buffer != null) buffer.Release(handle);
                    waveOutClose(handle);
                    handle = IntPtr.Zero;
                }
                progress.Dispose();
            }
        }

        private sealed class WaveBuffer
        {
            public readonly IntPtr Header, Data;
            public int ActiveBytes;

            public WaveBuffer(IntPtr handle)
            {
                Data = Marshal.AllocHGlobal(MaxPacketBytes);
                try
                {
                    Header = Marshal.AllocHGlobal((int)HeaderSize);
                    WaveHeader header = new WaveHeader { Data = Data, BufferLength = MaxPacketBytes };
                    Marshal.StructureToPtr(header, Header, false);
                    Check(waveOutPrepareHeader(handle, Header, HeaderSize));
                }
                catch
                {
                    if (Header != IntPtr.Zero) Marshal.FreeHGlobal(Header);
                    Marshal.FreeHGlobal(Data); throw;
                }
            }

            public void Release(IntPtr handle)
            {
                uint result = waveOutUnprepareHeader(handle, Header, HeaderSize);
                // Memory is freed only after a successful unprepare; otherwise it is kept on
                // purpose, since the driver may still write to it.
                if (result != 0) return; // Driver still owns the active header.
                Marshal.FreeHGlobal(Header);
                Marshal.FreeHGlobal(Data);
            }
        }
    }
}
