/*
 * Drives the settings screen, the sensor mappings, log sending, the error-report flow, the USB
 * lock and the clean-up at start, checking results on disk and in the UI. Files builds paths under
 * the app's files folder, where settings, logs, error reports and attachments are checked. Report
 * tests point REPORT_DIR at a fresh temporary folder, so Assert.Single sees only that test's
 * archive. Restart is used to check that settings persist and that the start-up clean-up runs.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Android.Widget;
using AndroidHost;
using F3droid.Tests.Support;
using Xunit;

namespace F3droid.Tests.App
{
    // Settings, sensor mappings, error reports, sending logs, the USB lock and the start-up housekeeping.
    public class SettingsTests
    {
        /// <summary>
        /// For example, Files(phone, "logs", n) gives
        /// DataFolder/data/com.zennorio.f3droid/files/logs/n.
        /// </summary>
        static string Files(Phone phone, params string[] path) => Path.Combine(new[] { phone.DataFolder, "data", "com.zennorio.f3droid", "files" }.Concat(path).ToArray());

        /// <summary>
        /// The UTC time is written as 14 digits, from year down to second, with a "_1" suffix. The
        /// age encoded here decides whether a log is deleted.
        /// </summary>
        static string LogName(DateTime utc) => "f3droidlog_" + utc.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + "_1.f3droidlog";

        /// <summary>
        /// The error is read on the UI thread, and null means the field shows no error.
        /// </summary>
        static string Error(string view) => Device.Invoke(() => ((TextView)Device.Find(view)).Error);

        [Fact]
        public void LanguageSwitchesTheTextsOfEveryScreen()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainSettingsButton");
                // Index 1 of the language spinner gives the German texts.
                phone.Select("Settings_LanguageSpinner", 1);
                Assert.Equal("Sprache", phone.Text("Settings_LanguageLabel"));
                phone.Back();
                Assert.Equal("Einstellungen...", phone.Text("mainSettingsButton"));

                // The German text must still show after a restart, so the language choice is
                // stored.
                phone.Restart();
                Assert.Equal("Einstellungen...", phone.Text("mainSettingsButton"));
            }
        }

        [Fact]
        public void InvalidEmailIsRefusedAndAnEmptyOneAllowed()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainSettingsButton");
                phone.Type("Settings_EmailEditText", "a@b.de");
                // An invalid address shows an error and leaves the stored address at the last
                // valid value.
                phone.Type("Settings_EmailEditText", "no address");
                Assert.NotNull(Error("Settings_EmailEditText"));
                Assert.Equal("a@b.de", AppModel.GeneralSettings.UserEmail);

                // An empty address is accepted: the error clears and "" is stored.
                phone.Type("Settings_EmailEditText", "");
                Assert.Null(Error("Settings_EmailEditText"));
                Assert.Equal("", AppModel.GeneralSettings.UserEmail);
            }
        }

        [Fact]
        public void AnotherProjectsFolderReceivesTheProjectsAndTheDemo()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                // Copying the demo into the app's files folder gives the move a second project to
                // carry.
                File.Copy(Path.Combine(phone.ProjectsFolder, "demo.f3dx"), Files(phone, "old.f3dx"));
                var other = Directory.CreateDirectory(Path.Combine(phone.DataFolder, "external", "Documents", "Other")).FullName;

                phone.Tap("mainSettingsButton");
                phone.Tap("RequestDirectoryAccessButton");
                phone.Dialog("OK");
                phone.System("Documents/Other");
                phone.Back();

                // Both projects are listed from the new folder, and old.f3dx has moved rather than
                // been copied.
                Assert.Equal(new[] { "demo.f3dx", "old.f3dx" }, phone.Items("mainProjectListView").OrderBy(n => n));
                Assert.True(File.Exists(Path.Combine(other, "old.f3dx")));
                Assert.False(File.Exists(Files(phone, "old.f3dx")));
            }
        }

        [Fact]
        public void SendingLogsDeliversAReportAndDeletesOldLogs()
        {
            var reports = Path.Combine(Path.GetTempPath(), "f3droid-tests", Guid.NewGuid().ToString("N"));
            using (var phone = Phone.WithProjectsFolder("REPORT_DIR", reports))
            {
                // A 61-day-old log has to be gone after sending.
                var oldLog = Files(phone, "logs", LogName(DateTime.UtcNow.AddDays(-61)));
                Directory.CreateDirectory(Path.GetDirectoryName(oldLog));
                File.WriteAllText(oldLog, "old");

                phone.Tap("mainSettingsButton");
                phone.Tap("SendLogsButton");

                var report = Assert.Single(Directory.GetFiles(reports));
                Assert.StartsWith("Logs_", Path.GetFileName(report));
                Assert.Contains("info.txt", Phone.Entries(report));
                Assert.Contains(Phone.Entries(report), e => e.StartsWith("logs/f3droidlog_"));
                Assert.False(File.Exists(oldLog));
                Assert.Equal(new[] { "The logs have been sent." }, phone.Events("toast"));
            }
        }

        [Fact]
        public void SendingLogsWithoutAReportFolderFails()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainSettingsButton");
                phone.Tap("SendLogsButton");

                // With no REPORT_DIR, sending fails, and the button is enabled again for a retry.
                Assert.Equal(new[] { "Failed to send the logs!" }, phone.Events("toast"));
                Assert.True(Device.Invoke(() => Device.Find("SendLogsButton").Enabled));
            }
        }

        [Fact]
        public void MappedChannelIsSavedAndShownOnTheLayerScreens()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainSettingsButton");
                phone.Tap("Settings_ChannelMappingButton");
                phone.Tap("#2.0.1");
                // Row 1 is sensor 2. Choosing 5 stores a list starting 1,5,3,4,0,6: entry 2
                // becomes 5 and entry 5 becomes 0.
                phone.Dialog("5");
                phone.Dialog("OK");
                Assert.Equal("2 → 5", phone.Text("#2.0.1"));
                phone.Back();
                phone.Back();
                Assert.Contains("<Value>1,5,3,4,0,6,", File.ReadAllText(Files(phone, "appSettings.xml")));

                phone.Select("mainProjectListView", 0);
                phone.Select("projectLayerListView", 0);
                phone.Tap("EditLayerGeometryButton");
                // The layer geometry screen shows the changed mapping without spaces.
                Assert.Equal("2→5", phone.Text("sensorMappingsTextView"));
            }
        }

        [Fact]
        public void MappingsHaveHelpAndAConfirmedReset()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainSettingsButton");
                phone.Tap("Settings_ChannelMappingButton");
                phone.Tap("#2.0.0");
                // Choosing 0 shows "∅". Cancel on the reset keeps that value, and OK restores "1 →
                // 1".
                phone.Dialog("0");
                phone.Dialog("OK");
                phone.Tap("showHelpButton");
                phone.Dialog("OK");

                phone.Tap("resetButton");
                phone.Dialog("Cancel");
                Assert.Equal("1 → ∅", phone.Text("#2.0.0"));
                phone.Tap("resetButton");
                phone.Dialog("OK");
                Assert.Equal("1 → 1", phone.Text("#2.0.0"));
                Assert.Contains("shown Sensor mappings...", phone.Events("dialog"));
            }
        }

        static void Crash(Phone phone)
        {
            // The exception is thrown inside a UI-thread callback so that nothing in the test
            // catches it, and Idle lets the app handle it.
            Device.CurrentActivity.RunOnUiThread(() => throw new InvalidOperationException("Test crash"));
            phone.Idle();
        }

        [Fact]
        public void UnhandledExceptionAsksForAReportAndSendsIt()
        {
            var reports = Path.Combine(Path.GetTempPath(), "f3droid-tests", Guid.NewGuid().ToString("N"));
            using (var phone = Phone.WithProjectsFolder("REPORT_DIR", reports))
            {
                phone.Select("mainProjectListView", 0);
                Crash(phone);
                Assert.Equal("ErrorReportQuestionActivity", phone.Screen);

                // Unlike the settings field, this email field rejects an empty address, so a valid
                // one is typed before sending.
                phone.Type("Settings_EmailEditText", "");
                Assert.NotNull(Error("Settings_EmailEditText"));
                phone.Type("Settings_EmailEditText", "a@b.de");
                phone.Tap("error_report_send");

                var report = Assert.Single(Directory.GetFiles(reports));
                Assert.StartsWith("ErrorReport_", Path.GetFileName(report));
                var entries = Phone.Entries(report);
                // The report archive carries the info text, the project, the device id and the
                // logs, and info.txt contains the exception message.
                foreach (var entry in new[] { "info.txt", "demo.f3dx", "project.xml", "deviceid.txt" })
                    Assert.Contains(entry, entries);
                Assert.Contains(entries, e => e.StartsWith("logs/"));
                using (var zip = ZipFile.OpenRead(report))
                using (var info = new StreamReader(zip.GetEntry("info.txt").Open()))
                    Assert.Contains("Test crash", info.ReadToEnd());
                // After sending, the app returns to the project screen that was open when the
                // crash happened.
                Assert.Equal("ProjectActivity", phone.Screen);
            }
        }

        [Fact]
        public void ReportKeptOnBackIsSentOnTheNextStart()
        {
            var reports = Path.Combine(Path.GetTempPath(), "f3droid-tests", Guid.NewGuid().ToString("N"));
            using (var phone = Phone.WithProjectsFolder())
            {
                // Going back from the question keeps the report in the errorReports folder without
                // sending it.
                Crash(phone);
                phone.Back();
                Assert.Equal("MainActivity", phone.Screen);
                Assert.Single(Directory.GetFiles(Files(phone, "errorReports")));

                // REPORT_DIR is set only now, so the report can be delivered only by the restart,
                // which also empties the folder.
                Settings.Set("REPORT_DIR", reports);
                phone.Restart();
                Assert.StartsWith("ErrorReport_", Path.GetFileName(Assert.Single(Directory.GetFiles(reports))));
                Assert.Empty(Directory.GetFiles(Files(phone, "errorReports")));
            }
        }

        [Fact]
        public void UsbWithMtpLocksSavingUntilDisconnected()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Select("mainProjectListView", 0);
                phone.Select("projectLayerListView", 0);
                phone.Type("name", "Crown");

                // While USB is connected with MTP, saving is disabled and deleting a layer throws.
                Device.Usb(true, true);
                Assert.True(SpinWait.SpinUntil(() => phone.Events("dialog").Contains("shown USB connected"), 5000));
                Assert.False(AppModel.SavingEnabled);
                Assert.Throws<InvalidOperationException>(() => phone.Tap("deleteLayerButton"));

                // After disconnecting, the edit typed before the lock is saved once the layer
                // screen is left.
                Device.Usb(false, false);
                Assert.True(SpinWait.SpinUntil(() => AppModel.SavingEnabled, 5000));
                phone.Idle();
                phone.Back();
                Assert.Contains("Crown", Phone.SavedXml(phone.DemoFile));
            }
        }

        [Fact]
        public void StartDeletesOnlyOldLogsAndAttachments()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                var now = DateTime.UtcNow;
                var logs = Directory.CreateDirectory(Files(phone, "logs")).FullName;
                // The four logs are 61 days old, named unknown.log, 59 days old, and current.
                foreach (var name in new[] { LogName(now.AddDays(-61)), "unknown.log", LogName(now.AddDays(-59)), LogName(now) })
                    File.WriteAllText(Path.Combine(logs, name), "log");
                // Each attachment folder is named by a timestamp, here 25 and 1 hours old.
                foreach (var age in new[] { 25, 1 })
                    Directory.CreateDirectory(Files(phone, "attachments", now.AddHours(-age).ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture)));

                phone.Restart();

                // Only the 59-day-old and current logs survive, and the unknown name is deleted
                // too. Of the attachment folders, only the one from 1 hour ago remains.
                Assert.Equal(new[] { false, false, true, true }, new[] { LogName(now.AddDays(-61)), "unknown.log", LogName(now.AddDays(-59)), LogName(now) }.Select(n => File.Exists(Path.Combine(logs, n))));
                Assert.Equal(new[] { now.AddHours(-1).ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture) },
                    Directory.GetDirectories(Files(phone, "attachments")).Select(Path.GetFileName));
            }
        }
    }
}
