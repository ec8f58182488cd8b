/*
 * Describes a folder by its path, its name without extension and its total byte size, all worked
 * out once in the constructor.
 */
using System.IO;

namespace FENSAVEX.Models
{
    public class MyDriveInfo
    {
        string path;
        string name;
        long size;

        public string Path { get { return path; } set { path = value; } }
        public string Name { get { return name; } set { name = value; } }
        public long Size { get { return size; } set { size = value; } }

        public MyDriveInfo(string myPath)
        {
            path = myPath;
            // The extension is stripped, so "D:\Music\rock.old" gives "rock", and a path ending in
            // a separator gives an empty name.
            name = System.IO.Path.GetFileNameWithoutExtension(myPath);
            size = GetMyDriveSize(myPath);
        }

        public bool IsExits(string myPath)
        {
            if (Directory.Exists(myPath))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sums the file lengths in this folder, then recurses into each subfolder. A missing path
        /// counts as 0, and an exception from GetFiles or GetDirectories, such as for a folder the
        /// process cannot read, propagates out of the constructor.
        /// </summary>
        private long GetMyDriveSize(string myPath)
        {
            if (!Directory.Exists(myPath))
            {
                return 0;
            }
            long total = 0;

            DirectoryInfo Dir = new DirectoryInfo(myPath);

            FileInfo[] f = Dir.GetFiles();
            foreach (FileInfo File in f)
            {
                total += File.Length;
            }

            DirectoryInfo[] d = Dir.GetDirectories();
            if (d.Length != 0) // if there are no subdirs, then exit out of method
            {
                for (int dirCount = 0; dirCount < d.Length; dirCount++)
                {
                    total += GetMyDriveSize(d[dirCount].FullName);
                }
            }
            return total;
    }



      }
}
