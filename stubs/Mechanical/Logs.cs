// Stand-in for the Mechanical library: Mechanical.Common.Logs (AdvancedLogEntrySerializer, the rotating log file writer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.DataStores;
using Mechanical.IO;
using Mechanical.IO.FileSystem;

namespace Mechanical.Common.Logs
{
	// Writes log entries to text files in the root of a file system. A file is named
	// "<ext>_<yyyyMMddHHmmss UTC>_<n>.<ext>" and is opened with its first entry; it is closed when it
	// grows past maxLogFileSize or by StartNewLogFile. Entries wait in memory until
	// maxLogEntriesInMemory are queued or flushInterval has passed (both null: written at once).
	// Nothing is written while the drive has less than minimumFreeSpaceOnAdvancedDrive bytes free.
	public class AdvancedLogEntrySerializer : ILog, IDisposable
	{
		private const string TimestampFormat = "yyyyMMddHHmmss";

		private readonly object sync = new object();
		private readonly IFileSystem fileSystem;
		private readonly TimeSpan? flushInterval;
		private readonly int? maxLogEntriesInMemory;
		private readonly long maxLogFileSize;
		private readonly long minimumFreeSpace;
		private readonly string extension;
		private readonly List<string> queue = new List<string>();
		private DateTime lastFlushUtc = DateTime.UtcNow;
		private ITextWriter writer;
		private string currentFileName; // host file name
		private long currentFileSize;
		private bool isDisposed;

		public AdvancedLogEntrySerializer(IFileSystem fileSystem, TimeSpan? flushInterval, int? maxLogEntriesInMemory, long maxLogFileSize, long minimumFreeSpaceOnAdvancedDrive, string logFileExtension)
		{
			Ensure.That(fileSystem).NotNull();
			Ensure.That(fileSystem.EscapesNames).IsTrue(() => new ArgumentException("The file system must escape names (log files have extensions)!"));
			Ensure.That(maxLogFileSize).IsPositive();
			Ensure.That(minimumFreeSpaceOnAdvancedDrive).NonNegative();
			Ensure.That(logFileExtension).NotNullOrWhiteSpace();

			this.fileSystem = fileSystem;
			this.flushInterval = flushInterval;
			this.maxLogEntriesInMemory = maxLogEntriesInMemory;
			this.maxLogFileSize = maxLogFileSize;
			this.minimumFreeSpace = minimumFreeSpaceOnAdvancedDrive;
			this.extension = logFileExtension;
		}

		public void Debug(string message, Exception ex = null) => Add("DEBUG", message, ex);
		public void Warn(string message, Exception ex = null) => Add("WARN", message, ex);
		public void Error(string message, Exception ex = null) => Add("ERROR", message, ex);

		private void Add(string level, string message, Exception ex)
		{
			var sb = new StringBuilder();
			sb.Append(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)).Append(" [").Append(level).Append("] ").Append(message);
			if (ex != null)
				sb.Append('\n').Append(SafeString.DebugPrint(ex).TrimEnd());
			lock (sync)
			{
				if (isDisposed)
					return;
				queue.Add(sb.ToString());
				bool flush = (flushInterval is null && maxLogEntriesInMemory is null)
					|| (maxLogEntriesInMemory.HasValue && queue.Count >= maxLogEntriesInMemory.Value)
					|| (flushInterval.HasValue && DateTime.UtcNow - lastFlushUtc >= flushInterval.Value);
				if (flush)
					Flush();
			}
		}

		// Logging must not break the caller: a failed write drops the queued entries.
		private void Flush()
		{
			lastFlushUtc = DateTime.UtcNow;
			try
			{
				foreach (var entry in queue)
				{
					if (writer is null && !Open())
						break;
					WriteLine(entry);
					if (currentFileSize >= maxLogFileSize)
						Close("the maximum log file size was reached");
				}
				writer?.Flush();
			}
			catch (Exception)
			{
				CloseQuietly();
			}
			queue.Clear();
		}

		private void WriteLine(string text)
		{
			writer.Write(text);
			writer.WriteLine();
			currentFileSize += Encoding.UTF8.GetByteCount(text) + 1;
		}

		private bool HasFreeSpace()
		{
			if (!fileSystem.SupportsToHostDirectoryPath)
				return true;
			string root = Path.GetPathRoot(fileSystem.ToHostDirectoryPath(string.Empty));
			return string.IsNullOrEmpty(root) || new DriveInfo(root).AvailableFreeSpace >= minimumFreeSpace;
		}

		private bool Open()
		{
			if (!HasFreeSpace())
				return false;
			string timestamp = DateTime.UtcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture);
			var existing = new HashSet<string>(fileSystem.GetFileNames(), DataStore.Comparer);
			string hostName;
			for (int n = 1; ; n++)
			{
				hostName = string.Format(CultureInfo.InvariantCulture, "{0}_{1}_{2}.{0}", extension, timestamp, n);
				if (!existing.Contains(DataStore.EscapeName(hostName)))
					break;
			}
			writer = fileSystem.CreateNewText(DataStore.EscapeName(hostName), overwriteIfExists: false);
			currentFileName = hostName;
			currentFileSize = 0;
			return true;
		}

		private void Close(string reason)
		{
			WriteLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " Log file closed: " + reason);
			writer.Dispose();
			writer = null;
			currentFileName = null;
		}

		private void CloseQuietly()
		{
			try
			{
				writer?.Dispose();
			}
			catch (Exception)
			{
			}
			writer = null;
			currentFileName = null;
		}

		// Writes what is queued, closes the current file with the reason; the next entry opens a new file.
		public void StartNewLogFile(string reason)
		{
			lock (sync)
			{
				if (isDisposed)
					return;
				Flush();
				try
				{
					if (writer != null)
						Close(reason);
				}
				catch (Exception)
				{
					CloseQuietly();
				}
			}
		}

		private bool IsLogFileName(string hostName)
		{
			if (!string.Equals(Path.GetExtension(hostName), "." + extension, StringComparison.OrdinalIgnoreCase))
				return false;
			string[] fields = Path.GetFileNameWithoutExtension(hostName).Split('_');
			return fields.Length == 3
				&& string.Equals(fields[0], extension, StringComparison.OrdinalIgnoreCase)
				&& DateTime.TryParseExact(fields[1], TimestampFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out _);
		}

		// Every log file but the one being written, oldest first: Key is the file path, Value its text.
		public KeyValuePair<string, string>[] GetClosedLogFiles()
		{
			lock (sync)
			{
				var result = new List<KeyValuePair<string, string>>();
				foreach (var name in fileSystem.GetFileNames().OrderBy(n => n, DataStore.Comparer))
				{
					string hostName = DataStore.UnescapeName(name);
					if (!IsLogFileName(hostName) || string.Equals(hostName, currentFileName, StringComparison.Ordinal))
						continue;
					string content;
					using (var reader = fileSystem.ReadText(name))
						content = reader.ReadToEnd();
					string path = fileSystem.SupportsToHostFilePath ? fileSystem.ToHostFilePath(name) : hostName;
					result.Add(new KeyValuePair<string, string>(path, content));
				}
				return result.ToArray();
			}
		}

		public void Dispose()
		{
			lock (sync)
			{
				if (isDisposed)
					return;
				Flush();
				CloseQuietly();
				isDisposed = true;
			}
		}
	}
}
