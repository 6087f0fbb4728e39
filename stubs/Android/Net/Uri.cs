// Stand-in for Android.Net.Uri: an immutable URI kept exactly as parsed, with Android's decoding rules.
using System;
using System.Text;

namespace Android.Net {

	public sealed class Uri : Java.Lang.Object, Android.OS.IParcelable {

		private readonly string text;

		private Uri(string text) {
			this.text = text;
			int end = text.IndexOfAny(new[] { '?', '#' });
			string main = end < 0 ? text : text.Substring(0, end);
			int colon = main.IndexOf(':');
			int slash = main.IndexOf('/');
			if( colon > 0 && (slash < 0 || colon < slash) ) {
				Scheme = main.Substring(0, colon);
				main = main.Substring(colon + 1);
			}
			if( main.StartsWith("//", StringComparison.Ordinal) ) {
				int pathStart = main.IndexOf('/', 2);
				Authority = Decode(pathStart < 0 ? main.Substring(2) : main.Substring(2, pathStart - 2));
				main = pathStart < 0 ? string.Empty : main.Substring(pathStart);
			}
			EncodedPath = main;
		}

		public static Uri Parse(string uriString) => new Uri(uriString ?? throw new ArgumentNullException(nameof(uriString)));

		public string Scheme { get; }

		public string Authority { get; }

		internal string EncodedPath { get; }

		/// <summary>
		/// For an opaque URI such as mailto:x this gives the part after the colon, while Android
		/// gives null.
		/// </summary>
		public string Path => EncodedPath.Length == 0 ? null : Decode(EncodedPath);

		internal string[] PathSegments {
			get {
				var segments = EncodedPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
				for( int i = 0; i < segments.Length; i++ )
					segments[i] = Decode(segments[i]);
				return segments;
			}
		}

		public string LastPathSegment {
			get {
				var segments = PathSegments;
				return segments.Length == 0 ? null : segments[segments.Length - 1];
			}
		}

		public override string ToString() => text;

		public override bool Equals(object obj) => obj is Uri other && string.Equals(text, other.text, StringComparison.Ordinal);

		public override int GetHashCode() => text.GetHashCode();

		/// <summary>
		/// Invalid escapes are left as they are here, while Android's Uri.decode turns invalid
		/// octets into U+FFFD.
		/// </summary>
		public static string Decode(string s) => s == null ? null : System.Uri.UnescapeDataString(s);

		// as android.net.Uri.encode: letters, digits and _-!.~'()* stay, everything else becomes %XX of its UTF-8 bytes
		public static string Encode(string s) {
			if( s == null )
				return null;
			var sb = new StringBuilder();
			foreach( byte b in Encoding.UTF8.GetBytes(s) ) {
				char c = (char)b;
				if( (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || "_-!.~'()*".IndexOf(c) >= 0 )
					sb.Append(c);
				else
					sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
