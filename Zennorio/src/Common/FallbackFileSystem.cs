/*
 * Presents two file systems as one. Reads, writers, size queries and directory creation go to the
 * primary first and are repeated on the secondary if the primary throws; listings merge the names
 * from both, and deletes run on both. A host-path lookup uses whichever side actually contains the
 * item, checking the primary first. Optional operations count as supported only when both sides
 * support them, while host paths are always reported as supported and fail at call time when
 * neither side can resolve them.
 */
using Mechanical.Conditions;
using Mechanical.DataStores;
using Mechanical.IO;
using Mechanical.IO.FileSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zennorio.Common
{
    public class FallbackFileSystem : IFileSystem
    {
        private readonly IFileSystem primary;
        private readonly IFileSystem secondary;

        public FallbackFileSystem(IFileSystem primary, IFileSystem secondary)
        {
            Ensure.That(primary).NotNull();
            Ensure.That(secondary).NotNull();
            // EscapesNames is reported from the primary alone while listings mix names from both
            // sides, so the two must agree.
            Ensure.That(primary.EscapesNames).Equal(secondary.EscapesNames, () => new ArgumentException("The EscapesNames properties must bee the same!"));

            this.primary = primary;
            this.secondary = secondary;
        }

        /// <summary>
        /// Returns fs's host path for an item it contains, or null when the item is absent or the
        /// existence check throws. An item that exists but cannot be converted, because fs lacks
        /// the conversion or the conversion throws, raises an exception instead, so callers never
        /// move on to the secondary in that case. An empty directory path counts as the root and is
        /// treated as existing without asking fs.
        /// </summary>
        private string GetFullPathFrom(IFileSystem fs, string dataStorePath, bool isDirectory)
        {
            bool exists = false;

            try
            {
                bool isRootDirectory = isDirectory && string.IsNullOrEmpty(dataStorePath);

                if (isDirectory)
                    exists = isRootDirectory || fs.DirectoryExists(dataStorePath);
                else
                    exists = fs.FileExists(dataStorePath);

                if (exists)
                {
                    if (isDirectory)
                    {
                        if (fs.SupportsToHostDirectoryPath)
                            return fs.ToHostDirectoryPath(dataStorePath);
                    }
                    else
                    {
                        if (fs.SupportsToHostFilePath)
                            return fs.ToHostFilePath(dataStorePath);
                    }
                }
            }
            catch
            { }

            // exists is only true here when no host path was returned, so reaching this throw
            // means the item was found but its path could not be produced.
            if (exists)
            {
                throw new Exception("Abstract file system does not support device file paths!")
                    .Store(nameof(dataStorePath), dataStorePath);
            }

            return null;
        }

        public bool EscapesNames => primary.EscapesNames;

        public bool SupportsToHostFilePath => true;

        /// <summary>
        /// For example, a file present only in the secondary gives null from the primary lookup and
        /// then the secondary's host path; a file in neither side throws below.
        /// </summary>
        public string ToHostFilePath(string dataStorePath)
        {
            string fullPath = GetFullPathFrom(primary, dataStorePath, false);
            if (fullPath.NotNullReference())
                return fullPath;

            fullPath = GetFullPathFrom(secondary, dataStorePath, false);
            if (fullPath.NotNullReference())
                return fullPath;

            throw new Exception("Neither file system could retrieve a full file path!")
                    .Store(nameof(dataStorePath), dataStorePath);
        }

        public bool SupportsToHostDirectoryPath => true;

        /// <summary>
        /// An empty path resolves to the primary's root whenever the primary supports directory
        /// host paths.
        /// </summary>
        public string ToHostDirectoryPath(string dataStorePath)
        {
            string fullPath = GetFullPathFrom(primary, dataStorePath, true);
            if (fullPath.NotNullReference())
                return fullPath;

            fullPath = GetFullPathFrom(secondary, dataStorePath, true);
            if (fullPath.NotNullReference())
                return fullPath;

            throw new Exception("Neither file system could retrieve a full file path!")
                    .Store(nameof(dataStorePath), dataStorePath);
        }

        public string[] GetFileNames(string dataStorePath = "")
        {
            // Names are merged into a set using DataStore.Comparer, so a name present on both
            // sides is returned once, and no particular order is guaranteed.
            var files = new HashSet<string>(DataStore.Comparer);

            string[] tempfiles = new string[0];

            try
            {
                tempfiles = primary.GetFileNames(dataStorePath);
            }
            catch { }

            foreach (var file in tempfiles)
                files.Add(file);

            try
            {
                // If this call throws, tempfiles still holds the primary's names, which are added
                // again and absorbed by the set. Errors from either side are swallowed, so a path
                // missing on both yields an empty array.
                tempfiles = secondary.GetFileNames(dataStorePath);
            }
            catch { }

            foreach (var file in tempfiles)
                files.Add(file);

            return files.ToArray();
        }

        public string[] GetDirectoryNames(string dataStorePath = "")
        {
            var dirs = new HashSet<string>(DataStore.Comparer);

            string[] tempfiles = new string[0];

            try
            {
                tempfiles = primary.GetDirectoryNames(dataStorePath);
            }
            catch { }

            foreach (var file in tempfiles)
                dirs.Add(file);

            try
            {
                tempfiles = secondary.GetDirectoryNames(dataStorePath);
            }
            catch { }

            foreach (var file in tempfiles)
                dirs.Add(file);

            return dirs.ToArray();
        }

        /// <summary>
        /// Any primary exception, including a missing file, triggers the secondary attempt; if that
        /// also throws, only the secondary's exception reaches the caller.
        /// </summary>
        public ITextReader ReadText(string dataStorePath)
        {
            try
            {
                return primary.ReadText(dataStorePath);
            }
            catch
            {
                return secondary.ReadText(dataStorePath);
            }
        }

        public IBinaryReader ReadBinary(string dataStorePath)
        {
            try
            {
                return primary.ReadBinary(dataStorePath);
            }
            catch
            {
                return secondary.ReadBinary(dataStorePath);
            }
        }

        public bool SupportsGetFileSize => primary.SupportsGetFileSize && secondary.SupportsGetFileSize;

        public long GetFileSize(string dataStorePath)
        {
            // Checked before either side is tried, because the fallback may reach the secondary.
            if (!SupportsGetFileSize)
                throw new InvalidOperationException().StoreFileLine();

            try
            {
                return primary.GetFileSize(dataStorePath);
            }
            catch
            {
                return secondary.GetFileSize(dataStorePath);
            }
        }

        public void CreateDirectory(string dataStorePath)
        {
            try
            {
                // The directory is created on one side only; the secondary is used only when the
                // primary throws.
                primary.CreateDirectory(dataStorePath);
            }
            catch
            {
                secondary.CreateDirectory(dataStorePath);
            }
        }

        public void DeleteFile(string dataStorePath)
        {
            // Secondary is asked to delete even if primary throws; primary's error is still
            // thrown afterwards.
            try
            {
                primary.DeleteFile(dataStorePath);
            }
            finally
            {
                secondary.DeleteFile(dataStorePath);
            }
        }

        /// <summary>
        /// If both sides throw, the secondary's exception replaces the primary's, because an
        /// exception leaving a finally block discards the one already in flight.
        /// </summary>
        public void DeleteDirectory(string dataStorePath)
        {
            try
            {
                primary.DeleteDirectory(dataStorePath);
            }
            finally
            {
                secondary.DeleteDirectory(dataStorePath);
            }
        }

        /// <summary>
        /// A new file lands in the secondary whenever the primary throws, so later reads of it
        /// depend on ReadText falling back.
        /// </summary>
        public ITextWriter CreateNewText(string dataStorePath, bool overwriteIfExists)
        {
            try
            {
                return primary.CreateNewText(dataStorePath, overwriteIfExists);
            }
            catch
            {
                return secondary.CreateNewText(dataStorePath, overwriteIfExists);
            }
        }

        public IBinaryWriter CreateNewBinary(string dataStorePath, bool overwriteIfExists)
        {
            try
            {
                return primary.CreateNewBinary(dataStorePath, overwriteIfExists);
            }
            catch
            {
                return secondary.CreateNewBinary(dataStorePath, overwriteIfExists);
            }
        }

        public bool SupportsCreateWriteThroughBinary => primary.SupportsCreateWriteThroughBinary && secondary.SupportsCreateWriteThroughBinary;

        public IBinaryWriter CreateWriteThroughBinary(string dataStorePath, bool overwriteIfExists)
        {
            if (!SupportsCreateWriteThroughBinary)
                throw new InvalidOperationException().StoreFileLine();

            try
            {
                return primary.CreateWriteThroughBinary(dataStorePath, overwriteIfExists);
            }
            catch
            {
                return secondary.CreateWriteThroughBinary(dataStorePath, overwriteIfExists);
            }
        }

        public bool SupportsReadWriteBinary => primary.SupportsReadWriteBinary && secondary.SupportsReadWriteBinary;

        public IBinaryStream ReadWriteBinary(string dataStorePath)
        {
            if (!SupportsReadWriteBinary)
                throw new InvalidOperationException().StoreFileLine();

            try
            {
                return primary.ReadWriteBinary(dataStorePath);
            }
            catch
            {
                return secondary.ReadWriteBinary(dataStorePath);
            }
        }
    }
}
