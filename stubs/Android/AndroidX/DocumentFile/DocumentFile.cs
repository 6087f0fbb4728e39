// Stand-in for AndroidX.DocumentFile.Provider.DocumentFile: tree and single documents of the stand-in external storage provider.
using System;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Provider;
using Uri = Android.Net.Uri;

namespace AndroidX.DocumentFile.Provider {

	public abstract class DocumentFile : Java.Lang.Object {

		private readonly bool isTree;

		private DocumentFile(Uri uri, bool isTree) {
			Uri = uri;
			this.isTree = isTree;
		}

		private sealed class ProviderDocument : DocumentFile {
			internal ProviderDocument(Uri uri, bool isTree)
				: base(uri, isTree) {
			}
		}

		public static DocumentFile FromTreeUri(Context context, Uri treeUri) {
			string documentId = DocumentsContract.IsDocumentUri(context, treeUri) ? DocumentsContract.GetDocumentId(treeUri) : DocumentsContract.GetTreeDocumentId(treeUri);
			return new ProviderDocument(DocumentsContract.BuildDocumentUriUsingTree(treeUri, documentId), true);
		}

		public static DocumentFile FromSingleUri(Context context, Uri singleUri) => new ProviderDocument(singleUri, false);

		public Uri Uri { get; }

		private string FilePath => DocumentsContract.ToFilePath(Uri);

		public bool IsDirectory => FilePath is string path && Directory.Exists(path);

		public bool IsFile => FilePath is string path && File.Exists(path);

		public string Name => IsDirectory ? new DirectoryInfo(FilePath).Name : IsFile ? Path.GetFileName(FilePath) : null;

		public bool Exists() => IsDirectory || IsFile;

		public bool CanWrite() => IsDirectory || (IsFile && !new FileInfo(FilePath).IsReadOnly);

		public bool Delete() {
			try {
				if( IsDirectory )
					Directory.Delete(FilePath, true);
				else if( IsFile )
					File.Delete(FilePath);
				else
					return false;
				return true;
			} catch( Exception ) {
				return false;
			}
		}

		public DocumentFile[] ListFiles() {
			if( !isTree )
				throw new NotSupportedException();
			if( !IsDirectory )
				return new DocumentFile[0];
			string parentId = DocumentsContract.GetDocumentId(Uri);
			return Directory.EnumerateFileSystemEntries(FilePath)
				.Select(path => new ProviderDocument(DocumentsContract.BuildDocumentUriUsingTree(Uri, DocumentsContract.ChildDocumentId(parentId, Path.GetFileName(path))), true))
				.ToArray();
		}

		public DocumentFile FindFile(string displayName) => ListFiles().FirstOrDefault(file => string.Equals(displayName, file.Name, StringComparison.Ordinal));

		// as the external storage provider: the display name is kept and made unique with " (1)", " (2)" ... before the extension
		public DocumentFile CreateFile(string mimeType, string displayName) {
			// mimeType is not used here, while the real external storage provider also derives the
			// file's extension from it.
			if( !isTree )
				throw new NotSupportedException();
			try {
				string directory = FilePath;
				string name = displayName;
				for( int n = 1; File.Exists(Path.Combine(directory, name)) || Directory.Exists(Path.Combine(directory, name)); n++ ) {
					if( n > 32 )
						return null;
					name = Path.GetFileNameWithoutExtension(displayName) + " (" + n + ")" + Path.GetExtension(displayName);
				}
				File.Create(Path.Combine(directory, name)).Dispose();
				return new ProviderDocument(DocumentsContract.BuildDocumentUriUsingTree(Uri, DocumentsContract.ChildDocumentId(DocumentsContract.GetDocumentId(Uri), name)), true);
			} catch( Exception ) {
				return null;
			}
		}
	}
}
