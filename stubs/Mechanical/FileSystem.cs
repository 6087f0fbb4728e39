// Stand-in for the Mechanical library: Mechanical.IO.FileSystem (IFileSystem, DirectoryFileSystem over a host folder).
using System;
using System.IO;
using System.Linq;
using System.Text;
using Mechanical.Conditions;
using Mechanical.DataStores;

namespace Mechanical.IO.FileSystem
{
	// Paths are data store paths: valid data store names joined by '/'; "" is the root.
	public interface IFileSystem
	{
		// True when any host file name is available (as an escaped data store name), e.g. names with extensions.
		bool EscapesNames { get; }
		bool SupportsToHostFilePath { get; }
		string ToHostFilePath(string dataStorePath);
		bool SupportsToHostDirectoryPath { get; }
		string ToHostDirectoryPath(string dataStorePath);
		string[] GetFileNames(string dataStorePath = "");
		string[] GetDirectoryNames(string dataStorePath = "");
		ITextReader ReadText(string dataStorePath);
		IBinaryReader ReadBinary(string dataStorePath);
		bool SupportsGetFileSize { get; }
		long GetFileSize(string dataStorePath);
		void CreateDirectory(string dataStorePath);
		void DeleteFile(string dataStorePath);
		void DeleteDirectory(string dataStorePath);
		ITextWriter CreateNewText(string dataStorePath, bool overwriteIfExists);
		IBinaryWriter CreateNewBinary(string dataStorePath, bool overwriteIfExists);
		bool SupportsCreateWriteThroughBinary { get; }
		IBinaryWriter CreateWriteThroughBinary(string dataStorePath, bool overwriteIfExists);
		bool SupportsReadWriteBinary { get; }
		IBinaryStream ReadWriteBinary(string dataStorePath);
	}

	public static class FileSystemExtensions
	{
		private static void SplitParent(string dataStorePath, out string parent, out string name)
		{
			int i = dataStorePath.LastIndexOf(DataStore.PathSeparator);
			parent = i < 0 ? string.Empty : dataStorePath.Substring(0, i);
			name = dataStorePath.Substring(i + 1);
		}

		public static bool FileExists(this IFileSystem fileSystem, string dataStorePath)
		{
			Ensure.That(fileSystem).NotNull();
			Ensure.That(dataStorePath).NotNullOrEmpty();
			SplitParent(dataStorePath, out string parent, out string name);
			return (parent.Length == 0 || fileSystem.DirectoryExists(parent))
				&& fileSystem.GetFileNames(parent).Contains(name, DataStore.Comparer);
		}

		public static bool DirectoryExists(this IFileSystem fileSystem, string dataStorePath)
		{
			Ensure.That(fileSystem).NotNull();
			if (string.IsNullOrEmpty(dataStorePath))
				return true;
			SplitParent(dataStorePath, out string parent, out string name);
			return fileSystem.DirectoryExists(parent)
				&& fileSystem.GetDirectoryNames(parent).Contains(name, DataStore.Comparer);
		}
	}

	// A file system over a host directory. With escapeNames, data store names are the escaped host
	// file names (DataStore.EscapeName), so any host name can be used; without it, only host names
	// that are valid data store names are seen.
	public class DirectoryFileSystem : IFileSystem
	{
		private readonly string rootPath;
		private readonly bool escapeNames;

		public DirectoryFileSystem(string hostDirectoryPath, bool escapeNames)
		{
			Ensure.That(hostDirectoryPath).NotNullOrWhiteSpace();
			this.rootPath = Path.GetFullPath(hostDirectoryPath);
			this.escapeNames = escapeNames;
		}

		public bool EscapesNames => escapeNames;

		private string ToHostName(string name, string dataStorePath)
		{
			if (!DataStore.IsValidName(name))
				throw new ArgumentException("Invalid data store path!").Store(nameof(dataStorePath), dataStorePath);
			if (!escapeNames)
				return name;
			string hostName = DataStore.UnescapeName(name);
			if (hostName == "." || hostName == ".." || hostName.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
				throw new ArgumentException("Invalid host file name!").Store(nameof(dataStorePath), dataStorePath);
			return hostName;
		}

		private string ToDataStoreName(string hostName)
			=> escapeNames ? DataStore.EscapeName(hostName) : (DataStore.IsValidName(hostName) ? hostName : null);

		private string ToHostPath(string dataStorePath)
		{
			string path = rootPath;
			foreach (var name in DataStore.SplitPath(dataStorePath))
				path = Path.Combine(path, ToHostName(name, dataStorePath));
			return path;
		}

		public bool SupportsToHostFilePath => true;
		public string ToHostFilePath(string dataStorePath) => ToHostPath(dataStorePath);
		public bool SupportsToHostDirectoryPath => true;
		public string ToHostDirectoryPath(string dataStorePath) => ToHostPath(dataStorePath);

		public string[] GetFileNames(string dataStorePath = "")
			=> Directory.GetFiles(ToHostPath(dataStorePath)).Select(p => ToDataStoreName(Path.GetFileName(p))).Where(n => n != null).ToArray();

		public string[] GetDirectoryNames(string dataStorePath = "")
			=> Directory.GetDirectories(ToHostPath(dataStorePath)).Select(p => ToDataStoreName(Path.GetFileName(p))).Where(n => n != null).ToArray();

		public ITextReader ReadText(string dataStorePath)
			=> File.OpenRead(ToHostPath(dataStorePath)).ToTextReader();

		public IBinaryReader ReadBinary(string dataStorePath)
			=> new StreamAdapter(File.OpenRead(ToHostPath(dataStorePath)));

		public bool SupportsGetFileSize => true;
		public long GetFileSize(string dataStorePath) => new FileInfo(ToHostPath(dataStorePath)).Length;

		public void CreateDirectory(string dataStorePath) => Directory.CreateDirectory(ToHostPath(dataStorePath));

		// Deleting what does not exist is not an error.
		public void DeleteFile(string dataStorePath) => File.Delete(ToHostPath(dataStorePath));

		public void DeleteDirectory(string dataStorePath)
		{
			string path = ToHostPath(dataStorePath);
			if (path == rootPath)
				throw new ArgumentException("The root can not be deleted!").Store(nameof(dataStorePath), dataStorePath);
			if (Directory.Exists(path))
				Directory.Delete(path, recursive: true);
		}

		private FileStream Create(string dataStorePath, bool overwriteIfExists, FileOptions options)
			=> new FileStream(ToHostPath(dataStorePath), overwriteIfExists ? FileMode.Create : FileMode.CreateNew, FileAccess.Write, FileShare.Read, 4096, options);

		public ITextWriter CreateNewText(string dataStorePath, bool overwriteIfExists)
			=> Create(dataStorePath, overwriteIfExists, FileOptions.None).ToTextWriter(new UTF8Encoding(false), "\n");

		public IBinaryWriter CreateNewBinary(string dataStorePath, bool overwriteIfExists)
			=> new StreamAdapter(Create(dataStorePath, overwriteIfExists, FileOptions.None));

		public bool SupportsCreateWriteThroughBinary => true;

		public IBinaryWriter CreateWriteThroughBinary(string dataStorePath, bool overwriteIfExists)
			=> new StreamAdapter(Create(dataStorePath, overwriteIfExists, FileOptions.WriteThrough));

		public bool SupportsReadWriteBinary => true;

		public IBinaryStream ReadWriteBinary(string dataStorePath)
			=> new StreamAdapter(new FileStream(ToHostPath(dataStorePath), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read));
	}
}
