// Stand-in for Java.IO.File and Java.IO.FileDescriptor: a path on this machine.
using System.IO;

namespace Java.IO {

	public class File : Java.Lang.Object {

		public File(string pathname) {
			Path = pathname;
		}

		public string Path { get; }

		public string AbsolutePath => System.IO.Path.GetFullPath(Path);

		// as java.io.File.getFreeSpace: unallocated bytes of the partition, 0 when the path does not exist
		public long FreeSpace => Directory.Exists(Path) || System.IO.File.Exists(Path) ? new DriveInfo(AbsolutePath).TotalFreeSpace : 0;

		public override string ToString() => Path;
	}

	public sealed class FileDescriptor : Java.Lang.Object {

		internal FileDescriptor(string path) {
			Path = path;
		}

		internal string Path { get; }
	}
}
