/*
 * Picks the first adapter that is up, not loopback and has an IPv4 address, then starts TV
 * discovery, a Bonjour registration and a TCP listener on the cast port from OnLoad. Discovery
 * refills the list through ShowTelevisions, and the Cast button sends an invitation to the chosen
 * TV, which then connects to the listener. The accept thread hands each socket to the UI thread,
 * where StartSession builds a CastSession unless one is running. Status reports, decoded TV
 * pictures and the end of a session all arrive from worker threads and are queued onto the UI
 * thread with BeginInvoke before they touch any control or the session field.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace LinkTV
{
    // The main window: lists the TVs nearby, casts the desktop to the chosen one and shows the
    // TV's picture while its sound plays. Session state is only touched on the UI thread.
    internal sealed class CastWindow : Form
    {
        /// <summary>
        /// The TCP port the TV connects back to; the same number is passed to the Bonjour
        /// registration.
        /// </summary>
        private const int CastPort = 17864;

        /// <summary>
        /// Each control's Name is what the tests find it by with Controls.Find, so renaming one
        /// breaks them.
        /// </summary>
        private readonly ListBox televisions = new ListBox {
            Name = "televisions", Location = new Point(12, 12), Size = new Size(200, 330),
            IntegralHeight = false };
        private readonly Button cast = new Button {
            Name = "cast", Text = "Cast", Location = new Point(12, 348), Size = new Size(95, 28) };
        private readonly CheckBox mute = new CheckBox {
            Name = "mute", Text = "Mute", Location = new Point(120, 350), AutoSize = true };
        private readonly PictureBox picture = new PictureBox {
            Name = "picture", Location = new Point(224, 12), Size = new Size(640, 360),
            BackColor = Color.Black, SizeMode = PictureBoxSizeMode.Zoom };
        private readonly Label status = new Label {
            Name = "status", Location = new Point(12, 384), Size = new Size(852, 20) };
        /// <summary>
        /// Looked up once; null leaves the session to JPEG stills and no TV picture.
        /// </summary>
        private readonly FfmpegVideo.Installation ffmpeg = FfmpegVideo.FindInstallation();
        private readonly PcmPlayback playback = new PcmPlayback();
        /// <summary>
        /// These three stay null when no adapter qualifies, and can be partly set if StartNetwork
        /// throws part way through, which is why every later use checks each one for null.
        /// </summary>
        private NearbyTvDiscovery discovery;
        private BonjourRegistration registration;
        private TcpListener listener;
        /// <summary>
        /// Set from StartSession until SessionEnded runs for that same session; the Cast button
        /// reads Stop exactly while it is set.
        /// </summary>
        private CastSession session;

        public CastWindow()
        {
            Text = "LinkTV";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            ClientSize = new Size(876, 412);
            Controls.AddRange(new Control[] { televisions, cast, mute, picture, status });
            // Taken from playback at start, so the box and the real mute state agree before the
            // user touches it.
            mute.Checked = playback.IsMuted;
            mute.CheckedChanged += delegate { playback.SetMuted(mute.Checked); };
            cast.Click += OnCastClick;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Started once the handle exists, so worker callbacks can always be invoked.
            try { StartNetwork(); }
            catch (SocketException failure) { status.Text = "Network error: " + failure.Message; }
        }

        private void StartNetwork()
        {
            // The first qualifying adapter wins and the loop returns; adapters with only IPv6
            // addresses are skipped, and if none qualify the no-network message is shown.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                IPInterfaceProperties properties = adapter.GetIPProperties();
                UnicastIPAddressInformation local = properties.UnicastAddresses.FirstOrDefault(
                    candidate => candidate.Address.AddressFamily == AddressFamily.InterNetwork);
                if (local == null) continue;

                discovery = new NearbyTvDiscovery(local.Address, local.IPv4Mask, Environment.MachineName);
                discovery.DevicesChanged += ShowTelevisions;
                discovery.Start();
                registration = BonjourRegistration.TryStart(local.Address,
                    (uint)properties.GetIPv4Properties().Index, Environment.MachineName, CastPort);
                // Bound to every local address, not just the chosen adapter, so a connection on
                // any interface, loopback included, reaches the accept thread.
                listener = new TcpListener(IPAddress.Any, CastPort);
                listener.Start();
                // The loop ends when listener.Stop in OnFormClosed makes AcceptSocket throw.
                new Thread(AcceptTelevisions) { IsBackground = true, Name = "LinkTV cast listener" }.Start();
                status.Text = "Looking for TVs on " + local.Address + "...";
                return;
            }
            status.Text = "No network: connect this PC to the TV's network and restart LinkTV.";
        }

        /// <summary>
        /// Raised by discovery, so the list is rebuilt inside RunOnUi instead of on the calling
        /// thread.
        /// </summary>
        private void ShowTelevisions(NearbyTv[] devices)
        {
            RunOnUi(delegate
            {
                // The choice follows the TV's address across renames and list changes.
                NearbyTv chosen = televisions.SelectedItem as NearbyTv;
                televisions.BeginUpdate();
                televisions.Items.Clear();
                televisions.Items.AddRange(devices);
                // If "Kitchen" was chosen and the new list has an entry with the same address
                // under another name, that entry becomes selected; if no entry has the address,
                // nothing is selected.
                televisions.SelectedItem = chosen == null ? null
                    : devices.FirstOrDefault(device => device.Address.Equals(chosen.Address));
                televisions.EndUpdate();
            });
        }

        /// <summary>
        /// While a session runs the button ends it; the field is cleared later by SessionEnded, not
        /// here. Otherwise it only sends an invitation, and the session starts when the TV connects
        /// back.
        /// </summary>
        private void OnCastClick(object sender, EventArgs e)
        {
            if (session != null)
            {
                session.End();
                return;
            }
            NearbyTv chosen = televisions.SelectedItem as NearbyTv;
            if (chosen == null || discovery == null)
            {
                status.Text = "Choose a TV in the list first.";
                return;
            }
            status.Text = discovery.Invite(chosen)
                ? "Inviting " + chosen.Name + "..." : "Could not reach " + chosen.Name + ".";
        }

        private void AcceptTelevisions()
        {
            while (true)
            {
                Socket client;
                try { client = listener.AcceptSocket(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                // client is declared inside the loop, so each queued delegate keeps its own
                // socket.
                RunOnUi(delegate { StartSession(client); });
            }
        }

        private void StartSession(Socket client)
        {
            // One TV at a time: a connection during a session is closed at once.
            if (session != null)
            {
                client.Close();
                return;
            }
            // No preview without a decoding ffmpeg, and CastSession then drops TV pictures. The
            // preview is sized to the picture box, which is why the tests expect 640x360 frames.
            H264Preview preview = ffmpeg != null && ffmpeg.CanDecode
                ? new H264Preview(ffmpeg.Path, picture.Width, picture.Height, ShowPicture) : null;
            session = new CastSession(client, ffmpeg, preview, playback, ShowSessionStatus, SessionEnded);
            // Start comes after the field is set, so status reports queued by the capture thread
            // find the session and are shown.
            cast.Text = "Stop";
            session.Start();
        }

        private void ShowSessionStatus(string text)
        {
            // Reports that arrive after the session ended are dropped, so they never overwrite
            // "The session has ended."
            RunOnUi(delegate { if (session != null) status.Text = text; });
        }

        private void ShowPicture(Bitmap image)
        {
            // Shown as a 32-bit copy: Mono's GDI+ paints 24-bit bitmaps on a control as
            // transparent.
            Bitmap shown = new Bitmap(image);
            // The original is disposed at once on the decoder's thread; only the copy crosses to
            // the UI thread, and it is disposed there if the session is already gone.
            image.Dispose();
            RunOnUi(delegate
            {
                if (session != null) ReplacePicture(shown);
                else shown.Dispose();
            });
        }

        private void SessionEnded(CastSession ended)
        {
            RunOnUi(delegate
            {
                // A late end callback from an earlier session must not clear a newer one.
                if (session != ended) return;
                session = null;
                cast.Text = "Cast";
                ReplacePicture(null);
                status.Text = "The session has ended.";
            });
        }

        private void ReplacePicture(Image image)
        {
            Image previous = picture.Image;
            picture.Image = image;
            // The old image is disposed only after the box stops referring to it, so it is never
            // painted once disposed.
            if (previous != null) previous.Dispose();
        }

        /// <summary>
        /// Callbacks from worker threads that arrive while the window closes are dropped.
        /// </summary>
        private void RunOnUi(MethodInvoker action)
        {
            // BeginInvoke queues and returns at once, so worker threads never wait on the UI
            // thread.
            try { BeginInvoke(action); }
            catch (InvalidOperationException) { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Ending the session first lets it call playback.SetReceiving(false) before playback
            // is disposed below.
            if (session != null) session.End();
            if (listener != null) listener.Stop();
            if (discovery != null) discovery.Dispose();
            if (registration != null) registration.Dispose();
            playback.Dispose();
            base.OnFormClosed(e);
        }
    }
}
