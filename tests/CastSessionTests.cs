/*
 * Runs a real CastSession over a loopback TCP pair, with no preview and an empty status callback,
 * and learns of its end through the ended event. One test checks the JPEG fallback both with no
 * ffmpeg and with an installation whose program exits at once without producing a frame; the other
 * checks the payload length limit and that messages of unknown type are read past without ending
 * the session.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LinkTV.Tests
{
    public sealed class CastSessionTests : IDisposable
    {
        private readonly PcmPlayback playback = new PcmPlayback();
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        /// <summary>
        /// A session over loopback, as the window starts one for an accepted TV.
        /// </summary>
        private TestTv Start(FfmpegVideo.Installation ffmpeg)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Socket socket = listener.AcceptSocket();
            listener.Stop();
            // The session is not kept: disposing the TestTv closes the connection, and the
            // session's own Receive thread then ends it.
            new CastSession(socket, ffmpeg, null, playback, delegate { }, delegate { ended.Set(); }).Start();
            return new TestTv(client);
        }

        [Fact]
        public void CastsJpegStillsWithoutNvencOrWhenTheEncoderSendsNothing()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            // /bin/false exits straight away, so the encoder delivers no access unit and Capture
            // falls through to JPEG stills.
            foreach (FfmpegVideo.Installation ffmpeg in new[] { null, new FfmpegVideo.Installation("/bin/false", false, true) })
            {
                using (TestTv tv = Start(ffmpeg))
                {
                    byte type;
                    byte[] still = tv.Read(out type);
                    Assert.Equal(CastSession.JpegImage, type);
                    using (Image image = Image.FromStream(new MemoryStream(still)))
                        Assert.Equal(screen.Size, image.Size);
                }
                Assert.True(ended.Wait(5000));
                // Reset so the next loop iteration waits for its own session's end.
                ended.Reset();
            }
        }

        [Fact]
        public void AnOversizedPayloadEndsTheSessionAndUnknownTypesAreSkipped()
        {
            using (TestTv tv = Start(null))
            {
                tv.Send(9, new byte[100]);
                // Exactly MaxPayloadBytes is still accepted, so the session must survive the next
                // wait.
                tv.Send(CastSession.TelevisionSound, new byte[CastSession.MaxPayloadBytes]);
                Assert.False(ended.Wait(500));
                tv.Write(CastSession.TelevisionSound, CastSession.MaxPayloadBytes + 1);
                Assert.True(ended.Wait(5000));
            }
        }

        /// <summary>
        /// xUnit makes a new instance for each test, so each test's playback is disposed when it
        /// finishes.
        /// </summary>
        public void Dispose() { playback.Dispose(); }
    }
}
