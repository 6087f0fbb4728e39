/*
 * Keeps the app's global editing state: the open project, its file name, the selected layer and
 * whether that layer's geometry is being edited. The Android activities read this state, and
 * StartActivityForState uses it to pick which screen to show. A project is opened by
 * LoadOrCreateProject, which extracts it to internal storage and then runs an F3D export/import
 * round trip on it. BeginSaveProject queues the writing of project.xml and the project file on
 * ProjectSaveQueueService. Application settings are loaded lazily on first access and written back
 * after changes.
 */
using Zennorio.Common;
using Zennorio.F3DModel;
using Zennorio.Taxonomy;
using Zennorio.Translation;
using Mechanical.Collections;
using Mechanical.Core;
using Mechanical.MVVM;
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Android.Content;
using System.Threading;
using F3droid.F3dFormat;
using Mechanical.Conditions;

namespace F3droid
{
    public static class AppModel
    {
        /// <summary>
        /// The file name of the open project and where it is stored. An empty or null PathOrUri
        /// means the project has not been written to shared storage yet.
        /// </summary>
        public class NameInfo
        {
            internal NameInfo(string pathUri, string nameAndExt)
            {
                if (string.IsNullOrWhiteSpace(nameAndExt))
                    throw new ArgumentException("Invalid name and extension!");

                PathOrUri = pathUri;
                WithExt = nameAndExt;
                // Path.GetFileNameWithoutExtension keeps everything before the last dot, so "Oak
                // 12.f3dx" gives "Oak 12".
                WithoutExt = Path.GetFileNameWithoutExtension(nameAndExt);
            }

            /// <summary>
            /// Settable so that the first save can store the location it created.
            /// </summary>
            public string PathOrUri { get; internal set; }
            public string WithoutExt { get; }
            public string WithExt { get; }
        }

        static Project _currentProject = null;
        static NameInfo _projectName = null;
        static Layer _currentLayer = null;
        static bool _isEditingGeometry = false;
        static Application GeneralAppSettings;

        public static Project CurrentProject
        {
            get { return _currentProject; }
            set
        {
            // Assigning the same project again returns here and keeps the current name and layer.
            if (_currentProject == value)
                return;

            // Any real change clears the name and the layer. Callers must therefore assign
            // ProjectName after assigning the project, as LoadOrCreateProject does.
            if (value.NullReference())
            {
                _currentProject = null;
                _projectName = null;
                    _currentLayer = null;
            }
            else
            {
                _currentProject = value;
                _projectName = null;
                    _currentLayer = null;
                }
            }
        }
        public static NameInfo ProjectName
        {
            // _projectName may still hold a value after the project is cleared, so the getter
            // hides it whenever no project is open.
            get { return (CurrentProject.NotNullReference()) ? _projectName : null; }
            private set { _projectName = value; }
        }
        /// <summary>
        /// Every read checks that the stored layer still belongs to the project. A layer removed
        /// from project.Layers is dropped through the setter, which also ends geometry editing.
        /// </summary>
        public static Layer CurrentLayer
        {
            get
            {
                Project project = CurrentProject;

            if (project.NullReference())
                return null;

                if (_currentLayer.NotNullReference() && !project.Layers.Contains(_currentLayer))
                {
                    CurrentLayer = null;
                }

              return _currentLayer;
            }
            set
            {
                // Reassigning the same layer returns before the editing flag is reset, so editing
                // continues.
                if (_currentLayer == value)
                    return;

                // A change of layer always ends geometry editing, including a change to null.
                _isEditingGeometry = false;

                if (value.NullReference())
                {
                    _currentLayer = null;
                    return;
                }

                Project project = CurrentProject;

                if (project.NullReference())
                    throw new InvalidOperationException("A project must be selected first!").StoreFileLine();

                if (!project.Layers.Contains(value))
                    throw new ArgumentException($"'{nameof(value)}' not in '{nameof(project.Layers)}'!").StoreFileLine();

                _currentLayer = value;
            }
        }
        public static bool IsEditingGeometry
        {
            // The flag only counts while a layer is selected. A value left over from a cleared
            // project is hidden here, and it is reset once a new layer is set.
            get { return (CurrentLayer.NotNullReference()) ? _isEditingGeometry : false; }
            set
            {
                // With no layer selected the assignment is ignored.
                if (CurrentLayer.NotNullReference())
                    _isEditingGeometry = value;
            }
        }

