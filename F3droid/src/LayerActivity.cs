/*
 * Shows and edits the layer held in AppModel.CurrentLayer. Its name is bound to a text box, and
 * buttons open screens for editing geometry, viewing geometry, sensor distances, sensor reading
 * and 2D rendering, or delete the layer. OnCreate hands off to AppModel.StartActivityForState when
 * no project, project name or layer is set; otherwise it wires the views. Three of the buttons
 * check the sensor layout first and show a translated warning when it is invalid. The project is
 * saved on every pause, and both back and a confirmed delete clear the current layer before
 * navigating.
 */
using System;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Zennorio.Common;
using Mechanical.Core;
using Zennorio.Translation;
using Zennorio.F3DModel;
using Android.Text;
using System.Threading.Tasks;

namespace F3droid
{
    /// <summary>
    /// StateHidden keeps the soft keyboard closed when the screen opens, even though the name box
    /// can take focus.
    /// </summary>
    [Activity(Label = "ArborSonic 3D: Layer", WindowSoftInputMode = SoftInput.StateHidden)]
    public class LayerActivity : ZennorioActivity
    {
        public LayerActivity() : base(AppStorage.LogFileSystem) { }


        /// <summary>
        /// Held as fields because the name handler enables or disables all five buttons together.
        /// They stay null when OnCreate returns early, and OnResume tests layer2DRenderButton to
        /// detect that case.
        /// </summary>
        EditText layerNameEditText;
        Button editLayerGeometryButton;
        Button viewSensorDistancesButton;
        Button readLayerSensorsButton;
        Button layer2DRenderButton;
        Button deleteLayerButton;


