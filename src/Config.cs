/*
 * Appends timestamped lines to spice-usb.log in the program's base directory. One static lock
 * serializes writers, so lines from different threads never interleave.
 */
using System;
using System.IO;

namespace Garrovio
{
    public static class Config
    {
        private static readonly object LogLock = new object();
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "spice-usb.log");

        /// <summary>
        /// 追加一行带时间戳的日志到程序目录下的 spice-usb.log，可从任意线程调用。
        /// </summary>
        public static void logging(string message)
        {
            lock (LogLock)
            {
                // The file is opened, appended to and closed on every call.
                File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }
    }
}
