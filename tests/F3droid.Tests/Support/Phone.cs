using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using Android.Widget;
using AndroidHost;
using Xunit;

// The stand-in device, the app's model and its settings are one per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace F3droid.Tests.Support
{
    /// <summary>
    /// Runs the app as the device program does: a fresh device data folder, the launcher started on
    /// the stand-in host, and the user's and system's actions through <see cref="Device"/>.
    /// </summary>
    internal sealed class Phone : IDisposable
    {
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "f3droid-tests", Guid.NewGuid().ToString("N"));

        /// <summary>With the Storage Access Framework (SdkInt above 29) the projects folder is chosen here.</summary>
        public string ProjectsFolder => Path.Combine(DataFolder, "external", "Documents", "Trees");

        // settings: DROID_* names without the prefix, and their values
        public Phone(params string[] settings)
        {
            foreach (var name in new[] { "SDK_INT", "BLUETOOTH", "BLUETOOTH_ON", "LOCATION", "LOCATION_ON", "CAMERA_IMAGE", "REPORT_DIR" })
                Settings.Set(name, null);
            for (int i = 0; i + 1 < settings.Length; i += 2)
                Settings.Set(settings[i], settings[i + 1]);
            Settings.Set("DATA", DataFolder);
            Start();
        }

        private void Start()
        {
            // What a new process starts without: no open project, settings not yet read.
            AppModel.CurrentProject = null;
            typeof(AppModel).GetField("GeneralAppSettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

            Device.Start(typeof(MainActivity).Assembly);
            Idle();
        }

        /// <summary>Stops the app and starts it again on the same device data (the next start).</summary>
        public void Restart()
        {
            Device.Stop();
            Start();
        }

        /// <summary>Starts the app and chooses the projects folder on the first start's question.</summary>
        public static Phone WithProjectsFolder(params string[] settings)
        {
            var phone = new Phone(settings);
            phone.Dialog("OK");
            phone.System("Documents/Trees");
            return phone;
        }

        public void Idle() => Assert.True(Device.WaitIdle(20000), "The app did not become idle.");

        /// <summary>Waits for what the app does off the UI queue (connections, renders, saves), checked on the UI thread.</summary>
        public void Until(Func<bool> done, int seconds = 10)
        {
            var watch = global::System.Diagnostics.Stopwatch.StartNew();
            while (!Device.Invoke(done) && watch.Elapsed.TotalSeconds < seconds)
                global::System.Threading.Thread.Sleep(50);
            Idle();
            Assert.True(Device.Invoke(done), Device.Describe());
        }

        public void Tap(string view) { Device.Tap(Device.Find(view)); Idle(); }
        public void Type(string view, string text) { Device.Type(Device.Find(view), text); Idle(); }
        public void Select(string view, int index) { Device.Select(Device.Find(view), index); Idle(); }
        public void Dialog(string answer) { Device.AnswerDialog(answer); Idle(); }
        public void System(string answer) { Device.AnswerSystem(answer); Idle(); }
        public void Back() { Device.Back(); Idle(); }

        public string Screen => Device.CurrentActivity?.GetType().Name;
        public string Text(string view) => Device.Invoke(() => ((TextView)Device.Find(view)).Text);
        public string[] Items(string view) => Device.Invoke(() =>
        {
            var list = (AdapterView)Device.Find(view);
            return Enumerable.Range(0, list.Count).Select(list.ItemText).ToArray();
        });
        public string[] Events(string kind) => Device.Events.Where(e => e.Kind == kind).Select(e => e.Text).ToArray();

        /// <summary>The project.xml of a saved project file; "" while the file is being written.</summary>
        public static string SavedXml(string f3dx)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(f3dx))
                using (var reader = new StreamReader(zip.GetEntry("project.xml").Open()))
                    return reader.ReadToEnd();
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException) { return ""; }
        }

        /// <summary>The entries of a saved zip file; none while it is being written.</summary>
        public static string[] Entries(string zipPath)
        {
            try
            {
                using (var zip = ZipFile.OpenRead(zipPath))
                    return zip.Entries.Select(e => e.FullName).ToArray();
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException) { return new string[0]; }
        }

        public string DemoFile => Path.Combine(ProjectsFolder, "demo.f3dx");

        public void Dispose() => Device.Stop();
    }
}
