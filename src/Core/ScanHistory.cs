/*
 * Holds one history entry: the drive or folder name, the database table name, a summary object
 * kept by reference, and a scan time taken from the local clock at construction.
 */
using System;

namespace FENSAVEX.Core
{
    public class ScanHistory
    {
        public string DriveName;

        public string ScanTime;

        public string DatabaseTableName;

        public SummaryInfo Summary;

        public ScanHistory(string driveName, string dataBase, SummaryInfo summary)
        {
            this.DriveName = driveName;
            this.ScanTime = DateTime.Now.ToString();
            this.DatabaseTableName = dataBase;
            this.Summary = summary;
        }
    }
}
