#region Usings

using System;
using System.IO;
using System.Runtime.InteropServices;
#endregion

namespace FENSAVEX.Core
{
	/// <summary>
	/// The MFT's own description and the reading of each file record into the parent map.
	/// </summary>
	public partial class Ntfs
	{
        /// <summary>
        /// Name type of a file name attribute that holds only the 8.3 form of a name.
        /// </summary>
        private const byte FILE_NAME_DOS = 2;
        /// <summary>
        /// Records below 16 are the NTFS metadata files ($MFT, $MFTMirr, ... $Extend), which a
        /// directory listing never shows. The root directory (PARENT_VOLUME_NUMBER) is one of
        /// them and is the only one kept.
        /// </summary>
        private const uint FIRST_USER_RECORD = 16;

        /// <summary>
        /// Reads $MFT's own record (record 0 at boot.MftStartLcn) and describes its unnamed data
        /// attribute. While Extents is null only ExtentsCount is set, so the caller can size the
        /// buffer; once it is set, the runs are written into it. Both calls set Size and
        /// NumberOfRecord. Returns false when no non-resident data attribute is found.
        /// </summary>
        private unsafe bool GetMFTInfos(Base.MFT* pMFT)
        {
            IntPtr lpFileRecord;
            bool res = false;

            if (!GetFileRecord(boot.MftStartLcn, 0, out lpFileRecord))
                return false;

            Base.FILE_RECORD* pFileRecord = (Base.FILE_RECORD*)lpFileRecord.ToPointer();
            if (RecordIsFILE(pFileRecord->Ntfs.Type) && FixupUpdateSequenceArray(pFileRecord))
            {
                Base.NONRESIDENT_ATTRIBUTE* pNra = (Base.NONRESIDENT_ATTRIBUTE*)FindUnnamedAttribute2(pFileRecord, Base.AttributeType.AttributeData).ToPointer();
                if (pNra != null && pNra->Attribute.NonResident != 0)
                {
                    if (pMFT->Clusters.Extents == null)
                        pMFT->Clusters.ExtentsCount = RunCount(pNra);
                    else
                        FindRuns(pNra, &pMFT->Clusters, pMFT->Clusters.ExtentsCount);

                    // e.g. a DataSize of 268435456 over 1024-byte records gives 262144 records.
                    pMFT->Size = pNra->DataSize;
                    pMFT->NumberOfRecord = (uint)(pNra->DataSize / GetBytesPerFileRecord());
                    res = true;
                }
            }

            Marshal.FreeHGlobal(lpFileRecord);
            return res;
        }

