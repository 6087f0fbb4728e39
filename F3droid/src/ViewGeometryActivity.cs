/*
 * Shows the current layer's sensor layout as a static full-screen image. It sends the user back
 * through AppModel.StartActivityForState when no project, project name or layer is loaded, and
 * again when Back is pressed.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Util;
using Android.Widget;
using Mechanical.Core;
using System;
using System.Runtime.ExceptionServices;
using Android.Text;

namespace F3droid
{
    /// <summary>
    /// Declaring screen size and orientation changes keeps Android from recreating the activity on
    /// rotation, so OnCreate and its rendering run only once.
    /// </summary>
    [Activity(Label = "ArborSonic 3D: View geometry", ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class ViewGeometryActivity : Zennorio.Common.ZennorioActivity
    {
        public ViewGeometryActivity() : base(AppStorage.LogFileSystem)
        {
        }

        private void LoadTranslations()
        {
        }

        protected override void OnCreate(Bundle bundle)
        {
            // Exceptions from setup and rendering go to AppCore.HandleException instead of
            // escaping the lifecycle call.
            try
            {
                base.OnCreate(bundle);

                // Returning here skips SetContentView, so nothing is drawn when the project,
                // project name or layer is missing.
                if ((AppModel.CurrentProject == null) || (AppModel.ProjectName == null) || (AppModel.CurrentLayer == null))
                {
                    AppModel.StartActivityForState();
                    return;
                }

                SetContentView(Resource.Layout.viewgeometry);
                this.LoadTranslations();

                DisplayMetrics metrics = Resources.DisplayMetrics;
                int width = metrics.WidthPixels;
                int height = metrics.HeightPixels;
                float density = metrics.Density;

                Zennorio.F3DModel.SensorLayout sensorLayout = AppModel.CurrentLayer.SensorLayout;
                // ScreenPadding is multiplied by the display density, so the padding, the
                // plane-to-screen matrix and the screen-sized bitmap all work in pixels.
                float screenPadding = Layer2DRenderActivity.SensorLayoutRenderer.ScreenPadding * density;
                var plane2ScreenMatrix = Zennorio.F3DModel.Velocity.Layer2DRenderer.GetPlane2ScreenMatrix(sensorLayout, width, height, screenPadding);
                
                Layer2DRenderActivity.SensorLayoutRenderer renderer = Layer2DRenderActivity.SensorLayoutRenderer.FromSize(width, height);
                renderer.DrawGeometry(sensorLayout, density, plane2ScreenMatrix);
                var imageView = FindViewById<ImageView>(Resource.Id.imageViewGeometry);
                imageView.SetImageBitmap(renderer.OutputImage);
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                this.LoadTranslations();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }

        /// <summary>
        /// Does not call the base implementation; Back navigates through StartActivityForState
        /// instead of simply finishing this activity.
        /// </summary>
        public override void OnBackPressed()
        {
            try
            {
                AppModel.StartActivityForState();
            }
            catch (Exception ex) { AppCore.HandleException(ex); }
        }
    }
}
