/*
 * Root of the project model. It owns the ordered list of layers, an image container, the selected
 * species node, a creation date, two optional GPS positions and an options object, and its files
 * live in the extracted directory of a ProjectFiles. Changes go through MarkAsChanged, which sets
 * HasUnsavedChanges under a lock that also guards the GPS fields, and ClearHasUnsavedChangesFlag
 * resets the flag. SaveToXElement builds the project XML from the layers, species, date and GPS
 * state. LoadFrom rebuilds a project from that XML and clears the flag at the end, and
 * CreateShallowCopy chains the two.
 */
using Zennorio.F3DModel.Velocity;
using Zennorio.Taxonomy;
using Mechanical.Conditions;
using Mechanical.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using ReadOnlyList = Mechanical.Collections.ReadOnlyList;

namespace Zennorio.F3DModel
{
    public class Project
    {
        private readonly List<Layer> layers;
        private readonly ReadOnlyList.Wrapper<Layer> readOnlyLayers;

        private FlatTaxonomyNode selectedSpeciesNode;
        private readonly object archiveLock = new object();

        private GpsCoordinate? _androidGpsLocation;
        private GpsCoordinate? _batteryBoxGpsLocation;

        private ProjectOptions _projectOptions = ProjectOptions.Default;

        private Project(ProjectFiles projectFiles)
        {
            layers = new List<Layer>();
            readOnlyLayers = new ReadOnlyList.Wrapper<Layer>(layers);

            Files = projectFiles ?? throw new ArgumentNullException(nameof(projectFiles));
            // The image container gets this project, so its writes set the same unsaved-changes
            // flag.
            Images = new ImageContainer(this);

            // A new project starts clean. CreateNew sets CreationDate through a plain
            // auto-property, so that does not mark it changed.
            HasUnsavedChanges = false;
        }

        public static Project CreateNew(ProjectFiles projectZip)
            => new Project(projectZip) { CreationDate = DateTime.UtcNow };

