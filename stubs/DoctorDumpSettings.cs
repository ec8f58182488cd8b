// Stand-in for the CrashReporter.NET.Official package's settings class: the values are kept, no
// service is contacted.
using System;

namespace CrashReporterDotNET
{
    public class DoctorDumpSettings
    {
        public Guid ApplicationID { get; set; }

        public bool OpenReportInBrowser { get; set; }
    }
}
