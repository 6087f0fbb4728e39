using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Widget;
using Zennorio.Common;
using Zennorio.Common.Bootstrap;
using Zennorio.Translation;
using Mechanical.Core;

namespace F3droid
{
    /// <summary>
    /// The launcher and the screen without a project: lists the project files, opens, creates and
    /// deletes them, and runs the startup work that no other screen starts.
    /// </summary>
    [Activity(Label = "F3droid", MainLauncher = true)]
    public class MainActivity : ZennorioActivity
    {
        /// <summary>
        /// Also in ProjectSaveQueueService: set on the intent of the save notification.
        /// </summary>
        private const string SERVICE_STARTED_KEY = "has_service_been_started";

        /// <summary>
        /// The application context of the process that has run StartUp; one per process.
        /// </summary>
        private static Android.Content.Context startedApplication;
        // One sink for all starts: AppCore ignores a sink registered again.
        private static readonly DelegateExceptionSink errorReportSink = new DelegateExceptionSink(ErrorReportQuestionActivity.ShowGui);

        ListView projectListView;
        /// <summary>
        /// The projects are listed only once the storage is set up, so that the legacy projects
        /// folder is not chosen before the storage permissions are answered.
        /// </summary>
        bool isStorageInitialized = false;
        AppStorage.LegacyOrSAF.ListResult[] projectFiles = new AppStorage.LegacyOrSAF.ListResult[0];

        public MainActivity() : base(AppStorage.LogFileSystem) { }


        void LoadTranslations()
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            FindViewById<TextView>(Resource.Id.mainProjectsLabel).Text = translator.GetText("Home", "ProjectsLabel");
            FindViewById<Button>(Resource.Id.mainNewProjectButton).Text = translator.GetText("Home", "NewProjectButton") + "...";
            FindViewById<Button>(Resource.Id.mainDeleteProjectButton).Text = translator.GetText("Home", "DeleteProjectButton") + "...";
            FindViewById<Button>(Resource.Id.mainSettingsButton).Text = translator.GetText("Home", "SettingsButton") + "...";
        }


        protected override async void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                SetContentView(Resource.Layout.main);
                LoadTranslations();

