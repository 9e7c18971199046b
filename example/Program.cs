using System;
using System.Threading;
using ELREVEL;
using ELREVEL.Stubs;

/// <summary>
/// Drives the three receivers as a quiz host program would, against the stand-in receivers.
/// </summary>
class Program
{
    static void Main()
    {
        var receivers = new StubDeviceList();
        HidPort.Devices = receivers;
        var station = receivers.Plug(new StubHidDevice(HidRace.VENDOR_ID, HidRace.PRODUCT_ID));
        var baseStation = receivers.Plug(new StubHidDevice(HidBL.VENDOR_ID, HidBL.PRODUCT_ID));
        var display = receivers.Plug(new StubHidDevice(HidSmallMonitor.VENDOR_ID, HidSmallMonitor.PRODUCT_ID));

        // The base station answers each buffer read (41 41 n) with packet n: handset 1 chose A and C, handset 2 chose B.
        baseStation.Answer = r =>
        {
            if (r[1] == 0x41 && r[2] == 0x41) baseStation.Report(r[3], (byte)(r[3] == 1 ? 0x05 : 0), (byte)(r[3] == 1 ? 0x02 : 0));
        };

        using (var race = new HIDInterfaceRace())
        using (var bl = new HIDInterfaceBL())
        using (var monitor = new HIDInterfaceSmallMonitor())
        {
            race.eventDataReceivedRED += (o, e) => Console.WriteLine("RED: group " + e.zuId + ", time " + e.time);
            while (!race.isOnline() || !bl.isOnline() || !monitor.isOnline()) Thread.Sleep(50);

            race.send("复位");
            // The buzzer station reports group 3 pressed, then groups 3 and 10 (time bytes 0A B7).
            station.Report(0, 0, 0x03, 0, 0, 0, 0, 0, 0, 0, 0x0A, 0xB7);
            station.Report(0, 0x0C, 0x03, 0, 0, 0, 0, 0, 0, 0, 0x0A, 0xB7);
            Thread.Sleep(300);
            Console.WriteLine("getAllRedZu: " + race.getAllRedZu());

            bl.send("共答题单选");
            string[] votes = bl.queryResultsABCD();
            Console.WriteLine("handset 1: " + votes[0] + "; handset 2: " + votes[1] + "; handset 3: " + votes[2]);

            monitor.send("组成绩设定 1 95");
            byte[] report = display.Written[0];
            Console.WriteLine("display received: " + BitConverter.ToString(report, 1, 8).Replace("-", " "));
        }
    }
}
