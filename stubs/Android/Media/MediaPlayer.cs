// Stand-in for Android.Media.MediaPlayer: plays the app's raw resources silently, records each start and completes after the sound's length.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using AndroidHost;
using Uri = Android.Net.Uri;

namespace Android.Media {

	public class MediaPlayer : Java.Lang.Object {

		private readonly string name;
		private readonly long durationMillis;
		private int playback;

		private MediaPlayer(string name, long durationMillis) {
			this.name = name;
			this.durationMillis = durationMillis;
		}

		public event EventHandler Completion;

		// null when the raw resource does not exist, as Android's Create
		public static MediaPlayer Create(Context context, int resid) {
			var raw = Device.App?.GetTypes().FirstOrDefault(type => type.Name == "Raw" && type.DeclaringType?.Name == "Resource");
			var field = raw?.GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resid);
			return field == null ? null : Load(field.Name);
		}

		// android.resource://<package>/raw/<name>; null when <package> is not the context's, as no other package is installed
		public static MediaPlayer Create(Context context, Uri uri) => uri.Scheme == "android.resource" && uri.Authority == context.PackageName ? Load(uri.LastPathSegment) : null;

		private static MediaPlayer Load(string resourceName) {
			string name = resourceName.ToLowerInvariant();
			string prefix = "Resources/raw/" + name + ".";
			string resource = Device.App?.GetManifestResourceNames().FirstOrDefault(n => n.StartsWith(prefix, StringComparison.Ordinal));
			if( resource == null )
				return null;
			using var stream = Device.App.GetManifestResourceStream(resource);
			var memory = new MemoryStream();
			stream.CopyTo(memory);
			return new MediaPlayer(name, WavDurationMillis(memory.ToArray()));
		}

		// length of a RIFF/WAVE sound: data chunk size / byte rate; 0 for anything else
		private static long WavDurationMillis(byte[] bytes) {
			if( bytes.Length < 12 || System.Text.Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || System.Text.Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE" )
				return 0;
			long byteRate = 0, dataSize = 0;
			for( int pos = 12; pos + 8 <= bytes.Length; ) {
				string id = System.Text.Encoding.ASCII.GetString(bytes, pos, 4);
				int size = BitConverter.ToInt32(bytes, pos + 4);
				if( id == "fmt " && pos + 20 <= bytes.Length )
					byteRate = BitConverter.ToInt32(bytes, pos + 16);
				else if( id == "data" )
					dataSize = size;
				pos += 8 + size + (size & 1);
			}
			return byteRate > 0 ? dataSize * 1000 / byteRate : 0;
		}

		public void Start() {
			int current = ++playback;
			Device.Record("sound", name);
			Device.PostDelayed(() => {
				if( current == playback )
					Completion?.Invoke(this, EventArgs.Empty);
			}, durationMillis);
		}

		public void Stop() => playback++;

		public void Release() => playback++;
	}
}
