using System.IO;
using System.Runtime.InteropServices;

namespace WELRODOR.Utils
{
    /// <summary>junction points (directory links of NTFS): a library folder may be one, pointing at shared content</summary>
    [ComVisible(true)]
    public static class JunctionPoint
    {
        /// <returns>true when the path is a directory link</returns>
        public static bool Exists(string path)
        {
            return Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
        }

        /// <summary>removes the link, not the directory it points at</summary>
        public static void Delete(string path)
        {
            if (!Exists(path))
            {
                throw new IOException("'" + path + "' is no junction point.");
            }
            Directory.Delete(path, false);
        }
    }
}