        /// <summary>
        /// Picks the screen from the state, from least to most specific: no project or name leads
        /// to the main screen, then the project screen, then the layer screen, then the geometry
        /// editor.
        /// </summary>
        public static void StartActivityForState()
        {
            Ensure.That(ZennorioApp.CurrentActivity).NotNull();
            Type activityType;

            if (CurrentProject.NullReference() || ProjectName.NullReference())
            {
                // The channel mixer and diagnostics screens return to settings rather than the
                // main screen when no project is open.
                if (ZennorioApp.CurrentActivity is ChannelMixerActivity || ZennorioApp.CurrentActivity is DiagnosticsActivity)
                    activityType = typeof(SettingsActivity);
                else
                    activityType = typeof(MainActivity);
            }
            else if (CurrentLayer.NullReference())
            {
                activityType = typeof(ProjectActivity);
            }
            else if (IsEditingGeometry == false)
            {
                activityType = typeof(LayerActivity);
            }
            else
            {
                activityType = typeof(LayerGeometryActivity);
            }

            Intent intent = new Intent(ZennorioApp.CurrentActivity, activityType);
            // ClearTop brings an existing instance of the target activity to the front and closes
            // the activities above it, so repeated navigation does not pile up copies.
            intent.SetFlags(ActivityFlags.ClearTop);

            UI.InvokeAsync(() => ZennorioApp.CurrentActivity.StartActivity(intent));
        }

        //If set to false indefinitely, user will lose all unsaved changes
        static readonly object savingEnabledLock = new object();
        static bool savingEnabled = true;
        public static bool SavingEnabled
        {
            get { lock (savingEnabledLock) { return savingEnabled; } }
            set { lock (savingEnabledLock) { savingEnabled = value; } }
        }