        /// <summary>
        /// Must run after SetContentView, because it looks the views up in the inflated layout. It
        /// is called again on every resume.
        /// </summary>
        void LoadTranslations()
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            this.FindViewById<TextView>(Resource.Id.nameLabel).Text = translator.GetText("Layer", "LayerNameLabel");
            this.FindViewById<TextView>(Resource.Id.EditLayerGeometryButton).Text = translator.GetText("Layer", "EditGeometryButton");
            this.FindViewById<TextView>(Resource.Id.ViewLayerButton).Text = translator.GetText("Layer", "ViewGeometryButton");
            this.FindViewById<TextView>(Resource.Id.viewSensorDistancesButton).Text = translator.GetText("Layer", "SensorDistancesButton");
            this.FindViewById<TextView>(Resource.Id.readLayerSensorsButton).Text = translator.GetText("Layer", "ListenButton");
            this.FindViewById<TextView>(Resource.Id.Layer2DRenderButton).Text = translator.GetText("Layer", "RenderButton");
            this.FindViewById<TextView>(Resource.Id.deleteLayerButton).Text = translator.GetText("Layer", "DeleteLayerButton");
        }


        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);
                // base.OnCreate has already run, so returning here leaves a valid but empty
                // activity while another screen is started.
                if (AppModel.CurrentProject == null || AppModel.ProjectName == null || AppModel.CurrentLayer == null) { AppModel.StartActivityForState(); return; }

                SetContentView(Resource.Layout.layer);
                LoadTranslations();

                layerNameEditText = this.FindViewById<EditText>(Resource.Id.name);
                // The text is set before the handler is attached, so loading the current name does
                // not write it back to the layer or change the buttons.
                layerNameEditText.Text = AppModel.CurrentLayer.Name;
                layerNameEditText.TextChanged += (object sender, TextChangedEventArgs e) =>
                {
                    try
                    {
                        // If the layer's Name setter throws on this text, the catch shows an error
                        // on the box and disables every button until a valid name is typed.
                        AppModel.CurrentLayer.Name = layerNameEditText.Text;
                        layerNameEditText.Error = null;
                        editLayerGeometryButton.Enabled = true;
                        viewSensorDistancesButton.Enabled = true;
                        readLayerSensorsButton.Enabled = true;
                        // Render follows CanRender instead of being forced on, so a valid name
                        // cannot enable it for a layer that cannot be rendered.
                        layer2DRenderButton.Enabled = CanRender();
                        deleteLayerButton.Enabled = true;
                    }
                    catch
                    {
                        layerNameEditText.Error = AppModel.GeneralSettings.Translator.GetText("Common", "InvalidTextEnteredMessage");
                        editLayerGeometryButton.Enabled = false;
                        viewSensorDistancesButton.Enabled = false;
                        readLayerSensorsButton.Enabled = false;
                        layer2DRenderButton.Enabled = false;
                        deleteLayerButton.Enabled = false;
                    }
                };

                editLayerGeometryButton = this.FindViewById<Button>(Resource.Id.EditLayerGeometryButton);
                editLayerGeometryButton.Enabled = true;
                editLayerGeometryButton.Click += (object sender, EventArgs e) =>
                {
                    try { StartActivity(typeof(LayerGeometryActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                this.FindViewById<Button>(Resource.Id.ViewLayerButton).Click += async (object sender, EventArgs e) =>
                {
                    try
                    {
                        // The same layout check guards the geometry view, sensor distances and
                        // render buttons. An invalid layout opens a single-button warning, and the
                        // handler awaits it.
                        if (AppModel.CurrentLayer.SensorLayout.AreParametersValid())
                        {
                            this.StartActivity(typeof(ViewGeometryActivity));
                        }
                        else
                        {
                            var translator = AppModel.GeneralSettings.Translator;
                            await AndroidGUI
                                .OpenMessageDialog(
                                translator.GetText("Common", "Warning"),
                                translator.GetText("Layer", "InvalidLayoutWarningDialog_Message"),
                                translator.GetText("Common", "OKButton"));
                        }
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                viewSensorDistancesButton = this.FindViewById<Button>(Resource.Id.viewSensorDistancesButton);
                viewSensorDistancesButton.Enabled = true;
                viewSensorDistancesButton.Click += async (object sender, EventArgs e) =>
                {
                    try
                    {
                        if (AppModel.CurrentLayer.SensorLayout.AreParametersValid())
                        {
                            this.StartActivity(typeof(SensorDistancesActivity));
                        }
                        else
                        {
                            var translator = AppModel.GeneralSettings.Translator;
                            await AndroidGUI
                                .OpenMessageDialog(
                                translator.GetText("Common", "Warning"),
                                translator.GetText("Layer", "InvalidLayoutWarningDialog_Message"),
                                translator.GetText("Common", "OKButton"));
                        }
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                readLayerSensorsButton = this.FindViewById<Button>(Resource.Id.readLayerSensorsButton);
                readLayerSensorsButton.Enabled = true;
                readLayerSensorsButton.Click += (object sender, EventArgs e) =>
                {
                    try { StartActivity(typeof(LayerReadingActivity)); }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

                // Its Enabled state is not set here. OnResume, which Android runs after OnCreate,
                // sets it from CanRender.
                layer2DRenderButton = this.FindViewById<Button>(Resource.Id.Layer2DRenderButton);
                layer2DRenderButton.Click += async (object sender, EventArgs e) =>
                {
                    try
                    {
                        if (AppModel.CurrentLayer.SensorLayout.AreParametersValid())
                        {
                            this.StartActivity(typeof(Layer2DRenderActivity));
                        }
                        else
                        {
                            var translator = AppModel.GeneralSettings.Translator;
                            await AndroidGUI
                                .OpenMessageDialog(
                                translator.GetText("Common", "Warning"),
                                translator.GetText("Layer", "InvalidLayoutWarningDialog_Message"),
                                translator.GetText("Common", "OKButton"));
                        }
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }

                };

                deleteLayerButton = this.FindViewById<Button>(Resource.Id.deleteLayerButton);
                deleteLayerButton.Enabled = true;
                deleteLayerButton.Click += (object sender, EventArgs e) =>
                {
                    try
                    {
                        var translator = AppModel.GeneralSettings.Translator;
                        // The dialog is not awaited. Its result is handled in the continuation on
                        // the UI thread, and the layer is removed only when OK is chosen.
                        AndroidGUI.OpenMessageDialog(
                            translator.GetText("Layer", "DeleteLayerDialog_Title"),
                            translator.GetText("Layer", "DeleteLayerDialog_Message"),
                            translator.GetText("Common", "OKButton"),
                            translator.GetText("Common", "CancelButton"))
                            .ContinueWith((t) => { OnDeleteLayerDialogReturned(t); }, TaskScheduler.FromCurrentSynchronizationContext());
                    }
                    catch (Exception ex) { AppCore.HandleException(ex); }
                };

            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }


        /// <summary>
        /// Runs on the UI thread when the delete confirmation closes. True means OK was chosen. A
        /// faulted task is passed to HandleException and nothing is deleted. On a cancelled task,
        /// reading Result throws, and the outer catch handles that.
        /// </summary>
        private void OnDeleteLayerDialogReturned(Task<bool> t)
        {
            try
            {
                if (t.Exception.NotNullReference()) { AppCore.HandleException(t.Exception); return; }
                if (t.Result)
                {
                    // A local copy is kept because CurrentLayer is cleared before removal, so
                    // navigation sees no current layer. StartActivityForState then picks the next
                    // screen from that state.
                    var currentLayer = AppModel.CurrentLayer;
                    AppModel.CurrentLayer = null;
                    AppModel.CurrentProject.RemoveLayer(currentLayer);

                    AppModel.StartActivityForState();
                }
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }


        protected override void OnResume()
        {
            try
            {
                base.OnResume();

                // Reloaded on every resume, so a language change made on another screen shows on
                // return. There are no views to translate when OnCreate returned early.
                if (layer2DRenderButton.NotNullReference())
                    LoadTranslations();
                // Cleared on each resume, including after an early return from OnCreate, so the
                // flag never stays set once this screen is showing again.
                AppModel.IsEditingGeometry = false;

                // A project or layer cleared elsewhere, or views never created, leaves the render
                // button as it was.
                if (layer2DRenderButton.NotNullReference() && AppModel.CurrentProject.NotNullReference() && AppModel.CurrentLayer.NotNullReference())
                {
                    layer2DRenderButton.Enabled = CanRender();
                }
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }


        /// <summary>
        /// True only when a layer is current, none of its sensors is untapped and the project has a
        /// tree species node. For example, a layer with one untapped sensor gives false. A null
        /// project makes the ?. yield null, which also gives false.
        /// </summary>
        private static bool CanRender()
        {
            return (
                AppModel.CurrentLayer != null
                && !AppModel.CurrentLayer.HasUntappedSensor
                && AppModel.CurrentProject?.TreeSpeciesNode != null
                );
        }


        protected override void OnPause()
        {
            try
            {
                base.OnPause();
                // Called on every pause, which includes opening any of the child screens from this
                // one. Edits such as a renamed layer are therefore handed to the save each time
                // the screen is left.
                AppModel.BeginSaveProject();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        public override void OnBackPressed()
        {
            try
            {
                // base.OnBackPressed is not called. Clearing the layer lets StartActivityForState
                // choose the screen above this one instead of returning through the back stack.
                AppModel.CurrentLayer = null;
                AppModel.StartActivityForState();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }
    }
}
