/*
 * Hosts the USB panel as the main window and joins it to one SpiceUsbService. Panel requests
 * become service calls, and service status changes trigger a re-render on the UI thread. On first
 * show the service connects and then auto-connects devices. Closing the window disposes the
 * service.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Garrovio
{
    /// <summary>
    /// The program's window: hosts the USB panel and joins its requests to one SpiceUsbService.
    /// </summary>
    public sealed class UsbRedirectionForm : Form
    {
        private readonly MsrdpUsbPanel _panel = new MsrdpUsbPanel { Dock = DockStyle.Fill };
        private readonly SpiceUsbService _service = new SpiceUsbService();
        // Only touched on the UI thread.
        private readonly HashSet<string> _busyDeviceIds = new HashSet<string>();

        public UsbRedirectionForm()
        {
            Text = "USB 设备";
            ClientSize = _panel.Size;
            Controls.Add(_panel);

            // StatusChanged is raised on the worker thread, so rendering is marshalled to the UI thread.
            _service.StatusChanged += (_, _) => BeginInvoke(new Action(RenderPanel));
            _panel.RefreshRequested += async (_, _) => await _service.RefreshStatusAsync();
            _panel.DeviceToggleRequested += OnDeviceToggleRequested;
            _panel.CloseRequested += (_, _) => Close();
            // Auto-connect starts only after InitializeAsync completes, so it works on the session
            // that initialization set up.
            Shown += async (_, _) =>
            {
                await _service.InitializeAsync();
                await _service.AutoConnectDevicesAsync();
            };

            // The panel shows the service's initial state before any StatusChanged arrives.
            RenderPanel();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _service.Dispose();
            base.OnFormClosed(e);
        }

        private void RenderPanel()
        {
            _panel.Render(_service.CurrentStatus, _service.LastErrorMessage, _service.IsConfigured, _busyDeviceIds);
        }

        /// <summary>
        /// An id stays in _busyDeviceIds while its request runs, so Render can mark that row busy.
        /// The awaits resume on the UI context, so the set is only changed on the UI thread.
        /// </summary>
        private async void OnDeviceToggleRequested(object sender, UsbDeviceToggleRequestedEventArgs e)
        {
            _busyDeviceIds.Add(e.DeviceId);
            RenderPanel();
            if (e.Connect)
                await _service.ConnectDeviceAsync(e.DeviceId);
            else
                await _service.DisconnectDeviceAsync(e.DeviceId);
            _busyDeviceIds.Remove(e.DeviceId);
            RenderPanel();
        }
    }
}
