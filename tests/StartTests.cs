/*
 * Runs the real window under a WinForms synchronization context and checks auto-connect at
 * startup, toggling a row, and closing. A second test checks that NativeLoader fails off Windows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Garrovio.Spice.Interop;
using Xunit;
using static Garrovio.Tests.TestSupport;

namespace Garrovio.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheWindowAutoConnectsTogglesARowAndCloses()
        {
            UseDevices(2,
                "1-1 046d:c077 USB Optical Mouse",
                "1-2 0781:5567 SanDisk Cruzer",
                "1-3 1050:0407 Yubico YubiKey",
                "2-1 04f9:0042 Brother Printer");
            Configure("spice://localhost:5900", "");
            // The earlier context is restored in finally, so later tests on this thread do not
            // inherit the WinForms one.
            var previous = SynchronizationContext.Current;
            // What Application.Run gives the program's UI thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            try
            {
                var form = new UsbRedirectionForm();
                var panel = form.Controls.OfType<MsrdpUsbPanel>().Single();
                form.Show();

                // With two channels, auto-connect takes Brother Printer and SanDisk Cruzer in name
                // order, leaving the YubiKey unconnected and the mouse hidden.
                WaitUntil(() => Rows(panel).Count(r => r.Button?.Text == "断开") == 2);
                Assert.Equal(new[] { "Brother Printer", "SanDisk Cruzer", "Yubico YubiKey" }, Rows(panel).Select(r => r.Name));

                // Row 0 is the printer. Its click disconnects it, and the button reads 连接 again
                // once the service re-renders.
                Rows(panel)[0].Button!.PerformClick();
                WaitUntil(() => Rows(panel)[0].Button!.Text == "连接");

                CloseButton(panel).PerformClick();
                // Closing a form shown without a modal loop also disposes it.
                Assert.True(form.IsDisposed);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void NativeLoaderRefusesToRunOffWindows()
        {
            Assert.Throws<PlatformNotSupportedException>(() => NativeLoader.Initialize());
        }
    }
}
