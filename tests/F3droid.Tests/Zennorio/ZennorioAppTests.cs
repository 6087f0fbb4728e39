using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content.PM;
using AndroidHost;
using Mechanical.Core;
using Mechanical.IO.FileSystem;
using Mechanical.MVVM;
using Xunit;
using Zennorio.Common;
using Zennorio.Translation;

namespace F3droid.Tests.ZennorioPart
{
    // The launcher of the installed package 1.0.31, the version the settings need.
    [Activity(MainLauncher = true)]
    public sealed class TestLauncherActivity : ZennorioActivity
    {
        sealed class InstalledPackage : PackageManager
        {
            public override PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
                => new PackageInfo { PackageName = packageName, VersionName = "1.0.31" };
        }

        public TestLauncherActivity()
            : base(new DirectoryFileSystem(TestProjects.NewTempDir(), escapeNames: true))
        { }

        public override PackageManager PackageManager { get; } = new InstalledPackage();
    }

    // ZennorioApp and the device are per process, so these run one after the other.
    [Collection("Device")]
    public class ZennorioAppTests
    {
        static void OnDevice(Action test)
        {
            Device.Start(typeof(TestLauncherActivity).Assembly);
            try
            {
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
                ZennorioApp.InitializeActivity(other, new DirectoryFileSystem(TestProjects.NewTempDir(), escapeNames: true));
                Assert.Same(other, ZennorioApp.CurrentActivity);
                ZennorioApp.InitializeActivity(Device.CurrentActivity, null);

                bool onUIThread = false;
                UI.Invoke(() => onUIThread = Android.OS.Looper.MyLooper() == Android.OS.Looper.MainLooper);
                Assert.True(onUIThread);

                Log.Error("logged by the test");
                Assert.Contains(ZennorioApp.GetLogFiles("test"), f => f.Value.Contains("logged by the test"));

                Exception received = null;
                Action<Exception> previous = ZennorioApp.ExceptionEventHandler;
                ZennorioApp.ExceptionEventHandler = ex => received = ex;
                var handled = new InvalidOperationException("handled");
                AppCore.HandleException(handled);
                ZennorioApp.ExceptionEventHandler = previous;
                Assert.Same(handled, received);
            });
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
                settings.UserEmail = "  arborist@example.com ";
                settings.ChannelMixer.SetDisabled(3);
                settings.TaxonomyRecentList.Add(TestProjects.Species(0.9));
                var saved = new MemoryStream();
                settings.Save(saved);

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
                settings.Save(saved = new MemoryStream());
                loaded.Load(new MemoryStream(saved.ToArray()));
                Assert.Equal(Translator.EnglishLanguage, translator.CurrentLanguage);
            });
        }
    }
}
