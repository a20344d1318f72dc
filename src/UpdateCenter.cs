/*
 * A single hidden form that checks the server for the newest version and reports whether it is
 * newer than the one installed. The constructor lays out a one-label dialog and puts off the first
 * check to the first tick of a timer. After that, every time the form becomes visible it checks
 * again. Each check rebuilds the label text and raises UpdateAvailable with the result; if
 * fetching or parsing fails, it logs the error and raises nothing.
 */
using log4net;
using System;
using System.Configuration;
using System.Net;
using System.Resources;
using System.Windows.Forms;

namespace HorizonShippingApp
{
    /// <summary>
    /// UpdateCenter reads the newest version from the server as the application starts
    /// and each time its dialog opens, and tells whether it is newer than this one
    /// </summary>
    public class UpdateCenter : Form
    {
        /// <summary>
        /// Built once, the first time the class is used; the private constructor keeps it the only
        /// instance.
        /// </summary>
        public static readonly UpdateCenter Instance = new UpdateCenter();
        public delegate void UpdateAvailableDelegate(bool result);
        public event UpdateAvailableDelegate UpdateAvailable;
        private readonly Label versions = new Label { AutoSize = true };
        /// <summary>
        /// The label is rebuilt on every check, so its text always describes the latest attempt.
        /// </summary>
        private ResourceManager locResource = new ResourceManager(
            "HorizonShippingApp.Resources.Resources",
            typeof(Properties.Resources).Assembly
        );
        private ILog logger = LogManager.GetLogger(typeof(UpdateCenter));

        private UpdateCenter()
        {
            ContextMenus.LayOutDialog(this, locResource.GetString("CheckForUpdate"), versions);
            // the first check waits for the message loop, when the application has subscribed
            var startCheck = new Timer { Interval = 1 };
            // A Windows Forms timer ticks through the message loop of the thread that started it,
            // so this check runs only once that loop is running.
            startCheck.Tick += (s, e) =>
            {
                // Disposing the timer on its first tick makes the deferred check run once.
                startCheck.Dispose();
                CheckForUpdate();
            };
            startCheck.Start();
        }

        public void CheckForUpdate()
        {
            var installed = ConfigurationManager.AppSettings["ProductVersion"];
            // The label starts again from the installed version, so repeated checks do not pile up
            // lines. If the fetch fails, only this line remains.
            versions.Text = string.Format(locResource.GetString("InstalledVersion"), installed);
            try
            {
                string newest;
                using (var client = new WebClient())
                {
                    // DownloadString blocks the calling thread until the server answers or the
                    // request fails. A missing UpdateUrl setting also throws and ends up in the
                    // catch.
                    newest = client.DownloadString(ConfigurationManager.AppSettings["UpdateUrl"]).Trim();
                }
                // Version compares component by component: "9.9.9" against "1.0.0" gives true, and
                // an equal string gives false. A malformed or null string throws, so no event is
                // raised.
                var newer = new Version(newest) > new Version(installed);
                versions.Text += "\n" + string.Format(locResource.GetString("NewestVersion"), newest) + "\n\n" + (newer
                    ? string.Format(locResource.GetString("NewVersionAvailable"), locResource.GetString("ProductName"))
                    : locResource.GetString("LatestVersion"));
                if (UpdateAvailable != null)
                    UpdateAvailable(newer);
            }
            catch (Exception e)
            {
                logger.Error("Failed to check for update", e);
            }
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            // OnVisibleChanged also fires on hiding, so this check runs only when the dialog is
            // shown.
            if (Visible)
                CheckForUpdate();
        }
    }
}
