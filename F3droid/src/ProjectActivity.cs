/*
 * Shows an open project that has no selected layer and routes to the screens that edit it.
 * OnCreate checks that a project and its name exist, fills the labels and wires each button either
 * to another screen or to AddPhotoAsync or AddLayerAsync. OnResume reloads the labels and the
 * layer list, so changes made on other screens show on return. Picking or adding a layer sets
 * AppModel.CurrentLayer and then calls StartActivityForState. Back starts a save, clears the
 * project and calls the same method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Android.Widget;
using Zennorio.Common;
using Zennorio.F3DModel;
using Zennorio.Taxonomy;
using Zennorio.Translation;
using Mechanical.Core;

namespace F3droid
{
    /// <summary>
    /// The screen with a project and no layer: species, GPS positions, images and the layer list.
    /// </summary>
    [Activity(Label = "F3droid: Project")]
    public class ProjectActivity : ZennorioActivity
    {
        public ProjectActivity() : base(AppStorage.LogFileSystem) { }


        /// <summary>
        /// Null until OnCreate passes its state check; OnResume uses this to skip refreshing.
        /// </summary>
        ListView layerListView;


        /// <summary>
        /// Reads CurrentProject and ProjectName without null checks, so callers run it only once
        /// both are known to be set.
        /// </summary>
        void LoadTranslations()
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            var project = AppModel.CurrentProject;
            // WithoutExt drops the extension, e.g. a project file Oak.f3dx is titled Oak.
            FindViewById<TextView>(Resource.Id.projectNameTextView).Text = AppModel.ProjectName.WithoutExt;
            FindViewById<TextView>(Resource.Id.projectSpeciesLabel).Text = translator.GetText("Project", "SpeciesLabel");
            // A project without a species yields null here, which shows as -.
            FindViewById<TextView>(Resource.Id.projectSpeciesValueTextView).Text = EmbeddedTaxonomy.GetDisplayName(project.TreeSpeciesNode, translator.CurrentLanguage) ?? "-";
            FindViewById<Button>(Resource.Id.projectSpeciesButton).Text = translator.GetText("Project", "SpeciesButton") + "...";
            FindViewById<TextView>(Resource.Id.projectGpsLabel).Text = translator.GetText("Project", "GpsLabel");
            FindViewById<Button>(Resource.Id.projectGpsButton).Text = translator.GetText("Project", "GpsButton") + "...";
            // The image count is part of the button text, so this method runs again after a photo
            // is added.
            FindViewById<Button>(Resource.Id.projectImagesButton).Text = translator.GetText("Project", "ImagesButton") + " (" + project.Images.GetFileNames().Length.ToString(translator.CurrentLanguage) + ")...";
            FindViewById<Button>(Resource.Id.projectTakePhotoButton).Text = translator.GetText("Project", "TakePhotoButton");
            FindViewById<Button>(Resource.Id.projectPickPhotoButton).Text = translator.GetText("Project", "PickPhotoButton");
            FindViewById<TextView>(Resource.Id.projectLayersLabel).Text = translator.GetText("Project", "LayersLabel");
            FindViewById<Button>(Resource.Id.projectAddLayerButton).Text = translator.GetText("Project", "AddLayerButton") + "...";
            UpdateGpsValueLabel();
        }

        /// <summary>
        /// Shows the position of the phone (set by the location screen) and of the device (sent
        /// with its readings).
        /// </summary>
        public void UpdateGpsValueLabel()
        {
            var project = AppModel.CurrentProject;
            // Unlike LoadTranslations, this method checks for a missing project, so it can be
            // called when none is open.
            if (project == null)
                return;

            ITranslator translator = AppModel.GeneralSettings.Translator;
            // Two lines, one per source, and each missing position shows as -; e.g. a phone fix
            // and no device fix give a second line ending in -.
            FindViewById<TextView>(Resource.Id.projectGpsValueTextView).Text =
                translator.GetText("Project", "PhoneGpsLabel") + ": " + (project.GpsLocation_Android?.ToString(GpsCoordinate.StringFormat.Display) ?? "-") + "\n" +
                translator.GetText("Project", "DeviceGpsLabel") + ": " + (project.GpsLocation_BatteryBox?.ToString(GpsCoordinate.StringFormat.Display) ?? "-");
        }


        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // Without a project and its name there is nothing to show.
                if (AppModel.CurrentProject == null || AppModel.ProjectName == null) { AppModel.StartActivityForState(); return; }

                SetContentView(Resource.Layout.project);
                // Labels are filled before the handlers are wired; the layer list is left to
                // OnResume, which follows OnCreate.
                LoadTranslations();

                FindViewById<Button>(Resource.Id.projectSpeciesButton).Click += (sender, e) =>
                {
                    try { StartActivity(typeof(TaxonomySearchActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.projectGpsButton).Click += (sender, e) =>
                {
                    try { StartActivity(typeof(GeolocationActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.projectImagesButton).Click += (sender, e) =>
                {
                    try { StartActivity(typeof(ImagesActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.projectTakePhotoButton).Click += async (sender, e) =>
                {
                    try { await AddPhotoAsync(capture: true); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.projectPickPhotoButton).Click += async (sender, e) =>
                {
                    try { await AddPhotoAsync(capture: false); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                layerListView = FindViewById<ListView>(Resource.Id.projectLayerListView);
                layerListView.ItemClick += (sender, e) =>
                {
                    try
                    {
                        // The list is built from the project's layers in the same order.
                        AppModel.CurrentLayer = AppModel.CurrentProject.Layers[e.Position];
                        // CurrentLayer is set first, so StartActivityForState sees the chosen
                        // layer.
                        AppModel.StartActivityForState();
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                FindViewById<Button>(Resource.Id.projectAddLayerButton).Click += async (sender, e) =>
                {
                    try { await AddLayerAsync(); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        async Task AddPhotoAsync(bool capture)
        {
            // capture selects camera or picker, which also decides the permissions requested; a
            // refusal ends the add without a message.
            if (!await XamarinCamera.RequestCameraPermissionsAsync(capture))
                return;

            // Null when the user cancelled the camera or the picker.
            var photo = await XamarinCamera.CaptureOrPickPhotoAsync(capture);
            if (photo == null)
                return;

            // Once the image is in the project, LoadTranslations refreshes the image count on the
            // images button.
            await XamarinCamera.AddImageToProjectAsync(AppModel.CurrentProject, photo);
            LoadTranslations();
        }

        async Task AddLayerAsync()
        {
            var translator = AppModel.GeneralSettings.Translator;
            string name = await AndroidGUI.OpenTextDialog(
                translator.GetText("Project", "AddLayerDialog_Title"),
                translator.GetText("Project", "AddLayerDialog_Message"),
                translator.GetText("Common", "OKButton"),
                translator.GetText("Common", "CancelButton"));
            // A null result ends the add silently, whereas a blank name gets a toast below.
            if (name == null)
                return;

            // A layer needs a name.
            if (string.IsNullOrWhiteSpace(name))
            {
                AndroidGUI.ShowLongToast(translator.GetText("Common", "InvalidTextEnteredMessage"));
                return;
            }

            // The name is trimmed before it is stored, so " North " becomes "North"; the new layer
            // becomes current before StartActivityForState runs.
            AppModel.CurrentLayer = AppModel.CurrentProject.AddLayer(name.Trim());
            AppModel.StartActivityForState();
        }

        void UpdateLayerList()
        {
            // Rows follow the order of Layers, which the item click relies on to map a position to
            // a layer.
            layerListView.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleListItem1, AppModel.CurrentProject.Layers.Select(layer => layer.Name).ToArray());
        }


        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                // The views are missing when OnCreate returned early for missing state.
                if (layerListView == null || AppModel.CurrentProject == null)
                    return;

                // Reloaded on every resume, so a language, species, image or layer change made on
                // another screen shows on return.
                LoadTranslations();
                // Rebuilt here rather than in OnCreate, so a layer added elsewhere is listed on
                // return.
                UpdateLayerList();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                // Starts a save on each pause, so edits are written out when the user leaves for
                // another screen or app.
                AppModel.BeginSaveProject();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        public override void OnBackPressed()
        {
            try
            {
                // Back saves and closes the project; the screen of the state is then the main one.
                AppModel.BeginSaveProject();
                // Cleared after the save has started and before StartActivityForState, which then
                // finds no open project.
                AppModel.CurrentProject = null;
                AppModel.StartActivityForState();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }
    }
}
