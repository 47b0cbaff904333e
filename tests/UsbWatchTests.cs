/*
 * Tests USBDeviceController by having UsbHostStandIn plug and unplug devices, then waiting on
 * AutoResetEvents set by the connected and disconnected handlers. Each test gets a new controller.
 * It is started in the constructor after the handlers are attached, and stopped in Dispose, which
 * xUnit calls after each test.
 */
using System;
using System.Threading;
using mt1_library;
using Soltaria.Stubs;
using Xunit;

namespace Soltaria.Tests
{
    /// <summary>
    /// USBDeviceController reading the registry entries that the USB host stand-in writes.
    /// </summary>
    public class UsbWatchTests : IDisposable
    {
        private readonly UsbHostStandIn _usbHost = new UsbHostStandIn();
        private readonly USBDeviceController _controller = new USBDeviceController();
        private readonly AutoResetEvent _connected = new AutoResetEvent(false);
        private readonly AutoResetEvent _disconnected = new AutoResetEvent(false);
        private FirmwareDevice _device;

        public UsbWatchTests()
        {
            // Any leftover device is cleared before Start, so a stale entry cannot raise a
            // connected event early.
            _usbHost.Unplug();
            // The handlers are attached before Start, so any event the controller raises once
            // running reaches them.
            _controller.USBConnectedEvent += (s, e) => { _device = e.Device; _connected.Set(); };
            _controller.USBDisconnectedEvent += (s, e) => _disconnected.Set();
            _controller.Start();
        }

        public void Dispose()
        {
            _controller.Stop();
            // Unplugging after Stop leaves no device behind for the next test's constructor.
            _usbHost.Unplug();
        }

        [Fact]
        public void PluggingAndUnpluggingAnMt1RaisesConnectedAndDisconnectedToEverySubscriber()
        {
            var secondConnected = new AutoResetEvent(false);
            var secondDisconnected = new AutoResetEvent(false);
            _controller.USBConnectedEvent += (s, e) => secondConnected.Set();
            _controller.USBDisconnectedEvent += (s, e) => secondDisconnected.Set();

            _usbHost.Plug(DeviceType.MT1, "COM7");

            // WaitAll needs the events of both subscribers, so a connected event delivered only to
            // the first handler fails the test.
            Assert.True(WaitHandle.WaitAll(new WaitHandle[] { _connected, secondConnected }, TimeSpan.FromSeconds(5)));
            Assert.Equal(DeviceType.MT1, _device.Type);
            Assert.Equal("COM7", _device.COMPort);
            Assert.True(_device.IsConnected());

            _usbHost.Unplug();

            Assert.True(WaitHandle.WaitAll(new WaitHandle[] { _disconnected, secondDisconnected }, TimeSpan.FromSeconds(5)));
            // The FirmwareDevice received on connect reports itself disconnected once it is
            // unplugged.
            Assert.False(_device.IsConnected());
        }

        [Fact]
        public void Ted2UsbIdGivesTed2()
        {
            _usbHost.Plug(DeviceType.TED2, "COM12");

            Assert.True(_connected.WaitOne(TimeSpan.FromSeconds(5)));
            Assert.Equal(DeviceType.TED2, _device.Type);
            Assert.Equal("COM12", _device.COMPort);
        }
    }
}
