/*
 * Wraps the Android Storage Access Framework for reading and writing documents under a directory
 * tree that the user picks. PickProjectsDirectory opens the system tree picker and persists
 * read-write permission on the chosen tree. It releases every other persisted grant that does not
 * match the tree and hands back a TreeUri. TreeUri then lists, finds and creates files directly
 * under that root, and CopyFile and OpenStream move bytes through the content resolver.
 * GetDebugProperties and GetFreeSpaceInBytes query document metadata and volume space, while
 * RealPath tries to map document and content URIs back to file-system paths. Most calls get their
 * Context from ZennorioApp.CurrentActivity, so they need a live activity.
 */
using Android.App;
using Android.OS;
using Android.Content;
using Android.Database;
using AndroidX.DocumentFile.Provider;
using Android.Provider;
using Android.Net;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Mechanical.Core;
using Zennorio.Common;
using Uri = Android.Net.Uri;
using Environment = Android.OS.Environment;

namespace F3droid {
	public static class StorageAccessFramework {

		// https://developer.android.com/training/data-storage/shared/documents-files

		public static bool IsActive {
			get {
				// True only on API levels above Q, so Android 10 itself reports false.
				return Build.VERSION.SdkInt > BuildVersionCodes.Q;
			}
		}

		/// <summary>
		/// Builds the value-to-name table used by PrintFlags by reflecting over the public fields
		/// of DocumentsContract.Document whose names start with Flag. Any exception, including a
		/// duplicate value making Add throw, is logged and stops the loop, keeping the entries
		/// added so far.
		/// </summary>
		static StorageAccessFramework() {
			try {
				AllDocumentFlags = new Dictionary<int, string>();
				foreach(System.Reflection.FieldInfo field in typeof(DocumentsContract.Document).GetFields()) {
					if(field.Name.StartsWith("Flag", StringComparison.OrdinalIgnoreCase)) {
						int value = (int)field.GetValue(null);
						AllDocumentFlags.Add(value, field.Name);
					}
				}
			} catch(Exception ex) {
				Log.Debug("Failed to collect document flags!", ex);
			}
		}

		/// <summary>
		/// Keys are sorted ordinally so the output order is stable; for example {b=2, a=1} prints
		/// as "a=1, b=2".
		/// </summary>
		static string Print(Dictionary<string, string> dict) {
			return string.Join(", ", dict.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));
		}

		/// <summary>
		/// Reads only the first row of a query into a column-name map. With columns null the
		/// provider returns all columns, and the names are taken from the cursor afterwards. An
		/// empty result, or a row whose width differs from the column list, yields null.
		/// </summary>
		static Dictionary<string, string> QuerySingleRow(Context context, Uri uri, string[] columns) {
			using(ICursor cursor = context.ContentResolver.Query(uri, columns, null, null, null)) {
				string[] row = ReadNextRow(cursor);
				if(row == null) {
					return null;
				}
				// Resolved only after the row is read, because with a null projection the names
				// exist only on the cursor.
				columns = columns ?? cursor.GetColumnNames();
				if(row?.Length != columns?.Length) {
					return null;
				}
				var map = new Dictionary<string, string>(StringComparer.Ordinal);
				for(int i = 0; i < columns.Length; i++) {
					string columnName = columns[i];
					string value = row[i];
					map.Add(columnName, value);
				}
				return map;
			}
		}

		/// <summary>
		/// Advances the cursor one row and converts every column to text via ReadQueryValue;
		/// returns null once no row is left.
		/// </summary>
		static string[] ReadNextRow(ICursor cursor) {
			if(!cursor.MoveToNext()) {
				return null;
			}
			string[] result = new string[cursor.ColumnCount];
			for(int i = 0; i < result.Length; i++) {
				result[i] = ReadQueryValue(cursor, i);
			}
			return result;
		}

