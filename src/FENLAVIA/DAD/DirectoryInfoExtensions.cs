using System.IO;

namespace FENLAVIA.DAD
{
    public static class DirectoryInfoExtensions
    {
        /// <summary>
        /// Searches only the top directory; pass true to the other overload to include
        /// subdirectories.
        /// </summary>
        public static int DeleteFiles(this System.IO.DirectoryInfo di, string searchPattern)
        {
            return DeleteFiles(di, searchPattern, false);
        }

        public static int DeleteFiles(this System.IO.DirectoryInfo di, string searchPattern, bool includeSubdirs)
        {
            int numFilesDeleted = 0;
            // Counts files as they are deleted; if Delete throws, the exception propagates and
            // files already removed stay removed.
            foreach (var fi in di.GetFiles(searchPattern, includeSubdirs ? System.IO.SearchOption.AllDirectories : System.IO.SearchOption.TopDirectoryOnly))
            {
                fi.Delete();
                numFilesDeleted++;
            }
            return numFilesDeleted;
        }
    }
}
