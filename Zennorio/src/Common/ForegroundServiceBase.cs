/*
 * Base for an Android service that runs one long blocking job while holding foreground status.
 * OnCreate runs the subclass's startup hook. The first OnStartCommand posts the subclass's
 * notification with StartForeground and launches ThreadWork on a long-running task, and later
 * start commands do nothing once that task exists. When ThreadWork returns or throws, the service
 * drops foreground status and stops itself; OnDestroy then cleans up and calls OnServiceStopped.
 * Failures in the hooks are logged and passed to AppCore.HandleException rather than propagated.
 */
using Android.Runtime;
using Mechanical.Core;
using System;
using System.Threading.Tasks;

namespace Zennorio.Common
{
    public abstract class ForegroundServiceBase : Android.App.Service
    {
        /// <summary>
        /// Set by the first successful OnStartCommand and never cleared, which keeps a second
        /// worker from starting in the same instance.
        /// </summary>
        private Task task = null;
        private int? notificationId;

        protected abstract void OnServiceStarting();
        protected abstract void OnCreateNotification(out int id, out Android.App.Notification notification);
        protected abstract void ThreadWork();
        protected abstract void OnServiceStopped();

        private void TaskCore()
        {
            try
            {
                ThreadWork();
            }
            catch (Exception ex)
            {
                Log.Error("Foreground service task failed!", ex);
                AppCore.HandleException(ex);
            }
            finally
            {
                // Runs whether ThreadWork succeeds or fails; true removes the notification
                // together with foreground status.
                StopForeground(true);
                StopSelf();
            }
        }

        public override void OnCreate()
        {
            try
            {
                OnServiceStarting();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to create service!", ex);
                AppCore.HandleException(ex);
                StopSelf();
                return;
            }

            base.OnCreate();
        }

        public override Android.OS.IBinder OnBind(Android.Content.Intent intent)
        {
            return null;
        }

        [return: GeneratedEnum]
        public override Android.App.StartCommandResult OnStartCommand(Android.Content.Intent intent, [GeneratedEnum] Android.App.StartCommandFlags flags, int startId)
        {
            if (task is null)
            {
                try
                {
                    int id;
                    Android.App.Notification notification;

                    OnCreateNotification(out id, out notification);

                    StartForeground(id, notification);

                    notificationId = id;
                }
                catch (Exception ex)
                {
                    Log.Error("Failed to create foreground service notification!", ex);
                    AppCore.HandleException(ex);
                    StopSelf();
                    // task stays null after this failure, so a later start command reaching this
                    // instance would try the notification again.
                    return Android.App.StartCommandResult.NotSticky;
                }

                task = Task.Factory.StartNew(TaskCore, TaskCreationOptions.LongRunning);
            }

            // NotSticky means the system does not recreate the service after killing it.
            return Android.App.StartCommandResult.NotSticky;
        }

        public override void OnDestroy()
        {
            try
            {
                // Task.Dispose throws while the task has not completed, and the empty catch
                // absorbs that.
                task?.Dispose();
            }
            catch
            {

            }

            try
            {
                // notificationId is set only after StartForeground succeeded, so the cancel
                // targets the notification this service actually posted.
                if (notificationId.HasValue)
                {
                    var manager = (Android.App.NotificationManager)this.GetSystemService(Android.Content.Context.NotificationService);
                    manager.Cancel(notificationId.Value);
                }
            }
            catch { }

            base.OnDestroy();

            try
            {
                OnServiceStopped();
            }
            catch (Exception ex)
            {
                Log.Error("Failed to stop service!", ex);
                AppCore.HandleException(ex);
            }
        }
    }
}
