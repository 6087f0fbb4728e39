// Stand-in for Android.Locations.LocationManager: location is on unless the setting LOCATION_ON is 0.
namespace Android.Locations {

	public class LocationManager : Java.Lang.Object {

		internal LocationManager() {
		}

		internal static bool LocationOn => AndroidHost.Settings.Get("LOCATION_ON", "1") != "0";

		public bool IsLocationEnabled => LocationOn;
	}
}
