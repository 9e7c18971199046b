/*
 * Tests the small-monitor HID interface against a stub device plugged into a fresh device list
 * with the monitor's vendor and product IDs. Each test opens the interface and waits until it is
 * online. The tests check reconnection after unplugging, the bytes written for text and hex
 * commands, input reports raised as events, and that a disposed interface writes nothing.
 */
using ELREVEL.Stubs;
using Xunit;

namespace ELREVEL.Tests
{
    public class HIDInterfaceSmallMonitorTests : ReceiverTest
    {
        private readonly StubHidDevice device;

        public HIDInterfaceSmallMonitorTests()
        {
            device = list.Plug(new StubHidDevice(HidSmallMonitor.VENDOR_ID, HidSmallMonitor.PRODUCT_ID));
        }

        private HIDInterfaceSmallMonitor connect()
        {
            var monitor = new HIDInterfaceSmallMonitor();
            // Polls for up to 5 s, so a test fails here if auto-connect never finds the stub.
            waitFor(monitor.isOnline);
            return monitor;
        }

        [Fact]
        public void reopens_the_receiver_after_it_is_plugged_back()
        {
            using (var monitor = connect())
            {
                // The event handlers set these flags, and the helper polls them through the
                // lambdas.
                bool removed = false, inserted = false;
                monitor.eventUsbRemoved += (o, e) => removed = true;
                monitor.eventUsbInserted += (o, e) => inserted = true;
                unplugAndPlugBack(device, monitor.isOnline, () => removed, () => inserted);
            }
        }

        [Fact]
        public void commands_become_8_byte_reports()
        {
            using (var monitor = connect())
            {
                monitor.send("分数确认");
                monitor.send("组成绩设定 12 123");
                monitor.send("多组红色闪烁 1 9 32");
                monitor.send("组对码 5");
                monitor.send("分屏颜色 红色");
                monitor.send("分屏颜色模式 单色");
                monitor.send("分屏颜色 红色");
                monitor.send("4e 53 02");
                // There are eight sends but seven expected reports, and the same colour command
                // yields 53 43 01 00 before the mode command but 53 43 00 01 after it. The hex
                // command "4e 53 02" is padded with zeros to eight bytes.
                Assert.Equal(new[] {
                    "51 52 00 00 00 00 00 00",
                    "51 53 0C 12 30 00 00 00",
                    "57 47 80 00 01 01 00 00",
                    "44 4D 05 00 00 00 00 00",
                    "53 43 01 00 00 00 00 00",
                    "53 43 00 01 00 00 00 00",
                    "4E 53 02 00 00 00 00 00" }, sent(device));
            }
        }

        [Fact]
        public void reports_from_the_display_reach_the_host()
        {
            using (var monitor = connect())
            {
                ReportYY report = null;
                monitor.eventDataReceived += (o, e) => report = e;
                // The stub injects an input report, and only its first three bytes are compared.
                device.Report(0x51, 0x52, 0x07);
                waitFor(() => report != null);
                Assert.Equal(new byte[] { 0x51, 0x52, 0x07 }, new[] { report.reportBuff[0], report.reportBuff[1], report.reportBuff[2] });
            }
        }

        [Fact]
        public void dispose_closes_the_receiver()
        {
            var monitor = connect();
            monitor.Dispose();
            monitor.send("分数确认");
            Assert.Empty(device.Written);
        }
    }
}