		/// <summary>
		/// Turns any cursor cell into a string. Integers and floats use invariant culture, and
		/// floats use the round-trip format so the text parses back to the same value. Blobs become
		/// Base64, and SQL NULL stays null.
		/// </summary>
		static string ReadQueryValue(ICursor cursor, int columnIndex) {
			FieldType type = cursor.GetType(columnIndex);
			switch(type) {
			case FieldType.Null:
				return null;
			case FieldType.String:
				return cursor.GetString(columnIndex);
			case FieldType.Integer:
				return cursor.GetLong(columnIndex).ToString(CultureInfo.InvariantCulture);
			case FieldType.Float:
				return cursor.GetDouble(columnIndex).ToString("R", CultureInfo.InvariantCulture);
			case FieldType.Blob: {
					byte[] blob = cursor.GetBlob(columnIndex);
					if(blob != null) {
						return Convert.ToBase64String(blob);
					}
					return null;
				}
			default:
				return cursor.GetString(columnIndex);
			}
		}

		/// <summary>
		/// Maps FileMode to the resolver mode string: no mode gives "w", Append gives "wa" and
		/// Truncate gives "wt". Any other FileMode is rejected before the access is checked. Read
		/// access accepts no mode at all, so a Read call with FileMode.Truncate still throws.
		/// </summary>
		public static Stream OpenStream(DocumentFile file, FileAccess access, FileMode? mode = null) {
			Activity context = ZennorioApp.CurrentActivity;
			string modePrefix;
			if(mode == null) {
				modePrefix = string.Empty;
			} else if(mode == FileMode.Append) {
				modePrefix = "a";
			} else if(mode == FileMode.Truncate) {
				modePrefix = "t";
			} else {
				throw new ArgumentException($"Unsupported parameter value: FileMode.{mode}!");
			}
			switch(access) {
			case FileAccess.Read:
				if(mode != null) {
					throw new ArgumentException($"\"mode\" parameter not supported for read access!");
				}
				// The returned stream belongs to the caller, who must dispose it.
				return context.ContentResolver.OpenInputStream(file.Uri);
			case FileAccess.Write:
				// https://developer.android.com/reference/android/content/ContentResolver.html#openOutputStream(android.net.Uri,%20java.lang.String)
				return context.ContentResolver.OpenOutputStream(file.Uri, "w" + modePrefix);
			default:
				throw new ArgumentException($"Unsupported file access: {access}!");
			}
		}

		/// <summary>
		/// Returns all columns of the document's metadata row as sorted key=value text, with flags
		/// and last_modified rewritten in readable form. Any failure, including a document with no
		/// row, gives an empty string instead of an exception.
		/// </summary>
		public static string GetDebugProperties(DocumentFile fileOrDir) {
			try {
				Dictionary<string, string> map = QuerySingleRow(ZennorioApp.CurrentActivity, fileOrDir.Uri, null);
				// The numeric flags are replaced by the names of the set flag constants joined by
				// |; an empty or null result keeps the number.
				if(map.TryGetValue("flags", out string flags) && int.TryParse(flags, NumberStyles.Integer, CultureInfo.InvariantCulture, out int flagsValue)) {
					string printed = PrintFlags(flagsValue);
					if(!string.IsNullOrEmpty(printed)) {
						map["flags"] = printed;
					}
				}
				// A missing or unparsable last_modified is swallowed by this inner catch so the
				// rest of the map is still printed.
				try {
					long lastModified = long.Parse(map["last_modified"], NumberStyles.Integer, CultureInfo.InvariantCulture);
					if(lastModified > 0) {
						// last_modified holds milliseconds since the Unix epoch; for example
						// 86400000 becomes 1970-01-02T00:00:00Z. Zero or negative values stay as
						// raw numbers.
						DateTime utc1970 = new DateTime(1970, 1, 1);
						DateTime dateTimeUtc = utc1970 + TimeSpan.FromMilliseconds(lastModified);
						map["last_modified"] = dateTimeUtc.ToString("s") + "Z"; // Example '2009-03-20T11:40:04Z'
					}
				} catch {
				}
				return Print(map);
			} catch {
				return string.Empty;
			}
		}