        public static Project LoadFrom(ProjectFiles projectFiles)
        {
            XElement xProjectRoot;
            // The file is opened read-only with FileShare.ReadWrite, so loading still works while
            // another handle has project.xml open for writing.
            using (var projectFile = new FileStream(Path.Combine(projectFiles.ExtractedFilesDir, "project.xml"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                xProjectRoot = XElementHelper.LoadProject(projectFile);
            }

            return LoadFrom(xProjectRoot, projectFiles);
        }

        public ProjectFiles Files { get; }

        public DateTime CreationDate { get; set; }

        public FlatTaxonomyNode TreeSpeciesNode
        {
            get { return selectedSpeciesNode; }
            set
            {
                // Nodes are compared by reference, so assigning a different but equal node still
                // marks the project changed.
                if (!ReferenceEquals(selectedSpeciesNode, value))
                {
                    selectedSpeciesNode = value;
                    MarkAsChanged();
                }
            }
        }

        public ReadOnlyList.Base<Layer> Layers
        {
            get { return readOnlyLayers; }
        }

        public ImageContainer Images { get; }

        public bool HasUnsavedChanges { get; private set; }

        public Layer AddLayer(string layerName)
        {
            var item = new Layer(layerName, this);
            layers.Add(item);
            MarkAsChanged();
            return item;
        }

        public void RemoveLayer(Layer layer)
        {
            // A layer that is not in this project throws KeyNotFoundException before any file is
            // deleted.
            Ensure.That(layer).NotNull();
            int index = layers.IndexOf(layer);
            if (index == -1)
            {
                throw new KeyNotFoundException().Store("layerName", layer.Name);
            }
            // The recording files are deleted before removal, so they are gone from disk even if
            // the project is never saved afterwards.
            layer.OnDeletingLayer();
            layers.RemoveAt(index);
            MarkAsChanged();
        }

        public void MarkAsChanged()
        {
            // Takes archiveLock, the same lock the GPS setters already hold when they call this.
            // C# locks are reentrant, so that nested call does not block.
            lock (archiveLock)
            {
                HasUnsavedChanges = true;
            }
        }

        public void ClearHasUnsavedChangesFlag()
        {
            lock (archiveLock)
            {
                HasUnsavedChanges = false;
            }
        }
        public GpsCoordinate? GpsLocation_Android
        {
            get
            {
                lock (archiveLock)
                {
                    return _androidGpsLocation;
                }
            }
            set
            {
                lock (archiveLock)
                {
                    // Nullable comparison: null against null counts as equal, while null against a
                    // value counts as a change.
                    if (_androidGpsLocation != value)
                    {
                        _androidGpsLocation = value;
                        MarkAsChanged();
                    }
                }
            }
        }

        public GpsCoordinate? GpsLocation_BatteryBox
        {
            get
            {
                lock (archiveLock)
                {
                    return _batteryBoxGpsLocation;
                }
            }
            set
            {
                lock (archiveLock)
                {
                    if (_batteryBoxGpsLocation != value)
                    {
                        _batteryBoxGpsLocation = value;
                        MarkAsChanged();
                    }
                }
            }
        }

        public ProjectOptions ProjectOptions
        {
            // CompareExchange with null as both the new value and the comparand writes only when
            // the field is already null, so it acts as an atomic read. The setter below never
            // stores null.
            get { return System.Threading.Interlocked.CompareExchange(ref _projectOptions, null, null); }
            set { System.Threading.Interlocked.Exchange(ref _projectOptions, value ?? throw new ArgumentNullException(nameof(value))); }
        }

        public XElement SaveToXElement()
        {
            var elements = new List<XElement>();
            // When no species is selected, an empty TreeSpecies element is still written.
            if (TreeSpeciesNode != null)
                elements.Add(TreeSpeciesNode.SaveToXElement(XmlKey.TreeSpecies));
            else
                elements.Add(new XElement(XmlKey.TreeSpecies, string.Empty));
            {
                var xLayers = new XElement(XmlKey.Layers);
                foreach (var layer in Layers)
                {
                    xLayers.Add(layer.SaveToXElement(XmlKey.Layer));
                }
                elements.Add(xLayers);
            }

            // A zero-tick date means the date was never set. It is filled with the current UTC
            // time, so saving can change CreationDate without marking the project changed.
            if (CreationDate.Ticks == 0)
                CreationDate = DateTime.UtcNow;

            elements.Add(XElementHelper.Write(new XElement(XmlKey.CreationDate), CreationDate));
            // Latitude and longitude are written as a pair, and only when the location has a
            // value. ReadLatLong needs both elements to restore it.
            AddLatLong(elements, GpsLocation_Android, XmlKey.GpsLocation_Android_Latitude, XmlKey.GpsLocation_Android_Longitude);
            AddLatLong(elements, GpsLocation_BatteryBox, XmlKey.GpsLocation_BatteryBox_Latitude, XmlKey.GpsLocation_BatteryBox_Longitude);


            return XElementHelper.ToProjectRoot(elements.ToArray());
        }

        private static void AddLatLong(List<XElement> list, GpsCoordinate? location, string latKey, string longKey)
        {
            if (!location.HasValue)
            {
                return;
            }

            list.Add(XElementHelper.Write(new XElement(latKey), location.Value.Latitude));
            list.Add(XElementHelper.Write(new XElement(longKey), location.Value.Longitude));
        }

        public static Project LoadFrom(XElement element, ProjectFiles files)
        {
            // CreateNew sets CreationDate to the current time. It is overwritten below when the
            // XML holds a date.
            Project project = CreateNew(files);
            {
                var xTreeSpecies = XElementHelper.FindFirst(element, XmlKey.TreeSpecies);
                if (xTreeSpecies == null)
                {
                    project.TreeSpeciesNode = null;
                }
                else
                {
                    project.TreeSpeciesNode = FlatTaxonomyNode.LoadFrom(xTreeSpecies);
                }
                foreach (var xLayer in XElementHelper.FindAll(element, XmlKey.Layers, XmlKey.Layer))
                {
                    var layer = Layer.LoadFrom(xLayer, project);
                    // Loaded layers go straight into the field. AddLayer would only build a new
                    // empty layer from a name.
                    project.layers.Add(layer);
                }
                var xCreationDate = XElementHelper.FindFirst(element, XmlKey.CreationDate);
                // A project without a CreationDate element gets the time it was loaded.
                project.CreationDate = xCreationDate == null ? DateTime.UtcNow : XElementHelper.ReadDateTime(xCreationDate);

                project.GpsLocation_Android = ReadLatLong(element, XmlKey.GpsLocation_Android_Latitude, XmlKey.GpsLocation_Android_Longitude);
                project.GpsLocation_BatteryBox = ReadLatLong(element, XmlKey.GpsLocation_BatteryBox_Latitude, XmlKey.GpsLocation_BatteryBox_Longitude);
            }

            // The setters used above, such as TreeSpeciesNode, the GPS properties and each layer's
            // properties, set the flag. It is cleared last so a freshly loaded project counts as
            // unchanged.
            project.HasUnsavedChanges = false;

            return project;
        }

        private static GpsCoordinate? ReadLatLong(XElement element, string latKey, string longKey)
        {
            var xElementLat = XElementHelper.FindFirst(element, latKey);
            var xElementLong = XElementHelper.FindFirst(element, longKey);
            // If either coordinate element is missing, the location is treated as unset.
            if (xElementLat == null || xElementLong == null)
            {
                return null;
            }

            return new GpsCoordinate(XElementHelper.ReadDouble(xElementLat), XElementHelper.ReadDouble(xElementLong));
        }

        public XElement LastXmlRoot { get; set; }

        public Project CreateShallowCopy()
        {
            // create non-destructive copy
            var project = LoadFrom(SaveToXElement()?.Element("Project"), Files);
            // The copy is rebuilt through a save and a load, so it gets new layer, species and
            // image objects but the same Files. ProjectOptions is not part of that XML, so the
            // copy starts with the default options, and the XML roots are copied across by
            // reference.
            project.LastXmlRoot = LastXmlRoot;
            // Layers are matched by index, because saving and loading keep their order.
            for (int i = 0; i < project.Layers.Count; i++)
            {
                project.Layers[i].LayerContentRoot = Layers[i].LayerContentRoot;
            }
            return project;
        }

        /// <summary>
        /// LoadFrom and ReadLatLong look elements up by these same strings, so renaming any of them
        /// stops saved projects from loading those values.
        /// </summary>
        internal static class XmlKey
        {
            internal const string TreeSpecies = "TreeSpecies";
            internal const string Layers = "Layers";
            internal const string Layer = "Layer";
            internal const string CreationDate = "CreationDate";
            internal const string GpsLocation_Android_Latitude = "LocationLatitude";
            internal const string GpsLocation_Android_Longitude = "LocationLongitude";
            internal const string GpsLocation_BatteryBox_Latitude = "BatteryBoxLocationLatitude";
            internal const string GpsLocation_BatteryBox_Longitude = "BatteryBoxLocationLongitude";
        }
    }
}
