// Stand-in for GetDroidModel's DeviceHardware: the marketing name of the device model.
namespace GetDroidModel {

	public static class DeviceHardware {

		// the stand-in host has no table of marketing names, so every device is unknown and the fallback comes back
		public static string GetModel(string fallback, bool includeManufacturer) {
			return fallback;
		}
	}
}
