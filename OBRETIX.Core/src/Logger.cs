using System;
using System.Globalization;
using System.IO;

namespace OBRETIX.Core
{
    /// <summary>
    /// Writes one line per call to a daily log file in the Logs folder beside the program. A
    /// failure to write is ignored, so logging never breaks the caller.
    /// </summary>
    public class Logger
    {
        private readonly object sync = new object();
        private readonly string folder;

        public Logger()
        {
            this.folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        }

        public void SetLog(string name, double ms)
        {
            Write(string.Format(CultureInfo.InvariantCulture, "{0}\t{1:0}ms", name, ms));
        }

        public void SetLog(string name, double ms, Exception ex, string method)
        {
            Write(string.Format(CultureInfo.InvariantCulture, "{0}\t{1:0}ms\t{2}\t{3}", name, ms, method, ex != null ? ex.Message : string.Empty));
        }

        public void SetLogBetfair(string source, string message, string status)
        {
            Write(string.Format(CultureInfo.InvariantCulture, "{0}\t{1}\t{2}", source, status, message));
        }

        private void Write(string line)
        {
            try
            {
                lock (this.sync)
                {
                    Directory.CreateDirectory(this.folder);
                    File.AppendAllText(Path.Combine(this.folder, DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
