using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Provider;
using Mechanical.Core;
using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Zennorio.Common
{
  public static class LocationHelper
  {
    public static async Task<bool> GetLocationPermissionAsync()
    {
      // The Xamarin.Essentials permission request only completes when the activity forwards
      // permission results, so any other activity is rejected up front.
      if (!(ZennorioApp.CurrentActivity is ZennorioActivity))
        throw new InvalidOperationException("This method can only be called from a ZennorioActivity, as it knows to invoke the Xamarin.Essentials permission handler!");

      // Asks only when not already granted, so a user who already allowed access sees no prompt.
      if (await Permissions.CheckStatusAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
      {
        Log.Debug("Location permission not available, requesting...");
        if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
        {
          Log.Warn("Failed to acquire Location permission!");
          return false;
        }

        Log.Debug("Location permission acquired.");
      }

      return true;
    }

    /// <summary>
    /// Opens a message dialog and tries to take the user to the location settings screen.
    /// This also re-checks the access after the settings screen closes.
    /// </summary>
    public static async Task<bool> TryTurnOnLocation(ZennorioActivity activity, string titleText, string messageText, string okText)
    {
      // Returns immediately when location is already on, without showing the dialog.
      if (IsLocationEnabled(activity))
        return true;

      await AndroidGUI.OpenMessageDialog(titleText, messageText, okText, default);

      // A false result means the settings screen could not be opened or the wait did not succeed;
      // the state is not re-checked then.
      if (!await ShowLocationSettings(activity))
        return false;

      // Checked again because the user may have left settings without turning location on.
      if (IsLocationEnabled(activity))
        return true;

      return false;
    }

    /// <summary>
    /// API 28 and up asks LocationManager; older versions read the secure LocationMode setting,
    /// where 0 means off and a missing value also counts as off.
    /// </summary>
    static bool IsLocationEnabled(Context context)
    {
      // https://stackoverflow.com/questions/10311834/how-to-check-if-location-services-are-enabled
#pragma warning disable CA1416 // CA1416: Validate platform compatibility [Settings.Secure.GetInt is deprecated]
      if (Build.VERSION.SdkInt >= BuildVersionCodes.P)
      {
        var lm = (LocationManager)context.GetSystemService(Context.LocationService);
        return lm.IsLocationEnabled;
      }
      else
      {
        var locationMode = Settings.Secure.GetInt(context.ContentResolver, Settings.Secure.LocationMode, 0);
        return locationMode != 0;
      }
#pragma warning restore CA1416 // CA1416
    }

    private static async Task<bool> ShowLocationSettings(ZennorioActivity activity)
    {
      // Start settings screen and await activity to resume
      var intent = new Intent("android.settings.LOCATION_SOURCE_SETTINGS");
      // ClearTop keeps repeated calls from stacking several settings screens.
      intent.SetFlags(ActivityFlags.ClearTop);

      try
      {
        activity.StartActivity(intent);

        // Wait until user has gone to the settings screen and back to the same app
        return await activity.WaitUntilActivityResumes();
      }
      catch (ActivityNotFoundException e)
      {
        // This should never happen
        Log.Error($"Failed to show location settings activity!", e);
        return false;
      }
    }
  }
}
