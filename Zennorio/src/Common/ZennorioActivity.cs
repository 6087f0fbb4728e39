/*
 * Base activity that handles app start-up, USB receiver registration and callback-based permission
 * and activity-result requests. Each lifecycle entry point calls ZennorioApp.InitializeActivity
 * when a log file system was supplied, and passes exceptions to AppCore.HandleException instead of
 * letting them escape. Permission requests and activity-result handlers are queued under locks
 * with codes from a shared static counter, and the matching Android callbacks remove and invoke
 * them. A TaskCompletionSource swapped on every resume and on destroy lets callers await the next
 * resume.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Mechanical.Core;
using Mechanical.IO.FileSystem;
using Plugin.Permissions;
using Xamarin.Essentials;

namespace Zennorio.Common
{
    public class ZennorioActivity : Activity
    {
        private IFileSystem logFS;

        /// <summary>
        /// Pairs the requested permissions with their callback and a fresh request code; the
        /// constructor rejects an empty list, blank names and a null callback.
        /// </summary>
        private class PermissionRequest
        {
            internal PermissionRequest(string[] permissions, Action<Permission[]> onResult)
            {
                if (permissions == null || permissions.Length == 0)
                    throw new ArgumentException("No permissions requested!");

                foreach (string p in permissions)
                {
                    if (string.IsNullOrWhiteSpace(p))
                        throw new ArgumentException("Invalid permission identifier found!");
                }

                this.Permissions = permissions;
                this.OnResult = onResult ?? throw new ArgumentNullException(nameof(onResult));
                this.RequestCode = ZennorioActivity.GetUnusedRequestCode();
            }

            internal string[] Permissions { get; }
            internal Action<Permission[]> OnResult { get; }
            internal int RequestCode { get; }

            /// <summary>
            /// Compares as sets, ignoring case and order: counts must match and each own permission
            /// must occur in the other array, so [A, B] matches [b, a]. Duplicates are not counted
            /// separately, so [A, A] also matches [A, B].
            /// </summary>
            internal bool HasSamePermissionsAs(string[] otherPermissions)
            {
                if ((Permissions?.Length ?? 0) != (otherPermissions?.Length ?? 0))
                    return false;
                if ((Permissions?.Length ?? 0) == 0)
                    return true;

                foreach (string p in Permissions)
                {
                    if (IndexOf(p, otherPermissions, StringComparison.OrdinalIgnoreCase) == -1)
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Puts the results into the order of the original request: [A, B] answered as [B, A]
            /// with results [r1, r2] becomes [r2, r1]. A requested permission missing from the
            /// received array gives index -1, and reading it throws.
            /// </summary>
            internal void ReorderPermissionResults(string[] permissionsReceived, ref Permission[] resultsReceived)
            {
                Permission[] reordered = new Permission[resultsReceived.Length];
                for(int i=0; i<Permissions.Length; i++)
                {
                    int indexInReceived = IndexOf(Permissions[i], permissionsReceived, StringComparison.OrdinalIgnoreCase);
                    reordered[i] = resultsReceived[indexInReceived];
                }

                resultsReceived = reordered;
            }

            private static int IndexOf(string item, string[] array, StringComparison comparison)
            {
                for(int i=0; i<array.Length; i++)
                {
                    if (string.Equals(item, array[i], comparison))
                        return i;
                }

                return -1;
            }
        }

        private class ActivityResultHandler
        {
            internal ActivityResultHandler(Action<Result, Android.Content.Intent> onResult)
            {
                this.OnResult = onResult ?? throw new ArgumentNullException(nameof(onResult));
                this.RequestCode = ZennorioActivity.GetUnusedRequestCode();
            }

            internal Action<Result, Android.Content.Intent> OnResult { get; }
            internal int RequestCode { get; }
        }

        /// <summary>
        /// One static counter serves permission and activity-result requests in every activity;
        /// Interlocked gives concurrent callers distinct codes, the first being 1000001.
        /// </summary>
        public static int GetUnusedRequestCode()
        {
            return Interlocked.Increment(ref lastRequestCodeGenerated);
        }
        private static int lastRequestCodeGenerated = 1000000;
        private static int showUsbDialog = 0;

        /// <summary>
        /// Completed with true on the next resume or with false on destroy, then replaced, so each
        /// instance is completed once.
        /// </summary>
        private TaskCompletionSource<bool> isHidden = new TaskCompletionSource<bool>();
        private readonly List<PermissionRequest> permissionRequests = new List<PermissionRequest>(0);
        private readonly List<ActivityResultHandler> activityResultHandlers = new List<ActivityResultHandler>(0);

        protected ZennorioActivity(IFileSystem logFileSystem)
        {
            if (logFileSystem != null)
                this.LogFileSystem = logFileSystem;
        }

        /// <summary>
        /// Accessed through Interlocked so a value set on one thread is visible to lifecycle
        /// callbacks on another; the getter is private and the setter rejects null.
        /// </summary>
        protected IFileSystem LogFileSystem
        {
            private get
            {
                return Interlocked.CompareExchange(ref logFS, null, null);
            }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                Interlocked.Exchange(ref logFS, value);
            }
        }

        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                // We must sure that the initialization has happened.
                IFileSystem fs = LogFileSystem;
                // Without a log file system, InitializeActivity is not called from here.
                if (fs != null)
                    ZennorioApp.InitializeActivity(this, fs);

                this.RequestWindowFeature(WindowFeatures.NoTitle);

                base.OnCreate(bundle);
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }

        }

        protected override void OnResume()
        {
            try
            {
                // We must sure that the initialization has happened.
                IFileSystem fs = LogFileSystem;
                if (fs != null)
                    ZennorioApp.InitializeActivity(this, fs);

                // When the static flag is set, each resume shows the USB dialog before the
                // receiver is registered again.
                if (ShowUsbDialogOnActivityChange)
                    UsbBroadcastReceiver.ShowDialog();

                base.OnResume();

                // Registered on every resume and unregistered in OnPause, so the receiver is only
                // active between the two.
                UsbBroadcastReceiver.Default.Register(this);

                // Now set the task to signal resumption.
                TaskCompletionSource<bool> previousHiddenTSC = Interlocked.Exchange(ref isHidden, new TaskCompletionSource<bool>());
                previousHiddenTSC.TrySetResult(true);
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnPause()
        {
            try
            {
                UsbBroadcastReceiver.Default.Unregister(this);

                base.OnPause();
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        protected override void OnDestroy()
        {
            // Pending waiters get false, so they can tell the activity was destroyed rather than
            // resumed.
            TaskCompletionSource<bool> previousHiddenTSC = Interlocked.Exchange(ref isHidden, new TaskCompletionSource<bool>());
            previousHiddenTSC.TrySetResult(false);

            base.OnDestroy();
        }


        /// <summary>
        /// Returns the current pending task; called while the activity is already resumed, it still
        /// waits for the next OnResume.
        /// </summary>
        public Task<bool> WaitUntilActivityResumes()
        {
            return Interlocked.CompareExchange(ref isHidden, null, null).Task;
        }

        public Task<Permission[]> RequestPermissionsAsync(string[] permissions)
        {
            TaskCompletionSource<Permission[]> tsc = new TaskCompletionSource<Permission[]>();
            // Validation errors from PermissionRequest surface as a faulted task instead of a
            // thrown exception.
            try
            {
                RequestPermissions(permissions, grantResults => tsc.TrySetResult(grantResults));
            }
            catch (Exception ex)
            {
                tsc.TrySetException(ex);
            }
            return tsc.Task;
        }

        public void RequestPermissions(string[] permissions, Action<Permission[]> onResult)
        {
            var request = new PermissionRequest(permissions, onResult);
            lock (this.permissionRequests)
            {
                this.permissionRequests.Add(request);
            }

            // The request is queued before Android is asked, so the result callback can find it by
            // its code.
            base.RequestPermissions(request.Permissions, request.RequestCode);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            try
            {
                // Results go to Xamarin.Essentials and the permissions plugin first, so their own
                // pending requests complete as well.
                global::Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
                PermissionsImplementation.Current.OnRequestPermissionsResult(requestCode, permissions, grantResults);

                // Removes and invokes matching requests one at a time until none is left; a
                // request matches only on the same code and the same permission set.
                while (true)
                {
                    // Ensure thread safety.
                    PermissionRequest request = null;
                    lock (this.permissionRequests)
                    {
                        for (int i = 0; i < this.permissionRequests.Count; i++)
                        {
                            if (this.permissionRequests[i].RequestCode == requestCode &&
                                this.permissionRequests[i].HasSamePermissionsAs(permissions))
                            {
                                request = this.permissionRequests[i];
                                this.permissionRequests.RemoveAt(i);
                                break;
                            }
                        }
                    }

                    if (request == null)
                        break;

                    // grantResults is replaced by the reordered array, which is also what
                    // base.OnRequestPermissionsResult receives afterwards.
                    request.ReorderPermissionResults(permissions, ref grantResults);

                    // Invoke callback outside lock region!
                    request.OnResult(grantResults);
                }

                // Reached only if no callback threw; a throwing callback sends control to the
                // catch and skips this base call.
                base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        public void StartActivityForResult(Android.Content.Intent intent, Action<Result, Android.Content.Intent> onResult)
        {
            // The handler is queued before the activity is started, so OnActivityResult can find
            // it by its code.
            ActivityResultHandler handler = new ActivityResultHandler(onResult);
            lock (this.activityResultHandlers)
            {
                this.activityResultHandlers.Add(handler);
            }

            StartActivityForResult(intent, handler.RequestCode);
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Android.Content.Intent data)
        {
            try
            {
                // Same drain pattern as for permissions, matching on the request code alone.
                while (true)
                {
                    // Ensure thread safety.
                    ActivityResultHandler activityResultHandler = null;
                    lock (this.activityResultHandlers)
                    {
                        for (int i = 0; i < this.activityResultHandlers.Count; i++)
                        {
                            if (this.activityResultHandlers[i].RequestCode == requestCode)
                            {
                                activityResultHandler = this.activityResultHandlers[i];
                                this.activityResultHandlers.RemoveAt(i);
                                break;
                            }
                        }
                    }

                    if (activityResultHandler == null)
                        break;

                    // Invoke callback outside lock region!
                    activityResultHandler.OnResult(resultCode, data);
                }

                base.OnActivityResult(requestCode, resultCode, data);
            }
            catch (Exception ex)
            {
                AppCore.HandleException(ex);
            }
        }

        /// <summary>
        /// Static, so one setting applies to all activities; stored as an int because Interlocked
        /// has no bool overloads.
        /// </summary>
        public static bool ShowUsbDialogOnActivityChange
        {
            get { return Interlocked.CompareExchange(ref showUsbDialog, 0, 0) != 0; }
            set { Interlocked.Exchange(ref showUsbDialog, value ? 1 : 0); }
        }
    }
}
