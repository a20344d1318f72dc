using System.Configuration;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace HorizonShippingApp.Tests
{
    [Collection("App")]
    public class ScaleTests
    {
        private readonly AppFixture fixture;

        public ScaleTests(AppFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void A_reading_is_sent_under_the_client_id_with_the_credentials()
        {
            // The weight bytes E2 04 are low then high, giving 0x04E2 = 1250, which is expected as
            // 1 kilogram and 250 grams.
            fixture.Scale("0922_8003", "04 02 00 E2 04");
            string put;
            // Taken straight from the queue to keep the path, which must contain this
            // installation's client id.
            Assert.True(fixture.Puts.TryTake(out put, 10000));
            Assert.Equal("/api/v1/clients/" + AppSettings.GetUniquieId() + "/scale {\"metricUnits\":{\"grams\":250,\"kilograms\":1.0},\"status\":\"OK\"}", put);
        }

        [Fact]
        public void Ounces_pounds_kilograms_milligrams_and_under_zero_readings_are_converted()
        {
            // 0x0120 = 288, and with exponent FF read as -1 that gives 28.8, expected as 1 pound
            // 12.8 ounces.
            fixture.Scale("0922_8003", "04 0B FF 20 01");
            Assert.Equal("{\"avoirdupoisUnits\":{\"pounds\":1,\"ounces\":12.8},\"status\":\"OK\"}", fixture.NextPut());
            // 0x000F = 15 with exponent -1 gives 1.5, expected as 1 pound 8.0 ounces.
            fixture.Scale("0922_8003", "04 0C FF 0F 00");
            Assert.Equal("{\"avoirdupoisUnits\":{\"pounds\":1,\"ounces\":8.0},\"status\":\"OK\"}", fixture.NextPut());
            // 0x19 = 25 with exponent -1 gives 2.5, expected as 2 kilograms and 500 grams.
            fixture.Scale("0922_8003", "04 03 FF 19 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":500,\"kilograms\":2.0},\"status\":\"OK\"}", fixture.NextPut());
            // 0x86A0 = 34464 with exponent 0 is expected as 34 whole grams.
            fixture.Scale("0922_8003", "04 01 00 A0 86");
            Assert.Equal("{\"metricUnits\":{\"grams\":34,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
            // A different status byte with weight 0x64 = 100 is expected as -100 grams with status
            // UNDER_ZERO.
            fixture.Scale("0922_8003", "05 02 00 64 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":-100,\"kilograms\":0.0},\"status\":\"UNDER_ZERO\"}", fixture.NextPut());
        }

        [Fact]
        public void Readings_in_motion_and_repeated_readings_are_not_sent()
        {
            fixture.Scale("0922_8003", "04 02 00 10 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":16,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
            fixture.Scale("0922_8003", "03 02 00 20 00");
            // 1.5 seconds covers several 200 ms reads, so a reading with this status is expected
            // to be dropped rather than delayed.
            Assert.Null(fixture.NextPut(1500));
            fixture.Scale("0922_8003", "04 02 00 10 00");
            // This report matches the last one sent, so it is not sent again, even with an unsent
            // reading in between.
            Assert.Null(fixture.NextPut(1500));
        }

        [Fact]
        public void A_removed_scale_is_sent_as_not_connected_until_it_is_attached_again()
        {
            // Its vendor id differs, so it is never enumerated as a scale, but its removal still
            // sends a device-change notice. The program must not treat that as losing the scale.
            File.WriteAllText(Path.Combine(fixture.Devices, "1234_5678"), ""); // another device, which leaves first
            fixture.Scale("0922_8003", "04 02 00 30 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":48,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
            File.Delete(Path.Combine(fixture.Devices, "1234_5678"));
            Assert.Null(fixture.NextPut(3000));
            fixture.Scale("0922_8003", "04 02 00 38 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":56,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
            // After the file is deleted, the stub's read fails, since a missing file throws an
            // IOException, and the stub stops without a report. The program is expected to send
            // NOT_CONNECTED.
            File.Delete(Path.Combine(fixture.Devices, "0922_8003"));
            Assert.Equal("{\"status\":\"NOT_CONNECTED\"}", fixture.NextPut());
            // Rewriting the file attaches the scale again, and readings resume.
            fixture.Scale("0922_8003", "04 02 00 40 00");
            Assert.Equal("{\"metricUnits\":{\"grams\":64,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
        }

        [Fact]
        public void A_server_error_shows_on_the_tray_icon_until_a_reading_is_sent()
        {
            var trayIcon = AppFixture.Field<NotifyIcon>(fixture.App, "trayIcon");
            var normalText = trayIcon.Text;
            fixture.StartApi("wrong password");
            fixture.Scale("0922_8003", "04 02 00 50 00");
            AppFixture.Until(() => trayIcon.Text.StartsWith("Server error: 401"));
            fixture.StartApi(ConfigurationManager.AppSettings["ScaleApiPassword"]);
            // No new report is written, so this 80 g reading must be the one that failed, sent
            // again once the right password is back.
            Assert.Equal("{\"metricUnits\":{\"grams\":80,\"kilograms\":0.0},\"status\":\"OK\"}", fixture.NextPut());
            AppFixture.Until(() => trayIcon.Text == normalText);
        }

        [Fact]
        public void Zero_scale_from_the_tray_menu_reaches_the_scale()
        {
            // The two product ids are expected to receive different bytes for the same menu click.
            Assert.Equal("02 02 5E", ZeroScale("0922_0104", "04 02 00 60 00"));
            Assert.Equal("02 02 02", ZeroScale("0922_8003", "04 02 00 70 00"));
        }

        // Attaches this scale alone, waits for its reading, then returns what Zero scale writes to it
        private string ZeroScale(string device, string report)
        {
            // Deleting the .log files too leaves the log holding only what this click writes.
            foreach (var file in Directory.GetFiles(fixture.Devices))
                File.Delete(file);
            fixture.Scale(device, report);
            Assert.NotNull(fixture.NextPut());
            var menu = AppFixture.Field<NotifyIcon>(fixture.App, "trayIcon").ContextMenuStrip;
            // Items[1] is Zero scale; PerformClick runs its handler on the program's thread, and
            // Invoke returns after it.
            AppFixture.OnUiThread(fixture.App, () => menu.Items[1].PerformClick());
            return File.ReadAllText(Path.Combine(fixture.Devices, device + ".log")).Trim();
        }
    }
}
