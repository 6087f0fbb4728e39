// Stand-in for Android.Systems.Os and StructStatVfs: file system figures of the drive holding the file.
using System.IO;

namespace Android.Systems {

	public sealed class Os : Java.Lang.Object {

		public static StructStatVfs Fstatvfs(Java.IO.FileDescriptor fd) => new StructStatVfs(new DriveInfo(Path.GetFullPath(fd.Path)));
	}

	public sealed class StructStatVfs : Java.Lang.Object {

		private const long BlockSize = 4096;

		internal StructStatVfs(DriveInfo drive) {
			FBsize = BlockSize;
			FFrsize = BlockSize;
			FBavail = drive.AvailableFreeSpace / BlockSize;
		}

		public long FBavail { get; }

		public long FBsize { get; }

		public long FFrsize { get; }
	}
}
