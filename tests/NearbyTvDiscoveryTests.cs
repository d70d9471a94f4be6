using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace LinkTV.Tests
{
    /// <summary>
    /// Discovery on the loopback subnet, with a test's own TV at 127.0.0.2.
    /// </summary>
    public sealed class NearbyTvDiscoveryTests : IDisposable
    {
        private readonly NearbyTvDiscovery discovery =
            new NearbyTvDiscovery(IPAddress.Loopback, IPAddress.Parse("255.0.0.0"), "Test PC");
        /// <summary>
        /// Filled from the DevicesChanged handler; every access takes the lock, and Lists returns a
        /// copy.
        /// </summary>
        private readonly List<string[]> lists = new List<string[]>();
        private readonly UdpClient television = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 17865));

        public NearbyTvDiscoveryTests()
        {
            discovery.DevicesChanged += devices => { lock (lists) lists.Add(devices.Select(tv => tv.Name).ToArray()); };
            discovery.Start();
        }

        private void Send(string text, UdpClient from = null)
        {
            byte[] packet = Encoding.ASCII.GetBytes(text);
            (from ?? television).Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, 17864));
        }

        private static string Advertisement(string name)
        {
            return "LINKTV2|TV|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(name));
        }

        private string[][] Lists() { lock (lists) return lists.ToArray(); }

        [Fact]
        public void ListsOnlyWellFormedAdvertisementsFromTheTvPort()
        {
            // Same address but a system-chosen port, so this packet exercises the source-port
            // check.
            using (UdpClient otherPort = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
                Send(Advertisement("Wrong port"), otherPort);
            // None of these may appear: a PC role, text that is not base64, a blank name, a
            // control character, a 97-character name and bytes that are not valid UTF-8.
            Send("LINKTV2|PC|" + Convert.ToBase64String(Encoding.UTF8.GetBytes("Another PC")));
            Send("LINKTV2|TV|not base64!");
            Send(Advertisement("   "));
            Send(Advertisement("Bell\u0007"));
            Send(Advertisement(new string('x', 97)));
            Send("LINKTV2|TV|" + Convert.ToBase64String(new byte[] { 0xC3, 0x28 }));
            Send(Advertisement("  Den TV "));
            Assert.True(TestTv.WaitUntil(() => Lists().Length > 0, 5000));
            // Single proves exactly one event, so no refused packet changed the list; the spaces
            // around Den TV are trimmed.
            Assert.Equal(new[] { "Den TV" }, Lists().Single());
        }

        [Fact]
        public void DropsATvAfterEightSecondsOfSilence()
        {
            Send(Advertisement("Den TV"));
            Assert.True(TestTv.WaitUntil(() => Lists().Length == 1, 5000));
            Stopwatch silence = Stopwatch.StartNew();
            Assert.True(TestTv.WaitUntil(() => Lists().Length == 2, 12000));
            // Timing starts when the first list is seen, not at the send, so the bounds leave
            // slack on both sides of eight seconds.
            Assert.InRange(silence.ElapsedMilliseconds, 7000, 10000);
            Assert.Empty(Lists()[1]);
        }

        public void Dispose()
        {
            discovery.Dispose();
            television.Close();
        }
    }
}
