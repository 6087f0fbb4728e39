// Stand-in for Java.Util.UUID.
using System;

namespace Java.Util {

	public sealed class UUID : Java.Lang.Object {

		private readonly Guid value;

		private UUID(Guid value) {
			this.value = value;
		}

		/// <summary>
		/// Throws FormatException where Java throws IllegalArgumentException.
		/// </summary>
		public static UUID FromString(string name) => new UUID(Guid.Parse(name));

		public override string ToString() => value.ToString("D");

		public override bool Equals(object obj) => obj is UUID other && value == other.value;

		public override int GetHashCode() => value.GetHashCode();
	}
}
