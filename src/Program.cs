/*
 * Reads the SPICE target from the command line into Vars.Instance, prepares native library
 * loading, then runs the USB redirection window on the STA thread until it closes.
 */
using System;
using System.Windows.Forms;
using Garrovio.Spice.Interop;

namespace Garrovio
{
    internal static class Program
    {
        /// <summary>
        /// 用法：--spice-url spice://HOST:PORT 或 --spice-vv FILE.vv
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // The i + 1 bound skips a trailing flag that has no value, and ++i consumes each value
            // so it is never read as a flag. A repeated flag keeps its last value.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--spice-url")
                    Vars.Instance.spiceUrl = args[++i];
                else if (args[i] == "--spice-vv")
                    Vars.Instance.spiceVvv = args[++i];
            }

            try
            {
                NativeLoader.Initialize();
            }
            catch (Exception ex)
            {
                // Off Windows this always fails; P/Invoke then uses the normal library search.
                Config.logging("NativeLoader.Initialize failed: " + ex.Message);
            }

            Application.EnableVisualStyles();
            Application.Run(new UsbRedirectionForm());
        }
    }
}
