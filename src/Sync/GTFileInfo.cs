/*
 * Holds a snapshot of a file's name, paths, size and timestamps, built either from a local
 * FileInfo or from source metadata, so local and remote files can be compared in the same shape.
 */
using System;
using System.IO;

namespace service.Sync
{
    /// <summary>
    /// There is no Equals or GetHashCode override, so dictionaries keyed by instances compare them
    /// by reference.
    /// </summary>
    public class GTFileInfo
    {
        public GTFileInfo(FileInfo info)
        {
            FullName = info.FullName;
            Length = info.Length;
            LastAccessTime = info.LastAccessTime;
            Name = info.Name;
            DirectoryName = info.DirectoryName;
            LastAccessTimeUtc = info.LastAccessTimeUtc;
            LastWriteTime = info.LastWriteTime;
            LastWriteTimeUtc = info.LastWriteTimeUtc;
        }
        /// <summary>
        /// DirectoryName is combine(source, metaData.DirectoryName) and FullName is combine(that
        /// directory, Name), so both paths follow whatever joining rules the supplied delegate
        /// applies.
        /// </summary>
        public GTFileInfo(GTMetaData metaData, string source, Func<string[], string> combine)
        {
            DirectoryName = combine(new[] { source, metaData.DirectoryName});
            FullName = combine(new[] { DirectoryName, metaData.Name });
            Length = metaData.Size;
            LastWriteTime = metaData.LastWriteTime;
            Name = metaData.Name;
            LastAccessTimeUtc = metaData.LastAccessTimeUtc;
            LastWriteTime = metaData.LastWriteTime;
            LastAccessTime = metaData.LastAccessTime;
            LastWriteTimeUtc = metaData.LastWriteTimeUtc;
        }
        public string DirectoryName { get; set; }
        public string FullName { get; set; }

        public DateTime LastAccessTime { get; set; }

        public DateTime LastAccessTimeUtc { get; set; }

        public DateTime LastWriteTime { get; set; }

        public DateTime LastWriteTimeUtc { get; set; }

        public long Length { get; set; }

        public string Name { get; set; }

    }
}
