// Stand-in for the HidLibrary package (USB HID devices through Windows' hid.dll), which no
// registry here serves, and for the postal scale behind it. The folder named by the environment
// variable HID_DEVICES holds one file per attached device, named VVVV_PPPP (vendor and product
// id in hex), holding its current input report as hex bytes: status, unit, exponent, weight low
// byte, weight high byte. Reports written to a device are appended to VVVV_PPPP.log beside it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace HidLibrary
{
    public delegate void ReadReportCallback(HidReport report);

    public static class HidDevices
    {
        private const int WM_DEVICECHANGE = 537;
        private static readonly Regex DeviceName = new Regex("^[0-9A-Fa-f]{4}_[0-9A-Fa-f]{4}$");
        private static readonly List<FileSystemWatcher> watchers = new List<FileSystemWatcher>();

        private static string Folder
        {
            get { return Environment.GetEnvironmentVariable("HID_DEVICES"); }
        }

        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            if (string.IsNullOrEmpty(Folder))
                return new HidDevice[0];
            return Directory.GetFiles(Folder)
                .Where(path => DeviceName.IsMatch(Path.GetFileName(path))
                    && Id(path, 0) == vendorId && productIds.Contains(Id(path, 5)))
                .Select(path => new HidDevice(path, Id(path, 5)))
                .ToArray();
        }

        // As Windows does, tells the window of each device that arrives or leaves, on its own thread.
        public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
        {
            if (string.IsNullOrEmpty(Folder))
                return;
            var watcher = new FileSystemWatcher(Folder) { NotifyFilter = NotifyFilters.FileName };
            watcher.Created += (s, e) => Notify(windowHandle, e.Name, 0x8000);
            watcher.Deleted += (s, e) => Notify(windowHandle, e.Name, 0x8004);
            watcher.EnableRaisingEvents = true;
            lock (watchers)
                watchers.Add(watcher);
        }

        private static void Notify(IntPtr windowHandle, string name, int change)
        {
            var window = Control.FromHandle(windowHandle);
            if (window == null || !DeviceName.IsMatch(name))
                return;
            var message = Message.Create(windowHandle, WM_DEVICECHANGE, new IntPtr(change), IntPtr.Zero);
            window.BeginInvoke(new MethodInvoker(() => window.WindowTarget.OnMessage(ref message)));
        }

        private static int Id(string path, int start)
        {
            return int.Parse(Path.GetFileName(path).Substring(start, 4), NumberStyles.HexNumber);
        }
    }

    public class HidDevice
    {
        private readonly string path;

        internal HidDevice(string path, int productId)
        {
            this.path = path;
            Attributes = new HidDeviceAttributes { ProductId = productId };
        }

        public HidDeviceAttributes Attributes { get; private set; }
        public bool IsOpen { get; private set; }
        public bool IsConnected { get { return File.Exists(path); } }
        /// <summary>
        /// Setting this starts no device monitoring in this stub. In HidLibrary, setting it starts
        /// a monitor for insertion and removal.
        /// </summary>
        public bool MonitorDeviceEvents { get; set; }

        public void OpenDevice()
        {
            IsOpen = IsConnected;
        }

        public void ReadReport(ReadReportCallback callback)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                byte[] data;
                do // a scale hands whole reports: read again while the file is being rewritten
                {
                    Thread.Sleep(200);
                    string text;
                    try { text = File.ReadAllText(path); }
                    catch (IOException) { return; }
                    data = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => Convert.ToByte(b, 16)).ToArray();
                } while (data.Length < 5);
                callback(new HidReport(data.Length + 1) { Data = data });
            });
        }

        public bool WriteReport(HidReport report)
        {
            return WriteFeatureData(new[] { report.ReportId }.Concat(report.Data).ToArray());
        }

        /// <summary>
        /// This stub always returns true. HidLibrary returns whether hid.dll accepted the feature
        /// report.
        /// </summary>
        public bool WriteFeatureData(byte[] data)
        {
            File.AppendAllText(path + ".log", string.Join(" ", data.Select(b => b.ToString("X2"))) + Environment.NewLine);
            return true;
        }
    }

    public class HidDeviceAttributes
    {
        public int ProductId { get; internal set; }
    }

    public class HidReport
    {
        public HidReport(int reportSize)
        {
            Data = new byte[reportSize - 1];
        }

        public byte ReportId { get; set; }
        public byte[] Data { get; set; }
    }
}
