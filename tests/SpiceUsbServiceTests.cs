/*
 * Exercises SpiceUsbService end to end against a native library whose devices and channel count
 * come from UseDevices. The tests cover connecting by URI or by .vv file, bad and missing
 * settings, and channel limits. They also cover replacing a dropped session, which devices
 * auto-connect picks, and status updates that arrive without a call.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static Garrovio.Tests.TestSupport;

namespace Garrovio.Tests
{
    /// <summary>
    /// Runs the service as the program does, over the stand-in native library in stubs/. The
    /// tests wait on its tasks instead of awaiting them: with no synchronization context, an
    /// await would go on inside the service's worker thread.
    /// </summary>
    public class SpiceUsbServiceTests
    {
        /// <summary>
        /// Ids the current snapshot marks as redirected, in snapshot order.
        /// </summary>
        private static string[] ConnectedIds(SpiceUsbService service) =>
            service.CurrentStatus.Devices.Where(d => d.IsConnected).Select(d => d.Id).ToArray();

        [Fact]
        public void InitializeConnectsFromUriAndFromVvFile()
        {
            UseDevices(2, "1-2 0781:5567 SanDisk Cruzer", "2-1 04f9:0042 Brother Printer");
            var vvFile = Path.GetTempFileName();
            File.WriteAllText(vvFile, "[virt-viewer]\ntype=spice\nhost=localhost\nport=5900\n");

            // Each pass sets only one source and builds a new service, so the second pass cannot
            // reuse the first pass's session.
            foreach (var (url, vv) in new[] { ("spice://localhost:5900", ""), ("", vvFile) })
            {
                Configure(url, vv);
                using var service = new SpiceUsbService();
                service.InitializeAsync().Wait();
                Assert.True(service.IsConnected);
                Assert.Equal(new[] { "1-2", "2-1" }, service.CurrentStatus.Devices.Select(d => d.Id));
            }
        }

        [Fact]
        public void InitializeReportsABadUriAndStaysIdleWithoutASetting()
        {
            UseDevices(2, "1-2 0781:5567 SanDisk Cruzer");
            Configure("localhost:5900", "");
            using (var service = new SpiceUsbService())
            {
                service.InitializeAsync().Wait();
                Assert.False(service.IsConnected);
                Assert.Contains("Invalid SPICE URI 'localhost:5900'", service.LastErrorMessage);
            }

            // With neither source set the service is not configured. It still raises StatusChanged
            // once, and a device request returns false.
            Configure("", "");
            using (var service = new SpiceUsbService())
            {
                var notified = 0;
                service.StatusChanged += (_, _) => notified++;
                service.InitializeAsync().Wait();
                Assert.False(service.IsConfigured);
                Assert.Equal(1, notified);
                Assert.False(service.IsConnected);
                Assert.False(service.ConnectDeviceAsync("1-2").Result);
            }
        }

        [Fact]
        public void ConnectAndDisconnectDevicesWithinTheChannelsAndAfterASessionDrops()
        {
            // With one channel, redirecting 2-1 uses it up, so connecting 1-2 must fail with a
            // channel error.
            UseDevices(1, "1-2 0781:5567 SanDisk Cruzer", "2-1 04f9:0042 Brother Printer");
            Configure("spice://localhost:5900", "");
            using var service = new SpiceUsbService();
            service.InitializeAsync().Wait();

            Assert.True(service.ConnectDeviceAsync("2-1").Result);
            Assert.Equal(new[] { "2-1" }, ConnectedIds(service));
            Assert.Equal(0, service.CurrentStatus.UsbAvailableChannels);

            Assert.False(service.ConnectDeviceAsync("1-2").Result);
            Assert.Contains("No free USB redirection channel", service.LastErrorMessage);
            // A refresh resets LastErrorMessage to the empty string, not null.
            service.RefreshStatusAsync().Wait();
            Assert.Equal(string.Empty, service.LastErrorMessage);

            // Disconnecting frees the channel again. A second disconnect of the same id fails
            // because it is no longer redirected.
            Assert.True(service.DisconnectDeviceAsync("2-1").Result);
            Assert.Empty(ConnectedIds(service));
            Assert.Equal(1, service.CurrentStatus.UsbAvailableChannels);
            Assert.False(service.DisconnectDeviceAsync("2-1").Result);

            // A dropped session is replaced on the next request.
            Environment.SetEnvironmentVariable("SPICE_USBREDIR_DROP", "1");
            // Setting SPICE_USBREDIR_DROP ends the native session, and WaitUntil polls until the
            // service reports it is disconnected.
            WaitUntil(() => !service.IsConnected);
            Environment.SetEnvironmentVariable("SPICE_USBREDIR_DROP", null);
            // The connect succeeds, so the request must have opened a new session that has a free
            // channel.
            Assert.True(service.ConnectDeviceAsync("1-2").Result);
        }

        [Fact]
        public void AutoConnectSkipsKeyboardsAndMiceAndConnectsByNameWhileChannelsAreFree()
        {
            // Expected 1-4 then 1-5: the mouse and keyboard are skipped, the rest go in name order
            // ignoring case (alpha, Beta, Zeta), and both channels are used before Zeta Disk.
            UseDevices(2,
                "1-1 046d:c077 USB Optical Mouse",
                "1-2 046d:c31c USB Keyboard",
                "1-3 0781:5567 Zeta Disk",
                "1-4 046d:0825 alpha Camera",
                "1-5 04f9:0042 Beta Printer");
            Configure("spice://localhost:5900", "");
            using var service = new SpiceUsbService();
            service.InitializeAsync().Wait();

            service.AutoConnectDevicesAsync().Wait();
            Assert.Equal(new[] { "1-4", "1-5" }, ConnectedIds(service));
        }

        [Fact]
        public void APluggedDeviceReachesTheStatusWithoutACall()
        {
            var devicesFile = UseDevices(2, "1-2 0781:5567 SanDisk Cruzer");
            Configure("spice://localhost:5900", "");
            using var service = new SpiceUsbService();
            service.InitializeAsync().Wait();
            // The handler is attached after InitializeAsync, so only updates that come later can
            // set notified.
            var notified = false;
            service.StatusChanged += (_, _) => notified = true;

            // No service method is called. The new device reaches both CurrentStatus and
            // StatusChanged through the service's own polling.
            File.AppendAllText(devicesFile, "3-4 0bda:8153 Realtek USB GbE Adapter\n");
            WaitUntil(() => service.CurrentStatus.Devices.Any(d => d.Id == "3-4"));
            Assert.True(notified);
        }
    }
}
