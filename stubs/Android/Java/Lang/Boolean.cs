// Stand-in for Java.Lang.Boolean, Process and Runtime (no processes are started on the stand-in host).
using System;
using System.IO;

namespace Java.Lang {

	public sealed class Boolean : Object {

		private readonly bool value;

		public Boolean(bool value) {
			this.value = value;
		}

		public bool BooleanValue() => value;

		public override string ToString() => value ? "true" : "false";
	}

	public class Runtime : Object {

		private static readonly Runtime runtime = new Runtime();

		private Runtime() {
		}

		public static Runtime GetRuntime() => runtime;

		public Process Exec(string command) {
			// Every command fails with IOException here, while Java's Runtime.exec starts a
			// process.
			throw new IOException($"Cannot run program \"{command}\": not available on the stand-in host");
		}
	}

	public abstract class Process : Object {
		public abstract Stream InputStream { get; }
	}
}
