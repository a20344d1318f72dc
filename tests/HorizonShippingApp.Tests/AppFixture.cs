using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ScaleApi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HorizonShippingApp.Tests
{
    /// <summary>
    /// Test classes marked with the collection "App" get one shared AppFixture, created before
    /// their first test and disposed after their last.
    /// </summary>
    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppFixture> { }

    /// <summary>
    /// The program started as Program.Main starts it, with a folder of simulated scales
    /// and the scale API stand-in, whose kept readings it collects
    /// </summary>
    public sealed class AppFixture : IDisposable
    {
        /// <summary>
        /// Guid format "N" is 32 hex digits with no hyphens.
        /// </summary>
        public readonly string Devices = Path.Combine(Path.GetTempPath(), "hid-" + Guid.NewGuid().ToString("N"));
        public readonly BlockingCollection<string> Puts = new BlockingCollection<string>();
        /// <summary>
        /// UpdateRaised is null until UpdateAvailable fires, then holds its result.
        /// </summary>
        public bool? UpdateRaised;
        internal readonly HorizonShippingAppContext App;
        private ScaleApiServer api;

        public AppFixture()
        {
            Application.ThreadException += (sender, e) => Console.Error.WriteLine(e.Exception);
            Directory.CreateDirectory(Devices);
            // This must be set before Start, since the stub reads it when the program enumerates
            // devices and registers for notifications.
            Environment.SetEnvironmentVariable("HID_DEVICES", Devices);
            StartApi(ConfigurationManager.AppSettings["ScaleApiPassword"]);
            Scale("0922_8003", "04 02 00 01 00");
            App = Start();
            UpdateCenter.Instance.UpdateAvailable += newer => UpdateRaised = newer;
            // Waiting for this first PUT proves the program found the scale and can reach the API
            // before any test runs.
            Assert.NotNull(NextPut());
        }

        /// <summary>
        /// Windows Forms needs an STA thread with its own message loop. As a background thread, it
        /// does not keep the test process alive.
        /// </summary>
        internal static HorizonShippingAppContext Start()
        {
            HorizonShippingAppContext app = null;
            var created = new ManualResetEvent(false);
            var thread = new Thread(() =>
            {
                app = new HorizonShippingAppContext();
                created.Set();
                Application.Run(app);
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // This waits only until the context exists, not until Application.Run has started the
            // loop.
            created.WaitOne();
            return app;
        }

        internal static T Field<T>(HorizonShippingAppContext app, string name)
        {
            // A wrong name makes GetField return null, so this throws NullReferenceException; a
            // wrong T throws InvalidCastException.
            return (T)typeof(HorizonShippingAppContext).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        // Runs on the program's own thread, as its tray menu and timers do
        internal static void OnUiThread(HorizonShippingAppContext app, Action action)
        {
            // Control.Invoke blocks until the action has run on the control's thread and passes
            // any exception it throws back to the caller.
            Field<ScaleManager>(app, "manager").Invoke(action);
        }

        public static void Until(Func<bool> condition)
        {
            // This polls every 50 ms and fails the test after 10 seconds.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        public void StartApi(string password)
        {
            // The old listener is closed first so the new one can bind the same prefix. Closing it
            // makes the old Serve loop end.
            StopApi();
            api = new ScaleApiServer(ConfigurationManager.AppSettings["ScaleBaseUrl"] + "/", ConfigurationManager.AppSettings["ScaleApiUserName"], password);
            api.Kept += (path, body) => Puts.Add(path + " " + body);
            new Thread(api.Serve) { IsBackground = true }.Start();
        }

        public void StopApi()
        {
            if (api != null)
                api.Stop();
        }

        // Puts a report on a simulated scale, attaching it if it is new, after the readings kept so far
        public void Scale(string device, string report)
        {
            string put;
            // Draining the queue first means NextPut sees only what is kept after this report.
            while (Puts.TryTake(out put)) { }
            File.WriteAllText(Path.Combine(Devices, device), report);
        }

        // The next reading that the API keeps, without its path, or null
        public string NextPut(int milliseconds = 10000)
        {
            string put;
            // For "/api/v1/clients/<id>/scale {json}" this returns "{json}", since the path has no
            // spaces.
            return Puts.TryTake(out put, milliseconds) ? put.Substring(put.IndexOf(' ') + 1) : null;
        }

        public void Dispose()
        {
            StopApi();
        }
    }
}
