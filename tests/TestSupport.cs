using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Vars.Instance and the stand-in's environment variables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garrovio.Tests
{
    internal static class TestSupport
    {
        /// <summary>
        /// Points the stand-in native library at a new devices file ("ID VID:PID DESCRIPTION" lines)
        /// and sets its channel count; read when the next client is created.
        /// </summary>
        public static string UseDevices(int channels, params string[] lines)
        {
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            Environment.SetEnvironmentVariable("SPICE_USBREDIR_DEVICES", path);
            Environment.SetEnvironmentVariable("SPICE_USBREDIR_CHANNELS", channels.ToString());
            return path;
        }

        public static void Configure(string spiceUrl, string spiceVvv)
        {
            Vars.Instance.spiceUrl = spiceUrl;
            Vars.Instance.spiceVvv = spiceVvv;
        }

        /// <summary>
        /// Waits up to five seconds, pumping Windows messages, until the condition holds.
        /// </summary>
        public static void WaitUntil(Func<bool> condition)
        {
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static Control Summary(MsrdpUsbPanel panel) => panel.Controls[1];

        public static Button RefreshButton(MsrdpUsbPanel panel) => (Button)panel.Controls[2];

        public static Button CloseButton(MsrdpUsbPanel panel) => (Button)panel.Controls[3];

        /// <summary>
        /// The rows of the device list in display order: a device row's name and button, or a
        /// message row's text with no button.
        /// </summary>
        public static List<(string Name, Button? Button)> Rows(MsrdpUsbPanel panel)
        {
            var list = panel.Controls.OfType<Panel>().Single().Controls.OfType<FlowLayoutPanel>().Single();
            return list.Controls.Cast<Control>()
                .Select(row => row is Panel ? (row.Controls.OfType<Label>().Last().Text, row.Controls.OfType<Button>().Single()) : (row.Text, (Button?)null))
                .ToList();
        }
    }
}
