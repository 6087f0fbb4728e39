/*
 * Builds an Android error or log report on top of ErrorReport. A factory collects app info, the
 * user's email, device info, app log files, the logcat dump, a text summary and a device id into
 * the report, and callers may then attach the current project before saving it or saving and
 * sending it. Most collection steps swallow their own failures so a partial report is still
 * produced; a factory returns null only when a failure escapes a step. The summary text is rebuilt
 * in BeforeSaving, so a GuiState set after construction still appears in the saved info.txt.
 * Saving is skipped on devices whose model string contains "GCE x86".
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

using Android.OS;

using Zennorio.Common;

using GetDroidModel;

using Mechanical.Core;

using Xamarin.Essentials;
namespace F3droid
{
    public class F3droidErrorReport : ErrorReport
    {
        /// <summary>
        /// Empty by default and read only by UpdateInfo, so a value set by a caller reaches
        /// info.txt when the summary is rebuilt at save time.
        /// </summary>
        public string GuiState { get; set; } = string.Empty;
        /// <summary>
        /// Captured once by SetUserEmail; null when the settings can't be read, and left out of the
        /// summary when blank.
        /// </summary>
        private string userEmail;
        /// <summary>
        /// A null exception makes a logs-only report: HasException is false, which changes the
        /// saved file's prefix and the reason passed when log files are gathered.
        /// </summary>
        private F3droidErrorReport(Exception exception)
        {
            this.Exception = exception;
        }
        /// <summary>
        /// The order matters: UpdateInfo reads fields set by the three Load/Set steps before it. If
        /// it ran before LoadAppInfo, AppVersion would still be null, ToString would throw inside
        /// UpdateInfo's catch, and Info would stay null.
        /// </summary>
        public static F3droidErrorReport FromLogs()
        {
            try
            {
                // IsFatalError stays null here, so the summary omits its "Fatal error" line.
                var report = new F3droidErrorReport(exception: null)
                {
                    IsFatalError = null,
                };
                report.LoadAppInfo();
                report.SetUserEmail();
                report.LoadDeviceInfo();
                report.AddLogFiles();
                report.AddLogcat();
                report.UpdateInfo();
                report.AddDeviceId();
                return report;
            }
            catch (Exception err)
            {
                // Callers get null instead of an exception and must check for it.
                Log.Error("Failed to create error report!", err);
                return null;
            }
        }
        public static F3droidErrorReport FromException(Exception exception, bool isFatalError)
        {
            // This check sits outside the try, so the ArgumentNullException reaches the caller
            // instead of being logged and turned into null.
            if (exception is null)
            {
                throw new ArgumentNullException(nameof(exception));
            }
            try
            {
                var report = new F3droidErrorReport(exception)
                {
                    IsFatalError = isFatalError,
                };
                report.LoadAppInfo();
                report.SetUserEmail();
                report.LoadDeviceInfo();
                report.AddLogFiles();
                report.AddLogcat();
                // Fills Info now so ToString works before saving; BeforeSaving rebuilds it later.
                report.UpdateInfo();
                report.AddDeviceId();
                return report;
            }
            catch (Exception err)
            {
                Log.Error("Failed to create error report!", err);
                return null;
            }
        }
        public Exception Exception { get; }
        public bool HasException => this.Exception is not null;
        /// <summary>
        /// Null for a logs-only report and set only by the factories.
        /// </summary>
        public bool? IsFatalError { get; private set; }

        public string AppName { get; private set; }
        public string PlatformName { get; private set; }
        public Version AppVersion { get; private set; }
        public CultureInfo AppLanguage { get; private set; }
        private void LoadAppInfo()
        {
            this.AppName = "ArborSonic3D";
            this.PlatformName = "Android";
            // The default is set before the try, so if AppInfo.Version throws, the version stays
            // "0.0" rather than null, which keeps UpdateInfo and the file name working.
            this.AppVersion = new Version();
            try
            {
                this.AppVersion = AppInfo.Version;
            }
            catch
            {
            }
            try
            {
                // A failure leaves null, which the summary prints as an empty language value.
                this.AppLanguage = AppModel.GeneralSettings.Translator.CurrentLanguage;
            }
            catch
            {
                this.AppLanguage = null;
            }
        }
        private void SetUserEmail()
        {
            try
            {
                this.userEmail = AppModel.GeneralSettings.UserEmail;
            }
            catch
            {
                this.userEmail = null;
            }
        }

        public string DeviceModel { get; private set; }
        public string DeviceManufacturer { get; private set; }
        public string DeviceOSVersion { get; private set; }
        public int DeviceApiLevel { get; private set; }
        public DeviceIdiom DeviceIdiom { get; private set; }
        /// <summary>
        /// Placeholders come first: -1 and Unknown mark values that were never read. A failure
        /// partway through keeps the values read before it. For example, if Manufacturer throws,
        /// the model is kept, the OS version stays empty and the API level stays -1.
        /// </summary>
        private void LoadDeviceInfo()
        {
            this.DeviceModel = string.Empty;
            this.DeviceManufacturer = string.Empty;
            this.DeviceOSVersion = string.Empty;
            this.DeviceApiLevel = -1;
            this.DeviceIdiom = DeviceIdiom.Unknown;
            try
            {
                this.DeviceModel = GetAndroidModel();
                this.DeviceManufacturer = DeviceInfo.Manufacturer;
                this.DeviceOSVersion = DeviceInfo.VersionString;
                this.DeviceApiLevel = (int)Build.VERSION.SdkInt;
                this.DeviceIdiom = DeviceInfo.Idiom;
            }
            catch
            {
            }
        }

        /// <summary>
        /// When the hardware lookup gives a detailed name "X" and DeviceInfo reports "Y", the
        /// result is "X (Y)"; otherwise it is just "Y". DeviceInfo.Model is read outside the try,
        /// so its failure reaches the callers, and both callers catch it.
        /// </summary>
        private static string GetAndroidModel()
        {
            var model = DeviceInfo.Model;
            string detailedModel = null;
            try
            {
                detailedModel = DeviceHardware.GetModel(string.Empty, false);
            }
            catch
            {
            }
            if (!(string.IsNullOrEmpty(detailedModel)))
            {
                return detailedModel + $" ({model})";
            }
            return model;
        }

        /// <summary>
        /// Recomputed on each access by a case-insensitive substring test on the combined model
        /// string; when it is true, both save methods return without writing anything.
        /// </summary>
        public static bool IsRunByAutomatedTest
        {
            get
            {
                string model;
                try
                {
                    model = (GetAndroidModel()) ?? string.Empty;
                }
                catch
                {
                    model = string.Empty;
                }
                return model.Contains("GCE x86", StringComparison.OrdinalIgnoreCase);
            }
        }

        private void AddLogFiles()
        {
            try
            {
                // A null or empty result means there is nothing to attach.
                var logFiles = ZennorioApp.GetLogFiles(this.HasException ? "sending error report" : "sending log files");
                if (logFiles is null || logFiles.Length == 0)
                {
                    return;
                }
                foreach (var pair in logFiles)
                {
                    // Only the file name is kept under "logs/", so any directory part of the key
                    // is dropped; two keys with the same file name in different folders give the
                    // same entry name.
                    this.AddTextFile("logs/" + Path.GetFileName(pair.Key), pair.Value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Not wrapped in a try: ReadLogcat does not throw, but a failure in AddTextFile reaches
        /// the factory's catch and makes it return null.
        /// </summary>
        private void AddLogcat()
        {
            string logcat = ReadLogcat();
            this.AddTextFile("logcat.txt", logcat);
        }

        private static string ReadLogcat()
        {
            try
            {
                // "-d" makes logcat dump its current buffer and exit, so ReadToEnd finishes; the
                // process and the reader are both disposed.
                using (Java.Lang.Process getlog = Java.Lang.Runtime.GetRuntime().Exec("logcat -d"))
                using (var reader = new StreamReader(getlog.InputStream))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (Exception err)
            {
                // On failure the printed exception becomes the logcat.txt content, so the entry is
                // still added.
                return Print(err);
            }
        }

        /// <summary>
        /// Registers the project file with EmailShareAttachments under the current UTC time and
        /// attaches the path that call returns. With no project path nothing is attached, and any
        /// failure is ignored.
        /// </summary>
        public void AddCurrentProjectArchive()
        {
            try
            {
                var projectFilePath = AppModel.ProjectName?.PathOrUri;
                if (string.IsNullOrEmpty(projectFilePath))
                {
                    return;
                }
                AppStorage.InternalStorage.EmailShareAttachments.Add(
                    DateTime.UtcNow,
                    projectFilePath,
                    out var attachmentFilePath);
                this.AddFile(attachmentFilePath);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Serializes the in-memory project with indentation (SaveOptions.None). With no current
        /// project, or a null XElement, nothing is added.
        /// </summary>
        public void AddCurrentProjectXml()
        {
            try
            {
                XElement xe = AppModel.CurrentProject?.SaveToXElement();
                if (xe is null)
                {
                    return;
                }
                string projectXml = xe.ToString(SaveOptions.None);
                this.AddTextFile("project.xml", projectXml);
            }
            catch
            {
            }
        }

        public string Info { get; private set; }

        /// <summary>
        /// Called from BeforeSaving; it rebuilds Info first so the GUI state and the timestamp are
        /// current when info.txt is written.
        /// </summary>
        private void AddInfoTxt()
        {
            try
            {
                this.UpdateInfo();
                this.AddTextFile("info.txt", this.Info);
            }
            catch
            {
            }
        }

        private void UpdateInfo()
        {
            // Cleared first so a failure leaves null rather than a stale summary; ToString then
            // returns null.
            this.Info = null;
            try
            {
                var builder = new StringBuilder();
                // The contact section appears only when an email was read and is not blank.
                if (!string.IsNullOrWhiteSpace(this.userEmail))
                {
                    builder.AppendLine("Contact info:");
                    builder.Append("  Email: ");
                    builder.AppendLine(this.userEmail);
                    builder.AppendLine();
                }
                builder.AppendLine("Application:");
                builder.Append("  Name: ");
                builder.AppendLine(this.AppName);
                builder.Append("  Version: ");
                builder.AppendLine(this.AppVersion.ToString());
                builder.Append("  Platform: ");
                builder.AppendLine(this.PlatformName);
                builder.Append("  Language: ");
                builder.AppendLine(this.AppLanguage?.ToString());
                builder.Append("  GUI state: ");
                builder.AppendLine(this.GuiState);
                builder.AppendLine();
                builder.AppendLine("Device:");
                builder.Append("  Model: ");
                builder.AppendLine(this.DeviceModel);
                builder.Append("  Manufacturer: ");
                builder.AppendLine(this.DeviceManufacturer);
                builder.Append("  OSVersion: ");
                builder.AppendLine(this.DeviceOSVersion);
                builder.Append("  API level: ");
                builder.AppendLine(this.DeviceApiLevel.ToString());
                builder.Append("  Idiom: ");
                builder.AppendLine(this.DeviceIdiom.ToString());
                builder.AppendLine();
                var thread = Thread.CurrentThread;
                builder.AppendLine("Other:");
                // Left out for logs-only reports, where IsFatalError is null.
                if (this.IsFatalError.HasValue)
                {
                    builder.Append("  Fatal error: ");
                    builder.AppendLine(this.IsFatalError.Value.ToString());
                }
                builder.Append("  UtcNow: ");
                // UtcNow has Utc kind, so the K specifier writes a trailing "Z".
                builder.AppendLine(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssK"));
                builder.Append("  OS: ");
                builder.AppendLine(System.Environment.OSVersion.VersionString);
                builder.Append("  CurrentThread.CurrentCulture: ");
                builder.AppendLine(thread.CurrentCulture.ToString());
                builder.Append("  CurrentThread.CurrentUICulture: ");
                builder.AppendLine(thread.CurrentUICulture.ToString());
                builder.Append("  Region: ");
                builder.AppendLine(RegionInfo.CurrentRegion.EnglishName);
                builder.Append("  Time zone: ");
                builder.AppendLine(TimeZoneInfo.Local.DisplayName);
                // The full printed exception is added last so the fixed-format fields above stay
                // at the top.
                if (this.HasException)
                {
                    string exception = Print(this.Exception);
                    builder.AppendLine();
                    builder.AppendLine("Exception:");
                    builder.Append(exception);
                }
                this.Info = builder.ToString();
            }
            catch
            {
                this.Info = null;
            }
        }

        public string DeviceId { get; private set; }
        /// <summary>
        /// A blank id is normalized to null and not attached to the report.
        /// </summary>
        private void AddDeviceId()
        {
            try
            {
                this.DeviceId = GetDeviceId();
                if (string.IsNullOrWhiteSpace(this.DeviceId))
                {
                    this.DeviceId = null;
                    return;
                }
                this.AddDeviceId(this.DeviceId);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a persisted id: the first call stores a new GUID as 32 hex digits without
        /// hyphens ("N" format), and later calls return that stored value. If preference storage
        /// fails, it logs the error and returns null.
        /// </summary>
        public static string GetDeviceId()
        {
            try
            {
                string str = Preferences.Get("uuid", string.Empty);
                if (string.IsNullOrWhiteSpace(str))
                {
                    str = Guid.NewGuid().ToString("N");
                    Preferences.Set("uuid", str);
                }
                return str;
            }
            catch (Exception err)
            {
                Log.Error("Failed to get uuid!", err);
                return null;
            }
        }

        /// <summary>
        /// The base step runs first, and info.txt is added after it as the last entry before the
        /// save.
        /// </summary>
        protected override void BeforeSaving()
        {
            base.BeforeSaving();
            this.AddInfoTxt();
        }

        /// <summary>
        /// FilePath can be set even when Success is false, for example when sending throws after
        /// the path was built, so DeleteFile can remove what was written; early skips return a null
        /// path.
        /// </summary>
        public struct SaveAndSendResult
        {
            internal SaveAndSendResult(bool success, string filePath)
            {
                this.Success = success;
                this.FilePath = filePath;
            }
            public bool Success { get; }
            public string FilePath { get; }
            public void DeleteFile()
            {
                TryDeleteFile(this.FilePath);
            }
        }

        /// <summary>
        /// The file name combines "ErrorReport" or "Logs" with the app name, version and platform,
        /// and the work is done by the base overload that takes the path. Old log files are deleted
        /// only after a successful send, so a failed send keeps them for a later report.
        /// </summary>
        public async Task<SaveAndSendResult> TrySaveAndSendAsync(
            CancellationToken cancellationToken = default,
            IProgress<int> progress = null)
        {
            string filePath = null;
            try
            {
                if (IsRunByAutomatedTest)
                {
                    return new SaveAndSendResult(false, null);
                }
                string basePath = AppStorage.ErrorReportsDirectoryPath;
                if (string.IsNullOrEmpty(basePath))
                {
                    return new SaveAndSendResult(false, null);
                }
                string fileName = ToFileName(this.HasException ? "ErrorReport" : "Logs", this.AppName, this.AppVersion, this.PlatformName);
                filePath = Path.Combine(basePath, fileName);
                var success = await this.TrySaveAndSendAsync(filePath, cancellationToken, progress);
                if (success)
                {
                    AppStorage.InternalStorage.DeleteOldLogFiles();
                }
                return new SaveAndSendResult(success, filePath);
            }
            catch (Exception err)
            {
                Log.Error("Failed to send error report", err);
                return new SaveAndSendResult(false, filePath);
            }
        }
        /// <summary>
        /// Uses the same skip rules and naming as the async method, but it only writes the file:
        /// nothing is sent and no old logs are deleted.
        /// </summary>
        public bool TrySave()
        {
            string filePath = null;
            try
            {
                if (IsRunByAutomatedTest)
                {
                    return false;
                }
                string basePath = AppStorage.ErrorReportsDirectoryPath;
                if (string.IsNullOrEmpty(basePath))
                {
                    return false;
                }
                string fileName = ToFileName(this.HasException ? "ErrorReport" : "Logs", this.AppName, this.AppVersion, this.PlatformName);
                filePath = Path.Combine(basePath, fileName);
                return this.TrySave(filePath);
            }
            catch (Exception err)
            {
                Log.Error("Failed to save error report", err);
                return false;
            }
        }

        /// <summary>
        /// Passes this app's error-report directory to the base routine.
        /// </summary>
        public static void BeginSendUnsentReports()
        {
            ErrorReport.BeginSendUnsentReports(AppStorage.ErrorReportsDirectoryPath);
        }

        /// <summary>
        /// Returns the last built summary, which can be null.
        /// </summary>
        public override string ToString()
        {
            return this.Info;
        }
    }
}
