#region Usings

using System;
using System.ComponentModel;
#endregion

namespace FENSAVEX.Core
{
	/// <summary>
	/// Represent a record in the MFT. It contains all the NTFS information about this file/folder.
	/// </summary>
	public class NtfsRecord
    {
        /// <summary>
        /// Every setter in this class is internal, so only this assembly fills a record and other
        /// code sees it read-only. The Description attributes supply the text that designers such
        /// as PropertyGrid show. This property is internal altogether.
        /// </summary>
        internal ulong ParentExtentLcn { get; set; }

		/// <summary>
		/// Longname of the record.
		/// </summary>
        [Description("Longname of the record.")]
        public string Longname { get; internal set; }

        /// <summary>
		/// Shortname of the record (8.3 format).
		/// </summary>
        [Description("Shortname of the record (8.3 format).")]
        public string Shortname { get; internal set; }

        /// <summary>
		/// Path of the record.
		/// </summary>
        [Description("Path of the record.")]
        public string FullPath { get; internal set; }

        /// <summary>
		/// Index of the parent record.
		/// </summary>
        [Description("Index of the parent record.")]
        public uint Parent { get; internal set; }
        /// <summary>
		/// Size of the file.
		/// </summary>
        [Description("Size of the file.")]
        public ulong Size{ get; internal set; }
        /// <summary>
		/// Failed to get file size by parsing MFT.
		/// </summary>
        [Description("Failed to get file size by parsing MFT.")]
        public bool FailToGetSize { get; internal set; }

        [Description("")]
        public Public.FileClusters FileClusters { get; internal set; }

        /// <summary>
		/// Record is a directory.
		/// </summary>
        [Description("Record is a directory.")]
        public bool IsDirectory { get; internal set; }

        /// <summary>
        /// The record has the deleted flag.
        /// </summary>
        [Description("The record has the deleted flag.")]
        public bool IsDeleted { get; internal set; }

        /// <summary>
		/// File is compressed.
		/// </summary>
        [Description("File is compressed.")]
        public bool IsCompressed { get; internal set; }

        [Description("File is sparse point.")]
        public bool IsSparsePoint { get; internal set; }

        /// <summary>
		/// File is a system file.
		/// </summary>
        [Description("File is a system file.")]
        public bool IsSystemFile { get; internal set; }

        /// <summary>
		/// File is fragmented.
		/// </summary>
        [Description("File is fragmented.")]
        public bool IsFragmented { get; internal set; }

        /// <summary>
		/// Index of the record.
		/// </summary>
        [Description("Index of the record.")]
        public uint Index { get; internal set; }

        /// <summary>
		/// Creation Time
		/// </summary>
        [Description("Creation Time")]
        public DateTime CreateTime { get; internal set; }

        /// <summary>
		/// Modified Time
		/// </summary>
        [Description("Modified Time")]
        public DateTime ModifyTime { get; internal set; }

        /// <summary>
		/// Cluster offset where this record is.
		/// </summary>
        [Description("Cluster offset where this record is.")]
        public ulong ClusterInMft { get; internal set; }

        /// <summary>
        /// This record is a extension of another record.
        /// </summary>
        [Description("This record is a extension of another record.")]
        public bool IsFileRecordExtension { get; internal set; }

        /// <summary>
        /// This is the index of the base record if IsFileRecordExtension is True.
        /// </summary>
        [Description("This is the index of the base record if IsFileRecordExtension is True.")]
        public UInt32 BaseFileRecord { get; internal set; }

        /// <summary>
		/// Constructor of NTFSRecord
		/// </summary>
		public NtfsRecord()
		{ }
        /// <summary>
        /// Shows the index with the long name, e.g. "42: report.docx". When the long name is null
        /// or empty, the short name is used instead.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Longname))
                return string.Format("{0}: {1}", Index, Longname);
            else
                return string.Format("{0}: {1}", Index, Shortname);
        }
	}
}
