/*
 * Performs one-time process start-up on top of AppCore and offers helpers for logs and exceptions.
 * InitializeSafeMode registers exception sources and sinks. InitializeActivity, called from each
 * activity, records the current activity and on its first run also sets up safe mode, the file
 * log, the UI handler, the magic bag and Xamarin.Essentials. Both initializers share one lock and
 * check their flag before and inside it. GetLogFiles and GetFirstExceptionOfType are independent
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Android.App;
using Zennorio.Common.Bootstrap;
using Mechanical.Bootstrap;
using Mechanical.Common;
using Mechanical.Common.Logs;
using Mechanical.Conditions;
using Mechanical.Core;
using Mechanical.IO.FileSystem;
using Mechanical.MagicBag;

namespace Zennorio.Common
{
    public sealed class ZennorioApp : AppCore
    {
        private ZennorioApp()
        { }

        static AdvancedLogEntrySerializer CreateAdvancedLogEntrySerializer(IFileSystem fileSystem)
        {
            // Requires a file system that escapes names. Each log file is capped at 10 MiB and 2
            // MiB of free space is required; the null arguments leave the flush interval and the
            // in-memory entry limit to the serializer.
            if (fileSystem.NullReference() || fileSystem.EscapesNames == false)
                throw new ArgumentException("Invalid log file system: null or does not support file extensions!").StoreFileLine();

            return new AdvancedLogEntrySerializer(
                fileSystem: fileSystem,
                flushInterval: null,
                maxLogEntriesInMemory: null,
                maxLogFileSize: 10L * 1024 * 1024,
                minimumFreeSpaceOnAdvancedDrive: 2L * 1024 * 1024,
                logFileExtension: "f3droidlog");
        }

        /// <summary>
        /// Depth-first search: the exception itself, then each inner exception of an
        /// AggregateException in order, then InnerException; null when nothing matches. Example: an
        /// AggregateException holding a TaskCanceledException, searched for
        /// OperationCanceledException, returns that inner exception, because the cast accepts
        /// subclasses.
        /// </summary>
        public static TException GetFirstExceptionOfType<TException>(Exception ex)
                where TException : Exception
        {
            if (ex.NullReference())
                return null;

            TException castEx = ex as TException;
            if (castEx != null)
                return castEx;

            AggregateException agEx = ex as AggregateException;
            if (agEx != null)
            {
                for (int i = 0; i < agEx.InnerExceptions.Count; i++)
                {
                    castEx = GetFirstExceptionOfType<TException>(agEx.InnerExceptions[i]);
                    if (castEx.NotNullReference())
                        return castEx;
                }
            }

            return GetFirstExceptionOfType<TException>(ex.InnerException);
        }

        public static KeyValuePair<string, string>[] GetLogFiles(string logFileCloseReason)
        {
            // Only an advanced serializer, as installed by InitializeActivity, can list files;
            // with any other logger an error is logged and an empty array returned.
            AdvancedLogEntrySerializer fileSerializer = AppCore.Log as AdvancedLogEntrySerializer;

            if (fileSerializer.NullReference())
            {
                AppCore.Log.Error("Could not locate log files! Logger in use: " + SafeString.DebugPrint(AppCore.Log?.GetType()));
                return new KeyValuePair<string, string>[0];
            }

            // The current file is closed with the given reason and a new one started before the
            // closed files are listed.
            fileSerializer.StartNewLogFile(logFileCloseReason);
            return fileSerializer.GetClosedLogFiles();
        }

        public static Activity CurrentActivity { get; private set; }

        static IMagicBag BuildMagicBag()
        {
            // Extends the existing bag with one shared IDateTimeProvider.
            return new MagicBag.Inherit(AppCore.MagicBag,
                Map<IDateTimeProvider>.To(() => new DateTimeProvider()).AsSingleton()
                );
        }



        /// <summary>
        /// Read on every exception by the delegate sink, so it can be set or changed after
        /// initialization; when null, the notification is dropped.
        /// </summary>
        public static Action<Exception> ExceptionEventHandler
        {
            get { return Interlocked.CompareExchange(ref exceptionHandler, null, null); }
            set { Interlocked.Exchange(ref exceptionHandler, value); }
        }

        static readonly object InitializationSync = new object();
        static bool safeModeInitialized = false;
        static bool fullyInitialized = false;
        static Action<Exception> exceptionHandler = null;

        /// <summary>
        /// Makes the activity the current one; the first call also starts the app: safe mode, the
        /// log on the given file system, the UI thread handler, the magic bag, the sink that
        /// forwards exceptions to ExceptionEventHandler and Xamarin.Essentials.
        /// </summary>
        public static void InitializeActivity(Activity activity, IFileSystem logFileSystem)
        {
            // Updated on every call, before the initialized check, so it refers to the activity
            // passed in last.
            CurrentActivity = activity;

            // Unlocked fast path, as in InitializeSafeMode.
            if (fullyInitialized)
                return;

            lock (ZennorioApp.InitializationSync)
            {
                if (fullyInitialized == false)
                {
                    // Safe mode goes first, so exception handling is in place before the log and
                    // the other services are set up.
                    InitializeSafeMode();

                    AppCore.Log = CreateAdvancedLogEntrySerializer(logFileSystem);
                    AppCore.Register(new AndroidUIHandler());
                    AppCore.MagicBag = BuildMagicBag();

                    // The sink reads ExceptionEventHandler at each exception and is registered for
                    // both normal and critical exceptions.
                    DelegateExceptionSink delegateSink = new DelegateExceptionSink(ex => ExceptionEventHandler?.Invoke(ex));
                    AppCore.Register(delegateSink, includeCriticals: false);
                    AppCore.Register(delegateSink, includeCriticals: true);

                    Xamarin.Essentials.Platform.Init(activity, null);

                    fullyInitialized = true;
                }
            }
        }

        /// <summary>
        /// Returns true only for the call that performed the registration; later or concurrent
        /// calls return false.
        /// </summary>
        public static bool InitializeSafeMode()
        {
            if (safeModeInitialized)
                return false;

            lock (ZennorioApp.InitializationSync)
            {
                if (safeModeInitialized == false)
                {
                    // Due to the binary nature of the CLR, it is highly recommended to EXPLICITLY install all handlers   #initializationSafety
                    AppCore.Register(new AppDomainExceptionSource());
                    AppCore.Register(new UnobservedTaskExceptionSource());
                    AppCore.Register(new AndroidExceptionSource());

                    BreakpointExceptionSink breakpointSink = new BreakpointExceptionSink();
                    AppCore.Register(breakpointSink, includeCriticals: false);
                    AppCore.Register(breakpointSink, includeCriticals: true);

                    LogExceptionSink logSink = new LogExceptionSink();
                    AppCore.Register(logSink, includeCriticals: false);
                    AppCore.Register(logSink, includeCriticals: true);

                    // The trace sink gets critical exceptions only, unlike the breakpoint and log
                    // sinks, which get both kinds.
                    AppCore.Register(new TraceExceptionSink(), includeCriticals: true);

                    safeModeInitialized = true;
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
