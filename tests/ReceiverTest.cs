using System;
using System.Threading;
using ELREVEL.Stubs;
using Xunit;

// The device-list setting is shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ELREVEL.Tests
{
    /// <summary>Each test gets its own stand-in device list, set as the HID layer's.</summary>
    public abstract class ReceiverTest
    {
        protected readonly StubDeviceList list = new StubDeviceList();

        protected ReceiverTest()
        {
            HidPort.Devices = list;
        }

        /// <summary>Waits up to 5 s, longer than one auto-connect cycle.</summary>
        protected static void waitFor(Func<bool> condition)
        {
            for (int i = 0; i < 250 && !condition(); i++) Thread.Sleep(20);
            Assert.True(condition());
        }

        /// <summary>Bytes 1-8 of each output report, as "41 41 02 00 00 00 00 00".</summary>
        protected static string[] sent(StubHidDevice device)
        {
            return device.Written.ConvertAll(r => BitConverter.ToString(r, 1, 8).Replace("-", " ")).ToArray();
        }

        /// <summary>Unplugs the device, plugs it back, and checks the interface's events and state.</summary>
        protected void unplugAndPlugBack(StubHidDevice device, Func<bool> isOnline, Func<bool> removed, Func<bool> inserted)
        {
            list.Unplug(device);
            waitFor(removed);
            Assert.False(isOnline());
            list.Plug(device);
            waitFor(inserted);
            Assert.True(isOnline());
        }
    }
}
