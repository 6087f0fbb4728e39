// Stand-in for GetDroidModel's ErrorReport: the report zip is written for real; the report server is the folder named by the REPORT_DIR setting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AndroidHost;

namespace GetDroidModel {

	public class ErrorReport {

		// entry name -> text, or entry name -> path of a file read when saving
		private readonly List<KeyValuePair<string, string>> textFiles = new List<KeyValuePair<string, string>>();
		private readonly List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();

		protected void AddTextFile(string entryName, string text) {
			// a later text under the same name replaces the earlier one (info.txt is rebuilt at each save)
			textFiles.RemoveAll(e => e.Key == entryName);
			textFiles.Add(new KeyValuePair<string, string>(entryName, text ?? string.Empty));
		}

		protected void AddFile(string filePath) {
			files.Add(new KeyValuePair<string, string>(Path.GetFileName(filePath), filePath));
		}

		protected void AddDeviceId(string deviceId) {
			AddTextFile("deviceid.txt", deviceId);
		}

		protected virtual void BeforeSaving() {
		}

		public static string Print(Exception exception) {
			var builder = new StringBuilder();
			builder.AppendLine(exception.ToString());
			foreach( DictionaryEntry entry in exception.Data )
				builder.AppendLine($"  {entry.Key}: {entry.Value}");
			return builder.ToString();
		}

		public static string ToFileName(string prefix, string appName, Version appVersion, string platformName) {
			// the UTC time keeps the names of successive reports apart
			return $"{prefix}_{appName}_{appVersion}_{platformName}_{DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}.zip";
		}

		public static void TryDeleteFile(string filePath) {
			try {
				if( !string.IsNullOrEmpty(filePath) )
					File.Delete(filePath);
			}
			catch {
			}
		}

		public bool TrySave(string filePath) {
			try {
				BeforeSaving();
				Directory.CreateDirectory(Path.GetDirectoryName(filePath));
				using( var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write) )
				using( var zip = new ZipArchive(stream, ZipArchiveMode.Create) ) {
					foreach( var textFile in textFiles ) {
						using( var writer = new StreamWriter(zip.CreateEntry(textFile.Key).Open(), new UTF8Encoding(false)) )
							writer.Write(textFile.Value);
					}
					foreach( var file in files ) {
						using( var input = new FileStream(file.Value, FileMode.Open, FileAccess.Read, FileShare.ReadWrite) )
						using( var output = zip.CreateEntry(file.Key).Open() )
							input.CopyTo(output);
					}
				}
				return true;
			}
			catch {
				TryDeleteFile(filePath);
				return false;
			}
		}

		public async Task<bool> TrySaveAndSendAsync(string filePath, CancellationToken cancellationToken, IProgress<int> progress) {
			progress?.Report(0);
			if( !TrySave(filePath) )
				return false;
			progress?.Report(50);
			bool sent = await Task.Run(() => TrySend(filePath, cancellationToken));
			if( sent )
				progress?.Report(100);
			return sent;
		}

		public static void BeginSendUnsentReports(string directoryPath) {
			Task.Run(() => {
				try {
					if( !Directory.Exists(directoryPath) )
						return;
					foreach( var filePath in Directory.GetFiles(directoryPath, "*.zip") )
						TrySend(filePath, CancellationToken.None);
				}
				catch {
				}
			});
		}

		// delivers the saved report to the server folder; without one, the report stays where it is for a later try
		private static bool TrySend(string filePath, CancellationToken cancellationToken) {
			try {
				cancellationToken.ThrowIfCancellationRequested();
				string serverPath = Settings.Get("REPORT_DIR");
				if( string.IsNullOrEmpty(serverPath) )
					return false;
				Directory.CreateDirectory(serverPath);
				File.Move(filePath, Path.Combine(serverPath, Path.GetFileName(filePath)), true);
				return true;
			}
			catch {
				return false;
			}
		}
	}
}
