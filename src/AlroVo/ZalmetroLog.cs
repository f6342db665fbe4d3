using System;
using System.IO;

namespace AlroVo
{
    /// <summary>
    /// Appends time-stamped lines to Support.RangelogFile. The comm thread and the UI thread write
    /// at once, so every write goes through lockObject.
    /// </summary>
    internal class ZalmetroLog
    {
        private static object lockObject = new object();

        public static void WriteLine(string text)
        {
            lock (lockObject)
            {
                File.AppendAllText(Support.RangelogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }/*WriteLine*/
    }
}
