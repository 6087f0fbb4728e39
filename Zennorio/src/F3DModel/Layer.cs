/*
 * Holds one measurement layer of a project: a name, a height, a sensor count, a sensor layout, the
 * time rows read from the sensors, and the names of serial-port recording files kept under a
 * recordings folder. Name, HeightInMeters and SensorCount, as well as changes to readings or
 * recordings, call the project's MarkAsChanged. AddReading appends a row only when the block's
 * status and row length fit the current sensor count. The sensor count may change only while no
 * readings exist. SaveToXElement and LoadFrom use the same element names from XmlKey, and
 * GetSensorInfo and Render2D compute their results from the stored rows.
 */
using Zennorio.SerialPort;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.F3DModel.Velocity;
using Zennorio.Taxonomy;
using Mechanical.Conditions;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;

namespace Zennorio.F3DModel
{
    public class Layer
    {
        private struct VelocityMeasurement
        {
            internal readonly int TappedSensor;
            internal readonly int OtherSensor;
            internal readonly TimeSpan Value;

            internal VelocityMeasurement(int tappedSensor, int otherSensor, TimeSpan value)
            {
                TappedSensor = tappedSensor;
                OtherSensor = otherSensor;
                Value = value;
            }
        }

        private const string RecordingsDirectoryName = "recordings";
        /// <summary>
        /// Starting sensor count of a new layer. It is even and lies within the 6 to 32 range that
        /// SensorCount enforces.
        /// </summary>
        internal const int DefaultSensorCount = 10;

        private readonly Project project;
        private readonly SensorLayout sensorLayout;
        private readonly List<F3DTimeRow> readings;
        private readonly ReadOnlyList.Base<F3DTimeRow> readOnlyReadings;
        private readonly List<string> serialPortRecordingFiles;

        private string name;
        private double heightInMeters;
        private int sensorCount = DefaultSensorCount;

        /// <summary>
        /// Name is assigned through its property so that the empty check runs. That setter calls
        /// project.MarkAsChanged, which is why project must be assigned first.
        /// </summary>
        private Layer(string name, SensorLayout sensorLayout, Project proj)
        {
            project = proj ?? throw new ArgumentNullException(nameof(proj));
            Name = name;
            this.sensorLayout = sensorLayout;
            readings = new List<F3DTimeRow>();
            // Readings hands out this wrapper, built once over the list, instead of the list
            // itself.
            readOnlyReadings = new ReadOnlyList.Wrapper<F3DTimeRow>(readings);
            serialPortRecordingFiles = new List<string>();
        }

        internal Layer(string name, Project proj)
            : this(name, new SensorLayout(proj), proj)
        { }

        public string Name
        {
            get { return name; }
            set
            {
                Ensure.That(value).NotNullOrEmpty();
                // The comparison is ordinal, so a change in letter case alone counts as a change
                // and marks the project.
                if (!string.Equals(name, value, StringComparison.Ordinal))
                {
                    name = value;
                    project.MarkAsChanged();
                }
            }
        }

        public double HeightInMeters
        {
            get { return heightInMeters; }
            set
            {
                Ensure.That(value).NonNegative().NotInfinityOrNaN();
                // An equal value skips MarkAsChanged, so assigning the current height again leaves
                // no unsaved change.
                if (heightInMeters != value)
                {
                    heightInMeters = value;
                    project.MarkAsChanged();
                }
            }
        }

        public SensorLayout SensorLayout
        {
            get { return sensorLayout; }
        }

        public ReadOnlyList.Base<F3DTimeRow> Readings
        {
            get { return readOnlyReadings; }
        }

        public int SensorCount
        {
            get { return sensorCount; }
            set
            {
                // Only even counts from 6 to 32 are accepted. For example, 8 and 32 pass, while 7,
                // 4 and 34 throw.
                if (value < 6 || value > 32 || (value % 2) != 0)
                {
                    throw new ArgumentOutOfRangeException()
                        .Store(nameof(value), value);
                }
                // AddReading requires every stored row to hold exactly SensorCount values, so the
                // count is frozen once any reading exists.
                if (Readings.Count != 0)
                {
                    throw new InvalidOperationException("May not change sensor count, while readings are present!")
                        .Store(nameof(value), value);
                }
                if (sensorCount != value)
                {
                    sensorCount = value;
                    // Keeps the layout's sensor count equal to the layer's.
                    SensorLayout.SensorCount = value;
                    project.MarkAsChanged();
                }
            }
        }

