using System;
using ELREVEL.Stubs;
using Xunit;

namespace ELREVEL.Tests
{
    public class HIDInterfaceBLTests : ReceiverTest
    {
        private readonly StubHidDevice device;

        public HIDInterfaceBLTests()
        {
            device = list.Plug(new StubHidDevice(HidBL.VENDOR_ID, HidBL.PRODUCT_ID));
        }

        /// <summary>
        /// Waits for isOnline before returning, because a write made before the receiver opens is
        /// not sent (WriteReport gives DEVICE_NOT_OPENED).
        /// </summary>
        private HIDInterfaceBL connect()
        {
            var bl = new HIDInterfaceBL();
            waitFor(bl.isOnline);
            return bl;
        }

        /// <summary>Answers a read of buffer n (41 41 n) or of score packet n (41 43 n) with packet n.</summary>
        private void answer(Func<byte, byte[]> packet)
        {
            // r is the written report with its report ID at r[0], so the command bytes start at
            // r[1]. A null packet leaves that read unanswered. packet is called twice, so it must
            // give the same result each time.
            device.Answer = r =>
            {
                if (r[1] == 0x41 && (r[2] == 0x41 || r[2] == 0x43) && packet(r[3]) != null)
                    device.Report(packet(r[3]));
            };
        }

        [Fact]
        public void reopens_the_receiver_after_it_is_plugged_back()
        {
            using (var bl = connect())
            {
                // The flags are set by the host's events and handed over as lambdas so that
                // unplugAndPlugBack can poll them.
                bool removed = false, inserted = false;
                bl.eventUsbRemoved += (o, e) => removed = true;
                bl.eventUsbInserted += (o, e) => inserted = true;
                unplugAndPlugBack(device, bl.isOnline, () => removed, () => inserted);
            }
        }

        [Fact]
        public void commands_become_8_byte_reports()
        {
            using (var bl = connect())
            {
                bl.send("读BUFF2");
                bl.send("组对码 123 45");
                bl.send("设备设定 关 10 常灭");
                bl.send("设备关机 开 1 常亮");
                bl.send("共答题多选");
                bl.send("41 43 01");
                bl.send("未知命令 1");
                // Seven sends give six expected reports, so the unknown command must write
                // nothing. Each command is padded to 8 bytes, and the number 10 in the device
                // setting is written as 0A.
                Assert.Equal(new[] {
                    "41 41 02 00 00 00 00 00",
                    "44 4D 12 34 50 00 00 00",
                    "53 54 02 00 0A 03 00 00",
                    "53 54 01 03 01 02 00 00",
                    "42 4A 48 02 00 00 00 00",
                    "41 43 01 00 00 00 00 00" }, sent(device));
            }
        }

        [Fact]
        public void only_status_reports_reach_the_host()
        {
            using (var bl = connect())
            {
                var received = new System.Collections.Concurrent.ConcurrentQueue<ReportYY>();
                bl.eventDataReceived += (o, e) => received.Enqueue(e);
                device.Report(0x01, 0x05, 0x07);
                device.Report(0xDC, 0xDC, 0xDC, 0xDC, 0xDC, 0xDC, 0xDC, 0xDC);
                // One reader thread takes the reports in order, so by the time the 0xDC report
                // arrives, the 01 05 07 report has already been handled and dropped.
                waitFor(() => received.Count > 0);
                Assert.Equal(0xDC, Assert.Single(received).reportBuff[0]);
            }
        }

        [Fact]
        public void votes_come_back_as_letters()
        {
            // Packet 1 sets handset 1's byte to 0x05, which the test expects to read as "A,C".
            // Byte 14 of packet 4 is 0x80, which it expects as "H" for handset 200.
            answer(n =>
            {
                var p = new byte[64];
                p[0] = n;
                if (n == 1) p[1] = 0x05;
                if (n == 4) p[14] = 0x80;
                return p;
            });
            using (var bl = connect())
            {
                bl.send("共答题单选");
                string[] votes = bl.queryResultsABCD();
                Assert.Equal("A,C", votes[0]);
                Assert.Equal("", votes[1]);
                Assert.Equal("H", votes[199]);
            }
        }

        [Fact]
        public void scores_come_back_for_42_handsets()
        {
            // The expected values put packet 2's first score at index 25, and read 7 then 5 as
            // "7.05" and 9 then 50 as "9.50".
            answer(n => n == 1 ? new byte[] { 1, 7, 5, 0, 0 } : new byte[] { 2, 9, 50 });
            using (var bl = connect())
            {
                bl.send("全部打分");
                string[] scores = bl.queryResultsScores();
                Assert.Equal("7.05", scores[0]);
                Assert.Equal("", scores[1]);
                Assert.Equal("9.50", scores[25]);
            }
        }

        [Fact]
        public void dispose_closes_the_receiver()
        {
            var bl = connect();
            bl.Dispose();
            // After Dispose, a send must neither write a report nor bring the receiver back
            // online.
            bl.send("读BUFF2");
            Assert.False(bl.isOnline());
            Assert.Empty(device.Written);
        }

        [Fact]
        public void packets_decode_by_the_last_mode_and_only_BUFF1_clears_the_results()
        {
            answer(n => n == 1 ? new byte[] { 1, 7, 5 } : null);
            using (var bl = connect())
            {
                // No mode has been chosen yet, so the test expects packet 1 to decode to nothing
                // even though it would score 7.05.
                Assert.Equal("", bl.queryResultsScores()[0]);
                bl.send("全部打分");
                Assert.Equal("7.05", bl.queryResultsScores()[0]);
                bl.send("共答题多选");
                string[] votes = bl.queryResultsABCD();
                // The same packet 1 bytes read as multiple choice: 7 gives A,B,C and 5 gives A,C.
                Assert.Equal("A,B,C", votes[0]);
                Assert.Equal("A,C", votes[1]);

                answer(n => n == 2 ? new byte[] { 2, 0x02 } : null);
                bl.send("读BUFF2");
                // The array returned earlier keeps its values after later reads.
                Assert.Equal("A,B,C", votes[0]);
                votes = bl.queryResultsABCD();
                // Only packet 2 is answered now, so handset 1 comes back empty and the 0x02 byte
                // shows as B at index 62.
                Assert.Equal("", votes[0]);
                Assert.Equal("B", votes[62]);
            }
        }
    }
}
