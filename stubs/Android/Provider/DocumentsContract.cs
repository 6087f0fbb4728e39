// Stand-in for Android.Provider.DocumentsContract: document and tree URIs of the external storage provider, whose documents are files under the external storage folder.
using System;
using System.IO;
using Android.Content;
using Uri = Android.Net.Uri;

namespace Android.Provider {

	public sealed class DocumentsContract : Java.Lang.Object {

		public const string ExtraInitialUri = "android.provider.extra.INITIAL_URI";

		internal const string ExternalStorageAuthority = "com.android.externalstorage.documents";
		private const string PrimaryVolume = "primary:";

		public static bool IsTreeUri(Uri uri) {
			var paths = uri.PathSegments;
			return paths.Length >= 2 && paths[0] == "tree";
		}

		public static bool IsDocumentUri(Context context, Uri uri) {
			// Only the external storage authority counts here and the context is unused, while
			// Android accepts any installed documents provider.
			if( uri.Scheme != "content" || uri.Authority != ExternalStorageAuthority )
				return false;
			var paths = uri.PathSegments;
			return (paths.Length == 2 && paths[0] == "document") || (paths.Length == 4 && paths[0] == "tree" && paths[2] == "document");
		}

		public static string GetDocumentId(Uri documentUri) {
			var paths = documentUri.PathSegments;
			if( paths.Length >= 2 && paths[0] == "document" )
				return paths[1];
			if( paths.Length >= 4 && paths[0] == "tree" && paths[2] == "document" )
				return paths[3];
			// Android throws IllegalArgumentException here, not the .NET ArgumentException.
			throw new ArgumentException("Invalid URI: " + documentUri);
		}

		public static string GetTreeDocumentId(Uri documentUri) {
			var paths = documentUri.PathSegments;
			if( paths.Length >= 2 && paths[0] == "tree" )
				return paths[1];
			throw new ArgumentException("Invalid URI: " + documentUri);
		}

		public static Uri BuildTreeDocumentUri(string authority, string documentId)
			=> Uri.Parse("content://" + authority + "/tree/" + Uri.Encode(documentId));

		public static Uri BuildDocumentUriUsingTree(Uri treeUri, string documentId)
			=> Uri.Parse("content://" + treeUri.Authority + "/tree/" + Uri.Encode(GetTreeDocumentId(treeUri)) + "/document/" + Uri.Encode(documentId));

		// the file behind a document id of the external storage provider ("primary:Documents/a.f3dx"), or null
		internal static string ToFilePath(Uri documentUri) {
			if( documentUri.Scheme == "file" )
				return documentUri.Path;
			if( !IsDocumentUri(null, documentUri) )
				return null;
			string id = GetDocumentId(documentUri);
			if( !id.StartsWith(PrimaryVolume, StringComparison.Ordinal) )
				return null;
			string relative = id.Substring(PrimaryVolume.Length).Trim('/');
			return relative.Length == 0 ? Android.OS.Environment.ExternalRoot : Path.Combine(Android.OS.Environment.ExternalRoot, relative);
		}

		internal static string ChildDocumentId(string parentId, string name) => parentId.EndsWith(":", StringComparison.Ordinal) ? parentId + name : parentId + "/" + name;

		public sealed class Document : Java.Lang.Object {
			public const string ColumnDocumentId = "document_id";
			public const string ColumnMimeType = "mime_type";
			public const string ColumnDisplayName = "_display_name";
			public const string ColumnLastModified = "last_modified";
			public const string ColumnFlags = "flags";
			public const string ColumnSize = "_size";
			public const string MimeTypeDir = "vnd.android.document/directory";

			public const int FlagSupportsThumbnail = 1;
			public const int FlagSupportsWrite = 2;
			public const int FlagSupportsDelete = 4;
			public const int FlagDirSupportsCreate = 8;
			public const int FlagDirPrefersGrid = 16;
			public const int FlagDirPrefersLastModified = 32;
			public const int FlagSupportsRename = 64;
			public const int FlagSupportsCopy = 128;
			public const int FlagSupportsMove = 256;
			public const int FlagVirtualDocument = 512;
			public const int FlagSupportsRemove = 1024;
			public const int FlagSupportsSettings = 2048;
			public const int FlagWebLinkable = 4096;
			public const int FlagPartial = 8192;
			public const int FlagSupportsMetadata = 16384;
			public const int FlagDirBlocksOpenDocumentTree = 32768;
		}
	}
}
