// Stand-in for Android.Content.ContentResolver, UriPermission and ContentUris: documents of the external storage provider are files; persisted grants are kept in the device data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Database;
using Android.OS;
using Android.Provider;
using Uri = Android.Net.Uri;

namespace Android.Content {

	public class ContentResolver : Java.Lang.Object {

		private static readonly object grantsLock = new object();

		private static readonly string[] DocumentColumns = {
			DocumentsContract.Document.ColumnDocumentId, DocumentsContract.Document.ColumnMimeType, DocumentsContract.Document.ColumnDisplayName,
			DocumentsContract.Document.ColumnLastModified, DocumentsContract.Document.ColumnFlags, DocumentsContract.Document.ColumnSize
		};

		public ContentResolver() {
		}

		private static string FileOf(Uri uri) => DocumentsContract.ToFilePath(uri) ?? throw new FileNotFoundException("No content provider: " + uri);

		public Stream OpenInputStream(Uri uri) => new FileStream(FileOf(uri), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

		// "w" and "wt" truncate, "wa" appends (ParcelFileDescriptor.parseMode)
		public Stream OpenOutputStream(Uri uri, string mode) {
			// Only "w", "wt" and "wa" are accepted here. "rw" and "rwt", which Android also takes
			// for an output stream, throw ArgumentException.
			FileMode fileMode = mode switch {
				"w" or "wt" => FileMode.Create,
				"wa" => FileMode.Append,
				_ => throw new ArgumentException("Invalid mode: " + mode)
			};
			return new FileStream(FileOf(uri), fileMode, FileAccess.Write, FileShare.Read);
		}

		public ParcelFileDescriptor OpenFileDescriptor(Uri uri, string mode) {
			string path = FileOf(uri);
			if( !File.Exists(path) && !Directory.Exists(path) )
				throw new FileNotFoundException("Missing file for " + uri + " at " + path);
			// The mode argument is ignored, so "r" and "w" give the same descriptor, unlike
			// Android, which opens the file in that mode.
			return new ParcelFileDescriptor(path);
		}

		public ICursor Query(Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) {
			string path = DocumentsContract.ToFilePath(uri);
			if( path == null || uri.Scheme != "content" )
				return null;
			if( !File.Exists(path) && !Directory.Exists(path) )
				throw new FileNotFoundException("Missing file for " + uri + " at " + path);
			string[] columns = projection ?? DocumentColumns;
			var cursor = new MatrixCursor(columns);
			cursor.AddRow(columns.Select(column => DocumentValue(column, DocumentsContract.GetDocumentId(uri), path)).ToArray());
			return cursor;
		}

		private static object DocumentValue(string column, string documentId, string path) {
			bool isDirectory = Directory.Exists(path);
			var info = isDirectory ? (FileSystemInfo)new DirectoryInfo(path) : new FileInfo(path);
			switch( column ) {
			case DocumentsContract.Document.ColumnDocumentId:
				return documentId;
			case DocumentsContract.Document.ColumnMimeType:
				return isDirectory ? DocumentsContract.Document.MimeTypeDir : MimeTypeOf(path);
			case DocumentsContract.Document.ColumnDisplayName:
				return info.Name;
			case DocumentsContract.Document.ColumnLastModified:
				return new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
			case DocumentsContract.Document.ColumnFlags:
				bool writable = isDirectory || !((FileInfo)info).IsReadOnly;
				return writable ? (long)((isDirectory ? DocumentsContract.Document.FlagDirSupportsCreate : DocumentsContract.Document.FlagSupportsWrite)
					| DocumentsContract.Document.FlagSupportsDelete | DocumentsContract.Document.FlagSupportsRename | DocumentsContract.Document.FlagSupportsMove) : 0L;
			case DocumentsContract.Document.ColumnSize:
				return isDirectory ? null : ((FileInfo)info).Length;
			default:
				return null;
			}
		}

		internal static string MimeTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
			".jpg" or ".jpeg" => "image/jpeg",
			".png" => "image/png",
			".txt" => "text/plain",
			".csv" => "text/csv",
			".zip" => "application/zip",
			_ => "application/octet-stream"
		};

		private static string GrantsFile => Path.Combine(AndroidHost.Settings.DataFolder, "persisted-uri-permissions.txt");

		private static List<UriPermission> ReadGrants() {
			if( !File.Exists(GrantsFile) )
				return new List<UriPermission>();
			return File.ReadAllLines(GrantsFile).Where(line => line.Contains('\t')).Select(line => {
				int tab = line.IndexOf('\t');
				return new UriPermission(Uri.Parse(line.Substring(tab + 1)), (ActivityFlags)int.Parse(line.Substring(0, tab)));
			}).ToList();
		}

		private static void ChangeGrant(Uri uri, Func<ActivityFlags, ActivityFlags> change) {
			lock( grantsLock ) {
				var grants = ReadGrants();
				var old = grants.FirstOrDefault(grant => grant.Uri.Equals(uri));
				grants.Remove(old);
				var flags = change(old?.Flags ?? 0) & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
				if( flags != 0 )
					grants.Add(new UriPermission(uri, flags));
				File.WriteAllLines(GrantsFile, grants.Select(grant => (int)grant.Flags + "\t" + grant.Uri));
			}
		}

		/// <summary>
		/// Any URI is recorded, whether or not a persistable grant was offered for it, where
		/// Android throws SecurityException.
		/// </summary>
		public void TakePersistableUriPermission(Uri uri, ActivityFlags modeFlags) => ChangeGrant(uri, flags => flags | modeFlags);

		public void ReleasePersistableUriPermission(Uri uri, ActivityFlags modeFlags) => ChangeGrant(uri, flags => flags & ~modeFlags);

		public IList<UriPermission> PersistedUriPermissions {
			get {
				lock( grantsLock )
					return ReadGrants();
			}
		}
	}

	public sealed class UriPermission : Java.Lang.Object {

		internal UriPermission(Uri uri, ActivityFlags flags) {
			Uri = uri;
			Flags = flags;
		}

		internal ActivityFlags Flags { get; }

		public Uri Uri { get; }

		public bool IsReadPermission => Flags.HasFlag(ActivityFlags.GrantReadUriPermission);

		public bool IsWritePermission => Flags.HasFlag(ActivityFlags.GrantWriteUriPermission);
	}

	public class ContentUris : Java.Lang.Object {

		public static Uri WithAppendedId(Uri contentUri, long id) {
			string text = contentUri.ToString();
			// The id goes on the end of the whole text, so for a URI with a query or fragment it
			// lands after them, where Android appends it to the path.
			return Uri.Parse(text + (text.EndsWith("/", StringComparison.Ordinal) ? "" : "/") + id.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}
	}
}
