/*
 * Holds the sizes of a drive with display text for them: each byte-count setter also stores a
 * formatted string, which the read-only text properties return. A text property stays null until
 * its matching number is set.
 */
using FENSAVEX.Core;
using System.Text;
using System;
namespace FENSAVEX.Models
{
    public class DriveInformation
    {
        public string Title { get; set; }
        public string Path { get; set; }


        private long totalSize;
        private long totalFreeSpace;
        private long totalUsedSpace;
        private double usedPercent;
        private string capacity;
        private string used;
        private string free;

        public long TotalSize
        {
            get { return totalSize; }
            set
            {
                this.capacity = GetSizeString(value);
                totalSize = value;
            }
        }

        public long TotalFreeSpace
        {
            get { return totalFreeSpace; }
            set
            {
                this.free = this.GetSizeString(value);
                totalFreeSpace = value; 
            }
        }

        public long TotalUsedSpace
        {
            get { return totalUsedSpace; }
            set
            {
                this.used = this.GetSizeString(value);
                totalUsedSpace = value; 
            }
        }

        public double UsedPercent
        {
            get { return usedPercent; }
            set {

                // Rounds to two decimals by formatting and parsing back with the current culture,
                // e.g. 45.678 becomes "45.68" and then 45.68.
                usedPercent = Convert.ToDouble( value.ToString("0.00")); 
            }
        }

        public string CapacitySpace
        {
            get { return capacity; }
        }

        public string UsedSpace
        {
            get { return used; }
        }

        public string FreeSpace
        {
            get { return free;}
        }

         public string GetSizeString(long size)
        {
            // A new StringBuilder starts with capacity 16, and that capacity is the buffer size
            // handed to Core.Win32.StrFormatByteSize; whatever text it writes is returned.
            StringBuilder sb = new StringBuilder();
            Core.Win32.StrFormatByteSize(size, sb, sb.Capacity);
            return sb.ToString();
        }

        
    }
}
