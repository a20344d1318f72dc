/*
 * Runs the tray application: a NotifyIcon with a context menu, a ScaleManager that reads the USB
 * scale and posts readings, and an embedded WebServer bound to the first configured prefix that
 * starts. ScaleManager reports each post through DataReceived, with an empty string on success and
 * an exception message on failure, and the handler turns that into the tray icon and tooltip.
 * UpdateCenter raises UpdateAvailable to switch the icon and first menu item between update and
 * check-for-update states. Once the web server has failed on every prefix, portError stays set and
 * each later event re-applies the port error tooltip over what it just drew.
 */
using log4net;
using System;
using System.Configuration;
using System.Resources;
using System.Threading;
using System.Windows.Forms;

namespace HorizonShippingApp
{
    /// <summary>
    /// HorizonShippingAppContext is where application bootstarps from.
    /// It initializes the ScaleManager and starts the WebServer and listens 
    /// to update Available events
    /// </summary>
    class HorizonShippingAppContext : ApplicationContext
    {
        private NotifyIcon trayIcon;
        /// <summary>
        /// Created in a field initializer, so the scale manager's window and its USB notification
        /// registration exist before the constructor body runs.
        /// </summary>
        private ScaleManager manager = new ScaleManager();
        private WebServer server = null;
        private UpdateCenter updatecenter = UpdateCenter.Instance;
        private ResourceManager locResource;
        private ILog logger = LogManager.GetLogger(typeof(HorizonShippingAppContext));
        /// <summary>
        /// Set only by StartWebServer when no prefix could be bound; once true, OnUpdateAvailable
        /// and OnScaleDataReceived end by re-showing the port error.
        /// </summary>
        public bool portError = false;
        /// <summary>
        /// Port taken from the prefix that started; appended to the tooltip at startup and again
        /// whenever a successful post rebuilds it.
        /// </summary>
        private String portNumber = "";

        public HorizonShippingAppContext()
        {
            Application.ApplicationExit += new EventHandler(OnApplicationExit);
            // Sets the UI culture to the user's current culture so locResource lookups return
            // strings for that locale.
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(System.Globalization.CultureInfo.CurrentCulture.Name);
            locResource = new ResourceManager("HorizonShippingApp.Resources.Resources", typeof(Properties.Resources).Assembly);
            // The tray icon must exist before StartWebServer, which appends the port to its
            // tooltip, and before any scale event touches it.
            InitializeComponent();
            try
            {
                Enviornment.Setup();
                // Subscribed before RefreshDevices because finding a scale starts reading at once,
                // and the first post raises DataReceived.
                manager.DataReceived += new ScaleManager.DataReceivedDelegate(OnScaleDataReceived);
                manager.RefreshDevices();
                StartWebServer();
                updatecenter.UpdateAvailable += new UpdateCenter.UpdateAvailableDelegate(OnUpdateAvailable);
                trayIcon.BalloonTipClicked += new EventHandler(trayIcon_BalloonTipClicked);
            }
            catch (Exception e)
            {
                // A failure in setup, device discovery or server start is logged and the app keeps
                // running with whatever was set up before the throw; a missing
                // ServerListenerPrefix setting also ends up here.
                logger.Error("Failed to Intialize..", e);
            }
            
        }

        private void trayIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            updatecenter.ShowDialog();
        }


        private void zeroScaleClickeded(object sender, EventArgs e)
        {
            manager.ZeroScale();
        }

        void OnUpdateAvailable(bool result)
        {
            ToolStripItem menuItem = null;
            // True puts the icon, the first menu item and a two-second balloon into the
            // update-available state; false restores the normal icon and the check-for-update
            // text.
            if (result == true)
            {
                trayIcon.Icon = Properties.Resources.AppUpgrade;
                menuItem = trayIcon.ContextMenuStrip.Items[0];
                menuItem.Text = locResource.GetString("UpdateAvailable");
                trayIcon.ShowBalloonTip(2000, locResource.GetString("UpdateAvailable"), string.Format(locResource.GetString("NewVersionAvailable"), locResource.GetString("ProductName")), ToolTipIcon.Info);
            }
            else
            {
                trayIcon.Icon = Properties.Resources.HorizonApp;
                menuItem = trayIcon.ContextMenuStrip.Items[0];
                menuItem.Text = locResource.GetString("CheckForUpdate");
            }
            if (portError == true)
            {
                displayPortError();
            }
        }

