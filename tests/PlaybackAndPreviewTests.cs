/*
 * Tests PcmPlayback, whose output LINKTV_WAVEOUT sends to a temporary file. It also tests
 * H264Preview, fed with encoded test-pattern units from TestTv.PictureMessages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace LinkTV.Tests
{
    public sealed class PlaybackAndPreviewTests
    {
        [Fact]
        public void PlaybackRefusesPartialFramesAndOversizedPackets()
        {
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LINKTV_WAVEOUT", output);
            using (PcmPlayback playback = new PcmPlayback())
            {
                playback.SetReceiving(true);
                // Only the 16384-byte buffer should be written: the file must reach exactly that
                // length, and the pause shows nothing else arrives later.
                playback.Enqueue(new byte[4098]);
                playback.Enqueue(new byte[16388]);
                playback.Enqueue(new byte[16384]);
                Assert.True(TestTv.WaitUntil(() => new FileInfo(output).Length >= 16384, 5000));
                Thread.Sleep(300);
                Assert.Equal(16384, new FileInfo(output).Length);
            }
            File.Delete(output);
        }

        [Fact]
        public void PreviewDropsAccessUnitsUntilAKeyFrame()
        {
            List<byte[]> messages = TestTv.PictureMessages(10);
            int shown = 0;
            Size size = Size.Empty;
            // The encoder makes 320x180 frames, but bitmaps must come back at the 160x90 asked for
            // here; the callback disposes each image and counts it with Interlocked.
            using (H264Preview preview = new H264Preview(Environment.GetEnvironmentVariable("LINKTV_FFMPEG"), 160, 90,
                delegate(Bitmap image) { size = image.Size; Interlocked.Increment(ref shown); image.Dispose(); }))
            {
                // The same units, not flagged as key frames, never reach the decoder.
                foreach (byte[] message in messages)
                {
                    preview.Enqueue(false, Unit(message));
                    Thread.Sleep(40);
                }
                // The long wait gives the decoder time to output anything it received before the
                // count is checked.
                Thread.Sleep(1500);
                Assert.Equal(0, shown);
                foreach (byte[] message in messages)
                {
                    // The first byte of each message is the key flag from PictureMessages; Unit
                    // strips it, leaving the access unit.
                    preview.Enqueue(message[0] == 1, Unit(message));
                    Thread.Sleep(40);
                }
                Assert.True(TestTv.WaitUntil(() => shown > 0, 5000));
                Assert.Equal(new Size(160, 90), size);
            }
        }

        private static byte[] Unit(byte[] message)
        {
            byte[] unit = new byte[message.Length - 1];
            Buffer.BlockCopy(message, 1, unit, 0, unit.Length);
            return unit;
        }
    }
}
