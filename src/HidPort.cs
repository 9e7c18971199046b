using System;
using System.Threading;
using HidSharp;

namespace ELREVEL
{
    /// <summary>
    /// The setting shared by the three receivers: the HidSharp device list they are looked up in.
    /// HidSharp's own list of this machine's USB devices unless it is pointed at another list.
    /// </summary>
    public static class HidPort
    {
        public static DeviceList Devices = DeviceList.Local;
    }

    /// <summary>
    /// The device plumbing of the three receivers: finds one by vendor and product id, opens it,
    /// reads its input reports on a background thread and writes output reports to it.
    /// </summary>
    public abstract class HidPort<TData> where TData : HidData, new()
    {
        public enum HID_RETURN
        {
            SUCCESS,
            NO_DEVICE_CONNECTED,
            DEVICE_NOT_OPENED,
            WRITE_FAILED
        }

        public delegate void DelegateStatusConnected(object sender, EventArgs e);
        public delegate void DelegateStatusRemoved(object sender, EventArgs e);
        public event DelegateStatusConnected DeviceConnected;
        public event DelegateStatusRemoved DeviceRemoved;

        public TData data = new TData();

        private readonly int vendorId;
        private readonly int productId;
        private HidStream stream;

        protected HidPort(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        /// <summary>Handles one input report: its ID and its payload.</summary>
        protected abstract void OnReport(byte reportID, byte[] payload);

        public HID_RETURN OpenDevice()
        {
            HidDevice device = HidPort.Devices.GetHidDeviceOrNull(vendorId, productId, null, null);
            if (device == null)
                return HID_RETURN.NO_DEVICE_CONNECTED;
            HidStream s;
            if (!device.TryOpen(out s))
                return HID_RETURN.DEVICE_NOT_OPENED;
            s.ReadTimeout = Timeout.Infinite;
            stream = s;
            data.isHidConnected = true;
            if (DeviceConnected != null)
                DeviceConnected(this, EventArgs.Empty);
            new Thread(() => readReports(s)) { IsBackground = true }.Start();
            return HID_RETURN.SUCCESS;
        }

        /// <summary>Closes the receiver without raising DeviceRemoved.</summary>
        public void CloseDevice()
        {
            HidStream s = stream;
            stream = null;
            data.isHidConnected = false;
            if (s != null)
                s.Close();
        }

        private void readReports(HidStream s)
        {
            byte[] buffer = new byte[s.Device.GetMaxInputReportLength()];
            while (true)
            {
                int n;
                try
                {
                    n = s.Read(buffer, 0, buffer.Length);
                }
                catch
                {
                    // Closed by CloseDevice, or the receiver is gone.
                    if (stream != s)
                        return;
                    stream = null;
                    data.isHidConnected = false;
                    s.Close();
                    if (DeviceRemoved != null)
                        DeviceRemoved(this, EventArgs.Empty);
                    return;
                }
                if (n < 1)
                    continue;
                byte[] payload = new byte[n - 1];
                Array.Copy(buffer, 1, payload, 0, n - 1);
                OnReport(buffer[0], payload);
            }
        }

        /// <summary>Writes the report ID then the payload, padded to the output report length.</summary>
        protected HID_RETURN WriteReport(byte reportID, byte[] payload)
        {
            HidStream s = stream;
            if (s == null)
                return HID_RETURN.DEVICE_NOT_OPENED;
            byte[] report = new byte[s.Device.GetMaxOutputReportLength()];
            report[0] = reportID;
            Array.Copy(payload, 0, report, 1, Math.Min(payload.Length, report.Length - 1));
            try
            {
                s.Write(report);
            }
            catch
            {
                return HID_RETURN.WRITE_FAILED;
            }
            return HID_RETURN.SUCCESS;
        }
    }

    /// <summary>A receiver whose reports travel as ReportYY.</summary>
    public abstract class HidPortYY<TData> : HidPort<TData> where TData : HidData, new()
    {
        public delegate void DelegateDataReceived(object sender, ReportYY e);
        public event DelegateDataReceived DataReceived;

        protected HidPortYY(int vendorId, int productId) : base(vendorId, productId) { }

        protected override void OnReport(byte reportID, byte[] payload)
        {
            if (DataReceived != null)
                DataReceived(this, new ReportYY(reportID, payload));
        }

        public HID_RETURN Write(ReportYY report)
        {
            return WriteReport(report.reportID, report.reportBuff);
        }
    }

    /// <summary>The voting and scoring base station.</summary>
    public class HidBL : HidPortYY<HidBLData>
    {
        public const int VENDOR_ID = 0x1234, PRODUCT_ID = 0x0B01;

        public HidBL() : base(VENDOR_ID, PRODUCT_ID) { }
    }

    /// <summary>The small score displays.</summary>
    public class HidSmallMonitor : HidPortYY<HidSmallMonitorData>
    {
        public const int VENDOR_ID = 0x1234, PRODUCT_ID = 0x0B03;

        public HidSmallMonitor() : base(VENDOR_ID, PRODUCT_ID) { }
    }

    /// <summary>
    /// The buzzer base station with its LED main screen and remote control. Its input payload
    /// holds the station report in bytes 0-9, the time in 10-11 and a remote key in 12.
    /// </summary>
    public class HidRace : HidPort<HidRaceData>
    {
        public const int VENDOR_ID = 0x1234, PRODUCT_ID = 0x0B02;

        public delegate void DelegateDataReceived(object sender, ReportBS e);
        public delegate void DelegateRemoteControl(object sender, ReportRtCtrl e);
        public event DelegateDataReceived DataReceived;
        public event DelegateRemoteControl EventRemoteCtrl;

        public HidRace() : base(VENDOR_ID, PRODUCT_ID)
        {
            resetZuAll();
        }

        /// <summary>Starts a new round: every group's state "00", no arrivals.</summary>
        public void resetZuAll()
        {
            for (int i = 1; i < data.button.Length; i++) data.button[i] = "00";
            data.onBoard.Clear();
        }

        protected override void OnReport(byte reportID, byte[] payload)
        {
            if (payload[12] != 0)
            {
                if (EventRemoteCtrl != null)
                    EventRemoteCtrl(this, new ReportRtCtrl() { key = payload[12] });
                return;
            }
            if (DataReceived != null)
                DataReceived(this, new ReportBS() { data = hex(payload, 0, 10), time = hex(payload, 10, 2) });
        }

        private static string hex(byte[] bytes, int start, int count)
        {
            return BitConverter.ToString(bytes, start, count).Replace("-", " ");
        }

        /// <summary>Hex text, spaces out, padded with '0' to 16 digits: one 8-byte report.</summary>
        public HID_RETURN Write(string cmd)
        {
            string code = cmd.Replace(" ", "").PadRight(16, '0');
            byte[] buffer = new byte[8];
            for (int i = 0; i < 8; i++)
                buffer[i] = byte.Parse(code.Substring(i * 2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            return WriteReport(0, buffer);
        }
    }
}
