// Stand-in for the framework's Android.Resource ids and Android.Manifest permission names.
namespace Android {

	public sealed class Resource {

		public sealed class Id {
			public const int List = 16908298;
		}

		public sealed class Layout {
			public const int SimpleListItem1 = 17367043;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
		}
	}

	public sealed class Manifest {

		public sealed class Permission {
			public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
			public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
		}
	}
}