        /// <summary>
        /// Adds one FILE record to the parent map through addData. The record index is the id and
        /// the parent's record number the parent id, except that the root directory (record 5)
        /// becomes id 1, where buildPath starts. The other records below FIRST_USER_RECORD,
        /// record 1 among them, are left out, so no other row takes id 1. Free records and
        /// extension records add nothing, and so does a record whose name is not read (filename
        /// false). Returns one of the ERROR_ codes.
        /// </summary>
        private unsafe UInt32 GetRecordInfo(ref IntPtr rec, uint index, bool stdInfos, bool filename, Scan scan)
        {
            Base.FILE_RECORD* pFileRecord = (Base.FILE_RECORD*)rec.ToPointer();

            if (!RecordIsFILE(pFileRecord->Ntfs.Type))
                return ERROR_RECORD_NOT_FILE_TAG;
            if (!FixupUpdateSequenceArray(pFileRecord))
                return ERROR_FIX_USA_FAILED;
            // An extension record's attributes belong to its base record.
            if ((pFileRecord->Flags & FILE_RECORD_HEADER_FLAG_FILE) == 0 || pFileRecord->BaseFileRecord != 0)
                return ERROR_SUCCESS;
            if (index < FIRST_USER_RECORD && index != PARENT_VOLUME_NUMBER)
                return ERROR_SUCCESS;

            // Name and parent come from the first file name attribute that is not DOS-only. A long
            // name with a separate 8.3 form is stored twice, the two attributes side by side.
            PIDToName pidToName = new PIDToName(0, null);
            if (filename)
            {
                uint recordSize = GetBytesPerFileRecord();
                Base.RECORD_ATTRIBUTE* pRa = (Base.RECORD_ATTRIBUTE*)FindUnnamedAttribute2(pFileRecord, Base.AttributeType.AttributeFileName).ToPointer();
                while (pRa != null && pRa->AttributeType == Base.AttributeType.AttributeFileName)
                {
                    Base.FILENAME_ATTRIBUTE* pName = (Base.FILENAME_ATTRIBUTE*)((byte*)pRa + ((Base.RESIDENT_ATTRIBUTE*)pRa)->ValueOffset);
                    if (pName->NameType != FILE_NAME_DOS)
                    {
                        // The low 48 bits of the reference are the parent's record number.
                        pidToName = new PIDToName((uint)(pName->DirectoryFileReferenceNumber & 0xFFFFFFFFFFFF), new string(pName->Name, 0, pName->NameLength));
                        break;
                    }
                    uint length = pRa->Length & 0xFFFF;
                    uint offset = (uint)((byte*)pRa - (byte*)pFileRecord) + length;
                    if (length == 0 || offset + (uint)sizeof(Base.RECORD_ATTRIBUTE) > recordSize)
                        break;
                    pRa = (Base.RECORD_ATTRIBUTE*)((byte*)pFileRecord + offset);
                }
            }
            if (pidToName.Longname == null)
                return ERROR_FILENAME_ATTRIBUTE_NOT_FOUND;

            // The root's own "." entry thus lands under id 1 as well, and buildPath skips it.
            long id = (index == PARENT_VOLUME_NUMBER) ? 1 : index;
            long pid = (pidToName.parentID == PARENT_VOLUME_NUMBER) ? 1 : pidToName.parentID;
            bool isFile = (pFileRecord->Flags & FILE_RECORD_HEADER_FLAG_DIR) == 0;

            // Without stdInfos the times keep GetStdInfosFromRa's defaults.
            bool isSystemFile, isCompressed, isSparsePoint;
            DateTime cTime, mTime;
            IntPtr pStd = stdInfos ? FindUnnamedAttribute2(pFileRecord, Base.AttributeType.AttributeStandardInformation) : IntPtr.Zero;
            GetStdInfosFromRa(pStd, out isSystemFile, out isCompressed, out cTime, out mTime, out isSparsePoint);

            // A file's size is its unnamed data: the value length when resident, DataSize when
            // not. When the base record holds no unnamed data attribute, buildPath asks the file
            // system. A folder's size is set by buildPath.
            long size = 0;
            bool failToGetSize = false;
            if (isFile)
            {
                Base.RECORD_ATTRIBUTE* pData = (Base.RECORD_ATTRIBUTE*)FindUnnamedAttribute2(pFileRecord, Base.AttributeType.AttributeData).ToPointer();
                if (pData == null || pData->NameLength != 0)
                    failToGetSize = true;
                else if (pData->NonResident == 0)
                    size = ((Base.RESIDENT_ATTRIBUTE*)pData)->ValueLength;
                else
                    size = (long)((Base.NONRESIDENT_ATTRIBUTE*)pData)->DataSize;
            }

            // As the FindFirstFile walk stores them: the extension lowercased with its dot, e.g.
            // ".jpg", and the times as local time text.
            string extension = isFile ? Path.GetExtension(pidToName.Longname).ToLower() : string.Empty;
            addData(id, size, pidToName.Longname, pid, isFile, extension, cTime.ToString(), mTime.ToString(), failToGetSize, isSparsePoint);

            if (isFile)
                scan.currentSize += size;
            else if (OnScanFolderProgress != null)
                OnScanFolderProgress(scan.currentSize, pidToName.Longname);

            return ERROR_SUCCESS;
        }
	}
}