        public bool HasUntappedSensor
        {
            get
            {
                // Sensor IDs are 1-based. With SensorCount 6 and readings tapped only on sensors 1
                // to 5, ID 6 is missing and the result is true. With no readings, the result is
                // true for any count.
                var taps = new System.Collections.Generic.HashSet<int>();
                foreach (var reading in Readings)
                {
                    taps.Add(reading.TappedSensorID);
                }
                for (int i = 1; i <= SensorCount; i++)
                {
                    if (!taps.Contains(i))
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        public void AddReading(F3DBlock reading, bool force = false)
        {
            // Blocks with TappedOnly status are dropped even when force is set. Blocks with any
            // other status that is not Ok are stored only when force is true.
            if (reading.Status == F3DStatus.TappedOnly)
            {
                return;
            }

            if (reading.Status != F3DStatus.Ok && !force)
            {
                return;
            }

            if (reading.TimeRow.NullReference())
            {
                throw new ArgumentNullException().StoreFileLine();
            }

            // A row whose length differs from SensorCount is rejected. This keeps the rule that
            // the SensorCount setter depends on.
            if (reading.TimeRow.Count != SensorCount)
            {
                throw new ArgumentException("Sensor count does not match time row!")
                    .Store("SensorCount", SensorCount)
                    .Store("timeRow", reading.TimeRow);
            }

            // Only the block's time row is stored; its status is discarded.
            readings.Add(reading.TimeRow);
            project.MarkAsChanged();
        }

        public void ClearReadings()
        {
            if (readings.Count != 0)
            {
                readings.Clear();
                project.MarkAsChanged();
            }
        }

        /// <summary>
        /// One entry per sensor (index = sensor ID - 1): the readings in which it was tapped, and
        /// the largest relative spread (in percent) of the times the other sensors measured in
        /// them. Times of at most invalidMeasurementLimit microseconds are invalid measurements and
        /// are left out.
        /// </summary>
        public SensorInfo[] GetSensorInfo(int invalidMeasurementLimit)
        {
            var result = new SensorInfo[SensorCount];
            for (int id = 1; id <= SensorCount; id++)
            {
                // The lambda captures the loop variable id, but ToList runs the query at once, so
                // each sensor gets its own rows.
                var rows = readings.Where(r => r.TappedSensorID == id).ToList();
                double maxRelativeDeviation = 0;
                for (int j = 0; j < SensorCount; j++)
                {
                    // Index j is 0-based, while sensor IDs are 1-based. ToList again evaluates the
                    // query before j moves on.
                    var times = rows.Where(r => r[j].HasValue)
                        .Select(r => (double)F3DRawData.ToMicroseconds(r[j].Value))
                        .Where(t => t > invalidMeasurementLimit)
                        .ToList();
                    // A spread needs two values; the tapped sensor's own zeros are all invalid.
                    if (times.Count < 2)
                        continue;

                    double mean = times.Average();
                    // Sample standard deviation, divided by n - 1. For example, times of 100 and
                    // 110 µs give a mean of 105, squared deviations 25 + 25 = 50, stdDev about
                    // 7.07, and a spread of about 6.73 percent.
                    double stdDev = Math.Sqrt(times.Sum(t => (t - mean) * (t - mean)) / (times.Count - 1));
                    maxRelativeDeviation = Math.Max(maxRelativeDeviation, stdDev / mean * 100);
                }
                // A sensor that was never tapped gets a row count of 0 and a spread of 0.
                result[id - 1] = new SensorInfo(rows.Count, maxRelativeDeviation);
            }
            return result;
        }

        public Color32[,] Render2D(FlatTaxonomyNode treeSpecies, CancellationToken cancellationToken, IProgress<float> progress)
        {
            Ensure.That(treeSpecies).NotNull();
            // Only the species constant stored under key A is passed to the renderer, together
            // with the project's current options.
            if (!treeSpecies.Constants.ContainsKey("A"))
                throw new ArgumentException("'A' constant not found!").StoreFileLine();

            return Layer2DRenderer.Render(this, treeSpecies.Constants["A"], project.ProjectOptions, cancellationToken, progress);
        }

        public string GetNewRecordingFilePath()
        {
            // The path comes from BinarySerialLogFile.GetUnusedFilePath for the project's
            // recordings folder. Nothing is recorded on the layer until AddRecording is called
            // with it.
            return BinarySerialLogFile.GetUnusedFilePath(Path.Combine(project.Files.ExtractedFilesDir, RecordingsDirectoryName));
        }
        public void AddRecording(string logFilePath)
        {
            // A missing file is ignored without error. Only the file name is kept, and
            // OnDeletingLayer later resolves that name against the recordings folder.
            if (!File.Exists(logFilePath))
            {
                return;
            }
            serialPortRecordingFiles.Add(Path.GetFileName(logFilePath));
            project.MarkAsChanged();
        }

        /// <summary>
        /// Project.RemoveLayer calls this before removing the layer from its list. It deletes the
        /// layer's recording files from disk but does not call MarkAsChanged itself.
        /// </summary>
        internal void OnDeletingLayer()
        {
            var recordingsDir = Path.Combine(project.Files.ExtractedFilesDir, RecordingsDirectoryName);
            foreach (string path in serialPortRecordingFiles)
            {
                var filePath = Path.Combine(recordingsDir, path);
                // Stored names come from the saved XML. A name such as ..\x that resolves outside
                // the recordings folder is skipped rather than deleted.
                if (!IsInsideDirectory(recordingsDir, filePath))
                    continue;

                File.Delete(filePath);
            }
        }

        private static bool IsInsideDirectory(string baseDir, string filePath)
        {
            // The trailing separator is trimmed and then one is added back, so a sibling folder
            // such as recordings2 does not pass the prefix test for recordings.
            var fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(fullBase, StringComparison.Ordinal);
        }

        public XElement SaveToXElement(string name)
        {
            var xElement = new XElement(name,
                new XElement(XmlKey.Name, Name),
                XElementHelper.Write(new XElement(XmlKey.HeightInMeters), HeightInMeters),
                XElementHelper.Write(new XElement(XmlKey.SensorCount), SensorCount),
                SensorLayout.SaveToXElement(XmlKey.SensorLayout));

            // Each reading becomes one Reading element holding one Value per sensor: the TimeSpan
            // ticks, or empty text for a missing time. LoadFrom reads empty text back as null.
            var xReadings = new XElement(XmlKey.Readings);
            foreach (var timeRow in Readings)
            {
                var xReading = new XElement(XmlKey.Reading);
                for (int i = 0; i < timeRow.Count; i++)
                {
                    var xValue = new XElement(XmlKey.Value);
                    if (timeRow[i].HasValue)
                    {
                        XElementHelper.Write(xValue, timeRow[i].Value.Ticks);
                    }
                    else
                    {
                        xValue.Value = string.Empty;
                    }
                    xReading.Add(xValue);
                }
                xReadings.Add(xReading);
            }
            xElement.Add(xReadings);


            // Recording names are stored in one text element, one name per line. The element is
            // written only when at least one name exists.
            if (serialPortRecordingFiles.Count > 0)
            {
                var sb = new StringBuilder();
                for (int i = 0; i < serialPortRecordingFiles.Count; i++)
                {
                    if (i != 0)
                        sb.AppendLine();

                    sb.Append(serialPortRecordingFiles[i]);
                }

                var xRecordings = new XElement(XmlKey.Recordings, sb.ToString());

                xElement.Add(xRecordings);
            }

            return xElement;
        }
        public static Layer LoadFrom(XElement element, Project proj)
        {
            string name = XElementHelper.ReadString(element, XmlKey.Name);
            double heightInMeters = XElementHelper.ReadDouble(element, XmlKey.HeightInMeters);
            int sensorCount = XElementHelper.ReadInt32(element, XmlKey.SensorCount);
            var sensorLayout = Zennorio.F3DModel.SensorLayout.LoadFrom(XElementHelper.FindFirst(element, XmlKey.SensorLayout), proj);
            // The layer is built with its loaded layout. The property setters below call
            // MarkAsChanged, and Project.LoadFrom clears that flag after all layers are loaded.
            var layer = new Layer(name, sensorLayout, proj);
            layer.HeightInMeters = heightInMeters;
            // SensorCount is set while the readings list is still empty, as its setter requires.
            // The setter also checks that the value is even and between 6 and 32.
            layer.SensorCount = sensorCount;
            // One list is reused for every row and cleared at the start of each Reading element.
            List<TimeSpan?> timeRow = new List<TimeSpan?>();
            foreach (var xReading in XElementHelper.FindAll(element, XmlKey.Readings, XmlKey.Reading))
            {
                timeRow.Clear();
                foreach (var xValue in xReading.Elements())
                {
                    if (string.IsNullOrEmpty(xValue.Value))
                    {
                        timeRow.Add(null);
                    }
                    else
                    {
                        timeRow.Add(new TimeSpan(XElementHelper.ReadInt64(xValue)));
                    }
                }
                if (timeRow.Count == 0)
                    throw new Exception("No time values in time row!");

                var timeRowObject = new F3DTimeRow(timeRow, sensorCount);
                // Rows are added to the field directly, so AddReading's status and length checks
                // and its MarkAsChanged call are skipped.
                layer.readings.Add(timeRowObject);
            }


            var xRecordingsRoot = XElementHelper.FindFirst(element, XmlKey.Recordings);
            var recordingsText = xRecordingsRoot == null ? null : xRecordingsRoot.Value;
            if (!string.IsNullOrEmpty(recordingsText))
            {
                using (var sr = new StringReader(recordingsText))
                {
                    string str;
                    // Reading stops at the first empty line, so any names after a blank line are
                    // not loaded.
                    while (!string.IsNullOrEmpty(str = sr.ReadLine()))
                    {
                        layer.serialPortRecordingFiles.Add(str);
                    }
                }
            }

            return layer;
        }

        /// <summary>
        /// Neither saved nor loaded by this class. Project.CreateShallowCopy carries it over to the
        /// copied layers.
        /// </summary>
        public XElement LayerContentRoot { get; set; }

        /// <summary>
        /// LoadFrom looks elements up by these same strings, so renaming any of them stops saved
        /// layers from loading their values.
        /// </summary>
        private static class XmlKey
        {
            internal const string Name = "Name";
            internal const string HeightInMeters = "HeightInMeters";
            internal const string SensorLayout = "SensorLayout";
            internal const string Readings = "Readings";
            internal const string Value = "Value";
            internal const string Reading = "Reading";
            internal const string SensorCount = "SensorCount";
            internal const string Recordings = "Recordings";
        }
    }
}
