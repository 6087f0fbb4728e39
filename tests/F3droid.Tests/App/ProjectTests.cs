/*
 * Takes a project through the app from start to end: choosing a species, taking a GPS position,
 * adding and deleting photos, saving through the save queue service, refusing to save a project
 * with no species, and restoring everything after a restart. NewProject is the shared first step:
 * it names a project and picks the first search hit for the species. Results are checked on screen
 * and in the saved archive, read back through Phone.SavedXml and Phone.Entries. One theory works
 * without the UI: it builds an F3D zip by hand, imports it with AppModel.ImportF3d and checks what
 * F3dSerializer.SaveZip writes.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using Android.Graphics;
using AndroidHost;
using F3droid.F3dFormat;
using F3droid.Tests.Support;
using Xunit;

namespace F3droid.Tests.App
{
    // A project from creation to reopening: species, GPS, images, saving, reopening.
    public class ProjectJobTests
    {
        /// <summary>
        /// After the name dialog the species search opens. Picking the first hit for search
        /// finishes the new project and leaves the app on the project screen.
        /// </summary>
        static void NewProject(Phone phone, string name, string search)
        {
            phone.Tap("mainNewProjectButton");
            phone.Dialog(name);
            phone.Dialog("OK");
            phone.Type("taxonomySearchText", search);
            phone.Select("android:list", 0);
        }

        [Fact]
        public void SpeciesIsFoundByLocalOrLatinName()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainNewProjectButton");
                phone.Dialog("Oak 1");
                phone.Dialog("OK");

                // Both a local name ("english oak") and a Latin name ("petraea") find a species,
                // and the result label reads "1 results" either way.
                phone.Type("taxonomySearchText", "english oak");
                Assert.Equal("1 results", phone.Text("taxonomySearchResultLabel"));
                Assert.Equal(new[] { "English oak (Quercus robur)" }, phone.Items("android:list"));
                phone.Type("taxonomySearchText", "petraea");
                Assert.Equal("1 results", phone.Text("taxonomySearchResultLabel"));
                Assert.Equal(new[] { "Quercus petraea" }, phone.Items("android:list"));
                phone.Select("android:list", 0);

                Assert.Equal("ProjectActivity", phone.Screen);
                // The hit was listed by its Latin name only, yet the project screen shows the
                // local name with it.
                Assert.Equal("Sessile oak (Quercus petraea)", phone.Text("projectSpeciesValueTextView"));
            }
        }

        [Fact]
        public void ChangingTheSpeciesOffersTheRecentOnesFirst()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                NewProject(phone, "Oak 1", "robur");
                phone.Tap("projectSpeciesButton");
                // The species dialog lists the species just used, Quercus robur, as item 0. Cancel
                // goes on to the search screen, where the next line types.
                Assert.Contains("item 0: English oak (Quercus robur)", Device.Describe());
                phone.Dialog("Cancel");
                phone.Type("taxonomySearchText", "petraea");
                phone.Select("android:list", 0);
                Assert.Equal("Sessile oak (Quercus petraea)", phone.Text("projectSpeciesValueTextView"));

                phone.Tap("projectSpeciesButton");
                // Picking the recent species in the dialog sets it at once, with no new search,
                // and the app stays on ProjectActivity.
                phone.Dialog("English oak (Quercus robur)");
                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Equal("English oak (Quercus robur)", phone.Text("projectSpeciesValueTextView"));
            }
        }

        [Fact]
        public void GpsPositionIsKeptOnOkAndDroppedOnCancel()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                NewProject(phone, "Oak 1", "robur");
                phone.Tap("projectGpsButton");
                phone.System("grant");
                // no fix yet: the screen says so and there is nothing to accept
                Assert.Equal("Waiting for a GPS position...", phone.Text("gps_status_label"));
                Assert.False(Device.Find("gps_ok").Enabled);
                phone.Tap("gps_cancel");
                // Cancel without a fix leaves both the phone and device positions as "-".
                Assert.Equal("Phone: -\nDevice: -", phone.Text("projectGpsValueTextView"));

                Settings.Set("LOCATION", "47.5,19.05");
                phone.Tap("projectGpsButton");
                // Once LOCATION is set, a fix arrives and OK becomes enabled. The status shows six
                // decimals, while the project screen shows the shortest form, "47.5, 19.05".
                phone.Until(() => Device.Find("gps_ok").Enabled);
                Assert.Contains("47.500000 19.050000", phone.Text("gps_status_label"));
                phone.Tap("gps_ok");
                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Equal("Phone: 47.5, 19.05\nDevice: -", phone.Text("projectGpsValueTextView"));

                Settings.Set("LOCATION", "48,20");
                phone.Tap("projectGpsButton");
                // A new position of 48,20 is dropped on Cancel, so the position accepted before is
                // kept.
                phone.Tap("gps_cancel");
                Assert.Equal("Phone: 47.5, 19.05\nDevice: -", phone.Text("projectGpsValueTextView"));
            }
        }

        static string TreePhoto()
        {
            // Each call rewrites the same path in the temp folder with a 40×30 JPEG that has one
            // green pixel, and returns that path.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "f3droid-tests", "tree.jpg");
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            using (var bitmap = Bitmap.CreateBitmap(40, 30, Bitmap.Config.Argb8888))
            using (var file = File.Create(path))
            {
                bitmap.SetPixel(1, 1, Color.Green);
                bitmap.Compress(Bitmap.CompressFormat.Jpeg, 90, file);
            }
            return path;
        }

        [Fact]
        public void PhotosLandInTheProjectImagesAndOneIsDeleted()
        {
            using (var phone = Phone.WithProjectsFolder("CAMERA_IMAGE", TreePhoto()))
            {
                NewProject(phone, "Oak 1", "robur");
                // Taking a photo and picking one each add an image, so the button shows two.
                phone.Tap("projectTakePhotoButton");
                phone.System("grant");
                phone.Tap("projectPickPhotoButton");
                Assert.Equal("Images (2)...", phone.Text("projectImagesButton"));

                phone.Tap("projectImagesButton");
                string first = phone.Text("imagesImageNameText");
                // another app in front and back again: the photo is shown again
                Device.Invoke(() => Device.CurrentActivity.StartActivity(typeof(Android.App.Activity)));
                phone.Back();
                Assert.NotNull(Device.Invoke(() => ((Android.Widget.ImageView)Device.Find("imagesImageView")).Bitmap));
                phone.Tap("imagesNextButton");
                // One of the two images keeps the name tree.jpg, and the other has a different
                // name.
                Assert.Contains("tree.jpg", new[] { first, phone.Text("imagesImageNameText") });
                Assert.NotEqual(first, phone.Text("imagesImageNameText"));
                // Next is disabled on the last image. Deleting that image shows the first one
                // again.
                Assert.False(Device.Find("imagesNextButton").Enabled);
                phone.Tap("imagesDeleteButton");
                Assert.Equal(first, phone.Text("imagesImageNameText"));
                phone.Back();
                Assert.Equal("Images (1)...", phone.Text("projectImagesButton"));

                phone.Back();
                // The archive holds the project XML and only the image that was kept, under
                // images/, so the deleted photo is gone from the file.
                Assert.Equal(new[] { "project.xml", "images/" + first }, Phone.Entries(System.IO.Path.Combine(phone.ProjectsFolder, "Oak 1.f3dx")));
            }
        }

        // An F3D file made elsewhere, with a photo: its image container is missing, or names the photo twice
        [Theory]
        [InlineData(null)]
        [InlineData("<o><File t='s' v='tree.jpg' /><Title t='s' v='Tree' /></o><o><File t='s' v='TREE.JPG' /><Title t='s' v='Tree' /></o>")]
        public void ImportedF3dKeepsItsPhotoInTheExport(string? entries)
        {
            // A new directory under a GUID keeps this run's files apart from other runs.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "f3droid-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var f3d = F3dSerializer.LoadEmptyXElement(CultureInfo.GetCultureInfo("en-US"));
            // Every "o" element that has a Name child is indexed by that name's v attribute, so
            // the template's containers can be found by name.
            var contents = f3d.Descendants("o").Where(o => o.Element("Name") != null).ToDictionary(o => (string)o.Element("Name").Attribute("v"));
            contents["LayerContent1"].Remove();
            if (entries == null)
                contents["ImageContainer"].Remove();
            else
                contents["ImageContainer"].Element("Data").Add(XElement.Parse("<a>" + entries + "</a>").Elements());
            string file = System.IO.Path.Combine(dir, "tree.f3d");
            using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
            {
                using (var stream = zip.CreateEntry("project.f3d").Open())
                    f3d.Save(stream);
                // The zip holds project.f3d together with the photo under project_Images/.
                zip.CreateEntryFromFile(TreePhoto(), "project_Images/tree.jpg");
            }

            var project = AppModel.ImportF3d(file, System.IO.Path.Combine(dir, "extracted"), out _);
            using (var export = new MemoryStream())
            {
                F3dSerializer.SaveZip(project, CultureInfo.GetCultureInfo("en-US"), export, "1.0");
                using (var zip = new ZipArchive(export))
                using (var stream = zip.GetEntry("project.f3d").Open())
                {
                    var images = XElement.Load(stream).Descendants("o").Single(o => (string)o.Element("Name")?.Attribute("v") == "ImageContainer");
                    // In both cases the export has exactly one image entry, tree.jpg. A missing
                    // container is rebuilt, and the duplicate that differs only in case is
                    // dropped.
                    Assert.Equal(new[] { "tree.jpg" }, images.Element("Data").Elements().Select(o => (string)o.Element("File").Attribute("v")));
                }
            }
        }

        [Fact]
        public void SavingWritesTheFileInTheForegroundServiceWhoseNotificationOpensTheMainScreen()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                NewProject(phone, "Oak 1", "robur");
                string file = System.IO.Path.Combine(phone.ProjectsFolder, "Oak 1.f3dx");
                // The new project is written once its species is chosen, and the save runs in
                // ProjectSaveQueueService, which shows a "Saving the project" notification.
                Assert.Contains("<Latin>Quercus robur</Latin>", Phone.SavedXml(file));
                Assert.Contains("created ProjectSaveQueueService", phone.Events("service"));
                Assert.Contains(phone.Events("notification"), n => n.Contains("Saving the project"));

                phone.Tap("projectAddLayerButton");
                phone.Dialog("Crown");
                phone.Dialog("OK");
                phone.Back();
                // a save held in the queue keeps the service and its notification up
                using (var held = new ManualResetEventSlim())
                {
                    // The scheduled job blocks until held is set, which keeps the queue busy and
                    // the service in the foreground.
                    Device.Invoke(() => ProjectSaveQueueService.Schedule(() => held.Wait()));
                    // Waits up to 5000 ms for the first notification to appear in the device
                    // description.
                    Assert.True(SpinWait.SpinUntil(() => Device.Describe().Contains("Notification 0:"), 5000));
                    Device.Back();
                    // With the app in the background, firing the notification must open
                    // MainActivity. Releasing held then lets the queue finish, so the Crown layer
                    // is saved.
                    Device.FireNotification(0);
                    held.Set();
                    phone.Idle();
                }

                Assert.Equal("MainActivity", phone.Screen);
                Assert.Contains("<Name>Crown</Name>", Phone.SavedXml(file));
            }
        }

        [Fact]
        public void ProjectWithoutSpeciesIsNotWritten()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                phone.Tap("mainNewProjectButton");
                phone.Dialog("Oak 1");
                phone.Dialog("OK");
                // Backing out of the species search leaves the project with no species, shown as
                // "-".
                phone.Back();
                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Equal("-", phone.Text("projectSpeciesValueTextView"));
                phone.Back();

                Assert.Equal("MainActivity", phone.Screen);
                Assert.Equal(new[] { "demo.f3dx" }, phone.Items("mainProjectListView"));
                // Only the demo project is listed, and no file is written for the project that has
                // no species.
                Assert.False(File.Exists(System.IO.Path.Combine(phone.ProjectsFolder, "Oak 1.f3dx")));
            }
        }

        [Fact]
        public void ReopeningRestoresTheProjectOnTheLegacyStorage()
        {
            // SDK_INT 29 runs the app as on Android 10, so the project is stored in the legacy
            // external storage under the data folder.
            using (var phone = new Phone("SDK_INT", "29", "LOCATION", "47.5,19.05", "CAMERA_IMAGE", TreePhoto()))
            {
                phone.System("grant");
                NewProject(phone, "Oak 1", "robur");
                phone.Tap("projectGpsButton");
                phone.System("grant");
                phone.Until(() => Device.Find("gps_ok").Enabled);
                phone.Tap("gps_ok");
                phone.Tap("projectPickPhotoButton");
                phone.Tap("projectAddLayerButton");
                phone.Dialog("Crown");
                phone.Dialog("OK");
                phone.Back();
                phone.Back();
                // The new project is listed first, before demo.f3dx, and exactly one copy of its
                // file exists under external.
                Assert.Equal(new[] { "Oak 1.f3dx", "demo.f3dx" }, phone.Items("mainProjectListView"));
                Assert.Single(Directory.GetFiles(System.IO.Path.Combine(phone.DataFolder, "external"), "Oak 1.f3dx", SearchOption.AllDirectories));

                // After the restart, permission is granted again before the project is opened.
                phone.Restart();
                phone.System("grant");
                phone.Select("mainProjectListView", 0);

                Assert.Equal("ProjectActivity", phone.Screen);
                Assert.Equal("English oak (Quercus robur)", phone.Text("projectSpeciesValueTextView"));
                Assert.Equal("Phone: 47.5, 19.05\nDevice: -", phone.Text("projectGpsValueTextView"));
                Assert.Equal("Images (1)...", phone.Text("projectImagesButton"));
                Assert.Equal(new[] { "Crown" }, phone.Items("projectLayerListView"));
            }
        }

        [Fact]
        public void OpeningKeepsTheReadingsAndSavesTheRepairsMadeWhileLoading()
        {
            using (var phone = Phone.WithProjectsFolder())
            {
                // a layout parameter out of range, which loading repairs (BT 20 becomes 0)
                string demo = System.IO.Path.Combine(phone.ProjectsFolder, "demo.f3dx");
                // The entry is deleted and created again, so the new text replaces the old one
                // completely instead of being written over its start.
                using (var zip = ZipFile.Open(demo, ZipArchiveMode.Update))
                {
                    var entry = zip.GetEntry("project.xml");
                    string xml;
                    using (var reader = new StreamReader(entry.Open()))
                        xml = reader.ReadToEnd();
                    entry.Delete();
                    using (var writer = new StreamWriter(zip.CreateEntry("project.xml").Open()))
                        writer.Write(xml.Replace("<BT>0</BT>", "<BT>20</BT>"));
                }

                phone.Select("mainProjectListView", 0);
                // Opening the project and leaving it saves it, and the save contains the value
                // repaired while loading.
                phone.Back();
                Assert.Contains("<BT>0</BT>", Phone.SavedXml(demo));
                // All 8 readings of the demo layer are still in the saved file.
                Assert.Equal(8, Regex.Matches(Phone.SavedXml(demo), "<Reading>").Count);

                phone.Select("mainProjectListView", 0);
                phone.Select("projectLayerListView", 0);
                Assert.Equal("LayerActivity", phone.Screen);
                Assert.True(Device.Find("Layer2DRenderButton").Enabled);
            }
        }
    }
}