		/// <summary>
		/// Reports the chosen tree through onResult, or null on cancel or error. The picker starts
		/// at the previous tree if it still exists with a persisted read-write grant. Otherwise it
		/// starts at the first existing directory from InitialExternalDirNames on primary external
		/// storage.
		/// </summary>
		public static void PickProjectsDirectory(TreeUri previousUri, Action<TreeUri> onResult) {
			ZennorioActivity context = (ZennorioActivity)ZennorioApp.CurrentActivity;
			Intent intent = new Intent(Intent.ActionOpenDocumentTree);
			// Asks for read, write, persistable and prefix grants so the picked tree can be kept
			// across restarts.
			intent.SetFlags(ReadWriteUriPermissions | ActivityFlags.GrantPersistableUriPermission | ActivityFlags.GrantPrefixUriPermission);
			Uri initialUri = null;
			if(previousUri?.ExistsAndPersisted() == true) {
				initialUri = previousUri?.Uri;
			}
			if(initialUri == null && TryGetInitialExternalDirectory(out string initialUriText)) {
				Uri initialTreeUri = Uri.Parse(initialUriText);
				initialUri = DocumentFile.FromTreeUri(context, initialTreeUri).Uri;
			}
			if(initialUri != null) {
				intent.PutExtra(DocumentsContract.ExtraInitialUri, initialUri);
			}
			context.StartActivityForResult(intent, (resultCode, data) => {
				try {
					bool accepted = resultCode == Result.Ok;
					Uri treeUri = data?.Data;
					if(!accepted || treeUri == null) {
						// Rejected or canceled (buttons BACK button, etc.)
						onResult(null);
						return;
					} else {
						var projectsUri = new TreeUri(treeUri);
						// The grant is persisted before the loop, so the new tree is already among
						// PersistedUriPermissions and survives it. Grants whose URI text does not
						// match the new tree are released.
						context.ContentResolver.TakePersistableUriPermission(treeUri, ReadWriteUriPermissions);
						foreach(UriPermission perm in context.ContentResolver.PersistedUriPermissions) {
							if(!projectsUri.Equals(perm)) { // Release permission for other paths
								context.ContentResolver.ReleasePersistableUriPermission(perm.Uri, ReadWriteUriPermissions);
							}
						}
						onResult(projectsUri);
					}
				} catch {
					try {
						onResult(null);
					} catch {
					}
					throw;
				}
			});
		}

