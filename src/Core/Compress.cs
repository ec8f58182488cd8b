/*
 * Compresses a file to GZip and expands a GZip file back, holding the whole content in memory at
 * once. Both methods catch only ApplicationException, which they show in a message box instead of
 * throwing. Other exceptions reach the caller after the streams are closed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace FENSAVEX.Core
{
	class Compress
	{

		public static void CompressFile(string sourceFile, string destinationFile)
		{
			// A missing source throws here, whereas DecompressFile just returns.
			if (!File.Exists(sourceFile))
			{
				throw new FileNotFoundException();
			}

			byte[] sourceBytes = null;
			FileStream sourceFileStream = null;
			FileStream destFileStream = null;
			GZipStream compressedStream = null;

			try
			{
				//Read the source file into a byte array.  
				sourceFileStream = new FileStream(sourceFile, FileMode.Open, FileAccess.Read, FileShare.Read);
				sourceBytes = new byte[sourceFileStream.Length];
				int numBytesToRead = (int)sourceFileStream.Length;
				int numBytesRead = 0;

				// The whole file is taken in one Read. A shorter read counts as a failure and ends
				// in the message box before the destination is created.
				if (sourceFileStream.Read(sourceBytes, numBytesRead, numBytesToRead) != numBytesToRead)
				{
					throw new ApplicationException();
				}

				//Write the compressed bytes to the destination file.  
				destFileStream = new FileStream(destinationFile, FileMode.Create, FileAccess.Write);
				// Because leaveOpen is true, closing this stream leaves destFileStream open. The
				// finally block closes compressedStream first, so its last block is flushed into a
				// destination that is still open.
				compressedStream = new GZipStream(destFileStream, CompressionMode.Compress, true);
				compressedStream.Write(sourceBytes, 0, sourceBytes.Length);
			}
			catch (ApplicationException ex)
			{
				MessageBox.Show(ex.Message, "error in compressing", new MessageBoxButtons(), MessageBoxIcon.Error);
			}
			finally
			{
				// Make sure we allways close all streams  
				if (sourceFileStream != null)
					sourceFileStream.Close();

				if (compressedStream != null)
					compressedStream.Close();

				if (destFileStream != null)
					destFileStream.Close();
			}
		}

		public static void DecompressFile(string sourceFile, string destinationFile)
		{
			if (!File.Exists(sourceFile))
			{
				return;
            }
			FileStream sourceFileStream = null;
			FileStream destFileStream = null;
			GZipStream compressedStream = null;
			byte[] quartetBuffer = null;
			try
			{
				sourceFileStream = new FileStream(sourceFile, FileMode.Open);
				//使用sourFile建立GZipStream
				compressedStream = new GZipStream(sourceFileStream, CompressionMode.Decompress, true);
				//获得文件大小的字节数组
				quartetBuffer = new byte[4];
				//把文件读到Position:Length - 4
				int position = (int)sourceFileStream.Length - 4;
				// In GZip, the last four bytes hold the uncompressed size modulo 2^32, read here
				// as an Int32 in machine byte order. The position is then reset because the
				// GZipStream reads from wherever the file stream stands.
				sourceFileStream.Position = position;
				sourceFileStream.Read(quartetBuffer, 0, 4);
                //把Position恢复到0位置
				sourceFileStream.Position = 0;
				//根据字节数组中的值，生成一个目标文件大小相同的buffer
				byte[] buffer = new byte[BitConverter.ToInt32(quartetBuffer, 0) + 100];
				//逐次读如目标文件，流是分片读入的
				int offset = 0;
				int total = 0;
				while (true)
				{
					// The extra 100 bytes leave room for a final Read of 100 at the end. For a
					// size of 250, offset reaches 250, and Read(buffer, 250, 100) still fits in
					// 350 bytes and returns 0.
					int bytesRead = compressedStream.Read(buffer, offset, 100);
					if (bytesRead == 0)
						break;
					offset += bytesRead;
					total += bytesRead;
				}
				//最后再写入文件
				destFileStream = new FileStream(destinationFile, FileMode.Create);
				destFileStream.Write(buffer, 0, total);
				destFileStream.Flush();
			}
			catch (ApplicationException ex)
			{
				MessageBox.Show(ex.Message, "error in compressing", new MessageBoxButtons(), MessageBoxIcon.Error);
			}
			finally
			{
				// Make sure we allways close all streams  
				if (sourceFileStream != null)
					sourceFileStream.Close();

				if (compressedStream != null)
					compressedStream.Close();

				if (destFileStream != null)
					destFileStream.Close();
			}
		}
	}
}
