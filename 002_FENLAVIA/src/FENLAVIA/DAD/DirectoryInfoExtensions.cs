namespace FENLAVIA.DAD
{
    public static class DirectoryInfoExtensions
    {
        public static int DeleteFiles(this DirectoryInfo di, string searchPattern)
        {
            return DeleteFiles(di, searchPattern, includeSubdirs: false);
        }

        public static int DeleteFiles(this DirectoryInfo di, string searchPattern, bool includeSubdirs)
        {
            var totalDeleted = 0;
            // The count reaches the caller only if every delete succeeds; an exception stops the
            // loop and leaves earlier files deleted.
            var fileList = di.GetFiles(searchPattern, includeSubdirs ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
            for (var i = 0; i < fileList.Length; i++) 
            {
                fileList[i].Delete();
                totalDeleted++;
            }

            return totalDeleted;
        }
    }
}
