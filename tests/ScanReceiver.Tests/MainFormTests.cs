/*
 * Starts the main window as Program does, on a data folder under the test run's own HOME and a
 * free port, and checks the start (token, port, pairing QR code, 正在监听), a scan sent over
 * HTTP reaching the recent list, and F8 hiding and showing that list.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace ScanReceiver.Tests
{
    /// <summary>
    /// Runs one end-to-end test of the real main window: it writes a config.json that points the
    /// form at a free port, shows a subclass of MainForm, and pumps messages until the status label
    /// reports listening. It then reads the token, port and QR controls by name, posts a scan over
    /// HTTP while pumping, and toggles the record list with F8. The stop button is clicked in the
    /// finally block so the listener is shut down even when an assertion fails.
    /// </summary>
    public sealed class MainFormTests
    {
        [Fact]
        public void StartedWindowListensShowsItsPairingAndListsAScanThatF8Hides()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The form reads config.json from this folder, so the probed port and the disabled
            // tray, network and sound options reach it here.
            var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ScanReceiver");
            Directory.CreateDirectory(dataDirectory);
            File.WriteAllText(
                Path.Combine(dataDirectory, "config.json"),
                JsonConvert.SerializeObject(new { Port = port, MinimizeToTray = false, AutoConfigureNetworkEnvironment = false, SuccessSound = false }));

            using var form = new TestMainForm();
            form.Show();
            var status = form.Controls.Find("statusLabel", true).Single();
            // The status text goes into the failure message, so a start that fails shows the state
            // it was left in.
            Assert.True(DesktopTests.PumpUntil(() => status.Text == "正在监听"), "status: " + status.Text);
            try
            {
                var token = form.Controls.Find("tokenTextBox", true).Single().Text;
                // The config sets no token, so the form creates one, and it is expected to be 32
                // lowercase hex characters.
                Assert.Matches("^[0-9a-f]{32}$", token);
                Assert.Equal(port.ToString(), form.Controls.Find("portTextBox", true).Single().Text);
                // Exactly one PictureBox inside a GroupBox is expected, and it must hold an image.
                Assert.NotNull(form.Controls.OfType<GroupBox>().SelectMany(box => box.Controls.OfType<PictureBox>()).Single().Image);

                using var client = new HttpClient();
                var body = new StringContent("{\"token\":\"" + token + "\",\"code\":\"6901234567892\",\"format\":\"EAN_13\"}", Encoding.UTF8, "application/json");
                // The request is not awaited, so the loop below can keep pumping the form's
                // messages until the request completes and the list fills.
                var send = client.PostAsync($"http://127.0.0.1:{port}/api/scan", body);
                var records = (ListBox)form.Controls.Find("recordsListBox", true).Single();
                Assert.True(DesktopTests.PumpUntil(() => send.IsCompleted && records.Items.Count > 0), "scan not listed");
                // The loop above waited for IsCompleted, so reading Result here does not block.
                Assert.Equal(HttpStatusCode.OK, send.Result.StatusCode);
                Assert.Contains("6901234567892", records.Items[0].ToString());

                // Each F8 press flips the list's visibility: the first hides it, the second shows
                // it again.
                form.PressF8();
                Assert.False(records.Visible);
                form.PressF8();
                Assert.True(records.Visible);
            }
            finally
            {
                ((Button)form.Controls.Find("stopButton", true).Single()).PerformClick();
            }
        }

        /// <summary>
        /// This subclass exists only to reach the protected OnKeyDown, so a key press can be
        /// simulated without real keyboard input.
        /// </summary>
        private sealed class TestMainForm : MainForm
        {
            public void PressF8() => OnKeyDown(new KeyEventArgs(Keys.F8));
        }
    }
}
