/*
 * Keeps scan history in History.ini in the given directory; path is joined directly, so it must
 * end with a separator. A Drivers section lists names in one comma-separated DriverNames value,
 * and each listed name has a section with the table name, scan time and summary figures. Drive
 * roots get a section named after themselves, while custom and Dropbox folders share the fixed
 * sections CustomerFolder and DropboxFolder, whose FolderName key holds the real path. Membership
 * tests use substring Contains, not exact entries.
 */
using System;
using System.Linq;

namespace FENSAVEX.Core
{
    public class ScanHistoryManager
    {
        /// <summary>
        /// Returns null when the name is not listed. The first test upper-cases the name, so "c:\"
        /// matches "C:\". "CustomerFolder" becomes "CUSTOMERFOLDER", fails that test, and is caught
        /// by the later exact-name branches.
        /// </summary>
        public ScanHistory LoadHistory(string path, string driver, SummaryInfo summary)
        {
            IniFile historyFile = new IniFile(path + "History.ini");
            string driversName = historyFile.ReadString("Drivers", "DriverNames", "");
            if (driversName.Contains(driver.ToUpper()))
            {
                ScanHistory history = new ScanHistory(driver, historyFile.ReadString(driver, "DataBaseName", ""), summary);
                history.ScanTime = historyFile.ReadString(driver, "ScanTime", "");
                // SummaryInfo is a class, so the figures land in the same object the history holds
                // as Summary.
                LoadSummaryInfoFromIni(historyFile, ref summary, driver);
                return history;
            }
            else if (driver == "CustomerFolder" && driversName.Contains(driver))
            {
                ScanHistory history = new ScanHistory(driver, historyFile.ReadString(driver, "DataBaseName", ""), summary);
                history.ScanTime = historyFile.ReadString(driver, "ScanTime", "");
                // The section is shared, so DriveName is replaced by the folder path saved there.
                history.DriveName = historyFile.ReadString(driver, "FolderName", "");
                LoadSummaryInfoFromIni(historyFile, ref summary, driver);
                return history;
            }
            else if (driver == "DropboxFolder" && driversName.Contains(driver))
            {
                ScanHistory history = new ScanHistory(driver, historyFile.ReadString(driver, "DataBaseName", ""), summary);
                history.ScanTime = historyFile.ReadString(driver, "ScanTime", "");
                history.DriveName = historyFile.ReadString(driver, "FolderName", "");
                LoadSummaryInfoFromIni(historyFile, ref summary, driver);
                return history;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// When the file is new, the name is listed first, so the Contains check passes and even a
        /// folder path is saved under its own name. Otherwise, an unlisted three-character name
        /// such as "C:\" is appended as a drive. Any other unlisted name is saved in the
        /// CustomerFolder section, replacing the folder kept there before.
        /// </summary>
        public void AddHistory(ScanHistory history, string path)
        {
            if (history == null)
            {
                return;
            }
            IniFile historyFile = new IniFile(path + "History.ini");
            string iniSection = "";
            if (System.IO.File.Exists(path + "History.ini"))
            {
                iniSection = historyFile.ReadString("Drivers", "DriverNames", "");
            }
            else
            {
                historyFile.WriteString("Drivers", "DriverNames", history.DriveName);
                iniSection = history.DriveName;
            }
            string driverName = history.DriveName;
            if (iniSection.Contains(history.DriveName) == false)
            {
                if (history.DriveName.Length == 3)
                {
                    historyFile.WriteString("Drivers", "DriverNames", iniSection + "," + history.DriveName);
                }
                else
                {
                    if (iniSection.Contains("CustomerFolder") == false)
                    {
                        historyFile.WriteString("Drivers", "DriverNames", iniSection + ",CustomerFolder");
                    }
                    driverName = "CustomerFolder";
                }
            }

            SaveSummaryInfoToIni(historyFile, history, driverName);
        }

        /// <summary>
        /// With customer true, the entry always goes to the CustomerFolder section, and that name
        /// is added to the list only when missing. With customer false, it behaves like the
        /// two-argument overload does for an existing file.
        /// </summary>
        public void AddHistory(ScanHistory history, string path, bool customer)
        {
            if (history == null)
            {
                return;
            }
            IniFile historyFile = new IniFile(path + "History.ini");
            string iniSection = historyFile.ReadString("Drivers", "DriverNames", "");
            string driverName = history.DriveName;
            if (iniSection.Contains(history.DriveName) == false |
                customer == true)
            {
                if (history.DriveName.Length == 3 && customer == false)
                {
                    historyFile.WriteString("Drivers", "DriverNames", iniSection + "," + history.DriveName);
                }
                else if (iniSection.Contains("CustomerFolder"))
                {
                    driverName = "CustomerFolder";
                }
                else
                {
                    historyFile.WriteString("Drivers", "DriverNames", iniSection + ",CustomerFolder");
                    driverName = "CustomerFolder";
                }
            }

            SaveSummaryInfoToIni(historyFile, history, driverName);
        }

        /// <summary>
        /// Saves into the DropboxFolder section whenever MyCustomer is true or the name is
        /// unlisted. DropboxFolder is added to the list only when no listed name contains
        /// "Dropbox".
        /// </summary>
        public void AddHistory(bool MyCustomer, ScanHistory history, string path)
        {
            if (history == null)
            {
                return;
            }
            IniFile historyFile = new IniFile(path + "History.ini");
            string iniSection = historyFile.ReadString("Drivers", "DriverNames", "");
            string driverName = history.DriveName;
            if (iniSection.Contains(history.DriveName) == false | MyCustomer == true)
            {
                if (iniSection.Contains("Dropbox"))
                {
                    driverName = "DropboxFolder";
                }
                else
                {
                    historyFile.WriteString("Drivers", "DriverNames", iniSection + ",DropboxFolder");
                    driverName = "DropboxFolder";
                }
            }

            SaveSummaryInfoToIni(historyFile, history, driverName);
        }

        /// <summary>
        /// ScanTime records the time of saving, not history.ScanTime. FolderName keeps DriveName,
        /// so LoadHistory can restore a folder path from a shared section.
        /// </summary>
        private void SaveSummaryInfoToIni(IniFile historyFile, ScanHistory history, string section)
        {
            historyFile.WriteString(section, "ScanTime", DateTime.Now.ToString());
            historyFile.WriteString(section, "DataBaseName", history.DatabaseTableName);
            historyFile.WriteString(section, "FolderName", history.DriveName);
            historyFile.WriteString(section, "ScanPath", history.Summary.ScanPath.ToString());
            historyFile.WriteString(section, "QuantityOfFiles", history.Summary.ScanTime.ToString());
            historyFile.WriteString(section, "QuantityOfFiles", history.Summary.QuantityOfFiles.ToString());
            historyFile.WriteString(section, "FolderSize", history.Summary.FolderSize.ToString());
            historyFile.WriteString(section, "QuantityOfDenied", history.Summary.QuantityOfDenied.ToString());
            historyFile.WriteString(section, "QuantityOfDuplicates", history.Summary.QuantityOfDuplicates.ToString());
            historyFile.WriteString(section, "TotalSize", history.Summary.TotalSize.ToString());
            historyFile.WriteString(section, "MaxType", history.Summary.MaxType.ToString());
            historyFile.WriteString(section, "MaxSize", history.Summary.MaxSize.ToString());
            historyFile.WriteString(section, "TempSize", history.Summary.TempSize.ToString());
            historyFile.WriteString(section, "ScanTime", DateTime.Now.ToString());
            historyFile.WriteString(section, "DataBaseName", history.DatabaseTableName);
        }

        private void LoadSummaryInfoFromIni(IniFile historyFile, ref SummaryInfo summary, string section)
        {
            summary.ScanPath = historyFile.ReadString(section, "ScanPath", "");
            summary.ScanTime = historyFile.ReadString(section, "ScanTime", "");
            // Missing numeric keys read as 1.
            summary.QuantityOfFiles = historyFile.ReadInt(section, "QuantityOfFiles", 1);
            summary.FolderSize = historyFile.ReadLong(section, "FolderSize", 1);
            summary.QuantityOfDenied = historyFile.ReadInt(section, "QuantityOfDenied", 1);
            summary.QuantityOfDuplicates = historyFile.ReadInt(section, "QuantityOfDuplicates", 1);
            summary.TotalSize = historyFile.ReadLong(section, "TotalSize", 1);
            summary.MaxType = historyFile.ReadString(section, "MaxType", "");
            summary.MaxSize = historyFile.ReadLong(section, "MaxSize", 1);
            summary.TempSize = historyFile.ReadLong(section, "TempSize", 1);
        }

        /// <summary>
        /// Removes the name from the list only; its section stays in the file. With "C:\,D:\",
        /// deleting "C:\" (at index 0) drops "C:\," and leaves "D:\". Deleting "D:\" drops ",D:\"
        /// and leaves "C:\".
        /// </summary>
        public void DeleteHistory(string name, string path)
        {
            IniFile historyFile = new IniFile(path + "History.ini");
            string str = historyFile.ReadString("Drivers", "DriverNames", "");
            if (str.Contains(name))
            {
                if (str.IndexOf(name) == 0)
                {
                    str = str.Replace(name + ",", "");
                    str = str.Replace(name, "");
                }
                else
                {
                    str = str.Replace("," + name, "");
                }
                historyFile.WriteString("Drivers", "DriverNames", str);
            }
        }
    }
}
