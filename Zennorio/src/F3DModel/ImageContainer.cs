/*
 * Manages a flat folder named images inside the project's extracted-files directory, where image
 * files are listed, read, written through a stream, copied in and deleted. Every path is built by
 * joining that folder with a file name the caller supplies. Each write or delete calls the owning
 * project's MarkAsChanged, so the unsaved-changes flag is set. Listing also removes zero-length
 * files from disk, so Contains, which relies on the listing, deletes them too.
 */
using Mechanical.Conditions;
using System;
using System.IO;
using System.Linq;

namespace Zennorio.F3DModel
{
    public class ImageContainer
    {
        private const string ImagesDirectoryName = "images";

        private readonly Project project;

        internal ImageContainer(Project proj)
        {
            project = proj ?? throw new ArgumentNullException(nameof(proj));
        }

        /// <summary>
        /// Throws instead of returning false for a missing file, so a file that vanishes between
        /// the directory listing and this check makes GetFileNames throw.
        /// </summary>
        bool IsFileEmpty(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException("File does not exist! (" + filePath + ")");

            return new FileInfo(filePath).Length == 0;
        }

        string ImagesDirPath => Path.Combine(project.Files.ExtractedFilesDir, ImagesDirectoryName);

        public string[] GetFileNames()
        {
            var allFiles = Directory.Exists(ImagesDirPath)
                ? Directory.GetFiles(ImagesDirPath)
                : new string[0];

            // The empty files are collected into an array before any are deleted. Without it, the
            // lazy query would run again inside Except below, after the files are gone, and
            // IsFileEmpty would throw FileNotFoundException.
            var emptyFiles = allFiles.Where(path => IsFileEmpty(path)).ToArray();
            foreach (var empty in emptyFiles)
                File.Delete(empty);

            // The deleted files are left out of the listing without checking them again.
            return allFiles
                .Except(emptyFiles)
                .Select(path => Path.GetFileName(path))
                .ToArray();
        }

        /// <summary>
        /// Names are compared case-insensitively, so a.png matches a stored A.PNG. Each call lists
        /// the folder again and deletes any empty files it finds.
        /// </summary>
        public bool Contains(string fileName)
        {
            foreach (var name in GetFileNames())
                if (StringComparer.OrdinalIgnoreCase.Equals(name, fileName))
                    return true;

            return false;
        }

        internal string GetFullPath(string fileName)
        {
            return Path.Combine(ImagesDirPath, fileName);
        }

        public Stream GetFile(string fileName)
        {
            return File.Open(GetFullPath(fileName), FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        public Stream AddFileStream(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                throw new ArgumentException("Invalid file name!").Store(nameof(fileName), fileName);

            Directory.CreateDirectory(ImagesDirPath);

            // FileMode.Create truncates an existing file of the same name. The caller owns the
            // returned stream and must dispose it. The project is marked changed as soon as the
            // stream opens, before any bytes are written.
            var stm = File.Open(GetFullPath(fileName), FileMode.Create, FileAccess.Write, FileShare.Read);
            project.MarkAsChanged();

            return stm;
        }

        public void AddFilePath(string sourcefilePath, string destinationFileName)
        {
            if (!File.Exists(sourcefilePath))
                throw new FileNotFoundException("Could not find file: " + sourcefilePath + "!");

            if (string.IsNullOrEmpty(destinationFileName))
                throw new ArgumentException("Invalid destination file name!").Store(nameof(destinationFileName), destinationFileName);

            Directory.CreateDirectory(ImagesDirPath);

            var destinationFilePath = GetFullPath(destinationFileName);
            // overwrite: true replaces an existing image with the same destination name instead of
            // throwing.
            File.Copy(sourcefilePath, destinationFilePath, overwrite: true);
            project.MarkAsChanged();
        }

        public void DeleteFile(string fileName)
        {
            var filePath = GetFullPath(fileName);
            // A missing file is ignored and leaves the unsaved-changes flag untouched.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                project.MarkAsChanged();
            }
        }
    }
}
