using Android.App;
using Android.Content;
using Android.OS;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Zennorio.Common;
using Zennorio.F3DModel;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace F3droid
{
    [Service]
    public class ProjectSaveQueueService : ForegroundServiceBase
    {
        /// <summary>
        /// Notification ID we give to startForeground
        /// </summary>
        private const int SERVICE_RUNNING_NOTIFICATION_ID = 10000;

        /// <summary>
        /// Also in start & main activity
        /// </summary>
        private const string SERVICE_STARTED_KEY = "has_service_been_started";

        private const string ACTION_MAIN_ACTIVITY = "F3droid.action.MAIN_ACTIVITY";

        private const string CHANNEL_ID = "ProjectSaveQueueServiceNotification";

        protected override void OnCreateNotification(out int id, out Notification notification)
        {
            id = SERVICE_RUNNING_NOTIFICATION_ID;

            var translator = AppModel.GeneralSettings.Translator;

            notification = new NotificationCompat.Builder(this, CreateNotificationChannel())
                .SetContentTitle("ArborSonic 3D")
                .SetContentText(translator.GetText("Home", "SavingProject"))
                .SetSmallIcon(Resource.Drawable.icon_notification)
                .SetContentIntent(BuildIntentToShowMainActivity())
                .SetOngoing(false)
                .Build();
        }


        string CreateNotificationChannel()
        {
            const string channelId = CHANNEL_ID;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                const string channelName = "ProjectSaveQueueServiceNotification channel";

                // Importance Low shows the notification without a sound, so it does not disturb the
                // user while a save runs.
                var channel = new NotificationChannel(channelId, channelName, NotificationImportance.Low);

                var manager = (NotificationManager)GetSystemService(NotificationService);
                manager.CreateNotificationChannel(channel);

                return channelId;
            }
            else
            {
                // Before Android O there are no channels; the builder is given an empty id.
                return string.Empty;
            }
        }

        PendingIntent BuildIntentToShowMainActivity()
        {
            var notificationIntent = new Intent(this, typeof(MainActivity));
            notificationIntent.SetAction(ACTION_MAIN_ACTIVITY);
            notificationIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTask);
            notificationIntent.PutExtra(SERVICE_STARTED_KEY, true);

            PendingIntent pendingIntent;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.M /* >= API 23 */)
            {
                // From API 23 on, the pending intent is marked immutable.
                pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
            }
            else
            {
                pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.UpdateCurrent);
            }

            return pendingIntent;
        }

        protected override void OnServiceStarting()
        {
        }

        protected override void ThreadWork()
        {
            while (true)
            {
                SaveOperation saveOp;
                lock (queueLock)
                {
                    if (queue.Count == 0)
                    {
                        // Cleared under the same lock that Schedule uses to add items. A save
                        // queued after this point will start the service again and will not be
                        // left in the queue.
                        serviceIsWorking = false;
                        break;
                    }

                    // Dequeue operation, save will take a while and
                    // it might be scheduled again before the save is done.

                    saveOp = queue[0];
                    // Taken out before saving, so saves queued while this one runs are kept in
                    // order and done on later passes.
                    queue.RemoveAt(0);
                }

                try
                {
                    // This may take a while. All future saves
                    // will be added to the queue.

                    saveOp.Save();
                }
                catch (Exception ex)
                {
                    Log.Error($"Failed to save! (scheduled at: {saveOp.SourcePos})", ex);
                    AppModel.ShowProjectSaveFailedToast();
                }
            }
        }

        protected override void OnServiceStopped()
        {
            serviceIsStopped.SetTrue();
        }


        private static void StartForegroundService()
        {
            lock (queueLock)
            {
                // Set before the service actually starts, so Schedule calls made in the meantime
                // only add to the queue.
                serviceIsWorking = true;
            }

            serviceIsStopped.SetFalse();

            try
            {
                var currentActivity = ZennorioApp.CurrentActivity;

                var serviceIntent = new Intent(currentActivity, typeof(ProjectSaveQueueService));
                ContextCompat.StartForegroundService(currentActivity, serviceIntent);
            }
            catch
            {
                // The caller needs to know that the service isn't actually running.
                // If an exception is thrown, here, the service was not started.
                // Revert global values to what they were before StartForegroundService() was called.
                lock (queueLock)
                {
                    serviceIsWorking = false;
                }
                serviceIsStopped.SetTrue();

                // Rethrown after the state is reset, but the operation is still in the queue and
                // waits for the next successful start.
                throw;
            }
        }


        private static void Schedule(SaveOperation saveOp)
        {
            if (saveOp == null)
            {
                throw new ArgumentNullException(nameof(saveOp));
            }

            lock (queueLock)
            {
                // This will be saved by the already running thread.
                queue.Add(saveOp);

                if (serviceIsWorking) // Thread was already running and will pick it up.
                {
                    return;
                }

                // The service is stopped, so it is started now. This is still inside the lock, and
                // StartForegroundService takes the same lock again, which works because the lock
                // is reentrant.
                if (!serviceIsWorking && serviceIsStopped.IsTrue)
                {
                    StartForegroundService();
                    return;
                }

                if (!serviceIsWorking && !serviceIsStopped.IsTrue) // Already starting
                {
                    // The previous run has cleared its working flag but has not reported that it
                    // stopped. A background poller waits up to one minute, checking every 100 ms,
                    // and then starts the service. If the minute passes, the operation stays in
                    // the queue but does not start the service by itself.
                    Task.Factory.StartNew(() =>
                    {
                        var t0 = DateTime.UtcNow;

                        while (true)
                        {
                            Thread.Sleep(100);

                            if (DateTime.UtcNow - t0 >= TimeSpan.FromMinutes(1.0))
                            {
                                Log.Warn("Service is slow to shut down. Ignoring scheduled operation.");
                                return;
                            }

                            lock (queueLock)
                            {
                                if (serviceIsWorking) // Thread was already running and will pick it up.
                                {
                                    break;
                                }

                                if (serviceIsStopped.IsTrue)
                                {
                                    StartForegroundService();
                                    break;
                                }
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Starts a service if it's not running and starts an async save operation.
        /// </summary>
        /// <param name="saveDelegate">Callback run when saving.</param>
        /// <param name="markAsUnchanged">If this is true, the project does not mark unsaved changes after the save operation was scheduled.</param>
        public static void Schedule(SaveDelegate saveDelegate, bool markAsUnchanged, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            var project = AppModel.CurrentProject;
            var projectName = AppModel.ProjectName;
            if (project == null || projectName == null)
            {
                throw new InvalidOperationException("No project is currently selected, there is nothing to save!");
            }

            // The copy is taken now, so the save writes the project as it is at scheduling time,
            // even if it is edited afterwards.
            var projectCopy = project.CreateShallowCopy();
            var sourcePos = new FileLine(file, member, line);

            var op = new SaveOperation(projectCopy, projectName, saveDelegate, sourcePos);

            if (markAsUnchanged)
            {
                // The flag is cleared when the save is scheduled, not when it finishes, so a save
                // that later fails still leaves the project marked as saved.
                project.ClearHasUnsavedChangesFlag();
            }

            Schedule(op);
        }

        /// <summary>
        /// Starts a service if it's not running and start async ui operation
        /// which won't modify the data inside the proejct. Doesn't change
        /// project.HasUnsavedChanged flag.
        /// </summary>
        /// <param name="action">Callback run when saving.</param>
        public static void Schedule(Action action, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            var sourcePos = new FileLine(file, member, line);

            // The project copy and name are null here; the delegate ignores them.
            var op = new SaveOperation(projCpy: null, name: null, (project, name) =>
            {
                action();
            },
            sourcePos);

            Schedule(op);
        }

        public static bool IsRunning => !serviceIsStopped.IsTrue;

        public static void WaitUntilServiceStops()
        {
            serviceIsStopped.WaitUntilTrue();
        }


        private class SaveOperation
        {
            private readonly Project projectCopy;
            private readonly AppModel.NameInfo projectName;
            private readonly SaveDelegate save;

            internal SaveOperation(Project projCpy, AppModel.NameInfo name, SaveDelegate saveDelegate, FileLine srcPos)
            {
                this.projectCopy = projCpy;
                this.projectName = name;
                this.save = saveDelegate ?? throw new ArgumentNullException(nameof(saveDelegate));
                this.SourcePos = srcPos;
            }

            internal void Save()
            {
                save(projectCopy, projectName);
            }

            internal FileLine SourcePos { get; }
        }

        public delegate void SaveDelegate(Project projectCopy, AppModel.NameInfo projectName);

        private static readonly object queueLock = new object();
        private static readonly List<SaveOperation> queue = new List<SaveOperation>();
        private static bool serviceIsWorking = false;
        /// <summary>
        /// Starts true, since no service is running yet. It is set true again only after the
        /// service has stopped, and callers can block until then.
        /// </summary>
        private static TrueWaitHandle serviceIsStopped = TrueWaitHandle.StartTrue(); // When false, no need to restart to add item to the queue.
    }
}
