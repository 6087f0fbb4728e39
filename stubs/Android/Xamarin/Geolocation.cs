// Stand-in for Xamarin.Essentials Geolocation and Location: the fix comes from the setting LOCATION ("lat,lon[,alt[,accuracy]]"); unset means no fix within the timeout.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Android.Locations;

namespace Xamarin.Essentials {

	public enum GeolocationAccuracy {
		Default = 0,
		Lowest = 1,
		Low = 2,
		Medium = 3,
		High = 4,
		Best = 5
	}

	public enum DistanceUnits {
		Kilometers = 0,
		Miles = 1
	}

	public class GeolocationRequest {

		public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) {
			DesiredAccuracy = accuracy;
			Timeout = timeout;
		}

		public GeolocationAccuracy DesiredAccuracy { get; set; }

		public TimeSpan Timeout { get; set; }
	}

	public class Location {

		public Location(double latitude, double longitude) {
			Latitude = latitude;
			Longitude = longitude;
			Timestamp = DateTimeOffset.UtcNow;
		}

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		public double? Altitude { get; set; }

		public double? Accuracy { get; set; }

		public DateTimeOffset Timestamp { get; set; }

		// haversine on a sphere of the mean Earth radius
		public static double CalculateDistance(Location locationStart, Location locationEnd, DistanceUnits units) {
			const double earthRadiusKm = 6371.0;
			double rad(double deg) => deg * Math.PI / 180.0;
			double dLat = rad(locationEnd.Latitude - locationStart.Latitude), dLon = rad(locationEnd.Longitude - locationStart.Longitude);
			double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(rad(locationStart.Latitude)) * Math.Cos(rad(locationEnd.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
			double km = earthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
			return units == DistanceUnits.Miles ? km / 1.609344 : km;
		}
	}

	public static class Geolocation {

		public static async Task<Location> GetLocationAsync(GeolocationRequest request, CancellationToken cancelToken) {
			if( await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted )
				throw new PermissionException("LocationWhenInUse permission was not granted: Denied");
			if( !new LocationManager().IsLocationEnabled )
				throw new FeatureNotEnabledException("Location services are not enabled on device.");
			// DesiredAccuracy plays no part here, so the same fix comes back for any accuracy
			// asked for, while Xamarin.Essentials chooses its location providers by it.
			string fix = AndroidHost.Settings.Get("LOCATION");
			if( string.IsNullOrWhiteSpace(fix) ) {
				try {
					await Task.Delay(request.Timeout, cancelToken);
				} catch( TaskCanceledException ) {
				}
				return null;
			}
			var parts = fix.Split(',');
			double part(int i) => double.Parse(parts[i], CultureInfo.InvariantCulture);
			return new Location(part(0), part(1)) {
				Altitude = parts.Length > 2 ? part(2) : null,
				Accuracy = parts.Length > 3 ? part(3) : null
			};
		}
	}
}
