// Stand-in receivers: a plain stand-in for the quiz system's USB HID receivers, which these
// machines lack. Not the devices' behaviour: a HidSharp device list whose devices record each
// output report, deliver the input reports their user hands them, may answer an output report
// through their user's callback, and can be unplugged and plugged back.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using HidSharp;

namespace ELREVEL.Stubs
{
    /// <summary>A HidSharp device list holding the stand-in receivers that are plugged in.</summary>
    public class StubDeviceList : DeviceList
    {
        private readonly List<StubHidDevice> plugged = new List<StubHidDevice>();

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (plugged) return plugged.ToArray();
        }

        public override bool AreDriversBeingInstalled
        {
            get { return false; }
        }

        public StubHidDevice Plug(StubHidDevice device)
        {
            lock (plugged) plugged.Add(device);
            return device;
        }

        /// <summary>The device leaves the list, and reads and writes on its open streams fail.</summary>
        public void Unplug(StubHidDevice device)
        {
            lock (plugged) plugged.Remove(device);
            device.Unplugged();
        }
    }

    /// <summary>A stand-in receiver with 64-byte reports behind a report ID byte.</summary>
    public class StubHidDevice : HidDevice
    {
        public const int REPORT_LENGTH = 65;

        private readonly int vendorId, productId;
        private readonly List<StubHidStream> streams = new List<StubHidStream>();
        private readonly List<byte[]> written = new List<byte[]>();
        internal readonly BlockingCollection<byte[]> input = new BlockingCollection<byte[]>();

        /// <summary>Called with each output report written to the device, to answer it by Report.</summary>
        public Action<byte[]> Answer;

        public StubHidDevice(int vendorId, int productId)
        {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        /// <summary>The output reports written so far, report ID first.</summary>
        public List<byte[]> Written
        {
            get { lock (written) return new List<byte[]>(written); }
        }

        /// <summary>Delivers an input report with report ID 0 and this payload.</summary>
        public void Report(params byte[] payload)
        {
            byte[] report = new byte[REPORT_LENGTH];
            Array.Copy(payload, 0, report, 1, payload.Length);
            input.Add(report);
        }

        internal void Record(byte[] report)
        {
            lock (written) written.Add(report);
            if (Answer != null) Answer(report);
        }

        internal void Unplugged()
        {
            lock (streams)
            {
                foreach (StubHidStream s in streams) s.Close();
                streams.Clear();
            }
        }

        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig)
        {
            var s = new StubHidStream(this);
            lock (streams) streams.Add(s);
            return s;
        }

        public override string GetFileSystemName() { return DevicePath; }
        public override int GetMaxFeatureReportLength() { return 0; }
        public override int GetMaxInputReportLength() { return REPORT_LENGTH; }
        public override int GetMaxOutputReportLength() { return REPORT_LENGTH; }
        public override string DevicePath { get { return "stub/" + vendorId.ToString("X4") + "/" + productId.ToString("X4"); } }
        public override int VendorID { get { return vendorId; } }
        public override int ProductID { get { return productId; } }
        public override int ReleaseNumberBcd { get { return 0; } }
    }

    /// <summary>An open stand-in receiver: reads block until a report comes or the stream closes.</summary>
    public class StubHidStream : HidStream
    {
        private readonly StubHidDevice device;
        private readonly CancellationTokenSource closed = new CancellationTokenSource();

        public StubHidStream(StubHidDevice device) : base(device)
        {
            this.device = device;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            byte[] report;
            try
            {
                report = device.input.Take(closed.Token);
            }
            catch (OperationCanceledException)
            {
                throw new IOException("The stand-in receiver is closed or unplugged.");
            }
            int n = Math.Min(count, report.Length);
            Array.Copy(report, 0, buffer, offset, n);
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (closed.IsCancellationRequested)
                throw new IOException("The stand-in receiver is closed or unplugged.");
            byte[] report = new byte[count];
            Array.Copy(buffer, offset, report, 0, count);
            device.Record(report);
        }

        protected override void Dispose(bool disposing)
        {
            closed.Cancel();
            base.Dispose(disposing);
        }

        public override void GetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override void SetFeature(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override int ReadTimeout { get; set; }
        public override int WriteTimeout { get; set; }
    }
}
