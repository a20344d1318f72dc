/*
 * Finds a USB HID scale by the configured vendor and product ids, reads its reports in a
 * continuous loop and PUTs each new reading as JSON to the scale API, reporting the outcome
 * through DataReceived. The class is a hidden form turned into a message-only window so it can
 * receive device arrival and removal notifications, which set deviceConnected and re-run
 * RefreshDevices. Reports are marshalled with BeginInvoke onto the form's thread, where they are
 * parsed, converted to ScaleData and sent unless identical to the last post within the stale
 * interval. While no scale is found, a two-second timer posts NOT_CONNECTED.
 */
using HidLibrary;
using log4net;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Resources;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace HorizonShippingApp
{
    public class ScaleManager : Form
    {
        private const int DISCONNECTTIMER_INTERVAL = 2000;
        private HidDevice[] deviceList;
        private HidDevice selectedDevice;
        private System.ComponentModel.IContainer components;
        public delegate void DataReceivedDelegate(String result);
        public delegate void ReadHandlerDelegate(HidReport report);
        public event DataReceivedDelegate DataReceived;
        /// <summary>
        /// Starts with an UNKNOWN status at DateTime.MinValue so the first reading is never treated
        /// as stale.
        /// </summary>
        private PostedData lastPost = new PostedData(
            new ScaleData(ScaleStatus.UNKNOWN),
            DateTime.MinValue
        );
        private ResourceManager locResource = new ResourceManager(
            "HorizonShippingApp.Resources.Resources",
            typeof(Properties.Resources).Assembly
        );
        /// <summary>
        /// Starts true so RefreshDevices searches on first call; set false by a removal or a failed
        /// search, which also makes ReadHandler drop reports and stop re-arming the read.
        /// </summary>
        private bool deviceConnected = true;
        private System.Windows.Forms.Timer disconnectedTimer = new System.Windows.Forms.Timer();
        ILog logger = LogManager.GetLogger(typeof(ScaleManager));
        /// <summary>
        /// StaleInterval is read as whole seconds; a missing setting converts to zero, so no
        /// reading is ever suppressed.
        /// </summary>
        readonly TimeSpan STALE_INTERVAL = new TimeSpan(
            0,
            0,
            Convert.ToInt32(ConfigurationManager.AppSettings["StaleInterval"])
        );

        [DllImport("user32.dll", EntryPoint = "SetParent")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        public ScaleManager()
        {
            InitializeComponent();
            disconnectedTimer.Interval = DISCONNECTTIMER_INTERVAL;
            disconnectedTimer.Tick += new EventHandler(disconnectedTimer_Tick);
            // Reading Handle forces the window to be created, which runs OnHandleCreated, and
            // registers it for USB device notifications.
            HidDevices.RegisterUsbDeviceNotification(this.Handle);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            ChangeToMessageOnlyWindow();
        }

        private void ChangeToMessageOnlyWindow()
        {
            // HWND_MESSAGE as the new parent turns the form into a message-only window: it
            // receives messages but is never shown.
            IntPtr HWND_MESSAGE = new IntPtr(-3);
            SetParent(this.Handle, HWND_MESSAGE);
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // Base processing runs first; for this message only the two WParam codes below are
            // handled and any other code is ignored.
            if (m.Msg == 537)
            {
                switch ((int)m.WParam)
                {
                    case 0x8004: // device removed
                        OnDeviceRemoved();
                        break;

                    case 0x8000: // device attached
                        OnDeviceAdded();
                        break;
                }
            }
        }

        private void OnDeviceRemoved()
        {
            // A removal while the selected scale still reports connected comes from some other
            // device, so it is ignored.
            if (selectedDevice != null && selectedDevice.IsConnected)
                return;
            deviceConnected = false;
            logger.Info("Device is removed");
            // With deviceConnected false, RefreshDevices skips enumeration and only starts the
            // disconnect timer.
            RefreshDevices();
        }

        private void OnDeviceAdded()
        {
            // Any arrival triggers a fresh search of up to 20 attempts, which restarts reading if
            // a scale is found.
            deviceConnected = true;
            logger.Info("Device is added");
            RefreshDevices();
        }

        public void ZeroScale()
        {
            // Zeroing targets the first device found; with no device found nothing is sent.
            if (deviceList != null && deviceList.Length > 0)
            {
                var device = deviceList[0];
                device.OpenDevice();
                if (device.IsOpen)
                {
                    // Product 0x0104 is zeroed with a feature report; other scales get an output
                    // report with report id 2.
                    if (device.Attributes.ProductId == 0x0104)
                    {
                        device.OpenDevice();
                        device.WriteFeatureData(new byte[] { 0x02, 0x02, 0x5E });
                    }
                    else
                    {
                        var data = new byte[] { 0x02, 0x02 };
                        var report = new HidReport(3);
                        report.ReportId = 0x02;
                        report.Data = data;
                        device.WriteReport(report);
                    }
                }
            }
        }

        public void RefreshDevices()
        {
            var productIds = ConfigurationManager
                .AppSettings["ScaleProductId"]
                .Split(',');
            // Ids in the settings are comma-separated hex strings; a value that is not valid hex
            // throws a FormatException here.
            int[] productIdAttributes = productIds
                .Select(x => Convert.ToInt32(x, 16))
                .ToArray();
            var vendorIds = ConfigurationManager
                .AppSettings["ScaleVendorId"]
                .Split(',');
            int[] vendorIdAttributes = vendorIds
                .Select(x => Convert.ToInt32(x, 16))
                .ToArray();
            int noOfDevicesSearched = 0;
            // Up to 20 passes, 100 ms apart, so a scale that is not yet enumerable gets about two
            // seconds to appear.
            while (deviceConnected && noOfDevicesSearched < 20)
            {
                logger.Info(string.Format("Enumerate device....{0} time", noOfDevicesSearched));
                for (
                    int vendorIndex = 0;
                    vendorIndex < vendorIdAttributes.Length;
                    vendorIndex++
                )
                {
                    // Vendors are tried in configured order and the first vendor with any matching
                    // product wins.
                    int vendorId = vendorIdAttributes[vendorIndex];
                    deviceList =
                        HidDevices.Enumerate(vendorId, productIdAttributes).ToArray();
                    if (deviceList.Length > 0)
                    {
                        break;
                    }
                }
                if (deviceList.Length > 0)
                {
                    StopDisconnectTimer();
                    // Only the first matching device is used; stopping the timer first keeps
                    // NOT_CONNECTED posts from following a found scale.
                    this.selectedDevice = deviceList[0];
                    ReadDevice();
                    break;
                }
                noOfDevicesSearched++;
                Thread.Sleep(100);
            }

            // Reached when the scale was removed or every pass found nothing; the timer then keeps
            // posting NOT_CONNECTED until a device is found.
            if (!deviceConnected || deviceList.Length == 0)
            {
                deviceConnected = false;
                StartDisconnectTimer();
            }
        }

        private void StartDisconnectTimer()
        {
            lock (this)
            {
                logger.Info("StartDisconnectTimer fired....");
                disconnectedTimer.Enabled = true;
                disconnectedTimer.Start();
            }
        }

        private void StopDisconnectTimer()
        {
            lock (this)
            {
                logger.Info("StopDisconnectTimer fired....");
                if (this.disconnectedTimer != null)
                {
                    disconnectedTimer.Enabled = false;
                    disconnectedTimer.Stop();
                }
            }
        }

        private void ReadProcess(HidReport report)
        {
            // Posts the report to the form's thread without waiting, so parsing and the HTTP call
            // run there rather than on the callback's thread.
            this.BeginInvoke(new ReadHandlerDelegate(ReadHandler), new object[] { report });
        }

        private void ReadDevice()
        {
            var device = deviceList[0];
            device.OpenDevice();
            device.MonitorDeviceEvents = true;
            // Requests a single report; ReadHandler arms the next read, which keeps the loop
            // going.
            device.ReadReport(new ReadReportCallback(ReadProcess));
        }

        void ReadHandler(HidReport report)
        {
            if (deviceConnected == false)
                return;
            int value,
                exponent;
            HidScaleUnit unit;
            HidScaleStatus status = HidScaleStatus.Fault;
            ParseSample(report.Data, 0, out value, out exponent, out unit, out status);
            // Readings taken while the load is moving are not sent; only settled or error states
            // are posted.
            if (status != HidScaleStatus.InMotion)
            {
                ScaleData data = ConvertToResponse(status, value, exponent, unit);
                SendData(data);
            }
            // Re-arming after each report keeps the read loop alive; the early return above for a
            // disconnected scale ends it.
            this.selectedDevice.ReadReport(new ReadReportCallback(ReadProcess));
        }

        public void ParseSample(
            byte[] buffer,
            int offset,
            out int value,
            out int exponent,
            out HidScaleUnit unit,
            out HidScaleStatus status
        )
        {
            value = 0;
            exponent = 0;
            unit = HidScaleUnit.Milligram;
            status = HidScaleStatus.Fault;

            // Report layout from offset: status byte, unit byte, signed exponent byte, then a
            // 16-bit little-endian value; for example 04 0B FF 2C 01 is Stable, Ounce, exponent
            // -1, value 300, meaning 30.0 oz.
            value = buffer[offset + 3] | (buffer[offset + 4] << 8);
            status = (HidScaleStatus)buffer[offset];
            if (status == HidScaleStatus.StableUnderZero)
            {
                // The value bytes hold a magnitude, so an under-zero reading is made negative
                // here.
                value = -value;
            }
            unit = (HidScaleUnit)buffer[offset + 1];
            // Cast through sbyte so 0xFF reads as -1 rather than 255.
            exponent = (sbyte)buffer[offset + 2];
        }

        private ScaleData ConvertToResponse(
            HidScaleStatus status,
            int value,
            int exponent,
            HidScaleUnit unit
        )
        {
            ScaleData data = new ScaleData();
            // Status values outside the enum leave data.status at its default.
            switch (status)
            {
                case HidScaleStatus.Fault:
                    data.status = ScaleStatus.FAULT;
                    break;
                case HidScaleStatus.StableAtZero:
                case HidScaleStatus.InMotion:
                case HidScaleStatus.Stable:
                    data.status = ScaleStatus.OK;
                    break;
                case HidScaleStatus.StableUnderZero:
                    data.status = ScaleStatus.UNDER_ZERO;
                    break;
                case HidScaleStatus.OverWeight:
                    data.status = ScaleStatus.OVERWEIGHT;
                    break;
                case HidScaleStatus.RequiresCalibration:
                    data.status = ScaleStatus.REQUIRES_CALIBRATION;
                    break;
                case HidScaleStatus.RequiresRezeroing:
                    data.status = ScaleStatus.REQUIRES_REZEROING;
                    break;
            }
            ConvertWeight(data, value, exponent, unit);
            return data;
        }

        private void ConvertWeight(
            ScaleData data,
            int value,
            int exponent,
            HidScaleUnit unit
        )
        {
            // Weights are normalised to ounces for avoirdupois units and grams for metric ones
            // before splitting; an unlisted unit leaves both unit fields null.
            Double? weight = 0;
            switch (unit)
            {
                case HidScaleUnit.Ounce:
                    weight = value * Math.Pow(10, exponent);
                    GetPoundAndOunces(data, weight);
                    break;
                case HidScaleUnit.Pound:
                    // A value of 15 with exponent -1 in pounds is 16 * 15 * 0.1 = 24 oz, later
                    // split into 1 lb 8 oz.
                    weight = 16 * value * Math.Pow(10, exponent);
                    GetPoundAndOunces(data, weight);
                    break;
                case HidScaleUnit.Gram:
                    weight = value * Math.Pow(10, exponent);
                    GetKgAndGrams(data, weight);
                    break;
                case HidScaleUnit.Kilogram:
                    weight = 1000 * value * Math.Pow(10, exponent);
                    GetKgAndGrams(data, weight);
                    break;
                case HidScaleUnit.Milligram:
                    // Milligrams become grams, so 500 mg with exponent 0 is 0.5 g.
                    weight = value * Math.Pow(10, exponent) / 1000;
                    GetKgAndGrams(data, weight);
                    break;
            }
        }

        private void GetKgAndGrams(ScaleData data, Double? weight)
        {
            data.metricUnits = new MetricUnits();
            // Whole kilograms come from truncating toward zero, so 1250 g gives 1 kg; the
            // remainder, 250 g, is then cut to a whole number of grams, so 0.5 g becomes 0.
            data.metricUnits.kilograms = Convert.ToInt32(
                weight.HasValue ? (long?)Math.Truncate(weight.Value / 1000) : null
            );
            var roundedOff = weight - (data.metricUnits.kilograms * 1000);
            data.metricUnits.grams = (long?)roundedOff;
        }

        private void GetPoundAndOunces(ScaleData data, Double? weight)
        {
            data.avoirdupoisUnits = new AvoirdupoisUnits();

            // Whole pounds are truncated toward zero and the remaining ounces rounded to two
            // decimals; -20 oz under zero gives -1 lb and -4 oz.
            data.avoirdupoisUnits.pounds = Convert.ToInt32(
                weight.HasValue ? (long?)Math.Truncate(weight.Value / 16) : null
            );
            var roundedOff = weight - (data.avoirdupoisUnits.pounds * 16);
            Double? ounces = roundedOff == null
                ? null
                : (Double?)Math.Round(roundedOff.Value, 2);
            data.avoirdupoisUnits.ounces = ounces;
        }

        private Boolean IsStale(ScaleData data)
        {
            var diff = DateTime.Now - lastPost.postedtime;
            // A reading is stale only if it equals the last successful post and that post is
            // younger than STALE_INTERVAL; a changed reading is never suppressed.
            return data.Equals(lastPost.data) && diff < STALE_INTERVAL;
        }

        private void SendData(ScaleData data)
        {
            if (IsStale(data))
            {
                return;
            }
            try
            {
                var url = string.Format(
                    "{0}/api/v1/clients/{1}/scale",
                    ConfigurationManager.AppSettings["ScaleBaseUrl"],
                    AppSettings.GetUniquieId()
                );
                using (var client = new WebClient())
                {
                    var username = ConfigurationManager.AppSettings["ScaleApiUserName"];
                    var password = ConfigurationManager.AppSettings["ScaleApiPassword"];
                    var credentials = Convert.ToBase64String(
                        ASCIIEncoding.ASCII.GetBytes(username + ":" + password)
                    );
                    // Credentials from the settings are sent as HTTP Basic authorization: base64
                    // of user:password in ASCII.
                    client.Headers[HttpRequestHeader.Authorization] =
                        "Basic " + credentials;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // Null fields are omitted, so a reading carries only the unit system it was
                    // measured in and a status-only reading sends just the status.
                    var json = JsonConvert.SerializeObject(
                        data,
                        Formatting.None,
                        new JsonSerializerSettings()
                        { NullValueHandling = NullValueHandling.Ignore }
                    );
                    logger.Info(string.Format("Sending data to server....{0}", json));
                    client.UploadString(url, "PUT", json);
                    // lastPost is updated only after the upload succeeds, so after a failed post
                    // the next identical reading is sent again instead of being suppressed.
                    lastPost.data = data;
                    lastPost.postedtime = DateTime.Now;
                    // An empty string tells the subscriber the post succeeded.
                    if (DataReceived != null)
                        DataReceived("");
                }
            }
            catch (Exception e)
            {
                // The exception message is passed on so the subscriber can show an error code
                // taken from it.
                if (DataReceived != null)
                    DataReceived(e.Message);
                Console.WriteLine(e);
                logger.Error("Error sending data to Api server..", e);
            }
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();
            // 
            // ScaleManager
            // 
            this.ClientSize = new System.Drawing.Size(142, 28);
            this.Name = Properties.Resources.ProductName + locResource.GetString("ScaleManager");
            this.ShowInTaskbar = false;
            this.ResumeLayout(false);

        }

        private void disconnectedTimer_Tick(object sender, EventArgs e)
        {
            // Fires every two seconds while disconnected; the staleness check means an unchanged
            // NOT_CONNECTED is posted only once per stale interval.
            if (!deviceConnected)
            {
                ScaleData data = new ScaleData(ScaleStatus.NOT_CONNECTED);
                SendData(data);
            }
        }
    }
}