        void OnScaleDataReceived(string response)
        {
            String errorCode = String.Empty;
            // An empty response means the last post succeeded; a non-empty one is an exception
            // message passed on by ScaleManager.
            if (response != null && response.Length > 0)
            {
                if (response.Contains("(") && response.Contains(")"))
                {
                    if (trayIcon == null)
                    {
                        trayIcon = new NotifyIcon();
                    }
                    // Takes the text between the first '(' and the next parenthesis, so a message
                    // containing "(503) Server Unavailable" yields "503"; messages without both
                    // parentheses leave the tray unchanged.
                    errorCode = response.Split('(', ')')[1];
                    trayIcon.Icon = Properties.Resources.AppError;
                    var errorMessage = string.Format("{0}: {1}", locResource.GetString("ServerError"), errorCode) + "\n" + ConfigurationManager.AppSettings["ProductVersion"] + " - " + locResource.GetString("ProductName");
                    // NotifyIcon.Text rejects strings longer than 63 characters, so longer
                    // messages are cut to 60 characters plus an ellipsis.
                    if (errorMessage.Length > 63)
                    {
                        errorMessage = errorMessage.Substring(0, 60) + "...";
                    }
                    trayIcon.Text = errorMessage;
                }
            }
            else
            {
                trayIcon.Icon = Properties.Resources.HorizonApp;
                // Rebuilt from scratch so a previous error tooltip is replaced, then the port is
                // appended as StartWebServer does.
                trayIcon.Text = locResource.GetString("ProductName") + " - " + ConfigurationManager.AppSettings["ProductVersion"];
                trayIcon.Text = trayIcon.Text + " " + portNumber;
                trayIcon.Visible = true;
            }
            if (portError == true)
            {
                displayPortError();
            }
        }

        /// <summary>
        /// Shows the port error icon and tooltip; callers invoke it last so it wins over whatever
        /// state they just drew.
        /// </summary>
        private void displayPortError()
        {
            trayIcon.Icon = Properties.Resources.AppError;
            var errorMessage = locResource.GetString("PortError") + "\n" + ConfigurationManager.AppSettings["ProductVersion"] + " - " + locResource.GetString("ProductName");
            if (errorMessage.Length > 63)
            {
                errorMessage = errorMessage.Substring(0, 60) + "...";
            }
            trayIcon.Text = errorMessage;
        }

        #region === Create and show the notification icon

        private void InitializeComponent()
        {
            trayIcon = new NotifyIcon();
            trayIcon.Icon = Properties.Resources.HorizonApp;
            trayIcon.Text = locResource.GetString("ProductName") + " - " + ConfigurationManager.AppSettings["ProductVersion"];
            trayIcon.Visible = true;
            var menus = new ContextMenus();
            menus.ZeroClicked += zeroScaleClickeded;
            trayIcon.ContextMenuStrip = menus.Create();
            new ContextMenus().Create();
        }

        #endregion

        private void StartWebServer()
        {
            logger.Info("Webserver listening at prefix " + ConfigurationManager.AppSettings["ServerListenerPrefix"]);
            var started = false;
            int prefixIndex = 0;
            var prefix = ConfigurationManager.AppSettings["ServerListenerPrefix"];
            // ServerListenerPrefix is a comma-separated list tried in order until one listener
            // starts.
            var prefixes = prefix.Split(',');
            do
            {
                try {
                    String serverPrefix = prefixes[prefixIndex];
                    // The WebServer constructor starts the listener, so a prefix that cannot be
                    // bound throws here and the loop moves on to the next one.
                    this.server = new WebServer(RequestDispatcher.Handler, serverPrefix.Split(','));
                    server.Run();
                    started = true;
                    string[] portStr = serverPrefix.Split(':');
                    portNumber = portStr[2].Replace("/","");
                    trayIcon.Text = trayIcon.Text + " " + portNumber;
                } catch(Exception e)
                {
                    logger.Error("Failed to start the web server at port :" + prefixes[prefixIndex] + e);
                }
                prefixIndex++;
            } while (!started && prefixIndex < prefixes.Length);
            if(!started)
            {
                // Every prefix failed, so the flag makes later tray updates keep showing the port
                // error.
                portError = true;
                displayPortError();
            }
            
        }

        private void OnApplicationExit(object sender, EventArgs e)
        {
            // Each cleanup step has its own try so a failure stopping the server does not skip
            // removing the tray icon.
            try
            {
                if (this.server != null)
                    server.Stop();
            }
            catch (Exception ex) { logger.Error("Error while stopping web server", ex); }
            try
            {
                if (this.trayIcon != null)
                {
                    // Hiding and disposing the icon removes it from the notification area at exit.
                    trayIcon.Visible = false;
                    trayIcon.Icon = null;
                    trayIcon.Dispose();
                    trayIcon = null;
                }
            }
            catch (Exception ex) { logger.Error(ex); }
        }
    }
}