        /// <summary>
        /// Any error from showing the toast is logged and swallowed, so the failure report cannot
        /// itself throw.
        /// </summary>
        internal static void ShowProjectSaveFailedToast()
        {
            try { AndroidGUI.ShowShortToast(GeneralSettings.Translator.GetText("Common", "ProjectSaveFailed")); }
            catch (Exception ex) { Log.Error("Failed to show toast!", ex); }
        }
        /// <summary>
        /// The caller's file, member and line are forwarded to the queue service along with the
        /// save work.
        /// </summary>
        public static void BeginSaveProject([CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
        {
            bool hasUnsavedChanges = CurrentProject?.HasUnsavedChanges ?? false;
            // A null project gives false for both flags, so the guard below also covers "no
            // project". A project without a tree species node is never saved.
            bool isCurrentProjectFromTaxonomy = CurrentProject?.TreeSpeciesNode.NotNullReference() ?? false;

            if (!SavingEnabled || !hasUnsavedChanges || !isCurrentProjectFromTaxonomy)
                return;

            // The queued callback receives a project and name to write. A failure at any step is
            // logged and reported by toast, and the exception goes no further.
            ProjectSaveQueueService.Schedule(
                (projectCopy, projName) =>
                {
                    try
                    {
                        XElement xml = projectCopy.SaveToXElement();

                        // project.xml is written into the extraction directory before the archive
                        // is built from that directory.
                        if (!projectCopy.Files.WriteProjectXml(xml))
                            throw new IOException("Failed to save \"project.xml\" to disk!");

                        if (!projectCopy.Files.SaveTo(
                                () =>
                                {
                                    // The first save creates a new file in the project directory
                                    // and stores its URI in the name info. Later saves reopen that
                                    // URI and truncate it.
                                    if (string.IsNullOrEmpty(projName.PathOrUri))
                                    {
                                        Stream stream = AppStorage.LegacyOrSAF.CreateProjectDirectoryFileStream(projName.WithExt, "application/octet-stream", out string uri);
                                        projName.PathOrUri = uri;
                                        return stream;
                                    }
                                    else
                                    {
                                        return AppStorage.LegacyOrSAF.OpenTruncateProjectFile(projName.PathOrUri);
                                    }
                                }))
                        {
                            throw new IOException("Failed to update project F3DX file due to health check!");
                        }

                        AppStorage.LegacyOrSAF.UpdateMTP(projName.PathOrUri);
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Failed to save project!", ex);
                        ShowProjectSaveFailedToast();
                    }
                },
                true, file, member, line);
        }

        /// <summary>
        /// The time of the last saved round-trip error report, used to send at most one report per
        /// 24 hours.
        /// </summary>
        static DateTime? lastF3dTestErrorReportSendTime = null;

        public static bool LoadOrCreateProject(string pathOrUri, string nameAndExt, out bool projectLoadNotSupported)
        {
            // An empty path means a new project. The name is still needed to name the extraction
            // directory.
            bool createNew = string.IsNullOrEmpty(pathOrUri);

            if (string.IsNullOrEmpty(nameAndExt))
                throw new ArgumentException("Invalid project file name!").Store(nameof(nameAndExt), nameAndExt);

            projectLoadNotSupported = false;

            try
            {
                // Opening a project while another is open ends up in the catch below and returns
                // false.
                if (CurrentProject.NotNullReference())
                    throw new InvalidProgramException("There is already a project loaded!");

                // The extraction directory is named after the file name without its extension, so
                // "Oak.f3dx" and "Oak.xyz" share a directory.
                string extractionDirPath = AppStorage.InternalStorage.GetExtractionDirPath(Path.GetFileNameWithoutExtension(nameAndExt));
                Directory.CreateDirectory(extractionDirPath);
                var files = new ProjectFiles(extractionDirPath, true, true);

                if (!createNew)
                    files.ExtractFrom(AppStorage.LegacyOrSAF.OpenReadFile(pathOrUri, out _), false);

                var project = createNew ? Project.CreateNew(files) : Project.LoadFrom(files);

                CurrentProject = project;
                // Assigned after CurrentProject because that setter clears the name.
                ProjectName = new NameInfo(pathOrUri, nameAndExt);

                if (CurrentProject.TreeSpeciesNode.NotNullReference())
                {
                    GeneralSettings.TaxonomyRecentList.Add(CurrentProject.TreeSpeciesNode);
                    // Species projects are added to the taxonomy recent list, and the settings are
                    // saved at once to keep that list.
                    SaveAppSettings();
                }

                foreach (Layer layer in project.Layers)
                    layer.SensorLayout.FixInvalidParameters();

                // The round trip runs for every successful load or creation. Its failures never
                // reach this method.
                PerformF3dExportImportTest(project);

                return true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to load project!", ex);
                AndroidGUI.ShowShortToast(GeneralSettings.Translator.GetText("Common", "ProjectLoadFailed"));
                return false;
            }
        }

        /// <summary>
        /// Exports a shallow copy to a fixed temporary file and imports it again into a fresh
        /// directory. A null result not marked as unsupported counts as a failure. Failures are
        /// only logged and reported, at most once per 24 hours.
        /// </summary>
        static void PerformF3dExportImportTest(Project project)
        {
            string tempFilePath = null;
            string tempDirPath = null;

            try
            {
                tempFilePath = Path.Combine(path1: AndroidStorage.InternalFilePath, path2: "f3d_test.f3d");
                // Guid format "N" gives 32 hex digits without hyphens, so each run gets its own
                // extraction directory.
                tempDirPath = AppStorage.InternalStorage.GetExtractionDirPath("f3dtest_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDirPath);

                ExportF3d(project.CreateShallowCopy(), filePath: tempFilePath);
                Project reimportedProject = ImportF3d(filePath: tempFilePath, extractionDirPath: tempDirPath, out bool notSupported);

                if (reimportedProject.NullReference() && !notSupported)
                    throw new Exception("F3D import failed, with unknown cause!");
            }
            catch (Exception ex)
            {
                try
                {
                    // The throttle check comes before logging, so failures inside the 24-hour
                    // window are not logged either.
                    if (!CanSendF3dTestErrorReport())
                        return;

                    Log.Error("F3d export/import test failed!", ex);

                    F3droidErrorReport errReport = F3droidErrorReport.FromException(ex, false);
                    errReport.GuiState = "no gui (f3d export/import test error)";

                    if (CurrentProject.NotNullReference())
                    {
                        errReport.AddCurrentProjectArchive();
                        errReport.AddCurrentProjectXml();
                    }

                    errReport.TrySave();
                    // The time is recorded only after the report has been built and TrySave has
                    // been called. An exception before this point leaves the throttle open.
                    lastF3dTestErrorReportSendTime = DateTime.UtcNow;
                }
                catch { }
            }
            finally
            {
                // Each cleanup step has its own try, so a failure to delete the file does not
                // prevent deleting the directory.
                try
                {
                    if (!string.IsNullOrEmpty(tempFilePath))
                        File.Delete(tempFilePath);
                }
                catch { }

                try
                {
                    if (!string.IsNullOrEmpty(tempDirPath))
                        Directory.Delete(tempDirPath, true);
                }
                catch { }
            }
        }

        static bool CanSendF3dTestErrorReport()
        {
            DateTime utcNow = DateTime.UtcNow;
            // The interval must be strictly longer than 24 hours. A report at 10:00 UTC allows the
            // next at 10:00:01 the following day, not at exactly 10:00.
            return !lastF3dTestErrorReportSendTime.HasValue || ((utcNow - lastF3dTestErrorReportSendTime.Value) > TimeSpan.FromHours(24));
        }

        static void ExportF3d(Project project, string filePath)
        {
            // The archive is built in memory first, so the file is created only after
            // serialization succeeds. File.Create then overwrites any earlier test file.
            using (var stream = new MemoryStream())
            {
                F3dSerializer.SaveZip(project, GeneralSettings.Translator.CurrentLanguage, stream, Xamarin.Essentials.AppInfo.Version.ToString());
                stream.Position = 0;

                using (var fs = File.Create(filePath))
                    stream.CopyTo(fs);
            }
        }

        /// <summary>
        /// Only NotSupportedException is turned into a null result with notSupported set. Every
        /// other exception goes to the caller.
        /// </summary>
        public static Project ImportF3d(string filePath, string extractionDirPath, out bool notSupported)
        {
            try
            {
                var project = F3dSerializer.LoadFrom(filePath, extractionDirPath,
                    (speciesName) => FindTreeSpecies(speciesName),
                    (imagePath) => NativeBitmap.FixImageOrientationAndSize(imagePath));

                notSupported = false;
                return project;
            }
            catch (NotSupportedException)
            {
                notSupported = true;
                return null;
            }
        }

        /// <summary>
        /// Loads the embedded taxonomy on first use. It then walks every node and keeps the first
        /// one whose Latin name matches exactly, with case counting. Returns null when nothing
        /// matches.
        /// </summary>
        static FlatTaxonomyNode FindTreeSpecies(string speciesName)
        {
            if (!EmbeddedTaxonomy.IsLoaded)
                EmbeddedTaxonomy.Load();

            SlimTaxonomyNode hit = null;

            EmbeddedTaxonomy.Database.ForEachNode((node, depth) =>
            {
                if (hit.NullReference() && string.Equals(node.Latin, speciesName, StringComparison.Ordinal))
                    hit = node;
            });

            return hit.NullReference() ? null : new FlatTaxonomyNode(hit, EmbeddedTaxonomy.Database);
        }

        public static Application GeneralSettings
        {
            get
            {
                // Lazy load. If loading fails before any Application is created, this stays null
                // and the next access tries again.
                if (GeneralAppSettings.NullReference())
                    LoadAppSettings();

                return GeneralAppSettings;
            }
        }
        static int appSettingsLoaded = 0;
        /// <summary>
        /// CompareExchange with 0 and 0 never changes the field. It serves here as an atomic read
        /// that returns the current value.
        /// </summary>
        public static bool TriedLoadingAppSettingsAtLeastOnce => Interlocked.CompareExchange(ref appSettingsLoaded, 0, 0) != 0;

        public static void SaveAppSettings()
        {
            try
            {
                if (GeneralSettings.NullReference())
                    return;

                // FileMode.Create truncates the existing settings file before writing.
                using (var fileStream = new FileStream(AppStorage.InternalStorage.AppSettingsFilePath, FileMode.Create, FileAccess.Write))
                    GeneralSettings.Save(fileStream);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to save application settings!", ex);
                AndroidGUI.ShowShortToast(GeneralSettings.Translator.GetText("Common", "ApplicationSaveFailed"));
            }
        }
        public static void LoadAppSettings()
        {
            ITranslator translatorCopy = null;

            try
            {
                // Marked before anything can fail, so a failed attempt still counts as tried.
                Interlocked.Exchange(ref appSettingsLoaded, 1);

                ITranslator translator = translatorCopy = EmbeddedTranslations.Load();
                // Assigned before the file is read, so the property read on the next line does not
                // start another load.
                GeneralAppSettings = new Application(translator);

                if (File.Exists(AppStorage.InternalStorage.AppSettingsFilePath))
                {
                    using (var fs = new FileStream(AppStorage.InternalStorage.AppSettingsFilePath, FileMode.Open, FileAccess.Read))
                        GeneralSettings.Load(fs);
                }
        }
        catch (Exception ex)
        {
            Log.Error("Failed to load application settings!", ex);
                AndroidGUI.ShowShortToast(GeneralAppSettings.NotNullReference() ? GeneralAppSettings.Translator.GetText("Common", "ApplicationLoadFailed") : "Failed to load application settings!");

                // When the translations loaded but the settings file failed, the settings are
                // reset to defaults and saved. This overwrites the unreadable file. Errors from
                // that write are ignored.
                if (translatorCopy.NotNullReference())
                {
                    GeneralAppSettings = new Application(translatorCopy);
                    try
                    {
                        using (var fileStream = new FileStream(AppStorage.InternalStorage.AppSettingsFilePath, FileMode.Create, FileAccess.Write))
                            GeneralSettings.Save(fileStream);
                    }
                    catch { }
                }
            }
        }

        public static void SaveDemoProject()
        {
            // An existing demo file is left as it is, even if the user has changed it.
            if (AppStorage.LegacyOrSAF.ProjectDirectoryFileExists("demo.f3dx"))
                return;

            string demoF3dxUriStr;
            // Copies the embedded resource into the project directory and then passes the new URI
            // to UpdateMTP.
            using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream("F3droid.demo.f3dx"))
            using (Stream output = AppStorage.LegacyOrSAF.CreateProjectDirectoryFileStream("demo.f3dx", "application/octet-stream", out demoF3dxUriStr))
                input.CopyTo(output);

            AppStorage.LegacyOrSAF.UpdateMTP(demoF3dxUriStr);
        }
    }
}
