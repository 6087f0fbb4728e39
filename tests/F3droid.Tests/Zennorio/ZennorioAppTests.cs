/*
 * Runs xUnit tests of the Zennorio Android layer on a device host. Each test starts the device
 * with a launcher activity, waits until it is idle, runs its body, and stops the device even if
 * the body throws. The launcher gives the app a directory file system and a package manager that
 * reports a fixed version name. The tests cover activity initialization, logging, exception
 * routing, dialog dismissal, overlapping Bluetooth searches, and saving and loading settings.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content.PM;
using AndroidHost;
using Mechanical.Core;
using Mechanical.IO.FileSystem;
using Mechanical.MVVM;
using Xunit;
using Zennorio.Common;
using Zennorio.Common.Bluetooth;
using Zennorio.Translation;

namespace F3droid.Tests.ZennorioPart
{
    // The launcher of the installed package 1.0.31, the version the settings need.
    [Activity(MainLauncher = true)]
    public sealed class TestLauncherActivity : ZennorioActivity
    {
        /// <summary>
        /// Answers every package query with a PackageInfo that carries the queried name and the
        /// version name "1.0.31".
        /// </summary>
        sealed class InstalledPackage : PackageManager
        {
            public override PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
                => new PackageInfo { PackageName = packageName, VersionName = "1.0.31" };
        }

        /// <summary>
        /// Each launcher instance gets its own directory from TestProjects.NewTempDir, with names
        /// escaped.
        /// </summary>
        public TestLauncherActivity()
            : base(new DirectoryFileSystem(TestProjects.NewTempDir(), escapeNames: true))
        { }

        /// <summary>
        /// Code that reads PackageManager on this activity gets InstalledPackage instead of the
        /// platform's manager.
        /// </summary>
        public override PackageManager PackageManager { get; } = new InstalledPackage();
    }

    // ZennorioApp and the device are per process, so these run one after the other.
    [Collection("Device")]
    public class ZennorioAppTests
    {
        /// <summary>
        /// Device.Stop sits in finally, so a failed assertion does not leave the device running for
        /// the next test in the collection.
        /// </summary>
        static void OnDevice(Action test)
        {
            Device.Start(typeof(TestLauncherActivity).Assembly);
            try
            {
                // The body runs only after WaitIdle reports true; if it returns false, the
                // assertion fails and Stop still runs.
                Assert.True(Device.WaitIdle());
                test();
            }
            finally
            {
                Device.Stop();
            }
        }

        [Fact]
        public void ActivitiesInitializeTheAppForLogsExceptionsAndTheUIThread()
        {
            OnDevice(() =>
            {
                Assert.IsType<TestLauncherActivity>(ZennorioApp.CurrentActivity);
                Assert.Same(Device.CurrentActivity, ZennorioApp.CurrentActivity);
                var other = new Activity();
                // Initializing another activity makes it the current one.
                ZennorioApp.InitializeActivity(other, new DirectoryFileSystem(TestProjects.NewTempDir(), escapeNames: true));
                Assert.Same(other, ZennorioApp.CurrentActivity);
                // Puts the launcher back as the current activity, so the later steps run against
                // the device's own activity.
                ZennorioApp.InitializeActivity(Device.CurrentActivity, null);

                bool onUIThread = false;
                UI.Invoke(() => onUIThread = Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper);
                Assert.True(onUIThread);

                Log.Error("logged by the test");
                // The log files for "test" are searched by content for the message just logged.
                Assert.Contains(ZennorioApp.GetLogFiles("test"), f => f.Value.Contains("logged by the test"));

                Exception received = null;
                // The handler is restored before the assertion, so a failed check does not leave
                // the test handler installed for later tests.
                Action<Exception> previous = ZennorioApp.ExceptionEventHandler;
                ZennorioApp.ExceptionEventHandler = ex => received = ex;
                var handled = new InvalidOperationException("handled");
                AppCore.HandleException(handled);
                ZennorioApp.ExceptionEventHandler = previous;
                Assert.Same(handled, received);
            });
        }

        [Fact]
        public void DialogsEndAndCloseAsAsked()
        {
            OnDevice(() =>
            {
                // with no buttons, ticking rows and then back cancels the choice
                var choice = AndroidGUI.OpenMultipleChoiceDialogAsync("Sensors", new[] { "1", "2" });
                Device.AnswerDialog("2");
                Device.Back();
                // Device.Describe supplies the failure message, so a timeout shows what the screen
                // held.
                Assert.True(choice.Wait(5000), Device.Describe());
                Assert.Null(choice.Result);

                // the USB notice asked for twice before the UI thread shows it is hidden by one call
                var busy = new ManualResetEventSlim();
                // Blocking the UI thread makes both ShowDialog calls queue before either runs.
                // After Set, one dialog is visible, and a single HideDialog removes it.
                Device.CurrentActivity.RunOnUiThread(() => busy.Wait());
                UsbBroadcastReceiver.ShowDialog();
                UsbBroadcastReceiver.ShowDialog();
                busy.Set();
                Assert.True(Device.WaitIdle());
                Assert.Contains("Dialog: ", Device.Describe());
                UsbBroadcastReceiver.HideDialog();
                Assert.True(Device.WaitIdle());
                Assert.DoesNotContain("Dialog: ", Device.Describe());
            });
        }

        [Fact]
        public void ANewDeviceSearchEndsTheOneStillRunning()
        {
            // These settings are set before OnDevice, so they are in place when the device starts.
            // The finally block clears them so later tests start without them.
            Settings.Set("SDK_INT", "30");
            Settings.Set("BLUETOOTH", "Box=127.0.0.1:1");
            try
            {
                OnDevice(() =>
                {
                    using (var discovery = new BluetoothDiscoveryHelper())
                    {
                        discovery.TurnAdapterOnAsync().Wait();
                        // Both searches start inside one Device.Invoke, so the second begins while
                        // the first is still running. The second search finds Box, and the first
                        // ends with an empty result.
                        var (first, second) = Device.Invoke(() => (discovery.FindAllDevices(name => name == "Box"), discovery.FindAllDevices(name => name == "Box")));
                        Assert.True(second.Wait(5000), Device.Describe());
                        Assert.Equal("Box", second.Result.Single().Name);
                        Assert.True(first.Wait(5000));
                        Assert.Empty(first.Result);
                    }
                });
            }
            finally
            {
                Settings.Set("SDK_INT", null);
                Settings.Set("BLUETOOTH", null);
            }
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            OnDevice(() =>
            {
                var translator = new EditableTranslator();
                translator.SetTranslation("Common", "Yes", "Yes", Translator.EnglishLanguage);
                translator.SetTranslation("Common", "Yes", "Ja", CultureInfo.GetCultureInfo("de-DE"));
                var settings = new Zennorio.Common.Application(translator);
                translator.CurrentLanguage = CultureInfo.GetCultureInfo("de-DE");
                // The surrounding spaces are expected to be trimmed, as the check after loading
                // shows.
                settings.UserEmail = "  arborist@example.com ";
                settings.ChannelMixer.SetDisabled(3);
                settings.TaxonomyRecentList.Add(TestProjects.Species(0.9));
                var saved = new MemoryStream();
                settings.Save(saved);

                // Switching to English before loading shows that Load restores the saved language,
                // de-DE.
                translator.CurrentLanguage = Translator.EnglishLanguage;
                var loaded = new Zennorio.Common.Application(translator);
                loaded.Load(new MemoryStream(saved.ToArray()));

                Assert.Equal("de-DE", translator.CurrentLanguage.Name);
                Assert.Equal("arborist@example.com", loaded.UserEmail);
                Assert.Equal(settings.ChannelMixer.GetAllMappings(), loaded.ChannelMixer.GetAllMappings());
                Assert.True(loaded.ChannelMixer.IsDisabled(3));
                Assert.Equal("Quercus robur", loaded.TaxonomyRecentList.Single().Latin);

                // a language without translations falls back to English
                translator.CurrentLanguage = CultureInfo.GetCultureInfo("ja-JP");
                // ja-JP has no translations, so loading what was saved under it sets the language
                // back to English.
                settings.Save(saved = new MemoryStream());
                loaded.Load(new MemoryStream(saved.ToArray()));
                Assert.Equal(Translator.EnglishLanguage, translator.CurrentLanguage);
            });
        }
    }
}
