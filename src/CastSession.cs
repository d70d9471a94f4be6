using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace LinkTV
{
    // One TV connection. The desktop goes out as JPEG stills or H.264 access units, and the TV's
    // picture and sound come back. Every message, both ways, is a type byte, a 4-byte big-endian
    // payload length and the payload.
    internal sealed class CastSession
    {
        public const byte JpegImage = 1, VideoFormat = 2, VideoAccessUnit = 3;
        public const byte TelevisionPicture = 4, TelevisionSound = 5;
        /// <summary>
        /// A longer payload ends the session; every message the PC sends fits, since JPEG stills
        /// and access units are capped below it.
        /// </summary>
        public const int MaxPayloadBytes = 2097152;

        private readonly Socket socket;
        private readonly NetworkStream stream;
        private readonly FfmpegVideo.Installation ffmpeg;
        private readonly H264Preview preview;
        private readonly PcmPlayback playback;
        private readonly Action<string> report;
        private readonly Action<CastSession> ended;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private int finished;

        public CastSession(Socket socket, FfmpegVideo.Installation ffmpeg, H264Preview preview,
            PcmPlayback playback, Action<string> report, Action<CastSession> ended)
        {
            this.socket = socket;
            this.ffmpeg = ffmpeg;
            this.preview = preview;
            this.playback = playback;
            this.report = report;
            this.ended = ended;
            socket.NoDelay = true;
            stream = new NetworkStream(socket, false);
        }

        public void Start()
        {
            playback.SetReceiving(true);
            new Thread(Capture) { IsBackground = true, Name = "LinkTV desktop capture" }.Start();
            new Thread(Receive) { IsBackground = true, Name = "LinkTV TV input" }.Start();
        }

        /// <summary>
        /// Safe from any thread; only the first call cleans up and reports the end.
        /// </summary>
        public void End()
        {
            if (Interlocked.Exchange(ref finished, 1) != 0) return;
            stop.Cancel();
            socket.Close();
            if (preview != null) preview.Dispose();
            playback.SetReceiving(false);
            ended(this);
        }

        private void Capture()
        {
            if (ffmpeg != null && ffmpeg.HasNvenc)
            {
                report("Casting the desktop as H.264.");
                bool sent = false;
                FfmpegVideo.CaptureDesktop(ffmpeg.Path, stop.Token,
                    delegate(int width, int height, int framesPerSecond)
                    {
                        byte[] format = new byte[12];
                        WriteBigEndian(format, 0, width, 4);
                        WriteBigEndian(format, 4, height, 4);
                        WriteBigEndian(format, 8, framesPerSecond, 4);
                        Send(VideoFormat, format, new byte[0]);
                    },
                    delegate(long timestamp, bool keyFrame, byte[] accessUnit)
                    {
                        sent = true;
                        byte[] header = new byte[9];
                        WriteBigEndian(header, 0, timestamp, 8);
                        header[8] = (byte)(keyFrame ? 1 : 0);
                        Send(VideoAccessUnit, header, accessUnit);
                    });
                // An encoder that never produced a frame leaves the session to JPEG stills.
                if (sent || stop.IsCancellationRequested) return;
            }
            report("Casting the desktop as JPEG stills.");
            DesktopCapture.Run(stop.Token, () => !stop.IsCancellationRequested,
                delegate(byte[] jpeg) { Send(JpegImage, new byte[0], jpeg); });
        }

        private void Send(byte type, byte[] header, byte[] body)
        {
            byte[] start = new byte[5 + header.Length];
            start[0] = type;
            WriteBigEndian(start, 1, header.Length + body.Length, 4);
            Buffer.BlockCopy(header, 0, start, 5, header.Length);
            // Only the capture thread writes, so the two parts of a message are never split.
            try
            {
                stream.Write(start, 0, start.Length);
                stream.Write(body, 0, body.Length);
            }
            catch (IOException) { End(); }
            catch (ObjectDisposedException) { End(); }
        }

        private void Receive()
        {
            byte[] start = new byte[5];
            try
            {
                while (H264Preview.ReadFrame(stream, start))
                {
                    int length = start[1] << 24 | start[2] << 16 | start[3] << 8 | start[4];
                    // A set top bit reads as negative and is refused with the oversized ones.
                    if (length < 0 || length > MaxPayloadBytes) break;
                    byte[] payload = new byte[length];
                    if (!H264Preview.ReadFrame(stream, payload)) break;
                    if (start[0] == TelevisionPicture && preview != null && length > 1)
                    {
                        byte[] accessUnit = new byte[length - 1];
                        Buffer.BlockCopy(payload, 1, accessUnit, 0, accessUnit.Length);
                        preview.Enqueue(payload[0] == 1, accessUnit);
                    }
                    else if (start[0] == TelevisionSound)
                    {
                        playback.Enqueue(payload);
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            End();
        }

        private static void WriteBigEndian(byte[] target, int offset, long value, int count)
        {
            for (int index = count - 1; index >= 0; index--, value >>= 8)
                target[offset + index] = (byte)value;
        }
    }
}
