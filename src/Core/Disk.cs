/*
 * Reads raw allocation data from a Windows volume through a native handle. Open stores the drive
 * letter and the handle. GetBitmap sends a device control call on that handle and copies the
 * returned bitmap into a managed array, while GetPartitionInfo builds drive details from the
 * stored letter. Open must come before the other calls. Close and Dispose release the handle and
 * reset it to zero, which GetBitmap treats as no open volume.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using FENSAVEX.Base;
using FENSAVEX.Public;

namespace FENSAVEX.Core
{
    public class Disk : IDisposable
    {
        private IntPtr hVolume = IntPtr.Zero;
        private string szDriveletter = null;
        private DriveBasicInfos drvBasicInfos;
        private bool disposed = false;

        public IntPtr Open(string volumeLetter)
        {
            this.szDriveletter = volumeLetter;
            // For "C:" the path becomes \\.\C:, which opens the volume itself rather than a file
            // on it.
            string sVolume = @"\\.\" + volumeLetter;
            this.hVolume = NativeMethods.CreateFile(sVolume, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);

            // CreateFile signals failure with -1, kept as zero so later calls see no volume open.
            if (this.hVolume != IntPtr.Zero && this.hVolume != new IntPtr(-1))
            {
                return this.hVolume;
            }
            else
            {
                this.hVolume = IntPtr.Zero;
                return IntPtr.Zero;
            }
        }

        public DriveBasicInfos GetPartitionInfo()
        {
            // Uses the letter stored by Open; before Open it is null.
            drvBasicInfos = new DriveBasicInfos(this.szDriveletter);
            return drvBasicInfos;
        }
        public byte[] GetBitmap()
        {
            if (this.hVolume != IntPtr.Zero)
            {
                uint nBufferSize;
                // A new struct has all fields zero, so the request starts at the volume's first
                // cluster.
                STARTING_VCN_INPUT_BUFFER sVib = new STARTING_VCN_INPUT_BUFFER();
                GCHandle handleSVib = GCHandle.Alloc(sVib, GCHandleType.Pinned);
                IntPtr pWritebuff = handleSVib.AddrOfPinnedObject();
                // Output space is a fixed 64 MiB; a bitmap that does not fit makes the call report
                // failure, so null is returned.
                IntPtr pBitmapBuff = Marshal.AllocHGlobal(67108864);
                IntPtr pBitmapCursor = pBitmapBuff;

                // A failed call leaves the output unfilled, so null is returned as for no volume.
                if (!NativeMethods.DeviceIoControl(
                    this.hVolume,
                    0x9006F,
                    pWritebuff,
                    Marshal.SizeOf(typeof(STARTING_VCN_INPUT_BUFFER)),
                    pBitmapCursor,
                    67108864,
                    out nBufferSize,
                    IntPtr.Zero))
                {
                    handleSVib.Free();
                    Marshal.FreeHGlobal(pBitmapBuff);
                    return null;
                }

                // The output begins with an 8-byte starting value, skipped here; the next 8 bytes
                // hold the bitmap length in bits.
                pBitmapCursor = new IntPtr(pBitmapCursor.ToInt64() + Marshal.SizeOf(typeof(System.Int64)));
                long llBitmapBufferSize = (long)Marshal.PtrToStructure(pBitmapCursor, typeof(System.Int64));

                pBitmapCursor = new IntPtr(pBitmapCursor.ToInt64() + Marshal.SizeOf(typeof(System.Int64)));
                // One bit per cluster, so 1000 bits gives 1000/8 + 1 = 126 bytes; the extra byte
                // covers a partly filled last byte.
                byte[] btBitmapBuffer = new byte[Convert.ToInt32(llBitmapBufferSize / 8) + 1];
                Marshal.Copy(pBitmapCursor, btBitmapBuffer, 0, btBitmapBuffer.Length);

                //Close
                handleSVib.Free();
                Marshal.FreeHGlobal(pBitmapBuff);

                return btBitmapBuffer;
            }
           
            return null;
        }
        public void Close()
        {
            if (this.hVolume != IntPtr.Zero)
            {
                NativeMethods.CloseHandle(this.hVolume);
                this.hVolume = IntPtr.Zero;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // The flag makes a second Dispose call do nothing.
            if (!this.disposed)
            {
                this.Close();
                this.hVolume = IntPtr.Zero;
                this.disposed = true;
            }
        }
        #endregion
    }
}
