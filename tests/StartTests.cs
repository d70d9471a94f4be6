/*
 * Runs the program's entry point on its own STA thread with stderr redirected to a temporary file,
 * then waits for a CastWindow. While the window is open, the log must show the PC's service
 * registered with port 17864. Once the window closes, the log must show it deregistered.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LinkTV.Tests
{
    public sealed class StartTests
    {
        [DllImport("libc")] private static extern int dup(int descriptor);
        [DllImport("libc")] private static extern int dup2(int from, int to);
        [DllImport("libc")] private static extern int close(int descriptor);

        [Fact]
        public void StartOpensTheWindowAndAnnouncesThePcUntilItCloses()
        {
            // The dnsapi stand-in reports on the process's own stderr, which is caught in a file.
            string log = Path.GetTempFileName();
            // The original stderr descriptor is kept so the finally block can restore it;
            // otherwise later output would keep going to the deleted file.
            int saved = dup(2);
            Func<string> read = () => File.ReadAllText(log);
            using (FileStream file = new FileStream(log, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // The stream's handle is passed to dup2 as a descriptor number, which ties this
                // test to a host with libc.
                dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
                try
                {
                    Thread ui = new Thread(delegate() { typeof(CastWindow).Assembly.EntryPoint.Invoke(null, null); });
                    ui.SetApartmentState(ApartmentState.STA);
                    ui.Start();
                    Assert.True(TestTv.WaitUntil(() => Application.OpenForms.Count > 0 &&
                        Application.OpenForms[0].IsHandleCreated, 20000));
                    Form window = Assert.IsType<CastWindow>(Application.OpenForms[0]);
                    string service = Environment.MachineName + "._linktv._tcp.local";
                    Assert.True(TestTv.WaitUntil(() => read().Contains("register " + service), 5000));
                    Assert.Contains(" port 17864 ", read());
                    Assert.DoesNotContain("deregister", read());

                    // Close has to run on the window's own thread, so it goes through Invoke; the
                    // entry point then returns and the thread ends.
                    window.Invoke((MethodInvoker)window.Close);
                    Assert.True(ui.Join(10000));
                    Assert.True(TestTv.WaitUntil(() => read().Contains("deregister " + service), 5000));
                }
                finally
                {
                    dup2(saved, 2);
                    close(saved);
                }
            }
            File.Delete(log);
        }
    }
}
