/*
 * Starts the real program once on an STA background thread and shares its window among all tests
 * in the "window" collection, which xUnit runs one at a time. Every control is read or changed
 * through Invoke on the window's thread, found by its Name. The tests act as a TV: a UDP socket on
 * the TV port advertises a name to the PC's cast port over loopback, and TestTv opens a TCP
 * connection to the cast port, which starts a session just as an invited TV's connection would.
 * Each test ends its session and waits for the button to read Cast again, so the next test starts
 * with no session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LinkTV.Tests
{
    /// <summary>
    /// One window for the collection, started by the program's own entry point on a UI thread.
    /// </summary>
    public sealed class WindowFixture : IDisposable
    {
        private readonly Thread ui;
        internal readonly CastWindow Window;

        public WindowFixture()
        {
            ui = new Thread(delegate() { typeof(CastWindow).Assembly.EntryPoint.Invoke(null, null); }) {
                IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and the state can only be set
            // before the thread starts.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            // Waiting for the handle matters because Invoke on the window fails until it exists.
            Assert.True(TestTv.WaitUntil(() => Application.OpenForms.Count > 0 &&
                Application.OpenForms[0].IsHandleCreated, 20000));
            Window = Assert.IsType<CastWindow>(Application.OpenForms[0]);
            // The window shows this text only after the listener has started, so the cast port is
            // accepting once it appears.
            Assert.True(TestTv.WaitUntil(() => Text("status").StartsWith("Looking for TVs"), 10000));
        }

        /// <summary>
        /// Invoke blocks until the delegate has run on the window's thread and returns its result.
        /// </summary>
        public T OnUi<T>(Func<T> read) { return (T)Window.Invoke(read); }

        public string Text(string control) { return OnUi(() => Find<Control>(control).Text); }

        public T Find<T>(string name) where T : Control
        {
            // Only direct children are searched, and Single fails the test if the name matches
            // none or several.
            return (T)Window.Controls.Find(name, false).Single();
        }

        public void Dispose()
        {
            OnUi(delegate { Window.Close(); return 0; });
            // Closing the window lets the entry point return, and the join checks that it does.
            Assert.True(ui.Join(10000));
        }
    }

    [CollectionDefinition("window")]
    public sealed class WindowCollection : ICollectionFixture<WindowFixture> { }

    [Collection("window")]
    public sealed class CastWindowTests
    {
        private const int CastPort = 17864;
        private readonly WindowFixture fixture;

        public CastWindowTests(WindowFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// A TV on the PC's subnet, at the address that stubs/lan gives the TV stand-in.
        /// </summary>
        private static UdpClient Television()
        {
            UdpClient television = new UdpClient(AddressFamily.InterNetwork);
            television.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            // ReceiveTimeout makes a Receive with no packet throw after five seconds instead of
            // hanging the test.
            television.Client.Bind(new IPEndPoint(IPAddress.Parse(
                Environment.GetEnvironmentVariable("LINKTV_TV_ADDRESS")), 17865));
            television.Client.ReceiveTimeout = 5000;
            return television;
        }

        private static void Advertise(UdpClient television, string name)
        {
            byte[] packet = Encoding.ASCII.GetBytes("LINKTV2|TV|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name)));
            television.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, CastPort));
        }

        private string[] Listed()
        {
            return fixture.OnUi(() => fixture.Find<ListBox>("televisions").Items.Cast<object>()
                .Select(item => item.ToString()).ToArray());
        }

        private TestTv StartSession()
        {
            // A connection made while an earlier session still runs would be closed at once, so
            // the test first waits for the button to read Cast.
            Assert.True(TestTv.WaitUntil(() => fixture.Text("cast") == "Cast", 10000));
            TestTv tv = TestTv.Connect(CastPort);
            Assert.True(TestTv.WaitUntil(() => fixture.Text("cast") == "Stop", 10000));
            return tv;
        }

        private void EndSession(TestTv tv)
        {
            tv.Dispose();
            Assert.True(TestTv.WaitUntil(() => fixture.Text("cast") == "Cast", 10000));
            // The window clears the picture when the session ends, so a null image shows the last
            // frame was removed.
            Assert.Null(fixture.OnUi(() => fixture.Find<PictureBox>("picture").Image));
        }

        [Fact]
        public void ListsTheTvThatAnswers()
        {
            using (UdpClient television = Television())
            {
                Advertise(television, "Living room");
                Assert.True(TestTv.WaitUntil(() => Listed().Contains("Living room"), 5000));
            }
        }

        [Fact]
        public void CastInvitesTheChosenTvWhoseConnectionStartsTheSession()
        {
            using (UdpClient television = Television())
            {
                Advertise(television, "Kitchen");
                Assert.True(TestTv.WaitUntil(() => Listed().Contains("Kitchen"), 5000));
                fixture.OnUi(delegate
                {
                    ListBox list = fixture.Find<ListBox>("televisions");
                    list.SelectedItem = list.Items.Cast<NearbyTv>().Single(tv => tv.Name == "Kitchen");
                    fixture.Find<Button>("cast").PerformClick();
                    return 0;
                });
                string invitation = "LINKTV2|INVITE|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Environment.MachineName));
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                string received;
                // PC announcements that arrive meanwhile are skipped; the first other packet must
                // be the invitation, which carries the PC's machine name.
                do { received = Encoding.ASCII.GetString(television.Receive(ref from)); }
                while (received.StartsWith("LINKTV2|PC|"));
                Assert.Equal(invitation, received);
                Assert.StartsWith("Inviting Kitchen", fixture.Text("status"));
                EndSession(StartSession());
            }
        }

        [Fact]
        public void CastsTheDesktopAsH264WithOneTvAtATime()
        {
            using (TestTv tv = StartSession())
            {
                byte type;
                byte[] format = tv.Read(out type);
                Assert.Equal(CastSession.VideoFormat, type);
                var screen = Screen.PrimaryScreen.Bounds;
                // The format message holds width, height and frame rate as big-endian ints: the
                // whole primary screen at 60 frames a second.
                Assert.Equal(new[] { screen.Width, screen.Height, 60 },
                    new[] { TestTv.BigEndian(format, 0), TestTv.BigEndian(format, 4), TestTv.BigEndian(format, 8) });

                byte[] unit = tv.Read(out type);
                Assert.Equal(CastSession.VideoAccessUnit, type);
                // The first access unit has an 8-byte timestamp of zero and a key-frame flag of 1.
                Assert.Equal(new byte[9] { 0, 0, 0, 0, 0, 0, 0, 0, 1 }, unit.Take(9).ToArray());
                // A delimiter first, then the sequence and picture parameter sets.
                int[] nalTypes = Enumerable.Range(9, unit.Length - 12)
                    .Where(index => unit[index] == 0 && unit[index + 1] == 0 && unit[index + 2] == 1)
                    .Select(index => unit[index + 3] & 0x1f).Take(3).ToArray();
                // The scan starts after the 9-byte header and stops three bytes before the end, so
                // unit[index + 3] stays in range; the low five bits of the byte after a 0,0,1
                // start code give the NAL type.
                Assert.Equal(new[] { 9, 7, 8 }, nalTypes);
                Assert.Equal("Casting the desktop as H.264.", fixture.Text("status"));

                using (TestTv second = TestTv.Connect(CastPort))
                {
                    // Closed by the PC, well before the read would time out.
                    System.Diagnostics.Stopwatch wait = System.Diagnostics.Stopwatch.StartNew();
                    // A connection made during a session is closed by the window, so this read
                    // gives null quickly rather than waiting for a timeout.
                    Assert.Null(second.Read(out type));
                    Assert.InRange(wait.ElapsedMilliseconds, 0, 3000);
                }
                EndSession(tv);
            }
        }

        [Fact]
        public void ShowsTheTvPicture()
        {
            using (TestTv tv = StartSession())
            {
                // Paced as a TV sends them, 25 a second.
                foreach (byte[] message in TestTv.PictureMessages(25))
                {
                    tv.Send(CastSession.TelevisionPicture, message);
                    Thread.Sleep(40);
                }
                Assert.True(TestTv.WaitUntil(() => fixture.OnUi(() => fixture.Find<PictureBox>("picture").Image) != null, 10000));
                // The preview was created with the picture box's 640x360 size, so the decoded
                // frames come out at that size.
                Assert.Equal(new System.Drawing.Size(640, 360), fixture.OnUi(() => fixture.Find<PictureBox>("picture").Image.Size));
                EndSession(tv);
            }
        }

        [Fact]
        public void PlaysTheTvSoundUnlessMuted()
        {
            // Played sound is measured as growth of this file, whose name is passed through
            // LINKTV_WAVEOUT.
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("LINKTV_WAVEOUT", output);
            using (TestTv tv = StartSession())
            {
                byte[] packet = new byte[8192];
                Func<int, long> playFor = delegate(int packets)
                {
                    long before = new FileInfo(output).Length;
                    for (int index = 0; index < packets; index++)
                    {
                        tv.Send(CastSession.TelevisionSound, packet);
                        Thread.Sleep(46);
                    }
                    // Gives the last packets time to reach the file before its size is read again.
                    Thread.Sleep(300);
                    return new FileInfo(output).Length - before;
                };
                Assert.True(playFor(10) > 0);
                fixture.OnUi(delegate { fixture.Find<CheckBox>("mute").Checked = true; return 0; });
                // While muted, not one byte may reach the file.
                Assert.Equal(0, playFor(10));
                fixture.OnUi(delegate { fixture.Find<CheckBox>("mute").Checked = false; return 0; });
                Assert.True(playFor(10) > 0);
                EndSession(tv);
            }
            File.Delete(output);
        }
    }
}
