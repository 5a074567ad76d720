/*
 * Extension methods that delete every file matching a search pattern, optionally through all
 * subdirectories, and return how many were deleted.
 */
using System.IO;

namespace FENLAVIA.DAD
{
    public static class DirectoryInfoExtensions
    {
        public static int DeleteFiles(this DirectoryInfo directory, string searchPattern)
        {
            return DeleteFiles(directory, searchPattern, false);
        }

        public static int DeleteFiles(this DirectoryInfo directory, string searchPattern, bool includeSubdirs)
        {
            int numFilesDeleted = 0;
            // All matches are listed before deleting; if any Delete throws, the exception
            // propagates, no count is returned, and files already deleted stay deleted.
            foreach (var file in directory.GetFiles(searchPattern, includeSubdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                file.Delete();
                numFilesDeleted++;
            }
            return numFilesDeleted;
        }
    }
}
