/*
 * Drives MsrdpUsbPanel.Render with a fixed five-device status. It checks the visible rows, the
 * button texts and enabled states, the summary text, and the events that clicks raise.
 */
using System;
using System.Linq;
using Garrovio.Spice.Models;
using Xunit;
using static Garrovio.Tests.TestSupport;

namespace Garrovio.Tests
{
    public class MsrdpUsbPanelTests
    {
        /// <summary>
        /// Only spiceConnected and availableChannels vary: every status has 2 channels, 5 devices
        /// and 2 connected, including the mouse 1-1, which the panel leaves out.
        /// </summary>
        private static SpiceUsbredirStatus Status(bool spiceConnected, int availableChannels) =>
            new SpiceUsbredirStatus(spiceConnected, "spice://localhost:5900", 5, 2, 2, availableChannels, new[]
            {
                new UsbDeviceInfo("1-1", 0x046d, 0xc077, "USB Optical Mouse", true),
                new UsbDeviceInfo("1-5", 0x1234, 0x0001, "", false),
                new UsbDeviceInfo("1-2", 0x0781, 0x5567, "SanDisk Cruzer", true),
                new UsbDeviceInfo("1-3", 0x1050, 0x0407, "Yubico YubiKey", false),
                new UsbDeviceInfo("1-4", 0x04f9, 0x0042, "brother printer", false)
            });

        [Fact]
        public void RenderListsRedirectableDevicesAndRaisesTheirRequests()
        {
            var panel = new MsrdpUsbPanel();
            UsbDeviceToggleRequestedEventArgs? toggle = null;
            panel.DeviceToggleRequested += (_, e) => toggle = e;

            // No free channel: Connect is disabled, Disconnect is not; the busy row has no action.
            panel.Render(Status(true, 0), string.Empty, true, new[] { "1-3" });
            var rows = Rows(panel);
            // Rows are sorted by name ignoring case (brother before SanDisk), and 1-5, which has
            // an empty description, is listed under its id.
            Assert.Equal(new[] { "1-5", "brother printer", "SanDisk Cruzer", "Yubico YubiKey" }, rows.Select(r => r.Name));
            Assert.Equal(new[] { "连接", "连接", "断开", "..." }, rows.Select(r => r.Button!.Text));
            Assert.Equal(new[] { false, false, true, false }, rows.Select(r => r.Button!.Enabled));
            // The connected count covers only listed rows: the status reports 2, but the hidden
            // mouse is dropped, giving 1/4. Channels read available/max.
            Assert.Equal("通道 0/2  已连接 1/4", Summary(panel).Text);

            rows[2].Button!.PerformClick();
            Assert.Equal(("1-2", false), (toggle!.DeviceId, toggle.Connect));

            // Each Render rebuilds the rows, so the earlier button is disposed and rows must be
            // fetched again. With one free channel and no busy ids, row 1, the printer 1-4, can
            // connect.
            panel.Render(Status(true, 1), string.Empty, true, null);
            Assert.True(rows[2].Button!.IsDisposed);
            Rows(panel)[1].Button!.PerformClick();
            Assert.Equal(("1-4", true), (toggle.DeviceId, toggle.Connect));

            // Without a live session Connect stays disabled even with a free channel.
            panel.Render(Status(false, 1), "USB device connect failed", true, null);
            Assert.False(Rows(panel)[1].Button!.Enabled);
            Assert.Equal("USB device connect failed", Summary(panel).Text);
        }

        [Fact]
        public void RenderShowsNotConfiguredAndRefreshRaisesItsRequest()
        {
            var panel = new MsrdpUsbPanel();
            var refreshed = 0;
            panel.RefreshRequested += (_, _) => refreshed++;

            // With isConfigured false the list holds a single message row and refresh is disabled,
            // even though the status itself looks connected.
            panel.Render(Status(true, 2), string.Empty, false, null);
            Assert.Equal("SPICE USB 未配置", Summary(panel).Text);
            Assert.Equal(("未配置 SPICE USB 连接", (System.Windows.Forms.Button?)null), Rows(panel).Single());
            Assert.False(RefreshButton(panel).Enabled);

            panel.Render(Status(true, 2), string.Empty, true, null);
            RefreshButton(panel).PerformClick();
            Assert.Equal(1, refreshed);
        }
    }
}
