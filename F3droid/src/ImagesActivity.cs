/*
 * Shows the current project's images one at a time, with previous, next and delete buttons. The
 * list of file names is read once into imageFileNames, and SelectImage is the single place that
 * clamps the index, updates the buttons and decodes the bitmap. Images are decoded at a reduced
 * size chosen from the screen size, and only one bitmap is held at a time. Deleting updates the
 * list at once, while the file removal is queued on the project save queue.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;
using Android.Widget;
using System;
using System.IO;
using System.Linq;
using Zennorio.Common;
using Zennorio.Translation;
using Mechanical.Collections;
using Mechanical.Core;

namespace F3droid
{
    [Activity(Label = "ArborSonic 3D: Images")]
    public class ImagesActivity : ZennorioActivity
    {
        ImageView selectedImageImageView;
        TextView imageNameTextView;
        Button prevButton;
        Button nextButton;
        Button deleteButton;

        /// <summary>
        /// The working list of names. Delete removes an entry here before the file itself is gone.
        /// </summary>
        string[] imageFileNames;
        /// <summary>
        /// Index into imageFileNames, or -1 when there are no images. It starts at 0.
        /// </summary>
        int selectedImageIndex;
        /// <summary>
        /// The only decoded bitmap this activity owns. ReleaseCurrentImage disposes it before a new
        /// one is loaded.
        /// </summary>
        Bitmap selectedImage;

        public ImagesActivity() : base(AppStorage.LogFileSystem) { }

        /// <summary>
        /// Runs from OnCreate and OnResume, so the button labels follow the current language.
        /// </summary>
        private void LoadTranslations()
        {
            ITranslator translator = AppModel.GeneralSettings.Translator;
            FindViewById<TextView>(Resource.Id.imagesPrevButton).Text = translator.GetText("Images", "PreviousButton");
            FindViewById<TextView>(Resource.Id.imagesDeleteButton).Text = translator.GetText("Images", "DeleteButton");
            FindViewById<TextView>(Resource.Id.imagesNextButton).Text = translator.GetText("Images", "NextButton");
        }

        protected override void OnCreate(Android.OS.Bundle bundle)
        {
            try
            {
                base.OnCreate(bundle);

                // Without an open project the activity sends the user to the screen for the
                // current state and never sets up its views.
                if (AppModel.CurrentProject == null || AppModel.ProjectName == null)
                {
                    AppModel.StartActivityForState();
                    return;
                }

                SetContentView(Resource.Layout.ImagesView);

                LoadTranslations();

                selectedImageImageView = FindViewById<ImageView>(Resource.Id.imagesImageView);
                imageNameTextView = FindViewById<TextView>(Resource.Id.imagesImageNameText);

                prevButton = FindViewById<Button>(Resource.Id.imagesPrevButton);
                // Previous and next pass an index one step away. SelectImage clamps out-of-range
                // values, and the buttons are disabled at either end.
                prevButton.Click += delegate { SelectImage(selectedImageIndex - 1); };

                nextButton = FindViewById<Button>(Resource.Id.imagesNextButton);
                nextButton.Click += delegate { SelectImage(selectedImageIndex + 1); };

                deleteButton = FindViewById<Button>(Resource.Id.imagesDeleteButton);
                deleteButton.Click += delegate
                {
                    try
                    {
                        if (selectedImageIndex == -1)
                            return;

                        string selectedImageFileName = imageFileNames[selectedImageIndex];
                        // Drops every name equal to the selected one under the NameAndExt
                        // comparer, then shows the same slot. With 3 images, deleting index 2
                        // leaves 2, and index 2 clamps to 1.
                        imageFileNames = imageFileNames.Where(name => !AppStorage.FileNameComparer.NameAndExt.Equals(name, selectedImageFileName)).ToArray();
                        SelectImage(selectedImageIndex);

                        // The project is captured now, so the queued deletion acts on this project
                        // even if CurrentProject changes before the job runs.
                        var project = AppModel.CurrentProject;
                        ProjectSaveQueueService.Schedule(() =>
                        {
                            try { project.Images.DeleteFile(selectedImageFileName); }
                            catch (Exception ex) { ex.HandleException(); }
                        });
                    }
                    catch (Exception ex) { ex.HandleException(); }
                };

                // GetImages already shows the image at selectedImageIndex. SelectImage(0) then
                // loads the first image.
                GetImages();
                SelectImage(0);
            }
            catch (Exception ex) { ex.HandleException(); }
        }
        private void GetImages()
        {
            try
            {
                imageFileNames = AppModel.CurrentProject.Images.GetFileNames();
                SelectImage(selectedImageIndex);
            }
            catch (Exception ex) { ex.HandleException(); }
        }
        /// <summary>
        /// Disposes the bitmap, detaches it from the view, and then asks for a garbage collection.
        /// </summary>
        private void ReleaseCurrentImage()
        {
            if (selectedImage.NotNullReference())
            {
                selectedImage.Dispose();
                selectedImage = null;
            }

            selectedImageImageView.SetImageBitmap(null);
            System.GC.Collect();
        }
        /// <summary>
        /// Clamps the index into range: with 5 images, -1 gives 0 and 7 gives 4. An empty or null
        /// list sets -1 and disables all three buttons.
        /// </summary>
        private void SelectImage(int index)
        {
            try
            {
                ReleaseCurrentImage();

                if (imageFileNames.NullOrEmpty())
                {
                    selectedImageIndex = -1;
                    selectedImageImageView.SetImageBitmap(null);
                    imageNameTextView.Text = AppModel.GeneralSettings.Translator.GetText("Images", "NoImagesLabel");
                    prevButton.Enabled = false;
                    nextButton.Enabled = false;
                    deleteButton.Enabled = false;
                    return;
                }

                if (index < 0)
                    selectedImageIndex = 0;
                else if (index >= imageFileNames.Length)
                    selectedImageIndex = imageFileNames.Length - 1;
                else
                    selectedImageIndex = index;

                string fileName = imageFileNames[selectedImageIndex];
                imageNameTextView.Text = fileName;

                prevButton.Enabled = (selectedImageIndex != 0);
                nextButton.Enabled = (selectedImageIndex < imageFileNames.Length - 1);
                deleteButton.Enabled = true;

                // Only the dimensions are read first, so the sample size can be chosen before the
                // full decode.
                var size = GetBitmapSize(fileName);

                int screenWidth = WindowManager.DefaultDisplay.Width;
                int screenHeight = WindowManager.DefaultDisplay.Height;

                selectedImage = LoadBitmap(fileName, size.Item1, size.Item2, screenWidth, screenHeight);
                selectedImageImageView.SetImageBitmap(selectedImage);
            }
            catch (Exception ex)
            {
                // Any failure while loading shows a toast. The selection and button states set
                // above stay as they are.
                AndroidGUI.ShowShortToast(AppModel.GeneralSettings.Translator.GetText("Images", "ImageLoadErrorMessage"));
                ex.HandleException();
            }
        }
        /// <summary>
        /// With InJustDecodeBounds set, DecodeStream only fills OutWidth and OutHeight in the
        /// options and creates no bitmap.
        /// </summary>
        private Tuple<int, int> GetBitmapSize(string fileName)
        {
            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InJustDecodeBounds = true;

            using (Stream stream = AppModel.CurrentProject.Images.GetFile(fileName))
            {
                BitmapFactory.DecodeStream(stream, null, options);
                return Tuple.Create(options.OutWidth, options.OutHeight);
            }
        }
        /// <summary>
        /// Doubles the sample size while half the image, divided by it, is still larger than the
        /// view in both dimensions. For a 4000x3000 image on an 800x480 view: 2000x1500 at 1
        /// exceeds both, so 2; 1000x750 at 2 exceeds both, so 4; 500 at 4 is not over 800, so 4 is
        /// used. InSampleSize 4 decodes a 1000x750 bitmap.
        /// </summary>
        private Bitmap LoadBitmap(string fileName, int bmpWidth, int bmpHeight, int viewWidth, int viewHeight)
        {
            int sampleSize = 1;

            if (bmpWidth > viewWidth || bmpHeight > viewHeight)
            {
                int halfBmpWidth = bmpWidth / 2;
                int halfBmpHeight = bmpHeight / 2;

                while (halfBmpWidth / sampleSize > viewWidth && halfBmpHeight / sampleSize > viewHeight)
                    sampleSize *= 2;
            }

            BitmapFactory.Options options = new BitmapFactory.Options();
            options.InSampleSize = sampleSize;

            using (Stream stream = AppModel.CurrentProject.Images.GetFile(fileName))
            {
                return BitmapFactory.DecodeStream(stream, null, options);
            }
        }
        /// <summary>
        /// Reapplies button labels so a language change made elsewhere shows on return, and
        /// loads the selected image again when OnPause has freed it.
        /// </summary>
        protected override void OnResume()
        {
            try
            {
                base.OnResume();
                LoadTranslations();
                // A bitmap that is still loaded was not freed, so it is not decoded again.
                if (selectedImage.NullReference())
                    SelectImage(selectedImageIndex);
            }
            catch (Exception ex) { ex.HandleException(); }
        }
        /// <summary>
        /// Leaving the screen frees the bitmap, which OnResume loads again, and queues a project
        /// save. That save does nothing when there are no unsaved changes.
        /// </summary>
        protected override void OnPause()
        {
            try
            {
                base.OnPause();

                ReleaseCurrentImage();

                AppModel.BeginSaveProject();
            }
            catch (Exception ex) { ex.HandleException(); }
        }
        /// <summary>
        /// Back goes to the screen for the current state instead of the default back behaviour. The
        /// base method is not called.
        /// </summary>
        public override void OnBackPressed()
        {
            try { AppModel.StartActivityForState(); }
            catch (Exception ex) { ex.HandleException(); }
        }
    }
}
