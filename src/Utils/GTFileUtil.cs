/*
 * Static file helpers that count files, folders and bytes recursively over directory trees, and
 * write an object as indented JSON packed into a zip. Deleting files and writing the structure zip
 * log errors instead of throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Newtonsoft.Json;
using NLog;

namespace service.Utils
{
    public static class GTFileUtil
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        public static long CountFiles(DirectoryInfo d)
        {
            // The tree zip is excluded from the count at every level, compared case-insensitively.
            var di = d.GetFiles().Where(x => !string.Equals(x.Name, "gts_filetree_structure.zip", StringComparison.CurrentCultureIgnoreCase)).ToArray();
            long sum = di.Length;
            var dirs = d.GetDirectories();
            sum += dirs.Sum(CountFiles);
            return sum;
        }

        public static long CountFolders(DirectoryInfo d)
        {
            long sum = 0;

            var dirs = d.GetDirectories();
            sum += dirs.Length;
            // Counts every subdirectory at every depth, but not the root itself.
            sum += dirs.Sum(CountFolders);

            return sum;
        }

        public static void CreateZipFile(string file, string zipFile)
        {
            // Zipping a fresh temp folder that holds only a copy of the file puts that file alone
            // at the archive root; the folder is removed even if zipping fails.
            var newTempFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(newTempFolder);
            try
            {
                File.Copy(file, Path.Combine(newTempFolder, Path.GetFileName(file)));
                ZipFile.CreateFromDirectory(newTempFolder, zipFile);
            }
            finally
            {
                Directory.Delete(newTempFolder, true);
            }
        }

        public static void DeleteFile(string file)
        {
            try
            {
                File.Delete(file);
            }
            catch (Exception ex)
            {
                Logger.Error("Could not delete file {0}. \nError: {1}", file, ex);
            }
        }

        /// <summary>
        /// Sums the lengths of the files at every depth of the tree.
        /// </summary>
        public static long DirSize(DirectoryInfo d)
        {
            var fis = d.GetFiles();
            long size = fis.Sum(fi => fi.Length);
            var dis = d.GetDirectories();
            size += dis.Sum(DirSize);
            return size;
        }

        public static void WriteStructureZip(string rootDir, string fileNameWithoutExtension, object structureData)
        {
            // Example: rootDir C:\d and name x write C:\d\x.json, then C:\d\x.zip holding x.json,
            // and finally delete the JSON.
            var filePath = Path.Combine(rootDir, fileNameWithoutExtension + ".json");
            try
            {
                using (var sw = File.CreateText(filePath))
                {
                    sw.Write(JsonConvert.SerializeObject(structureData, Formatting.Indented));
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error while writing {0}. Root dir: {1} \nError: {2}", filePath, rootDir, ex);
                // If the JSON cannot be written, no zip is attempted.
                return;
            }

            string zipFilePath = Path.Combine(rootDir, fileNameWithoutExtension + ".zip");

            try
            {
                // An existing zip is removed first because ZipFile.CreateFromDirectory does not
                // overwrite its target.
                if (File.Exists(zipFilePath))
                {
                    DeleteFile(zipFilePath);
                }

                CreateZipFile(filePath, zipFilePath);
                DeleteFile(filePath);

                Logger.Info("Written {0}", zipFilePath);
            }
            catch (Exception ex)
            {
                Logger.Error("Error while creating {0}. Root dir: {1} \nError: {2}", zipFilePath, rootDir, ex);
            }
        }
    }
}
