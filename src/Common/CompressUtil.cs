using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Common
{
    public static class CompressUtil
    {
        /// <summary>
        /// Zips the files under sourceDirectory (those matching searchPattern, all when empty) into
        /// zipFile, replacing an older one. Entry names are relative to sourceDirectory, or start
        /// with its name when includeBaseDirectory. deleteSourceDirectory removes the folder once
        /// zipped. False, with errorMessage, when anything fails.
        /// </summary>
        public static bool CreateFromDirectory(string sourceDirectory, string zipFile, out string errorMessage,
            bool includeBaseDirectory, string searchPattern, bool deleteSourceDirectory)
        {
            errorMessage = null;
            try
            {
                var source = new DirectoryInfo(LocalPath(sourceDirectory));
                var basePath = includeBaseDirectory ? source.Parent.FullName : source.FullName;
                var pattern = string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern;

                using (var stream = new FileStream(LocalPath(zipFile), FileMode.Create))
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    foreach (var file in source.GetFiles(pattern, SearchOption.AllDirectories))
                    {
                        var entryName = file.FullName.Substring(basePath.Length)
                            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                            .Replace(Path.DirectorySeparatorChar, '/');
                        archive.CreateEntryFromFile(file.FullName, entryName);
                    }
                }

                if (deleteSourceDirectory)
                {
                    source.Delete(true);
                }
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Unable to create " + zipFile + " from " + sourceDirectory + ": " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Unzips zipFile into destinationDirectory (created when missing). entryNameEncoding may
        /// be null for the default. False, with errorMessage, when anything fails.
        /// </summary>
        public static bool ExtractToDirectory(string zipFile, string destinationDirectory, Encoding entryNameEncoding, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                ZipFile.ExtractToDirectory(LocalPath(zipFile), LocalPath(destinationDirectory), entryNameEncoding);
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "Unable to extract " + zipFile + " to " + destinationDirectory + ": " + ex.Message;
                return false;
            }
        }

        // Callers build paths with backslashes; off Windows they are turned into the local
        // separator (Mono's MONO_IOMAP does not cover the checks ZipFile and DirectoryInfo make).
        private static string LocalPath(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }
    }
}
