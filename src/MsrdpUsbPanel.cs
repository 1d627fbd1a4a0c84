/*
 * Shows a dark overlay panel that lists the USB devices in a SPICE redirection status and raises
 * events for refresh, close and per-device connect or disconnect, leaving the actual work to
 * whoever handles them. The caller pushes state in through Render, which throws away every row via
 * ClearRows and rebuilds the list from the status it is given. Keyboards and mice are filtered out
 * by description keywords and then by a VID:PID set read from WMI, which is held in static fields
 * shared by every instance and reused for 30 seconds. All pixel sizes and fonts go through a DPI
 * factor read once in the constructor, and a Resize handler moves the right-aligned controls and
 * row widths to match.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Garrovio.Spice.Models;

namespace Garrovio
{
    /// <summary>
    /// Inline overlay panel that lists available SPICE USB devices and lets
    /// the user connect / disconnect each one.
    /// </summary>
    public sealed class MsrdpUsbPanel : UserControl
    {
        /// <summary>
        /// Child controls are created once in the constructor and kept for the panel's lifetime;
        /// only the rows inside _deviceListPanel are replaced on each Render.
        /// </summary>
        private readonly Label _titleLabel;
        private readonly Label _summaryLabel;
        private readonly Button _refreshButton;
        private readonly Button _closeButton;
        private readonly Panel _scrollHost;
        private readonly FlowLayoutPanel _deviceListPanel;

        /// <summary>
        /// Ratio of the screen's horizontal DPI to 96, fixed at construction, so a later DPI change
        /// on a different monitor is not picked up.
        /// </summary>
        private readonly float _dpiScale;

        /// <summary>
        /// The panel only raises these events; closing, refreshing and toggling devices are up to
        /// the subscriber, which is expected to call Render again with the new state.
        /// </summary>
        public event EventHandler CloseRequested;
        public event EventHandler RefreshRequested;
        public event EventHandler<UsbDeviceToggleRequestedEventArgs> DeviceToggleRequested;

        /// <summary>Screen-coordinate rectangle of the panel. Used for click-outside detection.</summary>
        public Rectangle PanelScreenBounds =>
            IsHandleCreated ? RectangleToScreen(ClientRectangle) : Rectangle.Empty;

        /// <summary>
        /// WS_EX_COMPOSITED makes Windows paint this window and all its descendants bottom-to-top
        /// through an off-screen buffer, which cuts flicker when many rows are rebuilt at once.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return cp;
            }
        }

        /// <summary>
        /// Scales a 96-DPI pixel value and truncates toward zero; at 120 DPI (scale 1.25), S(14) is
        /// 17.5 cut to 17.
        /// </summary>
        private int S(int v) => (int)(v * _dpiScale);
        private Size Sz(int w, int h) => new(S(w), S(h));
        /// <summary>
        /// Fonts use pixel units so their size follows the same scale as the layout; each call
        /// makes a new Font that its control must later release, which ClearRows does for rows.
        /// </summary>
        private Font SF(float basePixels, FontStyle style) =>
            new("Microsoft YaHei UI", basePixels * _dpiScale, style, GraphicsUnit.Pixel);
        private Font SF(string family, float basePixels, FontStyle style) =>
            new(family, basePixels * _dpiScale, style, GraphicsUnit.Pixel);

        /// <summary>
        /// Layout is done by hand in scaled pixels from the panel's own Width and Height, so Size
        /// must be set before the children that read them are built.
        /// </summary>
        public MsrdpUsbPanel()
        {
            SuspendLayout();

            DoubleBuffered = true;
            // Automatic form scaling is off because every size is already multiplied by _dpiScale;
            // leaving both on would scale twice.
            AutoScaleMode = AutoScaleMode.None;

            // A Graphics for the zero handle reads the desktop's DPI.
            using (var g = Graphics.FromHwnd(IntPtr.Zero))
            {
                _dpiScale = g.DpiX / 96f;
            }

            BackColor = Color.FromArgb(30, 30, 34);
            ForeColor = Color.FromArgb(220, 220, 220);
            // At scale 1 the panel is 560x320: refresh sits at x 466 to 516, close at 522 to 550,
            // and the list area at (10,58) is 540x252.
            Size = Sz(560, 320);
            BorderStyle = BorderStyle.None;

            _titleLabel = new Label
            {
                Text = "USB 设备",
                AutoSize = false,
                Font = SF(14, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                Location = new Point(S(14), S(10)),
                Size = Sz(100, 24)
            };

            _summaryLabel = new Label
            {
                AutoSize = false,
                Font = SF(12, FontStyle.Regular),
                ForeColor = Color.FromArgb(140, 140, 145),
                BackColor = Color.Transparent,
                Location = new Point(S(14), S(36)),
                Size = new Size(Width - S(28), S(16))
            };

            _refreshButton = new Button
            {
                Text = "刷新",
                Font = SF(12, FontStyle.Regular),
                Size = Sz(50, 24),
                Location = new Point(Width - S(94), S(10)),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(200, 200, 200),
                BackColor = Color.FromArgb(55, 55, 60),
                Cursor = Cursors.Hand,
                TabStop = false
            };
            _refreshButton.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 75);
            _refreshButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 70, 75);
            _refreshButton.Click += (_, _) => RefreshRequested?.Invoke(this, EventArgs.Empty);

            _closeButton = new Button
            {
                Text = "✕",
                Font = SF("Segoe UI", 13, FontStyle.Regular),
                Size = Sz(28, 24),
                Location = new Point(Width - S(38), S(10)),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.FromArgb(140, 140, 145),
                BackColor = Color.Transparent,
                TabStop = false,
                Cursor = Cursors.Hand
            };
            _closeButton.FlatAppearance.BorderSize = 0;
            _closeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(200, 50, 50);
            _closeButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(180, 40, 40);
            _closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);

            _scrollHost = new Panel
            {
                Location = new Point(S(10), S(58)),
                Size = new Size(Width - S(20), Height - S(68)),
                AutoScroll = true,
                BackColor = Color.FromArgb(38, 38, 42),
                BorderStyle = BorderStyle.None
            };

            // The list grows and shrinks with its rows inside an auto-scrolling host, so a long
            // device list scrolls instead of stretching the panel.
            _deviceListPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                WrapContents = false,
                FlowDirection = FlowDirection.TopDown,
                Margin = Padding.Empty,
                Padding = new Padding(S(4)),
                BackColor = Color.Transparent
            };
            _scrollHost.Controls.Add(_deviceListPanel);

            Controls.Add(_titleLabel);
            Controls.Add(_summaryLabel);
            Controls.Add(_refreshButton);
            Controls.Add(_closeButton);
            Controls.Add(_scrollHost);

            // Keep interactive elements anchored when the panel resizes
            Resize += (_, _) =>
            {
                _refreshButton.Location = new Point(Width - S(94), S(10));
                _closeButton.Location = new Point(Width - S(38), S(10));
                _summaryLabel.Size = new Size(Width - S(28), S(16));
                _scrollHost.Size = new Size(Width - S(20), Height - S(68));
                // Update device row widths after resize
                foreach (Control child in _deviceListPanel.Controls)
                    child.Width = _scrollHost.ClientSize.Width - S(16);
            };

            ResumeLayout(true);
        }

        /// <summary>
        /// busyDeviceIds holds ids with an operation in progress; their rows show a disabled "..."
        /// button. status is read only when isConfigured is true.
        /// </summary>
        public void Render(SpiceUsbredirStatus status, string errorMessage, bool isConfigured, ICollection<string> busyDeviceIds)
        {
            busyDeviceIds ??= new string[0];

            // With no SPICE USB setup, refresh is disabled and a single message row replaces the
            // list.
            if (!isConfigured)
            {
                _summaryLabel.Text = "SPICE USB 未配置";
                _refreshButton.Enabled = false;
                RenderEmpty("未配置 SPICE USB 连接");
                return;
            }

            _refreshButton.Enabled = true;

            // Rows are sorted by the shown name, falling back to Id when the description is blank,
            // ignoring case, so the order matches the labels the user reads.
            var orderedDevices = status.Devices
                .Where(d => !IsKeyboardOrMouse(d))
                .OrderBy(d => string.IsNullOrWhiteSpace(d.Description) ? d.Id : d.Description, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Counts and the summary cover only the filtered devices, so a hidden keyboard that is
            // connected is not counted.
            var connectedCount = orderedDevices.Count(d => d.IsConnected);
            // A non-blank errorMessage takes the summary line in place of the channel and
            // connection counts.
            _summaryLabel.Text = string.IsNullOrWhiteSpace(errorMessage)
                ? $"通道 {status.UsbAvailableChannels}/{status.UsbMaxChannels}  已连接 {connectedCount}/{orderedDevices.Count}"
                : errorMessage;

            // Layout is suspended while rows are swapped so the list lays out once at
            // ResumeLayout, not once per row.
            _deviceListPanel.SuspendLayout();
            ClearRows();

            // The empty case checks the unfiltered list: no devices at all gets a message based on
            // SpiceConnected, while devices that were all filtered out get a separate message.
            if (status.Devices.Count == 0)
            {
                _deviceListPanel.Controls.Add(CreateMessageRow(status.SpiceConnected ? "没有可用的 USB 设备" : "SPICE 尚未就绪，请稍后刷新"));
            }
            else
            {
                if (orderedDevices.Count == 0)
                    _deviceListPanel.Controls.Add(CreateMessageRow("没有可重定向的 USB 设备（已过滤键鼠）"));
                else
                    foreach (var device in orderedDevices)
                    {
                        var isBusy = busyDeviceIds.Contains(device.Id);
                        var row = CreateDeviceRow(device, isBusy, status.SpiceConnected, status.UsbAvailableChannels);
                        row.Width = _scrollHost.ClientSize.Width - 16;
                        _deviceListPanel.Controls.Add(row);
                    }
            }

            _deviceListPanel.ResumeLayout();
        }

        /// <summary>
        /// Used only on the not-configured path; it clears rows the same way Render does, then
        /// shows one message label.
        /// </summary>
        private void RenderEmpty(string message)
        {
            _deviceListPanel.SuspendLayout();
            ClearRows();
            var row = CreateMessageRow(message);
            row.Width = _scrollHost.ClientSize.Width - 24;
            _deviceListPanel.Controls.Add(row);
            _deviceListPanel.ResumeLayout();
        }

        /// <summary>
        /// Removes the rows and disposes them with the fonts they own; Dispose does not free a
        /// control's font. A font inherited from this panel is kept.
        /// </summary>
        private void ClearRows()
        {
            // The row list and the fonts are both gathered before anything is cleared or disposed,
            // since a disposed control's font can no longer be collected from it.
            var rows = _deviceListPanel.Controls.Cast<Control>().ToList();
            // Each row contributes its own font plus its direct children's fonts; this reaches one
            // level down, which covers the rows built by CreateMessageRow and CreateDeviceRow.
            var fonts = rows.SelectMany(r => r.Controls.Cast<Control>().Append(r)).Select(c => c.Font).Where(f => f != Font).ToList();
            _deviceListPanel.Controls.Clear();
            rows.ForEach(r => r.Dispose());
            fonts.ForEach(f => f.Dispose());
        }

        /// <summary>
        /// Message rows have a fixed scaled size of 320x40; Render does not set their width, but
        /// the panel's Resize handler later stretches them with the device rows.
        /// </summary>
        private Control CreateMessageRow(string message)
        {
            return new Label
            {
                Text = message,
                AutoSize = false,
                Font = SF(13, FontStyle.Regular),
                ForeColor = Color.FromArgb(120, 120, 125),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(S(4)),
                Size = Sz(320, 40)
            };
        }

        /// <summary>
        /// Time of the last WMI read; MinValue makes the first call always query.
        /// </summary>
        private static DateTime _hidCacheTime = DateTime.MinValue;

        /// <summary>Check if a device is a keyboard or mouse. Checks description keywords first,
        /// then falls back to cached WMI VID:PID lookup (refreshed every 30 seconds).</summary>
        private static bool IsKeyboardOrMouse(UsbDeviceInfo device)
        {
            // Fast path: check device description for known keywords
            if (!string.IsNullOrWhiteSpace(device.Description))
            {
                var upper = device.Description.ToUpperInvariant();
                if (upper.Contains("KEYBOARD") || upper.Contains("MOUSE") || upper.Contains("TOUCHPAD"))
                    return true;
            }

            // Fallback: check VID:PID against cached WMI HID device list
            var vidPid = $"{device.VendorId:X4}:{device.ProductId:X4}";
            var cache = GetHidDeviceCache();
            return cache.Contains(vidPid);
        }

        // Cache for WMI HID device lookup — refreshed every 30 seconds
        private static HashSet<string> _hidVidPidCache;

        /// <summary>
        /// Returns the cached set while it is under 30 seconds old; otherwise it runs a new query
        /// and replaces the cache.
        /// </summary>
        private static HashSet<string> GetHidDeviceCache()
        {
            if (_hidVidPidCache != null && (DateTime.UtcNow - _hidCacheTime).TotalSeconds < 30)
                return _hidVidPidCache;

            var hidVidPids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Asks WMI for Plug and Play entries in the Keyboard or Mouse class on the local
                // machine, where this client runs.
                using var searcher = new System.Management.ManagementObjectSearcher(
                    "SELECT DeviceID, PNPClass FROM Win32_PnPEntity WHERE PNPClass = 'Keyboard' OR PNPClass = 'Mouse'");
                using var hidDevices = searcher.Get();
                foreach (System.Management.ManagementObject obj in hidDevices)
                {
                    // Each object holds COM resources as the collection does; both are released here.
                    using var hidDevice = obj;
                    if (obj["DeviceID"] is string deviceId && !string.IsNullOrEmpty(deviceId))
                    {
                        // Picks the vendor and product pair out of a device id, so an id
                        // containing "VID_046D&PID_C52B" adds "046D:C52B"; ids without that
                        // pattern are skipped.
                        var match = System.Text.RegularExpressions.Regex.Match(deviceId, @"VID_([0-9A-Fa-f]{4})&PID_([0-9A-Fa-f]{4})");
                        if (match.Success)
                            hidVidPids.Add(match.Groups[1].Value + ":" + match.Groups[2].Value);
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("[UsbPanel] WMI query failed: " + ex.Message);
            }

            _hidVidPidCache = hidVidPids;
            _hidCacheTime = DateTime.UtcNow;
            return _hidVidPidCache;
        }

        /// <summary>
        /// Builds one row: a status dot, the device name, and an action button whose label, colours
        /// and click behaviour depend on busy, connected and channel state.
        /// </summary>
        private Control CreateDeviceRow(UsbDeviceInfo device, bool isBusy, bool spiceConnected, int availableChannels)
        {
            var panel = new Panel
            {
                Width = S(520),
                Height = S(34),
                Margin = new Padding(0, 0, 0, 1),
                BackColor = device.IsConnected ? Color.FromArgb(45, 65, 45) : Color.FromArgb(45, 45, 50),
                BorderStyle = BorderStyle.None
            };

            var dot = new Label
            {
                Text = "●",
                AutoSize = false,
                Font = SF("Segoe UI", 11, FontStyle.Regular),
                ForeColor = device.IsConnected ? Color.FromArgb(76, 175, 80) : Color.FromArgb(100, 100, 105),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(S(4), 0),
                Size = new Size(S(16), S(34))
            };

            // The same name rule as the sort in Render, so rows appear in the order of their
            // labels.
            var name = string.IsNullOrWhiteSpace(device.Description) ? device.Id : device.Description;
            // The name takes the width left after the dot column (22), the button area (64) and a
            // 6-pixel gap, but never less than S(80); at scale 1 a 520-wide row gives 428.
            var nameMinW = S(80);
            var nameLabel = new Label
            {
                Text = name,
                AutoSize = false,
                AutoEllipsis = true,
                Font = SF(13, FontStyle.Regular),
                ForeColor = Color.FromArgb(220, 220, 220),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(S(22), 0),
                Size = new Size(Math.Max(nameMinW, panel.Width - S(22) - S(64) - S(6)), S(34))
            };

            // Id and connection state are copied into locals so the click handlers keep the values
            // seen when the row was built; every Render builds new rows, so a stale handler does
            // not outlive its row.
            var capturedDeviceId = device.Id;
            var capturedIsConnected = device.IsConnected;

            var actionButton = new Button
            {
                Font = SF(12, FontStyle.Regular),
                Size = Sz(52, 24),
                Location = new Point(panel.Width - S(58), S(5)),
                FlatStyle = FlatStyle.Flat,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TabStop = false,
                Cursor = Cursors.Hand
            };

            // A busy row gets no click handler, so it cannot send a second toggle while one is
            // pending.
            if (isBusy)
            {
                actionButton.Text = "...";
                actionButton.Enabled = false;
                actionButton.ForeColor = Color.FromArgb(140, 140, 145);
                actionButton.BackColor = Color.FromArgb(55, 55, 60);
                actionButton.FlatAppearance.BorderColor = Color.FromArgb(70, 70, 75);
            }
            else if (capturedIsConnected)
            {
                actionButton.Text = "断开";
                actionButton.ForeColor = Color.FromArgb(239, 83, 80);
                actionButton.BackColor = Color.FromArgb(55, 35, 35);
                actionButton.FlatAppearance.BorderColor = Color.FromArgb(120, 50, 50);
                actionButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(80, 40, 40);
                actionButton.Click += (_, _) => DeviceToggleRequested?.Invoke(this, new UsbDeviceToggleRequestedEventArgs(capturedDeviceId, false));
            }
            else
            {
                actionButton.Text = "连接";
                // Connecting needs a live SPICE session and at least one free redirection channel;
                // the disconnect branch above checks neither.
                actionButton.Enabled = spiceConnected && availableChannels > 0;
                actionButton.ForeColor = Color.FromArgb(76, 175, 80);
                actionButton.BackColor = Color.FromArgb(35, 55, 35);
                actionButton.FlatAppearance.BorderColor = Color.FromArgb(50, 100, 50);
                actionButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(45, 75, 45);
                actionButton.Click += (_, _) => DeviceToggleRequested?.Invoke(this, new UsbDeviceToggleRequestedEventArgs(capturedDeviceId, true));
            }

            // Handle resize: keep button anchored right
            panel.Resize += (_, _) =>
            {
                actionButton.Location = new Point(panel.Width - S(58), S(5));
                nameLabel.Width = Math.Max(nameMinW, panel.Width - S(22) - S(64) - S(6));
            };

            panel.Controls.Add(dot);
            panel.Controls.Add(nameLabel);
            panel.Controls.Add(actionButton);
            // Brought to the front so that when the name is held at its minimum width on a narrow
            // row, the button is drawn over the label and stays clickable.
            actionButton.BringToFront();

            return panel;
        }
    }
}
