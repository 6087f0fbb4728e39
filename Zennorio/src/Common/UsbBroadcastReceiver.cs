using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Core;
using System;
using System.Linq;
using System.Text;

namespace Zennorio.Common
{
  [BroadcastReceiver(Exported = true)]
  [IntentFilter(new[] { UsbActionState })]
  public class UsbBroadcastReceiver : BroadcastReceiver
  {
    // Shared instance; Register and Unregister must be called with the same instance for the
    // receiver to be removed.
    public static readonly UsbBroadcastReceiver Default = new UsbBroadcastReceiver();

    internal const string UsbActionState = "android.hardware.usb.action.USB_STATE";

    // I think Android waits 500 ms to act on a USB state change trigged by core OS, so we do the same.
    // Experienced problems where we unnecessarily hit USB-in-use dialog on startup otherwise, that is why.
    internal static readonly TimeSpan NotificationDelay = TimeSpan.FromMilliseconds(500);
    // Debounces the UsbStateChanged event; the state is read only when the delay ends, so
    // listeners see the newest state.
    readonly DelayedDelegate delayedInvocation;


    // Guards the static dialog field, which is written on the UI thread and read from any thread
    // in HideDialog.
    static readonly object dialogLock = new object();
    static AlertDialog dialog = null;

    public UsbBroadcastReceiver()
    {
      delayedInvocation = new DelayedDelegate(NotifyEventListeners);
    }

    public struct UsbState : IEquatable<UsbState>
    {
      internal UsbState(bool connected, bool configured, bool? adb, bool mtp, bool? unlocked)
      {
        Timestamp = DateTime.UtcNow;
        Connected = connected;
        Configured = configured;
        ADB = adb;
        MTP = mtp;
        Unlocked = unlocked;
      }

      /// <summary>
      /// Timestamp this state was registered at.
      /// </summary>
      public DateTime Timestamp { get; }

      /// <summary>
      /// Whether the device is connected to something via USB. This value SHOULD be true when the app is launched.
      /// </summary>
      public bool Connected { get; }

      /// <summary>
      /// Whether the device has configured USB or not. This value SHOULD be true when the app is launched.
      /// </summary>
      public bool Configured { get; }

      /// <summary>
      /// Whether ADB mode is enabled or not. No value is returned if the device cannot tell.
      /// </summary>
      public bool? ADB { get; }
      public bool MTP { get; }
      public bool? Unlocked { get; }

      /// <summary>
      /// Equality ignores Timestamp, ADB and Unlocked, so a change only in those fields raises no
      /// event.
      /// </summary>
      public bool Equals(UsbState other)
      {
        return Connected == other.Connected &&
               Configured == other.Configured &&
               MTP == other.MTP;
      }

      public override bool Equals(object obj)
      {
        return obj is UsbState && Equals((UsbState)obj);
      }

      public override int GetHashCode()
      {
        // Uses the same three fields as Equals, keeping equal states at equal hashes.
        return Connected.GetHashCode() ^ Configured.GetHashCode() ^ MTP.GetHashCode();
      }

      public static bool operator ==(UsbState x, UsbState y) => x.Equals(y);
      public static bool operator !=(UsbState x, UsbState y) => !x.Equals(y);

      public override string ToString()
      {
        var sb = new StringBuilder();
        sb.Append(Connected ? "connected" : "disconnected");
        sb.Append(' ');
        sb.Append(Configured ? "configured" : "unconfigured");
        sb.Append(' ');
        if (MTP)
          sb.Append("mtp ");
        if (ADB == true)
          sb.Append("adb ");
        // A missing unlocked extra is shown as "locked".
        sb.Append(Unlocked == true ? "unlocked" : "locked");
        return sb.ToString();
      }
    }// UsbState


    // https://github.com/aosp-mirror/platform_frameworks_base/blob/master/core/java/android/hardware/usb/UsbManager.java#L1299
    static bool TryGetBoolean(Bundle bundle, string key, out bool value)
    {
      // Only a real Java Boolean counts; a missing key, a null bundle or another value type yields
      // false, value false.
      if (bundle != null && bundle.ContainsKey(key))
      {
        if (bundle.Get(key) is Java.Lang.Boolean b)
        {
          value = b.BooleanValue();
          return true;
        }
      }

      value = false;
      return false;
    }

    // Bundle values are only used for log text, so a ToString that throws is turned into an empty
    // string instead of aborting the log.
    internal static string SafeToString(Java.Lang.Object obj)
    {
      try
      {
        return obj?.ToString();
      }
      catch
      {
        return string.Empty;
      }
    }

    static string ToString(Bundle bundle, string separator)
    {
      if (bundle is null)
        return string.Empty;

      var keypairs = bundle.KeySet().ToArray().Select(k => k + "=" + SafeToString(bundle.Get(k))).ToArray();

      return string.Join(separator, keypairs);
    }

