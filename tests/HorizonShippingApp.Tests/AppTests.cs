using System;
using System.Configuration;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace HorizonShippingApp.Tests
{
    [Collection("App")]
    public class AppTests
    {
        private readonly AppFixture fixture;
        /// <summary>
        /// ServerListenerPrefix is a comma-separated list; these tests use its first two entries.
        /// </summary>
        private readonly string[] prefixes = ConfigurationManager.AppSettings["ServerListenerPrefix"].Split(',');

        public AppTests(AppFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void The_local_web_server_answers_the_client_id()
        {
            using (var client = new WebClient())
            {
                // The JSON has to match exactly, with the id from the same file the program reads.
                // The answer must also allow any origin.
                Assert.Equal("{\"clientId\":\"" + AppSettings.GetUniquieId() + "\"}", client.DownloadString(prefixes[0]));
                Assert.Equal("*", client.ResponseHeaders["Access-Control-Allow-Origin"]);
            }
        }

        [Fact]
        public void With_the_first_port_taken_the_second_is_used_and_with_both_taken_a_port_error_shows()
        {
            // With no device folder, the two extra programs find no scale and add nothing to Puts.
            // The variable is restored before the shared program needs it again.
            Environment.SetEnvironmentVariable("HID_DEVICES", null);
            var second = AppFixture.Start();
            var third = AppFixture.Start();
            Environment.SetEnvironmentVariable("HID_DEVICES", fixture.Devices);
            // ExitThread ends each extra program's message loop; their tray icons can still be
            // read afterwards.
            AppFixture.OnUiThread(second, Application.ExitThread);
            AppFixture.OnUiThread(third, Application.ExitThread);

            // The shared program holds the first prefix, so the second program falls back and
            // shows port 8086. The third finds both ports taken.
            Assert.EndsWith(" 8086", AppFixture.Field<NotifyIcon>(second, "trayIcon").Text);
            using (var client = new WebClient())
                Assert.Contains(AppSettings.GetUniquieId(), client.DownloadString(prefixes[1]));
            Assert.StartsWith("The local web server's ports are in use", AppFixture.Field<NotifyIcon>(third, "trayIcon").Text);
        }

        [Fact]
        public void The_client_id_is_a_guid_that_stays_the_same()
        {
            var id = AppSettings.GetUniquieId();
            Guid guid;
            Assert.True(Guid.TryParse(id, out guid));
            // A second call reads back the file written by the first, so the id does not change.
            Assert.Equal(id, AppSettings.GetUniquieId());
        }

        [Fact]
        public void A_newer_version_is_announced_and_the_same_one_is_not()
        {
            // Items[0] is Check for update; its text switches to "Update available" when a newer
            // version is reported and back when it is not.
            var checkForUpdate = AppFixture.Field<NotifyIcon>(fixture.App, "trayIcon").ContextMenuStrip.Items[0];
            // "9.9.9" is newer than the installed version, so the event fires with true.
            Assert.True(CheckForUpdate("9.9.9"));
            Assert.Equal("Update available", checkForUpdate.Text);
            Assert.False(CheckForUpdate(ConfigurationManager.AppSettings["ProductVersion"]));
            Assert.Equal("Check for update", checkForUpdate.Text);
        }

        [Fact]
        public void An_unreachable_update_server_raises_nothing()
        {
            fixture.StopApi();
            try
            {
                // With the server stopped, the download fails, the error is only logged and the
                // event never fires, so UpdateRaised stays null.
                Assert.Null(CheckForUpdate(null));
            }
            finally
            {
                // Restarted in finally so later tests still have a server, even if the assertion
                // fails.
                fixture.StartApi(ConfigurationManager.AppSettings["ScaleApiPassword"]);
            }
        }

        // Puts the newest version on the server, unless null, and checks for an update as the program does
        private bool? CheckForUpdate(string newest)
        {
            if (newest != null)
                using (var client = new WebClient())
                {
                    client.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["ScaleApiUserName"], ConfigurationManager.AppSettings["ScaleApiPassword"]);
                    client.UploadString(ConfigurationManager.AppSettings["UpdateUrl"], "PUT", newest);
                }
            fixture.UpdateRaised = null;
            // CheckForUpdate raises UpdateAvailable synchronously, and Invoke waits for it, so
            // UpdateRaised is already set when the next line reads it.
            AppFixture.OnUiThread(fixture.App, UpdateCenter.Instance.CheckForUpdate);
            return fixture.UpdateRaised;
        }
    }
}
