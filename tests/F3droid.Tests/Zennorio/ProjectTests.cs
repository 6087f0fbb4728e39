/*
 * Tests the project model: a full save to an archive and load back, date strings under another
 * calendar, rejecting a project.xml without the project element, the sensor count rules, and
 * per-sensor tap statistics. The round trip goes in order: WriteProjectXml writes the XML,
 * Files.SaveTo writes the archive through a stream factory, and a fresh ProjectFiles extracts it
 * before Project.LoadFrom reads it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;
using Zennorio.F3DModel;

namespace F3droid.Tests.ZennorioPart
{
    public class ProjectTests
    {
        [Fact]
        public void ProjectSavedAsArchiveLoadsAgainWithTheSameContent()
        {
            Project project = TestProjects.NewProject();
            project.TreeSpeciesNode = TestProjects.Species(0.9);
            project.GpsLocation_Android = new GpsCoordinate(47.5, 19.25);
            project.GpsLocation_BatteryBox = new GpsCoordinate(-33.125, 151.0);
            Layer layer = project.AddLayer("Base");
            layer.HeightInMeters = 1.3;
            layer.SensorCount = 6;
            // SetParameter reports failures through the out error instead of throwing, and null
            // means C was accepted.
            layer.SensorLayout.SetParameter("C", 157.5, out Exception error);
            Assert.Null(error);
            // The tapped sensor is 1-based. The six values are microseconds, and the tapped
            // sensor's own value is replaced by zero.
            layer.AddReading(TestProjects.Reading(1, 0, 300, 500, 610, 480, 290));
            layer.AddReading(TestProjects.Reading(2, 305, 0, 280, 470, 600, 510));
            project.AddLayer("Crown").HeightInMeters = 4.0;
            using (Stream image = project.Images.AddFileStream("bark.jpg"))
                image.Write(new byte[] { 1, 2, 3, 4 });
            // an image left empty is dropped from the listing
            project.Images.AddFileStream("empty.jpg").Dispose();
            Assert.Equal(new[] { "bark.jpg" }, project.Images.GetFileNames());
            // Only a path is returned, so its folder is created before writing.
            string recording = layer.GetNewRecordingFilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(recording));
            File.WriteAllText(recording, "raw");
            layer.AddRecording(recording);

            // Both the XML write and the archive save return true on success.
            Assert.True(project.Files.WriteProjectXml(project.SaveToXElement()));
            string archive = Path.Combine(TestProjects.NewTempDir(), "tree.f3dx");
            Assert.True(project.Files.SaveTo(() => File.Create(archive)));

            // cleanDirNow starts from an empty folder, and cleanExtractionDir clears it again
            // before extracting.
            var files = new ProjectFiles(TestProjects.NewTempDir(), cleanDirNow: true, androidContent: true);
            using (Stream zip = File.OpenRead(archive))
                files.ExtractFrom(zip, cleanExtractionDir: true);
            Project loaded = Project.LoadFrom(files);

            Assert.False(loaded.HasUnsavedChanges);
            Assert.Equal(project.CreationDate, loaded.CreationDate);
            // The creation date is read back as UTC.
            Assert.Equal(DateTimeKind.Utc, loaded.CreationDate.Kind);
            Assert.Equal("Quercus robur", loaded.TreeSpeciesNode.Latin);
            Assert.Equal(0.9, loaded.TreeSpeciesNode.Constants["A"]);
            Assert.Equal(project.GpsLocation_Android, loaded.GpsLocation_Android);
            Assert.Equal(project.GpsLocation_BatteryBox, loaded.GpsLocation_BatteryBox);
            Assert.Equal(new[] { "Base", "Crown" }, loaded.Layers.Select(l => l.Name));
            Layer base2 = loaded.Layers[0];
            Assert.Equal(1.3, base2.HeightInMeters);
            Assert.Equal(6, base2.SensorCount);
            Assert.Equal(157.5, base2.SensorLayout.Parameters["C"]);
            Assert.Equal(layer.SensorLayout.PlaneCoordinates, base2.SensorLayout.PlaneCoordinates);
            // Readings are compared by their text form.
            Assert.Equal(layer.Readings.Select(r => r.ToString()), base2.Readings.Select(r => r.ToString()));
            Assert.Equal(new[] { "bark.jpg" }, loaded.Images.GetFileNames());
            using (var image = new MemoryStream())
            {
                loaded.Images.GetFile("bark.jpg").CopyTo(image);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, image.ToArray());
            }
            // The recording is extracted under "recordings" with its own file name.
            Assert.True(File.Exists(Path.Combine(files.ExtractedFilesDir, "recordings", Path.GetFileName(recording))));

            // a recording locked elsewhere fails the save instead of being left out
            using (File.Open(recording, FileMode.Open, FileAccess.Read, FileShare.None))
                Assert.ThrowsAny<IOException>(() => project.Files.SaveTo(() => File.Create(archive)));
        }

        [Fact]
        public void SaveTimeReadsBackUnderAnotherCalendar()
        {
            // A UTC time with milliseconds, so the round trip must keep sub-second precision.
            var time = new DateTime(2024, 5, 6, 7, 8, 9, 123, DateTimeKind.Utc);
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // th-TH uses the Thai Buddhist calendar by default. ToString and TryParseDateTime
                // must not depend on the current culture, and the time must come back to the tick.
                CultureInfo.CurrentCulture = new CultureInfo("th-TH");
                Assert.Equal(time, ProjectUtils.TryParseDateTime(ProjectUtils.ToString(time)));
            }
            finally { CultureInfo.CurrentCulture = culture; }
        }

        [Fact]
        public void ProjectFileWithoutProjectElementIsRejected()
        {
            var files = new ProjectFiles(TestProjects.NewTempDir(), cleanDirNow: true, androidContent: true);
            // The project.xml is written straight into the extraction folder, with a root element
            // but no project element.
            File.WriteAllText(Path.Combine(files.ExtractedFilesDir, "project.xml"), "<root><Other/></root>");

            Assert.ThrowsAny<Exception>(() => Project.LoadFrom(files));
        }

        [Fact]
        public void SensorCountIsEvenFrom6To32AndFixedOnceReadingsExist()
        {
            Layer layer = TestProjects.NewProject().AddLayer("L");
            // 7 is odd and 34 is above 32, so both are out of range.
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.SensorCount = 7);
            Assert.Throws<ArgumentOutOfRangeException>(() => layer.SensorCount = 34);
            layer.SensorCount = 6;
            // The layout follows the layer's sensor count.
            Assert.Equal(6, layer.SensorLayout.SensorCount);
            // Eight times on a six-sensor layer are rejected.
            Assert.Throws<ArgumentException>(() => layer.AddReading(TestProjects.Reading(1, 0, 300, 500, 610, 480, 290, 300, 300)));

            layer.AddReading(TestProjects.Reading(1, 0, 300, 500, 610, 480, 290));
            // a row where no sensor reads zero names no tapped sensor and is not kept
            layer.AddReading(TestProjects.Reading(0, 100, 300, 500, 610, 480, 290));

            Assert.Single(layer.Readings);
            // Once a reading exists, the sensor count is fixed.
            Assert.Throws<InvalidOperationException>(() => layer.SensorCount = 8);
        }

        [Fact]
        public void SensorInfoCountsTapsAndFlagsSpreadTimes()
        {
            Layer layer = TestProjects.NewProject().AddLayer("L");
            layer.SensorCount = 6;
            // Sensors 1, 2 and 3 are each tapped twice, and sensors 4 to 6 never.
            layer.AddReading(TestProjects.Reading(1, 0, 300, 500, 610, 480, 290));
            layer.AddReading(TestProjects.Reading(1, 0, 302, 498, 612, 481, 291));
            layer.AddReading(TestProjects.Reading(2, 300, 0, 400, 500, 600, 500));
            layer.AddReading(TestProjects.Reading(2, 300, 0, 400, 500, 600, 700));
            // a time within the invalid measurement limit (35 us) is left out of the spread
            layer.AddReading(TestProjects.Reading(3, 500, 400, 0, 300, 500, 33));
            layer.AddReading(TestProjects.Reading(3, 500, 400, 0, 300, 500, 610));

            // 35 is the invalid-measurement limit in microseconds.
            SensorInfo[] infos = layer.GetSensorInfo(35);

            Assert.Equal(new[] { 2, 2, 2, 0, 0, 0 }, infos.Select(i => i.NumTaps));
            // Sensor 1's two readings differ by at most 2 µs, far below 5 %.
            Assert.False(infos[0].HasTooHighDeviation(5));
            // 500 and 700 spread by 141, 23.6 % of their mean
            Assert.True(infos[1].HasTooHighDeviation(5));
            Assert.False(infos[1].HasTooHighDeviation(25));
            // Sensor 3's 33 is dropped and its other times match exactly, so there is no spread.
            Assert.False(infos[2].HasTooHighDeviation(5));
        }
    }
}
