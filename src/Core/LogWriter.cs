using System;
using System.IO;

namespace FENSAVEX.Core
{
    /// <summary>
    /// Writes each message as a Log line to log.txt in the data folder. Called from the UI, scan
    /// and sync threads, so writes are serialised; a failed write is dropped.
    /// </summary>
    public class LogWriter
    {
        private static readonly LogWriter instance = new LogWriter();
        private readonly object lockObj = new object();

        private LogWriter()
        {
        }

        public static LogWriter Instance
        {
            get { return instance; }
        }

        public void WriteToLog(string format, params object[] args)
        {
            try
            {
                Log log = new Log(args.Length == 0 ? format : string.Format(format, args));
                lock (lockObj)
                {
                    Directory.CreateDirectory(DatabaseAccess.GetAppDataPath());
                    File.AppendAllText(DatabaseAccess.GetAppDataPath() + "\\log.txt",
                        log.LogDate + " " + log.LogTime + " " + log.Message + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