		/// <summary>
		/// Builds an external-storage tree URI for the first candidate directory that exists. %3A
		/// is the encoded colon between volume and path, so Documents gives
		/// .../tree/primary%3ADocuments.
		/// </summary>
		static bool TryGetInitialExternalDirectory(out string uri) {
			uri = null;
			foreach(string dirName in InitialExternalDirNames) {
				if(ExternalDirectoryExists(dirName)) {
					uri = "content://com.android.externalstorage.documents/tree/primary%3A" + dirName;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Checks the path under AndroidStorage.ExternalRootPath on the file system; any exception
		/// counts as not existing.
		/// </summary>
		static bool ExternalDirectoryExists(string externalDirName) {
			try {
				return Directory.Exists(Path.Combine(AndroidStorage.ExternalRootPath, externalDirName));
			} catch(Exception ex) {
				Log.Debug("External directory check failed!", ex);
				return false;
			}
		}

		/// <summary>
		/// Filled once by the static constructor; keys are flag bit values and values are the
		/// constant names.
		/// </summary>
		static readonly Dictionary<int, string> AllDocumentFlags;

		/// <summary>
		/// Lists, in name order, every known flag whose bits are all set in flags, so a multi-bit
		/// constant appears only when all its bits are present. Returns null on error, which
		/// GetDebugProperties treats as nothing to print.
		/// </summary>
		static string PrintFlags(int flags) {
			try {
				var printed = AllDocumentFlags.OrderBy(pair => pair.Value, StringComparer.Ordinal).Where(pair => (flags & pair.Key) == pair.Key).Select(pair => pair.Value).ToArray();
				return string.Join("|", printed);
			} catch(Exception ex) {
				Log.Debug("Failed to print document flags!", ex);
				return null;
			}
		}

		/// <summary>
		/// Returns false when a file with that name exists and overwrite is off, or when the
		/// destination file cannot be created. An existing file is rewritten through a truncating
		/// "wt" stream, so no bytes of its old content remain.
		/// </summary>
		public static bool CopyFile(string sourceNativeFilePath, TreeUri destinationTreeUri, string destinationNameAndExt, string destinationMimeType, bool overwrite) {
			if(string.IsNullOrEmpty(sourceNativeFilePath)) {
				throw new ArgumentException("Invalid parameter: sourceNativeFilePath!");
			}
			if(destinationTreeUri == null) {
				throw new ArgumentNullException(nameof(destinationTreeUri));
			}
			if(string.IsNullOrEmpty(destinationNameAndExt)) {
				throw new ArgumentException("Invalid parameter: destinationNameAndExt!");
			}
			if(string.IsNullOrEmpty(destinationMimeType)) {
				throw new ArgumentException("Invalid parameter: destinationMimeType!");
			}
			// FindFile matches only non-directory entries directly under the tree root, so a
			// directory with the same name does not count as an existing file.
			DocumentFile destinationFile = destinationTreeUri.FindFile(destinationNameAndExt);
			if(destinationFile != null && !overwrite) {
				return false;
			}
			if(destinationFile == null) {
				destinationFile = destinationTreeUri.CreateFile(destinationNameAndExt, destinationMimeType);
				if(destinationFile == null) {
					return false;
				}
			}

			// Copy the file:
			using(FileStream source = File.OpenRead(sourceNativeFilePath))
			using(Stream destination = OpenStream(destinationFile, FileAccess.Write, FileMode.Truncate)) {
				source.CopyTo(destination);
			}
			return true;
		}

		/// <summary>
		/// Queries the volume behind the tree root with fstatvfs. Available blocks times fragment size
		/// gives the bytes, for example 1000 × 4096 = 4,096,000. Null input or any failure returns
		/// null.
		/// </summary>
		public static long? GetFreeSpaceInBytes(TreeUri treeUri) {
			try {
				if(treeUri == null) {
					return null;
				}
				// Turns the tree URI into the document URI of its root so that it can be opened as
				// a file descriptor.
				Uri docUri = DocumentsContract.BuildDocumentUriUsingTree(treeUri.Uri, DocumentsContract.GetTreeDocumentId(treeUri.Uri));
				using ParcelFileDescriptor file = ZennorioApp.CurrentActivity.ContentResolver.OpenFileDescriptor(docUri, "r");
				if(file == null) {
					return null;
				}
				Android.Systems.StructStatVfs stat = Android.Systems.Os.Fstatvfs(file.FileDescriptor);
				long bytesPerBlock = stat.FFrsize; // the fragment size in Bytes
				return stat.FBavail * bytesPerBlock; // available on unprivileged user:
			} catch(Exception ex) {
				Log.Warn("Failed to determine free disk space!", ex);
				return null;
			}
		}

		public static bool IsUri(string pathOrUri) {
			if((pathOrUri?.IndexOf("://") ?? -1) == -1) {
				return false;
			}
			Activity context = ZennorioApp.CurrentActivity;
			Uri uri = Uri.Parse(pathOrUri);
			return DocumentsContract.IsDocumentUri(context, uri) || DocumentsContract.IsTreeUri(uri);
		}

		/// <summary>
		/// Tree URIs become tree-backed DocumentFiles that can list and create children; anything
		/// else is wrapped as a single document.
		/// </summary>
		internal static DocumentFile ToFile(string pathOrUri, Context context = null) {
			context = context ?? ZennorioApp.CurrentActivity;
			Uri uri = Uri.Parse(pathOrUri);
			if(DocumentsContract.IsTreeUri(uri)) {
				return DocumentFile.FromTreeUri(context, uri);
			} else {
				return DocumentFile.FromSingleUri(context, uri);
			}
		}

		public static string ToFilePath(string uri) {
			if(uri == null) {
				return null;
			}
			return ToFilePath(Uri.Parse(uri));
		}

		public static string ToFilePath(Uri uri) {
			if(uri == null) {
				return null;
			}
			// Returns null when RealPath finds no rule that yields a path.
			return RealPath.GetPath(ZennorioApp.CurrentActivity, uri);
		}

		const ActivityFlags ReadWriteUriPermissions = ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission;
		/// <summary>
		/// Candidates for the picker's starting folder, tried in order; the first one that exists
		/// wins.
		/// </summary>
		static readonly string[] InitialExternalDirNames = { "arborsonic3d", Environment.DirectoryDocuments };

		public const string BinaryMimeType = "application/octet-stream"; // http://stackoverflow.com/questions/12048371/intent-action-create-document-file-type-in-android

		/// <summary>
		/// Holds the URI of a document tree; it matches a permission only when the URI texts are
		/// ordinally equal.
		/// </summary>
		public class TreeUri {
			internal TreeUri(Uri uri) {
				Uri = uri ?? throw new ArgumentNullException(nameof(uri));
			}
			public Uri Uri { get; }

			public override string ToString() => Uri.ToString();

			public static TreeUri Parse(string str) => new TreeUri(Uri.Parse(str));

			/// <summary>
			/// Each call builds a fresh DocumentFile from the current activity, so nothing is
			/// cached between calls.
			/// </summary>
			DocumentFile GetFile() {
				return DocumentFile.FromTreeUri(ZennorioApp.CurrentActivity, Uri);
			}

			/// <summary>
			/// Requires the tree to exist and to hold a persisted grant with both read and write.
			/// </summary>
			public bool ExistsAndPersisted() {
				return (GetFile()?.Exists() == true) && IsPersistSuccessful();
			}

			public DocumentFile[] ListFiles() {
				return GetFile().ListFiles();
			}

			/// <summary>
			/// Searches only the immediate children of the root, not subdirectories, and the name
			/// match is case-sensitive.
			/// </summary>
			public DocumentFile FindFile(string nameAndExt) {
				return ListFiles().FirstOrDefault(f => !f.IsDirectory && string.Equals(nameAndExt, f.Name, StringComparison.Ordinal));
			}

			/// <summary>
			/// DocumentFile.CreateFile takes the mime type first, so the arguments are swapped
			/// here. A created file that cannot be written is returned as null.
			/// </summary>
			public DocumentFile CreateFile(string name, string mime) {
				// Errors: https://developer.android.com/reference/android/provider/DocumentsContract
				DocumentFile file = GetFile().CreateFile(mime, name);
				if(file == null || !file.CanWrite()) {
					return null;
				}
				return file;
			}

			/// <summary>
			/// Looks for the file first so that an existing file is reused and no second file with
			/// the same name is created.
			/// </summary>
			public DocumentFile FindOrCreateFile(string nameAndExt, string mime) {
				DocumentFile file = FindFile(nameAndExt);
				if(file != null) {
					return file;
				}
				return CreateFile(nameAndExt, mime);
			}

			/// <summary>
			/// Only a persisted grant whose URI text matches exactly and that has both read and
			/// write counts.
			/// </summary>
			public bool IsPersistSuccessful() {
				foreach(UriPermission permission in ZennorioApp.CurrentActivity.ContentResolver.PersistedUriPermissions) {
					if(!Equals(permission)) {
						continue;
					}
					if(!permission.IsReadPermission || !permission.IsWritePermission) {
						continue;
					}
					return true; // Found me!
				}
				return false;
			}

			/// <summary>
			/// Compares string forms, so two differently encoded URIs for the same location do not
			/// match.
			/// </summary>
			internal bool Equals(UriPermission permission) {
				string text = permission.Uri.ToString();
				return string.Equals(ToString(), text, StringComparison.Ordinal);
			}
		}

		// https://stackoverflow.com/questions/27091536/how-to-create-file-object-from-actionopendocument
		// https://stackoverflow.com/questions/20067508/get-real-path-from-uri-android-kitkat-new-storage-access-framework
		static class RealPath {
			/// <summary>
			/// Tries to derive a file-system path from a URI. Document URIs are resolved by
			/// provider authority, other content URIs through the _data column, and file URIs by
			/// their path. Returns null when no rule applies.
			/// </summary>
			public static string GetPath(Context context, Uri uri) {
				if(Build.VERSION.SdkInt >= BuildVersionCodes.Kitkat && DocumentsContract.IsDocumentUri(context, uri)) {
					if(IsLocalStorageDocument(uri)) {
						// http://developer.android.com/guide/topics/providers/document-provider.html
						return DocumentsContract.GetDocumentId(uri);
					} else if(IsExternalStorageDocument(uri)) {
						// ExternalStorageProvider
						string[] split = DocumentsContract.GetDocumentId(uri).Split(":");
						// External storage ids are volume:relative-path; for example
						// primary:Documents/a.txt maps to the external storage directory plus
						// /Documents/a.txt. Volumes other than primary and home fall through to
						// null.
						string type = split[0];
						if(string.Equals("primary", type, StringComparison.OrdinalIgnoreCase)) {
							return Environment.ExternalStorageDirectory + "/" + split[1];
						}
						if(string.Equals("home", type, StringComparison.OrdinalIgnoreCase)) {
							return Environment.ExternalStorageDirectory + "/Documents/" + (split.Length > 1 ? split[1] : "");
						}
					} else if(IsDownloadsDocument(uri)) {
						// DownloadsProvider
						string id = DocumentsContract.GetDocumentId(uri);
						// Downloads document ids are read here as numeric row ids; any other id has no
						// path that can be derived.
						if(!long.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out long rowId)) {
							return null;
						}
						Uri contentUri = ContentUris.WithAppendedId(Uri.Parse("content://downloads/public_downloads"), rowId);
						return GetDataColumn(context, contentUri, null, null);
					} else if(IsMediaDocument(uri)) {
						// MediaProvider
						string[] split = DocumentsContract.GetDocumentId(uri).Split(":");
						// Media ids are type:rowId. The type picks the MediaStore collection,
						// unknown types fall back to the external files collection, and the row id
						// becomes the _id selection argument.
						string type = split[0];
						Uri contentUri = null;
						if(string.Equals("image", type, StringComparison.Ordinal)) {
							contentUri = MediaStore.Images.Media.ExternalContentUri;
						} else if(string.Equals("video", type, StringComparison.Ordinal)) {
							contentUri = MediaStore.Video.Media.ExternalContentUri;
						} else if(string.Equals("audio", type, StringComparison.Ordinal)) {
							contentUri = MediaStore.Audio.Media.ExternalContentUri;
						} else {
							contentUri = MediaStore.Files.GetContentUri("external");
						}
						string selection = "_id=?";
						string[] selectionArgs = new string[] { split[1] };
						return GetDataColumn(context, contentUri, selection, selectionArgs);
					}
				} else {
					if(string.Equals("content", uri.Scheme, StringComparison.OrdinalIgnoreCase)) {
						// Return the remote address
						if(IsGooglePhotosUri(uri)) {
							return uri.LastPathSegment;
						}
						return GetDataColumn(context, uri, null, null);
					} else if(string.Equals("file", uri.Scheme, StringComparison.OrdinalIgnoreCase)) {
						return uri.Path;
					}
				}
				return null;
			}

			public static bool IsLocalStorageDocument(Uri uri) {
				return string.Equals("com.ianhanniballake.localstorage.documents", uri.Authority, StringComparison.Ordinal);
			}

			public static bool IsExternalStorageDocument(Uri uri) {
				return string.Equals("com.android.externalstorage.documents", uri.Authority, StringComparison.Ordinal);
			}

			public static bool IsDownloadsDocument(Uri uri) {
				return string.Equals("com.android.providers.downloads.documents", uri.Authority, StringComparison.Ordinal);
			}

			public static bool IsMediaDocument(Uri uri) {
				return string.Equals("com.android.providers.media.documents", uri.Authority, StringComparison.Ordinal);
			}

			public static bool IsGooglePhotosUri(Uri uri) {
				return string.Equals("com.google.android.apps.photos.content", uri.Authority, StringComparison.Ordinal);
			}

			/// <summary>
			/// Reads the _data column of the first matching row, or returns null when nothing
			/// matches. The cursor is closed in finally even if the column lookup throws.
			/// </summary>
			public static string GetDataColumn(Context context, Uri uri, string selection, string[] selectionArgs) {
				ICursor cursor = null;
				const string column = "_data";
				string[] projection = new string[] { column };
				try {
					cursor = context.ContentResolver.Query(uri, projection, selection, selectionArgs, null);
					if(cursor != null && cursor.MoveToFirst()) {
						int column_index = cursor.GetColumnIndexOrThrow(column);
						return cursor.GetString(column_index);
					}
				} finally {
					if(cursor != null) {
						cursor.Close();
					}
				}
				return null;
			}
		}
	}
}
