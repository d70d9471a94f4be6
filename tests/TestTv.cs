/*
 * Plays the TV end of the program's TCP link and gives the tests shared helpers for polling and
 * for encoded picture messages. Each message is a five-byte header, a type byte then a big-endian
 * length, followed by the payload. Read and Send keep that format, and ReadFully reads through the
 * program's own H264Preview.ReadFrame. The assembly turns off parallel runs because tests share
 * fixed ports, environment variables and the process's stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LinkTV.Tests
{
    /// <summary>
    /// A test's own TV on the wire: messages are a type byte, a big-endian length and the payload.
    /// </summary>
    internal sealed class TestTv : IDisposable
    {
        public readonly TcpClient Client;
        private readonly NetworkStream stream;

        public TestTv(TcpClient client)
        {
            Client = client;
            // The timeout keeps a silent PC from hanging a test; it surfaces as an IOException,
            // which ReadFully treats as closed.
            Client.ReceiveTimeout = 20000;
            stream = client.GetStream();
        }

        public static TestTv Connect(int port)
        {
            TcpClient client = new TcpClient();
            client.Connect("127.0.0.1", port);
            return new TestTv(client);
        }

        /// <summary>
        /// Null when the PC closes the connection.
        /// </summary>
        public byte[] Read(out byte type)
        {
            byte[] start = new byte[5];
            type = 0;
            // On a short header, type stays 0 and null is returned; a length of 0 gives an empty
            // payload, not null.
            if (!ReadFully(start)) return null;
            type = start[0];
            byte[] payload = new byte[BigEndian(start, 1)];
            return ReadFully(payload) ? payload : null;
        }

        public void Send(byte type, byte[] payload)
        {
            Write(type, payload.Length);
            stream.Write(payload, 0, payload.Length);
        }

        public void Write(byte type, int length)
        {
            // Only the header is written, so a caller can give a length and write the payload
            // separately; a length of 300 becomes 0, 0, 1, 44 after the type.
            stream.Write(new[] { type, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length }, 0, 5);
        }

        /// <summary>
        /// Reads as the PC does; a read that times out counts as closed.
        /// </summary>
        private bool ReadFully(byte[] buffer)
        {
            try { return H264Preview.ReadFrame(stream, buffer); }
            catch (IOException) { return false; }
        }

        public void Dispose() { Client.Close(); }

        public static int BigEndian(byte[] data, int offset)
        {
            // Reverses Write: 0, 0, 1, 44 gives 300, while a first byte of 128 or more gives a
            // negative int.
            return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
        }

        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // A condition already true returns at once; once the limit passes, false comes back
            // without a final check, so polling every 50 ms can overrun the limit slightly.
            while (!condition())
            {
                if (clock.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// A test pattern as the TV's message 4 payloads: key flag, then the access unit, split by
        /// the program's own reader.
        /// </summary>
        public static List<byte[]> PictureMessages(int frames)
        {
            // -g 25 caps the gap between key frames at 25 frames, and -aud 1 makes the encoder
            // write access unit delimiters, which mark where each unit starts, as in the Split
            // test.
            ProcessStartInfo start = new ProcessStartInfo("ffmpeg",
                "-hide_banner -loglevel error -nostdin -f lavfi -i testsrc2=size=320x180:rate=25 " +
                "-frames:v " + frames + " -c:v libx264 -preset ultrafast -g 25 -aud 1 -f h264 pipe:1") {
                UseShellExecute = false, RedirectStandardOutput = true };
            MemoryStream encoded = new MemoryStream();
            using (Process process = Process.Start(start))
            {
                process.StandardOutput.BaseStream.CopyTo(encoded);
                process.WaitForExit();
            }
            List<byte[]> messages = new List<byte[]>();
            // One call with the flush flag both splits the stream and emits the last unit; each
            // message gets a leading 1 or 0 key flag.
            new FfmpegVideo.AnnexBReader().Read(encoded.ToArray(), (int)encoded.Length, true,
                delegate(bool key, byte[] unit)
                {
                    byte[] message = new byte[unit.Length + 1];
                    message[0] = (byte)(key ? 1 : 0);
                    Buffer.BlockCopy(unit, 0, message, 1, unit.Length);
                    messages.Add(message);
                });
            return messages;
        }
    }
}
