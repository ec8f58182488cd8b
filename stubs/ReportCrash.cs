// Stand-in for the CrashReporter.NET.Official package, which no registry here serves. It does not
// send reports anywhere: Send appends the exception to a report file in the user's
// application-data folder and, unless Silent, shows it in a message box.
using System;
using System.IO;
using System.Windows.Forms;

namespace CrashReporterDotNET
{
    public class ReportCrash
    {
        private readonly string toEmail;

        public ReportCrash(string toEmail)
        {
            this.toEmail = toEmail;
        }

        public bool Silent { get; set; }

        public bool IncludeScreenshot { get; set; }

        public bool AnalyzeWithDoctorDump { get; set; }

        public DoctorDumpSettings DoctorDumpSettings { get; set; }

        public void Send(Exception exception)
        {
            string report = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " (for " + toEmail + ")" +
                Environment.NewLine + exception + Environment.NewLine + Environment.NewLine;
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CrashReports");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "crash-report.txt"), report);
            if (!Silent)
            {
                MessageBox.Show(report, "Crash report", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
