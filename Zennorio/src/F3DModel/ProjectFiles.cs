using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using System.Xml.Linq;

using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Zennorio.F3DModel
{
	public class ProjectFiles
	{
		public const string AndroidProjectFileName = "project.xml";
		private const string DesktopProjectFileName = "project.f3d";
		/// <summary>
		/// Stored without compression, so recordings go into the archive as written and each
		/// entry's size equals its source length.
		/// </summary>
		private const Deflater.CompressionLevel ProjectCompression = Deflater.CompressionLevel.NO_COMPRESSION;

		public string ExtractedFilesDir { get; }
		private readonly bool hasAndroidContent;

		/// <summary>
		/// The path is made absolute once, so later comparisons against scanned full paths match
		/// whatever relative form was passed in.
		/// </summary>
		public ProjectFiles(string extractionDirPath, bool cleanDirNow, bool androidContent)
		{
			ExtractedFilesDir = Path.GetFullPath(extractionDirPath);
			hasAndroidContent = androidContent;
			if (cleanDirNow)
				CleanExtractionDir(deleteBaseDirectory: false);
		}

		private void UncompressToExctractionDir(Stream inputStream)
		{
			using ZipInputStream s = new ZipInputStream(inputStream);
			s.IsStreamOwner = true; // Make sure the Zip input stream will close the actual file stream when it gets closed.

			INameTransform nameTransform = new WindowsNameTransform(ExtractedFilesDir, false);
			for (ZipEntry entry; (entry = s.GetNextEntry()) != null;)
			{
				// Only regular file entries are written; folders come into being when a file
				// inside them is created.
				if (entry.IsDirectory || !entry.IsFile)
					continue;

				// Remove the file name and path from extracted entry path/name (using the name transformer for sanitizing not to overwrite files outisde destination dir).
				string entryFilePath = nameTransform.TransformFile(entry.Name);
				// The transform may yield an empty name for an entry it rejects; such entries are
				// skipped rather than written.
				if (string.IsNullOrEmpty(entryFilePath))
					continue;

				// Possibly create the full dir path before writing a file.
				Directory.CreateDirectory(Path.GetDirectoryName(entryFilePath));

				// An existing file of the same name is truncated and overwritten.
				using var output = File.Create(entryFilePath);
				s.CopyTo(output);
			}
		}

		private void CreateZipIn(Stream outputStream, bool leaveOpen)
		{
			// Runs before scanning so the removed folder's files never reach the archive.
			DeleteSystemVolumeInformation(ExtractedFilesDir);

			// The target may hold an earlier, longer archive; truncating keeps stale trailing
			// bytes out of the new one.
			outputStream.SetLength(0);

			// Create zip file content builder with all files in extracted directory.
			ZipFileBuilder zip = ZipFileBuilder.Scan(ExtractedFilesDir, filter: null);

			// Add control files in specific order to beginning of zip file. Files can only be added if they are inside extraction directory.
			zip.AddRootFile(AndroidProjectFileName);
			// Only the file that exists is added, so archives hold one project file or both in
			// this fixed order, Android first.
			zip.AddRootFile(DesktopProjectFileName);

			// The data files must also be ordered specifically. Adding files inside extraction directory that are not recorded in project xml will cause project corruption.
			zip.AddRootDir("recordings");

			// Add all extraction directory files that have not been marked as control or data files.
			zip.AddRemainingFiles();

			// Create zip file.
			zip.SaveTo(outputStream, leaveOpen);
		}

		/// <summary>
		/// Checks only that the project file for the current content kind is present and parses as
		/// XML with a root; other entries are not verified. Any exception counts as unhealthy.
		/// </summary>
		private bool IsProjectFileHealthy(Stream projectStream, bool leaveOpen)
		{
			try
			{
				// The stream was just written, so it must be rewound before reading it back.
				projectStream.Position = 0;

				// Try to open project xml inside zip file.
				using var zipIn = new ZipInputStream(projectStream);
				zipIn.IsStreamOwner = !leaveOpen;
				string projectFileName = hasAndroidContent ? AndroidProjectFileName : DesktopProjectFileName;
				for (ZipEntry entry; (entry = zipIn.GetNextEntry()) != null;)
					if (string.Equals(entry.Name, projectFileName, StringComparison.OrdinalIgnoreCase))
						return XDocument.Load(zipIn)?.Root != null;
			}
			catch (Exception ex)
			{
				Log.Error("Project file failed health check!", ex);
			}
			return false;
		}

		/// <summary>Deletes Window's internal System Volume Information folder if present.</summary>
		private static void DeleteSystemVolumeInformation(string dirPath)
		{
			// Listed up front, so folders deleted inside an already removed one simply fail
			// quietly in TryDeleteDir.
			string[] subDirs = Directory.GetDirectories(dirPath, "*", SearchOption.AllDirectories);
			foreach (string subDirPath in subDirs)
			{
				string subDirName = Path.GetFileName(subDirPath);
				if (string.Equals("System Volume Information", subDirName, StringComparison.OrdinalIgnoreCase))
					TryDeleteDir(subDirPath, recursive: true);
			}
		}

		/// <summary>Tries to remove directory without throwing exception if directory does not exist or if deletion failed.</summary>
		private static void TryDeleteDir(string directoryPath, bool recursive)
		{
			try
			{
				if (Directory.Exists(directoryPath))
					Directory.Delete(directoryPath, recursive);
			}
			catch 
			{
			}
		}

		/// <summary>Tries to remove file without throwing exception if file does not exist or deletion failed.</summary>
		private static void TryDeleteFile(string filePath, bool throwOnDeleteFail)
		{
			// When throwing is wanted, a missing file is still not an error; only a failed delete
			// of an existing file throws.
			if (throwOnDeleteFail)
			{
				if (File.Exists(filePath))
					File.Delete(filePath);
				return;
			}
			try
			{
				File.Delete(filePath);
			}
			catch 
			{
			}
		}

		/// <summary>Extracts F3D/Zip file content to extraction directory. Any files with same name will get overwritten (no deleting of extracted dir).</summary>
		public void ExtractFrom(Stream zipStream, bool cleanExtractionDir)
		{
			// Created first so cleaning and extraction both have a folder to work in.
			Directory.CreateDirectory(ExtractedFilesDir);
			if (cleanExtractionDir)
				CleanExtractionDir(deleteBaseDirectory: false);
			UncompressToExctractionDir(zipStream);
		}

		/// <summary>
		/// Builds and checks the whole archive in memory before the target stream is requested, so
		/// a failed check leaves the target untouched and returns false.
		/// </summary>
		public bool SaveTo(Func<Stream> getZipStream)
		{
			if (getZipStream == null)
				throw new ArgumentNullException(nameof(getZipStream));

			// Save Zip file to MemoryStream.
			using (var zipMem = new MemoryStream())
			{
				CreateZipIn(zipMem, leaveOpen: true);
				if (!IsProjectFileHealthy(zipMem, leaveOpen: true))
					return false;

				// Copy Zip file from MemoryStream to the real file on disk.
				zipMem.Position = 0;
				// The target stream is disposed here after copying.
				using var zipFile = getZipStream();
				zipMem.CopyTo(zipFile);
			}

			// Collect .NET garbage to keep memory usage under control.
			GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
			// The in-memory archive can be large; the compaction setting resets after this one
			// collection.
			GC.Collect();

			return true;
		}

		/// <param name="deleteBaseDirectory">If true, extraction directory path will be removed as well.</param>
		public void CleanExtractionDir(bool deleteBaseDirectory)
		{
			if (!Directory.Exists(ExtractedFilesDir))
				return;

			if (deleteBaseDirectory)
			{
				TryDeleteDir(ExtractedFilesDir, recursive: true);
				return;
			}

			// Subfolders go first; the file pass then removes whatever survived, including files
			// in folders whose deletion failed.
			string[] subDirs = Directory.GetDirectories(ExtractedFilesDir, "*", SearchOption.TopDirectoryOnly);
			foreach (string subDirPath in subDirs)
				TryDeleteDir(subDirPath, recursive: true);

			string[] files = Directory.GetFiles(ExtractedFilesDir, "*", SearchOption.AllDirectories);
			foreach (string filePath in files)
				TryDeleteFile(filePath, throwOnDeleteFail: false);
		}

		/// <summary>Project.xml needs to be present in project file for it to be of any use.</summary>
		public bool WriteProjectXml(XElement projectXml)
		{
			string projectFileName = hasAndroidContent ? AndroidProjectFileName : DesktopProjectFileName;
			string projectFilePath = Path.Combine(ExtractedFilesDir, projectFileName);
			// Write-through plus flushing to disk aims to have the project file physically written
			// before returning.
			using (var projectFile = new FileStream(projectFilePath, FileMode.Create, FileAccess.Write, FileShare.Read, bufferSize: 4096, FileOptions.WriteThrough))
			{
				// Create a project xml to be stored in file.
				XElementHelper.SaveRoot(projectFile, projectXml);
				projectFile.Flush(flushToDisk: true);
			}
			if (!File.Exists(projectFilePath))
			{
				Log.Error($"No project file created at filePath == {projectFilePath}");
				return false;
			}
			return true;
		}

		/// <summary>
		/// Keeps two lists: every file found by scanning, and the ordered subset chosen for the
		/// archive. A file is archived only if the scan found it, and at most once, so the add
		/// calls decide entry order.
		/// </summary>
		private class ZipFileBuilder
		{
			private readonly struct EntrySource
			{
				internal EntrySource(string fullFilePath)
				{
					FullFilePath = fullFilePath;
				}

				internal string FullFilePath { get; }

				/// <summary>
				/// The argument is made absolute, but FullFilePath is compared as stored, so it
				/// must already be absolute.
				/// </summary>
				internal bool HasFilePath(string str) => string.Equals(FullFilePath, Path.GetFullPath(str), StringComparison.OrdinalIgnoreCase);

				/// <summary>
				/// Looks at the immediate parent folder only, e.g. "dir/recordings/a.wav" matches
				/// "recordings" but "dir/recordings/x/a.wav" does not.
				/// </summary>
				internal bool HasLastDirName(string str) => string.Equals(Path.GetFileName(Path.GetDirectoryName(FullFilePath)), str, StringComparison.OrdinalIgnoreCase);
			}

			private readonly string fullDirPath;
			private readonly List<EntrySource> allEntries = new List<EntrySource>();
			private readonly List<EntrySource> zipEntries = new List<EntrySource>();

			private ZipFileBuilder(string rootDirPath)
			{
				fullDirPath = Path.GetFullPath(rootDirPath);
			}

			internal static ZipFileBuilder Scan(string dirPath, IScanFilter filter)
			{
				var result = new ZipFileBuilder(dirPath);
				var scanner = filter == null
					? new FileSystemScanner((string)null, (string)null)
					: new FileSystemScanner(filter, filter); // Scan all files including those in subdirectories.
				scanner.ProcessFile += (sender, e) =>
				{
					// A scanner that has stopped still raises the event; the file is ignored then.
					if (!e.ContinueRunning)
						return;
					result.allEntries.Add(new EntrySource(e.Name));
				};
				scanner.Scan(directory: result.fullDirPath, recurse: true);
				return result;
			}

			private static bool ContainsFilePath(List<EntrySource> list, string filePath)
			{
				foreach (var entry in list)
					if (entry.HasFilePath(filePath))
						return true;
				return false;
			}

			/// <summary>Copies all bytes from source stream to destination stream and stores total copied bytes count to 'bytesCopied' control variable.</summary>
			private static void StreamCopy(Stream sourceStream, Stream destinationStream, out long bytesCopied)
			{
				if (sourceStream == null)
					throw new ArgumentNullException(nameof(sourceStream));
				if (destinationStream == null)
					throw new ArgumentNullException(nameof(destinationStream));
				// A stream that can neither read nor write is treated as disposed.
				if (!sourceStream.CanRead && !sourceStream.CanWrite)
					throw new ObjectDisposedException("Source stream is closed!");
				if (!destinationStream.CanRead && !destinationStream.CanWrite)
					throw new ObjectDisposedException("Destination stream is closed!");
				if (!sourceStream.CanRead)
					throw new NotSupportedException("Source stream not readable!");
				if (!destinationStream.CanWrite)
					throw new NotSupportedException("Destination stream not writable!");

				bytesCopied = 0;
				var buffer = new byte[81920];
				for (int bytesRead; (bytesRead = sourceStream.Read(buffer, 0, buffer.Length)) != 0;)
				{
					destinationStream.Write(buffer, 0, bytesRead);
					bytesCopied += bytesRead;
				}
			}

			internal bool ContainsFilePath(string filePath)
			{
				return ContainsFilePath(zipEntries, filePath);
			}

			internal bool IsKnownFilePath(string filePath)
			{
				return ContainsFilePath(allEntries, filePath);
			}

			/// <summary>
			/// Returns false for files that are missing, already queued, or were not found by the
			/// initial scan; files created after the scan are never added.
			/// </summary>
			internal bool AddFilePath(string filePath)
			{
				string fullFilePath = Path.GetFullPath(filePath);
				if (!File.Exists(fullFilePath))
					return false;
				if (ContainsFilePath(fullFilePath))
					return false;
				if (!IsKnownFilePath(fullFilePath))
					return false;
				zipEntries.Add(new EntrySource(fullFilePath));
				return true;
			}

			internal bool AddRootFile(string fileNameAndExt)
			{
				string path = Path.Combine(fullDirPath, fileNameAndExt);
				return AddFilePath(path);
			}

			internal void AddRootDir(string dirName)
			{
				string rootedDataDirPath = Path.GetFullPath(Path.Combine(fullDirPath, dirName));
				if (!Directory.Exists(rootedDataDirPath)) // Files are added using dir scanner.
					return;
				// Nested files are included, but only those whose direct parent is named
				// "recordings" get their size set when saving.
				string[] files = Directory.GetFiles(rootedDataDirPath, "*", SearchOption.AllDirectories);
				foreach (string filePath in files)
					AddFilePath(filePath);
			}

			/// <summary>Adds all known files that are not present in zip entries list.</summary>
			internal void AddRemainingFiles()
			{
				// Already queued files are rejected by AddFilePath, so the earlier ordering is
				// kept.
				foreach (var entry in allEntries)
					AddFilePath(entry.FullFilePath);
			}

			internal void SaveTo(Stream stream, bool leaveOpen)
			{
				using var zip = new ZipOutputStream(stream);
				zip.SetLevel((int)ProjectCompression); // 0 - No compression, 9 - maximum compression.
				zip.IsStreamOwner = !leaveOpen; // Close zip stream when zip output stream gets closed - when leaveOpen is false.
				var entryFactory = new ZipEntryFactory();
				// Entry names become relative to the root folder, matching how extraction places
				// them back.
				entryFactory.NameTransform = new ZipNameTransform(fullDirPath);
				foreach (EntrySource entry in zipEntries)
				{
					try
					{
						// https://github.com/icsharpcode/SharpZipLib/wiki/Zip-Samples
						using var sourceStream = File.Open(entry.FullFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						ZipEntry zipEntry = entryFactory.MakeFileEntry(entry.FullFilePath); // Name of the ZipEntry will be overwritten.
						zip.PutNextEntry(zipEntry);
						StreamCopy(sourceStream, zip, out long bytesCopied);
						// Size is set after the data is written, from the count actually copied.
						if (entry.HasLastDirName("recordings"))
							zipEntry.Size = bytesCopied; // Audio can be uncompressed, uncompression requires size set. Currently Zip writer tries to seek, which does not work in Universal Windows.
						zip.CloseEntry();
					}
					catch (Exception ex)
					{
						// A failing file is logged and fails the save, so no archive missing it is
						// written.
						Log.Error($"Failed to write ZIP entry! ({entry.FullFilePath})", ex);
						throw;
					}
				}
			}
		}
	}
}
