using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LinkTV
{
    /// <summary>
    /// Immutable, so one instance can be shared between the discovery thread and UI callbacks.
    /// </summary>
    internal sealed class NearbyTv
    {
        public NearbyTv(IPAddress address, string name) { Address = address; Name = name; }
        public IPAddress Address { get; private set; }
        public string Name { get; private set; }
        public override string ToString() { return Name; }
    }

    // Best-effort IPv4 subnet discovery. It sends only the display name, never
    // a key, media URL, or PIN, and every received field is bounded.
    internal sealed class NearbyTvDiscovery : IDisposable
    {
        private const int ComputerPort = 17864;
        private const int TelevisionPort = 17865;
        private const int BroadcastIntervalMs = 2000;
        private const int PeerLifetimeMs = 8000;
        /// <summary>
        /// Limit on the decoded UTF-8 name; the Base64 text is separately capped at 192 characters,
        /// which decode to at most 144 bytes.
        /// </summary>
        private const int MaxNameBytes = 96;
        private const string TelevisionPrefix = "LINKTV2|TV|";

        /// <summary>
        /// Throwing UTF-8 without a BOM: invalid bytes in a received name raise
        /// DecoderFallbackException instead of being replaced.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        private readonly IPAddress localAddress;
        private readonly byte[] localSubnet;
        private readonly byte[] subnetMask;
        private readonly IPEndPoint broadcastTo;
        private readonly byte[] announcement, invitation;
        private readonly UdpClient socket;
        private volatile bool disposed;
        private Action<NearbyTv[]> devicesChanged;

        public NearbyTvDiscovery(IPAddress address, IPAddress mask, string displayName)
        {
            localAddress = address;
            subnetMask = mask.GetAddressBytes();
            localSubnet = address.GetAddressBytes();
            byte[] broadcast = new byte[4];
            for (int index = 0; index < localSubnet.Length; index++)
            {
                broadcast[index] = (byte)(localSubnet[index] | ~subnetMask[index]);
                localSubnet[index] &= subnetMask[index];
            }

            // When the mask leaves no host bits, the directed broadcast equals
            // our own address; fall back to the limited broadcast.
            IPAddress destination = new IPAddress(broadcast);
            broadcastTo = new IPEndPoint(destination.Equals(address)
                                         ? IPAddress.Broadcast : destination, TelevisionPort);
            // Base64 keeps the name clear of the '|' separators and of non-ASCII bytes in the
            // packet.
            string encodedName = Convert.ToBase64String(Utf8.GetBytes(displayName));
            announcement = Encoding.ASCII.GetBytes("LINKTV2|PC|" + encodedName);
            invitation = Encoding.ASCII.GetBytes("LINKTV2|INVITE|" + encodedName);
            socket = new UdpClient(AddressFamily.InterNetwork);
            try
            {
                // Set before Bind; another program cannot share the computer port.
                socket.ExclusiveAddressUse = true;
                socket.Client.Bind(new IPEndPoint(IPAddress.Any, ComputerPort));
                socket.EnableBroadcast = true;
                // A short receive timeout lets the loop send announcements, expire peers and see
                // disposal roughly every 400 ms.
                socket.Client.ReceiveTimeout = 400;
                socket.Client.SendTimeout = 500;
            }
            catch { socket.Close(); throw; }
        }

        public event Action<NearbyTv[]> DevicesChanged
        {
            // Lock-free add and remove by compare-and-swap, because the discovery thread reads the
            // field without any lock.
            add { Action<NearbyTv[]> current, desired;
                  do { current = devicesChanged; desired = (Action<NearbyTv[]>)Delegate.Combine(current, value);
                  } while (Interlocked.CompareExchange(ref devicesChanged, desired, current) != current); }
            remove { Action<NearbyTv[]> current, desired;
                     do { current = devicesChanged; desired = (Action<NearbyTv[]>)Delegate.Remove(current, value);
                     } while (Interlocked.CompareExchange(ref devicesChanged, desired, current) != current); }
        }

        public void Start()
        {
            new Thread(FindTelevisions) { Name = "LinkTV nearby devices", IsBackground = true }.Start();
        }

        public bool Invite(NearbyTv device)
        {
            return TrySend(invitation, new IPEndPoint(device.Address, TelevisionPort));
        }

        private void FindTelevisions()
        {
            var lastSeen = new Dictionary<IPAddress, Observation>();
            Stopwatch elapsed = Stopwatch.StartNew();
            long nextAnnouncement = 0;

            while (!disposed)
            {
                long now = elapsed.ElapsedMilliseconds;
                if (now >= nextAnnouncement)
                {
                    // If the directed broadcast fails, the limited broadcast is tried once, unless
                    // it was already the destination.
                    if (!TrySend(announcement, broadcastTo) &&
                        !broadcastTo.Address.Equals(IPAddress.Broadcast))
                    {
                        TrySend(announcement, new IPEndPoint(IPAddress.Broadcast, TelevisionPort));
                    }
                    nextAnnouncement = now + BroadcastIntervalMs;
                }

                bool changed = false;
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    byte[] packet = socket.Receive(ref sender);
                    string name = ReadAdvertisement(packet, sender);
                    if (name != null)
                    {
                        Observation previous;
                        bool isNew = !lastSeen.TryGetValue(sender.Address, out previous);
                        changed = isNew || previous.Device.Name != name;
                        if (isNew)
                            TrySend(announcement, new IPEndPoint(sender.Address, TelevisionPort));
                        NearbyTv value = changed ? new NearbyTv(sender.Address, name) : previous.Device;
                        lastSeen[sender.Address] = new Observation(value, elapsed.ElapsedMilliseconds);
                    }
                }
                catch (SocketException failure)
                {
                    // Timeouts are the normal idle path; other socket errors pause for 100 ms to
                    // avoid a busy loop.
                    if (failure.SocketErrorCode != SocketError.TimedOut && !disposed)
                        Thread.Sleep(100);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                now = elapsed.ElapsedMilliseconds;
                // A TV counts as gone after 8 s without an advertisement, i.e. four missed
                // broadcast intervals.
                IPAddress[] expired = lastSeen.Where(entry => now - entry.Value.SeenAfterMs >= PeerLifetimeMs)
                                             .Select(entry => entry.Key).ToArray();
                foreach (IPAddress address in expired) lastSeen.Remove(address);

                Action<NearbyTv[]> callback = devicesChanged;
                // The callback runs on the discovery thread, only when the set or a name changed;
                // the list is sorted by name, then address.
                if (disposed || callback == null || (!changed && expired.Length == 0)) continue;
                NearbyTv[] discovered = lastSeen.Values.Select(value => value.Device)
                    .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(device => device.Address.ToString(), StringComparer.Ordinal).ToArray();
                callback(discovered);
            }
        }

        private string ReadAdvertisement(byte[] packet, IPEndPoint sender)
        {
            // Only packets from the TV port, from another host on our IPv4 subnet, and with a
            // nonempty payload of at most 192 characters are parsed.
            if (sender.Port != TelevisionPort || sender.Address.Equals(localAddress) ||
                !IsOnLocalSubnet(sender.Address) ||
                packet.Length <= TelevisionPrefix.Length ||
                packet.Length > TelevisionPrefix.Length + 192) return null;

            string text = Encoding.ASCII.GetString(packet);
            if (!text.StartsWith(TelevisionPrefix, StringComparison.Ordinal)) return null;
            try
            {
                byte[] raw = Convert.FromBase64String(text.Substring(TelevisionPrefix.Length));
                if (raw.Length > MaxNameBytes) return null;
                string name = Utf8.GetString(raw).Trim();
                // Names that are empty after trimming or that hold control characters are
                // rejected.
                return name.Length == 0 || name.Any(char.IsControl) ? null : name;
            }
            catch (FormatException) { return null; }
            catch (DecoderFallbackException) { return null; }
        }

        private bool IsOnLocalSubnet(IPAddress candidate)
        {
            byte[] value = candidate.GetAddressBytes();
            for (int index = 0; index < localSubnet.Length; index++)
                if ((value[index] & subnetMask[index]) != localSubnet[index]) return false;
            return true;
        }

        private bool TrySend(byte[] packet, IPEndPoint destination)
        {
            // A short send counts as failure; disposal and closed-socket errors become false and
            // are never thrown.
            try { return !disposed && socket.Send(packet, packet.Length, destination) == packet.Length; }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }

        public void Dispose()
        {
            disposed = true;
            socket.Close();
        }

        private sealed class Observation
        {
            public Observation(NearbyTv device, long seenAfterMs)
            { Device = device; SeenAfterMs = seenAfterMs; }
            public NearbyTv Device { get; private set; }
            public long SeenAfterMs { get; private set; }
        }
    }
}
