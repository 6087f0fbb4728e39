// Stand-in for Android.Provider.Settings.Secure: the location mode follows the stand-in's location switch.
using Android.Content;

namespace Android.Provider {

	public sealed class Settings : Java.Lang.Object {

		public sealed class Secure {

			public const string LocationMode = "location_mode";

			private const int LocationModeHighAccuracy = 3;

			public static int GetInt(ContentResolver cr, string name, int def) {
				if( name == LocationMode )
					return Android.Locations.LocationManager.LocationOn ? LocationModeHighAccuracy : 0;
				return def;
			}
		}
	}
}