                projectListView = FindViewById<ListView>(Resource.Id.mainProjectListView);
                projectListView.ItemClick += (sender, e) =>
                {
                    try
                    {
                        // The list is built from projectFiles in the same order.
                        var file = projectFiles[e.Position];
                        if (AppModel.LoadOrCreateProject(file.PathOrUri, file.FileNameAndExt, out _))
                            AppModel.StartActivityForState();
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.mainNewProjectButton).Click += async (sender, e) =>
                {
                    try { await CreateNewProjectAsync(); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.mainDeleteProjectButton).Click += async (sender, e) =>
                {
                    try { await DeleteProjectAsync(); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.mainSettingsButton).Click += (sender, e) =>
                {
                    try { StartActivity(typeof(SettingsActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                StartUp();

                // Opened from the save notification the app has started already, so the storage
                // is not set up again.
                if (!Intent.GetBooleanExtra(SERVICE_STARTED_KEY, false))
                    await InitializeStorageAsync();
                isStorageInitialized = true;
                UpdateProjectList();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        /// <summary>
        /// The work nothing else starts; runs once per process.
        /// </summary>
        static void StartUp()
        {
            if (startedApplication == Android.App.Application.Context)
                return;
            startedApplication = Android.App.Application.Context;

            // Every reported exception, caught or unhandled, opens the error report screen.
            AppCore.Register(errorReportSink, includeCriticals: false);
            AppCore.Register(errorReportSink, includeCriticals: true);
            UsbConnectionTracker.Initialize();
            AppStorage.InternalStorage.DeleteOldLogFiles();
            AppStorage.InternalStorage.EmailShareAttachments.DeleteOld();
            F3droidErrorReport.BeginSendUnsentReports();
        }

        /// <summary>
        /// With the Storage Access Framework the user picks the projects folder when none is set;
        /// the picked folder receives the demo project. Otherwise the storage permissions are asked
        /// for and the demo project is installed.
        /// </summary>
        async Task InitializeStorageAsync()
        {
            if (StorageAccessFramework.IsActive)
            {
                if (AppStorage.SAF.GetProjectDirectoryUri() == null)
                {
                    await AppStorage.SAF.RequestProjectDirectoryChangeAsync(
                        onCancel: null,
                        onSuccess: (treeUri) =>
                        {
                            AppStorage.SAF.TrySetProjectDirectoryUri(treeUri);
                            RunOnUiThread(UpdateProjectList);
                        });
                }
            }
            else
            {
                await AppStorage.LegacyExternalStorage.TryGetReadWritePermissionsAsync();
                AppModel.SaveDemoProject();
            }
        }

        void UpdateProjectList()
        {
            // Without a projects folder there is nothing to list yet.
            bool hasProjectDirectory = !StorageAccessFramework.IsActive || AppStorage.SAF.GetProjectDirectoryUri() != null;
            projectFiles = hasProjectDirectory ? AppStorage.LegacyOrSAF.ListProjectFiles() : new AppStorage.LegacyOrSAF.ListResult[0];
            projectListView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, projectFiles.Select(f => f.FileNameAndExt).ToArray());

            string freeSpace = null;
            if (hasProjectDirectory)
                AppStorage.LegacyOrSAF.GetFreeSpace(out _, out freeSpace);
            var translator = AppModel.GeneralSettings.Translator;
            FindViewById<TextView>(Resource.Id.mainFreeSpaceTextView).Text = SafeString.Format(translator.CurrentLanguage, translator.GetText("Home", "FreeSpaceLabel"), freeSpace ?? "-");
        }

        async Task CreateNewProjectAsync()
        {
            var translator = AppModel.GeneralSettings.Translator;
            string name = await AndroidGUI.OpenTextDialog(
                translator.GetText("Home", "NewProjectDialog_Title"),
                translator.GetText("Home", "NewProjectDialog_Message"),
                translator.GetText("Common", "OKButton"),
                translator.GetText("Common", "CancelButton"));
            if (name == null)
                return;

            name = name.Trim();
            if (name.Length == 0)
            {
                AndroidGUI.ShowLongToast(translator.GetText("Common", "InvalidTextEnteredMessage"));
                return;
            }

            // Projects share an extraction folder by name without extension, so "a.f3d" also
            // blocks a new "A.f3dx".
            if (projectFiles.Any(f => AppStorage.FileNameComparer.NameWithoutExt.Equals(f.FileNameAndExt, name + ".f3dx")))
            {
                AndroidGUI.ShowLongToast(translator.GetText("Home", "ProjectExistsMessage"));
                return;
            }

            // Nothing is saved before the project has a species, so the species is chosen first;
            // the taxonomy screen then opens the project screen.
            if (AppModel.LoadOrCreateProject("", name + ".f3dx", out _))
                StartActivity(typeof(TaxonomySearchActivity));
        }

        async Task DeleteProjectAsync()
        {
            var translator = AppModel.GeneralSettings.Translator;
            var files = projectFiles;
            if (files.Length == 0)
                return;

            var selection = await AndroidGUI.OpenItemsDialog(
                translator.GetText("Home", "DeleteProjectButton"),
                files.Select(f => f.FileNameAndExt).ToArray(),
                null,
                translator.GetText("Common", "CancelButton"));
            if (!selection.DialogResult)
                return;

            var file = files[selection.SelectedIndex];
            bool confirmed = await AndroidGUI.OpenMessageDialog(
                translator.GetText("Home", "DeleteProjectDialog_Title"),
                SafeString.Format(translator.CurrentLanguage, translator.GetText("Home", "DeleteProjectDialog_Message"), file.FileNameAndExt),
                translator.GetText("Common", "OKButton"),
                translator.GetText("Common", "CancelButton"));
            if (!confirmed)
                return;

            AppStorage.LegacyOrSAF.DeleteProjectFile(file.PathOrUri);
            UpdateProjectList();
        }


        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                // This is the screen without a project; with one open, the screen of the state
                // is shown instead.
                if (AppModel.CurrentProject != null && AppModel.ProjectName != null)
                {
                    AppModel.StartActivityForState();
                    return;
                }

                LoadTranslations();
                if (isStorageInitialized)
                    UpdateProjectList();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }
    }
}