    void NotifyEventListeners()
    {
      UsbState state;
      // Reads lastState when the delay ends, not the state that started the timer.
      lock (syncLock)
      {
        state = lastState;
      }

      try
      {
        UsbStateChanged?.Invoke(state);
      }
      catch (Exception exc)
      {
        AppCore.HandleException(exc);
      }
    }

    public event Action UsbStateChanging;
    public event Action<UsbState> UsbStateChanged;


    // Last state received, but raised event might be delayed and state might change during this delay.
    UsbState lastState;

    readonly object syncLock = new object();

    /// <summary>
    /// Returns the last seen UsbState registered by this UsbBroadcastReceiver.
    /// Note that the last state might change at any time, regardless of whether
    /// the UsbStateChanged event has not yet triggered.
    /// </summary>
    public UsbState LastState
    {
      get
      {
        lock (syncLock)
        {
          return lastState;
        }
      }
    }// LastState

    public override void OnReceive(Context context, Intent intent)
    {
      try
      {
        var extras = intent.Extras;
        var hasConnected = TryGetBoolean(extras, "connected", out bool connected);
        var hasConfigured = TryGetBoolean(extras, "configured", out var configured);
        var hasMtp = TryGetBoolean(extras, "mtp", out var mtp);
        var charging = TryGetBoolean(extras, "charging", out var isCharging) && isCharging;

        // States missing connected, configured or mtp are dropped without updating lastState;
        // while charging this is expected, so nothing is logged.
        if (!hasConnected || !hasConfigured || !hasMtp)
        {
          // Is invariant, or else Android has changed the USB framework and likely other parts of Android
          // such as the ADB framework as well, so we want to know when that happens.
          if (!charging)
            Log.Error($"Failed to parse bundle: {ToString(extras, ";")}");
          return;
        }

        bool? adb = null;
        if (TryGetBoolean(extras, "adb", out var adbValue))
          adb = adbValue;
        bool? unlocked = null;
        if (TryGetBoolean(extras, "unlocked", out var unlockedValue))
          unlocked = unlockedValue;

        bool shouldNotify;
        lock (syncLock)
        {
          var state = new UsbState(connected, configured, adb, mtp, unlocked);
          // Compared and stored under one lock, so two broadcasts cannot both see the old state
          // and both notify.
          shouldNotify = lastState != state;
          lastState = state;
        }

        // UsbStateChanging fires at once and UsbStateChanged about 500 ms later.
        if (shouldNotify)
        {
          // Delay slightly since Android might notify us some time before actually performing the state change
          // due to security permissions prompt etc.
          delayedInvocation.InvokeAfter(NotificationDelay);

          // Notify about state change to registered activities immediately.
          UsbStateChanging?.Invoke();
        }
      }
      catch (Exception exc)
      {
        // Exceptions are not let out of the broadcast callback; they go to the app's handler.
        AppCore.HandleException(exc);
      }
    }


    public void Register(Activity activity)
    {
      activity.RegisterReceiver(this, new IntentFilter(UsbActionState));
    }

    public void Unregister(Activity activity)
    {
      activity.UnregisterReceiver(this);
    }

    public static void ShowDialog()
    {
      // Any dialog already open is dismissed first, so only one blocking notice shows at a time.
      HideDialog();

      ZennorioApp.CurrentActivity.RunOnUiThread(() =>
      {
        lock (dialogLock)
        {
          var translator = EmbeddedTranslations.Load();
          var builder = new AlertDialog.Builder(ZennorioApp.CurrentActivity);
          // Not cancelable, so the notice stays until HideDialog is called.
          builder.SetCancelable(false);
          builder.SetTitle(translator.GetText("Home", "UsbLockDialog_Title"));
          builder.SetMessage(translator.GetText("Home", "UsbLockDialog_Message"));
          // An earlier call may have shown its dialog after this call's HideDialog ran; it is
          // dismissed here, so it is not lost when the field is overwritten.
          dialog?.Dismiss();
          dialog = builder.Show();
        }
      });
    }

    public static void HideDialog()
    {
      AlertDialog dlg = null;
      // The field is taken and cleared under the lock, so two callers cannot dismiss the same
      // dialog twice.
      lock (dialogLock)
      {
        dlg = dialog;
        dialog = null;
      }
      if (dlg.NotNullReference())
      {
        // Dismiss must run on the UI thread; failures, e.g. from a destroyed activity, are
        // ignored.
        ZennorioApp.CurrentActivity.RunOnUiThread(() =>
        {
          try
          {
            dlg.Dismiss();
            dlg.Dispose();
          }
          catch
          {
          }
        });
      }
    }
  }
}
