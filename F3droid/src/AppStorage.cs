/*
 * Resolves and manages where the app keeps its files on Android: private internal storage for
 * logs, trash, extracted projects and e-mail attachments, plus a project directory that is either
 * a plain file-system path (legacy) or a Storage Access Framework tree URI. LegacyOrSAF is the
 * entry point for project file operations. Its methods check StorageAccessFramework.IsActive, and
 * where a path or URI is passed also whether it is a URI, then use either DocumentFile calls or
 * System.IO. The chosen project location lives in AppModel.GeneralSettings, as StorageDirPath for
 * legacy mode or ProjectsDirectoryUri for SAF, and some members throw if those settings were never
 * loaded. Choosing a SAF tree moves internal project files into it, and the trash, log and
 * attachment clean-up methods catch and log their own failures.
 */
using Android.Content;
using AndroidX.DocumentFile.Provider;

using Zennorio.Common;

using Mechanical.Core;
using Mechanical.IO.FileSystem;

using MathNet.Numerics;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace F3droid
{
	public static class AppStorage
	{
		private const string AppDirectoryName = "arborsonic3d";
		private const string LogDirectoryName = "logs";
		internal const string AppSettingsFileName = "appSettings.xml";

		/// <summary>
		/// Equality comparer for file paths that looks only at the final name component, ignoring
		/// case with ordinal rules. NameAndExt compares the name with its extension, so
		/// "a/Proj.F3DX" equals "b/proj.f3dx". NameWithoutExt drops the extension, so "proj.f3d"
		/// also equals "proj.f3dx". The private constructor limits use to these two shared
		/// instances.
		/// </summary>
		internal class FileNameComparer :
			IEqualityComparer<string>
		{
			private static readonly StringComparer Comparer = StringComparer.OrdinalIgnoreCase;
			internal static readonly FileNameComparer NameAndExt = new FileNameComparer() { CompareExtension = true };
			internal static readonly FileNameComparer NameWithoutExt = new FileNameComparer() { CompareExtension = false };

			private FileNameComparer()
			{
			}

			private bool CompareExtension
			{
				get;
				set;
			}

			private string GetFileName(string str)
			{
				if (!this.CompareExtension)
				{
					return Path.GetFileNameWithoutExtension(str);
				}
				else
				{
					return Path.GetFileName(str);
				}
			}

			/// <summary>
			/// Both sides are reduced to their file name before comparing, so directory parts never
			/// affect the result.
			/// </summary>
			public bool Equals(string x, string y) => FileNameComparer.Comparer.Equals(GetFileName(x), GetFileName(y));

			/// <summary>
			/// Hashes the same reduced name that Equals compares, so two paths that compare equal
			/// also hash equally, as HashSet and Dictionary require.
			/// </summary>
			public int GetHashCode(string obj) => FileNameComparer.Comparer.GetHashCode(GetFileName(obj));
		}

		/// <summary>
		/// Guards the lazy creation of logFileSystem. InitializeLog takes the same lock again,
		/// which works because C# monitors are re-entrant.
		/// </summary>
		private static readonly object logLock = new object();

		private static IFileSystem logFileSystem;

		/// <summary>
		/// Creates the log file system on first access and returns the same instance afterwards.
		/// The lock keeps concurrent first calls from building two instances.
		/// </summary>
		public static IFileSystem LogFileSystem
		{
			get
			{
				lock (logLock)
				{
					if (logFileSystem is null)
					{
						InitializeLog();
					}

					return logFileSystem;
				}
			}
		}

		private static void InitializeLog()
		{
			lock (logLock)
			{
				// Second check inside the lock, so a caller that waited on the lock does not
				// replace an instance another thread has just created.
				if (logFileSystem != null)
				{
					return;
				}

				// The directory must exist before DirectoryFileSystem is built on it.
				// CreateDirectory does nothing if it already exists.
				_ = System.IO.Directory.CreateDirectory(AppStorage.InternalStorage.LogDirPath);
				logFileSystem = new DirectoryFileSystem(AppStorage.InternalStorage.LogDirPath, true);
			}
		}

		public static string ErrorReportsDirectoryPath => Path.Combine(
			AndroidStorage.InternalFilePath,
			"errorReports");

		public static string TrashDirectoryPath => Path.Combine(
			AndroidStorage.InternalFilePath,
			"trash");

		/// <summary>
		/// Moves a file into the trash directory under a timestamp-prefixed name instead of
		/// deleting it. A missing file is ignored, and any failure is logged as a warning rather
		/// than thrown.
		/// </summary>
		public static void MoveToTrash(string filePath)
		{
			try
			{
				if (!File.Exists(filePath))
				{
					return;
				}

				_ = System.IO.Directory.CreateDirectory(TrashDirectoryPath);
				// The quota runs before the move and counts only files already in the trash, so
				// right after a move the trash can exceed the limit by the size of the new file.
				EnforceTrashQuota();

				// Sortable UTC stamp in the form yyyy-MM-ddTHH_mm_ssZ_, with colons replaced
				// because they are awkward in file names. Names therefore sort oldest first, which
				// EnforceTrashQuota depends on, and two files of the same name trashed in
				// different seconds do not collide.
				string timestamp = DateTime.UtcNow.ToString("s").Replace(':', '_') + "Z_";
				string destFilePath = Path.Combine(TrashDirectoryPath, timestamp + Path.GetFileName(filePath));
				File.Move(filePath, destFilePath);
			}

			catch (Exception ex)
			{
				Log.Warn("Failed to move file to trash!", ex);
			}
		}

		/// <summary>
		/// Deletes trash files, oldest first, until their total size is at most 100 MiB
		/// (104,857,600 bytes).
		/// </summary>
		private static void EnforceTrashQuota()
		{
			const long maxTotalBytes = 100L * 1024L * 1024L;

			List<FileInfo> files = new DirectoryInfo(TrashDirectoryPath)
				.GetFiles("*", SearchOption.AllDirectories)
				.ToList();

			// Sorting by name puts files in trash order because each name starts with the UTC
			// timestamp from MoveToTrash. Files in subdirectories are included and sorted by their
			// bare names.
			files.Sort((FileInfo x, FileInfo y) => StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name));

			// The total is recomputed after each deletion. The loop can only run while the sum is
			// positive, so the list is never empty when files[0] is read.
			while (files.Sum(f => f.Length) > maxTotalBytes)
			{
				FileInfo f = files[0];
				files.RemoveAt(0);
				f.Delete();
			}
		}

		/// <summary>
		/// Copies every .f3d and .f3dx file from the top level of the internal root and projects
		/// directories into the chosen SAF tree, then deletes each source that was copied. Copies
		/// use overwrite: false, so a file whose name already exists in the tree is not replaced.
		/// </summary>
		private static void MoveInternalProjectsToSAF(StorageAccessFramework.TreeUri destinationTreeUri)
		{
			if (destinationTreeUri == null)
			{
				throw new ArgumentNullException(nameof(destinationTreeUri));
			}

			List<string> projectFilePaths = new List<string>();

			// NOTE: We only add project files to the destination dir here:

			if (Directory.Exists(AppStorage.InternalStorage.RootDirPath))
			{
				projectFilePaths.AddRange(Directory.GetFiles(
					AppStorage.InternalStorage.RootDirPath,
					"*",
					SearchOption.TopDirectoryOnly));
			}

			if (Directory.Exists(AppStorage.InternalStorage.ProjectsDirPath))
			{
				projectFilePaths.AddRange(Directory.GetFiles(
					AppStorage.InternalStorage.ProjectsDirPath,
					"*",
					SearchOption.TopDirectoryOnly));
			}

			foreach (string sourceFilePath in projectFilePaths
				.Where((string path) => HasProjectFileExtension(path))
				.ToArray())
			{
				string projectFileName = Path.GetFileName(sourceFilePath);

				bool success = StorageAccessFramework.CopyFile(
					sourceFilePath,
					destinationTreeUri,
					projectFileName,
					"application/octet-stream",
					overwrite: false);

				// demo.f3dx is deleted even when its copy fails, for example when the tree already
				// holds one, so the internal copy does not linger after the move.
				if (success || string.Equals(projectFileName, "demo.f3dx", StringComparison.Ordinal))
				{
					File.Delete(sourceFilePath);
				}
			}
		}

		/// <summary>
		/// Case-insensitive check for the two project extensions. A null path gives a null
		/// extension and therefore false.
		/// </summary>
		private static bool HasProjectFileExtension(string filePath)
		{
			string ext = Path.GetExtension(filePath);

			return
				string.Equals(ext, ".f3dx", StringComparison.OrdinalIgnoreCase) ||
				string.Equals(ext, ".f3d", StringComparison.OrdinalIgnoreCase);
		}

		public static class InternalStorage
		{
			public static string RootDirPath => AndroidStorage.InternalFilePath;

			public static string ProjectsDirPath => Path.Combine(
				RootDirPath,
				"projects");

			public static string AppSettingsFilePath => Path.Combine(
				RootDirPath,
				AppStorage.AppSettingsFileName);



			public static string ExtractionRootDirPath => Path.Combine(
				AndroidStorage.InternalFilePath,
				"extractedProjects");

			/// <summary>
			/// Joins the name onto the extraction root without creating the directory or checking
			/// the name.
			/// </summary>
			public static string GetExtractionDirPath(string projectNameWithoutExt)
			{
				return Path.Combine(ExtractionRootDirPath, projectNameWithoutExt);
			}



			internal static string LogDirPath => Path.Combine(
				AndroidStorage.InternalFilePath,
				AppStorage.LogDirectoryName);

			/// <summary>
			/// Deletes every log file older than MaxLogFileLifespan, searching subdirectories too.
			/// The age comes from the file name, not the file system.
			/// </summary>
			public static void DeleteOldLogFiles()
			{
				try
				{
					string[] filePaths = Directory.GetFiles(
						LogDirPath,
						"*",
						SearchOption.AllDirectories);

					DateTime nowUtc = DateTime.UtcNow;
					TimeSpan lifespan = MaxLogFileLifespan;

					foreach (string filePath in filePaths)
					{
						DateTime? creationTimeUtc = TryParseLogFileName(filePath);
						// A file whose name cannot be parsed gets an infinite age, so every file
						// in the log directory that does not follow the naming pattern is deleted
						// too.
						TimeSpan age = (creationTimeUtc.HasValue) ? nowUtc - creationTimeUtc.Value : TimeSpan.MaxValue;
						if (age > lifespan)
						{
							System.IO.File.Delete(filePath);
						}
					}
				}

				catch (Exception ex)
				{
					Log.Error("Failed to delete old log files!", ex);
				}
			}

			private static readonly TimeSpan MaxLogFileLifespan = TimeSpan.FromDays(60);

			private static readonly char[] LogFileNameSeparator = new char[] { '_' };

			/// <summary>
			/// Reads the creation time from a name of the form
			/// f3droidlog_&lt;yyyyMMddHHmmss&gt;_&lt;anything&gt;.&lt;ext&gt;. The prefix is
			/// matched ignoring case, and the time is read as UTC. Any other shape, including a
			/// third part that contains another underscore and so splits into four fields, returns
			/// null.
			/// </summary>
			private static DateTime? TryParseLogFileName(string filePath)
			{
				string[] fields = (Path.GetFileNameWithoutExtension(filePath)?.Split(LogFileNameSeparator) ?? new string[0]);
				if (fields.Length != 3)
				{
					return null;
				}

				if (!string.Equals(fields[0], "f3droidlog", StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				if (!DateTime.TryParseExact(
					fields[1],
					"yyyyMMddHHmmss",
					CultureInfo.InvariantCulture,
					DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
					out DateTime dt))
				{
					return null;
				}

				return dt;
			}

			/// <summary>
			/// Keeps files to be attached to outgoing e-mails in per-time subdirectories named by
			/// their UTC timestamp, and removes directories older than one day.
			/// </summary>
			public static class EmailShareAttachments
			{
				private static string AttachmentsRootDirPath => Path.Combine(
					AppStorage.InternalStorage.RootDirPath,
					"attachments");

				/// <summary>
				/// With UTC input, the K specifier writes "Z", so directory names take the form
				/// yyyy-MM-ddTHH:mm:ssZ and ParseTimestamp can read them back.
				/// </summary>
				private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ssK";

				private static string GetTimestampString(DateTime timestamp)
				{
					// Unspecified is rejected because ToUniversalTime would treat such a value as
					// local time and could shift it.
					if (timestamp.Kind == DateTimeKind.Unspecified)
					{
						throw new ArgumentException("DateTimeKind.Unspecified is not supported!");
					}

					return timestamp.ToUniversalTime().ToString(EmailShareAttachments.TimestampFormat, CultureInfo.InvariantCulture);
				}

				private static DateTime ParseTimestamp(string str)
				{
					return DateTime.ParseExact(
						str,
						EmailShareAttachments.TimestampFormat,
						CultureInfo.InvariantCulture,
						DateTimeStyles.AdjustToUniversal);
				}

				/// <summary>
				/// Builds the directory path for a timestamp and creates it, so callers get a
				/// directory that exists.
				/// </summary>
				private static string CreateDirPath(DateTime attachmentTimestamp)
				{
					string timestampStr = EmailShareAttachments.GetTimestampString(attachmentTimestamp);
					string dirPath = Path.Combine(EmailShareAttachments.AttachmentsRootDirPath, timestampStr);
					_ = System.IO.Directory.CreateDirectory(dirPath);
					return dirPath;
				}

				/// <summary>
				/// Copies inputStream into a new file inside the directory for attachmentTimestamp.
				/// An existing file of the same name is overwritten (FileMode.Create). The input
				/// stream is disposed when the copy ends, whether or not it succeeded.
				/// </summary>
				public static void Add(
					DateTime attachmentTimestamp,
					Stream inputStream,
					string attachmentFileNameAndExt,
					out string attachmentFilePath)
				{
					if (string.IsNullOrWhiteSpace(attachmentFileNameAndExt))
					{
						throw new ArgumentException("Invalid attachment file name!");
					}

					string timestampDirPath = EmailShareAttachments.CreateDirPath(attachmentTimestamp);
					// Only the last part of the name is used, so a name containing directory
					// separators stays inside the timestamp directory.
					attachmentFilePath = Path.Combine(timestampDirPath, Path.GetFileName(attachmentFileNameAndExt));

					using (inputStream)
					using (var stream = new FileStream(attachmentFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						inputStream.CopyTo(stream);
					}
				}

				/// <summary>
				/// Opens pathOrUri through LegacyOrSAF, which works for both file paths and SAF
				/// URIs, and stores it under the file name reported for that source.
				/// </summary>
				public static void Add(
					DateTime attachmentTimestamp,
					string pathOrUri,
					out string attachmentFilePath)
				{
					Stream inputStream = LegacyOrSAF.OpenReadFile(pathOrUri, out string attachmentFileNameAndExt);
					try
					{
						EmailShareAttachments.Add(attachmentTimestamp, inputStream, attachmentFileNameAndExt, out attachmentFilePath);
					}
					finally
					{
						if (inputStream != null)
						{
							inputStream.Dispose();
						}
					}
				}

				/// <summary>
				/// Removes every attachment directory whose timestamp is more than one day before
				/// now. Failures, including a directory name that does not parse, are logged as a
				/// warning, and then nothing is deleted.
				/// </summary>
				public static void DeleteOld()
				{
					try
					{
						List<DateTime> dirTimestamps = EmailShareAttachments.ListDirectories().ToList();
						DateTime minTimestamp = System.DateTime.UtcNow - TimeSpan.FromDays(1);

						dirTimestamps
							.Where((DateTime ts) => ts < minTimestamp)
							.ToList()
							.ForEach((DateTime ts) => EmailShareAttachments.DeleteAttachments(ts));
					}
					catch (Exception ex)
					{
						Log.Warn("Failed to delete old attachments!", ex);
					}
				}

				/// <summary>
				/// Returns an empty array when the attachments root does not exist yet. Otherwise
				/// it parses each top-level directory name as a timestamp, and ParseExact throws on
				/// a name that does not match.
				/// </summary>
				private static DateTime[] ListDirectories()
				{
					if (!Directory.Exists(AttachmentsRootDirPath))
					{
						return new DateTime[0];
					}

					return Directory.GetDirectories(AttachmentsRootDirPath, "*", SearchOption.TopDirectoryOnly)
						.Select((string dirPath) => Path.GetFileName(dirPath))
						.Select((string dirName) => ParseTimestamp(dirName))
						.ToArray();
				}

				/// <summary>
				/// The path is rebuilt from the timestamp with the same format used to create it,
				/// so it matches the directory that ListDirectories found.
				/// </summary>
				private static void DeleteAttachments(DateTime attachmentTimestamp)
				{
					string timestampDirPath = EmailShareAttachments.CreateDirPath(attachmentTimestamp);
					if (Directory.Exists(timestampDirPath))
					{
						Directory.Delete(timestampDirPath, true);
					}
				}
			}
		}

		public static class LegacyExternalStorage
		{
			public static string RootDirPath => AndroidStorage.ExternalRootPath;

			/// <summary>
			/// The legacy project folder under the external storage root, or null when no external
			/// root is available.
			/// </summary>
			public static string ProjectsDirPath
			{
				get
				{
					string rootDirPath = RootDirPath;

					if (!string.IsNullOrEmpty(rootDirPath))
					{
						return Path.Combine(rootDirPath, AppStorage.AppDirectoryName);
					}
					else
					{
						return null;
					}
				}
			}

			/// <summary>
			/// Xamarin.Essentials permission group that requests read and write access to external
			/// storage together, both as runtime permissions.
			/// </summary>
			private class ReadWritePermissions : Xamarin.Essentials.Permissions.BasePlatformPermission
			{
				public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string, bool)>()
				{
					("android.permission.READ_EXTERNAL_STORAGE", true),
					("android.permission.WRITE_EXTERNAL_STORAGE", true),
				}.ToArray();
			}

			/// <summary>
			/// Checks first and shows the system request only when access is not already granted.
			/// Returns true only if the final status is Granted.
			/// </summary>
			public static async System.Threading.Tasks.Task<bool> TryGetReadWritePermissionsAsync()
			{
				var status = await Xamarin.Essentials.Permissions.CheckStatusAsync<ReadWritePermissions>();
				if (status == Xamarin.Essentials.PermissionStatus.Granted)
				{
					return true;
				}

				status = await Xamarin.Essentials.Permissions.RequestAsync<ReadWritePermissions>();
				return status == Xamarin.Essentials.PermissionStatus.Granted;
			}
		}

		public static class LegacyCode
		{
			/// <summary>
			/// Picks the legacy projects directory: external storage when SAF is off and it is
			/// writable, otherwise the internal projects directory if writable, otherwise null.
			/// </summary>
			private static string GetProjectFilesDirectory()
			{
				// We use the external storage first to avoid "migrating" the projects to internal storage each time:
				if (
					(!StorageAccessFramework.IsActive) &&
					IsDirectoryWritable(AppStorage.LegacyExternalStorage.ProjectsDirPath))
				{
					return AppStorage.LegacyExternalStorage.ProjectsDirPath;
				}

				if (IsDirectoryWritable(AppStorage.InternalStorage.ProjectsDirPath))
				{
					return AppStorage.InternalStorage.ProjectsDirPath;
				}

				return null;
			}

			/// <summary>
			/// Tests writability by creating the directory if needed and then creating a uniquely
			/// named empty file. The finally block removes that file whichever way the try ends.
			/// Any exception means not writable.
			/// </summary>
			private static bool IsDirectoryWritable(string directoryPath)
			{
				if (string.IsNullOrEmpty(directoryPath))
				{
					return false;
				}

				string testFilePath = Path.Combine(directoryPath, "test_" + Guid.NewGuid().ToString("N"));
				try
				{
					_ = System.IO.Directory.CreateDirectory(directoryPath);
					using (new FileStream(testFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
					{
						return true;
					}
				}

				catch
				{
					return false;
				}

				finally
				{
					try
					{
						if (File.Exists(testFilePath))
						{
							File.Delete(testFilePath);
						}
					}

					catch { }
				}
			}

			/// <summary>
			/// Requires that loading the settings has been tried. The first time no path is stored,
			/// a directory is chosen, converted to a full path and saved to the settings. Later
			/// calls return the saved value without probing again, even if that directory has since
			/// become unusable.
			/// </summary>
			public static string ProjectFilesDirPath
			{
				get
				{
					if (!AppModel.TriedLoadingAppSettingsAtLeastOnce)
					{
						throw new InvalidOperationException("Settings file not yet loaded!");
					}

					string dirPath = AppModel.GeneralSettings.StorageDirPath;

					// NOTE: The callers are responsible for creating (indirectly) this directory!
					if (string.IsNullOrEmpty(dirPath))
					{
						string newDirPath = GetProjectFilesDirectory();
						if (string.IsNullOrEmpty(newDirPath))
						{
							throw new IOException("Could not find current projects directory!");
						}

						dirPath = Path.GetFullPath(newDirPath);
						AppModel.GeneralSettings.StorageDirPath = dirPath;
						AppModel.SaveAppSettings();
					}

					return dirPath;
				}
			}

			/// <summary>
			/// Free bytes of the legacy project directory via java.io.File.FreeSpace. Returns null
			/// when the directory does not exist or anything throws, including the exception from
			/// ProjectFilesDirPath when settings are not loaded.
			/// </summary>
			public static long? GetFreeSpaceInBytes()
			{
				long? result;
				try
				{
					if (!Directory.Exists(AppStorage.LegacyCode.ProjectFilesDirPath))
					{
						result = null;
					}
					else
					{
						using (Java.IO.File javaFile = new Java.IO.File(AppStorage.LegacyCode.ProjectFilesDirPath))
						{
							result = javaFile.FreeSpace;
						}
					}
				}

				catch
				{
					result = null;
				}

				return result;
			}
		}

		public static class SAF
		{
			/// <summary>
			/// Returns the saved SAF tree only if a URI is stored and ExistsAndPersisted confirms
			/// it. Loads settings first if they are missing. An empty setting, a failed check and
			/// any exception (which is logged) all return null.
			/// </summary>
			public static StorageAccessFramework.TreeUri GetProjectDirectoryUri()
			{
				try
				{
					if (AppModel.GeneralSettings == null)
					{
						AppModel.LoadAppSettings();
					}


					string uriStr = AppModel.GeneralSettings.ProjectsDirectoryUri;
					if (string.IsNullOrEmpty(uriStr))
					{
						return null;
					}

					StorageAccessFramework.TreeUri treeUri = StorageAccessFramework.TreeUri.Parse(uriStr);

					if (!treeUri.ExistsAndPersisted())
					{
						return null;
					}

					return treeUri;
				}

				catch (Exception ex)
				{
					Log.Error("Failed to load & check SAF projects directory from settings!", ex);
					return null;
				}
			}

			/// <summary>
			/// Shows an explanatory dialog, waits until it is closed, then opens the directory
			/// picker starting from the current tree. The picker callback passes null on cancel,
			/// and exceptions thrown by onCancel or onSuccess are swallowed inside the callback.
			/// </summary>
			public static async System.Threading.Tasks.Task RequestProjectDirectoryChangeAsync(
				Action onCancel,
				Action<StorageAccessFramework.TreeUri /* newTreeUri */> onSuccess)
			{
				await AndroidGUI.OpenMessageDialog(
					AppModel.GeneralSettings.Translator.GetText("Home", "SafRequestDialogInfo_Title"),
					AppModel.GeneralSettings.Translator.GetText("Home", "SafRequestDialogInfo_Message"),
					AppModel.GeneralSettings.Translator.GetText("Common", "OKButton"));

				StorageAccessFramework.PickProjectsDirectory(
					AppStorage.SAF.GetProjectDirectoryUri(),
					(StorageAccessFramework.TreeUri treeUri) =>
					{
						try
						{
							if (treeUri == null)
							{
								onCancel?.Invoke();
								return;
							}

							onSuccess?.Invoke(treeUri);
						}

						catch { }
					});
			}

			/// <summary>
			/// Saves the new tree URI to the settings and then moves internal projects into it. A
			/// failure while saving is reported through AppCore.HandleException, with the
			/// error-report screen set to finish afterwards. The move and SaveDemoProject still run
			/// after a failed save, and their own failures are reported separately.
			/// </summary>
			public static void TrySetProjectDirectoryUri(StorageAccessFramework.TreeUri newTreeUri)
			{
				if (newTreeUri == null)
				{
					throw new ArgumentNullException(nameof(newTreeUri));
				}

				try
				{
					if (AppModel.GeneralSettings == null)
					{
						AppModel.LoadAppSettings();
					}

					AppModel.GeneralSettings.ProjectsDirectoryUri = newTreeUri.ToString();
					AppModel.SaveAppSettings();
				}

				catch (Exception ex)
				{
					ErrorReportQuestionActivity.FinishAfterNextErrorReport();
					AppCore.HandleException(ex);
				}

				// NOTE: This moves the demo project to the SAF dir once.
				//       We ignore failures in case it has been moved before.
				try
				{
					AppStorage.MoveInternalProjectsToSAF(newTreeUri);
					AppModel.SaveDemoProject();
				}

				catch (Exception ex)
				{
					AppCore.HandleException(ex);
				}
			}
		}

		public static class LegacyOrSAF
		{
			/// <summary>
			/// Creates a new project-directory file and returns a writable stream, with pathOrUri
			/// set to the new file's URI in SAF mode or its full path in legacy mode. Leading and
			/// trailing spaces are trimmed from the name.
			/// </summary>
			public static Stream CreateProjectDirectoryFileStream(
				string fileNameAndExt,
				string mimeType,
				out string pathOrUri)
			{
				if (string.IsNullOrWhiteSpace(fileNameAndExt))
				{
					throw new ArgumentException("Invalid file name!");
				}

				string name = fileNameAndExt.Trim();

				if (StorageAccessFramework.IsActive)
				{
					StorageAccessFramework.TreeUri treeUri = AppStorage.SAF.GetProjectDirectoryUri();
					if (treeUri == null)
					{
						throw new InvalidOperationException("No valid project directory tree uri found!");
					}

					DocumentFile file = treeUri.CreateFile(name, mimeType);
					if (file is null)
					{
						throw new IOException("Failed to create project directory file! (" + name + ")");
					}

					Stream stream = StorageAccessFramework.OpenStream(file, FileAccess.Write);
					if (stream is null)
					{
						throw new IOException("Failed to create project directory file stream! (" + name + ")");
					}

					pathOrUri = file.Uri.ToString();
					return stream;
				}
				else
				{
					string filePath = Path.GetFullPath(Path.Combine(
						AppStorage.LegacyCode.ProjectFilesDirPath,
						name));

					_ = System.IO.Directory.CreateDirectory(Path.GetDirectoryName(filePath));
					// CreateNew makes an existing file of the same name raise IOException instead
					// of being overwritten.
					Stream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
					pathOrUri = filePath;
					return stream;
				}
			}

			/// <summary>
			/// In SAF mode, throws when no valid tree is configured. In legacy mode, it checks the
			/// name joined to the project directory.
			/// </summary>
			public static bool ProjectDirectoryFileExists(string fileNameAndExt)
			{
				if (StorageAccessFramework.IsActive)
				{
					StorageAccessFramework.TreeUri treeUri = AppStorage.SAF.GetProjectDirectoryUri();
					if (treeUri == null)
					{
						throw new InvalidOperationException("No valid project directory tree uri found!");
					}

					return treeUri.FindFile(fileNameAndExt) != null;
				}
				else
				{
					string filePath = Path.GetFullPath(Path.Combine(AppStorage.LegacyCode.ProjectFilesDirPath, fileNameAndExt));
					return File.Exists(filePath);
				}
			}

			/// <summary>
			/// Finds the project root (tree URI or full path) and passes it to
			/// ParentDirectoryHasChildDirectory, which returns the child's URI or path through the
			/// out parameter.
			/// </summary>
			public static bool ProjectDirectorySubdirExists(string subdirName, out string existingChildDirPathOrUri)
			{
				string parentDirPathOrUri;

				if (StorageAccessFramework.IsActive)
				{
					StorageAccessFramework.TreeUri treeUri = AppStorage.SAF.GetProjectDirectoryUri();
					if (treeUri == null)
					{
						throw new InvalidOperationException("No valid project directory tree uri found!");
					}

					parentDirPathOrUri = treeUri.Uri.ToString();
				}
				else
				{
					parentDirPathOrUri = Path.GetFullPath(AppStorage.LegacyCode.ProjectFilesDirPath);
				}

				return ParentDirectoryHasChildDirectory(parentDirPathOrUri, subdirName, out existingChildDirPathOrUri);
			}

			public static bool ParentDirectoryHasChildDirectory(
				string parentDirPathOrUri,
				string childDirName,
				out string existingChildDirPathOrUri)
			{
				// The SAF branch is used only when SAF is active and the argument really is a URI.
				// Otherwise the argument is treated as a file-system path, so plain paths still
				// work while SAF is on.
				if (StorageAccessFramework.IsActive && StorageAccessFramework.IsUri(parentDirPathOrUri))
				{
					DocumentFile parentDoc = StorageAccessFramework.ToFile(parentDirPathOrUri);

					DocumentFile existingChildDoc = parentDoc.FindFile(childDirName);
					if (existingChildDoc is null)
					{
						existingChildDirPathOrUri = null;
						return false;
					}

					existingChildDirPathOrUri = existingChildDoc.Uri.ToString();
					return true;
				}
				else
				{
					string dirPath = Path.Combine(parentDirPathOrUri, childDirName);
					if (!Directory.Exists(dirPath))
					{
						existingChildDirPathOrUri = null;
						return false;
					}

					existingChildDirPathOrUri = dirPath;
					return true;
				}
			}

			/// <summary>
			/// One listing entry: where the file is (path or URI) and its display name including
			/// extension. IsUri is worked out from PathOrUri on each access.
			/// </summary>
			public readonly struct ListResult
			{
				internal ListResult(string pathUri, string nameAndExt)
				{
					PathOrUri = pathUri;
					FileNameAndExt = nameAndExt;
				}

				public string PathOrUri
				{
					get;
				}

				public string FileNameAndExt
				{
					get;
				}

				public bool IsUri => StorageAccessFramework.IsUri(PathOrUri);
			}

			/// <summary>
			/// Lists top-level files only, sorted by name with ordinal, case-sensitive order. SAF
			/// entries with no name are skipped.
			/// </summary>
			public static ListResult[] ListFiles(string directoryPathOrUri)
			{
				ListResult[] files;

				if (StorageAccessFramework.IsActive && StorageAccessFramework.IsUri(directoryPathOrUri))
				{
					DocumentFile rootDir = StorageAccessFramework.ToFile(directoryPathOrUri);
					_ = rootDir.ListFiles();
					files = rootDir
						.ListFiles()
						.Where((DocumentFile f) => (f.IsFile && !string.IsNullOrEmpty(f.Name)))
						.Select((DocumentFile file) => new ListResult(file.Uri.ToString(), file.Name))
						.ToArray();
				}
				else
				{
					files = Directory.GetFiles(directoryPathOrUri, "*", SearchOption.TopDirectoryOnly)
						.Select((string filePath) =>
						{
							string fileNameAndExt = Path.GetFileName(filePath);
							return new ListResult(filePath, fileNameAndExt);
						})
						.ToArray();
				}

				return files.OrderBy((ListResult item) => item.FileNameAndExt, StringComparer.Ordinal).ToArray();
			}

			/// <summary>
			/// Gathers project files from the SAF tree when SAF is active, and also from the
			/// internal projects and root directories in both modes. The legacy and external
			/// directories are added only without SAF. Entries are keyed by exact path or URI, so a
			/// location reached twice gives one entry, while equal names in different places stay
			/// separate.
			/// </summary>
			public static ListResult[] ListProjectFiles()
			{
				Dictionary<string, ListResult> pathsToNames = new Dictionary<string, ListResult>(StringComparer.Ordinal);

				if (StorageAccessFramework.IsActive)
				{
					StorageAccessFramework.TreeUri treeUri = AppStorage.SAF.GetProjectDirectoryUri();
					if (treeUri == null)
					{
						throw new InvalidOperationException("No valid project directory tree uri found!");
					}

					foreach (DocumentFile file in treeUri.ListFiles())
					{
						if (AppStorage.HasProjectFileExtension(file.Name))
						{
							string pathUri = file.Uri.ToString();
							pathsToNames[pathUri] = new ListResult(pathUri, file.Name);
						}
					}
				}


				List<string> dirPaths = new List<string>();
				dirPaths.Add(AppStorage.InternalStorage.ProjectsDirPath);
				dirPaths.Add(AppStorage.InternalStorage.RootDirPath);
				if (!StorageAccessFramework.IsActive)
				{
					dirPaths.Add(AppStorage.LegacyCode.ProjectFilesDirPath);
					dirPaths.Add(AppStorage.LegacyExternalStorage.ProjectsDirPath);
				}

				// Directories that do not exist are skipped. Directory.Exists returns false for
				// the null external path, so it drops out here.
				foreach (string dirPath in dirPaths.Where((string p) => Directory.Exists(p)))
				{
					foreach (string filePath in Directory
						.GetFiles(dirPath, "*", SearchOption.TopDirectoryOnly)
						.Where((string p) => AppStorage.HasProjectFileExtension(p)))
					{
						string name = Path.GetFileName(filePath);
						pathsToNames[filePath] = new ListResult(filePath, name);
					}
				}

				return
					pathsToNames
					.Values
					.OrderBy((ListResult item) => item.FileNameAndExt, StringComparer.Ordinal)
					.ToArray();
			}

			/// <summary>
			/// A SAF URI that cannot be resolved throws FileNotFoundException. A missing
			/// file-system path is silently ignored.
			/// </summary>
			public static void DeleteProjectFile(string pathOrUri)
			{
				if (StorageAccessFramework.IsActive && StorageAccessFramework.IsUri(pathOrUri))
				{
					DocumentFile file = StorageAccessFramework.ToFile(pathOrUri);
					if (file is null)
					{
						throw new FileNotFoundException("Could not resolve file uri! (" + pathOrUri + ")");
					}

					file.Delete();
				}
				else
				{
					if (File.Exists(pathOrUri))
					{
						File.Delete(pathOrUri);
					}
				}
			}

			/// <summary>
			/// Opens a path or URI for reading and returns the name to show for it. In legacy mode,
			/// FileShare.ReadWrite lets other handles keep writing while this one reads.
			/// </summary>
			public static Stream OpenReadFile(string pathOrUri, out string fileNameAndExt)
			{
				if (StorageAccessFramework.IsActive && StorageAccessFramework.IsUri(pathOrUri))
				{
					DocumentFile file = StorageAccessFramework.ToFile(pathOrUri);
					if (file is null)
					{
						throw new FileNotFoundException("Could not resolve file uri! (" + pathOrUri + ")");
					}

					Stream stream = StorageAccessFramework.OpenStream(file, FileAccess.Read);
					if (stream is null)
					{
						throw new IOException("Failed to open project directory file stream! (" + pathOrUri + ")");
					}

					fileNameAndExt = file.Name;
					return stream;
				}
				else
				{
					Stream stream = new FileStream(pathOrUri, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					fileNameAndExt = Path.GetFileName(pathOrUri);
					return stream;
				}
			}

			/// <summary>
			/// Opens an existing file for overwriting from the start. In legacy mode,
			/// FileMode.Create also creates the file if it is missing.
			/// </summary>
			public static Stream OpenTruncateProjectFile(string pathOrUri)
			{
				if (StorageAccessFramework.IsActive && StorageAccessFramework.IsUri(pathOrUri))
				{
					DocumentFile file = StorageAccessFramework.ToFile(pathOrUri);
					if (file is null)
					{
						throw new FileNotFoundException("Could not resolve file uri! (" + pathOrUri + ")");
					}

					Stream stream = StorageAccessFramework.OpenStream(file, FileAccess.Write, FileMode.Truncate);
					if (stream is null)
					{
						throw new IOException("Failed to open project directory file stream! (" + pathOrUri + ")");
					}

					return stream;
				}
				else
				{
					return new FileStream(pathOrUri, FileMode.Create, FileAccess.Write, FileShare.Read);
				}
			}

			/// <summary>
			/// Reports free space for the active project location as bytes and display text. Any
			/// failure, including a null byte count that fails in ToFreeSpaceString, sets both
			/// outputs to null and logs a warning.
			/// </summary>
			public static void GetFreeSpace(out long? bytes, out string text)
			{
				try
				{
					if (StorageAccessFramework.IsActive)
					{
						StorageAccessFramework.TreeUri treeUri = AppStorage.SAF.GetProjectDirectoryUri();
						if (treeUri == null)
						{
							throw new InvalidOperationException("No valid project directory tree uri found!");
						}

						bytes = StorageAccessFramework.GetFreeSpaceInBytes(treeUri);
					}
					else
					{
						bytes = AppStorage.LegacyCode.GetFreeSpaceInBytes();
					}

					text = ToFreeSpaceString(bytes);
				}

				catch (Exception ex)
				{
					Log.Warn("Failed to get free space!", ex);
					bytes = null;
					text = null;
				}
			}

			/// <summary>
			/// Divides by 1024 up to three times and picks B, KB, MB or GB. Values below 10 get one
			/// decimal place. For example, 1536 gives "1.5 KB", and 5,000,000 gives 4882.8 KB, then
			/// 4.77, shown as "4.8 MB". A null input throws at bytes.Value.
			/// </summary>
			private static string ToFreeSpaceString(long? bytes)
			{
				if (!AppModel.TriedLoadingAppSettingsAtLeastOnce)
				{
					throw new InvalidOperationException("Settings file not yet loaded!");
				}

				double value = (double)bytes.Value;
				string suffix = " B";
				if (value >= 1024.0)
				{
					value = value / 1024.0;
					suffix = " KB";
				}

				if (value >= 1024.0)
				{
					value = value / 1024.0;
					suffix = " MB";
				}

				if (value >= 1024.0)
				{
					value = value / 1024.0;
					suffix = " GB";
				}

				return value.ToString(value < 10.0 ? "F1" : "F0", AppModel.GeneralSettings.Translator.CurrentLanguage) + suffix;
			}

			/// <summary>
			/// Asks the Android media scanner to index a newly written file, and only in legacy
			/// mode. Errors are logged, not thrown.
			/// </summary>
			public static void UpdateMTP(string pathOrUri)
			{
				try
				{
					if (!StorageAccessFramework.IsActive)
					{
						ScanMediaFile(pathOrUri);
					}
				}
				catch (Exception ex)
				{
					Log.Warn("Failed to update MTP for file \"" + pathOrUri + "\"!", ex);
				}
			}

			private static void ScanMediaFile(string filePath)
			{
				Android.Media.MediaScannerConnection.ScanFile(ZennorioApp.CurrentActivity, new string[] { filePath }, new string[] { "application/octet-stream" }, null);
			}
		}

		/// <summary>
		/// Read-only, forward-only wrapper that counts the bytes passed through it, for example to
		/// report progress. Writing, seeking, Length, Position and Flush all throw
		/// NotSupportedException.
		/// </summary>
		public class BytesReadStreamWrapper : Stream
		{
			private readonly Stream stream;

			internal BytesReadStreamWrapper(Stream s)
			{
				// The wrapper takes ownership of the stream: disposing the wrapper also disposes
				// the wrapped stream.
				this.stream = s ?? throw new ArgumentNullException(nameof(s));
				this.BytesRead = 0L;
			}

			public long BytesRead
			{
				get;
				private set;
			}

			public override bool CanRead => true;

			public override bool CanSeek => false;

			public override bool CanTimeout => this.stream.CanTimeout;

			public override bool CanWrite => false;

			protected override void Dispose(bool disposing)
			{
				base.Dispose(disposing);
				this.stream.Dispose();
			}

			public override int ReadByte()
			{
				int result = this.stream.ReadByte();
				// -1 marks end of stream and must not be counted as a byte.
				if (result != -1)
				{
					++this.BytesRead;
				}

				return result;
			}

			public override int Read(byte[] buffer, int offset, int count)
			{
				int result = this.stream.Read(buffer, offset, count);
				// Read returns 0 at end of stream, so adding the result directly keeps BytesRead
				// exact.
				this.BytesRead += result;
				return result;
			}

			public override void WriteByte(byte value) => throw new NotSupportedException();

			public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

			public override void Flush() => throw new NotSupportedException();

			public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

			public override long Length => throw new NotSupportedException();

			public override void SetLength(long value) => throw new NotSupportedException();

			public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

			public override int ReadTimeout { get => this.stream.ReadTimeout; set => this.stream.ReadTimeout = value; }

			public override int WriteTimeout { get => this.stream.WriteTimeout; set => this.stream.WriteTimeout = value; }
		}
	}
}
